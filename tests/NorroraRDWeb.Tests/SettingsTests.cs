/*
 * Tests how WindowsRegistryBasedNorroraSettingsProvider.LoadSettings reads the registry. Each test
 * writes its values under its own name through TestEnvironment.MainKey, optionally with a sibling
 * "Proxy" key, then points the provider at the matching paths. They check that value names match
 * in any case, that numbers may come as trimmed text or DWORDs, that the wait time turns from
 * seconds into milliseconds and that fail-mode words map to a bool. Missing or unparsable values
 * keep the built-in defaults.
 */
using Microsoft.Win32;
using Norrora.RDWeb.Settings;
using Xunit;

namespace NorroraRDWeb.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Keys are written and disposed before the provider opens them. The provider's paths must
        /// name the same keys that MainKey opens for this name and for name + "Proxy".
        /// </summary>
        private static NorroraApplicationSettings load(string name, System.Action<RegistryKey> values, System.Action<RegistryKey> proxyValues = null)
        {
            using (var key = TestEnvironment.MainKey(name))
            {
                values(key);
            }
            // Without proxyValues no proxy key is written, which is what lets the defaults test
            // see a null ProxyHost.
            if (proxyValues != null)
            {
                using (var proxy = TestEnvironment.MainKey(name + "Proxy"))
                {
                    proxyValues(proxy);
                }
            }
            return new WindowsRegistryBasedNorroraSettingsProvider
            {
                BaseRegistryPath = @"SOFTWARE\NorroraTests\" + name,
                ProxyRegistryPath = @"SOFTWARE\NorroraTests\" + name + "Proxy"
            }.LoadSettings();
        }

        [Fact]
        public void ReadsValuesWithoutCaseAndConvertsThem()
        {
            var settings = load("Main", key =>
            {
                // Names are written in lower, upper and mixed case to show that lookup ignores
                // case.
                key.SetValue("systemtoken", "token");
                key.SetValue("SECRETKEY", "secret");
                key.SetValue("FailMode", "Secure");
                key.SetValue("maxNorroraAuthWaitTime", "30");
                key.SetValue("authCookieLifeDuration", "120");
                // sendUPN is a DWORD here and a string "1" at the end of the test; both read as
                // true.
                key.SetValue("sendUPN", 1, RegistryValueKind.DWord);
                // Padded " 1 " strings must still parse, so values are trimmed before conversion.
                key.SetValue("DebugRequests", " 1 ");
                key.SetValue("ProxyMode", " 1 ");
                key.SetValue("secretSessionKey", "session-key");
            }, proxy =>
            {
                proxy.SetValue("ProxyHost", "proxy.local");
                proxy.SetValue("ProxyPort", "8080");
                proxy.SetValue("ProxyUsername", "bob");
            });
            Assert.Equal("token", settings.SystemToken);
            Assert.Equal("secret", settings.SecretKey);
            Assert.True(settings.BlockWhenAuthenticationFails);
            // 30 seconds in the registry becomes 30 * 1000 = 30000 ms, while the cookie life of
            // 120 is kept in seconds.
            Assert.Equal(30000, settings.MaxWaitTimeForNorroraAuthenticationMs);
            Assert.Equal(120, settings.AuthCookieLifeDurationSec);
            Assert.True(settings.SendUPNAsUserName);
            Assert.True(settings.DebugNorroraRequests);
            Assert.Equal(1, settings.ProxyMode);
            Assert.Equal("session-key", settings.SessionSecretKey);
            Assert.Equal("proxy.local", settings.ProxyHost);
            Assert.Equal(8080, settings.ProxyPort);
            Assert.Equal("bob", settings.ProxyUser);
            Assert.True(load("SendUPNText", key => key.SetValue("sendUPN", "1")).SendUPNAsUserName);
        }

        /// <summary>
        /// "deny" blocks, and so does "Secure" in the test above; "bypass", "Safe" and any unknown
        /// word leave requests unblocked.
        /// </summary>
        [Theory]
        [InlineData("deny", true)]
        [InlineData("bypass", false)]
        [InlineData("Safe", false)]
        [InlineData("anything", false)]
        public void FailModeWords(string failMode, bool blocks)
        {
            // The word is part of the key name, so each case reads its own fresh key.
            Assert.Equal(blocks, load("FailMode" + failMode, key => key.SetValue("FailMode", failMode)).BlockWhenAuthenticationFails);
        }

        [Fact]
        public void BadOrMissingValuesKeepTheDefaults()
        {
            var settings = load("Defaults", key =>
            {
                // A negative wait and a non-numeric ProxyMode are ignored rather than stored.
                key.SetValue("maxNorroraAuthWaitTime", "-5");
                key.SetValue("ProxyMode", "x");
            });
            // Defaults: 10 minutes is 600000 ms, and the cookie lasts 8 hours, which is 28800 s.
            Assert.Equal(10 * 60 * 1000, settings.MaxWaitTimeForNorroraAuthenticationMs);
            Assert.Equal(8 * 3600, settings.AuthCookieLifeDurationSec);
            Assert.Equal(0, settings.ProxyMode);
            Assert.False(settings.BlockWhenAuthenticationFails);
            Assert.Equal("https://core.norrora.net", settings.ApiUrl);
            Assert.Equal("push,email,smsLink", settings.AuthenticationMethods);
            Assert.Null(settings.ProxyHost);
        }
    }
}
