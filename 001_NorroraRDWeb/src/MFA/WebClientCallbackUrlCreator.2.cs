using log4net;
using System;
using System.Web;

namespace Norrora.RDWeb.MFA
{
    class WebClientCallbackUrlCreator : INorroraCallbackUrlCreator
    {
        private static ILog log = LogManager.GetLogger(typeof(WebClientCallbackUrlCreator));
        public string create(HttpContextBase context)
        {
            string result = context.Request.Url.GetLeftPart(UriPartial.Authority) + "/RDWeb/norrora/callback.aspx";
            log.DebugFormat("Setting callback url for request URL {0} to {1}", context.Request.Url, result);
            return result;
        }
    }
}
