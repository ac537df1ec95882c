/*
 * Renders the web part in-process, without a page or server, and checks the src of the emitted
 * frame. The cases cover toolbar, SSL, image mode, a query in the path, and an empty server or
 * path. SalesRegion gives each test a fresh part pointed at server "tab".
 */
using System.IO;
using System.Web.UI;
using Xunit;

namespace TableauEmbeddedView.TableauEmbeddedView
{
    /// <summary>
    /// Renders the part the way the page host does: its own CreateChildControls, then RenderContents.
    /// </summary>
    public class RenderingTests
    {
        private class RenderedView : TableauEmbeddedView
        {
            public string Render()
            {
                // Children are created again on every call, so a test can change properties
                // between renders.
                CreateChildControls();
                StringWriter output = new StringWriter();
                RenderContents(new HtmlTextWriter(output));
                return output.ToString();
            }
        }

        private static RenderedView SalesRegion()
        {
            RenderedView view = new RenderedView();
            view.TabServer = "tab";
            view.TabPath = "views/Sales/Region";
            return view;
        }

        [Fact]
        public void InteractiveViewUrlFollowsToolbarSchemeAndQuery()
        {
            RenderedView view = SalesRegion();
            // With the toolbar setting left at its default, the address ends in :toolbar=yes.
            Assert.Contains("src=\"http://tab/views/Sales/Region?:embed=yes&amp;:toolbar=yes\"", view.Render());

            view.TabToolbar = false;
            Assert.Contains("src=\"http://tab/views/Sales/Region?:embed=yes&amp;:toolbar=no\"", view.Render());

            // A query in the path stays ahead of the added parameters, and TabSSL switches the
            // scheme to https.
            view.TabPath = "views/Sales/Region?Year=2012";
            view.TabSSL = true;
            Assert.Contains("src=\"https://tab/views/Sales/Region?Year=2012&amp;:embed=yes&amp;:toolbar=no\"", view.Render());
        }

        [Fact]
        public void ImageViewAsksForTheGivenSize()
        {
            RenderedView view = SalesRegion();
            view.TabImage = true;
            view.TabImgW = "400";
            view.TabImgH = "300";
            // Image mode appends .png to the view path and asks for width,height, here 400,300.
            Assert.Contains("src=\"http://tab/views/Sales/Region.png?:size=400,300\"", view.Render());

            view.TabPath = "views/Sales/Region?Year=2012";
            // With a query present, .png goes before the ?.
            Assert.Contains("src=\"http://tab/views/Sales/Region.png?Year=2012&amp;:size=400,300\"", view.Render());
        }

        [Fact]
        public void EmptyServerOrPathGivesFrameWithoutSrc()
        {
            RenderedView view = SalesRegion();
            view.TabServer = "";
            // The frame is still rendered without a server or path, but it carries no src.
            string noServer = view.Render();
            Assert.Contains("<iframe", noServer);
            Assert.DoesNotContain("src=", noServer);

            view = SalesRegion();
            view.TabPath = "";
            string noPath = view.Render();
            Assert.Contains("<iframe", noPath);
            Assert.DoesNotContain("src=", noPath);
        }
    }
}
