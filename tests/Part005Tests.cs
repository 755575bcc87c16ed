using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Belrinor.Hub.Sdk.CognitiveServices;
using Belrinor.Hub.Sdk.Common.Exceptions;
using Belrinor.Hub.Sdk.Common.Helpers;
using Belrinor.Hub.Sdk.OpenIdConnectAuth;
using Xunit;

namespace Tests
{
    /// <summary>C1 (014): hub cognitive-service token and service list against the REST stand-in on loopback.</summary>
    [Collection("Hub")]
    public class Part014Tests
    {
        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        static CognitiveServer.CognitiveServer Server()
        {
            var server = new CognitiveServer.CognitiveServer(FreePort(), new[]
            {
                new CognitiveServer.CognitiveServer.Service { Id = "stt", Name = "Speech" },
                new CognitiveServer.CognitiveServer.Service { Id = "tts", Name = "Voice", Active = false },
            }, "sub-key");
            server.Start();
            ConfigSettings.Instance.ApiHostName = server.BaseUrl;
            ConfigSettings.Instance.OcpApimSubscriptionKey = "sub-key";
            ConfigSettings.Instance.LocalDbFolder = Path.Combine(Path.GetTempPath(), "hubsdk-" + Guid.NewGuid().ToString("N"));
            return server;
        }

        static Task SignIn() => new BelrinorHubOpenIdConnectAuthenticationProvider(new Settings
        {
            RedirectUrl = ConfigSettings.Instance.RedirectUrl, Authority = ConfigSettings.Instance.Authority, ClientId = "c", Scopes = "s",
            UserTokenCacheFilePath = Path.Combine(ConfigSettings.Instance.LocalDbFolder, "msalcache.bin3")
        }).Login((auth, redirect, ct) => Task.FromResult(new Uri(redirect + "?code=user-token")), CancellationToken.None);

        [Fact]
        public async Task C1_SignedInUserGetsServicesAndToken()
        {
            using (Server())
            {
                await SignIn();
                var services = new CognitiveServices();
                List<GetServicesResponse> list = await services.GetAvailableServices();
                Assert.Equal(new[] { "stt", "tts" }, list.ConvertAll(s => s.id));
                Assert.False(list[1].active);
                GetTokenResponse token = await services.GetToken("stt");
                Assert.False(string.IsNullOrEmpty(token.bearer));
                Assert.True(token.lifeTime > token.creationTime);
                Assert.Null(await services.GetToken("tts"));
            }
        }

        [Fact]
        public async Task C1_ErrorsBecomeApiOrConnectionExceptions()
        {
            using (Server())
            {
                var notSignedIn = await Assert.ThrowsAsync<ElriDorApiException>(() => new CognitiveServices().GetAvailableServices());
                Assert.Equal(HttpStatusCode.Unauthorized, notSignedIn.Response.StatusCode);
                await SignIn();
                var unknown = await Assert.ThrowsAsync<ElriDorApiException>(() => new CognitiveServices().GetToken("nope"));
                Assert.Equal(HttpStatusCode.NotFound, unknown.Response.StatusCode);
            }
            ConfigSettings.Instance.ApiHostName = "http://127.0.0.1:" + FreePort();
            await Assert.ThrowsAsync<ElriDorConnectionException>(() => new CognitiveServices().GetToken("stt"));
        }
    }
}
