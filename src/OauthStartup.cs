using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace roustabout.oauth2
{
    public class OauthStartup
    {
        public void Configure(IApplicationBuilder app)
        {
            // Serves the redirect_uri that Login sends. Code is set before Query, as Login reads
            // Code as soon as Query is non-null.
            app.Map("/callback", callback => callback.Run(async context =>
            {
                OAuthCli.Code = context.Request.Query["code"];
                OAuthCli.Query = context.Request.Query;
                await context.Response.WriteAsync("Login complete; you can close this window.");
            }));
        }
    }
}
