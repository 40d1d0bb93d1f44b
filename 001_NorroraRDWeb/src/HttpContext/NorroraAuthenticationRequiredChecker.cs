/*
 * Decides whether a request needs Norrora authentication by running a list of checkers in order.
 * The first checker that returns false ends the check with false. The answer is true only when
 * every checker returns true, or when the list is empty.
 */
using System.Collections.Generic;
using System.Web;
using log4net;
using Norrora.RDWeb.Feed;
using Norrora.RDWeb.MFA;

namespace Norrora.RDWeb.HttpContext
{
    public class NorroraAuthenticationRequiredChecker
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(NorroraAuthenticationRequiredChecker));

        /// <summary>
        /// By default this requires a finished first-factor login and a request path that is not
        /// under rdweb/norrora/. The list can be replaced.
        /// </summary>
        public List<IHttpContextRequiresNorroraChecker> AuthenticationRequiredCheckers { get; set; } = new List<IHttpContextRequiresNorroraChecker>
        {
            new ContextHasFirstFactorFinishedChecker(),
            new RequestedResourceIsApropriateForNorroraChecker()
        };
        

        public virtual bool needsNorroraAuthentication(HttpContextBase context)
        {
            log.Debug("Checking whether request requires Norrora Auth...");

            foreach (var authenticationRequiredChecker in AuthenticationRequiredCheckers)
            {
                var requiresNorroraAuthentication = authenticationRequiredChecker.requiresNorroraAuthentication(context);
                if (requiresNorroraAuthentication)
                {
                    log.DebugFormat("{0} : {1}", authenticationRequiredChecker.GetType().Name, requiresNorroraAuthentication);
                }
                else
                {
                    log.DebugFormat("Does not need Norrora auth, because of checker: {0} ", authenticationRequiredChecker.GetType().Name);
                    return false;
                }
                
            }

            return true;
        }

    }
}
