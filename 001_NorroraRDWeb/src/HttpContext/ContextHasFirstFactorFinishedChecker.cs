using System.Web;
using Norrora.RDWeb.MFA;

namespace Norrora.RDWeb.HttpContext
{
    /// <summary>
    /// Returns True if context contains information that a user was authenticated.
    /// </summary>
    public class ContextHasFirstFactorFinishedChecker : IHttpContextRequiresNorroraChecker
    {
        /// <summary>
        /// Every link is null-checked, so an anonymous or missing user gives false and skips the
        /// second step.
        /// </summary>
        public bool requiresNorroraAuthentication(HttpContextBase context)
        {
            return (context.User != null && context.User.Identity != null && context.User.Identity.IsAuthenticated);
        }
    }
}
