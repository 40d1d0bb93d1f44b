/*
 * Defines the authentication status values and the fixed WebUri and status pair that AuthSession
 * signs, stores and returns; ToString feeds its debug log lines.
 */
using System.Web;

namespace Norrora.RDWeb.auth.session
{
    public enum AuthStatus
    {
        Unknown,
        InProgress,
        Authenticated
    }

    public class NorroraAuthSessionData
    {
        public NorroraAuthSessionData(string webURI, AuthStatus authStatus)
        {
            this.WebUri = webURI;
            this.AuthStatus = authStatus;
        }

        public string WebUri { get; }
        public AuthStatus AuthStatus { get; }


        public override string ToString()
        {
            return string.Format("webURI: {0}, authStatus: {1}", WebUri, AuthStatus);
        }
    }
    
}
