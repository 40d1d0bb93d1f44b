/*
 * End-to-end tests of WebClientModule in the shared host, with the test doing the script's part. A
 * JSON request from the web client is held while the module starts a prompt. The test polls
 * norrorastate.aspx with the x-norrora-session header to find the prompt URI, answers it, then
 * checks how the held request ends. Also checks that the script is added only to web client pages,
 * and that NorroraAuthFinishedWaiter notices an approval written late.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Norrora.RDWeb.auth.session;
using Norrora.RDWeb.Settings;
using Norrora.RDWeb.WebClient;
using Xunit;

namespace NorroraRDWeb.Tests
{
    /// <summary>WebClientModule in the host example, with the test doing norrora.js's part.</summary>
    [Collection("host")]
    public class WebClientTests
    {
        private readonly HostExample host;

        public WebClientTests(HostExample host)
        {
            this.host = host;
        }

        public static Dictionary<string, string> Session(string id) => new Dictionary<string, string> { ["x-norrora-session"] = id };

        /// <summary>The web client's JSON sign-in request, held by the module.</summary>
        public static Task<HttpResponseMessage> signIn(HostExample host, Browser browser, string session)
        {
            // JSON Accept plus a web-client Referer are what RequestComesFromRDWebClient needs.
            // The task is returned unawaited so the test can answer the prompt while the request
            // is held.
            var headers = Session(session);
            headers["Accept"] = "application/json";
            headers["Referer"] = host.Base + "/RDWeb/webclient/index.html";
            return browser.GetAsync("/RDWeb/webclient/api.aspx", headers);
        }

        public static JObject state(Browser browser, string session)
        {
            return JObject.Parse(browser.Text(browser.Get("/RDWeb/norrora/norrorastate.aspx", Session(session))));
        }

        private JObject waitForPrompt(Browser browser, string session)
        {
            // Polls up to 100 times at 200 ms, about 20 s. Status 1, which StateTests pairs with
            // InProgress, means WebUri holds the prompt.
            for (int i = 0; i < 100; i++)
            {
                var current = state(browser, session);
                if (current.Value<int>("AuthStatus") == 1)
                {
                    return current;
                }
                Thread.Sleep(200);
            }
            throw new TimeoutException("no prompt");
        }

        [Fact]
        public void WebClientPagesGetTheScript()
        {
            var browser = host.SignIn("CORP\\alice", "alice-pass");
            Assert.Contains("<head> <script src=\"/RDWeb/norrora/norrora.js\" ></script>", browser.Text(browser.Get("/RDWeb/webclient/index.html")));
            Assert.DoesNotContain("norrora.js", browser.Text(browser.Get("/RDWeb/Pages/en-US/login.aspx")));
        }

        [Fact]
        public void HeldRequestGoesOnOnceThePromptIsApproved()
        {
            var browser = host.SignIn("CORP\\alice", "alice-pass");
            var held = signIn(host, browser, "approve-1");
            string prompt = waitForPrompt(browser, "approve-1").Value<string>("WebUri");
            Assert.StartsWith(host.Base + "/norrora-service/prompt/", prompt);
            // The held request must still be pending while the prompt is unanswered.
            Assert.False(held.IsCompleted);

            string callback = browser.Choose(prompt, "ok");
            Assert.StartsWith(host.Base + "/RDWeb/norrora/callback.aspx?norroraState=ok&norroraToken=", callback);
            Assert.Equal(HttpStatusCode.OK, browser.Get(callback).StatusCode);

            var response = held.Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The backslash appears doubled because the response is JSON.
            Assert.Contains("CORP\\\\alice", browser.Text(response));
            Assert.True(browser.HasSecondFactorCookie);
            // After approval the session state reads 0, so it has been cleared.
            Assert.Equal(0, state(browser, "approve-1").Value<int>("AuthStatus"));
        }

        [Fact]
        public void DeniedPromptEndsIn403OnceTheSessionIsCleared()
        {
            var browser = host.SignIn("CORP\\alice", "alice-pass");
            var held = signIn(host, browser, "deny-1");
            string prompt = waitForPrompt(browser, "deny-1").Value<string>("WebUri");
            browser.Get(browser.Choose(prompt, "error"));
            // After denial the state stays at 1; the held request answers 403 only after
            // clearsession.aspx resets it to 0.
            Assert.Equal(1, state(browser, "deny-1").Value<int>("AuthStatus"));

            Assert.Equal(HttpStatusCode.OK, browser.Get("/RDWeb/norrora/clearsession.aspx", Session("deny-1")).StatusCode);
            Assert.Equal(0, state(browser, "deny-1").Value<int>("AuthStatus"));

            var response = held.Result;
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            Assert.Contains("Second factor not finished properly", browser.Text(response));
            Assert.False(browser.HasSecondFactorCookie);
        }

        [Fact]
        public void WaiterKeepsASessionApprovedDuringTheLastInterval()
        {
            var settings = new StaticNorroraSettingsProvider(TestEnvironment.Settings(Directory.CreateDirectory(Path.Combine(TestEnvironment.RegistryPath, "waiter")).FullName));
            var session = AuthSession.getById("late", new FakeContext(), settings);
            session.storeData(new NorroraAuthSessionData("https://prompt", AuthStatus.InProgress));
            // Approval is written 100 ms into a 500 ms wait. The test passes only if wait returns
            // without throwing, so a status that changes between checks must still be seen.
            var approval = Task.Run(() =>
            {
                Thread.Sleep(100);
                session.storeData(new NorroraAuthSessionData("https://prompt", AuthStatus.Authenticated));
            });
            new NorroraAuthFinishedWaiter(500, 200).wait(session);
            approval.Wait();
        }
    }
}
