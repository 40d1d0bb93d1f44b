/*
 * Reads the add-on's settings from two registry keys under RootKey into one settings object that
 * LoadSettings builds fresh on each call. The main key at BaseRegistryPath holds the tokens, keys,
 * fail mode, timeouts, session storage, helper path and allowed methods. The proxy key at
 * ProxyRegistryPath holds the host, port, user and password. Value names in the main key are first
 * matched without regard to case through GetActualSettingName, and each setting has its own small
 * parser that falls back to a default. BaseRegistryPath has no default, so callers set it before
 * calling LoadSettings.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using log4net;
using System.Globalization;

namespace Norrora.RDWeb.Settings
{
    public class WindowsRegistryBasedNorroraSettingsProvider: INorroraSettingsProvider
    {
        ILog log = LogManager.GetLogger(typeof(WindowsRegistryBasedNorroraSettingsProvider));

        /// <summary>
        /// Both keys are opened relative to this root, which defaults to the local machine hive.
        /// </summary>
        public RegistryKey RootKey { get; set; } = Registry.LocalMachine;

        /// <summary>
        /// Static default for ProxyRegistryPath, relative to RootKey like the main key.
        /// </summary>
        public static string proxyRegistry = @"SOFTWARE\Norrora\NorroraProxySettings";

        public string baseRegistryPath;
        public string BaseRegistryPath {
            get {
                return baseRegistryPath;
            }
            set
            {
                baseRegistryPath = value;
            }
        }

        public string ProxyRegistryPath { get; set; } = proxyRegistry;

        /// <summary>
        /// Finds the stored value name that equals baseSettingName ignoring case, so "systemtoken"
        /// in the registry is found for "SystemToken". Returns null when no value name matches.
        /// </summary>
        private string GetActualSettingName(RegistryKey keyHandle, string baseSettingName)
        {
            return keyHandle.GetValueNames().ToList().Where(x => x.ToLower() == baseSettingName.ToLower()).FirstOrDefault();
        }

        public NorroraApplicationSettings LoadSettings()
        {
            // The three string settings start empty, so they are never null even when the main key
            // is missing. Other fields keep the settings class defaults, which the timeout and
            // cookie readers below reuse as their fallbacks.
            var result = new NorroraApplicationSettings
            {
                SystemToken = "",
                SecretKey = "",
                ApiUrl = ""
            };
            // OpenSubKey returns null for a missing path, and the using block closes the handle
            // once all values are read.
            using (RegistryKey key = RootKey.OpenSubKey(BaseRegistryPath))
            {
                if (key != null)
                {
                    result.SystemToken = key.GetValue(GetActualSettingName(key, "SystemToken"), "").ToString();
                    result.SecretKey = key.GetValue(GetActualSettingName(key, "SecretKey"), "").ToString();
                    // Only "deny" or "secure", in any letter case, turns blocking on; a missing
                    // value gives an empty string and therefore no blocking.
                    result.BlockWhenAuthenticationFails = parseFailMode(key.GetValue(GetActualSettingName(key, "FailMode"), "").ToString());
                    result.ApiUrl = key.GetValue(GetActualSettingName(key, "NorroraApiServer"), "https://core.norrora.net").ToString();
                    result.DebugNorroraRequests = parseDebugNorroraRequest(key.GetValue(GetActualSettingName(key, "DebugRequests"), "").ToString());
                    result.NorroraAuthPath = key.GetValue(GetActualSettingName(key, "NorroraAuthAppPath"), "").ToString();
                    result.SendUPNAsUserName = getSendUPNAsUsernameSetting(key);
                    // Stored in seconds; getMaxRequestTimeout converts the value to milliseconds.
                    result.MaxWaitTimeForNorroraAuthenticationMs = getMaxRequestTimeout(key, result.MaxWaitTimeForNorroraAuthenticationMs);
                    result.AuthCookieLifeDurationSec = getCookieLifeDuration(key, result.AuthCookieLifeDurationSec);
                    result.SessionSecretKey = getSecretSessionKey(key);
                    result.SecretStorageKey = getSecretStorageKey(key);
                    result.SessionStorageDir = key.GetValue(GetActualSettingName(key, "SessionDataDir"), "").ToString();
                    // Mode 1 makes the authenticator use the explicit proxy values read below; any
                    // other value, including the default 0, makes it resolve the system proxy.
                    result.ProxyMode = getIntSetting(key, "ProxyMode", 0);
                    result.AuthenticationMethods = key.GetValue(GetActualSettingName(key, "AuthenticationMethods"), "push,email,smsLink").ToString();
                    result.CallbckUrlPort = key.GetValue(GetActualSettingName(key, "CAllbackUrlPort"), "").ToString();
                }
                else
                {
                    log.Warn("Can not read norrora settings from a registry (main key does not exists)");
                }
            }
            // Read whether or not the main key existed. A missing proxy key leaves the proxy
            // fields at their defaults, and a missing value gives an empty string, or 0 for the
            // port.
            using (RegistryKey key = RootKey.OpenSubKey(ProxyRegistryPath))
            {
                if (key != null)
                {
                    result.ProxyHost = key.GetValue("ProxyHost", "").ToString();
                    result.ProxyPort = getIntSetting(key, "ProxyPort", 0);
                    result.ProxyUser = key.GetValue("ProxyUsername", "").ToString();
                    result.ProxyPassword = key.GetValue("ProxyPassword", "").ToString();
                }
            }
            // Only logs; an incomplete configuration is still returned.
            checkConfigAndLogWarningsIfNeccessary(result);
            return result;
        }

        /// <summary>
        /// Accepts a DWORD directly, or a string holding an integer, so " 8080 " gives 8080 after
        /// trimming and invariant-culture parsing. A missing name returns defaultValue silently,
        /// while a value that does not parse logs a warning and also returns defaultValue.
        /// </summary>
        private int getIntSetting(RegistryKey keyHandle, string settingName, int defaultValue)
        {
            var actualName = GetActualSettingName(keyHandle, settingName);
            if (actualName == null)
            {
                return defaultValue;
            }
            var raw = keyHandle.GetValue(actualName);
            if (raw is int direct)
            {
                return direct;
            }
            if (raw != null && int.TryParse(raw.ToString().Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            {
                return parsed;
            }
            log.WarnFormat("Registry value {0} is not a valid number, using default {1}", settingName, defaultValue);
            return defaultValue;
        }

        /// <summary>
        /// Returns an empty string when the value is absent. A non-string value makes the cast
        /// throw, and the catch logs it and keeps the empty result.
        /// </summary>
        string getSecretStorageKey(RegistryKey keyHandle) {
            string result = "";
            try {
                var settingName = "secretStorageKey";
                result = (string)keyHandle.GetValue(GetActualSettingName(keyHandle, settingName), "");
                if (string.IsNullOrWhiteSpace(result))
                {
                    log.Error("Secret storage key is empty, please generate one and put it under secretStorageKey in registry");
                }
            } catch(Exception e) {
                log.Error("Getting secretStorageKey failed", e);
            }
            return result;
        }

        /// <summary>
        /// Logs only the key's length, never its content; an absent or blank value is logged as an
        /// error and returned empty.
        /// </summary>
        string getSecretSessionKey(RegistryKey keyHandle) {
            string result = "";
            try {
                var settingName = "secretSessionKey";
                result = (string)keyHandle.GetValue(GetActualSettingName(keyHandle, settingName), "");
                if (string.IsNullOrWhiteSpace(result))
                {
                    log.Error("Invalid secret session key");
                } else
                {
                    log.DebugFormat("Read secret session key with {0} characters", result.Length);
                }
            } catch(Exception e) {
                log.Warn("Getting secretSessionKey failed", e);
            }
            return result;
        }

        /// <summary>
        /// Reads whole seconds and returns milliseconds, so 30 becomes 30000. A missing value
        /// (ToString on null throws), a negative number or text falls through the catch to
        /// defaultValue.
        /// </summary>
        int getMaxRequestTimeout(RegistryKey keyHandle, int defaultValue) {
            try {
                var maxSecondsOfNorroraAuthWaitTime = uint.Parse(keyHandle.GetValue(GetActualSettingName(keyHandle,"maxNorroraAuthWaitTime")).ToString());
                return (int)maxSecondsOfNorroraAuthWaitTime * 1000;
            } catch(Exception) {
            }
            return defaultValue;
        }


        /// <summary>
        /// Taken in seconds with no conversion. Missing, negative or non-numeric values return
        /// defaultValue through the catch.
        /// </summary>
        int getCookieLifeDuration(RegistryKey keyHandle, int defaultValue) {
            try {
                var cookieMaxAge = uint.Parse(keyHandle.GetValue(GetActualSettingName(keyHandle,"authCookieLifeDuration")).ToString());
                return (int)cookieMaxAge;
            } catch(Exception) {
            }
            return defaultValue;
        }

        /// <summary>
        /// A DWORD of 1 means send the UPN. A value of 0 or a missing value means do not, and any
        /// other number logs a warning and returns false.
        /// </summary>
        private bool getSendUPNAsUsernameSetting(RegistryKey keyHandle) {
            var sendUPN = getIntSetting(keyHandle, "sendUPN", 0);
            if (sendUPN == 1) {
                return true;
            } else if (sendUPN != 0) {
                log.Warn("Send UPN has invalid value it should be 0 (do not send UPN as username) or 1 (send UPN as user name)");
            }
            return false;
        }

        /// <summary>
        /// "1" and "0" are accepted with surrounding spaces. Otherwise "true" or "false" in any
        /// letter case is accepted, and everything else, including an empty value, gives false.
        /// </summary>
        bool parseDebugNorroraRequest(string v)
        {
            if (v.Trim() == "1")
            {
                return true;
            }
            else if (v.Trim() == "0")
            {
                return false;
            }
            return parseBoolean(v);
        }

        /// <summary>
        /// Input that Boolean.TryParse rejects returns false.
        /// </summary>
        bool parseBoolean(string v, bool defaultValue = false)
        {
            bool result;
            if (Boolean.TryParse(v, out result))
            {
                return result;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns whether a failed authentication should block. The comparison is lower-cased, so
        /// "Secure" blocks and "Bypass" does not. Unknown text and an empty value both give false.
        /// </summary>
        bool parseFailMode(string failMode)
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
        /// <summary>
        /// Runs after both keys are read; it only writes warnings for an empty secret key or system
        /// token and never changes the result.
        /// </summary>
        void checkConfigAndLogWarningsIfNeccessary(NorroraApplicationSettings result)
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
