/*
 * Looks up an email address for a given user name string.
 */
using System.Web;

namespace Norrora.RDWeb.User.Email
{
    public interface IUserEmailProvider
    {
        string getEmail(string name);
    }
}
