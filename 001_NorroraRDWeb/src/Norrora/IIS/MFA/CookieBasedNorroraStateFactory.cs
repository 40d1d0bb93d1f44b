/*
 * Builds a cookie-backed Norrora state for one HTTP request. CookieName and SettingsProvider must
 * be set before create is called. Each call loads the settings again and wires an HMAC-SHA256
 * token handler keyed with SessionSecretKey, with a lifetime of AuthCookieLifeDurationSec seconds.
 */
using log4net;
using Norrora.IIS.MFA;
using Norrora.IIS.Token;

using Norrora.RDWeb.MFA;
using Norrora.RDWeb.Settings;
using System.Web;


namespace Norrora.IIS.MFA
{
    public class CookieBasedNorroraStateFactory : INorroraStateFactory
    {

        private static readonly ILog log = LogManager.GetLogger(typeof(CookieBasedNorroraStateFactory));

        public string CookieName { get; set; }

        public INorroraSettingsProvider SettingsProvider { get; set; }

        public INorroraState create(HttpContextBase httpContext)
        {
            log.Debug("Creating norrora state");
            var loadedSettings = SettingsProvider.LoadSettings();
            log.DebugFormat("Settings: {0}", loadedSettings);

            var cookieBasedState = new CookieBasedState(httpContext)
            {
                 CookieName = CookieName
            };
            log.DebugFormat("Creating token handler, auth token life time: {0}s", loadedSettings.AuthCookieLifeDurationSec);

            // The signing key and the lifetime both come from the settings loaded in this call.
            // Tokens written and checked on one request therefore use the same key.
            cookieBasedState.AuthenticationTokenHandler = new HMACSha256AuthenticationTokenHandler()
            {
                Key = loadedSettings.SessionSecretKey,
                TokenLifeTimeManager = new TokenLifeTimeManager()
                {
                    TokenLifeTimeInSeconds = loadedSettings.AuthCookieLifeDurationSec
                }
            };

            return cookieBasedState;
        }
    }
}
