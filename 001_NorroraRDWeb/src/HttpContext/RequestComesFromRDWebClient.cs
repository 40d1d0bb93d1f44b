using System;
using System.Linq;
using System.Web;

namespace Norrora.RDWeb.HttpContext
{
    public class RequestComesFromRDWebClient : IHttpContextRequiresNorroraChecker
    {
        public virtual bool requiresNorroraAuthentication(HttpContextBase context)
        {
            return requiresNorroraAuthentication(context.Request);
        }
        
        /// <summary>
        /// RD Web client passes both headers, in different parts of login from Web client flow.
        /// </summary>
        public virtual bool requiresNorroraAuthentication(HttpRequestBase request)
        {
            // Both conditions are required: the Accept types must be present and include
            // "application/json", and the referrer must name the web client.
            return request.AcceptTypes != null && request.AcceptTypes.Contains("application/json") && comesFromWebClient(request);
        }

        protected bool comesFromWebClient(HttpRequestBase request)
        {
            // The match is case-insensitive on the referrer path only, so a missing referrer is
            // always false.
            return request.UrlReferrer != null && request.UrlReferrer.LocalPath.ToLower().Contains("webclient");
        }
    }
}
