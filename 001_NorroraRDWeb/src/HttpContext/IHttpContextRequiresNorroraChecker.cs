using System.Web;

namespace Norrora.RDWeb.HttpContext
{
    /// <summary>
    /// One vote in an AND chain; returning false exempts the request.
    /// </summary>
    public interface IHttpContextRequiresNorroraChecker
    {
        /// <summary>
        /// True if HttpContext based on the Request should perform Norrora authentication.
        /// </summary>
        bool requiresNorroraAuthentication(System.Web.HttpContextBase context);
    }
}
