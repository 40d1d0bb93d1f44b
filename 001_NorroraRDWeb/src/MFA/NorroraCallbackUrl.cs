/*
 * Supplies the callback URL as the full URL of the current request, including its query string.
 */
using log4net;
using Norrora.RDWeb.Settings;
using Norrora.Sdk.TwoFactor;

namespace Norrora.RDWeb.MFA
{
    public class NorroraCallbackUrl : INorroraCallbackUrlCreator
    {
            
        public string create(System.Web.HttpContextBase context)
        {
            return context.Request.Url.ToString();
        }
    }
}
