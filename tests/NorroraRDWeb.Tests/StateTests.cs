/*
 * Covers the state that outlives one request: tokens from HMACSha256AuthenticationTokenHandler
 * with a lifetime, AuthSession records kept as files in a folder from the settings, the per-user
 * cookie from CookieBasedNorroraStateFactory, and the checker chain that decides whether a request
 * needs the second factor. FakeContext stands in for the HTTP context, with settable principal,
 * request URL, headers and cookie collections. TestEnvironment supplies the folders and settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using Norrora.IIS.MFA;
using Norrora.IIS.Token;
using Norrora.RDWeb.auth.session;
using Norrora.RDWeb.HttpContext;
using Norrora.RDWeb.Settings;
using Xunit;

namespace NorroraRDWeb.Tests
{
    public class StateTests
    {
        /// <summary>
        /// A fresh handler per call shows that a token depends only on Key and lifetime, not on any
        /// one instance.
        /// </summary>
        private static HMACSha256AuthenticationTokenHandler handler(long lifeTime = 60)
        {
            return new HMACSha256AuthenticationTokenHandler { Key = "key", TokenLifeTimeManager = new TokenLifeTimeManager { TokenLifeTimeInSeconds = lifeTime } };
        }

        [Fact]
        public void TokenHandlerRejectsTamperedAndExpiredTokens()
        {
            string token = handler().createTokenForPayload("alice|norrora");
            Assert.Equal("alice|norrora", handler().getPayload(token));

            var parts = token.Split('|');
            // Swapping in another payload while keeping the other two parts must be caught as
            // InvalidToken.
            string tampered = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("bob|norrora")) + "|" + parts[1] + "|" + parts[2];
            Assert.Throws<Norrora.RDWeb.IIS.Token.InvalidToken>(() => handler().getPayload(tampered));
            // An extra trailing part, or a reader with another Key, is also rejected as
            // InvalidToken.
            Assert.Throws<Norrora.RDWeb.IIS.Token.InvalidToken>(() => handler().getPayload(token + "|x"));
            Assert.Throws<Norrora.RDWeb.IIS.Token.InvalidToken>(() => new HMACSha256AuthenticationTokenHandler { Key = "other", TokenLifeTimeManager = new TokenLifeTimeManager() }.getPayload(token));

            // The fixed stamp replaces the current time at creation. The reader uses a real
            // TokenLifeTimeManager with a 60 s life, so it reports ExpiredToken instead of
            // InvalidToken.
            var old = new HMACSha256AuthenticationTokenHandler { Key = "key", TokenLifeTimeManager = new FixedTime("20200101000000") }.createTokenForPayload("alice|norrora");
            Assert.Throws<ExpiredToken>(() => handler().getPayload(old));
        }

        [Fact]
        public void TokenIssuedUnderAnotherCalendarIsValid()
        {
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            try
            {
                // ar-SA uses a non-Gregorian calendar by default in .NET. Issuing and reading
                // under it must still round-trip, so the time stamp cannot depend on the thread
                // culture.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("ar-SA");
                Assert.Equal("alice|norrora", handler().getPayload(handler().createTokenForPayload("alice|norrora")));
            }
            finally
            {
                // The culture is restored in finally, so later tests on this thread keep the
                // original culture even if the assert fails.
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// Supplies only a creation stamp; isValid is never consulted here because tokens are read
        /// by handlers with a real manager.
        /// </summary>
        class FixedTime : ITokenLifeTimeManager
        {
            private readonly string time;
            public FixedTime(string time) { this.time = time; }
            public string getForNewCookie() => time;
            public bool isValid(string input) => true;
        }

        [Fact]
        public void AuthSessionIsStoredSignedAndStaysInItsFolder()
        {
            var dir = Directory.CreateDirectory(Path.Combine(TestEnvironment.RegistryPath, "sessions")).FullName;
            var settings = new StaticNorroraSettingsProvider(TestEnvironment.Settings(dir));
            var session = AuthSession.getById("abc", new FakeContext(), settings);
            session.storeData(new NorroraAuthSessionData("https://prompt", AuthStatus.InProgress));
            // " abc " reads the record stored as "abc", so ids are trimmed before they name a
            // file.
            var read = AuthSession.getById(" abc ", new FakeContext(), settings).getSessionData();
            Assert.Equal(AuthStatus.InProgress, read.AuthStatus);
            Assert.Equal("https://prompt", read.WebUri);

            // Flipping both the name and the numeric form of the status changes the file however
            // the status is written. A read then gives the shared NO_DATA instance instead of the
            // forged status.
            File.WriteAllText(session.getFileName(), File.ReadAllText(session.getFileName()).Replace("InProgress", "Authenticated").Replace("\"AuthStatus\":1", "\"AuthStatus\":2"));
            Assert.Same(AuthSession.NO_DATA, session.getSessionData());

            var otherKey = TestEnvironment.Settings(dir);
            otherKey.SecretStorageKey = "other";
            // The record is rewritten with the original key, so the only difference in the next
            // read is SecretStorageKey.
            session.storeData(new NorroraAuthSessionData("https://prompt", AuthStatus.InProgress));
            Assert.Same(AuthSession.NO_DATA, AuthSession.getById("abc", new FakeContext(), new StaticNorroraSettingsProvider(otherKey)).getSessionData());

            // An id that climbs out of the folder fails when the file name is built, and a blank
            // id fails when storing.
            Assert.ThrowsAny<Exception>(() => AuthSession.getById("../escape", new FakeContext(), settings).getFileName());
            Assert.ThrowsAny<Exception>(() => AuthSession.getById(" ", new FakeContext(), settings).storeData(AuthSession.NO_DATA));
        }

        private static CookieBasedNorroraStateFactory cookieFactory()
        {
            var settings = new NorroraApplicationSettings { AuthCookieLifeDurationSec = 60 };
            // SessionSecretKey is set through reflection, because the settings object is built
            // directly instead of being loaded by the registry provider.
            typeof(NorroraApplicationSettings).GetProperty("SessionSecretKey").SetValue(settings, "session-key");
            return new CookieBasedNorroraStateFactory { CookieName = "norrora", SettingsProvider = new StaticNorroraSettingsProvider(settings) };
        }

        [Fact]
        public void CookieCountsOnlyForTheUserItWasIssuedTo()
        {
            var alice = new FakeContext("alice");
            cookieFactory().create(alice).setAuthenticatedWithNorrora();
            // setAuthenticatedWithNorrora writes its result into the response cookie named by
            // CookieName.
            HttpCookie cookie = alice.FakeResponse.CookieValues["norrora"];
            Assert.True(cookie.Secure && cookie.HttpOnly);

            var aliceAgain = new FakeContext("alice");
            aliceAgain.FakeRequest.CookieValues.Add(cookie);
            // The same cookie sent back by the same user counts as authenticated.
            Assert.True(cookieFactory().create(aliceAgain).isAuthenticatedWithNorrora());

            var bob = new FakeContext("bob");
            bob.FakeRequest.CookieValues.Add(cookie);
            // Alice's cookie does not count for bob, and alice without it is not authenticated
            // either, so the cookie is bound to the user it was issued to.
            Assert.False(cookieFactory().create(bob).isAuthenticatedWithNorrora());
            Assert.False(cookieFactory().create(new FakeContext("alice")).isAuthenticatedWithNorrora());

            cookieFactory().create(aliceAgain).logOutFromNorrora();
            // Log off overwrites the cookie with an Expires time in the past, so the browser drops
            // it.
            Assert.True(aliceAgain.FakeResponse.CookieValues["norrora"].Expires < DateTime.Now);
        }

        [Fact]
        public void CheckerChainAsksForTheSecondFactorOnlyWhenEveryCheckerAgrees()
        {
            // The chain asks for the second factor only if all four checkers say yes; any single
            // no ends in false.
            var chain = new NorroraAuthenticationRequiredChecker
            {
                AuthenticationRequiredCheckers = new List<IHttpContextRequiresNorroraChecker>
                {
                    new ContextHasFirstFactorFinishedChecker(),
                    new RequestedResourceIsApropriateForNorroraChecker(),
                    new IgnoreRDWebFeedRequestsChecker(),
                    new ContextWasNotAuthenticatedWithNorroraChecker { NorroraStateFactory = cookieFactory() }
                }
            };
            var signedIn = new FakeContext("alice");
            signedIn.Principal = new System.Security.Principal.GenericPrincipal(new System.Security.Principal.GenericIdentity("alice", "Forms"), new string[0]);
            // A forms sign-in with no cookie is the one case where every checker agrees.
            Assert.True(chain.needsNorroraAuthentication(signedIn));

            // With no principal, the first factor is not finished, so nothing is asked.
            Assert.False(chain.needsNorroraAuthentication(new FakeContext()));

            // Pages under /RDWeb/norrora, such as the error page, are never gated, and neither are
            // FeedLogin requests.
            signedIn.FakeRequest.App = "/";
            signedIn.FakeRequest.RequestUrl = new Uri("https://127.0.0.1/RDWeb/norrora/error.aspx");
            Assert.False(chain.needsNorroraAuthentication(signedIn));

            signedIn.FakeRequest.App = "/RDWeb/FeedLogin";
            signedIn.FakeRequest.RequestUrl = new Uri("https://127.0.0.1/RDWeb/FeedLogin/WebFeedlogin.aspx");
            Assert.False(chain.needsNorroraAuthentication(signedIn));

            var webClient = new RequestComesFromRDWebClient();
            signedIn.FakeRequest.Accept = new[] { "application/json" };
            // Accepting JSON is not enough; RequestComesFromRDWebClient also needs a Referer
            // pointing at the web client page.
            Assert.False(webClient.requiresNorroraAuthentication(signedIn));
            signedIn.FakeRequest.Referrer = new Uri("https://127.0.0.1/RDWeb/webclient/index.html");
            Assert.True(webClient.requiresNorroraAuthentication(signedIn));
        }
    }
}
