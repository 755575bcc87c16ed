/*
 * Runs the hub integration against a separate HubService process, which the tests in the
 * HubService collection share. HubServiceProcess finds the solution root and builds the service if
 * its DLL is missing. It then picks a free loopback port, starts the process, waits for a line
 * containing "listening" and stores the port through RpcSettings so the connectors find it.
 * PartHubTests drives the module commands and the static HubIntegration adapters, and it polls
 * with WaitFor because sign-in and change events arrive on other threads. Tests that start their
 * own process restore the shared port afterwards, since RpcSettings holds a single port.
 * PartHubConverterTests checks enum and option mappings without any service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Implementation;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Model.Mappers;
using Belrinor.Hub.ClientEnvironment.Common;
using CalsaVel.Vegas;
using CalsaVel.Vegas.SolreLio;
using CalsaVel.Vegas.SolreLio.Option;
using CalsaVel.Vegas.SolreLio.Implementation;
using Grpc.Core;
using Xunit;
using Conv = CalsaVel.Vegas.SolreLio.Implementation.Enum.Converter;
using SE = CalsaVel.Vegas.SolreLio.Enum;
using BM = Belrinor.Hub.ClientEnvironment.BaseConnector.Model;

namespace Tests
{
    /// <summary>The hub service stand-in (stubs/HubService) on a free loopback port; its port is stored through RpcSettings.</summary>
    public sealed class HubServiceProcess : IDisposable
    {
        /// <summary>
        /// Handle of the started service; Dispose kills it.
        /// </summary>
        readonly Process _process;
        public int Port { get; }
        /// <summary>
        /// A new folder under the temp path for each instance, so separately started processes
        /// never share data; it is passed as --data and deleted on Dispose.
        /// </summary>
        public string DataFolder { get; } = Path.Combine(Path.GetTempPath(), "hubtest-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The cache folder the service is expected to report; K3 compares the setting against it.
        /// </summary>
        public string CacheFolder => Path.Combine(DataFolder, "WebViewCache");

        public HubServiceProcess() : this(new string[0]) { }

        /// <summary>
        /// Extra options are appended to the command line as given, for example --no-cache-folder.
        /// </summary>
        internal HubServiceProcess(params string[] options)
        {
            // Walks up from the test binary folder until it reaches the directory holding
            // CalsaVelExtensions.sln, so the stubs folder can be located from there.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "CalsaVelExtensions.sln"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            string dll = Path.Combine(root, "stubs", "HubService", "bin", "HubService.dll");
            // The service is built only when its DLL is absent; later runs reuse the existing
            // build.
            if (!File.Exists(dll)) Run("build \"" + Path.Combine(root, "stubs", "HubService", "HubService.csproj") + "\"");
            // Binding to port 0 makes the OS pick a free loopback port, which is read and released
            // at once so the service can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port {Port} --data \"{DataFolder}\" {string.Join(" ", options)}")
            { UseShellExecute = false, RedirectStandardOutput = true });
            // Startup is confirmed by the first stdout line; a null result means the output ended
            // before anything was printed.
            var started = _process.StandardOutput.ReadLineAsync();
            // Waits up to 60000 ms, which leaves room for a first-run build or a slow start.
            if (!started.Wait(60000) || started.Result == null || !started.Result.Contains("listening")) throw new InvalidOperationException("hub service did not start");
            // The port is published only after the service has reported that it is listening.
            RpcSettings.SetWebRpcPort(Port);
        }

        static void Run(string args) { using (var p = Process.Start(new ProcessStartInfo("dotnet", args) { UseShellExecute = false })) p.WaitForExit(); }

        /// <summary>Asks the stand-in to push a capture-finished event with the message.</summary>
        public void PushCaptureFinished(string json)
        {
            // The same port serves this plain HTTP endpoint and the RPC connectors.
            using (var web = new WebClient()) web.UploadString($"http://127.0.0.1:{Port}/standin/capture-finished", json);
        }

        public void Dispose()
        {
            // Resets the static HubIntegration adapters that InitModule fills, so none of them
            // outlives this process.
            HubIntegration.Authentication = null; HubIntegration.Container = null; HubIntegration.Settings = null; HubIntegration.BaseEvents = null;
            HubIntegration.CaptureConnector = null; HubIntegration.ServicesConnector = null; HubIntegration.PreviewInfoConnector = null;
            RpcSettings.DeleteWebRpcPort();
            // Kill throws InvalidOperationException when the process has already exited, and that
            // case is ignored; a data folder that cannot be removed is also left behind silently.
            try { _process.Kill(); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
            try { Directory.Delete(DataFolder, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Tests in this collection share one HubServiceProcess, created before the first test and
    /// disposed after the last one, and xUnit runs them one at a time.
    /// </summary>
    [CollectionDefinition("HubService")]
    public class HubServiceCollection : ICollectionFixture<HubServiceProcess> { }

    /// <summary>K2–K5, K7: the hub module and connectors against the hub service stand-in.</summary>
    [Collection("HubService")]
    public class PartHubTests
    {
        readonly HubServiceProcess _hub;
        /// <summary>
        /// Publishes the shared port again for each test, because tests that start their own
        /// process overwrite it.
        /// </summary>
        public PartHubTests(HubServiceProcess hub) { _hub = hub; RpcSettings.SetWebRpcPort(hub.Port); }

        /// <summary>
        /// Creates a host, initialises ModuleCommandHandler against it and returns its commands
        /// keyed by name; a duplicate command name would make ToDictionary throw.
        /// </summary>
        static (Vegas vegas, Dictionary<string, CustomCommand> commands) InitModule()
        {
            var vegas = new Vegas();
            var module = new ModuleCommandHandler();
            module.InitializeModule(vegas);
            return (vegas, module.GetCustomCommands().Cast<CustomCommand>().ToDictionary(c => c.Name));
        }

        /// <summary>
        /// Polls up to 100 times at 50 ms, about five seconds, then checks the condition once more,
        /// so a condition that turns true during the last sleep still counts.
        /// </summary>
        static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
            return condition();
        }

        [Fact]
        public void K2_LoginIsLoggedInLogoutCommands()
        {
            // The service is signed out first, so the first IsLoggedIn command must leave the host
            // flag false.
            var server = new BaseAuthenticationConnector(null);
            server.Logout().Wait();
            var (vegas, commands) = InitModule();

            // The module also follows the sign-in events on its own thread, so the flag is awaited.
            commands["VEGASHubIsLoggedIn"].Invoke();
            Assert.True(WaitFor(() => !vegas.VEGASHubIsLoggedIn()));
            commands["VEGASHubLogin"].Invoke();
            Assert.True(WaitFor(() => vegas.VEGASHubIsLoggedIn()));
            // The login command signs in on the service itself, as this separate connector sees
            // it.
            Assert.True(server.LoggedIn().Result);
            commands["VEGASHubIsLoggedIn"].Invoke();
            Assert.True(WaitFor(() => vegas.VEGASHubIsLoggedIn()));
            commands["VEGASHubLogout"].Invoke();
            Assert.True(WaitFor(() => !vegas.VEGASHubIsLoggedIn()));
            Assert.False(server.LoggedIn().Result);
            // After logout the token is an empty string.
            Assert.Equal("", server.GetToken().Result.Token);
        }

        [Fact]
        public void K3_RunningHostFollowsSignInAndSignOutByAnotherClient()
        {
            var (vegas, _) = InitModule();
            // A second connector acts as another client; only the service links its sign-in to the
            // host.
            var other = new BaseAuthenticationConnector(null);
            other.Logout().Wait();

            // Sign in again until the host's event stream, opened in the background, has seen it.
            for (int i = 0; i < 20 && !vegas.VEGASHubIsLoggedIn(); i++)
            {
                // Login is repeated because a sign-in sent before the host's stream is open is not
                // seen; there are up to 20 attempts, each waiting 10 × 50 ms.
                other.Login().Wait();
                for (int j = 0; j < 10 && !vegas.VEGASHubIsLoggedIn(); j++) Thread.Sleep(50);
            }
            Assert.True(vegas.VEGASHubIsLoggedIn());
            other.Logout().Wait();
            Assert.True(WaitFor(() => !vegas.VEGASHubIsLoggedIn()));
        }

        [Fact]
        public void K3_InitializeModuleFillsHubIntegrationWithWorkingAdapters()
        {
            // InitModule fills the HubIntegration statics that are read directly below.
            InitModule();

            var settings = HubIntegration.Settings.GetHubSettingsAsync().Result;
            Assert.Equal(_hub.CacheFolder, settings.GetConfigurationValue("WebViewConfiguration", "CacheFolder"));
            Assert.True(HubIntegration.ServicesConnector.TriggerServiceExecution(SE.ServiceType.MirroringService).Result);
            // Triggering mirroring must leave a last mirroring date within the past minute.
            Assert.True(HubIntegration.ServicesConnector.GetLastMirroringDate().Result > DateTime.UtcNow.AddMinutes(-1));
            // A cycle length of 0 is refused.
            Assert.False(HubIntegration.ServicesConnector.SetServiceCycleLength(SE.ServiceType.SyncService, 0).Result);
            var url = HubIntegration.Authentication.GetAutoLoginUrl(new UrlRequest { ProductId = "p", Culture = "en", Version = new CalsaVel.Vegas.SolreLio.Option.Version { Major = "1", Minor = "0", Patch = "0" } }).Result;
            // The auto-login URL request comes back here with error code 401 instead of a URL.
            Assert.Equal(401, url.ErrorCode);
        }

        [Fact]
        public void K3_HubLoginStateReadsTheSignInThroughHubIntegration()
        {
            var (vegas, commands) = InitModule();
            vegas.SetPreference(TPreferenceBOOLType.PREF_bUseBelrinorIntegrationSDK, true);
            // The product id set here reappears in the URL checked below.
            vegas.SetPreference(TPreferenceStringType.k_Vegas13_PREF_HubProductId, "PK-1");
            Belrinor.Hub.Sdk.Common.Helpers.ConfigSettings.Instance.LocalDbFolder = Path.Combine(_hub.DataFolder, "sdk");
            // HubLoginState keeps a private static instance. It is cleared through reflection
            // before and after the test, so this test gets a fresh state and none remains for
            // later tests.
            var instance = typeof(CalsaVel.Vegas.ObroRel.HubLoginState).GetField("instance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            instance.SetValue(null, null);
            try
            {
                var obroRel = new CalsaVel.Vegas.ObroRel.VegasUtilitiesModule();
                obroRel.InitializeModule(vegas);
                obroRel.GetCustomCommands().Cast<CustomCommand>().Single(c => c.Name == "ManageHubLogin").Invoke();
                var state = CalsaVel.Vegas.ObroRel.HubLoginState.Instance;

                Assert.False(state.IsLoggedIn());
                state.LoginRequested();
                Assert.True(WaitFor(() => state.IsLoggedIn()));
                // The URL uses https on the service's loopback port and carries the product id
                // from the preference.
                Assert.StartsWith($"https://127.0.0.1:{_hub.Port}/autologin/#product=PK-1&", state.GetHubUrlString());
                state.Logout();
                // Logout is confirmed from the service side with a fresh connector.
                Assert.True(WaitFor(() => !new BaseAuthenticationConnector(null).LoggedIn().Result));
            }
            finally { instance.SetValue(null, null); }
        }

        [Fact]
        public void K4_CaptureFinishedEventAddsTheCaptureTracksToTheProject()
        {
            // Its own hub: the modules that earlier tests left running would import the same pushed event at once.
            using (var hub = new HubServiceProcess())
            {
                var (vegas, _) = InitModule();
                const string json = "[{\"captureType\":\"VideoWithAudio\",\"trackName\":\"Cam\",\"clipName\":\"c\",\"captureFilePath\":\"/tmp/hubk4cap.mp4\"}]";

                // The push is repeated while the project has no tracks, since an event pushed
                // before the module subscribes is lost; the inner wait looks for two tracks with
                // events.
                for (int i = 0; i < 20 && vegas.Project.Tracks.Count == 0; i++)
                {
                    hub.PushCaptureFinished(json);
                    for (int j = 0; j < 10 && vegas.Project.Tracks.Count(t => t.Events.Count > 0) < 2; j++) Thread.Sleep(50);
                }
                // One VideoWithAudio capture gives a video track and an audio track, both named
                // after trackName, with the video track first.
                Assert.Equal("Video Cam|Audio Cam", string.Join("|", vegas.Project.Tracks.Select(t => $"{t.MediaType} {t.Name}")));
                Assert.Equal("/tmp/hubk4cap.mp4", vegas.Project.Tracks[0].Events[0].ActiveTake.Media.FilePath);
                // Both events share one group.
                Assert.Same(vegas.Project.Tracks[0].Events[0].Group, vegas.Project.Tracks[1].Events[0].Group);
            }
            // The nested process replaced the RpcSettings port with its own, so the shared port is
            // restored.
            RpcSettings.SetWebRpcPort(_hub.Port);
        }

        [Fact]
        public void K5_ContainersCreatedListedRenamedAndDeleted()
        {
            InitModule();
            var containers = HubIntegration.Container;
            var changed = new List<Guid>();
            // Ids are collected under a lock because the event is raised on another thread.
            containers.DatabaseChangedEventInvoked += (s, e) => { lock (changed) changed.Add(e.ContainerId); };
            Thread.Sleep(300);
            var parent = containers.Create("Project", Guid.NewGuid()).Result;
            var clip = containers.Create("Clip", Guid.NewGuid(), parent.ContainerId, "/tmp/clip.mp4").Result;

            Assert.Equal(SE.Location.Local, clip.StructureLocation);
            // The .mp4 path gives the single content entry the MIME type video/mp4.
            Assert.Equal("video/mp4", clip.ContentInfo.Single().MimeType);
            Assert.Equal(new[] { clip.ContainerId }, containers.List(parent.ContainerId).Result);
            Assert.Equal("Clip 2", containers.Rename(clip.ContainerId, "Clip 2").Result.Name);
            Assert.Equal("Clip 2", containers.Get(new List<Guid> { clip.ContainerId }).Result.Single().Name);
            Assert.True(containers.Delete(clip.ContainerId, parent.ContainerId, false).Result);
            Assert.Empty(containers.List(parent.ContainerId).Result);
            // The deletion must also be reported through DatabaseChangedEventInvoked with the
            // clip's id.
            Assert.True(WaitFor(() => { lock (changed) return changed.Contains(clip.ContainerId); }));
        }

        [Fact]
        public void K5_KeywordsMetadataPreviewAndTransferEvents()
        {
            InitModule();
            var id = HubIntegration.Container.Create("Tagged", Guid.NewGuid()).Result.ContainerId;
            var keywords = new BaseKeywordsConnector();
            Assert.True(keywords.Assign(id, "beach").Result);
            // The rename applies to the assigned keyword, so the container now carries "coast".
            Assert.True(keywords.Rename("beach", "coast").Result);
            Assert.Equal(new[] { "coast" }, keywords.Get(id).Result.Select(k => k.Name));
            var metadata = new BaseMetadataConnector();
            Assert.True(metadata.Set(id, "Rating", "5").Result);
            Assert.Equal("5", metadata.Get(id, new List<string> { "Rating" }).Result.Single().Value);
            Assert.True(HubIntegration.PreviewInfoConnector.Set(id, "/tmp/thumb.png").Result);
            // The .png preview path yields image/png.
            Assert.Equal("image/png", HubIntegration.PreviewInfoConnector.Get(id).Result.MimeType);

            var finished = new List<SE.SyncDirection>();
            HubIntegration.BaseEvents.TransferFinishEventInvoked += (s, e) => { lock (finished) finished.Add(e.SyncDirection); };
            var clip = HubIntegration.Container.Create("Upload", Guid.NewGuid(), id, "/tmp/up.mp4").Result;
            // Synchronize is retried inside WaitFor until it succeeds and at least one
            // transfer-finish event has arrived.
            Assert.True(WaitFor(() => HubIntegration.Container.Synchronize(clip.ContainerId, SE.SyncDirection.Up, SE.SyncDepth.Deep).Result && finished.Count > 0));
            Assert.Equal(SE.SyncDirection.Up, finished[0]);
        }

        [Fact]
        public void K5_LoginSignalAndUrlProvider()
        {
            var auth = new BaseAuthenticationConnector(null);
            auth.Logout().Wait();
            // Signalling a successful login state through the login connector signs the user in on
            // the service, which the authentication connector then reports together with a token.
            new BaseLoginConnector(null).SignalLoginState(true, "http://127.0.0.1/done").Wait();
            Assert.True(auth.LoggedIn().Result);
            Assert.StartsWith("standin-token-", auth.GetToken().Result.Token);
            auth.Logout().Wait();

            var urls = new BaseUrlProviderConnector(null);
            var request = new Belrinor.Hub.ClientEnvironment.gRPCInterface.GetUrlRequest
            { UrlId = "help", Culture = "de-DE", ProductId = "p1", Version = new Belrinor.Hub.ClientEnvironment.gRPCInterface.Version { Major = "2", Minor = "1", Patch = "" } };
            // An empty Patch makes GetUrl throw ArgumentException. With Patch filled in, the query
            // lists product, culture and the joined version 2.1.0.
            Assert.Throws<ArgumentException>(() => urls.GetUrl(request).GetAwaiter().GetResult());
            request.Version.Patch = "0";
            Assert.Contains("/help?product=p1&culture=de-DE&version=2.1.0", urls.GetUrl(request).Result.Url);
        }

        [Fact]
        public void K7_RpcSettingsStoreAndDeleteTheWebPort()
        {
            // Any port value round-trips. After deletion GetWebRpcPort returns 0, and the shared
            // port is restored at the end.
            RpcSettings.SetWebRpcPort(4711);
            Assert.Equal(4711, RpcSettings.GetWebRpcPort());
            RpcSettings.DeleteWebRpcPort();
            Assert.Equal(0, RpcSettings.GetWebRpcPort());
            RpcSettings.SetWebRpcPort(_hub.Port);
        }

        [Fact]
        public void FailedCallIsReportedThroughTheErrorEvent()
        {
            InitModule();
            var errors = new List<Exception>();
            HubIntegration.Container.ErrorEvent += (s, e) => errors.Add(e.Exception);

            // Renaming an unknown id returns null and raises ErrorEvent with an RpcException whose
            // status is NotFound, instead of throwing.
            Assert.Null(HubIntegration.Container.Rename(Guid.NewGuid(), "x").Result);
            Assert.Equal(StatusCode.NotFound, Assert.IsType<RpcException>(errors.Single()).StatusCode);
            // a link of an unknown container is not reported as removed
            Assert.False(HubIntegration.Container.RemoveLinkFrom(Guid.NewGuid(), Guid.Empty).Result);
            // The failed RemoveLinkFrom is reported through ErrorEvent as well, which brings the
            // count to two.
            Assert.Equal(2, errors.Count);
        }

        [Fact]
        public void WithoutServiceTheModuleStartsAndStaysSignedOut()
        {
            // A free port is picked and released, so nothing listens there; the commands must
            // complete without throwing while the host stays signed out.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            RpcSettings.SetWebRpcPort(((IPEndPoint)probe.LocalEndpoint).Port);
            probe.Stop();
            var (vegas, commands) = InitModule();
            commands["VEGASHubLogin"].Invoke();
            commands["VEGASHubIsLoggedIn"].Invoke();
            Assert.False(vegas.VEGASHubIsLoggedIn());
        }

        /// <summary>On a hub of its own: the module keeps following sign-ins after the test and would sign out every later one.</summary>
        [Fact]
        public void MissingCacheFolderOnDiskSignsOut()
        {
            using (var hub = new HubServiceProcess())
            {
                // Points the cache folder at a path that does not exist before the module starts;
                // after the login command the service ends up signed out.
                Assert.True(new BaseSettingsConnector().SetConfigurationPropertyAsync("WebViewConfiguration", "CacheFolder", Path.Combine(hub.DataFolder, "gone")).Result);
                var (vegas, commands) = InitModule();
                var server = new BaseAuthenticationConnector(null);
                commands["VEGASHubLogin"].Invoke();
                Assert.True(WaitFor(() => !server.LoggedIn().Result));
                commands["VEGASHubIsLoggedIn"].Invoke();
                // a sign-in event still being handled may set the flag once more; the sign-out event clears it
                Assert.True(WaitFor(() => !vegas.VEGASHubIsLoggedIn()));
            }
            RpcSettings.SetWebRpcPort(_hub.Port);
        }

        [Fact]
        public void SettingsWithoutCacheFolderFailModuleStart()
        {
            using (var bare = new HubServiceProcess("--no-cache-folder"))
            {
                // Starting the service with --no-cache-folder makes module startup throw; the
                // shared port is restored once this process is gone.
                Assert.Throws<ArgumentNullException>(() => InitModule());
            }
            RpcSettings.SetWebRpcPort(_hub.Port);
        }
    }

    /// <summary>Rules the hub adapters rest on: enum mappings by name, option builders and mappers.</summary>
    public class PartHubConverterTests
    {
        /// <summary>
        /// For every value of the first enum, the converted value must have the same name and
        /// convert back to the original. Then both enums must have the same set of names, so an
        /// extra member in the target type also fails.
        /// </summary>
        static void RoundTrips<T018, T029>(Func<T018, T029> to, Func<T029, T018> back) where T018 : struct where T029 : struct
        {
            foreach (T018 v in System.Enum.GetValues(typeof(T018)))
            {
                Assert.Equal(v.ToString(), to(v).ToString());
                Assert.Equal(v, back(to(v)));
            }
            Assert.Equal(System.Enum.GetNames(typeof(T018)).OrderBy(n => n), System.Enum.GetNames(typeof(T029)).OrderBy(n => n));
        }

        [Fact]
        public void EnumsMapByName()
        {
            RoundTrips<SE.ContainerType, BM.ContainerType>(Conv.Convert, Conv.Convert);
            RoundTrips<SE.ContentType, BM.ContentType>(Conv.Convert, Conv.Convert);
            RoundTrips<SE.Location, BM.Location>(Conv.Convert, Conv.Convert);
            RoundTrips<SE.SortDirection, Belrinor.Hub.ClientEnvironment.BaseConnector.Options.SortDirection>(Conv.Convert, Conv.Convert);
            RoundTrips<SE.SortProperty, Belrinor.Hub.ClientEnvironment.BaseConnector.Options.SortProperty>(Conv.Convert, Conv.Convert);
            RoundTrips<SE.SyncDepth, BM.SyncDepth>(Conv.Convert, Conv.Convert);
            RoundTrips<SE.SyncDirection, BM.SyncDirection>(Conv.Convert, Conv.Convert);
            RoundTrips<SE.SyncState, BM.SyncState>(Conv.Convert, Conv.Convert);
            // ServiceType and the gRPC SyncState are checked in one direction only.
            foreach (SE.ServiceType v in System.Enum.GetValues(typeof(SE.ServiceType)))
                Assert.Equal(v.ToString(), Conv.Convert(v).ToString());
            foreach (Belrinor.Hub.ClientEnvironment.gRPCInterface.SyncState v in System.Enum.GetValues(typeof(Belrinor.Hub.ClientEnvironment.gRPCInterface.SyncState)))
                Assert.Equal(v.ToString(), gRPCModelMapper.MapSyncState(v).ToString());
        }

        [Fact]
        public void OptionsBuildAndMapToTheListRequest()
        {
            // A null Filtering converts to null.
            Assert.Null(CalsaVel.Vegas.SolreLio.Implementation.Option.Converter.Convert((Filtering)null));
            var filtering = CalsaVel.Vegas.SolreLio.Implementation.Option.Converter.Convert(new Filtering
            { MinFileSize = 5, SyncStates = new[] { SE.SyncState.OnlineNewer }, ContainerTypes = new[] { SE.ContainerType.FileContent }, Names = new[] { "a" } });
            var filter = FilterOptionsMapper.Map(filtering);
            // Only the minimum size that was set is flagged; an unset list such as MimeTypes maps
            // to an empty one.
            Assert.True(filter.HasMinFileSize);
            Assert.False(filter.HasMaxFileSize);
            Assert.Equal(Belrinor.Hub.ClientEnvironment.gRPCInterface.SyncState.OnlineNewer, filter.SyncStates.Single());
            Assert.Equal(Belrinor.Hub.ClientEnvironment.gRPCInterface.ContainerType.FileContent, filter.ContainerTypes.Single());
            Assert.Empty(filter.MimeTypes);

            // A default Paging maps to page 1 with page size int.MaxValue, so everything comes
            // back on one page.
            var paging = PagingOptionsMapper.Map(CalsaVel.Vegas.SolreLio.Implementation.Option.Converter.Convert(new Paging()));
            Assert.Equal(1, paging.PageNumber);
            Assert.Equal(int.MaxValue, paging.PageSize);
            var sorting = SortingOptionsMapper.Map(CalsaVel.Vegas.SolreLio.Implementation.Option.Converter.Convert(new Sorting { SortBy = SE.SortProperty.ModificationDate, SortDirection = SE.SortDirection.Descending }));
            Assert.Equal(Belrinor.Hub.ClientEnvironment.gRPCInterface.SortProperty.ModificationDate, sorting.SortBy);
            Assert.Equal(Belrinor.Hub.ClientEnvironment.gRPCInterface.SortDirection.Descending, sorting.SortDirection);
        }
    }
}
