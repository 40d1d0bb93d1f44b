using System.Web;

namespace Norrora.RDWeb
{
    /// <summary>
    /// Takes parameters from the Norrora link and generates an URL address for the client browser.
    /// </summary>
    public interface INorroraRDWebCallback
    {
        /// <summary>
        /// Returns true if the HTTP request was produced by the Norrora callback page.
        /// </summary>
        /// <returns>Is the HTTP request produced by Norrora.</returns>
        bool isNorroraCallbackRequest();

        /// <summary>
        /// Handles the callback; check isNorroraCallbackRequest first.
        /// </summary>
        void Call();
    }
}
