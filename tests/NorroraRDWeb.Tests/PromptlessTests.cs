/*
 * Checks how NorroraPromptlessAuthenticator turns its settings and a user into a child-process
 * start. QuoteArgument wraps single values and BuildAuthMethodsArguments turns the method list
 * into flags; CreateNorroraAuthProcess puts them together into StartInfo.Arguments and moves the
 * proxy password into an environment variable instead.
 */
using System;
using Newtonsoft.Json.Linq;
using Norrora.RDWeb.promptless;
using Norrora.Sdk.Core;
using Xunit;

namespace NorroraRDWeb.Tests
{
    /// <summary>The command line and environment that NorroraPromptlessAuthenticator gives the program.</summary>
    public class PromptlessTests
    {
        /// <summary>
        /// Backslashes are doubled only when a quote follows them, either an embedded one or the
        /// closing one. One backslash before a quote becomes three, two for itself and one for the
        /// quote. A trailing backslash is doubled, so C:\dir\ ends in two before the closing quote.
        /// A backslash inside a domain name stays single, and null gives an empty quoted pair.
        /// </summary>
        [Theory]
        [InlineData("plain", "\"plain\"")]
        [InlineData("a\"b", "\"a\\\"b\"")]
        [InlineData("a\\\"b", "\"a\\\\\\\"b\"")]
        [InlineData("C:\\dir\\", "\"C:\\dir\\\\\"")]
        [InlineData("CORP\\alice", "\"CORP\\alice\"")]
        [InlineData(null, "\"\"")]
        public void QuotingRules(string value, string quoted)
        {
            Assert.Equal(quoted, NorroraPromptlessAuthenticator.QuoteArgument(value));
        }

        [Fact]
        public void LineBreaksAndInvalidMethodsAreRejected()
        {
            // A line break cannot be carried in a quoted argument, so it throws instead of being
            // escaped.
            Assert.Throws<ArgumentException>(() => NorroraPromptlessAuthenticator.QuoteArgument("a\nb"));
            // The list is split on commas and each entry is trimmed. Empty entries and the
            // unaccepted sms-link are dropped, and each kept entry becomes " -m name".
            Assert.Equal(" -m push -m email", NorroraPromptlessAuthenticator.BuildAuthMethodsArguments("push, email,,sms-link"));
            Assert.Equal("", NorroraPromptlessAuthenticator.BuildAuthMethodsArguments(" "));
        }

        /// <summary>
        /// Proxy mode 1 with every proxy field set, so only the host varies between the valid and
        /// the rejected case.
        /// </summary>
        private static NorroraPromptlessAuthenticator authenticator(string proxyHost)
        {
            return new NorroraPromptlessAuthenticator
            {
                PathToNorroraAuthenticatorApp = "auth.exe",
                SystemToken = "token",
                SecretKey = "secret",
                APIServer = "http://127.0.0.1:1",
                AuthenticationMethods = "push",
                ProxyMode = 1,
                ProxyHost = proxyHost,
                ProxyPort = 3128,
                ProxyUser = "proxy user",
                ProxyPassword = "proxy-pass"
            };
        }

        [Fact]
        public void ProxyGoesOnTheCommandLineAndItsPasswordOnlyInTheEnvironment()
        {
            var consumerParams = new ParamsBuilder().withConnectorVersion("1.0").withCustomEntry("os", "Windows \"x\"").build();
            var start = authenticator("HTTP://proxy.local/").CreateNorroraAuthProcess("CORP\\alice", "", consumerParams).StartInfo;
            // The host is lower-cased and loses its trailing slash, a user with a space is quoted,
            // and each custom entry becomes -c "key=value" with its inner quotes escaped.
            Assert.Equal(" -u \"CORP\\alice\" -t \"token\" -s \"secret\" -a \"http://127.0.0.1:1\" -m push --callbackUrl RDWA  -f block"
                + " -c \"connectorVersion=1.0\"  -c \"os=Windows \\\"x\\\"\"  --proxyHost http://proxy.local --proxyPort 3128 --proxyUser \"proxy user\"", start.Arguments);
            Assert.DoesNotContain("proxy-pass", start.Arguments);
            // The password is reachable only through the variable named by ProxyPasswordVariable,
            // never through the visible arguments.
            Assert.Equal("proxy-pass", start.EnvironmentVariables[NorroraPromptlessAuthenticator.ProxyPasswordVariable]);

            // A host with a space is refused with InvalidOperationException before any process
            // exists, even with null consumer params.
            Assert.Throws<InvalidOperationException>(() => authenticator("bad host").CreateNorroraAuthProcess("alice", "", null));
        }
    }
}
