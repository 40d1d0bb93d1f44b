// Stand-in for the promptless authenticator program (the maker's, not available here), as
// NorroraPromptlessAuthenticator calls it:
//   NorroraAuthenticator.exe -u USER [-e EMAIL] -t TOKEN -s SECRET -a API_URL [-m METHOD]... [--callbackUrl X]
//       [-f block|bypass] [-c NAME=VALUE]... [--proxyHost HOST --proxyPort PORT [--proxyUser USER]]
// The proxy password comes from NORRORA_PROXY_PASSWORD. It asks the 2FA service stand-in for a pending
// approval, prints its address and waits for the answer. Exit codes: 0 approved, 3 denied or cancelled,
// 2 bypassed user (or the service failed with -f bypass), -1 the service failed with -f block,
// 1 a bad call, -2 any other error.
using System;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json.Linq;
using Norrora.Sdk.Core.Exception;
using Norrora.Sdk.Core.Exception.APIException;

namespace NorroraAuthenticator
{
    class Program
    {
        static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            var methods = new JArray();
            var consumerParams = new JObject();
            for (int i = 0; i < args.Length; i++)
            {
                string name = args[i];
                if (i + 1 >= args.Length || Array.IndexOf(new[] { "-u", "-e", "-t", "-s", "-a", "-m", "-f", "-c", "--callbackUrl", "--proxyHost", "--proxyPort", "--proxyUser" }, name) < 0)
                {
                    Console.Error.WriteLine("unrecognised option '" + name + "'");
                    return 1;
                }
                string value = args[++i];
                if (name == "-m")
                {
                    methods.Add(value);
                }
                else if (name == "-c")
                {
                    int equals = value.IndexOf('=');
                    consumerParams[equals < 0 ? value : value.Substring(0, equals)] = equals < 0 ? "" : value.Substring(equals + 1);
                }
                else
                {
                    options[name] = value;
                }
            }
            foreach (var required in new[] { "-u", "-t", "-s", "-a" })
            {
                if (!options.ContainsKey(required))
                {
                    Console.Error.WriteLine("missing option " + required);
                    return 1;
                }
            }
            bool bypassOnFailure = options.TryGetValue("-f", out var failMode) && failMode == "bypass";
            options.TryGetValue("--proxyHost", out var proxyHost);
            options.TryGetValue("--proxyUser", out var proxyUser);
            int.TryParse(options.TryGetValue("--proxyPort", out var proxyPort) ? proxyPort : "0", out var port);

            var norrora = new Norrora.Sdk.TwoFactor.Norrora(options["-t"], options["-s"], options["-a"], proxyHost, port, proxyUser,
                Environment.GetEnvironmentVariable("NORRORA_PROXY_PASSWORD"), string.IsNullOrEmpty(proxyHost) ? 0 : 1);
            try
            {
                string transaction = norrora.call("/api/transaction/promptless", new JObject
                {
                    ["username"] = options["-u"],
                    ["userEmail"] = options.TryGetValue("-e", out var email) ? email : "",
                    ["methods"] = methods,
                    ["params"] = consumerParams
                }).Value<string>();
                Console.WriteLine("Waiting for approval: " + options["-a"].TrimEnd('/') + "/prompt/" + transaction);
                string state;
                while ((state = norrora.call("/api/transaction/status", new JObject { ["transactionId"] = transaction }).Value<string>()) == "pending")
                {
                    Thread.Sleep(1000);
                }
                Console.WriteLine("Answer: " + state);
                return state == "ok" ? 0 : 3;
            }
            catch (UserBypassedException)
            {
                return 2;
            }
            catch (NorroraException e) when (e is ConnectionException || e is InvalidCoreResponseHttpStatus)
            {
                Console.Error.WriteLine(e.Message);
                return bypassOnFailure ? 2 : -1;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                return -2;
            }
        }
    }
}
