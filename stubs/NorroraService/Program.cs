// Stand-in for the 2FA service (a sign-in service, not available here). It serves the SDK stand-in's
// API on 127.0.0.1 and a prompt page that offers Approve, Deny and Cancel.
//   mono NorroraService.exe -p PORT -t SYSTEM_TOKEN -s SECRET_KEY [-u PUBLIC_URL] [-b BYPASSED_USER]...
// PUBLIC_URL is the address the browser reaches the prompt at (default http://127.0.0.1:PORT).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Norrora.Sdk.TwoFactor;

namespace NorroraService
{
    class Program
    {
        class Transaction
        {
            public JObject Request;
            public string State = "pending";
        }

        static string systemToken, secretKey, publicUrl;
        static readonly List<string> bypassed = new List<string>();
        static readonly ConcurrentDictionary<string, Transaction> transactions = new ConcurrentDictionary<string, Transaction>();
        static readonly ConcurrentDictionary<string, Transaction> accessTokens = new ConcurrentDictionary<string, Transaction>();

        static void Main(string[] args)
        {
            int port = 0;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "-p": port = int.Parse(args[i + 1]); break;
                    case "-t": systemToken = args[i + 1]; break;
                    case "-s": secretKey = args[i + 1]; break;
                    case "-u": publicUrl = args[i + 1].TrimEnd('/'); break;
                    case "-b": bypassed.Add(args[i + 1]); break;
                }
            }
            if (port == 0 || systemToken == null || secretKey == null)
            {
                Console.Error.WriteLine("usage: NorroraService.exe -p PORT -t SYSTEM_TOKEN -s SECRET_KEY [-u PUBLIC_URL] [-b USER]...");
                Environment.Exit(1);
            }
            publicUrl = publicUrl ?? "http://127.0.0.1:" + port;
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("2FA service stand-in listening on http://127.0.0.1:" + port);
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    handle(context);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        static void handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            if (context.Request.HttpMethod == "POST" && path.StartsWith("/api/"))
            {
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                Console.WriteLine("API " + path + ": " + body);
                var request = JObject.Parse(body);
                if (request.Value<string>("systemToken") != systemToken)
                {
                    writeError(context, "APIException", "project error");
                }
                else if (context.Request.Headers[Norrora.Sdk.TwoFactor.Norrora.SignatureHeader] != Norrora.Sdk.TwoFactor.Norrora.Sign(body, secretKey))
                {
                    writeError(context, "InvalidSignatureException", "Invalid signature");
                }
                else
                {
                    api(context, path, request);
                }
                return;
            }
            var parts = path.Trim('/').Split('/');
            if (parts.Length >= 2 && parts[0] == "prompt" && transactions.TryGetValue(parts[1], out var transaction))
            {
                if (parts.Length == 2)
                {
                    writeHtml(context, promptPage(parts[1], transaction));
                    return;
                }
                if (parts.Length == 3 && (parts[2] == "ok" || parts[2] == "error" || parts[2] == "cancel") && transaction.State == "pending")
                {
                    transaction.State = parts[2];
                    Console.WriteLine("Transaction " + parts[1] + ": " + parts[2]);
                    string callbackUrl = transaction.Request.Value<string>("callbackUrl");
                    if (string.IsNullOrEmpty(callbackUrl))
                    {
                        writeHtml(context, "<p>" + parts[2] + "</p>");
                        return;
                    }
                    string accessToken = Guid.NewGuid().ToString("N");
                    accessTokens[accessToken] = transaction;
                    context.Response.Redirect(callbackUrl + (callbackUrl.Contains("?") ? "&" : "?") + "norroraState=" + parts[2] + "&norroraToken=" + accessToken);
                    return;
                }
            }
            context.Response.StatusCode = 404;
        }

        static void api(HttpListenerContext context, string path, JObject request)
        {
            switch (path)
            {
                case "/api/transaction/init":
                case "/api/transaction/promptless":
                    if (bypassed.Contains(request.Value<string>("username")))
                    {
                        writeError(context, "UserBypassedException", "User bypassed");
                        return;
                    }
                    string id = Guid.NewGuid().ToString("N");
                    string prompt = publicUrl + "/prompt/" + id;
                    transactions[id] = new Transaction { Request = request };
                    writeResult(context, path.EndsWith("init") ? prompt : id);
                    Console.WriteLine("Prompt for " + request.Value<string>("username") + ": " + prompt);
                    return;
                case "/api/transaction/status":
                    if (transactions.TryGetValue(request.Value<string>("transactionId") ?? "", out var pending))
                    {
                        writeResult(context, pending.State);
                        return;
                    }
                    break;
                case "/api/transaction/credentials":
                    // Each access token is answered once.
                    if (accessTokens.TryRemove(request.Value<string>("accessToken") ?? "", out var done) && done.State == "ok")
                    {
                        writeResult(context, new JObject
                        {
                            ["profileId"] = done.Request.Value<string>("username"),
                            ["params"] = done.Request["params"]
                        });
                        return;
                    }
                    break;
            }
            writeError(context, "APIException", "Invalid request");
        }

        static string promptPage(string id, Transaction transaction)
        {
            var request = transaction.Request;
            var html = new StringBuilder("<html><head><title>2FA prompt</title></head><body><h1>Second factor</h1>");
            html.Append("<p>User: <span id='username'>").Append(WebUtility.HtmlEncode(request.Value<string>("username"))).Append("</span></p>");
            html.Append("<p>Email: <span id='email'>").Append(WebUtility.HtmlEncode(request.Value<string>("userEmail"))).Append("</span></p>");
            html.Append("<pre id='params'>").Append(WebUtility.HtmlEncode((request["params"] ?? new JObject()).ToString())).Append("</pre>");
            html.Append("<p>State: <span id='state'>").Append(transaction.State).Append("</span></p>");
            foreach (var choice in new[] { "ok:Approve", "error:Deny", "cancel:Cancel" })
            {
                var pair = choice.Split(':');
                html.Append("<a id='").Append(pair[0]).Append("' href='").Append(publicUrl).Append("/prompt/").Append(id).Append('/').Append(pair[0]).Append("'>").Append(pair[1]).Append("</a> ");
            }
            return html.Append("</body></html>").ToString();
        }

        static void writeResult(HttpListenerContext context, JToken result)
        {
            string body = new JObject { ["status"] = "OK", ["result"] = result }.ToString(Newtonsoft.Json.Formatting.None);
            context.Response.Headers[Norrora.Sdk.TwoFactor.Norrora.SignatureHeader] = Norrora.Sdk.TwoFactor.Norrora.Sign(body, secretKey);
            write(context, "application/json", body);
        }

        static void writeError(HttpListenerContext context, string exception, string message)
        {
            write(context, "application/json", new JObject
            {
                ["status"] = "ERROR",
                ["result"] = new JObject { ["exception"] = exception, ["message"] = message }
            }.ToString(Newtonsoft.Json.Formatting.None));
        }

        static void writeHtml(HttpListenerContext context, string html)
        {
            write(context, "text/html; charset=utf-8", html);
        }

        static void write(HttpListenerContext context, string contentType, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
