using System.Web;

namespace Norrora.RDWeb.MFA
{
    /// <summary>
    /// Holds the per-request state of the second login step.
    /// </summary>
    public interface INorroraState
    {
        /// <summary>
        /// returns true if session has such an attribute.
        /// </summary>
        bool isAuthenticatedWithNorrora();

        void logOutFromNorrora();

        /// <summary>
        /// Sets Norrora attribute in session that Norrora auth succeeded or Norrora auth is deactivated for that user.
        /// </summary>
        void setAuthenticatedWithNorrora();

        /// <summary>
        /// Marks the step as skipped for this user.
        /// </summary>
        void setBypassedByNorrora();
    }
    
}
