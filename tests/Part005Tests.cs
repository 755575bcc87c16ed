/*
 * Holds two test classes. The first runs the hub cognitive-services client against a loopback REST
 * server and checks the service list, the tokens, and how HTTP and connection failures surface as
 * exceptions. The second covers text-based editing: starting the speech service, recognizing a
 * sentence spoken by espeak-ng, turning recognizer words and markers into timed words, filling
 * pauses, find and replace, cutting, pasting and splitting events at transcript times, and
 * building, moving and exporting subtitles. Both classes change process-wide static state, so each
 * runs in a collection that keeps its tests from overlapping with others.
 */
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
        /// <summary>
        /// Binds port 0 so the OS picks a free port, then reads it and releases it, so the port is
        /// only known to be free at that moment. Server uses it for its listener; the connection
        /// test uses one where nothing listens.
        /// </summary>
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
            // Two services, the second inactive. The server and the client configuration share the
            // key "sub-key". Pointing ApiHostName at the server and setting a new LocalDbFolder,
            // which gives an empty token cache, makes each CognitiveServices created afterwards
            // talk to this server while signed out.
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

        /// <summary>
        /// Builds the OpenID Connect provider from the same settings singleton, with its token
        /// cache in the fresh LocalDbFolder. It signs in through a browser callback that returns
        /// the redirect address with a code at once, and the calls that follow in the test are
        /// expected to run signed in.
        /// </summary>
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
                // The list keeps the server's order and each service's active flag.
                Assert.Equal(new[] { "stt", "tts" }, list.ConvertAll(s => s.id));
                Assert.False(list[1].active);
                GetTokenResponse token = await services.GetToken("stt");
                Assert.False(string.IsNullOrEmpty(token.bearer));
                Assert.True(token.lifeTime > token.creationTime);
                // An inactive service is expected to give null, not a token and not an exception.
                Assert.Null(await services.GetToken("tts"));
            }
        }

        [Fact]
        public async Task C1_ErrorsBecomeApiOrConnectionExceptions()
        {
            using (Server())
            {
                // Before any sign-in the call must fail with the API exception carrying a 401
                // response; after sign-in an unknown service id gives 404.
                var notSignedIn = await Assert.ThrowsAsync<ElriDorApiException>(() => new CognitiveServices().GetAvailableServices());
                Assert.Equal(HttpStatusCode.Unauthorized, notSignedIn.Response.StatusCode);
                await SignIn();
                var unknown = await Assert.ThrowsAsync<ElriDorApiException>(() => new CognitiveServices().GetToken("nope"));
                Assert.Equal(HttpStatusCode.NotFound, unknown.Response.StatusCode);
            }
            // The server is disposed by this point, and a fresh free port has nothing listening,
            // so the failure must come as the connection exception rather than the API one.
            ConfigSettings.Instance.ApiHostName = "http://127.0.0.1:" + FreePort();
            await Assert.ThrowsAsync<ElriDorConnectionException>(() => new CognitiveServices().GetToken("stt"));
        }
    }
}

namespace Tests
{
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Reflection;
    using CalsaVel.Vegas;
    using CalsaVel.Vegas.Ai;
    using CalsaVel.Vegas.Ai.TextBasedEditing;
    using CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers;
    using CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers.Models;
    using CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers.Services;
    using CalsaVel.Vegas.Ai.TextBasedEditing.Core;
    using CalsaVel.Vegas.Ai.TextBasedEditing.Services;
    using CalsaVel.Vegas.ObroRel;
    using STTClient.Model;
    using TextbasedEditing.Speech;

    /// <summary>
    /// DisableParallelization keeps this collection from running alongside any other. The tests
    /// below share static state: Arrangers.vegas, the recognizer's ServicePort, FindAndReplace's
    /// found list, the tracked analytics and the scripted dialog answers.
    /// </summary>
    [CollectionDefinition("Part005", DisableParallelization = true)]
    public class Part005Collection { }

    /// <summary>T2–T7 (005 text-based editing): speech service, analysis, transcript edits, subtitles, hub access.</summary>
    [Collection("Part005")]
    public class Part005Tests
    {
        /// <summary>
        /// Converts seconds to the host's time units. For example, S(0.75) gives 7,500,000, the
        /// length T3 expects for 1.5–2.25 s; the cast drops any fraction of a unit.
        /// </summary>
        static TimeCode S(double seconds) => TimeCode.FromNanos((long)(seconds * Timecode.NanosPerSecond));

        /// <summary>
        /// WordItem takes the length before the start, so W("a", 1, 1) is a word from 1 s to 2 s.
        /// The false flag marks a spoken word rather than a pause.
        /// </summary>
        static WordItem W(string word, double start, double length) => new WordItem(word, false, S(length), S(start));

        /// <summary>A host whose project has one audio event (0–4 s) playing the media file.</summary>
        static (Vegas, AudioEvent) Host(string mediaPath = "speech.wav", double seconds = 4)
        {
            var vegas = new Vegas();
            // The arranger code reads the host from this static field, so each Host call points it
            // at the new host.
            Arrangers.vegas = vegas;
            var media = new Media(mediaPath) { Length = Timecode.FromSeconds(seconds) };
            var track = new AudioTrack(0, "A1");
            vegas.Project.Tracks.Add(track);
            // One event from 0 to the given length, whose take plays the media's first stream.
            var ev = track.AddAudioEvent(new Timecode(), Timecode.FromSeconds(seconds));
            ev.Takes.Add(new Take(media.Streams.First()));
            return (vegas, ev);
        }

        /// <summary>
        /// Spans the whole event, 0 to its length, which gives the bounds that pauses are clamped
        /// to (0 and 4 s in the pause test).
        /// </summary>
        static ScriptEventItem Analyzed(AudioEvent ev, params WordItem[] words) => new ScriptEventItem
        {
            EventID = ev.EventID, CurrentEventType = ScriptEventType.TrackEvent, Start = new TimeCode(), End = TimeCode.FromTimecode(ev.Length),
            WordList = new ObservableCollection<WordItem>(words)
        };

        [Fact]
        public void T2_HolderStartsTheSpeechService()
        {
            var (vegas, _) = Host();
            // The service folder is set to the test output directory.
            vegas.SetPreference(TPreferenceStringType.PREF_STR_AIMEDIASERVICEDIR, AppDomain.CurrentDomain.BaseDirectory);
            var holder = new TextBasedEditingHolder();
            holder.InitializeModule(vegas);
            Process service = null;
            try
            {
                // The private start-up method is invoked through reflection and must report true.
                Assert.True((bool)typeof(TextBasedEditingHolder).GetMethod("EnsureTrayAppIsRunning", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(holder, null));
                service = (Process)typeof(global::VegasUtilities.AIMediaHelper).GetField("_serviceProcess", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                int port = global::VegasUtilities.AIMediaHelper.ActivePort;
                // The helper is expected to choose a port in 5001–5100; the TCP connect then shows
                // that something is listening there.
                Assert.InRange(port, 5001, 5100);
                using (var client = new TcpClient())
                    client.Connect(IPAddress.Loopback, port);
            }
            finally
            {
                // Under Mono the service runs as "mono", so the helper's lookup by name misses it: end the one started here.
                if (service != null && !service.HasExited) { service.Kill(); service.WaitForExit(3000); }
                // Runs even when an assertion above failed.
                global::VegasUtilities.AIMediaHelper.ReleaseService(vegas);
            }
        }

        /// <summary>The sentence spoken by espeak-ng onto an audio event (0–4 s), rendered to 16 kHz mono and recognized by the speech service stand-in.</summary>
        static async Task<(Vegas, AudioEvent, ScriptEventItem, List<double>)> Transcribe(string sentence)
        {
            string wav = Path.Combine(Path.GetTempPath(), "tbe-" + Guid.NewGuid().ToString("N") + ".wav");
            // -s 140 sets espeak-ng's speaking rate and -w writes a WAV file instead of playing
            // it; WaitForExit lets the file be finished before the host reads it.
            Process.Start(new ProcessStartInfo("espeak-ng", $"-s 140 -w \"{wav}\" \"{sentence}\"") { UseShellExecute = false }).WaitForExit();
            var (vegas, ev) = Host(wav, 4);
            string rendered = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".wav");
            // Port 0 lets the gRPC server choose a port. The bound port is copied into the static
            // ServicePort before the config is built from it.
            var server = AiMediaService.SpeechService.Start(0);
            try
            {
                // The event's audio is rendered to a file, and that file, not espeak-ng's, is what
                // the recognizer receives.
                Assert.True(new AudioRenderService().RenderAudioToFile(ev.EventID, MediaSourceType.TimelineEvent, rendered));
                GrpcSpeechRecognizerConfig.ServicePort = server.Ports.First().BoundPort;
                var config = new GrpcSpeechRecognizerConfig(vegas);
                var item = Analyzed(ev);
                var progress = new List<double>();
                using (var recognizer = new GrpcSpeechRecognizer(config.ServerHost, config.ServerPort) { SelectedLanguage = "en" })
                {
                    // Each recognized result is turned into words added to the item, and each
                    // progress value passed to the callback is recorded.
                    recognizer.Recognized += result =>
                    {
                        foreach (var w in ScriptEvent.ReadRecognizedWords(result, ErrorNotificationService.Instance, (p, l) => progress.Add(p)))
                            item.WordList.Add(w);
                    };
                    Assert.Equal(ConnectionState.Connected, await recognizer.Connect(CancellationToken.None));
                    await recognizer.StartContinuousRecognitionAsync(new STTAudioConfig());
                    byte[] audio = File.ReadAllBytes(rendered);
                    // Sends the rendered file in 4096-byte chunks. For example, a 130,000-byte
                    // file goes as 31 full chunks and a last one of 3,024 bytes.
                    for (int offset = 0; offset < audio.Length; offset += 4096)
                        await recognizer.SendAudio(audio.Skip(offset).Take(4096).ToArray());
                    // Recognition is stopped and the remaining responses are awaited before the
                    // recognizer is disposed and the item returned.
                    await recognizer.StopContinuousRecognitionAsync();
                    await recognizer.WaitForResponsesAsync();
                }
                return (vegas, ev, item, progress);
            }
            finally
            {
                // The server is shut down and both WAV files removed whether or not recognition
                // succeeded.
                server.ShutdownAsync().Wait();
                File.Delete(wav);
                File.Delete(rendered);
            }
        }

        [Fact]
        public async Task T3_SpokenWavGivesTimedWordsInTheEvent()
        {
            var (_, ev, item, progress) = await Transcribe("hello world this is a test of the speech service");
            Assert.Equal(new double[] { 55, 100 }, progress);
            Assert.True(item.WordList.Count >= 3, string.Join(" ", item.WordList.Select(w => w.Word)));
            Assert.True(item.WordList.Any(w => w.Word == "test"), string.Join(" ", item.WordList.Select(w => w.Word)));
            // Start times must never go backwards from one word to the next.
            Assert.True(item.WordList.Zip(item.WordList.Skip(1), (a, b) => a.WordStartTime <= b.WordStartTime).All(x => x));
            // Every word must start before the 4 s the event lasts.
            Assert.True(item.WordList.Last().WordStartTime < S(4));

            // With pauses added and stored, the stored list must match the item word for word,
            // begin and end with a pause, and LoadCustomData must set its out flag to true.
            ScriptEvent.AddPause(item);
            ScriptEvent.ReplaceWordListAsCustomData(ev, item, "set");
            var stored = ScriptEventService.LoadCustomData(ev, out bool eventLevel);
            Assert.True(eventLevel);
            Assert.Equal(item.WordList.Select(w => w.Word), stored.Select(w => w.Word));
            Assert.True(stored.First().IsPause && stored.Last().IsPause);
        }

        [Fact]
        public void T3_ServerMarkersAreConsumedAndTimesConvert()
        {
            // Recognizer output mixing markers with one word: begin, a progress marker of 40 with
            // a label, " hello " padded with spaces and timed "1,5" to "2.25" (comma and dot
            // decimals), an error marker, a TT marker and end. Only the word may survive.
            var result = new SpeechRecognitionResult
            {
                Words = new[] { ("[_BEG_]", "0", "0"), ("[_PROGRESS|40|TRANSCRIBING_]", "0", "0"), (" hello ", "1,5", "2.25"), ("[_ERROR_]", "0", "0"), ("[_TT_10500]", "0", "0"), ("[_END_]", "0", "0") }
                    .Select(w => GrpcWordResult.FromStringTimes(w.Item1, w.Item2, w.Item3).ToWordLevelTimingResult()).ToList()
            };
            var progress = new List<(double, string)>();
            var words = ScriptEvent.ReadRecognizedWords(result, ErrorNotificationService.Instance, (p, l) => progress.Add((p, l)));
            var hello = Assert.Single(words);
            Assert.Equal("hello", hello.Word);
            Assert.Equal(15_000_000, hello.WordStartTime.Nanos);   // 1.5 s in the host's 100 ns units
            // The length is end minus start: 2.25 − 1.5 = 0.75 s, which is 7,500,000 units.
            Assert.Equal(7_500_000, hello.WordLength.Nanos);
            Assert.Equal(45, hello.WordStartTime.FrameCount);     // at 30 fps
            // The marker's 40 is expected to be reported as 70, together with its label.
            Assert.Equal(new[] { (70.0, "TRANSCRIBING") }, progress);

            // The streaming service's private ParseWordResponse is reached by reflection. An
            // instance of its parameter type is filled through dynamic and must give the same
            // times as the path above.
            MethodInfo parse = typeof(SpeechRecognitionService).GetMethod("ParseWordResponse", BindingFlags.NonPublic | BindingFlags.Instance);
            dynamic response = Activator.CreateInstance(parse.GetParameters()[0].ParameterType);
            response.Word = " hello "; response.StartTime = "1,5"; response.EndTime = "2.25";
            var streamed = (CalsaVel.Vegas.Ai.TextBasedEditing.Models.Word)parse.Invoke(new SpeechRecognitionService("localhost", 1), new object[] { response });
            Assert.Equal((15_000_000L, 7_500_000L), (streamed.StartTime.Nanos, streamed.Length.Nanos));
        }

        [Fact]
        public void T3_PausesFillTheGapsAndClampAtTheEnds()
        {
            var (_, ev) = Host();
            // a runs 1–2 s, b runs 1.5–2.5 s and overlaps it, and c runs 3–5 s, past the event's 4
            // s end.
            var item = Analyzed(ev, W("a", 1, 1), W("b", 1.5, 1), W("c", 3, 2));
            ScriptEvent.AddPause(item);
            var pauses = item.WordList.Where(w => w.IsPause).Select(w => (w.WordStartTime.Nanos, w.WordLength.Nanos)).ToList();
            // Expected pauses: 0–1 s before a; a zero-length one at 2 s, because b started before
            // a ended; 2.5–3 s between b and c; and a zero-length one at 4 s, because c runs past
            // the end.
            Assert.Equal(new[] { (0L, S(1).Nanos), (S(2).Nanos, 0L), (S(2.5).Nanos, S(0.5).Nanos), (S(4).Nanos, 0L) }, pauses);
            Assert.Equal("a b c", string.Join(" ", item.WordList.Where(w => !w.IsPause).Select(w => w.Word)));

            // A segment starting after its first word (words timed just before the take offset) gets an empty first pause.
            var late = Analyzed(ev, W("a", 1, 1));
            late.Start = S(1.5);
            ScriptEvent.AddPause(late);
            Assert.Equal((S(1.5).Nanos, 0L), (late.WordList[0].WordStartTime.Nanos, late.WordList[0].WordLength.Nanos));
        }

        [Fact]
        public void T4_ResetFindReplaceAndWordEdit()
        {
            var (_, ev) = Host();
            // The at 0.5 s, there at 1 s, the at 2 s. They are stored first so that the replace
            // can be saved back onto the event.
            var item = Analyzed(ev, W("The", 0.5, 0.3), W("there", 1, 0.4), W("the", 2, 0.2));
            ScriptEvent.ReplaceWordListAsCustomData(ev, item, "set");

            var list = new ObservableCollection<ScriptEventItem> { item };
            // FoundWordList is static, so it is reset before each search.
            FindAndReplace.ResetAllFoundWords(list);
            // Whole words ignoring case match The and the, but not there.
            FindAndReplace.FindAllWords("the", list, wholeWords: true, caseSensitive: false);
            Assert.Equal(new[] { "The", "the" }, FindAndReplace.FoundWordList.Select(w => w.Word));
            Assert.True(FindAndReplace.FoundWordList[0].ToReplace);
            FindAndReplace.ResetAllFoundWords(list);
            // Parts of words with case match there and the, but not The.
            FindAndReplace.FindAllWords("the", list, wholeWords: false, caseSensitive: true);
            Assert.Equal(new[] { "there", "the" }, FindAndReplace.FoundWordList.Select(w => w.Word));
            // An empty search term matches any word.
            Assert.True(FindAndReplace.FindFilter("", "anything", true, true));
            // ReplaceAll acts on the last search's hits, there and the; The, found only by the
            // earlier search, stays.
            FindAndReplace.ReplaceAll("a");
            FindAndReplace.SaveScriptEventItem(item);
            Assert.Equal(new[] { "The", "a", "a" }, ScriptEvent.GetCustomData(ev).Select(w => w.Word));

            // The stored word matching the item's first word becomes "A"; a word that was never
            // stored, at 9 s, gives false.
            Assert.True(ScriptEvent.UpdateStoredWord(ev, item.WordList[0], "A", "edit"));
            Assert.False(ScriptEvent.UpdateStoredWord(ev, W("gone", 9, 1), "x", "edit"));
            Assert.Equal("A", ScriptEventService.LoadCustomData(ev).First().Word);

            // After the reset the event holds no stored words.
            ScriptEvent.ResetTranscription(ev);
            Assert.Empty(ScriptEvent.GetCustomData(ev));
        }

        [Fact]
        public void T5_TranscriptEditsChangeTheTimeline()
        {
            var (vegas, ev) = Host();
            ScriptEvent.ReplaceWordListAsCustomData(ev, Analyzed(ev, W("one", 0.2, 0.5), W("two", 1, 0.5), W("three", 2, 0.5)), "set");
            var events = ev.Track.Events;

            // Cut the word "two" (1 s – 1.5 s): the rest closes up and the cut piece is kept with its media offset.
            CopyEvent cut = SpeechEventService.PerformCutOrDelete(ev, S(1), S(1.5), true, vegas, "cut");
            // The 0–4 s event loses 0.5 s: 0–1 s stays, and 1.5–4 s moves up to 1–3.5 s, a length
            // of 2.5.
            Assert.Equal(new[] { (0.0, 1.0), (1.0, 2.5) }, events.Select(e => (e.Start.ToMilliseconds() / 1000, e.Length.ToMilliseconds() / 1000)));
            // The cut piece keeps its 1 s media offset and its 0.5 s length.
            Assert.Equal(S(1).Nanos, cut.Offset.Nanos);
            Assert.Equal(S(0.5).Nanos, cut.Length.Nanos);

            // Paste it back at 2 s: the event there splits and the piece goes in between.
            SpeechEventService.PerformPaste(cut, events[1], S(2), vegas, "paste");
            // Pasting at 2 s into the 1–3.5 s event splits it at 2 s, and the 0.5 s piece sits at
            // 2–2.5 s with the rest after it. The events are sorted by start before comparing.
            Assert.Equal(new[] { 0.0, 1.0, 2.0, 2.5 }, events.OrderBy(e => e.Start.Nanos).Select(e => e.Start.ToMilliseconds() / 1000));

            // Split at 0.5 s into the first event.
            var split = SpeechEventService.SplitTrackEvent(events[0], S(0.5), vegas);
            Assert.Equal(0.5, split.SplitPart.Start.ToMilliseconds() / 1000);

            // Cutting a whole event, from its start to its end, takes it out and leaves no empty piece behind.
            var whole = events.OrderBy(e => e.Start.Nanos).Last();
            int count = events.Count;
            Assert.NotNull(SpeechEventService.PerformCutOrDelete(whole, TimeCode.FromTimecode(whole.Start), TimeCode.FromTimecode(whole.End), true, vegas, "cut"));
            // One event fewer shows that no zero-length remainder was left.
            Assert.Equal(count - 1, events.Count);
        }

        [Fact]
        public void T6_SubtitlesFromTheTranscript()
        {
            var (_, ev) = Host();
            // Hello 0.5–1 s, a pause at 1 s for 0.2 s (null word, pause flag true), there, 1.2–1.6
            // s, general 2–2.5 s, Kenobi. 2.6–3.2 s, and late 5–6 s.
            var words = new ObservableCollection<WordItem> { W("Hello", 0.5, 0.5), new WordItem(null, true, S(0.2), S(1)), W("there,", 1.2, 0.4), W("general", 2, 0.5), W("Kenobi.", 2.6, 0.6), W("late", 5, 1) };
            var subtitle = new ObservableCollection<SubtitleWordItem>();
            // Only the four spoken words inside 0–4 s are added; the pause and late, which starts
            // after 4 s, are left out.
            SubtitleEventService.AddWords(words, new TimeCode(), S(4), subtitle);
            Assert.Equal(new[] { "Hello", "there,", "general", "Kenobi." }, subtitle.Select(w => w.Word.Word));

            SubtitleEventService.AddTitleDivider(subtitle, new TimeCode(), new TimeCode(), new TimeCode(), 13, 1, 80);
            // Expected titles are "Hello there,", "general" and "Kenobi.", the first starting at
            // Hello's 0.5 s.
            var titles = SubtitleEventService.ExtractTitlesAndWords(subtitle);
            Assert.Equal(new[] { "Hello there,", "general", "Kenobi." }, titles.Select(t => string.Join(" ", t.Words.Select(w => w.Word))));
            Assert.Equal(S(0.5).Nanos, titles[0].Title.WordStartTime.Nanos);

            // Moving a title cut moves one word across it and is kept on the event; a move that would
            // empty a title or shift the first title's start is refused.
            ScriptEvent.ReplaceWordListAsCustomData(ev, Analyzed(ev, words.ToArray()), "set");
            // Built from the stored words with no manual segments; its title entries are the cuts
            // that the moves below act on.
            var list = SubtitleEventService.GetSubtitleWordList(ev, null, 13, 1, 80);
            var cuts = list.Where(w => w.WordType == SubtitleWordType.Title).ToList();
            Assert.False(SubtitleEventService.MoveTitleCut(ev, list, cuts[0], 1));
            Assert.False(SubtitleEventService.MoveTitleCut(ev, list, cuts[2], 1));
            // Moving the second cut back by one puts there, into the second title, giving Hello |
            // there, general | Kenobi. with the middle title at 1.2–2.5 s. The move is saved as
            // manual segments, which the reload below reads.
            Assert.True(SubtitleEventService.MoveTitleCut(ev, list, cuts[1], -1));
            var kept = SubtitleEventService.ExtractTitlesAndWords(SubtitleEventService.GetSubtitleWordList(ev, SubtitleEventService.LoadManualSegments(ev), 13, 1, 80));
            Assert.Equal(new[] { "Hello", "there, general", "Kenobi." }, kept.Select(t => string.Join(" ", t.Words.Select(w => w.Word))));
            Assert.Equal((S(1.2).Nanos, S(2.5).Nanos), (kept[1].Title.WordStartTime.Nanos, kept[1].Title.WordEndTime.Nanos));

            // A divider cut breaks its title's line in the subtitles.
            SubtitleEventService.SaveManualSegments(ev, new[] { new TitleSegmentBoundary { Start = S(0.5), End = S(3.2), Type = SubtitleWordType.Title }, new TitleSegmentBoundary { Start = S(2), End = S(2), Type = SubtitleWordType.Divider } });
            var subtitle2 = Assert.Single(SubtitleEventService.GetSubtitles(new[] { ev }, 13, 1, 80));
            // One subtitle holding text, start and end, whose text breaks at the divider.
            Assert.Equal(("Hello there," + Environment.NewLine + "general Kenobi.", S(0.5).Nanos, S(3.2).Nanos), (subtitle2.Item4, subtitle2.Item1.Nanos, subtitle2.Item2.Nanos));
            SubtitleEventService.DeleteManualSegments(ev);
            // After deletion there are no segments to load, and the result is null rather than an
            // empty list.
            Assert.Null(SubtitleEventService.LoadManualSegments(ev));
        }

        [Fact]
        public async Task T6_SpokenTranscriptGivesTitleEventsAndTheSameSrt()
        {
            var (vegas, ev, item, _) = await Transcribe("hello world this is a test of the speech service");
            ScriptEvent.AddPause(item);
            ScriptEvent.ReplaceWordListAsCustomData(ev, item, "set");
            // The event is moved to start at 1 s, so every title time must be shifted by 1 s.
            ev.Start = Timecode.FromSeconds(1);
            // Clears features tracked earlier so that the final check sees only this test's.
            Analytics.ClearTrackedEvents();
            SubtitleEventService.GenerateSubtitleEvents(vegas, new[] { ev }, 20, 1, 80);

            // One title event per title: its words in order, from its first word's start to its last word's end, on the timeline.
            var words = item.WordList.Where(w => !w.IsPause && w.WordStartTime + w.WordLength <= S(4)).ToList();
            // Only spoken words ending within the 4 s event are expected in titles, which go to a
            // track named Subtitles.
            Track generated = vegas.Project.Tracks.Single(t => t.Name == "Subtitles");
            Assert.True(generated.Events.Count > 1, string.Join(" ", words.Select(w => w.Word)));
            int next = 0;
            foreach (TrackEvent title in generated.Events)
            {
                // Each title's text, split on spaces, uses up that many of the next words. For
                // example, a two-word title whose words run 0.3–0.6 s and 0.7–1.0 s must span
                // 1.3–2.0 s.
                string[] text = Part011Tests.TitleText(title).Split(' ');
                var span = words.Skip(next).Take(text.Length).ToList();
                next += text.Length;
                Assert.Equal(span.Select(w => w.Word), text);
                Assert.Equal((S(1) + span[0].WordStartTime).Nanos, title.Start.Nanos);
                Assert.Equal((S(1) + span.Last().WordStartTime + span.Last().WordLength).Nanos, title.End.Nanos);
            }
            // Every word ends up in exactly one title.
            Assert.Equal(words.Count, next);

            // The .srt holds the same titles: 011's subtitle import reads it back into the same events (to the millisecond).
            string srt = Path.Combine(Path.GetTempPath(), "tbe-" + Guid.NewGuid().ToString("N") + ".srt");
            // The export uses the same settings as the generated events.
            SubtitleEventService.ExportSubtitles(srt, new[] { ev }, 20, 1, 80);
            var module = new CalsaVel.Vegas.VegasUtilities.VegasUtilitiesModule();
            module.InitializeModule(vegas);
            // Scripts the import dialog: the browse control answers with the file, then OK.
            // Pending being 0 afterwards shows that every answer was used.
            DialogAnswers.Add("my_browse", "file:" + srt, "my_ok");
            module.GetCustomCommands().Cast<CustomCommand>().Single(c => c.Name == "InsertSubtitles").Invoke();
            File.Delete(srt);
            Assert.Equal(0, DialogAnswers.Pending);
            Track imported = vegas.Project.Tracks.Single(t => t.Name == "Subtitles" && t != generated);
            // Times are divided by 10,000 units to get whole milliseconds, the precision an .srt
            // keeps, so the imported and generated tracks can compare equal.
            Func<Track, IEnumerable<(long, long, string)>> entries = t => t.Events.Select(e => (e.Start.Nanos / 10000, e.End.Nanos / 10000, Part011Tests.TitleText(e))).ToList();
            Assert.Equal(entries(generated), entries(imported));
            // Both generation and export are expected to be tracked, in this order.
            Assert.Equal(new[] { "Feature/TextBasedEditing/SubtitleGeneration", "Feature/TextBasedEditing/SubtitleExport" }, Vegas.COM.Tracked.Where(t => t.Contains("Subtitle")).Distinct());
        }

        [Fact]
        public async Task T7_HubAccessNeedsSignInAndAPlanWithSpeech()
        {
            var (vegas, _) = Host();
            // Sets the hub product id and web address in the host's preferences before the module
            // starts.
            vegas.SetPreference(TPreferenceStringType.k_Vegas13_PREF_HubProductId, "PK-1");
            vegas.SetPreference(TPreferenceStringType.k_Vegas13_PREF_HubWebURL, "https://127.0.0.1/hub/");
            // A new token folder and a cleared login state, as in the hub command tests, make the
            // sign-in below the only one.
            ConfigSettings.Instance.LocalDbFolder = Path.Combine(Path.GetTempPath(), "hubsdk-" + Guid.NewGuid().ToString("N"));
            typeof(HubLoginState).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            var module = new VegasUtilitiesModule();
            module.InitializeModule(vegas);
            // ManageHubLogin runs before the provider is set and the login is made.
            module.GetCustomCommands().Cast<CustomCommand>().Single(c => c.Name == "ManageHubLogin").Invoke();
            HubLoginState.Instance.SetAuthenticationProvider();
            await HubLoginState.Instance.GetAuthenticationProvider().Login((auth, redirect, ct) => Task.FromResult(new Uri(redirect + "?code=abc")), CancellationToken.None);
            var user = Belrinor.Hub.Sdk.SdkInterface.MxHubUser.Instance;
            try
            {
                // A plan with 600 speech-to-text seconds is expected to allow access.
                user.Plan = new Belrinor.Hub.Sdk.Api.InterfaceTypes.Limitation { STT = { MaxSecond = 600 } };
                Assert.True(await new HubServices().HubAccessAllowed(vegas));
            }
            finally
            {
                // The user singleton outlives the test, so its plan is emptied and it is logged
                // out even when the check fails.
                user.Plan = new Belrinor.Hub.Sdk.Api.InterfaceTypes.Limitation();
                user.Logout();
            }
        }
    }
}
