/*
 * Builds a prompt-less authenticator from freshly loaded settings on every create call, so
 * registry changes apply to the next authenticator without a restart. It copies the helper path,
 * credentials, API server, allowed methods, fail mode and proxy settings, then attaches a logger.
 * SettingsProvider must be set before create is called.
 */
using log4net;
using Norrora.RDWeb.promptless;
using Norrora.RDWeb.Settings;
using Norrora.Sdk.TwoFactor;

namespace Norrora.RDWeb.MFA
{
    public class PromptlessNorroraFactory : Norrora2FAFactory
    {
        static ILog log = LogManager.GetLogger(typeof(PromptlessNorroraFactory));

        public INorroraSettingsProvider SettingsProvider { get; set; }

        public INorrora create()
        {
            log.Debug("Creating promptless authenticator");
            NorroraApplicationSettings settings = SettingsProvider.LoadSettings();
            NorroraPromptlessAuthenticator result = new NorroraPromptlessAuthenticator
            {
                PathToNorroraAuthenticatorApp = settings.NorroraAuthPath,
                SystemToken = settings.SystemToken,
                SecretKey = settings.SecretKey,
                APIServer = settings.ApiUrl,
                BypassOnFailure = !settings.BlockWhenAuthenticationFails,
                AuthenticationMethods = settings.AuthenticationMethods,
                ProxyMode = settings.ProxyMode,
                ProxyHost = settings.ProxyHost,
                ProxyPort = settings.ProxyPort,
                ProxyUser = settings.ProxyUser,
                ProxyPassword = settings.ProxyPassword
            };
            result.Logger = new NorroraLogger();
            return result;
        }
    }
}
