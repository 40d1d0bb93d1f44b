using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Norrora.Sdk.Core.Exception;
using Norrora.Sdk.Core.Logging;
using Norrora.Sdk.TwoFactor;
using System.IO;
using log4net;
using System.Text;
using System;
using System.Diagnostics;
using Norrora.Sdk.Core;
using System.Collections.Generic;
using System.Linq;

namespace Norrora.RDWeb.promptless
{    
    /// <summary>
    /// Performs the second factor by running an external authenticator program and mapping its exit
    /// code to a yes or no result.
    /// </summary>
    public class NorroraPromptlessAuthenticator : INorrora, INorroraConsumer
    {
        public string PathToNorroraAuthenticatorApp { get; set; }
        public string SystemToken { get; set; }
        public string SecretKey { get; set; }
        public string APIServer { get; set; }
        public string ProxyHost { get; }
        public int ProxyPort { get; }
        public string ProxyUser { get; }
        public string ProxyPassword { get; }
        public int ProxyMode { get; }

        public bool BypassOnFailure { get; set; }
        public string AuthenticationMethods { get; set;  }
        public INorroraLogger Logger { get; set; }

        private static ILog logger = LogManager.GetLogger(typeof(NorroraPromptlessAuthenticator));

        /// <summary>
        /// Result codes returned by Norrora Authenticator
        /// </summary>        
        private enum AuthenticationStatus
        {
            ERROR_OCCURRED = -1,
            UNEXPECTED_ERROR_OCCURRED = -2,
            AUTHENTICATION_SUCCESSFULL = 0,
            INVALID_PROGRAM_CALL = 1,
            USER_BYPASSED = 2,
            AUTHENTICATION_NOT_SUCCESSFULL = 3
        }

        
        public bool performFullAuthentication(string userId, string userEmail, JObject consumerParams)
        {
            logger.Debug("Starting full authentication without prompt");            
            Process process = createNorroraAuthProcess(userId, userEmail, consumerParams);
            
            logger.Debug("Starting Norrora Auth process");
            process.Start();
            logger.DebugFormat("Process id: {0}, waiting for finish...", process.Id);

            // Both output streams are read with ReadToEnd, which blocks until the process closes
            // each stream. The first iteration therefore usually drains everything. When Logger is
            // null, nothing is read, and a full pipe buffer could stall the child.
            while (!process.HasExited) {
                log(process.StandardOutput);
                log(process.StandardError);
            }
            log(process.StandardOutput);
            log(process.StandardError);
            // ExitCode is valid here because HasExited was observed to be true.
            return exitCodeToAuthenticationResult(process);
        }

        private Process createNorroraAuthProcess(string userId, string userEmail, JObject consumerParams)
        {
            Process process = new Process();
            string processArgs = prepareCommandLineArguments(userId, userEmail);
            processArgs += consumerParamsToCommandLineArguments(consumerParams);

            process.StartInfo.FileName = PathToNorroraAuthenticatorApp;
            process.StartInfo.Arguments = processArgs; 
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.UseShellExecute = false;
            return process;
        }

        private string consumerParamsToCommandLineArguments(JObject consumerParams)
        {
            ConsumerParamsToCommandLineArguments converter = new ConsumerParamsToCommandLineArguments();
            return converter.Convert(consumerParams);
        }

        private bool exitCodeToAuthenticationResult(Process process)
        {
            int result = process.ExitCode;
            // A user bypass counts as success, just like a real authentication. Every other code,
            // including errors, is a failure.
            if (result == (int)AuthenticationStatus.AUTHENTICATION_SUCCESSFULL || result == (int)AuthenticationStatus.USER_BYPASSED)
            {
                return true;
            }
            else
            {
                return false;
            }            
        }

        private string prepareCommandLineArguments(string userId, string userEmail)
        {
            string failMode = "block";
            if (BypassOnFailure)
            {
                failMode = "bypass";
            }

            string userEmailOption = null;
            if (string.IsNullOrEmpty(userEmail))
            {
                userEmailOption = "";
            }
            else
            {
                userEmailOption = " -e " + ConsumerParamsToCommandLineArguments.QuoteArgument(userEmail);
            }

            // Only the user id and the email are quoted. The token, the secret key, the API URL
            // and the methods are inserted raw, so a space in any of them splits that argument.
            return " -u " + ConsumerParamsToCommandLineArguments.QuoteArgument(userId)
                                   + " -t " + SystemToken
                                   + " -s " + SecretKey
                                   + " -a " + APIServer
                                   + ProcessAuthMethods()
                                   + " --callbackUrl RDWA "
                                   + " -f " + failMode
                                   + userEmailOption;
        }

        private string ProcessAuthMethods()
        {
            // Each comma-separated entry becomes a separate -m option, for example "push,email"
            // gives " -m push -m email". Entries are not trimmed, and this throws when
            // AuthenticationMethods is null.
            List<string> authMethods = AuthenticationMethods.Split(',').ToList();
            string processedAuthMethods = "";
            foreach (string authMethod in authMethods)
            {
                processedAuthMethods += string.Format(" -m {0}", authMethod);
            }
            logger.Info("Processed Authentication Methods: " + processedAuthMethods);
            return processedAuthMethods;
        }

        private void log(StreamReader stream)
        {
            if (Logger != null)
            {
                string line = stream.ReadToEnd();
                Logger.log(line);
            }
        }

        /// <summary>
        /// Implementation of Norrora interface - for backward compatibility
        /// </summary>
        public string Auth(string callbackUrl, string userId, string userEmail)
        {
            Auth(callbackUrl, userId, userEmail, null);
            return callbackUrl;
        }

        /// <summary>
        /// Returns "OK" on success and "" on failure. callbackUrl is not used.
        /// </summary>
        public string Auth(string callbackUrl, string userId, string userEmail, JObject consumerParams)
        {
            if (performFullAuthentication(userId, userEmail, consumerParams))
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
            return this.Auth(ap.CallbackUrl, ap.Username, ap.UserEmail, ap.AdditionalParams);
        }

        public Credentials GetCredentials(string accessToken)
        {            
            throw new System.NotSupportedException();            
        }

        public bool IsConfigured()
        {
            return true;
        }            

        public void TestConfiguration()
        { 
        }

        public string Language            
        {
            get;
            set;
        }
    }
}
