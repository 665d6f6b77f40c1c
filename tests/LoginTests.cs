using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace roustabout.oauth2.Tests
{
    // Login's Query is static and the callback port is shared, so these stay in one class, which
    // xunit runs one test at a time. They need the AuthServer that .ci/run starts and stubs/ on PATH.
    public class LoginTests
    {
        const string Server = "http://127.0.0.1:5005";
        const long CallbackPort = 5081;

        [Fact]
        public async Task LoginRedeemsTheCodeForTokens()
        {
            var tokens = await new OAuthCli("demo-client", "demo-secret", CallbackPort, Server + "/token",
                Server + "/authorize?prompt=login").Login();

            Assert.NotEmpty(tokens.Token);
            Assert.NotEmpty(tokens.Refresh);
            Assert.NotEqual(tokens.Token, tokens.Refresh);
        }

        [Fact]
        public async Task LoginWithAWrongSecretThrows()
        {
            await Assert.ThrowsAsync<HttpRequestException>(() => new OAuthCli("demo-client", "wrong-secret",
                CallbackPort, Server + "/token", Server + "/authorize").Login());
        }
    }
}
