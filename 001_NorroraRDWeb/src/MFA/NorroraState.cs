/*
 * Keeps a per-session boolean flag recording that the user passed Norrora authentication. Both the
 * authenticated and bypassed setters store true under the key, the check reads it back, and
 * logging out nulls it. With a null session, the setters do nothing and the check returns false.
 */
using log4net;
using System.Web;

namespace Norrora.RDWeb.MFA
{
    public class NorroraState : INorroraState
    {
        public static readonly string SESSION_KEY = "authenticatedWithNorrora";
        private readonly HttpSessionStateBase httpSession;

        private string sessionKey;

        private static ILog log = LogManager.GetLogger(typeof(NorroraState));

        public NorroraState(HttpSessionStateBase session)
        {
            httpSession = session;
            sessionKey = SESSION_KEY;
        }

        /// <summary>
        /// The suffix lets several independent flags share one session; for example, suffix "App2"
        /// gives the key "authenticatedWithNorroraApp2".
        /// </summary>
        public NorroraState(HttpSessionStateBase session, string sessionKeySuffix)
        {
            httpSession = session;
            sessionKey = SESSION_KEY + sessionKeySuffix;
        }

        private bool sessionExists()
        {
            return httpSession != null;
        }

        public virtual bool isAuthenticatedWithNorrora()
        {
            // The null test must come before the cast, because unboxing a null session value to
            // bool would throw.
            return sessionExists() && (httpSession[sessionKey]) != null && ((bool)httpSession[sessionKey]) == true;            
        }

        public void setAuthenticatedWithNorrora()
        {
            if (sessionExists())
            {
                log.DebugFormat("Setting user as authenticated with Norrora session key {0}", sessionKey);
                httpSession.Add(sessionKey, true);
            }
        }

        public void setBypassedByNorrora()
        {
            if (sessionExists())
            {
                log.DebugFormat("Setting user as bypassed by Norrora, session key {0}", sessionKey);
                // Stores the same true value as setAuthenticatedWithNorrora, so a bypassed user
                // cannot be told apart from an authenticated one when checked.
                httpSession.Add(sessionKey, true);
            }
        }

        public void logOutFromNorrora()
        {
            if (sessionExists())
            {
                log.DebugFormat("Logging out from Norrora, session key {0}", sessionKey);
                // Setting the value to null, rather than removing it, is enough for
                // isAuthenticatedWithNorrora to return false.
                httpSession[sessionKey] = null;
            }            
        }
    }
}
