/*
 * Creates the Norrora state object for a given HTTP context.
 */
using System.Web;

namespace Norrora.RDWeb.MFA
{
    public interface INorroraStateFactory
    {
        INorroraState create(HttpContextBase httpContext);
    }
}
