using System;
using System.IO;
using Norrora.RDWeb.Settings;
using Norrora.RDWeb.User;
using Xunit;

namespace NorroraRDWeb.Tests
{
    /// <summary>ActiveDirectoryUserDataProvider over the directory stand-in and the host example's users.</summary>
    public class DirectoryTests
    {
        /// <summary>
        /// The host example's users file, five levels up from the test binaries' folder.
        /// </summary>
        private static readonly string users = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/RDWeb/users.xml"));

        private static UserData get(string login, bool sendUPN, string usersFile = null)
        {
            // Set process-wide on every call, so a test that points at a missing file can't leak
            // that file into the next lookup.
            Environment.SetEnvironmentVariable("AD_USERS_FILE", usersFile ?? users);
            var provider = new ActiveDirectoryUserDataProvider
            {
                NorroraSettingsProvider = new StaticNorroraSettingsProvider(new NorroraApplicationSettings { SendUPNAsUserName = sendUPN })
            };
            return provider.get(login);
        }

        [Fact]
        public void NameFormFollowsSendUPN()
        {
            var downLevel = get("CORP\\alice", false);
            Assert.Equal("CORP\\alice", downLevel.NorroraUsername);
            Assert.Equal("alice@example.com", downLevel.Email);
            Assert.Equal("S-1-5-21-1000-2000-3000-1101", downLevel.SID);

            // A UPN login without SendUPN comes back in down-level form, with the domain part in
            // lower case.
            Assert.Equal("corp\\alice", get("alice@corp.example.com", false).NorroraUsername);
            Assert.Equal("alice@corp.example.com", get("CORP\\alice", true).NorroraUsername);
            Assert.Equal("alice@corp.example.com", get("ALICE@corp.example.com", true).NorroraUsername);
        }

        [Fact]
        public void UnreachableDirectoryOrUnknownUser()
        {
            // With no directory, a login already in the form asked for passes through and the
            // email is empty. A conversion between forms throws CanNotGetUserDataError, as does a
            // login the users file doesn't resolve.
            string missing = Path.Combine(TestEnvironment.RegistryPath, "no-such-file.xml");
            var nameOnly = get("CORP\\dave", false, missing);
            Assert.Equal("CORP\\dave", nameOnly.NorroraUsername);
            Assert.Equal("", nameOnly.Email);
            Assert.Equal("dave@corp.example.com", get("dave@corp.example.com", true, missing).NorroraUsername);
            Assert.Throws<CanNotGetUserDataError>(() => get("alice@corp.example.com", false, missing));
            Assert.Throws<CanNotGetUserDataError>(() => get("CORP\\dave", true));
        }
    }
}
