/*
 * Creates the state object with a suffix taken from the application path, replacing each slash
 * with an underscore so /RDWeb becomes _RDWeb. Each application path therefore yields its own
 * suffix within the same session.
 */
using log4net;
using System.Web;

namespace Norrora.RDWeb.MFA
{
    class SessionBasedWithApplicationSuffixNorroraStateFactory : INorroraStateFactory
    {
        static ILog logger = LogManager.GetLogger(typeof(SessionBasedWithApplicationSuffixNorroraStateFactory));
        
        public INorroraState create(HttpContextBase httpContext)
        {
            var suffix = httpContext.Request.ApplicationPath.Replace('/', '_');
            logger.DebugFormat("Creatging norrora state with suffix {0}", suffix);
            return new NorroraState(httpContext.Session, suffix);
        }
    }
}
