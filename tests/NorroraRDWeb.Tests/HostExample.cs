/*
 * Starts the host example script with bash, on free ports and with its own run folder, and waits
 * for its ready line. Tests can then sign in with a Browser, read the host and service logs, wait
 * for the service to show a prompt, and swap the service process for one the test controls.
 * Browser keeps cookies between calls and never follows redirects, so each hop of a login or a
 * second factor is seen and asserted separately. Dispose stops any replacement service and sends
 * TERM to the script.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace NorroraRDWeb.Tests
{
    /// <summary>The host example (stubs/RDWeb/start.sh) as the README starts it, on ports of its own.</summary>
    public class HostExample : IDisposable
    {
        public const string Token = "host-token";
        public const string Secret = "host-secret";
        public readonly int Port = TestEnvironment.FreePort();
        public readonly int ServicePort = TestEnvironment.FreePort();
        public readonly string RunDir = Path.Combine(TestEnvironment.RegistryPath, "host-" + Guid.NewGuid().ToString("N"));
        public string Base => "https://127.0.0.1:" + Port;
        public string Log => File.ReadAllText(Path.Combine(RunDir, "logs", "norrora.log"));
        /// <summary>
        /// Once ReplaceService has run, this is the replacement's stdout rather than the script's
        /// service.log file.
        /// </summary>
        public string ServiceLog => replacement?.Output ?? File.ReadAllText(Path.Combine(RunDir, "logs", "service.log"));

        /// <summary>Waits for the service to log the prompt of a new transaction for this user.</summary>
        public string NextPrompt(string user, string logBefore)
        {
            // 150 tries 200 ms apart give about 30 s before the TimeoutException.
            for (int i = 0; i < 150; i++)
            {
                string log = ServiceLog;
                var match = Regex.Match(log.Length >= logBefore.Length && log.StartsWith(logBefore) ? log.Substring(logBefore.Length) : log, "Prompt for " + Regex.Escape(user) + ": (\\S+)");
                if (match.Success)
                {
                    return match.Groups[1].Value;
                }
                System.Threading.Thread.Sleep(200);
            }
            throw new TimeoutException("no prompt for " + user);
        }
        private readonly Process script;
        private ServiceProcess replacement;

        public HostExample() : this(null) { }

        protected HostExample(Dictionary<string, string> settings)
        {
            // Repository root, five levels up from the test binaries' folder.
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
            var start = new ProcessStartInfo("bash", Path.Combine(root, "stubs/RDWeb/start.sh")) { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["RDWEB_SKIP_BUILD"] = "1";
            start.EnvironmentVariables["RDWEB_PORT"] = Port.ToString();
            start.EnvironmentVariables["NORRORA_SERVICE_PORT"] = ServicePort.ToString();
            start.EnvironmentVariables["RDWEB_FASTCGI_PORT"] = TestEnvironment.FreePort().ToString();
            start.EnvironmentVariables["RDWEB_RUN_DIR"] = RunDir;
            start.EnvironmentVariables["NORRORA_SYSTEM_TOKEN"] = Token;
            start.EnvironmentVariables["NORRORA_SECRET_KEY"] = Secret;
            // Applied after the defaults, so a subclass can override any of them as well as add
            // new settings.
            foreach (var setting in settings ?? new Dictionary<string, string>())
            {
                start.EnvironmentVariables[setting.Key] = setting.Value;
            }
            script = Process.Start(start);
            string line;
            // Reads until the script prints its ready line. If the output ends first, line is null
            // and the assertion below fails the fixture.
            while ((line = script.StandardOutput.ReadLine()) != null && !line.StartsWith("RD Web Access stand-in"))
            {
            }
            Assert.NotNull(line);
        }

        /// <summary>Runs the 2FA service stand-in with these credentials instead, or none with null.</summary>
        public void ReplaceService(string token, string secret)
        {
            var pidFile = Path.Combine(RunDir, "service.pid");
            if (File.Exists(pidFile))
            {
                // Kills the service the script started and removes its pid file before a new
                // service binds ServicePort. The half-second pause gives the old process time to
                // let the port go.
                Process.GetProcessById(int.Parse(File.ReadAllText(pidFile).Trim())).Kill();
                File.Delete(pidFile);
                System.Threading.Thread.Sleep(500);
            }
            replacement?.Dispose();
            // The replacement listens on the same ServicePort the host was configured with, so the
            // host reaches it unchanged. A null token leaves no service running at all.
            replacement = token == null ? null : new ServiceProcess(token, secret, ServicePort, "-u", Base + "/norrora-service", "-b", "'CORP\\carol'");
        }

        public void RestoreService()
        {
            // Restores by starting a replacement with the original credentials, not the script's
            // own service, so ServiceLog keeps reading the replacement's output from then on.
            ReplaceService(Token, Secret);
        }

        public Browser SignIn(string user, string password)
        {
            var browser = new Browser(this);
            var response = browser.Post("/RDWeb/Pages/en-US/login.aspx?ReturnUrl=%2fRDWeb%2fPages%2fen-US%2fDefault.aspx", new Dictionary<string, string> { ["DomainUserName"] = user, ["UserPass"] = password });
            // A successful login answers 302 Found, and the browser keeps its cookies for later
            // calls.
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            return browser;
        }

        public void Dispose()
        {
            replacement?.Dispose();
            // TERM is sent through the kill command, and the script then gets up to 20 s to exit.
            using (var kill = Process.Start("kill", "-TERM " + script.Id))
            {
                kill.WaitForExit();
            }
            script.WaitForExit(20000);
        }
    }

    /// <summary>A browser-like client: a cookie jar and no automatic redirects.</summary>
    public class Browser
    {
        private readonly HostExample host;
        public readonly CookieContainer Cookies = new CookieContainer();
        private readonly HttpClient client;

        public Browser(HostExample host)
        {
            this.host = host;
            // Accepts any server certificate, stores cookies in Cookies and waits up to three
            // minutes for a response.
            client = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = false, ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) => true }) { Timeout = TimeSpan.FromMinutes(3) };
        }

        /// <summary>
        /// Any URL beginning with http, https included, is used as it is; anything else is taken as
        /// a path on the host.
        /// </summary>
        private Uri absolute(string url) => new Uri(url.StartsWith("http") ? url : host.Base + url);

        public HttpResponseMessage Get(string url, Dictionary<string, string> headers = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, absolute(url));
            foreach (var header in headers ?? new Dictionary<string, string>())
            {
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            // Blocks on the result, so a held request ties up the caller; tests run it on a task
            // when they must answer a prompt in the meantime.
            return client.SendAsync(request).Result;
        }

        public Task<HttpResponseMessage> GetAsync(string url, Dictionary<string, string> headers)
        {
            return Task.Run(() => Get(url, headers));
        }

        public HttpResponseMessage Post(string url, Dictionary<string, string> form)
        {
            return client.PostAsync(absolute(url), new FormUrlEncodedContent(form)).Result;
        }

        public string Text(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

        public string Location(HttpResponseMessage response) => response.Headers.Location?.ToString();

        /// <summary>Approve ("ok"), Deny ("error") or Cancel on the prompt; returns where the service sends the browser.</summary>
        public string Choose(string promptUrl, string choice)
        {
            var response = Get(promptUrl + "/" + choice);
            // Redirect is 302, the same status as Found.
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            return Location(response);
        }

        /// <summary>
        /// True only for a cookie named norrora at the host's base address that has not expired and
        /// has a non-empty value.
        /// </summary>
        public bool HasSecondFactorCookie => Cookies.GetCookies(new Uri(host.Base)).Cast<Cookie>().Any(cookie => cookie.Name == "norrora" && !cookie.Expired && cookie.Value != "");

        public string ErrorId(string errorPageUrl)
        {
            // A URL without errorId gives an empty string rather than throwing.
            return Regex.Match(errorPageUrl, "errorId=([0-9a-f-]+)").Groups[1].Value;
        }
    }
}
