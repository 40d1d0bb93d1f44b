// Stand-in for Active Directory (System.DirectoryServices.AccountManagement; Mono has none). The domain
// and its users come from the XML file that the environment variable AD_USERS_FILE names:
//   <domain name="corp.example.com"><user sam="alice" upn="alice@corp.example.com" email="alice@example.com" sid="S-1-5-21-1-2-3-1001" /></domain>
// Without that file the domain can't be reached.
using System;
using System.Linq;
using System.Security.Principal;
using System.Xml.Linq;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine,
        Domain,
        ApplicationDirectory
    }

    public enum IdentityType
    {
        SamAccountName,
        Name,
        UserPrincipalName,
        DistinguishedName,
        Sid,
        Guid
    }

    public class PrincipalServerDownException : Exception
    {
        public PrincipalServerDownException(string message) : base(message) { }
    }

    public class PrincipalContext : IDisposable
    {
        internal readonly XElement domain;

        /// <summary>
        /// Every ContextType reads the same domain file here, whereas the real PrincipalContext
        /// binds to the local computer's accounts for ContextType.Machine.
        /// </summary>
        public PrincipalContext(ContextType contextType)
        {
            ContextType = contextType;
            string file = Environment.GetEnvironmentVariable("AD_USERS_FILE");
            if (string.IsNullOrEmpty(file) || !System.IO.File.Exists(file))
            {
                throw new PrincipalServerDownException("The server could not be contacted.");
            }
            domain = XDocument.Load(file).Root;
            Name = (string)domain.Attribute("name");
        }

        public ContextType ContextType { get; }

        /// <summary>The domain's name.</summary>
        public string Name { get; }

        public void Dispose()
        {
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class UserPrincipal : IDisposable
    {
        private readonly XElement user;

        private UserPrincipal(XElement user)
        {
            this.user = user;
        }

        public string SamAccountName => (string)user.Attribute("sam");
        public string UserPrincipalName => (string)user.Attribute("upn");
        public string EmailAddress => (string)user.Attribute("email");
        public SecurityIdentifier Sid => new SecurityIdentifier((string)user.Attribute("sid"));

        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return find(context, user => matches(user, identityType, identityValue));
        }

        /// <summary>Matches the SAM account name, DOMAIN\name, the UPN or the SID.</summary>
        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            return find(context, user => new[] { IdentityType.SamAccountName, IdentityType.UserPrincipalName, IdentityType.Sid }.Any(type => matches(user, type, identityValue)));
        }

        private static bool matches(XElement user, IdentityType identityType, string value)
        {
            switch (identityType)
            {
                case IdentityType.SamAccountName:
                    return string.Equals((string)user.Attribute("sam"), value.Substring(value.IndexOf('\\') + 1), StringComparison.OrdinalIgnoreCase);
                case IdentityType.UserPrincipalName:
                    return string.Equals((string)user.Attribute("upn"), value, StringComparison.OrdinalIgnoreCase);
                case IdentityType.Sid:
                    return string.Equals((string)user.Attribute("sid"), value, StringComparison.OrdinalIgnoreCase);
                default:
                    // Name, DistinguishedName and Guid throw here, while the real FindByIdentity
                    // accepts every IdentityType.
                    throw new NotSupportedException("Identity type " + identityType);
            }
        }

        /// <summary>Null when nobody matches; more than one match is an error, as in a directory.</summary>
        private static UserPrincipal find(PrincipalContext context, Func<XElement, bool> predicate)
        {
            var found = context.domain.Elements("user").Where(predicate).ToList();
            if (found.Count > 1)
            {
                // The real FindByIdentity throws MultipleMatchesException in this case, not
                // InvalidOperationException.
                throw new InvalidOperationException("Multiple principals contain a matching identity.");
            }
            return found.Count == 0 ? null : new UserPrincipal(found[0]);
        }

        public void Dispose()
        {
        }

        public override string ToString()
        {
            return SamAccountName;
        }
    }
}
