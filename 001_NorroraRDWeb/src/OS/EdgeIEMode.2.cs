using System;
using System.Web;
using log4net;

namespace Norrora.RDWeb.OS
{
    public static class EdgeIEMode
    {
        public static void HandleIEModeOnEdge(HttpApplication app, HttpRequestBase currentRequest, ILog log)
        {
            //Edge in IE mode switches to IE11 browser, this in conjunction with modern policy handling causes
            //RDWEB to error when it is not running in compatibility mode.
            //To avoid that we check if browser is IE and if so perform redirect to the same Url
            //it will make url to be replaced by the ones provided with the cookie and work properly
            if (HttpContext.Current?.Request?.Browser.Type.ToUpper() == "INTERNETEXPLORER11")
            {
                log.DebugFormat("Detected IE MODE! Refreshing");
                log.DebugFormat("callbackUrl: {0}", currentRequest.RawUrl.Split('?')[0]);

                //refresh the Url to apply cookies inside Edge
                app.Response.Redirect(currentRequest.RawUrl.Split('?')[0], false);
                app.CompleteRequest();
            }
        }
    }
}
