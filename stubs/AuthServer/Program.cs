// Stand-in for the OAuth2 provider's authorization server, which these machines lack: it issues
// one-time codes at /authorize and redeems them for fresh random tokens at /token. The registered
// client comes from the command line (--client_id, --client_secret); bind it with --urls.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;

namespace roustabout.oauth2.AuthServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var app = WebApplication.Create(args);
            var clientId = app.Configuration["client_id"] ?? "demo-client";
            var clientSecret = app.Configuration["client_secret"] ?? "demo-secret";
            // Codes not yet redeemed, with the redirect_uri that each was issued for.
            var codes = new ConcurrentDictionary<string, string>();

            app.MapGet("/authorize", (string client_id, string redirect_uri, string response_type, string state) =>
            {
                if (client_id != clientId || response_type != "code")
                {
                    return Results.BadRequest();
                }

                var code = RandomNumberGenerator.GetHexString(32);
                codes[code] = redirect_uri;
                return Results.Redirect(QueryHelpers.AddQueryString(redirect_uri,
                    new Dictionary<string, string?> {["code"] = code, ["state"] = state}));
            });

            app.MapPost("/token", async (HttpRequest request) =>
            {
                var form = request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
                if (form["client_id"] == clientId && form["client_secret"] == clientSecret &&
                    form["grant_type"] == "authorization_code" &&
                    codes.TryRemove(form["code"].ToString(), out var redirectUri) && form["redirect_uri"] == redirectUri)
                {
                    return Results.Json(new
                    {
                        access_token = RandomNumberGenerator.GetHexString(32),
                        refresh_token = RandomNumberGenerator.GetHexString(32)
                    });
                }

                return Results.Json(new {error = "invalid_grant"}, statusCode: 400);
            });

            app.Run();
        }
    }
}
