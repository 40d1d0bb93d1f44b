using System.Linq;
using System.Web;

namespace Norrora.RDWeb.HttpContext
{
    /// <summary>
    /// True if request does not come from RDWeb Web client.
    /// </summary>
    internal class RequestDoesNotComeFromRDWebClient : RequestComesFromRDWebClient
    {
        /// <summary>
        /// Inverts only the referrer test and ignores the Accept header, so any request without a
        /// web client referrer is true.
        /// </summary>
        public override bool requiresNorroraAuthentication(HttpContextBase context)
        {
            return !comesFromWebClient(context.Request);
        }
    }
}
