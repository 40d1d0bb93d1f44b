/*
 * Runs the host example's feed login page under a signed-in browser and checks the second factor
 * around it. The feed request is held while the service shows a prompt, the test answers that
 * prompt on the service, and the held request then succeeds or gets 403. With the service stopped,
 * the feed still comes through. The host arrives through the constructor and is shared by the
 * tests of the host collection, so a test that changes the service puts it back.
 */
using System.Net;
using Xunit;

namespace NorroraRDWeb.Tests
{
    /// <summary>WebFeedModule in the host example, running the authenticator stand-in.</summary>
    [Collection("host")]
    public class FeedTests
    {
        public const string Feed = "/RDWeb/FeedLogin/WebFeedlogin.aspx";
        private readonly HostExample host;

        public FeedTests(HostExample host)
        {
            this.host = host;
        }

        [Fact]
        public void ApprovedOnTheServiceTheFeedIsServed()
        {
            var browser = host.SignIn("CORP\\alice", "alice-pass");
            string before = host.ServiceLog;
            // This runs on another task because the feed response waits for the prompt to be
            // answered. The log snapshot taken just before lets NextPrompt and the assertions see
            // only this request's traffic.
            var request = System.Threading.Tasks.Task.Run(() => browser.Get(Feed));
            string prompt = host.NextPrompt("CORP\\alice", before);
            string sent = host.ServiceLog.Substring(before.Length);
            Assert.Contains("\"username\":\"CORP\\\\alice\",\"userEmail\":\"alice@example.com\",\"methods\":[\"push\",\"email\",\"smsLink\"]", sent);
            Assert.Contains("\"withoutWebView\":\"true\",\"userIp\":\"127.0.0.1\",\"SID\":\"S-1-5-21-1000-2000-3000-1101\"", sent);
            Assert.Contains("\"systemToken\":\"" + HostExample.Token + "\"", sent);

            browser.Get(prompt + "/ok");
            var response = request.Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("<feed user=\"CORP\\alice\" />", browser.Text(response));
        }

        [Fact]
        public void DeniedOnTheServiceGives403()
        {
            var browser = host.SignIn("CORP\\alice", "alice-pass");
            string before = host.ServiceLog;
            var request = System.Threading.Tasks.Task.Run(() => browser.Get(Feed));
            browser.Get(host.NextPrompt("CORP\\alice", before) + "/error");
            var response = request.Result;
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            Assert.Contains("Second factor not finished properly", browser.Text(response));
        }

        [Fact]
        public void ServiceDownInBypassModeLetsTheFeedThrough()
        {
            try
            {
                host.ReplaceService(null, null);
                var browser = host.SignIn("CORP\\alice", "alice-pass");
                Assert.Equal(HttpStatusCode.OK, browser.Get(Feed).StatusCode);
            }
            finally
            {
                // In finally, so a failed assertion still leaves a running service for the other
                // tests.
                host.RestoreService();
            }
        }
    }
}
