using log4net;
using Norrora.RDWeb.Settings;
using Norrora.Sdk.TwoFactor;

namespace Norrora.RDWeb.MFA
{
    /// <summary>
    /// Creates instances of Norrora (the service communication object) based on the provided application settings
    /// </summary>
    public class RDWebNorrora2FAFactory : Norrora2FAFactory
    {
        public INorroraSettingsProvider NorroraSettingsProvider { get; set; }

        public INorrora create()
        {
            NorroraApplicationSettings applicationSettings = NorroraSettingsProvider.LoadSettings();
                        
            Norrora.Sdk.TwoFactor.Norrora norrora;
            // there is a default value for API server url in Sdk Norrora object so getting an empty value is a problem - we have them in registry as an Option
            if (string.IsNullOrEmpty(applicationSettings.ApiUrl))
            {
                norrora = new Norrora.Sdk.TwoFactor.Norrora(applicationSettings.SystemToken,
                applicationSettings.SecretKey,
                applicationSettings.ProxyHost,
                applicationSettings.ProxyPort,
                applicationSettings.ProxyUser,
                applicationSettings.ProxyPassword,
                applicationSettings.ProxyMode);
                
            } else
            {
                norrora = new Norrora.Sdk.TwoFactor.Norrora(applicationSettings.SystemToken,
                                applicationSettings.SecretKey,
                                applicationSettings.ApiUrl,
                                applicationSettings.ProxyHost,
                                applicationSettings.ProxyPort,
                                applicationSettings.ProxyUser,
                                applicationSettings.ProxyPassword,
                                applicationSettings.ProxyMode);                
            }

            // Service requests are logged only when DebugRequests is "true".
            if (applicationSettings.DebugNorroraRequests)
            {
                norrora.Logger = new NorroraLogger();
            }
            
            return norrora;
        }
    }
}
