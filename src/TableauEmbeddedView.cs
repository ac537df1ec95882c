/*
 * Shows a Tableau Server view on a SharePoint page inside an iframe, either as an interactive
 * embedded page or as a PNG image of the view, optionally signing the viewer in through a trusted
 * ticket. The settings are shared personalizable properties that the nested editor part reads with
 * SyncChanges and writes back with ApplyChanges. At render time the web part builds the view URL
 * from its backing fields. In trusted mode it first posts to the server's /trusted endpoint for a
 * ticket and, if that fails, renders an error label instead of the iframe. The label and iframe
 * are created in CreateChildControls, which must run before RenderContents uses them.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.IO;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Net;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace TableauEmbeddedView.TableauEmbeddedView
{
    [ToolboxItemAttribute(false)]
    public class TableauEmbeddedView : WebPart
    {
        private HtmlGenericControl _iframe = null;

        /// <summary>
        /// Replaces the default editor list with the single custom editor part. Its ID is built
        /// from this web part's ID so that each instance on a page gets a distinct editor ID.
        /// </summary>
        public override EditorPartCollection CreateEditorParts()
        {
            ArrayList arrayList = new ArrayList();
            TableauEmbedEditorPart editorPart = new TableauEmbedEditorPart();
            editorPart.ID = this.ID + "_tableauEmbedEditorPart1";
            arrayList.Add(editorPart);
            return new EditorPartCollection(arrayList);
        }

        /// <summary>
        /// The editor part edits this web part itself. Every setting property is marked
        /// WebBrowsable(false), so the settings are changed only through the custom editor part and
        /// not through the generic property grid.
        /// </summary>
        public override object WebBrowsableObject
        {
            get { return this;  }
        }
        
        private string GetTableauTicket(string tabserver, string tabuser, ref string errMsg)
        {
            // The same ASCII encoding is used both for the request body and for reading the reply.
            ASCIIEncoding encoding = new ASCIIEncoding();
            string postData = "username=" + HttpUtility.UrlEncode(tabuser) + "&client_ip=" + HttpUtility.UrlEncode(Page.Request.UserHostAddress);
            byte[] data = encoding.GetBytes(postData);

            try 
            {
                // The scheme comes from the SSL field and not the TabSSL property, matching how
                // RenderContents builds the view URL.
                string prefix = _tabssl ? "https://" : "http://";
                HttpWebRequest myRequest = (HttpWebRequest)WebRequest.Create(prefix + tabserver + "/trusted");
                myRequest.Method = "POST";
                myRequest.ContentType = "application/x-www-form-urlencoded";
                // ContentLength must be set before GetRequestStream is called, because
                // HttpWebRequest does not allow header changes after the body stream has been
                // opened.
                myRequest.ContentLength = data.Length;

                using (Stream requestStream = myRequest.GetRequestStream())
                {
                    requestStream.Write(data, 0, data.Length);
                }

                using (HttpWebResponse myResponse = (HttpWebResponse)myRequest.GetResponse())
                using (StreamReader reader = new StreamReader(myResponse.GetResponseStream(), encoding))
                {
                    return reader.ReadToEnd();
                }
            } 
            catch (System.Exception e) 
            {
                // Any failure is reported by returning "-1" with the exception's message in errMsg,
                // never by throwing. This covers an unreachable server and a non-success HTTP
                // status, since GetResponse throws a WebException for those.
                errMsg = e.Message;
                return "-1";
            }
        }
        
        protected override void RenderContents(HtmlTextWriter writer)
        {
            // With no server or no path set, the iframe is rendered as CreateChildControls made
            // it, with no src, so the page shows an empty frame instead of an error.
            if (_tabpath == "" || _tabserver == "")
            {
                _iframe.RenderControl(writer);
            }
            else
            {
                // Like the rest of this method, the scheme reads the backing fields directly and
                // not the ViewState-first property getters.
                var prefix = _tabssl ? "https://" : "http://";
                string viewurl;
                
                if (_tabtrusted == true)
                {
                    string errMsg = "";
                    // Needs a SharePoint request context. The SharePoint login name is sent as the
                    // ticket user name, and an empty one while nobody is signed in.
                    SPUser currentUser = SPContext.Current.Web.CurrentUser;
                    // CurrentUser is null for an anonymous visitor, and the empty name is still
                    // sent to the server.
                    string user = currentUser == null ? "" : currentUser.LoginName;
                    string ticket = GetTableauTicket(_tabserver, user, ref errMsg);

                    // "-1" is both this class's own failure marker and a possible reply body. If
                    // the server itself replies "-1", errMsg stays empty and the label text ends
                    // just after the colon.
                    if (ticket == "-1")
                    {
                        // The exception's message, HTML-encoded, is shown to the page viewer in
                        // place of the view.
                        _lbl.Text = "Couldn't embed the Tableau view because an exception occurred: " + HttpUtility.HtmlEncode(errMsg);
                        // Returns before the iframe is rendered, so a failed ticket shows only the
                        // message.
                        _lbl.RenderControl(writer);
                        return;
                    }
                    else
                    {
                        viewurl = prefix + _tabserver + "/trusted/" + ticket + "/" + _tabpath;
                    }
                }
                else
                {
                    viewurl = prefix + _tabserver + "/" + _tabpath;
                }

                if (_tabimage == false)
                {
                    //If the tabpath has no query string yet, add "?", otherwise,
                    //it already contains one, so add "&"
                    if (_tabpath.Contains("?"))
                    {
                        viewurl += "&";
                    }
                    else
                    {
                        viewurl += "?";
                    }
                    viewurl += ":embed=yes&:toolbar=";
                    if (_tabtoolbar == true)
                        viewurl += "yes";
                    else
                        viewurl += "no";
                }
                else
                {
                    // The image extension goes before the path's query string, if it has one.
                    if (_tabpath.Contains("?"))
                        viewurl = viewurl.Insert(viewurl.IndexOf('?'), ".png") + "&:size=" + _tabimgw + "," + _tabimgh;
                    else
                        viewurl = viewurl + ".png?:size=" + _tabimgw + "," + _tabimgh;
                }
                // The image URL is also loaded through the iframe, not through an img element.
                _iframe.Attributes["src"] = viewurl;
                _iframe.RenderControl(writer);
            }
        }

        /// <summary>
        /// Every setting property follows the same pattern. The setter writes only the backing
        /// field. The getter returns a ViewState entry under the property's name when one exists
        /// and otherwise returns the field. The Shared scope means a single value is persisted for
        /// all users of the page.
        /// </summary>
        [WebBrowsable(false),
        Personalizable(PersonalizationScope.Shared)]
        public string TabServer
        {
            set
            {
                // Only the field is written here, and RenderContents reads this field, not the
                // getter.
                _tabserver = value;
            }
            get
            {
                // A non-null entry is cast directly, so a value stored under this key must be a
                // string.
                object tabserver = ViewState["TabServer"];
                if (null == tabserver)
                    return _tabserver;
                return (string)tabserver;
            }
        }

        [WebBrowsable(false),
        Personalizable(PersonalizationScope.Shared)]
        public string TabPath
        {
            set
            {
                _tabpath = value;
            }
            get
            {
                object tabpath = ViewState["TabPath"];
                if (null == tabpath)
                    return _tabpath;
                return (string)tabpath;
            }
        }
        
        [WebBrowsable(false),
        Personalizable(PersonalizationScope.Shared)]
        public bool TabSSL
        {
            set
            {
                _tabssl = value;
            }
            get
            {
                // The bool settings use the same fallback, and a stored entry must be a bool or
                // the cast throws.
                object tabssl = ViewState["TabSSL"];
                if (null == tabssl)
                    return _tabssl;
                return (bool)tabssl;
            }
        }

        [WebBrowsable(false),
        Personalizable(PersonalizationScope.Shared)]
        public bool TabToolbar
        {
            set
            {
                _tabtoolbar = value;
            }
            get
            {
                object tabtoolbar = ViewState["TabToolbar"];
                if (null == tabtoolbar)
                    return _tabtoolbar;
                return (bool)tabtoolbar;
            }
        }

        [WebBrowsable(false),
        Personalizable(PersonalizationScope.Shared)]
        public bool TabTrusted
        {
            set
            {
                _tabtrusted = value;
            }
            get
            {
                object tabtrusted = ViewState["TabTrusted"];
                if (null == tabtrusted)
                    return _tabtrusted;
                return (bool)tabtrusted;
            }
        }
        
        [WebBrowsable(false),
        Personalizable(PersonalizationScope.Shared)]
        public bool TabImage
        {
            set
            {
                _tabimage = value;
            }
            get
            {
                object tabimage = ViewState["TabImage"];
                if (null == tabimage)
                    return _tabimage;
                return (bool)tabimage;
            }
        }

        /// <summary>
        /// Kept as text and not validated as a number, since it is copied as-is into the ":size="
        /// parameter of the image URL.
        /// </summary>
        [WebBrowsable(false),
        Personalizable(PersonalizationScope.Shared)]
        public string TabImgW
        {
            set
            {
                _tabimgw = value;
            }
            get
            {
                object tabimgw = ViewState["TabImgW"];
                if (null == tabimgw)
                    return _tabimgw;
                return (string)tabimgw;
            }
        }

        /// <summary>
        /// Also copied unchecked into the ":size=" parameter, after the width and a comma.
        /// </summary>
        [WebBrowsable(false),
        Personalizable(PersonalizationScope.Shared)]
        public string TabImgH
        {
            set
            {
                _tabimgh = value;
            }
            get
            {
                object tabimgh = ViewState["TabImgH"];
                if (null == tabimgh)
                    return _tabimgh;
                return (string)tabimgh;
            }
        }

        /// <summary>
        /// The backing fields hold the values the personalization framework assigns through the
        /// setters. Their initializers are what a fresh web part uses: toolbar shown, no trusted
        /// ticket, iframe embed over plain HTTP, and empty server and path so that nothing is
        /// loaded yet.
        /// </summary>
        string _tabserver = "";
        string _tabpath = "";
        bool _tabtoolbar = true;
        bool _tabtrusted = false;
        bool _tabimage = false;
        bool _tabssl = false;
        string _tabimgw = "";
        string _tabimgh = "";
        /// <summary>
        /// Used only to show the trusted-ticket failure message, and rendered only in that case.
        /// </summary>
        Label _lbl = null;

        protected override void CreateChildControls()
        {
            // Clearing first keeps the label and iframe from being added twice if the controls are
            // rebuilt.
            this.Controls.Clear();

            _lbl = new Label();
            Controls.Add(_lbl);

            _iframe = new HtmlGenericControl("iframe");
            Controls.Add(_iframe);
            // The iframe fills the web part's area. The src attribute is set only in
            // RenderContents.
            _iframe.Attributes.Add("width", "100%");
            _iframe.Attributes.Add("height", "100%");
            _iframe.Attributes.Add("scrolling", "auto");
            _iframe.Attributes.Add("frameborder", "0");


            base.CreateChildControls();
        }


        /// <summary>
        /// Editor part that exposes the eight settings as text boxes and check boxes. It is created
        /// only by CreateEditorParts and edits the TableauEmbeddedView returned as WebPartToEdit.
        /// </summary>
        private class TableauEmbedEditorPart : EditorPart
        {
            public TableauEmbedEditorPart() : base()
            {
                Title = "Tableau View Settings";
            }

            private CheckBox _tabToolbar, _tabTrusted, _tabImage, _tabSSL;
            private TextBox _tabServer, _tabPath, _tabImgW, _tabImgH;

            /// <summary>
            /// Copies every control value onto the web part through its setters and returns true,
            /// so the changes count as applied. No field is validated, so empty or non-numeric text
            /// is accepted.
            /// </summary>
            public override bool ApplyChanges()
            {
                TableauEmbeddedView webPart = (TableauEmbeddedView)WebPartToEdit;
                webPart.TabServer = TabServer.Text;
                webPart.TabPath = TabPath.Text;
                webPart.TabToolbar = TabToolbar.Checked;
                webPart.TabTrusted = TabTrusted.Checked;
                webPart.TabImage = TabImage.Checked;
                webPart.TabSSL = TabSSL.Checked;
                webPart.TabImgW = TabImgW.Text;
                webPart.TabImgH = TabImgH.Text;
                return true;
            }

            /// <summary>
            /// Loads the web part's current settings into the controls, overwriting the defaults
            /// set in CreateChildControls.
            /// </summary>
            public override void SyncChanges()
            {
                TableauEmbeddedView webPart = (TableauEmbeddedView)WebPartToEdit;
                TabServer.Text = webPart.TabServer;
                TabPath.Text = webPart.TabPath;
                TabToolbar.Checked = webPart.TabToolbar;
                TabTrusted.Checked = webPart.TabTrusted;
                TabImage.Checked = webPart.TabImage;
                TabSSL.Checked = webPart.TabSSL;
                TabImgW.Text = webPart.TabImgW;
                TabImgH.Text = webPart.TabImgH;                
            }

            /// <summary>
            /// The initial check states are only placeholders until SyncChanges fills in the real
            /// values.
            /// </summary>
            protected override void CreateChildControls()
            {
                Controls.Clear();
                _tabServer = new TextBox();
                _tabServer.Columns = 30;
                Controls.Add(_tabServer);
                _tabPath = new TextBox();
                _tabPath.Columns = 30;
                Controls.Add(_tabPath);

                _tabToolbar = new CheckBox();
                _tabToolbar.Checked = true;
                Controls.Add(_tabToolbar);

                _tabTrusted = new CheckBox();
                _tabTrusted.Checked = false;
                Controls.Add(_tabTrusted);

                _tabImage = new CheckBox();
                Controls.Add(_tabImage);

                _tabSSL = new CheckBox();
                Controls.Add(_tabSSL);

                _tabImgW = new TextBox();
                _tabImgW.Columns = 5;
                Controls.Add(_tabImgW);

                _tabImgH = new TextBox();
                _tabImgH.Columns = 5;
                Controls.Add(_tabImgH);
            }


            protected override void RenderContents(HtmlTextWriter writer)
            {

                // Writes the editor's layout markup around each control. The controls are reached
                // through the accessor properties, so they exist even if child creation has not
                // happened yet.
                writer.Write("<div class=ms-TPBody><div class=UserGeneric>");
                writer.Write("<div class=UserSectionHead><LABEL TITLE='Enter the name of your Tableau Server machine'>Tableau Server Name</LABEL></div>");
                writer.Write("<div class=UserSectionBody><div class=UserControlGroup><nobr>");
                TabServer.RenderControl(writer);
                writer.Write("</nobr></div></div>");
                writer.Write("<div class=UserSectionHead><LABEL TITLE='Enter the path to the view you want to embed'>View Path</LABEL></div>");
                writer.Write("<div class=UserSectionBody><div class=UserControlGroup><nobr>"); 
                TabPath.RenderControl(writer);
                writer.Write("</nobr></div></div>");
                writer.Write("<div style='width:100%' class='UserDottedLine'></div>");
                writer.Write("<div class=UserSectionHead>");
                TabToolbar.RenderControl(writer);
                writer.Write("&nbsp;&nbsp;<LABEL TITLE='Toggle whether the toolbar is visible in the embedded view or not'>Show Toolbar</LABEL>");
                writer.Write("</div>");  
                writer.Write("<div style='width:100%' class='UserDottedLine'></div>");      
                writer.Write("<div class=UserSectionHead>");
                TabTrusted.RenderControl(writer);
                writer.Write("&nbsp;&nbsp;<LABEL TITLE='Toggle whether trusted authentication is performed or not'>Use Trusted Authentication</LABEL>");
                writer.Write("</div>");
                writer.Write("<div style='width:100%' class='UserDottedLine'></div>");
                writer.Write("<div class=UserSectionHead>");
                TabSSL.RenderControl(writer);
                writer.Write("&nbsp;&nbsp;<LABEL TITLE='Toggle whether SSL is used to connect to the Tableau Server'>Use SSL</LABEL>");
                writer.Write("</div>");
                writer.Write("<div style='width:100%' class='UserDottedLine'></div>");
                writer.Write("<div class=UserSectionHead>");
                TabImage.RenderControl(writer);
                writer.Write("&nbsp;&nbsp;<LABEL TITLE=''>Embed view as an image</LABEL>");
                writer.Write("</div>");
                writer.Write("<div class=UserSectionHead><LABEL TITLE='Enter the width (in pixels) of the image'>Image Width</LABEL></div>");
                writer.Write("<div class=UserSectionBody><div class=UserControlGroup><nobr>");
                TabImgW.RenderControl(writer);
                writer.Write("&nbsp;&nbsp;<LABEL TITLE=''>pixels</LABEL>");
                writer.Write("</nobr></div></div>");
                writer.Write("<div class=UserSectionHead><LABEL TITLE='Enter the height (in pixels) of the image'>Image Height</LABEL></div>");
                writer.Write("<div class=UserSectionBody><div class=UserControlGroup><nobr>");
                TabImgH.RenderControl(writer);
                writer.Write("&nbsp;&nbsp;<LABEL TITLE=''>pixels</LABEL>");
                writer.Write("</nobr></div></div>");
                writer.Write("</div></div>");


            }

            /// <summary>
            /// Each accessor calls EnsureChildControls before returning its field, so ApplyChanges,
            /// SyncChanges and RenderContents never see a null control, whatever order the
            /// framework calls them in.
            /// </summary>
            private TextBox TabServer
            {
                get
                {
                    EnsureChildControls();
                    return _tabServer;
                }
            }

            private TextBox TabPath
            {
                get
                {
                    EnsureChildControls();
                    return _tabPath;
                }
            }

            private CheckBox TabToolbar
            {
                get
                {
                    EnsureChildControls();
                    return _tabToolbar;
                }
            }

            private CheckBox TabTrusted
            {
                get
                {
                    EnsureChildControls();
                    return _tabTrusted;
                }
            }

            private CheckBox TabImage
            {
                get
                {
                    EnsureChildControls();
                    return _tabImage;
                }
            }

            private CheckBox TabSSL
            {
                get
                {
                    EnsureChildControls();
                    return _tabSSL;
                }
            }

            private TextBox TabImgW
            {
                get
                {
                    EnsureChildControls();
                    return _tabImgW;
                }
            }

            private TextBox TabImgH
            {
                get
                {
                    EnsureChildControls();
                    return _tabImgH;
                }
            }

        }
    }
}
