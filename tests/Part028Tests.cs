/*
 * Tests for the online-help URL command, the hub sign-in state and the hub URL builder. HubHost
 * gives each test a host with the hub preferences set, a private local database folder and a
 * cleared HubLoginState singleton. Command fetches a named command from a freshly initialised
 * utilities module. The help test swaps the static HTTP client in HubUtilities for one bound to a
 * local server and resets it to null afterwards; the builder tests need no host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Belrinor.Hub.Sdk.Common.Helpers;
using CalsaVel.Vegas;
using CalsaVel.Vegas.ObroRel;
using UrlProvider;
using Xunit;

namespace Tests
{
    /// <summary>The hub state is one per process and reads the running host: its tests run alone.</summary>
    [CollectionDefinition("Hub", DisableParallelization = true)]
    public class HubCollection { }

    /// <summary>O1 help URL from the URL provider, O2 hub sign-in state (028 ObroRel).</summary>
    [Collection("Hub")]
    public class Part028Tests
    {
        /// <summary>A host with the hub preferences set, and a fresh hub state reading it (as on the host's first use).</summary>
        static Vegas HubHost(string urlProvider = "https://127.0.0.1/provider")
        {
            // The host started under LANG=C: the invariant culture, which the host reads as en-US.
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // The host is built while the invariant culture is current, and the URLs below expect
            // en-US from it; the caller's culture is put back right after.
            System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            var vegas = new Vegas { Version = "22.0.93" };
            System.Globalization.CultureInfo.CurrentCulture = culture;
            vegas.SetPreference(TPreferenceStringType.k_Vegas13_PREF_HubProductId, "PK-1");
            vegas.SetPreference(TPreferenceStringType.k_Vegas13_PREF_HubWebURL, "https://127.0.0.1/hub/");
            vegas.SetPreference(TPreferenceStringType.k_Vegas22_PREF_UrlProvider, urlProvider);
            // A new folder per call, named by a fresh GUID, so no hub database is shared between
            // tests or runs.
            ConfigSettings.Instance.LocalDbFolder = Path.Combine(Path.GetTempPath(), "hubsdk-" + Guid.NewGuid().ToString("N"));
            // Nulling the private static instance field makes the next HubLoginState.Instance
            // build a new state against this host.
            typeof(HubLoginState).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            return vegas;
        }

        static CustomCommand Command(Vegas vegas, string name)
        {
            var module = new VegasUtilitiesModule();
            module.InitializeModule(vegas);
            return module.GetCustomCommands().Cast<CustomCommand>().Single(c => c.Name == name);
        }

        [Fact]
        public void O1_HelpUrlComesFromTheUrlProvider()
        {
            using (var server = new UrlProviderServer(0))
            {
                server.Start();
                // The stand-in's certificate is self-signed: the test's client trusts exactly that one.
                string thumbprint = server.Certificate.Thumbprint;
                // The client accepts a server certificate only when its thumbprint equals the
                // local server's.
                var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, cert, chain, errors) => cert.Thumbprint == thumbprint };
                FieldInfo client = typeof(HubUtilities).GetField("refHttpClient", BindingFlags.NonPublic | BindingFlags.Static);
                client.SetValue(null, new HttpClient(handler));
                try
                {
                    Vegas vegas = HubHost(server.Address);
                    Command(vegas, "GetOnlineHelpURL").Invoke();
                    // The URL may be set after Invoke returns, so the test polls for up to ten
                    // seconds; on timeout the assertion below shows whatever URL is set.
                    SpinWait.SpinUntil(() => vegas.OnlineHelpURL != "", 10000);
                    // The path carries the culture and the whole version string 22.0.93, and the
                    // product key comes from the preference.
                    Assert.Equal("https://127.0.0.1/help_en/en-US/22.0.93?productkey=PK-1", vegas.OnlineHelpURL);
                }
                finally { client.SetValue(null, null); }
            }
        }

        [Fact]
        public async Task O2_HubStateFollowsTheSignIn()
        {
            Vegas vegas = HubHost();
            Command(vegas, "ManageHubLogin").Invoke();
            HubLoginState hub = HubLoginState.Instance;
            hub.SetAuthenticationProvider();

            Assert.False(hub.IsLoggedIn());
            // Signed out, the hub URL uses the logout path and splits 22.0.93 into major, minor
            // and patch.
            Assert.Equal("https://127.0.0.1/hub/logout/#productkey=PK-1&major=22&minor=0&patch=93&culture=en-US", hub.GetHubUrlString());
            Assert.Equal("https://127.0.0.1/provider/?detail=hub_tts_ui&productkey=PK-1&major=22&minor=0&patch=93&culture=en-US", hub.GetText2SpeechQueryUrlProviderString());
            hub.GetHubToken();
            // With no sign-in yet, GetHubToken leaves HubUseToken null.
            Assert.Null(hub.HubUseToken);

            // The browser comes back to the redirect address with a code: signed in.
            Assert.True(await hub.GetAuthenticationProvider().Login((auth, redirect, ct) => Task.FromResult(new Uri(redirect + "?code=abc")), CancellationToken.None));
            Assert.True(hub.IsLoggedIn());
            Assert.Equal("abc", await hub.GetLoginTokenAsync());
            // Signed in, the URL switches to the autologin path at the host root and carries the
            // code as the token.
            Assert.Equal("https://127.0.0.1/autologin/#productkey=PK-1&token=abc&major=22&minor=0&patch=93&culture=en-US", hub.GetHubUrlString());

            // The hub integration (018) is chosen by preference; it is not connected here.
            vegas.SetPreference(TPreferenceBOOLType.PREF_bUseBelrinorIntegrationSDK, true);
            // With the integration preference on, IsLoggedIn reads false even though a code is
            // held; the preference is turned off again before logout.
            Assert.False(hub.IsLoggedIn());
            vegas.SetPreference(TPreferenceBOOLType.PREF_bUseBelrinorIntegrationSDK, false);

            hub.Logout();
            Assert.False(hub.IsLoggedIn());
            Assert.False(vegas.VEGASHubIsLoggedIn());
            // Logout clears both this state and the host's sign-in, and sets the preference to use
            // the logout URL.
            Assert.True(vegas.GetPreference(TPreferenceBOOLType.PREF_bUseLogoutUrlString));
        }

        static HubUrlBuilder Builder(string baseUrl) =>
            new HubUrlBuilder().WithBaseUrl(baseUrl).WithProductKey("K").WithCulture("de-DE").WithMajor("1").WithMinor("2").WithPatch("3");

        [Fact]
        public void UrlBuilderKeepsTheBaseParametersAndMarksAppUrlsWithAFragment()
        {
            // App URLs put the parameters in the fragment: the base's a=1 stays first, and
            // productkey=old gives way to K.
            Assert.Equal("https://h/p/#a=1&productkey=K&major=1&minor=2&patch=3&culture=de-DE", Builder("https://h/p/?a=1&productkey=old").Build(HubUrlBuilder.eUrlType.App));
            // Backend URLs use a query, and parameters found in the base fragment move into it.
            Assert.Equal("https://h/p/?a=1&productkey=K&major=1&minor=2&patch=3&culture=de-DE", Builder("https://h/p#a=1").Build(HubUrlBuilder.eUrlType.Backend));
            // A host-only base gains a trailing slash before the query.
            Assert.StartsWith("https://h/?productkey=K", Builder("https://h").Build(HubUrlBuilder.eUrlType.EDIT));
            // A fragment after the query, and a bare '?'.
            Assert.Equal("https://h/p/?a=1&b=2&productkey=K&major=1&minor=2&patch=3&culture=de-DE", Builder("https://h/p/?a=1#b=2").Build(HubUrlBuilder.eUrlType.Backend));
            // A bare '?' adds no empty parameter before productkey.
            Assert.StartsWith("https://h/p/?productkey=K", Builder("https://h/p/?").Build(HubUrlBuilder.eUrlType.Backend));
        }

        [Fact]
        public void UrlBuilderRefusesIncompleteOrInvalidInput()
        {
            // A base URL alone, with no product key, culture or version, makes Build throw
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => new HubUrlBuilder().WithBaseUrl("https://h").Build(HubUrlBuilder.eUrlType.App));
            // An http base is rejected only when Build runs, while the With setters reject a bad
            // culture or version part at once.
            Assert.Throws<ArgumentException>(() => Builder("http://h").Build(HubUrlBuilder.eUrlType.App));
            Assert.Throws<ArgumentException>(() => new HubUrlBuilder().WithCulture("english"));
            Assert.Throws<ArgumentException>(() => new HubUrlBuilder().WithMajor("one"));
        }
    }
}
