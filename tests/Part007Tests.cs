/*
 * Tests drive BrataraAPI.ExecuteRequest and its authenticators against a local StockServer that
 * the class fixture starts once and exposes through the BRATARA_API_URL and BRATARA_AUTH_URL
 * environment variables. Each test builds a request, gets a ResponseHandler back, and Evaluate
 * subscribes to OnSuccess and OnError, then blocks until the handler finishes. FuncAuthenticator
 * lets a test produce the signature itself, and CannedRestAPI swaps the network for one fixed
 * reply. WithConfig writes the authenticator config file only for the length of one test body.
 * Signatures are checked by recomputing HMAC-SHA256 over the request path, keyed with the private
 * key followed by the expiry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using BrataraServer;
using CalsaVel.Vegas.Bratara;
using CalsaVel.Vegas.Bratara.Request;
using Xunit;

namespace Tests
{
    /// <summary>Starts the stock-media stand-in on a free loopback port and points the API and auth addresses at it.</summary>
    public sealed class BrataraServerFixture : IDisposable
    {
        /// <summary>
        /// The server is built with these keys, and the tests sign with the same pair, so a
        /// matching HMAC is accepted.
        /// </summary>
        public const string PublicKey = "test-public-key", PrivateKey = "test-private-key";
        readonly StockServer _server;

        public BrataraServerFixture()
        {
            // Binding port 0 lets the OS choose a free port. Stopping the probe releases that port
            // so StockServer can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server = new StockServer(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bratara-catalogue.json"), PublicKey, PrivateKey);
            _server.Start();
            Environment.SetEnvironmentVariable("BRATARA_API_URL", _server.BaseUrl);
            Environment.SetEnvironmentVariable("BRATARA_AUTH_URL", _server.BaseUrl);
        }

        public void Dispose()
        {
            // Clearing the variables keeps later test classes from picking up a server that is
            // about to be disposed.
            Environment.SetEnvironmentVariable("BRATARA_API_URL", null);
            Environment.SetEnvironmentVariable("BRATARA_AUTH_URL", null);
            _server.Dispose();
        }
    }

    /// <summary>K1: BrataraAPI.ExecuteRequest against the stand-in server, and the signing rules it rests on.</summary>
    public class Part007Tests : IClassFixture<BrataraServerFixture>
    {
        /// <summary>
        /// The path is relative, so the file lands in the current working directory.
        /// </summary>
        const string ConfigFile = "CalsaVel.Vegas.Bratara.AuthenticatorConfig.json";

        class FuncAuthenticator : IAuthenticator
        {
            /// <summary>
            /// The test decides what each path is signed with, including returning null for no
            /// token.
            /// </summary>
            public Func<string, Authentication> Sign;
            public Task<Authentication> RequestAuthentication(string urlPostfix) => Task.FromResult(Sign(urlPostfix));
        }

        class CannedRestAPI : IRestAPI
        {
            public RestResponse Reply;
            public int Calls;
            /// <summary>
            /// Calls counts only requests that reached the transport, so a test can tell whether
            /// ExecuteRequest stopped before sending.
            /// </summary>
            public Task<RestResponse> Request(CalsaVel.Vegas.Bratara.RestRequest request) { Calls++; return Task.FromResult(Reply); }
        }

        /// <summary>
        /// Produces lowercase hex with the dashes removed, so bytes 0xAB 0x01 become "ab01".
        /// </summary>
        static string Hmac(string key, string path)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
                return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(path))).Replace("-", "").ToLower();
        }

        /// <summary>
        /// If neither event fires, both values stay null.
        /// </summary>
        static (T ok, ErrorResponse error) Evaluate<T>(ResponseHandler<T> handler) where T : class
        {
            T ok = null;
            ErrorResponse error = null;
            handler.OnSuccess += reply => ok = reply;
            handler.OnError += reply => error = reply;
            handler.Evaluate().Wait();
            return (ok, error);
        }

        /// <summary>
        /// The finally block removes the file even when an assertion in body throws, so later tests
        /// see no config file.
        /// </summary>
        static void WithConfig(string json, Action body)
        {
            File.WriteAllText(ConfigFile, json);
            try { body(); }
            finally { File.Delete(ConfigFile); }
        }

        // --- K1 per request kind (default constructor: tokens from the auth endpoint) ---

        [Fact]
        public void K1_VideoSearchFiltersByTermsAndReleaseFlags()
        {
            // The catalogue holds a single item, 103, that matches "park" with the release flag
            // set.
            var (ok, error) = Evaluate(new BrataraAPI().ExecuteRequest(new VideoSearch { Keywords = "park", HasModelReleased = true }));

            Assert.Null(error);
            Assert.Equal(1, ok.TotalResults);
            var item = Assert.Single(ok.Results);
            Assert.Equal(103, item.ID);
            Assert.Equal("portrait", item.Orientation);
            Assert.Equal("previews/103_480p.mp4", item.PreviewUrls["_480p"]);
            // Without Extended the search omits download formats, unlike the audio search below.
            Assert.Null(item.DownloadFormats);
            Assert.NotEmpty(ok.SearchIdentifiers.SearchId);
        }

        [Fact]
        public void K1_AudioSearchByContentTypeAndCategoryWithDownloadFormats()
        {
            var (ok, _) = Evaluate(new BrataraAPI().ExecuteRequest(new AudioSearch
            {
                ContentType = AudioSearch.GetContentTypeNameFor(AudioContentType.Music),
                Categories = "ambient|animals",
                Extended = SearchExtends.DownloadFormats
            }));

            var item = Assert.Single(ok.Results);
            Assert.Equal("Calm morning", item.Title);
            Assert.Equal(72, item.BPM);
            Assert.Equal("piano", item.TopTags[0].TagName);
            Assert.Equal(1500000, item.DownloadFormats["AAC"].FileSizeBytes);
        }

        [Fact]
        public void K1_DetailsListInvalidAndMissingIds()
        {
            // 999 is well-formed but absent, so it shows up in StockIdsNotFound. -1 is rejected as
            // invalid and is reported back as the string "-1".
            var ids = new DetailsItemList { stockItemIds = new List<long> { 102, 999, -1 } };
            var (ok, _) = Evaluate(new BrataraAPI().ExecuteRequest(new VideoDetails(), ids));

            Assert.Equal(new[] { "-1" }, ok.Results.InvalidStockIds);
            Assert.Equal(new[] { 999 }, ok.Results.StockIdsNotFound);
            var item = Assert.Single(ok.Results.StockItems);
            Assert.Equal("prores", item.DownloadFormats["MOV"]["_2160p"].VideoCodec);
            Assert.True(item.IsEditorial);
        }

        [Fact]
        public void K1_DownloadGivesUrlsPerFormat()
        {
            var api = new BrataraAPI();
            var (video, _) = Evaluate(api.ExecuteRequest(new VideoDownload { ItemId = 101 }));
            var (audio, _) = Evaluate(api.ExecuteRequest(new AudioDownload { ItemId = 201 }));

            // The key order is asserted, so the reply's format order has to come through
            // unchanged.
            Assert.Equal(new[] { "_720p", "_1080p" }, video["MP4"].Keys);
            Assert.EndsWith("/videos/101/mp4/_1080p", video["MP4"]["_1080p"]);
            Assert.Equal(new[] { "WAV", "AAC" }, audio.Keys);
        }

        [Fact]
        public void K1_Categories()
        {
            var api = new BrataraAPI();
            var (video, _) = Evaluate(api.ExecuteRequest(new VideoCategories()));
            var (audio, _) = Evaluate(api.ExecuteRequest(new AudioCategories()));

            Assert.Equal(new[] { "Aerial", "Nature", "City" }, video.Select(c => c.Name));
            Assert.Equal("Sound effects", audio.Single(c => c.ID == 21).CategoryGroup);
        }

        [Fact]
        public void K1_ErrorRepliesReachOnError()
        {
            var api = new BrataraAPI();
            // 101 is a video id, so looking it up as audio gives a not-found error rather than
            // URLs.
            var (missing, notFound) = Evaluate(api.ExecuteRequest(new AudioDownload { ItemId = 101 }));
            // 500 is outside the allowed range of 1 to 250.
            var (_, badPage) = Evaluate(api.ExecuteRequest(new VideoSearch { ResultsPerPage = 500 }));

            Assert.Null(missing);
            Assert.Equal("Stock item 101 not found", notFound.Errors);
            Assert.Equal("results_per_page must be between 1 and 250", badPage.Errors);
        }

        [Fact]
        public void K1_ExpiredSignatureIsRefused()
        {
            var expired = new FuncAuthenticator
            {
                Sign = path =>
                {
                    // The expiry is five seconds in the past while the HMAC is still correct, so
                    // only the expiry can cause the refusal.
                    long expires = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 5;
                    return new Authentication { APIKEY = BrataraServerFixture.PublicKey, EXPIRES = expires, HMAC = Hmac(BrataraServerFixture.PrivateKey + expires, path) };
                }
            };
            var (ok, error) = Evaluate(new BrataraAPI(authenticator: expired).ExecuteRequest(new VideoCategories()));

            Assert.Null(ok);
            Assert.Equal("Signature expired", error.Errors);
        }

        // --- Authenticators ---

        [Fact]
        public void ConfigFileSelectsConfigAuthenticatorAndAWrongKeyIsRefused()
        {
            // Builds a config JSON with the fixture's public key and whatever private key is
            // passed in.
            string config(string key) => $"{{\"PublicKey\":\"{BrataraServerFixture.PublicKey}\",\"PrivateKey\":\"{key}\"}}";
            WithConfig(config(BrataraServerFixture.PrivateKey), () =>
                Assert.Equal(3, Evaluate(new BrataraAPI().ExecuteRequest(new VideoCategories())).ok.Count));
            WithConfig(config("wrong-key"), () =>
                Assert.Equal("Unauthorized", Evaluate(new BrataraAPI().ExecuteRequest(new VideoCategories())).error.Errors));
        }

        [Fact]
        public void ConfigAuthenticatorSigningRules()
        {
            const string path = "/api/v2/audio/stock-item/download/7";
            WithConfig("{\"PublicKey\":\"pub\",\"PrivateKey\":\"priv\"}", () =>
            {
                long before = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var auth = new ConfigAuthenticator().RequestAuthentication(path).Result;

                Assert.Equal("pub", auth.APIKEY);
                // Tokens expire 100 seconds after signing. The bounds allow for the clock moving
                // forward during the call.
                Assert.InRange(auth.EXPIRES, before + 100, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 100);
                // The key is the private key followed by the expiry digits, for example "priv" and
                // 12 give "priv12".
                Assert.Equal(Hmac("priv" + auth.EXPIRES, path), auth.HMAC);
                Assert.Equal("Vegas", auth.project_id);
                // user_id must be exactly 32 lowercase hex characters.
                Assert.Matches("^[0-9a-f]{32}$", auth.user_id);
            });
            // An unreadable config leaves empty keys.
            WithConfig("{broken", () => Assert.Equal("", new ConfigAuthenticator().RequestAuthentication(path).Result.APIKEY));
        }

        [Fact]
        public void RalraniaAuthenticatorCachesTokensPerPath()
        {
            // One instance is reused so that its per-path cache can be observed.
            var authenticator = new RalraniaAuthenticator();
            var first = authenticator.RequestAuthentication("/api/v2/videos/search").Result;

            // Asking again for the same path returns the very same object. A different path gets a
            // new token.
            Assert.Same(first, authenticator.RequestAuthentication("/api/v2/videos/search").Result);
            Assert.NotSame(first, authenticator.RequestAuthentication("/api/v2/audio/search").Result);
            Assert.Equal(Hmac(BrataraServerFixture.PrivateKey + first.EXPIRES, "/api/v2/videos/search"), first.HMAC);
        }

        // --- Query and reply handling ---

        [Fact]
        public void QueryBuilderUsesSerializeAsNamesSkipsNullsAndEscapes()
        {
            var query = new QueryBuilder()
                .Append(new Authentication { APIKEY = "k", EXPIRES = 12, HMAC = "h" })
                .Append(new VideoSearch { Keywords = "dog park&cat", HasModelReleased = false, Page = 2 });

            // Authentication fields come first, in the order they were appended. HasModelReleased
            // is written as has_talent_released, unset properties are left out, and the space and
            // ampersand are encoded as %20 and %26.
            Assert.Equal("APIKEY=k&EXPIRES=12&HMAC=h&has_talent_released=false&keywords=dog%20park%26cat&page=2", query.ToString());
        }

        [Fact]
        public void UnreadableRepliesAndMissingTokensGiveErrors()
        {
            // A 200 status with non-JSON content takes the success branch, and then
            // deserialization fails.
            var rest = new CannedRestAPI { Reply = new RestResponse { StatusCode = HttpStatusCode.OK, Content = "<html>" } };
            var signed = new FuncAuthenticator { Sign = path => new Authentication() };
            Assert.Equal("Failed to deserialize success response.", Evaluate(new BrataraAPI(rest, signed).ExecuteRequest(new VideoCategories())).error.Errors);

            // A 502 status sends the same content down the error branch instead.
            rest.Reply = new RestResponse { StatusCode = HttpStatusCode.BadGateway, Content = "<html>" };
            Assert.Equal("Failed to deserialize error response.", Evaluate(new BrataraAPI(rest, signed).ExecuteRequest(new VideoCategories())).error.Errors);

            var unsigned = new FuncAuthenticator { Sign = path => null };
            // A null token is reported as Unauthorized without sending anything, which is why
            // Calls is still 2 afterwards.
            Assert.Equal("Unauthorized", Evaluate(new BrataraAPI(rest, unsigned).ExecuteRequest(new VideoCategories())).error.Errors);
            Assert.Equal(2, rest.Calls);
        }
    }
}
