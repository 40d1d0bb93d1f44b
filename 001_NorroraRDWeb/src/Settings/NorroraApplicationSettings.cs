/*
 * Holds the connector settings as one mutable set of properties, handed out by settings providers
 * and read by the module. Two time limits have defaults: 10 minutes to wait for authentication,
 * and an 8-hour cookie lifetime.
 */
using System;

namespace Norrora.RDWeb.Settings
{
    public class NorroraApplicationSettings
    {
        public string AuthenticationMethods { get; set; }

        public string SystemToken { get; set;}

        public string SecretKey { get; set; }

        /// <summary>
        /// The module reads this after connection, configuration, token or status errors: true
        /// sends the user to the error page, false bypasses authentication.
        /// </summary>
        public bool BlockWhenAuthenticationFails { get; set; }

        public string ApiUrl { get; set; }

        public bool DebugNorroraRequests { get; set; }

        /// <summary>
        /// Internal setter, so only code in this assembly can assign it.
        /// </summary>
        public string NorroraAuthPath { get; internal set; }

        public bool SendUPNAsUserName { get; set; }

        /// <summary>
        /// time after that authentication originator will stop waiting for Norrora challenge
        /// </summary>
        public int MaxWaitTimeForNorroraAuthenticationMs { get; set; } = 10 * 60*1000; //10 mnuites

        /// <summary>
        /// time for which user stays logged in to Norrora
        /// </summary>
        public int AuthCookieLifeDurationSec { get; set; } = (int)new TimeSpan(8, 0, 0).TotalSeconds; // 8 hours

        public string SessionSecretKey { get; internal set; }

        public string SecretStorageKey { get; set; }

        public string SessionStorageDir { get; set; }

        public string ProxyHost { get; set; }
        public int ProxyPort { get; set; }
        public string ProxyUser { get; set; }
        public string ProxyPassword { get; set; }
        public int ProxyMode { get; set; }
        public string CallbckUrlPort { get; set; }

        public override string ToString()
        {
            // Prints null ApiUrl and SystemToken as the word null. Appending an empty string turns
            // a null storage directory into empty text. SecretKey, SessionSecretKey and the proxy
            // credentials are not printed.
            return string.Format("Block when auth fails: {0},  api Url: {1},system token {2}, debug Norrora requests {3}, sendUPN: {4}, maxRequestTimeout: {5}ms, session storage dir: {6}", 
                this.BlockWhenAuthenticationFails, this.ApiUrl??"null", this.SystemToken??"null",this.DebugNorroraRequests,this.SendUPNAsUserName,this.MaxWaitTimeForNorroraAuthenticationMs,this.SessionStorageDir+"");
        }
    }
}
