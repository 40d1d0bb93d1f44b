using System.Web;
using Norrora.RDWeb.MFA;

namespace Norrora.RDWeb.HttpContext
{
    /// <summary>
    /// Returns false if HttpContext was already authenticated with Norrora.
    /// </summary>
    public class ContextWasNotAuthenticatedWithNorroraChecker : IHttpContextRequiresNorroraChecker
    {
        /// <summary>
        /// Defaults to session-based state and can be replaced through the setter.
        /// </summary>
        public INorroraStateFactory NorroraStateFactory { get; set; } = new HttpSessionBasedNorroraStateFactory();

        public bool requiresNorroraAuthentication(HttpContextBase context)
        {
            // A new state object is created from the context on every call and is not cached.
            return !NorroraStateFactory.create(context).isAuthenticatedWithNorrora();
        }
    }
}
