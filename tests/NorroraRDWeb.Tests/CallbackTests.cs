using System;
using System.IO;
using System.Web;
using Norrora.RDWeb.auth.session;
using Norrora.RDWeb.MFA;
using Norrora.RDWeb.Settings;
using Norrora.Sdk.Core;
using Norrora.Sdk.TwoFactor;
using Xunit;

namespace NorroraRDWeb.Tests
{
    public class CallbackTests
    {
        [Fact]
        public void ApprovedTransactionMarksTheAuthSessionAuthenticatedAndCancelThrows()
        {
            // Sessions are kept in this folder under the test run's temporary folder, which the
            // settings pass on as SessionStorageDir.
            var dir = Directory.CreateDirectory(Path.Combine(TestEnvironment.RegistryPath, "callback")).FullName;
            var settings = new StaticNorroraSettingsProvider(TestEnvironment.Settings(dir));
            using (var service = new ServiceProcess("token", "secret"))
            {
                var norrora = new Norrora.Sdk.TwoFactor.Norrora("token", "secret", service.Url, "", 0, "", "", 0);
                var waiting = new FakeContext("CORP\\alice");
                waiting.FakeRequest.HeaderValues["x-norrora-session"] = "session-1";
                var session = AuthSession.getForRequest(waiting, settings);
                session.storeData(new NorroraAuthSessionData("prompt", AuthStatus.InProgress));

                // Each call opens a fresh transaction on the service and answers its prompt with
                // the given choice, so the cancel and ok cases use separate transactions. The
                // transaction carries session-1 as a custom entry, which is how the callback is
                // tied to the waiting session.
                Func<string, FakeContext> returnFromPrompt = choice =>
                {
                    string prompt = norrora.Auth(new AuthenticationParameters
                    {
                        Username = "CORP\\alice",
                        CallbackUrl = "https://127.0.0.1/RDWeb/norrora/callback.aspx",
                        AdditionalParams = new ParamsBuilder().withCustomEntry("x-norrora-session", "session-1").build()
                    });
                    var callback = new FakeContext();
                    callback.FakeRequest.Values.Add(HttpUtility.ParseQueryString(service.Choose(prompt, choice).Query));
                    return callback;
                };

                // Cancel runs first, so the InProgress assertion shows that a cancelled answer
                // changes nothing before any approval exists.
                Assert.Throws<RDWebCallbackCanceledException>(() => new RDWebClientCallbackHandler(norrora, returnFromPrompt("cancel"), settings).Call());
                Assert.Equal(AuthStatus.InProgress, session.getSessionData().AuthStatus);

                new RDWebClientCallbackHandler(norrora, returnFromPrompt("ok"), settings).Call();
                Assert.Equal(AuthStatus.Authenticated, session.getSessionData().AuthStatus);
            }
        }
    }
}
