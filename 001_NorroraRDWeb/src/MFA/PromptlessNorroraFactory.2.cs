using log4net;
using Norrora.RDWeb.promptless;
using Norrora.RDWeb.Settings;
using Norrora.Sdk.TwoFactor;

namespace Norrora.RDWeb.MFA
{    
    /// <summary>
    /// Builds the program-based authenticator from freshly loaded registry settings on each call.
    /// </summary>
    public class PromptlessNorroraFactory : Norrora2FAFactory
    {
        public INorroraSettingsProvider SettingsProvider { get; set; }
        private static ILog log = LogManager.GetLogger(typeof(PromptlessNorroraFactory));

        public INorrora create()
        {
            log.Debug("Creating promptless authenticator");
            NorroraApplicationSettings settings = SettingsProvider.LoadSettings();
            NorroraPromptlessAuthenticator norrora = new NorroraPromptlessAuthenticator
            {
                PathToNorroraAuthenticatorApp = settings.NorroraAuthPath,
                SystemToken = settings.SystemToken,
                SecretKey = settings.SecretKey,
                APIServer = settings.ApiUrl,
                BypassOnFailure = !settings.BlockWhenAuthenticationFails,
                AuthenticationMethods = settings.AuthenticationMethods
            };

            // Output from the authenticator program is read and logged only when a Logger is set.
            NorroraLogger ourSdkCompatibleNorroraLogger = new NorroraLogger();            
            norrora.Logger = ourSdkCompatibleNorroraLogger;            
                       

            return norrora;
        }
    }
}
