/*
 * Looks up a user's email address in the Active Directory domain of the current context. The
 * one-argument getEmail opens a domain PrincipalContext and passes it to the two-argument
 * overload, which finds the user and reads EmailAddress. The creation of the context and the
 * principal lookup are virtual, so tests can replace them.
 */
using Norrora.RDWeb.User;
using log4net;
using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;

namespace Norrora.RDWeb.User.Email
{
    public class ActiveDirectoryUserEmailProvider : IUserEmailProvider
    {
        private ILog log = LogManager.GetLogger(typeof(ActiveDirectoryUserEmailProvider));

        /// <summary>
        /// Get email address from active directory - otherwise thow...
        /// </summary>
        /// <param name="name">username</param>
        /// <returns>email from AD</returns>
        public string getEmail(string name)
        {
            // Stays empty if anything throws. The exception is logged as a warning and swallowed,
            // so callers get an empty string instead of an error.
            string email = "";
            try
            {
                log.DebugFormat("Trying to get email from AD for user: '{0}'", name);
                using (PrincipalContext context = this.createPrincipalContext())
                {
                    email = this.getEmail(name, context);
                }
            }
            catch (Exception e)
            {
                this.log.Warn(string.Format("Error occurred while getting email from AD for user: '{0}'", name), e);
            }
            return email;
        }

        public virtual string getEmail(string name, PrincipalContext context)
        {
            string email = "";
            using (UserPrincipal userPrincipal = this.findUserPrincipal(name, context))
            {
                // A name that matches no user gives null here, so the empty string is returned. A
                // found user with no address set may still yield null.
                if (userPrincipal != null)
                {
                    email = userPrincipal.EmailAddress;
                }
            }
            return email;
        }

        protected virtual UserPrincipal findUserPrincipal(string name, PrincipalContext context)
        {
            return UserPrincipal.FindByIdentity(context, name);
        }

        protected virtual PrincipalContext createPrincipalContext()
        {
            return new PrincipalContext(ContextType.Domain);
        }
    }
}
