/*
 * Tests the assistant pane's action handling and its hub commands. The action serializer turns the
 * page's JSON batch into typed action objects and back. The tests check each kind's type and
 * fields, a write-and-read round trip, the exceptions for kinds it does not know, and a record
 * file that gets one batch appended per prompt and is replayed in order. Other tests reach a
 * non-public track helper and the hub login state through reflection, read the pane's INI
 * settings, and run the hub module's commands against a sign-in that answers without a browser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Belrinor.Hub.Sdk.Common.Helpers;
using Belrinor.Hub.UI;
using CalsaVel.Vegas;
using CalsaVel.Vegas.Browser;
using CalsaVel.Vegas.ChatEDT;
using CalsaVel.Vegas.ObroRel;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    /// <summary>A2 (001 assistant pane): the page's action JSON mapped to the action objects the queue runs.</summary>
    public class Part001Tests
    {
        /// <summary>
        /// Shared with the record and replay tests below. The kinds come in mixed spellings: camel
        /// case, Pascal case and the number 2, which is expected to read as Title. The clip carries
        /// both a preview and a high-resolution address, which the download stack uses later.
        /// </summary>
        internal const string Batch = @"{
  ""Placement"": ""relativeToCursor"",
  ""Actions"": [
    { ""ActionType"": ""createProject"", ""Title"": ""Trip"", ""Resolution"": { ""Width"": 1280, ""Height"": 720 },
      ""Framerate"": 25.0, ""Interlacing"": ""upperFieldFirst"", ""AudioFormat"": { ""SampleRate"": 48000, ""BitDepth"": 24, ""Channels"": 2 } },
    { ""ActionType"": ""ImportClip"", ""ClipName"": ""Beach"", ""Id"": ""6f1c2d3e-0000-4000-8000-000000000001"", ""Type"": ""stockVideo"",
      ""ContentId"": ""c-17"", ""StartPosition"": 1500, ""ClipDuration"": 4000, ""ProposedDuration"": 3000,
      ""FilePath"": ""http://127.0.0.1/hires.mp4"", ""PreviewFilePath"": ""http://127.0.0.1/preview.mp4"", ""Keywords"": [ ""sea"", ""sand"" ] },
    { ""ActionType"": 2, ""TitleText"": ""Hello"", ""StartPosition"": 0, ""Duration"": 2000 },
    { ""ActionType"": ""addToProjectMedia"", ""FilePath"": ""/tmp/music.wav"" }
  ]
}";

        [Fact]
        public void A2_PageBatchMapsToItsActions()
        {
            ExportModel model = ActionSerializer.DeserializeExportModel(Batch);

            Assert.Equal(Placement.RelativeToCursor, model.Placement);
            Assert.Equal(new[] { typeof(CreateProjectAction), typeof(ImportClipAction), typeof(TitleAction), typeof(AddToProjectMediaAction) },
                model.Actions.Select(a => a.GetType()).ToArray());
            Assert.Equal(new[] { ActionType.CreateProject, ActionType.ImportClip, ActionType.Title, ActionType.AddToProjectMedia },
                model.Actions.Select(a => a.ActionType).ToArray());

            var project = (CreateProjectAction)model.Actions[0];
            // The JSON's 25.0 is expected as the decimal 25, and "upperFieldFirst" as the enum
            // member in its own case.
            Assert.Equal(("Trip", 1280, 720, 25m, Interlacing.UpperFieldFirst, 48000, 24, 2),
                (project.Title, project.Resolution.Width, project.Resolution.Height, project.Framerate, project.Interlacing,
                 project.AudioFormat.SampleRate, project.AudioFormat.BitDepth, project.AudioFormat.Channels));

            var clip = (ImportClipAction)model.Actions[1];
            Assert.Equal(new Guid("6f1c2d3e-0000-4000-8000-000000000001"), clip.Id);
            Assert.Equal(ClipType.StockVideo, clip.Type);
            Assert.Equal((1500, 4000, 3000, "c-17"), (clip.StartPosition, clip.ClipDuration, clip.ProposedDuration, clip.ContentId));
            Assert.Equal(new[] { "sea", "sand" }, clip.Keywords);
            // Reading leaves the download list unset; BuildDownloadFiles fills it later, as the
            // replay test shows.
            Assert.Null(clip.DownloadFiles);

            var title = (TitleAction)model.Actions[2];
            Assert.Equal(("Hello", 0, 2000), (title.TitleText, title.StartPosition, title.Duration));
            Assert.Equal("/tmp/music.wav", ((AddToProjectMediaAction)model.Actions[3]).FilePath);
        }

        /// <summary>Record files are written through the converter (null members left out) and read back as the same actions.</summary>
        [Fact]
        public void A2_RecordedBatchReadsBackAsTheSameActions()
        {
            ExportModel model = ActionSerializer.DeserializeExportModel(Batch);
            // The batch sets no thumbnail path, so the key's absence from the written text shows
            // that null members are dropped.
            string recorded = ActionSerializer.SerializeExportModel(model);

            Assert.DoesNotContain("ThumbnailFilePath", recorded);
            ExportModel replayed = ActionSerializer.DeserializeExportModel(recorded);
            Assert.Equal(model.Actions.Select(a => a.GetType()), replayed.Actions.Select(a => a.GetType()));
            // Actions are compared by their default Json.NET text, so any field that differs after
            // the round trip fails the test.
            Assert.Equal(JsonConvert.SerializeObject(model.Actions), JsonConvert.SerializeObject(replayed.Actions));
        }

        /// <summary>A name the enum lacks, a number past it, and an entry without the exact-case "ActionType" key are all refused.</summary>
        [Theory]
        [InlineData(@"{ ""ActionType"": ""Transcode"" }", typeof(JsonSerializationException))]
        [InlineData(@"{ ""ActionType"": 9 }", typeof(InvalidOperationException))]
        [InlineData(@"{ ""actionType"": ""Title"" }", typeof(NullReferenceException))]
        public void A2_UnknownActionKindIsRefused(string action, Type error)
        {
            // Each case wraps one action in a minimal model. The expected exception type differs
            // per case, so a change in how the serializer meets any one of them shows up here even
            // if it still throws.
            string json = @"{ ""Placement"": ""absolute"", ""Actions"": [ " + action + " ] }";
            Assert.IsType(error, Record.Exception(() => ActionSerializer.DeserializeExportModel(json)));
        }

        /// <summary>The record-cursor and set-cursor kinds are read as their own actions.</summary>
        [Fact]
        public void A2_CursorActionsAreRead()
        {
            // The set-cursor entry carries its position under the lower-case key "cursorPosition",
            // which the action's field of the same name receives.
            ExportModel model = ActionSerializer.DeserializeExportModel(@"{ ""Placement"": ""absolute"", ""Actions"": [
                { ""ActionType"": ""RecordTimelineCursorPosition"" }, { ""ActionType"": ""SetTimelineCursorPosition"", ""cursorPosition"": 5 } ] }");

            Assert.IsType<RecordTimelineCursorPosition>(model.Actions[0]);
            Assert.Equal(5, Assert.IsType<SetTimelineCursorPosition>(model.Actions[1]).cursorPosition);
        }

        /// <summary>The queue's actions put titles on the pane's own track: after a track is inserted above it, the track is
        /// found again, not made a second time.</summary>
        [Fact]
        public void A2_TrackOfAKindIsFoundAgainAfterATrackIsInsertedAboveIt()
        {
            var vegas = new Vegas();
            // VegasUtils is looked up by name in the serializer's assembly and built with the host
            // and a logger. Its lookup method is then invoked twice on the same project.
            Type utilsType = typeof(ActionSerializer).Assembly.GetType("CalsaVel.Vegas.ChatEDT.VegasUtils");
            object utils = Activator.CreateInstance(utilsType, vegas, log4net.LogManager.GetLogger(typeof(Part001Tests)));
            MethodInfo titlesTrack = utilsType.GetMethod("GetOrCreateVideoTrackOfType");
            var titles = (VideoTrack)titlesTrack.Invoke(utils, new object[] { vegas.Project, TrackType.Titles });
            // Inserting at index 0 moves the titles track to the second position, so the second
            // lookup has to find it by its kind, not by its place.
            vegas.Project.Tracks.Insert(0, new VideoTrack(0, "V1"));

            Assert.Same(titles, titlesTrack.Invoke(utils, new object[] { vegas.Project, TrackType.Titles }));
            // Two tracks, V1 and the titles track, means the second call made no new one.
            Assert.Equal(2, vegas.Project.Tracks.Count);
        }
    }

    /// <summary>A3 (001): the pane's settings from ChatEDT.ini, read through the profile reader (kernel32 on the host, its stand-in here).</summary>
    public class Part001ConfigTests
    {
        [Fact]
        public void A3_ConfigReadsChatEdtIni()
        {
            // A unique name keeps concurrent runs from sharing one file; the finally block removes
            // it.
            string ini = Path.Combine(Path.GetTempPath(), "ChatEDT-" + Guid.NewGuid().ToString("N") + ".ini");
            // The file mixes forms the reader must handle: spaces around '=', a quoted path
            // holding a space, a commented-out zoomFactor in another section, 'no' for a boolean
            // and 'True' in capitals. The INI key replayActionFilePath feeds the field
            // replayActionsFilePath.
            File.WriteAllText(ini, "[debug]\nrecordActions = true\nreplayActionFilePath=\"/tmp/replay me.json\"\n; zoomFactor=50\n" +
                "[Behavior]\nzoomFactor=125\nusePreviewInPlaceholder=no\nuseThumbnailInPlaceholder=True\n[Logging]\nlogLevel=Debug\n");
            try
            {
                var config = new Config(new IniFile(ini));
                Assert.True(config.recordActions);
                Assert.Equal("/tmp/replay me.json", config.replayActionsFilePath);
                // 125 comes from [Behavior]; the 50 on the ';' line in [debug] must not be read.
                Assert.Equal(125, config.zoomFactor);
                Assert.True(config.useThumbnailInPlaceholder);
                Assert.Equal("Debug", config.logLevel);
                // Missing or unreadable entries keep the code's defaults.
                Assert.True(config.usePreviewInPlaceholder);
                Assert.False(config.replayActions);
                Assert.Equal(@"C:\temp\chatedt.debug\chatedt.log4net", config.logFilePath);
            }
            finally { File.Delete(ini); }
        }

        /// <summary>The recorder appends one array per prompt; replay reads every prompt's actions, in order.</summary>
        [Fact]
        public void A3_TwoRecordedPromptsReplayInOrder()
        {
            string record = Path.Combine(Path.GetTempPath(), "chatedt-" + Guid.NewGuid().ToString("N") + ".json");
            var log = log4net.LogManager.GetLogger(typeof(Part001ConfigTests));
            ExportModel first = ActionSerializer.DeserializeExportModel(Part001Tests.Batch);
            ExportModel second = ActionSerializer.DeserializeExportModel(@"{ ""Placement"": ""absolute"", ""Actions"": [ { ""ActionType"": ""Title"", ""TitleText"": ""Bye"", ""StartPosition"": 500, ""Duration"": 1000 } ] }");
            try
            {
                // Each save appends one batch to the same file. The first has relative-to-cursor
                // placement and the second absolute, so the order read back is visible.
                ActionSerializer.SaveActionsToFile(record, new List<ExportModel> { first }, log);
                ActionSerializer.SaveActionsToFile(record, new List<ExportModel> { second }, log);
                var replay = new List<ExportModel>();
                // The read adds to the list it is given, one model per saved batch, in file order.
                ActionSerializer.ReadActionsFromFile(record, replay, log);
                Assert.Equal(new[] { Placement.RelativeToCursor, Placement.Absolute }, replay.Select(m => m.Placement).ToArray());
                // Actions are flattened across both models and compared by their Json.NET text, so
                // both their order and every field count.
                Assert.Equal(first.Actions.Concat(second.Actions).Select(a => JsonConvert.SerializeObject(a)), replay.SelectMany(m => m.Actions).Select(a => JsonConvert.SerializeObject(a)));
            }
            finally { File.Delete(record); }
        }

        /// <summary>DownloadFiles is not recorded: replay builds a recorded clip's download stack as the live path does.</summary>
        [Fact]
        public void A3_ReplayedImportClipGetsTheLiveDownloadStack()
        {
            string record = Path.Combine(Path.GetTempPath(), "chatedt-" + Guid.NewGuid().ToString("N") + ".json");
            var log = log4net.LogManager.GetLogger(typeof(Part001ConfigTests));
            ExportModel live = ActionSerializer.DeserializeExportModel(Part001Tests.Batch);
            try
            {
                // The record is written before the live clip builds its stack, and the replayed
                // clip starts with none. Building it with the same arguments must give the same
                // list.
                ActionSerializer.SaveActionsToFile(record, new List<ExportModel> { live }, log);
                var liveClip = (ImportClipAction)live.Actions[1];
                liveClip.BuildDownloadFiles(true, false);
                var replay = new List<ExportModel>();
                ActionSerializer.ReadActionsFromFile(record, replay, log);
                var replayedClip = replay.Single().Actions.OfType<ImportClipAction>().Single();
                Assert.Null(replayedClip.DownloadFiles);
                replayedClip.BuildDownloadFiles(true, false);
                // With these arguments the preview address comes first, tagged Preview, then the
                // high-resolution one, tagged HiRes.
                Assert.Equal(new[] { Tuple.Create("http://127.0.0.1/preview.mp4", "Preview"), Tuple.Create("http://127.0.0.1/hires.mp4", "HiRes") },
                    replayedClip.DownloadFiles.ToArray());
                Assert.Equal(liveClip.DownloadFiles.ToArray(), replayedClip.DownloadFiles.ToArray());
            }
            finally { File.Delete(record); }
        }
    }

    /// <summary>B2 (022 hub browser): the hub commands report and change the sign-in through HubLoginState and the sign-in stand-in.</summary>
    [Collection("Hub")]
    public class Part001HubCommandTests
    {
        /// <summary>A host, a fresh hub state reading it and an empty token cache; the 022 module's commands by name.</summary>
        static Dictionary<string, CustomCommand> HubCommands(Vegas vegas)
        {
            // A new folder per call gives an empty token cache, so each test starts signed out
            // whatever earlier runs left.
            ConfigSettings.Instance.LocalDbFolder = Path.Combine(Path.GetTempPath(), "hubsdk-" + Guid.NewGuid().ToString("N"));
            // Clearing the private static instance makes HubLoginState.Instance build a fresh
            // state for this host; otherwise an earlier test's sign-in would carry over.
            typeof(HubLoginState).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            var module = new BrataraHolder();
            module.InitializeModule(vegas);
            // Keyed by command name; ToDictionary throws if the module offers two commands with
            // the same name.
            return module.GetCustomCommands().Cast<CustomCommand>().ToDictionary(c => c.Name);
        }

        /// <summary>The browser comes back to the redirect address with a code: the sign-in stand-in holds a token.</summary>
        static Task<bool> SignIn() =>
            HubLoginState.Instance.GetAuthenticationProvider().Login((auth, redirect, ct) => Task.FromResult(new Uri(redirect + "?code=abc")), CancellationToken.None);

        [Fact]
        public async Task B2_HubCommandsReportAndChangeTheSignIn()
        {
            var vegas = new Vegas();
            Dictionary<string, CustomCommand> commands = HubCommands(vegas);
            int statusChanges = 0;
            // Counts the host's hub status events; the totals expected below pin how many the
            // steps raise.
            vegas.VegasHubStatusChanged += (s, e) => statusChanges++;

            // Signed out, the check must report false to the host.
            commands["VEGASHubIsLoggedIn"].Invoke();
            Assert.False(vegas.VEGASHubIsLoggedIn());

            Assert.True(await SignIn());
            commands["VEGASHubIsLoggedIn"].Invoke();
            // Only one status change is expected across the sign-in, the check and the login
            // command together.
            commands["VEGASHubLogin"].Invoke();
            Assert.True(vegas.VEGASHubIsLoggedIn());
            Assert.Equal(1, statusChanges);

            // The logout without UI must clear both the host's flag and the login state.
            commands["VEGASHubLogoutNoUI"].Invoke();
            Assert.False(vegas.VEGASHubIsLoggedIn());
            Assert.False(HubLoginState.Instance.IsLoggedIn());

            Assert.True(await SignIn());
            commands["VEGASHubIsLoggedIn"].Invoke();
            // The logout with UI is expected to leave the logout-URL preference set, unlike the
            // signed-out silent logout in the next test.
            commands["VEGASHubLogout"].Invoke();
            Assert.False(HubLoginState.Instance.IsLoggedIn());
            Assert.True(vegas.GetPreference(TPreferenceBOOLType.PREF_bUseLogoutUrlString));
            // The count goes from 1 to 4: the silent logout, the second check and the logout with
            // UI add three changes between them.
            Assert.Equal(4, statusChanges);
        }

        /// <summary>Signed out, a logout asks the hub for nothing; with the login UI disabled only the commands without UI are offered.</summary>
        [Fact]
        public void B2_LogoutNeedsASignInAndTheLoginUiCanBeDisabled()
        {
            var vegas = new Vegas();
            // Signed out, the silent logout must leave the logout-URL preference false.
            HubCommands(vegas)["VEGASHubLogoutNoUI"].Invoke();
            Assert.False(vegas.GetPreference(TPreferenceBOOLType.PREF_bUseLogoutUrlString));

            vegas.SetPreference(TPreferenceBOOLType.DisableUIForVEGASHubLogin, true);
            // HubCommands builds a fresh module, so the disabled-UI preference is in place when
            // the commands are set up; the three names are checked in this order.
            Assert.Equal(new[] { "BrataraGuiCommand", "VEGASHubLogoutNoUI", "VEGASHubCancelDownload" }, HubCommands(vegas).Keys.ToArray());
        }
    }
}
