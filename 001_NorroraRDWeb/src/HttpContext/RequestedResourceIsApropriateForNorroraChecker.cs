using System;
using System.Linq;
using System.Web;

namespace Norrora.RDWeb.HttpContext
{
    public class RequestedResourceIsApropriateForNorroraChecker : IHttpContextRequiresNorroraChecker
    {
        /// <summary>
        /// We don't want to challenge Norrora Callback with Norrora auth, it would result with infinite loop.
        /// </summary>
        public bool requiresNorroraAuthentication(HttpContextBase context)
        {
            // The application path prefix is cut off before matching. This assumes Path starts
            // with ApplicationPath; otherwise Substring takes the wrong part or throws.
            return !context.Request.Path.Substring(context.Request.ApplicationPath.Length).ToLower().Contains("rdweb/norrora/");
        }
    }
}
