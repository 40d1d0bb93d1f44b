/*
 * Builds the RD Web logoff.aspx address for a request and tells whether a URL points at that page.
 */
using System;
using System.Linq;
using System.Web;

namespace Norrora.RDWeb
{
    public class LogoutUrl
    {
        private string logoutActionFileName = "logoff.aspx";

        /// <summary>
        /// Virtual, so a subclass can supply its own helper, for example to control getLangDir.
        /// </summary>
        protected virtual RdWebHelper createRDWebHelper(HttpRequestBase request)
        {
            return new RdWebHelper(request);
        }

        public virtual string Get(HttpRequestBase request)
        {
            var rdWebHelper = this.createRDWebHelper(request);

            var scheme = request.Url.GetLeftPart(UriPartial.Authority);             
            var langDir = rdWebHelper.getLangDir();

            if (string.IsNullOrEmpty(langDir))
            {
                return string.Format("{0}{1}/{2}", scheme, request.ApplicationPath, this.logoutActionFileName);
            }
            else
            {
                return string.Format("{0}{1}/{2}/{3}", scheme, request.ApplicationPath, langDir, logoutActionFileName);
            }          
        }

        /// <summary>
        /// Lowercases the whole URL, query included, and matches the file name anywhere in it.
        /// </summary>
        public bool isLogoutUrl(Uri request)
        {
            return request.ToString().ToLower().Contains(this.logoutActionFileName);
        }
    }
}
