/*
 * Runs a command-line OAuth authorization-code login, plus helpers that run shell commands and
 * capture their output. Login opens the browser at the authorization URL with a random state and
 * starts a loopback web host. It then polls the static Query until a callback with that state is
 * stored, and exchanges the static Code for tokens. Query and Code are shared static state that
 * Login reads but never sets, except that it clears Query on a mismatch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Process = System.Diagnostics.Process;

namespace roustabout.oauth2
{
    /// <summary>
    /// Holds one client's credentials and endpoints for the login flow.
    /// </summary>
    public class OAuthCli
    {
        string appid;
        string secret;
        /// <summary>
        /// Kestrel takes this value cast to int; it also builds the redirect_uri twice, and both
        /// copies must match.
        /// </summary>
        long callbackport;
        string tokenurl;
        string authurl;
        public OAuthCli(string appid, string secret, long callbackport, string tokenurl, string authurl)
        {
            this.appid = appid;
            this.secret = secret;
            this.callbackport = callbackport;
            this.tokenurl = tokenurl;
            this.authurl = authurl;
        }

        /// <summary>
        /// Static, so it is shared by every instance; a non-null value wakes Login's wait loop.
        /// </summary>
        public static IQueryCollection Query { get; set; }
        public static string Code { get; internal set; }

        private static string NewState()
        {
            // Thirty-two random bytes become 64 uppercase hex characters: bytes 0x0A,0xFF give
            // "0A-FF", then "0AFF".
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }

            return BitConverter.ToString(bytes).Replace("-", "");
        }

        public async Task<OAuthTokens> Login()
        {
            var state = NewState();
            // The URL is joined with "&" when authurl already has a query, otherwise "?". Double
            // quotes become %22 because the whole URL is quoted for explorer. The hex state needs
            // no escaping.
            var loginUrl =
                $"{this.authurl.Replace("\"", "%22")}{(this.authurl.Contains("?") ? "&" : "?")}client_id={Uri.EscapeDataString(appid ?? "")}&redirect_uri=http://127.0.0.1:{callbackport}/callback&response_type=code&state={state}";
            // Explorer hands the URL to the default browser; Dispose frees the handle without
            // waiting.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{loginUrl}\"") {UseShellExecute = false}).Dispose();

            // The host listens only on the loopback address, so only local callbacks reach it.
            using var host = WebHost.CreateDefaultBuilder()
                .ConfigureKestrel((context, options) => { options.Listen(IPAddress.Loopback, (int) callbackport); })
                .UseStartup<OauthStartup>()
                .Build();

            await host.StartAsync();

            // Callbacks whose state does not match are dropped and the wait resumes. The loop has
            // no timeout and ends only when a matching state arrives.
            while (true)
            {
                while (Query == null)
                {
                    // Blocks the calling thread and checks every two seconds.
                    Thread.Sleep(2000);
                }

                // A callback without a state yields "", which never equals the 64-character state.
                if (string.Equals(Query["state"].ToString(), state, StringComparison.Ordinal))
                {
                    break;
                }

                Query = null;
            }

            using HttpClient client = new HttpClient();

            Dictionary<string, string> req = new Dictionary<string, string>();
            req["client_id"] = appid;
            // This must equal the redirect_uri sent in the authorization request.
            req["redirect_uri"] = $"http://127.0.0.1:{callbackport}/callback";
            req["grant_type"] = "authorization_code";
            // Code is sent as it stands; it is read only after Query's state matched.
            req["code"] = Code;
            req["client_secret"] = secret;

            using var response = await client.PostAsync(tokenurl ?? "", new FormUrlEncodedContent(req));
            // An error status, such as a rejected code or client, throws instead of returning no tokens.
            var tokenJson = await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();


            // Newtonsoft passes null for fields absent from the JSON, so a success answer without a
            // token comes back with Token and Refresh null.
            var token = JsonConvert.DeserializeAnonymousType(tokenJson, new {access_token = "", refresh_token = ""});

            // The listener stops here, or through the using above when the token exchange throws.
            await host.StopAsync();

            return new OAuthTokens() {Token = token.access_token, Refresh = token.refresh_token};
        }
    }

    public class OAuthTokens
    {
        public string Token { get; set; }
        public string Refresh { get; set; }
    }

    public class Runner
    {
        /// <summary>
        /// Runs the command through "cmd /c", collecting stdout and stderr lines in arrival order.
        /// Each line can also be echoed to the console.
        /// </summary>
        public static string RunCommand(string command, bool showconsole = true)
        {
            StringBuilder output = new StringBuilder();

            using Process p = new Process()
            {
                StartInfo =
                {
                    FileName = "cmd.exe", Arguments = "/c " + command, UseShellExecute = false,
                    RedirectStandardOutput = true, RedirectStandardError = true
                }
            };
            p.OutputDataReceived += (s, e) =>
            {
                // At end of stream e.Data is null, so echoing prints an empty line.
                if (showconsole)
                    Console.WriteLine(e.Data);
                // e.Data is null at end of stream; the handlers run on different threads, hence the lock.
                if (e.Data != null)
                    lock (output) output.AppendLine(e.Data);
            };
            p.ErrorDataReceived += (s, e) =>
            {
                if (showconsole)
                    Console.WriteLine(e.Data);
                if (e.Data != null)
                    lock (output) output.AppendLine(e.Data);
            };
            // Handlers are attached before Start, and line reading begins only after it.
            p.Start();

            p.BeginOutputReadLine();
            p.BeginErrorReadLine();

            // The parameterless WaitForExit also waits for redirected output to finish, so the
            // builder is complete when read.
            p.WaitForExit();

            return output.ToString();
        }

        /// <summary>
        /// Same as RunCommand, but the command is passed straight as powershell.exe arguments.
        /// </summary>
        public static string RunPSCommand(string command, bool showconsole = true)
        {
            StringBuilder output = new StringBuilder();

            using Process p = new Process()
            {
                StartInfo =
                {
                    FileName = "powershell.exe", Arguments = command, UseShellExecute = false, RedirectStandardOutput = true,
                    RedirectStandardError = true
                }
            };
            p.OutputDataReceived += (s, e) =>
            {
                if (showconsole)
                    Console.WriteLine(e.Data);
                if (e.Data != null)
                    lock (output) output.AppendLine(e.Data);
            };
            p.ErrorDataReceived += (s, e) =>
            {
                if (showconsole)
                    Console.WriteLine(e.Data);
                if (e.Data != null)
                    lock (output) output.AppendLine(e.Data);
            };
            p.Start();

            p.BeginOutputReadLine();
            p.BeginErrorReadLine();

            p.WaitForExit();

            return output.ToString();
        }
    }
}
