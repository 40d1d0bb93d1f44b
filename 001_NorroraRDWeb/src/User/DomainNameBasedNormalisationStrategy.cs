using System;
using System.Linq;

namespace Norrora.RDWeb.User
{
    public class DomainNameBasedNormalisationStrategy : IUserNameNormalisationStrategy
    {
        /// <summary>
        /// Normalize given user name, to get only name (without domain) to get email from AD
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public string normalise(string name)
        {
            //could be:  domain\username
            var normIndex = name.IndexOf("\\");
            // The backslash form is checked first, so "dom\\a@b" gives "a@b".
            if (normIndex!=-1)
            {
                return name.Substring(normIndex + 1);
            }

            //could be: username@domain
            var normIndex2 = name.IndexOf("@");
            if (normIndex2 != -1)
            {
                return name.Substring(0, normIndex2);
            }

            //is non of the above - it is already short without domain
            return name;
        }
    }
}
