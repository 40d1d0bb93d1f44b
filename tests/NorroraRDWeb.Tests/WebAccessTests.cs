/*
 * End-to-end tests of WebAccessModule running inside HostExample, driven through Browser as a user
 * would. The normal path is: sign in with the first factor, request a page, get a 302 to the
 * service prompt, choose an answer and follow the callback, which sets the second-factor cookie.
 * WebAccessTests shares one host with WebClientTests through the "host" collection, and tests that
 * swap the service restore it in finally. DenyModeTests runs its own host configured to block on
 * failure.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Xunit;

namespace NorroraRDWeb.Tests
{
    /// <summary>
    /// xUnit creates one HostExample for every class marked [Collection("host")] and does not run
    /// those classes in parallel, so service swaps cannot overlap.
    /// </summary>
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostExample> { }

    /// <summary>WebAccessModule in the host example, driven as a browser would.</summary>
    [Collection("host")]
    public class WebAccessTests
    {
        private const string Page = "/RDWeb/Pages/en-US/Default.aspx";
        private readonly HostExample host;

        public WebAccessTests(HostExample host)
        {
            this.host = host;
        }

        /// <summary>
        /// Signs in, requests the page and requires a 302 to the prompt. It returns the browser so
        /// that its cookies carry into the next steps.
        /// </summary>
        private (Browser browser, string prompt) promptFor(string user, string password)
        {
            var browser = host.SignIn(user, password);
            var response = browser.Get(Page);
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            string prompt = browser.Location(response);
            Assert.StartsWith(host.Base + "/norrora-service/prompt/", prompt);
            return (browser, prompt);
        }

        [Fact]
        public void SignedInUserIsSentToThePromptWithTheUserDataAndParams()
        {
            var (browser, prompt) = promptFor("CORP\\alice", "alice-pass");
            // The prompt page is HTML-decoded before matching, so encoded characters compare as
            // plain text.
            string page = WebUtility.HtmlDecode(browser.Text(browser.Get(prompt)));
            Assert.Contains("<span id='username'>CORP\\alice</span>", page);
            Assert.Contains("alice@example.com", page);
            Assert.Contains("\"SID\": \"S-1-5-21-1000-2000-3000-1101\"", page);
            Assert.Contains("\"logoutUrl\": \"" + host.Base + "/RDWeb/Pages/en-US/logoff.aspx\"", page);
            // connectorVersion must equal the module assembly's version, not a fixed string.
            Assert.Contains("\"connectorVersion\": \"" + typeof(Norrora.RDWeb.WebAccessModule).Assembly.GetName().Version + "\"", page);
            Assert.Contains("\"os\": \"Microsoft Windows Server 2022 Standard - v: 10.0.20348\"", page);
        }

        [Fact]
        public void ApprovalSetsTheCookieAndLaterRequestsPassUntilLogoff()
        {
            var (browser, prompt) = promptFor("CORP\\alice", "alice-pass");
            var back = browser.Get(browser.Choose(prompt, "ok"));
            Assert.Equal(HttpStatusCode.OK, back.StatusCode);
            Assert.Contains("signed in as CORP\\alice", browser.Text(back));
            Assert.True(browser.HasSecondFactorCookie);
            Assert.Equal(HttpStatusCode.OK, browser.Get(Page).StatusCode);

            // After log off the cookie is gone, and promptFor asserts that the page sends the user
            // to the prompt again.
            browser.Get("/RDWeb/Pages/en-US/logoff.aspx");
            Assert.False(browser.HasSecondFactorCookie);
            promptFor("CORP\\alice", "alice-pass");
        }

        [Fact]
        public void ApprovedCallbackInEdgesIEModeRedirectsToItsPathWithoutTheQuery()
        {
            var (browser, prompt) = promptFor("CORP\\alice", "alice-pass");
            string callback = browser.Choose(prompt, "ok");
            // A Trident/7.0 agent gets a 302 to the callback path without its query, instead of a
            // 200. The cookie is still set by that response.
            var back = browser.Get(callback, new Dictionary<string, string> { ["User-Agent"] = "Mozilla/5.0 (Windows NT 10.0; WOW64; Trident/7.0; rv:11.0) like Gecko" });
            Assert.Equal(HttpStatusCode.Found, back.StatusCode);
            Assert.Equal(new System.Uri(callback).AbsolutePath, browser.Location(back));
            Assert.True(browser.HasSecondFactorCookie);
        }

        [Theory]
        [InlineData("error")]
        [InlineData("cancel")]
        public void DenyAndCancelEndOnTheErrorPage(string choice)
        {
            var (browser, prompt) = promptFor("CORP\\alice", "alice-pass");
            string error = browser.Location(browser.Get(browser.Choose(prompt, choice)));
            // Both answers end in a redirect to error.aspx with an errorId, followed by the
            // request language.
            Assert.StartsWith("/RDWeb/norrora/error.aspx?errorId=", new System.Uri(new System.Uri(host.Base), error).PathAndQuery);
            Assert.EndsWith("&lang=en-US", error);
            string errorId = browser.ErrorId(error);
            // The same errorId appears in the host log and on the error page, which links the
            // user's page to the log entry.
            Assert.Contains("Error:" + errorId + ": Blocking access", host.Log);
            var page = browser.Get(error);
            // The error page itself loads with 200 even though no cookie was set.
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            Assert.Contains(errorId, browser.Text(page));
            Assert.False(browser.HasSecondFactorCookie);
        }

        [Fact]
        public void ServiceFailuresBypassInBypassModeAndTheLogNamesTheSetting()
        {
            try
            {
                // With null token and secret the request still passes and sets the cookie, because
                // this host does not block on failure.
                host.ReplaceService(null, null);
                var browser = host.SignIn("CORP\\alice", "alice-pass");
                Assert.Equal(HttpStatusCode.OK, browser.Get(Page).StatusCode);
                Assert.True(browser.HasSecondFactorCookie);

                host.ReplaceService(HostExample.Token, "other-secret");
                browser = host.SignIn("CORP\\alice", "alice-pass");
                Assert.Equal(HttpStatusCode.OK, browser.Get(Page).StatusCode);
                // A wrong secret or a wrong token each leave their own hint in the log naming the
                // setting to check.
                Assert.Contains("Please check your secret key value", host.Log);

                host.ReplaceService("other-token", HostExample.Secret);
                browser = host.SignIn("CORP\\alice", "alice-pass");
                Assert.Equal(HttpStatusCode.OK, browser.Get(Page).StatusCode);
                Assert.Contains("Please check system token value", host.Log);
            }
            finally
            {
                // The shared host is restored even on failure, so other tests in the collection
                // see the normal service.
                host.RestoreService();
            }
        }

        [Fact]
        public void UserThatTheServiceBypassesIsLetIn()
        {
            // carol is let in without a prompt but still gets the cookie.
            var browser = host.SignIn("CORP\\carol", "carol-pass");
            Assert.Equal(HttpStatusCode.OK, browser.Get(Page).StatusCode);
            Assert.True(browser.HasSecondFactorCookie);
        }

        [Fact]
        public void RequestsWithoutFirstFactorAndTheNorroraFolderAreNotTouched()
        {
            // An anonymous request is redirected to login.aspx by the first factor, not to the
            // prompt.
            var anonymous = new Browser(host).Get(Page);
            Assert.Equal(HttpStatusCode.Found, anonymous.StatusCode);
            Assert.Contains("/RDWeb/Pages/en-US/login.aspx", anonymous.Headers.Location.ToString());

            var browser = host.SignIn("CORP\\alice", "alice-pass");
            // The norrora folder is served without the second factor and sets no cookie.
            Assert.Equal(HttpStatusCode.OK, browser.Get("/RDWeb/norrora/error.aspx?errorId=x").StatusCode);
            Assert.False(browser.HasSecondFactorCookie);
        }
    }

    /// <summary>The host example with FailMode deny and a maxNorroraAuthWaitTime of 15 s.</summary>
    public class DenyModeHost : HostExample
    {
        /// <summary>
        /// The variables are passed to the HostExample constructor; IClassFixture gives this class
        /// its own host, separate from the shared one.
        /// </summary>
        public DenyModeHost() : base(new Dictionary<string, string> { ["NORRORA_FAIL_MODE"] = "deny", ["NORRORA_MAX_WAIT"] = "15" }) { }
    }

    public class DenyModeTests : IClassFixture<DenyModeHost>
    {
        private readonly DenyModeHost host;

        public DenyModeTests(DenyModeHost host)
        {
            this.host = host;
        }

        [Fact]
        public void ServiceDownInDenyModeEndsOnTheErrorPage()
        {
            try
            {
                host.ReplaceService(null, null);
                var browser = host.SignIn("CORP\\alice", "alice-pass");
                string error = browser.Location(browser.Get("/RDWeb/Pages/en-US/Default.aspx"));
                Assert.Contains("/RDWeb/norrora/error.aspx?errorId=", error);
                Assert.False(browser.HasSecondFactorCookie);
            }
            finally
            {
                host.RestoreService();
            }
        }

        [Fact]
        public void FeedWithTheServiceDownInDenyModeGives403()
        {
            try
            {
                host.ReplaceService(null, null);
                var browser = host.SignIn("CORP\\alice", "alice-pass");
                // A feed request cannot follow a redirect to the error page, so it gets 403
                // instead.
                Assert.Equal(HttpStatusCode.Forbidden, browser.Get(FeedTests.Feed).StatusCode);
            }
            finally
            {
                host.RestoreService();
            }
        }

        [Fact]
        public void WebClientRequestWithNoAnswerTimesOutWith403AndErrorId()
        {
            var browser = host.SignIn("CORP\\alice", "alice-pass");
            // No one answers session "timeout-1", so the held request waits for the 15 s limit
            // before the 403.
            var response = WebClientTests.signIn(host, browser, "timeout-1").Result;
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            // The errorId comes back in an rErrorId header and must match the log entry.
            string errorId = response.Headers.GetValues("rErrorId").Single();
            Assert.Contains("Error:" + errorId + ": Blocking access", host.Log);
        }
    }
}
