/*
 * Maps a user string to its UserData; implementations decide the lookup.
 */
using System.Web;

namespace Norrora.RDWeb.User
{
    public interface IUserDataProvider
    {
        UserData get(string user);
    }
}
