/*
 * Handles requests whose browser capability type is INTERNETEXPLORER11 by redirecting them to the
 * same path without the query string. Passing false to Redirect and then calling CompleteRequest
 * ends the pipeline without a thread abort.
 */
using log4net;
using Norrora.RDWeb.Settings;
using System;
using System.Web;

namespace Norrora.RDWeb.OS
{
    public static class EdgeIEMode
    {
        public static void HandleIEModeOnEdge(HttpApplication app, HttpRequestBase currentRequest, ILog log)
        {
            if (System.Web.HttpContext.Current?.Request?.Browser.Type.ToUpper() == "INTERNETEXPLORER11")
            {
                log.DebugFormat("Detected IE MODE! Refreshing");
                log.DebugFormat("callbackUrl: {0}", currentRequest.RawUrl.Split('?')[0]);

                // For a raw URL of /a/b.aspx?x=1 the redirect target is /a/b.aspx.
                app.Response.Redirect(currentRequest.RawUrl.Split('?')[0], false);
                app.CompleteRequest();
            }
        }
    }
}
