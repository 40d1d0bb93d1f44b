using Norrora.RDWeb.Settings;
using log4net;
using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;

namespace Norrora.RDWeb.User
{
    public class ActiveDirectoryUserDataProvider : IUserDataProvider

    {
        /// Default implementations - can be injected for testing purposes.
        private ILog log = LogManager.GetLogger(typeof(ActiveDirectoryUserDataProvider));
        public InternalADUserDataProvider UserDataGetter { get; set; } = new InternalADUserDataProvider();
        public IUserNameNormalisationStrategy UserNameNormalisationStrategy { get; set; } = new DomainNameBasedNormalisationStrategy();
        public INorroraSettingsProvider NorroraSettingsProvider { get; set; }

        /// <summary>
        /// Active directory stored user details - UPN, NTLM and email
        /// </summary>
        public class ADUserData
        {
            public string UPN { get; set; }
            public string SamAccountName { get; set; }
            public string Email { get; set; }
            public string SID { get; set; }
            public string Domain { get; set; }


            public override string ToString()
            {
                return "UPN: " + UPN + "; SamAccountName: " + SamAccountName + "; Email: " + Email + "; SID: " + SID+"; Domain: " + Domain;
            }
        }

        /// <summary>
        /// Separated interface to get user context based on name.
        /// - injectable for tests purposes.
        /// </summary>
        public class InternalADUserDataProvider
        {
            private ILog log = LogManager.GetLogger(typeof(InternalADUserDataProvider));


            /// <summary>
            /// Getting principal context - separated to be injectable in testing purposes 
            /// </summary>
            /// <returns></returns>
            protected virtual PrincipalContext createPrincipalContext()
            {
                return new PrincipalContext(ContextType.Domain);
            }

            /// <summary>
            /// Get user principal context by name
            /// </summary>
            /// <param name="name">UPN or NTLM</param>
            /// <returns></returns>
            public virtual ADUserData findUserPrincipal(string name, IdentityType identityType)
            {
                log.DebugFormat("Searching for user data {0}", name);

                using (PrincipalContext context = createPrincipalContext())
                {
                    log.DebugFormat("Searching in context {0}", context);
                    // Returns null for an unknown user, and throws when the name matches more than
                    // one principal.
                    using (UserPrincipal principal = UserPrincipal.FindByIdentity(context, identityType, name))
                    {
                        log.DebugFormat("Found {0}", principal);

                        if (principal == null)
                        {
                            return null;
                        }

                        return new ADUserData()
                        {
                            UPN = principal.UserPrincipalName,
                            SamAccountName = principal.SamAccountName,
                            Email = principal.EmailAddress,
                            SID = principal.Sid.Value,
                            Domain = context.Name //Hint - only domain part name, without user name
                        };
                    }
                }
            }
        }

       

        /// <summary>
        /// Get user data from AD
        /// </summary>
        /// <param name="name">RDWeb user login</param>
        /// <returns>Always returns valid user data - even email could be empty</returns>
        public UserData get(string ntlmOrUPN)
        {
            // Any "@" counts as a UPN; everything else is treated as a down-level or short name.
            bool loginNameIsUPN = ntlmOrUPN.Contains("@");

            log.DebugFormat("Getting user data for: {0}, from AD (login isUPN: {1})", ntlmOrUPN, loginNameIsUPN);
            // Null when the directory lookup failed or found nobody; both branches below handle
            // that.
            ADUserData principal = getUserDataFromInternalProvider(ntlmOrUPN, loginNameIsUPN);

            // Settings choose which name form the 2FA service gets as username.
            if(this.NorroraSettingsProvider.LoadSettings().SendUPNAsUserName)
            {
                return collectDataWithUPNAsNorroraUsername(ntlmOrUPN, loginNameIsUPN, principal); 
            }
            return collectDataWithNTLMAsNorroraUsername(ntlmOrUPN, loginNameIsUPN, principal);     
        }

        private UserData collectDataWithNTLMAsNorroraUsername(string ntlmOrUPN, bool nameIsUPN, ADUserData principal)
         {
           
            string ntlm = "";


            if(nameIsUPN) //if login is NTLM - we don't need to do anything
            {
                ntlm = getDownLevelLogonNameFromUPN(ntlmOrUPN, principal);
            }
            else
            {
                ntlm = ntlmOrUPN;
            }

            // With a UPN login and no directory entry the name cannot be built, so this throws
            // CanNotGetUserDataError.
            if(string.IsNullOrWhiteSpace(ntlm)) //of couldn't get NTLM - throw
            {
                throw new CanNotGetUserDataError("Can not get username for Norrora login, NTLM (Down-Level Logon Name) is empty. It usually means that used tried to login with UPN, and ntlm couldn't be determined, please check if access to a Active Directory is possible");
            }

            if (principal != null)
            {
                return new UserData(ntlm, principal.Email, principal.SID);
            }
           
            //else return at least with ntlm
            return new UserData(ntlm,"","");
          }

        private UserData collectDataWithUPNAsNorroraUsername(string ntlmOrUPN, bool loginNameIsUPN, ADUserData principal) 
        {

             // A UPN login can go ahead without the directory; a down-level login must have an
             // entry with a UPN.
             if (loginNameIsUPN && principal==null)// and else -  we don't need to check for AD principal - we already have UPN
            {
                this.log.DebugFormat("No additional user data provided, using only username ");
                return new UserData(ntlmOrUPN, "","");
            }

            throwIfInvalidUPN(principal);
               
            //if login is not UPN - we need to use value we got from the AD
            return new UserData(principal.UPN, principal.Email, principal.SID);
           
        }

     

        private static void throwIfInvalidUPN(ADUserData principal)
        {
            if (principal == null || string.IsNullOrWhiteSpace(principal.UPN)) //if we couldn't get UPN - throw...
            {
                throw new CanNotGetUserDataError("Can not get username for Norrora login, UPN is empty, it ussually means, that user tried to login with NTLM, and UPN couldn't be determined, please check if UPN is set in Active Directory");
            }
        }

        /// <summary>
        /// USe Internal provider, to figure out user NTLM name and email from active directory.
        /// </summary>
        /// <param name="ntlmOrUPN"></param>
        /// <param name="nameIsUPN"></param>
        /// <returns></returns>
        private ADUserData getUserDataFromInternalProvider(string ntlmOrUPN, bool nameIsUPN)
        {
            // Directory errors are logged and turned into null, so outages fall back to the
            // name-only paths.
            ADUserData principal = null;
            try
            {
                if (nameIsUPN)
                {
                    principal = this.UserDataGetter.findUserPrincipal(ntlmOrUPN, IdentityType.UserPrincipalName);
                }
                else
                {
                    // The SAM lookup needs the bare name, e.g. "CORP\\jdoe" becomes "jdoe".
                    string normName = UserNameNormalisationStrategy.normalise(ntlmOrUPN);
                    principal = this.UserDataGetter.findUserPrincipal(normName, IdentityType.SamAccountName);
                }
                log.DebugFormat("Found the following: {0} ", principal == null? " none": principal.ToString());
            }
            catch (Exception e)
            {
                this.log.Warn("Error occurred, while getting data from AD for user" + ntlmOrUPN, e);
            }

            return principal;
        }

        private string getDownLevelLogonNameFromUPN(string upn, ADUserData principal)
        {
            if (principal == null)
            {
                return "";
            }

            string domain = "";

            if(string.IsNullOrEmpty(principal.Domain))
            {
                // When the context has no name, the domain comes from the UPN suffix.
                int upnSuffixStart = upn.IndexOf('@');
                if (upnSuffixStart != -1 && upnSuffixStart<upn.Length) //UPN always contains  @ when samae name 
                {
                    domain = upn.Substring(upnSuffixStart + 1);
                }
            }
            else
            {
                domain = principal.Domain;
            }

            // Only the first DNS label is kept: "corp.example.com" with SAM name "jdoe" gives
            // "corp\\jdoe".
            var firstDotInDomain = domain.IndexOf('.');
            if (firstDotInDomain == -1)
            {
                return domain + "\\" + principal.SamAccountName;
            }
            return domain.Substring(0, firstDotInDomain) + "\\" + principal.SamAccountName;
        }

    }
}
