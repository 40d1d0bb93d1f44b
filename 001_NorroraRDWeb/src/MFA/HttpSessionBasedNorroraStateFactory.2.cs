using Norrora.Sdk.TwoFactor;
using System.Web;

namespace Norrora.RDWeb.MFA
{
    public class HttpSessionBasedNorroraStateFactory : INorroraStateFactory
    {
        public string SessionSuffix { get; set; }

        public virtual INorroraState create(HttpContextBase context)
        {
            // With an empty suffix, the plain session key is used, so it is shared by every
            // application that uses the same session.
            return !string.IsNullOrEmpty(SessionSuffix) ? new NorroraState(context.Session, SessionSuffix) : new NorroraState(context.Session);                        
        }
    }
}
