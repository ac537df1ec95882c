using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Xunit;

namespace TableauEmbeddedView.TableauEmbeddedView
{
    /// <summary>
    /// Starts the example with its own start command and stops it after the tests.
    /// </summary>
    public class ExampleHost : IDisposable
    {
        private Process _start;

        public ExampleHost()
        {
            string start = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../example/start");
            _start = Process.Start(new ProcessStartInfo("bash", start) { UseShellExecute = false });
            // Polls the page once a second. A WebException is swallowed only while fewer than 300
            // attempts have failed and the script is still running. A script that exits, or one
            // that gives no answer for about five minutes, lets the exception escape and fails the
            // fixture.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    ExampleTests.Get(ExampleTests.PageUrl);
                    return;
                }
                catch (WebException) when (attempt < 300 && !_start.HasExited)
                {
                    Thread.Sleep(1000);
                }
            }
        }

        public void Dispose()
        {
            Process.Start("kill", _start.Id.ToString()).WaitForExit();
            _start.WaitForExit();
        }
    }

    /// <summary>
    /// Drives the example page over HTTP with postbacks, as a user's browser does.
    /// </summary>
    public class ExampleTests : IClassFixture<ExampleHost>
    {
        public const string PageUrl = "http://127.0.0.1:8080/Default.aspx";

        public static string Get(string url)
        {
            using (WebClient client = new WebClient())
            {
                return client.DownloadString(url);
            }
        }

        /// <summary>
        /// Fills in the editor of a freshly loaded page and presses OK.
        /// </summary>
        private static string Submit(string server, string path, bool toolbar, bool trusted)
        {
            NameValueCollection form = new NameValueCollection();
            List<string> texts = new List<string>();
            List<string> checkBoxes = new List<string>();
            // The pattern needs type before name in each input. Value is optional, so a hidden
            // field without one is posted back empty.
            foreach (Match input in Regex.Matches(Get(PageUrl), "<input [^>]*type=\"(\\w+)\"[^>]*name=\"([^\"]+)\"(?:[^>]*value=\"([^\"]*)\")?"))
            {
                // Hidden fields go back unchanged so the postback carries the page's state. Text
                // boxes and checkboxes are only collected by name, in page order.
                if (input.Groups[1].Value == "hidden")
                    form[input.Groups[2].Value] = input.Groups[3].Value;
                else if (input.Groups[1].Value == "text")
                    texts.Add(input.Groups[2].Value);
                else if (input.Groups[1].Value == "checkbox")
                    checkBoxes.Add(input.Groups[2].Value);
            }
            // The editor shows the server and path first, then Show Toolbar and Use Trusted Authentication.
            form[texts[0]] = server;
            form[texts[1]] = path;
            // As in a browser, an unchecked box is left out of the form entirely.
            if (toolbar)
                form[checkBoxes[0]] = "on";
            if (trusted)
                form[checkBoxes[1]] = "on";
            form["OK"] = "OK";
            using (WebClient client = new WebClient())
            {
                return Encoding.UTF8.GetString(client.UploadValues(PageUrl, form));
            }
        }

        [Fact]
        public void EditedSettingsAreShownAndKept()
        {
            // The attribute is HTML-encoded, so the joining ampersands appear as &amp;. The path's
            // own query comes first, and :toolbar=no follows because the toolbar box is off.
            string src = "src=\"http://127.0.0.1:8095/views/Sales/Region?Year=2012&amp;:embed=yes&amp;:toolbar=no\"";
            Assert.Contains(src, Submit("127.0.0.1:8095", "views/Sales/Region?Year=2012", false, false));

            string page = Get(PageUrl);
            Assert.Contains(src, page);
            Assert.Contains("value=\"127.0.0.1:8095\"", page);
            Assert.Contains("value=\"views/Sales/Region?Year=2012\"", page);
            Assert.DoesNotContain("checked", page);
        }

        [Fact]
        public void TrustedSignInOpensTheViewAsTheSignedInUserOrShowsTheError()
        {
            string page = Submit("127.0.0.1:8095", "views/Sales/Region", true, true);
            Match frame = Regex.Match(page, "src=\"(http://127\\.0\\.0\\.1:8095/trusted/\\w+/views/Sales/Region\\?:embed=yes[^\"]*)\"");
            Assert.True(frame.Success, page);
            Assert.Contains("DOM\\ann", Get(HttpUtility.HtmlDecode(frame.Groups[1].Value)));

            // With no server answering on port 1, the ticket request fails. The part must then
            // show the error text instead of a frame.
            page = Submit("127.0.0.1:1", "views/Sales/Region", true, true);
            Assert.Contains("Couldn't embed the Tableau view because an exception occurred:", page);
            Assert.DoesNotContain("GetTableauTicket", page);
            Assert.DoesNotContain("<iframe", page);
        }
    }
}
