/*
 * Keeps a user's second-factor result in a signed cookie. The cookie value is a token from
 * AuthenticationTokenHandler over the payload "identity name|cookie name". A request counts as
 * authenticated only when the token verifies and its payload equals the payload built for the
 * current user. Logout replaces the cookie with an already-expired one. AuthenticationTokenHandler
 * must be set before any method other than logOutFromNorrora is used.
 */
using log4net;
using Norrora.IIS.Token;
using System;
using System.Web;


namespace Norrora.IIS.MFA
{
    public class CookieBasedState : Norrora.RDWeb.MFA.INorroraState
    {
        
        public static readonly string DEFAULT_COOKIE_NAME = "norrora";

        private HttpContextBase context;
        
        private static readonly ILog log = LogManager.GetLogger(typeof(CookieBasedState));

        public IAuthenticationTokenHandler AuthenticationTokenHandler { get; set; }
        
        public string CookieName { get; set; } = DEFAULT_COOKIE_NAME;

        public CookieBasedState(HttpContextBase httpContext)
        {
            this.context = httpContext;
        }

        /// <summary>
        /// Any failure returns false: a bad signature, wrong format, expiry or missing handler. A
        /// cookie issued to another user also fails, because its payload names that user.
        /// </summary>
        public bool isAuthenticatedWithNorrora()
        {
            try
            {
                var existingCookie = context.Request.Cookies.Get(CookieName);
                if (existingCookie == null)
                {
                    return false;
                }

                return string.Equals(AuthenticationTokenHandler.getPayload(existingCookie.Value), createTokenPayload());
            }
            catch (Exception e)
            {
                log.Debug("The following error occurred while checking cookie content: ", e);
                return false;
            }
        }

        public void logOutFromNorrora()
        {
            var cookie = new HttpCookie(this.CookieName);
            // Setting the expiry in the past makes the browser drop the cookie. The value is empty
            // because the cookie only exists to be removed.
            cookie.Expires = DateTime.Now.AddDays(-10);
            context.Response.Cookies.Set(cookie);
        }

        public void setAuthenticatedWithNorrora()
        {
            HttpCookie cookie = createCookie();
            context.Response.Cookies.Add(cookie);
        }

        /// <summary>
        /// Secure limits the cookie to HTTPS, and HttpOnly hides it from page script. The token
        /// embeds the current time, so each call yields a new value.
        /// </summary>
        private HttpCookie createCookie()
        {
            string tokenPayload = createTokenPayload();
            var cookieValue = AuthenticationTokenHandler.createTokenForPayload(tokenPayload);

            return new HttpCookie(this.CookieName, cookieValue)
            {
                Secure = true,
                HttpOnly = true
            };
        }

        /// <summary>
        /// For user "alice" and cookie "norrora" this gives "alice|norrora".
        /// </summary>
        private string createTokenPayload()
        {
            return context.User.Identity.Name + "|" + CookieName;
        }


        /// <summary>
        /// Writes the same cookie as setAuthenticatedWithNorrora, so a bypassed user passes
        /// isAuthenticatedWithNorrora exactly like an authenticated one until the token expires.
        /// </summary>
        public void setBypassedByNorrora()
        {
            HttpCookie cookie = createCookie();
            context.Response.Cookies.Add(cookie);
        }
    }
}
