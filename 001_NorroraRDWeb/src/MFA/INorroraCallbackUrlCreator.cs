/*
 * Builds a callback URL string from the current HTTP context.
 */
using System.Web;

namespace Norrora.RDWeb.MFA
{
    public interface INorroraCallbackUrlCreator
    {
        string create(HttpContextBase context);
    }
}
