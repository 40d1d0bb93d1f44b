using System.Linq;
using System.Web;

namespace Norrora.RDWeb
{
    /// <summary>
    /// Main Norrora redirection handler - for redirection from RDWeb to Norrora Prompt or error page.
    /// </summary>
    public class NorroraRedirector
    {        
        /// <summary>
        /// Absolute path, so the error page must sit under /RDWeb/norrora on the same site.
        /// </summary>
        public static readonly string ERROR_PAGE = "/RDWeb/norrora/error.aspx?errorId=";
        /// <summary>
        /// Page, where Norrora error page content was cortrupted somehow
        /// </summary>
        private static readonly string errorPageContent = @"
        <html>
            <head>
                <title > Norrora </title >
                <meta http-equiv='X-UA-Compatible' content='IE=edge'>
            </head>
            <body style='text-align: center; font-size:1.5em'>
                <div style = 'vertical-align:central;margin-top:100px;' >
                    Something went wrong while authenticating with Norrora Multi-Factor Authentication.
                    Please contact your administrator or <a href = 'LogOff.aspx' > click </ a >
                    to try again (you will be logged out and asked to log in again).
                </div>
                <p style = 'vertical-align:central;margin-top:100px;margin-right:200px; font-weight: bold;' align='right'>Error id: ERROR_ID</p>                            
        </body>
        </html>";

        public virtual void redirectToErrorPage(HttpApplication app, string errorId)
        {
            //get lang from url - find Value between 2 slashes like /en-US/
            string lang = getLang(app);

            // The lang parameter is empty when the URL has no language segment.
            app.Response.Redirect(ERROR_PAGE + errorId+"&lang="+lang,false);
            // The redirect does not end the response, so CompleteRequest stops the rest of the
            // pipeline.
            app.CompleteRequest();
        }

        private static string getLang(HttpApplication app)
        {
            return new RdWebHelper(new HttpRequestWrapper(app.Request)).getLangDir();
        }
    }
}
