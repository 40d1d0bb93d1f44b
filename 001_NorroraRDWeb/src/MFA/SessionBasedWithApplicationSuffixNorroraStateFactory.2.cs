using log4net;
using System;
using System.Web;
using System.Web.SessionState;

namespace Norrora.RDWeb.MFA
{
    /// <summary>
    /// The suffix keys the state per virtual application, for example "/RDWeb/Pages" becomes
    /// "_RDWeb_Pages".
    /// </summary>
    class SessionBasedWithApplicationSuffixNorroraStateFactory : INorroraStateFactory
    {
        private static ILog logger = LogManager.GetLogger(typeof(SessionBasedWithApplicationSuffixNorroraStateFactory));
        public INorroraState create(HttpContextBase httpContext)
        {
            string suffix = httpContext.Request.ApplicationPath.Replace('/', '_');
            logger.DebugFormat("Creatging norrora state with suffix {0}", suffix);
            return new NorroraState(httpContext.Session, suffix);
        }
    }
}
