// Stand-in for the SharePoint object model, which can't be had here: only the members that the
// web part calls. The signed-in user is the current HTTP request's user.
using System.Web;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>
    /// The SharePoint context of the current HTTP request.
    /// </summary>
    public class SPContext
    {
        private HttpContext _context;

        private SPContext(HttpContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Null outside an HTTP request.
        /// </summary>
        public static SPContext Current
        {
            get { return HttpContext.Current == null ? null : new SPContext(HttpContext.Current); }
        }

        public Microsoft.SharePoint.SPWeb Web
        {
            get { return new Microsoft.SharePoint.SPWeb(_context); }
        }
    }
}

namespace Microsoft.SharePoint
{
    /// <summary>
    /// The site that the request is in.
    /// </summary>
    public class SPWeb
    {
        private HttpContext _context;

        internal SPWeb(HttpContext context)
        {
            _context = context;
        }

        public SPUser CurrentUser
        {
            get { return new SPUser(_context.User.Identity.Name); }
        }
    }

    public class SPUser
    {
        internal SPUser(string loginName)
        {
            LoginName = loginName;
        }

        public string LoginName { get; private set; }
    }
}
