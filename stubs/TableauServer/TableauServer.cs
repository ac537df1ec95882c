// Stand-in for Tableau Server, which can't be had here: it issues trusted tickets and answers a
// view's address with a plain page that names the view instead of rendering it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace TableauServer
{
    public static class TableauServer
    {
        /// <summary>
        /// Issued tickets that are not used yet, with the user each was issued for.
        /// </summary>
        private static Dictionary<string, string> _tickets = new Dictionary<string, string>();

        /// <summary>
        /// Listens on the address given as the argument, for example http://127.0.0.1:8095/.
        /// </summary>
        public static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                string path = request.Url.AbsolutePath;
                string answer;
                if (request.HttpMethod == "POST" && path == "/trusted")
                {
                    answer = IssueTicket(new StreamReader(request.InputStream, Encoding.ASCII).ReadToEnd());
                }
                else if (path.StartsWith("/trusted/"))
                {
                    string[] parts = path.Split(new char[] { '/' }, 4);
                    string user;
                    if (parts.Length == 4 && _tickets.TryGetValue(parts[2], out user))
                    {
                        _tickets.Remove(parts[2]);
                        answer = ViewPage(parts[3], request.Url.Query, user);
                    }
                    else
                    {
                        context.Response.StatusCode = 401;
                        answer = "<html><body><p>Unknown or used ticket.</p></body></html>";
                    }
                }
                else
                {
                    answer = ViewPage(path.Substring(1), request.Url.Query, null);
                }
                byte[] body = Encoding.UTF8.GetBytes(answer);
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Answers a form with username and client_ip: a new ticket for a user name, "-1" for none.
        /// </summary>
        private static string IssueTicket(string form)
        {
            string user = HttpUtility.ParseQueryString(form)["username"];
            if (String.IsNullOrEmpty(user))
                return "-1";
            string ticket = Guid.NewGuid().ToString("N");
            _tickets[ticket] = user;
            return ticket;
        }

        private static string ViewPage(string viewPath, string query, string user)
        {
            string page = "<html><body><p>View: " + HttpUtility.HtmlEncode(viewPath) + "</p><p>Query: " + HttpUtility.HtmlEncode(query) + "</p>";
            if (user != null)
                page += "<p>User: " + HttpUtility.HtmlEncode(user) + "</p>";
            return page + "</body></html>";
        }
    }
}
