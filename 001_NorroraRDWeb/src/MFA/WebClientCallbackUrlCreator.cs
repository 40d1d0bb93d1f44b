/*
 * Builds the callback address from the current request's scheme, host and port followed by the
 * fixed path /RDWeb/norrora/callback.aspx. The request's own path and application path are
 * dropped, so any page in the application gets the same callback address.
 */
using log4net;
using System.Web;

namespace Norrora.RDWeb.MFA
{
    class WebClientCallbackUrlCreator : INorroraCallbackUrlCreator
    {
        static ILog log = LogManager.GetLogger(typeof(WebClientCallbackUrlCreator));

        public string create(HttpContextBase context)
        {
            string url = context.Request.Url.GetLeftPart(System.UriPartial.Authority) + "/RDWeb/norrora/callback.aspx";
            log.DebugFormat("Setting callback url for request URL {0} to {1}", context.Request.Url, url);
            return url;
        }
    }
}
