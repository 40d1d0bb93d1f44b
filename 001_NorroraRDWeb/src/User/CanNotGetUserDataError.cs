using Norrora.Sdk.Core.Exception;

namespace Norrora.RDWeb.User
{
    /// <summary>
    /// Derives from NorroraException but matches no fail-mode filter, so it always blocks access.
    /// </summary>
    public class CanNotGetUserDataError : NorroraException
    {
        public CanNotGetUserDataError(string message) :base(message)
        {

        }
    }
}
