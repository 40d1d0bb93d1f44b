using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Win32;
using Norrora.RDWeb.Settings;

namespace NorroraRDWeb.Tests
{
    class FakeRequest : HttpRequestBase
    {
        /// <summary>
        /// By default this is a request for the default RD Web Access page on the loopback address.
        /// Path is derived from RequestUrl, so changing the URL changes Path too.
        /// </summary>
        public Uri RequestUrl = new Uri("https://127.0.0.1/RDWeb/Pages/en-US/default.aspx");
        public string App = "/RDWeb/Pages";
        public string[] Accept = new string[0];
        public Uri Referrer;
        public NameValueCollection Values = new NameValueCollection();
        public NameValueCollection HeaderValues = new NameValueCollection();
        public HttpCookieCollection CookieValues = new HttpCookieCollection();
        public override Uri Url => RequestUrl;
        public override string Path => RequestUrl.AbsolutePath;
        public override string ApplicationPath => App;
        public override string[] AcceptTypes => Accept;
        public override Uri UrlReferrer => Referrer;
        public override NameValueCollection Params => Values;
        public override NameValueCollection Headers => HeaderValues;
        public override HttpCookieCollection Cookies => CookieValues;
    }

    class FakeResponse : HttpResponseBase
    {
        public HttpCookieCollection CookieValues = new HttpCookieCollection();
        public override HttpCookieCollection Cookies => CookieValues;
    }

    class FakeContext : HttpContextBase
    {
        public FakeRequest FakeRequest = new FakeRequest();
        public FakeResponse FakeResponse = new FakeResponse();
        public IPrincipal Principal;
        public override HttpRequestBase Request => FakeRequest;
        public override HttpResponseBase Response => FakeResponse;
        public override IPrincipal User { get => Principal; set => Principal = value; }

        public FakeContext(string user = null)
        {
            // A null user becomes an identity with an empty name, so User is not null unless a
            // test assigns null.
            Principal = new GenericPrincipal(new GenericIdentity(user ?? ""), new string[0]);
        }
    }

    static class TestEnvironment
    {
        /// <summary>Mono's registry in a folder of the test run; set before the registry is first used.</summary>
        public static readonly string RegistryPath = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "norrora-tests-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// Static field initializers run before this body, so RegistryPath already exists when the
        /// variable is set. Touching any TestEnvironment member triggers both.
        /// </summary>
        static TestEnvironment()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryPath);
        }

        public static RegistryKey MainKey(string name)
        {
            // Creates the key, or opens it if it already exists, under HKLM\SOFTWARE\NorroraTests
            // in that registry.
            return Registry.LocalMachine.CreateSubKey(@"SOFTWARE\NorroraTests\" + name);
        }

        public static NorroraApplicationSettings Settings(string dir)
        {
            return new NorroraApplicationSettings
            {
                SecretStorageKey = "storage-key",
                SessionStorageDir = dir,
                MaxWaitTimeForNorroraAuthenticationMs = 60000
            };
        }

        /// <summary>
        /// Port 0 lets the OS pick an unused loopback port. The listener is closed again so the
        /// caller can bind that port.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>The 2FA service stand-in, run as its own process.</summary>
    class ServiceProcess : IDisposable
    {
        public readonly int Port;
        public string Url => "http://127.0.0.1:" + Port;
        private readonly Process process;

        public ServiceProcess(string token, string secret, params string[] extra) : this(token, secret, TestEnvironment.FreePort(), extra)
        {
        }

        public ServiceProcess(string token, string secret, int port, params string[] extra)
        {
            Port = port;
            string exe = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NorroraService.exe");
            // Extra arguments are appended unquoted, so each one must already carry any quoting
            // the command line needs.
            process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" -p {Port} -t {token} -s {secret} " + string.Join(" ", extra))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // The constructor returns only after the service writes its first line, so callers can
            // send requests at once. That line is dropped and never appears in Output.
            process.StandardOutput.ReadLine();
            // Stdout is drained on a pool thread for the life of the process. The lock keeps
            // Output from reading the builder in the middle of an append.
            Task.Run(() =>
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    lock (output)
                    {
                        output.AppendLine(line);
                    }
                }
            });
        }

        /// <summary>
        /// Initialized before the constructor body runs, even though it is declared after the
        /// constructor.
        /// </summary>
        private readonly StringBuilder output = new StringBuilder();

        public string Output
        {
            get
            {
                lock (output)
                {
                    return output.ToString();
                }
            }
        }

        /// <summary>Chooses on the prompt page and returns where the service sends the browser.</summary>
        public Uri Choose(string promptUrl, string choice)
        {
            // Redirects are not followed, so the Location header, the service's answer for the
            // browser, can be returned. A response without Location makes new Uri throw.
            var request = (HttpWebRequest)WebRequest.Create(promptUrl + "/" + choice);
            request.AllowAutoRedirect = false;
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                return new Uri(response.Headers["Location"]);
            }
        }

        public void Dispose()
        {
            // Waiting after the kill means the process has exited before Dispose returns.
            process.Kill();
            process.WaitForExit();
        }
    }
}
