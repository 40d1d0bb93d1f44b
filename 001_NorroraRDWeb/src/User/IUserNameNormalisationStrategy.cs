/*
 * Maps a user name to a normalised form chosen by the implementation.
 */
using System.Web;

namespace Norrora.RDWeb.User
{
    public interface IUserNameNormalisationStrategy
    {
        string normalise(string name);
    }

}
