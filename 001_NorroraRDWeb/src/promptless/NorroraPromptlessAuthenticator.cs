/*
 * Checks the second factor without a prompt by starting an external helper program and mapping its
 * exit code to a pass or a fail. CreateNorroraAuthProcess builds the command line and prepares
 * the child's environment. runAuthenticationProcess then starts the process, waits up to 20
 * minutes and reads the result. Proxy details come either from the explicit settings (ProxyMode 1)
 * or from the system proxy for the API server, and the proxy password reaches the helper only
 * through the environment. The Auth overloads wrap this for the SDK interfaces.
 */
using System;
using System.Diagnostics;
using Norrora.Sdk.Core;
using Norrora.Sdk.TwoFactor;
using Norrora.Sdk.Core.Logging;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Net;

namespace Norrora.RDWeb.promptless
{
    public class NorroraPromptlessAuthenticator : INorrora, INorroraConsumer
    {
        public string PathToNorroraAuthenticatorApp { get; set; }
        public string SystemToken { get; set; }
        public string SecretKey { get; set; }
        public string APIServer { get; set; }
        // Sent to the helper as NORRORA_PROXY_PASSWORD, never through the process command line.
        public const string ProxyPasswordVariable = "NORRORA_PROXY_PASSWORD";
        private const string DefaultApiServer = "https://core.norrora.net";
        /// <summary>
        /// Removed from the child's environment before start, so proxy variables of the worker
        /// process never reach the helper. After removal, the only one the helper can see is the
        /// password that applyProxyEnvironment adds.
        /// </summary>
        private static readonly string[] InheritedProxyVariables =
        {
            "https_proxy", "http_proxy", "all_proxy", "no_proxy", ProxyPasswordVariable
        };
        public string ProxyHost { get; set; }
        public int ProxyPort { get; set; }
        public string ProxyUser { get; set; }
        public string ProxyPassword { get; set; }
        public int ProxyMode { get; set; }
        /// <summary>
        /// Selects "-f bypass" instead of "-f block" on the helper's command line.
        /// </summary>
        public bool BypassOnFailure { get; set; }
        public string AuthenticationMethods { get; set; }
        public INorroraLogger Logger { get; set; }
        public string Language { get; set; }

        static ILog logger = LogManager.GetLogger(typeof(NorroraPromptlessAuthenticator));

        /// <summary>
        /// Any proxy resolution or validation exception is thrown here before a process starts. The
        /// process object is disposed after its exit code is read.
        /// </summary>
        public bool performFullAuthentication(string userId, string userEmail, JObject consumerParams)
        {
            logger.Debug("Starting full authentication without prompt");
            using (Process process = CreateNorroraAuthProcess(userId, userEmail, consumerParams))
            {
                return runAuthenticationProcess(process, (int)(TimeSpan.FromMinutes(20).TotalMilliseconds));
            }
        }

        private bool runAuthenticationProcess(Process process, int timeoutMilliseconds)
        {
            logger.Debug("Starting Norrora Auth process");
            process.Start();
            // Both output streams are drained from the moment the process starts, because a helper
            // that fills an unread pipe could otherwise stall and never exit.
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            Task<string> error = process.StandardError.ReadToEndAsync();

            bool processExited = process.WaitForExit(timeoutMilliseconds);
            if (!processExited)
            {
                logger.Warn("Norrora Authenticator timed out during RD Web Feed authentication.");
                try
                {
                    process.Kill();
                }
                catch (InvalidOperationException)
                {
                    // The helper finished between the timeout and Kill.
                }
                catch (System.ComponentModel.Win32Exception exception)
                {
                    logger.WarnFormat("Could not stop the timed-out Norrora Authenticator. Windows error {0}.", exception.NativeErrorCode);
                }
                // A timed-out helper always counts as a failure, whatever the bypass setting.
                return false;
            }

            if (process.ExitCode != 0)
            {
                logger.WarnFormat("Norrora Authenticator exited with code {0}.", process.ExitCode);
                try
                {
                    // Waits at most one second for the drained output. A helper that rejects
                    // --proxyHost gets a specific warning, but the result still comes from the
                    // exit code.
                    if (Task.WaitAll(new[] { output, error }, 1000))
                    {
                        if (reportsUnsupportedProxyOption(output.Result) || reportsUnsupportedProxyOption(error.Result))
                        {
                            logger.Warn("The configured Norrora Authenticator does not support RD Web Feed proxy options. Use the helper from the same connector package.");
                        }
                    }
                }
                catch (AggregateException)
                {
                    logger.Debug("Could not read the Norrora Authenticator diagnostic output.");
                }
            }

            return exitCodeToAuthenticationResult(process);
        }

        /// <summary>
        /// Builds the process but does not start it. The arguments are the user and service options
        /// first, then the consumer -c options, then the proxy options. UseShellExecute must be
        /// false for the redirected streams and for the edited environment to take effect.
        /// </summary>
        public Process CreateNorroraAuthProcess(string userId, string userEmail, JObject consumerParams)
        {
            Process processToCreate = new Process();

            ProxyEndpoint proxy = ResolveProxy();
            string argumentsForNorroraAuth = prepareCommandLineArguments(userId, userEmail);
            argumentsForNorroraAuth += consumerParamsToCommandLineArguments(consumerParams);
            argumentsForNorroraAuth += BuildProxyArguments(proxy);

            processToCreate.StartInfo.FileName = PathToNorroraAuthenticatorApp;
            processToCreate.StartInfo.Arguments = argumentsForNorroraAuth;
            processToCreate.StartInfo.RedirectStandardOutput = true;
            processToCreate.StartInfo.RedirectStandardError = true;
            processToCreate.StartInfo.UseShellExecute = false;
            // Keep lower-case and upper-case variables from the IIS worker process out of the helper.
            applyProxyEnvironment(processToCreate.StartInfo, proxy);

            return processToCreate;
        }

        /// <summary>
        /// EnvironmentVariables starts as a copy of the current process environment. Its keys
        /// ignore case, so each removal covers both spellings. The password is added only when it
        /// is non-empty, so an empty password leaves the variable absent.
        /// </summary>
        private static void applyProxyEnvironment(ProcessStartInfo startInfo, ProxyEndpoint proxy)
        {
            foreach (var variable in InheritedProxyVariables)
            {
                startInfo.EnvironmentVariables.Remove(variable);
            }
            if (proxy != null && !string.IsNullOrEmpty(proxy.Password))
            {
                startInfo.EnvironmentVariables[ProxyPasswordVariable] = proxy.Password;
            }
        }

        /// <summary>
        /// When set, it is used instead of WebRequest.DefaultWebProxy to resolve the system proxy.
        /// </summary>
        public IWebProxy SystemProxy { get; set; }

        /// <summary>
        /// Mode 1 passes the stored values through unchanged and leaves their validation to
        /// BuildProxyArguments; any other mode asks the system proxy.
        /// </summary>
        private ProxyEndpoint ResolveProxy()
        {
            if (ProxyMode == 1)
            {
                return new ProxyEndpoint
                {
                    Host = ProxyHost,
                    Port = ProxyPort,
                    User = ProxyUser,
                    Password = ProxyPassword
                };
            }
            return ResolveSystemProxy();
        }

        private ProxyEndpoint ResolveSystemProxy()
        {
            try
            {
                var endpoint = new Uri(string.IsNullOrWhiteSpace(APIServer) ? DefaultApiServer : APIServer);
                var systemProxy = SystemProxy ?? WebRequest.DefaultWebProxy;
                if (systemProxy == null || systemProxy.IsBypassed(endpoint))
                {
                    return null;
                }
                var proxyAddress = systemProxy.GetProxy(endpoint);
                if (proxyAddress == null || proxyAddress.Equals(endpoint))
                {
                    return null;
                }
                var credentials = systemProxy.Credentials == null ? null : systemProxy.Credentials.GetCredential(proxyAddress, "Basic");
                return new ProxyEndpoint
                {
                    Host = proxyAddress.Scheme == Uri.UriSchemeHttp ? proxyAddress.Host : proxyAddress.Scheme + "://" + proxyAddress.Host,
                    Port = proxyAddress.Port,
                    User = credentials == null ? null : credentials.UserName,
                    Password = credentials == null ? null : credentials.Password
                };
            }
            catch (Exception)
            {
                throw new InvalidOperationException("Could not resolve the system proxy for RD Web Feed.");
            }
        }

        public class ProxyEndpoint
        {
            public string Host { get; set; }
            public int Port { get; set; }
            public string User { get; set; }
            public string Password { get; set; }
        }

        private static readonly Regex ProxyHostPattern = new Regex(
            @"\A(?:https?://)?(?:[a-z0-9_][a-z0-9._-]*|\[[a-f0-9:.]+\])\z",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// Rejected in every argument built for the helper, both here and in QuoteArgument.
        /// </summary>
        private static readonly char[] InvalidArgumentCharacters = { '\0', '\r', '\n' };

        public static string BuildProxyArguments(ProxyEndpoint proxy)
        {
            if (proxy == null)
            {
                return "";
            }
            var host = proxy.Host?.Trim().TrimEnd('/');
            // The untrimmed Host is searched for the invalid characters, so a trailing line break
            // is rejected rather than trimmed away.
            if (string.IsNullOrEmpty(host) ||
                proxy.Host.IndexOfAny(InvalidArgumentCharacters) >= 0 ||
                !ProxyHostPattern.IsMatch(host) ||
                proxy.Port < 1 || proxy.Port > 65535)
            {
                throw new InvalidOperationException("RD Web Feed proxy configuration requires a valid host and port.");
            }
            var schemeIndex = host.IndexOf("://", StringComparison.Ordinal);
            if (schemeIndex >= 0)
            {
                // Only the scheme is lower-cased; the host part keeps its case.
                host = host.Substring(0, schemeIndex).ToLowerInvariant() + host.Substring(schemeIndex);
            }
            var result = new StringBuilder(" --proxyHost ").Append(host)
                .Append(" --proxyPort ").Append(proxy.Port);
            if (!string.IsNullOrEmpty(proxy.User))
            {
                result.Append(" --proxyUser ").Append(QuoteArgument(proxy.User));
            }
            return result.ToString();
        }

        // CreateProcessW receives one command line; quote it like one .NET argument.
        public static string QuoteArgument(string value)
        {
            // Wraps the value in quotes and doubles only the backslashes that precede a quote or
            // the closing quote. For instance a\"b becomes "a\\\"b" and C:\dir\ becomes
            // "C:\dir\\". Null becomes "" so an empty argument still holds its place.
            value = value ?? "";
            if (value.IndexOfAny(InvalidArgumentCharacters) >= 0)
            {
                throw new ArgumentException("Norrora Authenticator arguments cannot contain line breaks or NUL characters.", "value");
            }
            StringBuilder result = new StringBuilder("\"");
            int pendingBackslashes = 0;
            foreach (var character in value)
            {
                if (character == '\\')
                {
                    pendingBackslashes++;
                }
                else
                {
                    if (character == '"')
                    {
                        // Backslashes before a quote are doubled and one more escapes the quote
                        // itself.
                        result.Append('\\', pendingBackslashes * 2 + 1).Append('"');
                    }
                    else
                    {
                        result.Append('\\', pendingBackslashes).Append(character);
                    }
                    pendingBackslashes = 0;
                }
            }
            // Trailing backslashes are doubled so the closing quote is not escaped.
            result.Append('\\', pendingBackslashes * 2).Append('"');
            return result.ToString();
        }

        private string consumerParamsToCommandLineArguments(JObject consumerParams)
        {
            return new ConsumerParamsToCommandLineArguments().Convert(consumerParams);
        }

        /// <summary>
        /// Exit code 0 passes, and exit code 2 passes with a warning. Every other code fails,
        /// including 1, 3 and the negative ones.
        /// </summary>
        private bool exitCodeToAuthenticationResult(Process process)
        {
            switch ((AuthenticationStatus)process.ExitCode)
            {
                case AuthenticationStatus.AUTHENTICATION_SUCCESSFULL:
                    return true;
                case AuthenticationStatus.USER_BYPASSED:
                    logger.Warn("The Norrora Authenticator reported a bypass for RD Web Feed.");
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Every value from settings or from the user is quoted. Auth methods go unquoted because
        /// BuildAuthMethodsArguments keeps only letters, digits and underscores. The -e option is
        /// left out when the email is empty. For user "bob" with no email and blocking on, the
        /// result ends with  --callbackUrl RDWA  -f block.
        /// </summary>
        string prepareCommandLineArguments(string userId, string userEmail)
        {
            string onSdkFailure = "block";
            if (BypassOnFailure)
            {
                onSdkFailure = "bypass";
            }

            string emailParam = null;
            if (string.IsNullOrEmpty(userEmail))
            {
                emailParam = "";
            }
            else
            {
                emailParam = " -e " + QuoteArgument(userEmail);
            }

            return " -u " + QuoteArgument(userId) + " -t " + QuoteArgument(SystemToken) + " -s " + QuoteArgument(SecretKey) + " -a " + QuoteArgument(APIServer) + ProcessAuthMethods() +
                " --callbackUrl RDWA " +
                " -f " + onSdkFailure + emailParam;
        }

        private string ProcessAuthMethods()
        {
            string authMethodsArguments = BuildAuthMethodsArguments(AuthenticationMethods);
            logger.Info("Processed Authentication Methods: " + authMethodsArguments);
            return authMethodsArguments;
        }

        /// <summary>
        /// Blank entries are dropped, and entries with other characters are logged and ignored. So
        /// "push, email,,sms-link" gives " -m push -m email". Empty or whitespace input gives no -m
        /// options at all.
        /// </summary>
        public static string BuildAuthMethodsArguments(string authenticationMethods)
        {
            var result = new StringBuilder();
            if (string.IsNullOrWhiteSpace(authenticationMethods))
            {
                return result.ToString();
            }
            foreach (var authMethod in authenticationMethods.Split(','))
            {
                string normalized = authMethod.Trim();
                if (normalized.Length == 0)
                {
                    continue;
                }
                if (!Regex.IsMatch(normalized, @"^[A-Za-z0-9_]+$"))
                {
                    logger.WarnFormat("Ignoring invalid authentication method '{0}'", normalized);
                    continue;
                }
                result.Append(" -m ").Append(normalized);
            }
            return result.ToString();
        }

        /// <summary>
        /// Matches both spellings of the option error, ignoring case, in either output stream.
        /// </summary>
        private static bool reportsUnsupportedProxyOption(string output)
        {
            return output.IndexOf("unrecognised option '--proxyHost'", StringComparison.OrdinalIgnoreCase) >= 0 ||
                output.IndexOf("unrecognized option '--proxyHost'", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Values match the helper's process exit codes.
        /// </summary>
        private enum AuthenticationStatus : int
        {
            ERROR_OCCURRED = -1,
            UNEXPECTED_ERROR_OCCURRED = -2,
            AUTHENTICATION_SUCCESSFULL = 0,
            INVALID_PROGRAM_CALL = 1,
            USER_BYPASSED = 2,
            AUTHENTICATION_NOT_SUCCESSFULL = 3
        }

        /// <summary>
        /// The check's result is not used here; the callbackUrl argument is returned as given.
        /// </summary>
        public string Auth(string callbackUrl, string userId, string userEmail)
        {
            Auth(callbackUrl, userId, userEmail, null);
            return callbackUrl;
        }

        /// <summary>
        /// callbackUrl is not used. The method returns "OK" when the helper passes and an empty
        /// string otherwise.
        /// </summary>
        public string Auth(string callbackUrl, string userId, string userEmail, JObject consumerParams)
        {
            bool authenticationResult = performFullAuthentication(userId, userEmail, consumerParams);
            if (authenticationResult == true)
            {
                return "OK";
            }
            else
            {
                return "";
            }
        }

        public string Auth(AuthenticationParameters ap)
        {
            return Auth(ap.CallbackUrl, ap.Username, ap.UserEmail, ap.AdditionalParams);
        }

        public Credentials GetCredentials(string accessToken)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Always reports configured; nothing is checked.
        /// </summary>
        public bool IsConfigured()
        {
            return true;
        }

        public void TestConfiguration()
        {
        }
    }
}
