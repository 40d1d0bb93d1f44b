using System;
using System.Linq;
using Microsoft.Win32;
using log4net;

namespace Norrora.RDWeb.Settings
{
    /// <summary>
    /// Builds a NorroraApplicationSettings from the machine-wide registry key at BaseRegistryPath
    /// plus a fixed proxy key. Absent values fall back to per-setting defaults instead of failing.
    /// </summary>
    public class WindowsRegistryBasedNorroraSettingsProvider : INorroraSettingsProvider
    {
        public string baseRegistryPath;

        public static string proxyRegistry = "SOFTWARE\\Norrora\\NorroraProxySettings";

        private ILog log = LogManager.GetLogger(typeof(WindowsRegistryBasedNorroraSettingsProvider));

        public string BaseRegistryPath
        {
            get
            {
                return baseRegistryPath;
            }
            set
            {
                baseRegistryPath = value;
            }
        }

        public NorroraApplicationSettings LoadSettings()
        {
            // These three start as empty strings so that callers and the warnings check see ""
            // rather than null when the main key is missing.
            NorroraApplicationSettings result = new NorroraApplicationSettings()
            {
                SystemToken = "",
                SecretKey = "",
                ApiUrl = ""
            };

            // OpenSubKey returns null when the key does not exist, which leaves every setting at
            // its default.
            using (RegistryKey localMachineKey = Registry.LocalMachine.OpenSubKey(BaseRegistryPath))
            {
                if (localMachineKey != null)
                {
                    // Value names are matched case-insensitively through GetActualSettingName. If
                    // no name matches, GetValue receives null, which reads the key's default
                    // value, normally absent, so the given fallback is used.
                    result.SystemToken = localMachineKey.GetValue(GetActualSettingName(localMachineKey, "SystemToken"), "").ToString();
                    result.SecretKey = localMachineKey.GetValue(GetActualSettingName(localMachineKey, "SecretKey"), "").ToString();

                    // An absent FailMode reads as "" and parseFailMode maps it to false, so
                    // authentication failures do not block by default.
                    result.BlockWhenAuthenticationFails = parseFailMode(localMachineKey.GetValue(GetActualSettingName(localMachineKey, "FailMode"), "").ToString());
                    result.ApiUrl = localMachineKey.GetValue(GetActualSettingName(localMachineKey, "NorroraApiServer"), "https://core.norrora.net").ToString();
                    result.DebugNorroraRequests = parseDebugNorroraRequest(localMachineKey.GetValue(GetActualSettingName(localMachineKey, "DebugRequests"), "").ToString());
                    result.NorroraAuthPath = localMachineKey.GetValue(GetActualSettingName(localMachineKey, "NorroraAuthAppPath"), "").ToString();
                    result.SendUPNAsUserName = getSendUPNAsUsernameSetting(localMachineKey);
                    // The current property value is passed in as the fallback, so a missing or
                    // unparsable registry value keeps the class default.
                    result.MaxWaitTimeForNorroraAuthenticationMs = getMaxRequestTimeout(localMachineKey, result.MaxWaitTimeForNorroraAuthenticationMs);
                    result.AuthCookieLifeDurationSec = getCookieLifeDuration(localMachineKey, result.AuthCookieLifeDurationSec);
                    result.SessionSecretKey = getSecretSessionKey(localMachineKey);
                    result.SecretStorageKey = getSecretStorageKey(localMachineKey);
                    result.SessionStorageDir = localMachineKey.GetValue(GetActualSettingName(localMachineKey, "SessionDataDir"), "").ToString();
                    // The cast assumes ProxyMode is stored as a DWORD. A string value would throw
                    // InvalidCastException and abort LoadSettings.
                    result.ProxyMode = (int)localMachineKey.GetValue(GetActualSettingName(localMachineKey, "ProxyMode"), 0);
                    result.AuthenticationMethods = localMachineKey.GetValue(GetActualSettingName(localMachineKey, "AuthenticationMethods"), "push,email,smsLink").ToString();
                }
                else
                {
                    log.Warn("Can not read norrora settings from a registry (main key does not exists)");
                }
            }

            // Proxy settings are read even when the main key is missing. Their value names are
            // matched exactly, not case-insensitively.
            using (RegistryKey proxy = Registry.LocalMachine.OpenSubKey(proxyRegistry))
            {
                if (proxy != null)
                {
                    result.ProxyHost = proxy.GetValue("ProxyHost", "").ToString();
                    // ProxyPort must be a DWORD for this cast to succeed.
                    result.ProxyPort = (int)proxy.GetValue("ProxyPort", 0);
                    result.ProxyUser = proxy.GetValue("ProxyUsername", "").ToString();
                    result.ProxyPassword = proxy.GetValue("ProxyPassword", "").ToString();
                }
            }

            checkConfigAndLogWarningsIfNeccessary(result);

            return result;
        }

        /// <summary>
        /// Returns the stored value name that equals baseSettingName ignoring case, or null when
        /// none matches. If several differ only in case, the first listed wins.
        /// </summary>
        private string GetActualSettingName(RegistryKey keyHandle, string baseSettingName)
        {
            return keyHandle.GetValueNames().ToList().Where(x => x.ToLower() == baseSettingName.ToLower()).FirstOrDefault();
        }

        private string getSecretStorageKey(RegistryKey keyHandle)
        {
            string secretStorageKey = "";
            try
            {
                string secretStorageKeyRawKeyName = "secretStorageKey";
                // A non-string value such as a DWORD makes this cast throw. The catch then returns
                // "", so LoadSettings does not abort.
                secretStorageKey = (string)keyHandle.GetValue(GetActualSettingName(keyHandle, secretStorageKeyRawKeyName), "");
                if (string.IsNullOrWhiteSpace(secretStorageKey))
                {
                    log.Error("Secret storage key is empty, please generate one and put it under secretStorageKey in registry");
                }
            }
            catch (Exception e)
            {
                log.Error("Getting secretStorageKey failed", e);
            }
            return secretStorageKey;
        }

        private string getSecretSessionKey(RegistryKey keyHandle)
        {
            string secretSessionKey = "";
            try
            {
                string secretSessionKeyRawKeyName = "secretSessionKey";
                // The same cast rule as getSecretStorageKey applies. Only the key length is
                // logged, never the value.
                secretSessionKey = (string)keyHandle.GetValue(GetActualSettingName(keyHandle, secretSessionKeyRawKeyName), "");
                if (string.IsNullOrWhiteSpace(secretSessionKey))
                {
                    log.Error("Invalid secret session key");
                }
                else
                {
                    log.DebugFormat("Read secret session key with {0} characters", secretSessionKey.Length);
                }
            }
            catch (Exception e)
            {
                log.Warn("Getting secretSessionKey failed", e);
            }
            return secretSessionKey;
        }

        /// <summary>
        /// The registry holds seconds and the result is milliseconds, for example 30 gives 30000.
        /// An absent, non-numeric or negative value throws inside the try and the default is
        /// returned.
        /// </summary>
        private int getMaxRequestTimeout(RegistryKey keyHandle, int defaultValue)
        {
            try
            {
                uint wt = uint.Parse(keyHandle.GetValue(GetActualSettingName(keyHandle, "maxNorroraAuthWaitTime")).ToString());
                // The uint multiplication is unchecked, so values above about 4294967 seconds wrap
                // around silently.
                return (int)(wt * 1000);
            }
            catch (Exception) { }
            return defaultValue;
        }

        /// <summary>
        /// An absent or non-numeric value falls back to defaultValue. Values above int.MaxValue
        /// turn negative through the unchecked cast.
        /// </summary>
        private int getCookieLifeDuration(RegistryKey keyHandle, int defaultValue)
        {
            try
            {
                return (int)uint.Parse(keyHandle.GetValue(GetActualSettingName(keyHandle, "authCookieLifeDuration")).ToString());
            }
            catch (Exception) { }
            return defaultValue;
        }

        private bool getSendUPNAsUsernameSetting(RegistryKey keyHandle)
        {
            // Only the DWORD 1 enables the setting. A non-DWORD value throws InvalidCastException
            // here, since nothing catches it.
            int upnSetting = (int)keyHandle.GetValue(GetActualSettingName(keyHandle, "sendUPN"), 0);
            if (upnSetting == 1)
            {
                return true;
            }
            else if (upnSetting != 0 && upnSetting != 1)
            {
                log.Warn("Send UPN has invalid value it should be 0 (do not send UPN as username) or 1 (send UPN as user name)");
            }

            return false;

        }

        private bool parseDebugNorroraRequest(string v)
        {
            return parseBoolean(v);
        }

        /// <summary>
        /// defaultValue is ignored, so unparsable input always yields false. bool.TryParse accepts
        /// "true" or "false" in any case.
        /// </summary>
        private bool parseBoolean(string v, bool defaultValue = false)
        {
            bool parsed;
            if (bool.TryParse(v, out parsed))
            {
                return parsed;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true (block) only for "deny" or "secure", compared case-insensitively.
        /// Everything else, including "", means allow.
        /// </summary>
        private bool parseFailMode(string failMode)
        {
            switch (failMode.ToLower())
            {
                case "bypass":
                case "safe":
                    return false;
                case "deny":
                case "secure":
                    return true;
                default:
                    return false;
            }
        }

        private void checkConfigAndLogWarningsIfNeccessary(NorroraApplicationSettings result)
        {
            if (string.IsNullOrEmpty(result.SecretKey))
            {
                log.Warn("Secret key is empty");
            }

            if (string.IsNullOrEmpty(result.SystemToken))
            {
                log.Warn("System token is empty");
            }
        }
    }
}
