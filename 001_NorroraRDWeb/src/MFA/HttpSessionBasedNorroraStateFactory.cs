/*
 * Creates the per-request state object from the ASP.NET session. When SessionSuffix is set, it is
 * passed so the state is stored under that suffix. A null or empty suffix uses the one-argument
 * constructor.
 */
using System.Web;

namespace Norrora.RDWeb.MFA
{
    public class HttpSessionBasedNorroraStateFactory : INorroraStateFactory
    {
        public string SessionSuffix { get; set; }

        public virtual INorroraState create(HttpContextBase context)
        {
            if (string.IsNullOrEmpty(SessionSuffix))
            {
                return new NorroraState(context.Session);
            } else
            {
                return new NorroraState(context.Session, SessionSuffix);
            }
        }
    }
}
