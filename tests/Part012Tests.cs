/*
 * Exercises project interchange between the host project model and three outside formats (FCPXML,
 * FCP7 xmeml and prproj), mostly by building a small project in code, running an export or import,
 * then reading the written XML or the rebuilt project back. Most tests share SmallProject, whose
 * timings fix the expected offsets, frame counts and marker positions asserted later. Commands are
 * reached through Command, which must initialise a module before listing its commands. Importers
 * that show WinForms dialogs are either silenced through the static FcpXImporter.SuppressDialogs
 * or driven by Application.Idle handlers, and Dispose resets that static state together with
 * Timecode.DefaultFrameRate after each test.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using CalsaVel.RaldaVo.Archive;
using CalsaVel.Vegas;
using VegasScripts;
using VegasScripts.Export.FcpX;
using VegasScripts.FcpX;
using VegasScripts.FcpXImport;
using VegasScripts.Import.FcpX;
using VegasScripts.Scripting;
using Xunit;

namespace Tests
{
    /// <summary>012 project interchange: FCPXML export (X3), import (X5), the script bridge (X7) and the rules beneath.</summary>
    public class Part012Tests : IDisposable
    {
        /// <summary>
        /// xUnit builds a fresh instance per test and disposes it afterwards, so this resets the
        /// two statics that tests change (SuppressDialogs is set to true by several imports);
        /// without it a later test would inherit silenced dialogs or a changed default rate.
        /// </summary>
        public void Dispose() { Timecode.DefaultFrameRate = 29.97; FcpXImporter.SuppressDialogs = false; }

        /// <summary>
        /// Each call returns a new, uniquely named folder under the temp path, so tests never share
        /// files; the folders are left behind afterwards.
        /// </summary>
        static string NewDir()
        {
            // Format "N" gives the GUID as 32 hex digits with no hyphens, keeping the folder name
            // free of separators.
            string dir = Path.Combine(Path.GetTempPath(), "p012-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Writes 64 zero bytes so the path exists on disk; the interchange code is only exercised
        /// on whether a file is there, as the X5 import shows with a.mp4 present and gone.mov
        /// absent.
        /// </summary>
        static string MediaFile(string dir, string name)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, new byte[64]);
            return path;
        }

        /// <summary>Two video tracks (the first with a one-second cross-fade), an audio track, a marker and a region.</summary>
        static Vegas SmallProject(string dir)
        {
            // Timings chosen here drive later asserts: e1 covers 0–4 s and e2 covers 3–8 s, so
            // they overlap by exactly the one second their fades span, and e3 on V2 starts at 2 s.
            var vegas = new Vegas();
            Project p = vegas.Project;
            Media a = new Media(MediaFile(dir, "a.mp4")) { Length = Timecode.FromSeconds(20) };
            Media b = new Media(MediaFile(dir, "b.mov")) { Length = Timecode.FromSeconds(20) };
            var v1 = new VideoTrack(0, "V1"); var v2 = new VideoTrack(1, "V2"); var a1 = new AudioTrack(2, "A1");
            p.Tracks.Add(v1); p.Tracks.Add(v2); p.Tracks.Add(a1);
            // The event is added to its track before AddTake, following the same order for every
            // event below.
            VideoEvent e1 = new VideoEvent(Timecode.FromSeconds(0), Timecode.FromSeconds(4)); v1.Events.Add(e1); e1.AddTake(a.GetVideoStreamByIndex(0));
            VideoEvent e2 = new VideoEvent(Timecode.FromSeconds(3), Timecode.FromSeconds(5)); v1.Events.Add(e2); e2.AddTake(b.GetVideoStreamByIndex(0));
            // Both fades equal the 1 s overlap of e1 and e2; the FCPXML export turns this pair
            // into a transition between the two clips.
            e2.FadeIn.Length = Timecode.FromSeconds(1); e1.FadeOut.Length = Timecode.FromSeconds(1);
            // e3 sits on the second video track, so the FCPXML export places it as a connected
            // clip in lane -1 under the primary clip it overlaps.
            VideoEvent e3 = new VideoEvent(Timecode.FromSeconds(2), Timecode.FromSeconds(2)); v2.Events.Add(e3); e3.AddTake(b.GetVideoStreamByIndex(0));
            // The audio event takes a.mp4's audio stream, which the export emits as a lane -2 clip
            // with srcEnable='audio'.
            AudioEvent e4 = new AudioEvent(Timecode.FromSeconds(0), Timecode.FromSeconds(4)); a1.Events.Add(e4); e4.AddTake(a.GetAudioStreamByIndex(0));
            p.Markers.Add(new Marker(Timecode.FromSeconds(1), "m1"));
            // Region r1 starts at 5 s and lasts 1 s; FCPXML carries it as a chapter-marker and
            // FCP7 as a named sequence marker.
            p.Regions.Add(new Region(Timecode.FromSeconds(5), Timecode.FromSeconds(1), "r1"));
            return vegas;
        }

        /// <summary>
        /// InitializeModule must run before GetCustomCommands because the command list depends on
        /// the host (X8 shows a settings file in its data folder changing it); Single throws unless
        /// exactly one command carries the name.
        /// </summary>
        static CustomCommand Command(ICustomCommandModule module, Vegas vegas, string name)
        {
            module.InitializeModule(vegas);
            return module.GetCustomCommands().Cast<CustomCommand>().Single(c => c.Name == name);
        }

        [Fact]
        public void X3_FcpXExportCommandWritesTheTimeline()
        {
            // The "out" subfolder does not exist yet, so the command must create the folder for
            // the output path itself.
            string dir = NewDir(), output = Path.Combine(dir, "out", "cut.fcpxml");
            Vegas vegas = SmallProject(dir);
            Command(new ProjectInterchangeExporter(), vegas, "Final Cut Pro X Export").Invoke(new CustomScriptArgs(output));

            var doc = new XmlDocument();
            doc.Load(output);
            XmlElement format = (XmlElement)doc.SelectSingleNode("/fcpxml/resources/format");
            // For 29.97 fps the format frame duration is the rational 1001/30000 s.
            Assert.Equal("1001/30000s", format.GetAttribute("frameDuration"));
            Assert.Equal(new[] { "a", "b" }, doc.SelectNodes("/fcpxml/resources/asset").Cast<XmlElement>().Select(e => e.GetAttribute("name")).ToArray());
            XmlElement spine = (XmlElement)doc.SelectSingleNode("//sequence/spine");
            // Gap elements are filtered out so only story clips and transitions remain in order:
            // e1, the cross-fade, e2.
            var main = spine.ChildNodes.OfType<XmlElement>().Where(e => e.Name != "gap").ToList();
            Assert.Equal(new[] { "asset-clip", "transition", "asset-clip" }, main.Select(e => e.Name).ToArray());
            // The 1 s overlap is written as 30 frames of 1001/30000 s, i.e. 30030/30000 s (1.001
            // s), not as a plain 1 s.
            Assert.Equal("30030/30000s", main[1].GetAttribute("duration"));
            Assert.Equal("m1", ((XmlElement)doc.SelectSingleNode("//marker")).GetAttribute("value"));
            Assert.Equal("r1", ((XmlElement)doc.SelectSingleNode("//chapter-marker")).GetAttribute("value"));
            // e3 starts at 2 s, which becomes 60 frames, 60060/30000 s, as its offset inside the
            // primary clip it hangs from.
            Assert.Equal("60060/30000s", ((XmlElement)main[0].SelectSingleNode("spine[@lane='-1']/asset-clip[@name='b']")).GetAttribute("offset"));
            Assert.Equal("audio", ((XmlElement)main[0].SelectSingleNode("spine[@lane='-2']/asset-clip[@name='a']")).GetAttribute("srcEnable"));
            // The exporter writes a side log at output + ".log" whose text must report that
            // validation passed.
            Assert.Contains("validation passed", File.ReadAllText(output + ".log"));
        }

        [Fact]
        public void X3_FcpXSequenceExportPutsMarkersInsideStoryElements()
        {
            string dir = NewDir(), output = Path.Combine(dir, "seq.fcpxml");
            Vegas vegas = SmallProject(dir);
            // The three callbacks are passed as no-ops; this test only looks at the written file.
            IExporter exporter = new FcpXExporter(output, vegas, vegas.Project, s => { }, () => { }, () => { });
            // Tracks go from last to first, so audio A1 is fed before V2 and V1, and each event is
            // passed with its collection and index rather than on its own.
            for (int t = vegas.Project.Tracks.Count - 1; t >= 0; t--)   // in the order the export commands walk the project
                for (int i = 0; i < vegas.Project.Tracks[t].Events.Count; i++) exporter.AddSequenceItem(i, vegas.Project.Tracks[t].Events);
            exporter.AddSequenceMarker(vegas.Project.Markers[0]);
            exporter.AddSequenceRegion(vegas.Project.Regions[0]);
            exporter.Export();

            XmlDocument doc = Xml(output);
            // No marker may hang directly under a spine; each must sit inside a story element such
            // as a clip.
            Assert.Empty(doc.SelectNodes("//spine/marker | //spine/chapter-marker").Cast<XmlNode>());
            Assert.NotNull(doc.SelectSingleNode("//spine/*/marker[@value='m1']"));
            // Reading the export back through MetadataReader checks that placing markers inside
            // clips keeps their timeline times: m1 at 1000 ms, and r1 returns as a region at 5000
            // ms.
            Project back = new Vegas().Project;
            var reader = new MetadataReader(back, new ImportDiagnosticsReport());
            reader.ImportMarkers((XmlElement)doc.SelectSingleNode("//sequence"));
            reader.ImportChapterMarkers((XmlElement)doc.SelectSingleNode("//sequence"));
            Assert.Equal(1000L, (long)Math.Round(back.Markers.Single().Position.ToMilliseconds()));
            Assert.Equal(5000L, (long)Math.Round(back.Regions.Single().Position.ToMilliseconds()));
        }

        [Fact]
        public void X7_ScriptBridgeExportIntoAFolderNamedErrorSucceeds()
        {
            // The folder is literally named "error", so the export path contains that word;
            // success must come from the export result, not from text in the path.
            string dir = Path.Combine(NewDir(), "error");
            Directory.CreateDirectory(dir);
            var bridge = new FcpXmlScriptBridge(SmallProject(dir));
            // The diagnostics string is the assert message, so a failure shows what the bridge
            // logged.
            Assert.True(bridge.ExportToFcpXml(Path.Combine(dir, "cut.fcpxml")), bridge.GetLastDiagnostics());
        }

        [Fact]
        public void X5_FcpXImportKeepsOpacityKeyframesLinearAndContainerMarkersOnce()
        {
            string dir = NewDir(), input = Path.Combine(dir, "in.fcpxml");
            MediaFile(dir, "a.mp4");
            // string.Format fills {0} with the temp folder in SmallFcpxml; the Replace swaps the
            // clip marker for an adjust-blend opacity animation going from 1 at 0 s to 0.5 at
            // 1.001 s.
            File.WriteAllText(input, string.Format(SmallFcpxml, dir).Replace("<marker start='30030/30000s' duration='1001/30000s' value='cue'/>",
                "<adjust-blend><param name='amount'><keyframe time='0s' value='1'/><keyframe time='30030/30000s' value='0.5'/></param></adjust-blend>"));
            var vegas = new Vegas();
            // Set before the import so the media-root dialog for the absent gone.mov is not shown;
            // Dispose restores it.
            FcpXImporter.SuppressDialogs = true;
            new FcpXmlScriptBridge(vegas).ImportFromFcpXml(input);
            // Only Composite envelopes, where imported opacity lands, are gathered; every point on
            // them must be linear, not a smoothed curve.
            var points = vegas.Project.Tracks.SelectMany(t => t.Envelopes.Cast<Envelope>()).Where(e => e.Type == EnvelopeType.Composite).SelectMany(e => e.Points.Cast<EnvelopePoint>()).ToList();
            Assert.NotEmpty(points);
            Assert.All(points, p => Assert.Equal(CurveType.Linear, p.Curve));

            var doc = new XmlDocument();
            // A sync-clip at offset 10 s with start 0 s holds one marker at 2 s and two asset
            // clips, one of them connected in lane -1.
            doc.LoadXml("<sequence><spine><sync-clip offset='10s' start='0s' duration='5s'><marker start='2s' value='cue'/><asset-clip ref='r2' offset='0s' duration='5s'/><asset-clip ref='r3' lane='-1' offset='0s' duration='5s'/></sync-clip></spine></sequence>");
            // NormalizeSpine rewrites the spine in place before markers are collected from the
            // same document.
            new SpineNormalizer(new DiagnosticCollector(s => { })).NormalizeSpine((XmlElement)doc.SelectSingleNode("//spine"));
            // The marker time maps as offset + (marker − start) = 10 + (2 − 0) = 12 s, and exactly
            // one entry may come back even though the container holds two clips.
            Assert.Equal(new[] { 12000.0 }, FcpXImporter.CollectTimelineMarkers(doc.DocumentElement, null).Select(m => m.PositionMilliseconds).ToArray());
        }

        [Fact]
        public void FcpXMetadataReaderPlacesClipMarkersOnTheTimeline()
        {
            var doc = new XmlDocument();
            // The gap's local time starts at 3600 s, so its marker at 3602 s maps to 0 + (3602 −
            // 3600) = 2 s; the asset-clip marker at 6 s maps to 10 + (6 − 5) = 11 s.
            doc.LoadXml("<sequence><spine><gap offset='0s' start='3600s' duration='10s'><marker start='3602s' value='g'/></gap>"
                + "<asset-clip ref='r2' offset='10s' start='5s' duration='5s'><marker start='6s' value='c'/><chapter-marker start='7s' duration='1s' value='ch'/></asset-clip></spine></sequence>");
            Project project = new Vegas().Project;
            var reader = new MetadataReader(project, new ImportDiagnosticsReport());
            reader.ImportMarkers(doc.DocumentElement);
            // The chapter-marker at 7 s in the clip lands at 10 + (7 − 5) = 12 s and becomes a
            // project region, not a marker.
            reader.ImportChapterMarkers(doc.DocumentElement);
            Assert.Equal(new[] { 2000L, 11000L }, project.Markers.Select(m => (long)Math.Round(m.Position.ToMilliseconds())).ToArray());
            Assert.Equal(12000L, (long)Math.Round(project.Regions.Single().Position.ToMilliseconds()));
        }

        /// <summary>
        /// Used as a string.Format template, so {0} receives the media folder and the XML must hold
        /// no other braces. Asset r3 points at gone.mov, which no test creates, so it imports
        /// offline; r2's a.mp4 exists whenever a test writes it first.
        /// </summary>
        const string SmallFcpxml = @"<?xml version='1.0' encoding='utf-8'?>
<!DOCTYPE fcpxml>
<fcpxml version='1.9'>
  <resources>
    <format id='r1' frameDuration='1001/30000s' width='1920' height='1080'/>
    <asset id='r2' name='a' start='0s' duration='20s' hasVideo='1' hasAudio='1' audioSources='1' audioChannels='2'>
      <media-rep kind='original-media' src='file://localhost{0}/a.mp4'/>
    </asset>
    <asset id='r3' name='gone' start='0s' duration='20s' hasVideo='1'>
      <media-rep kind='original-media' src='file://localhost{0}/gone.mov'/>
    </asset>
  </resources>
  <library><event name='e'><project name='p'>
    <sequence format='r1' duration='240240/30000s' tcStart='0s'>
      <spine>
        <asset-clip ref='r2' name='a' offset='0s' start='0s' duration='120120/30000s'>
          <marker start='30030/30000s' duration='1001/30000s' value='cue'/>
          <asset-clip ref='r3' lane='1' offset='60060/30000s' start='0s' duration='60060/30000s' name='gone'/>
        </asset-clip>
        <asset-clip ref='r2' name='a' offset='120120/30000s' start='30030/30000s' duration='120120/30000s'/>
      </spine>
    </sequence>
  </project></event></library>
</fcpxml>";

        [Fact]
        public void X5_FcpXImportBuildsTracksEventsMarkersAndMedia()
        {
            // Only a.mp4 is written, so the connected clip's gone.mov cannot be found and the
            // importer asks for a media folder.
            string dir = NewDir(), input = Path.Combine(dir, "in.fcpxml");
            MediaFile(dir, "a.mp4");
            File.WriteAllText(input, string.Format(SmallFcpxml, dir));
            var vegas = new Vegas();
            string log = "";
            int dialogs = 0;
            // Application.Idle only fires while a message loop runs, i.e. while a modal dialog is
            // up; forms needing Invoke belong to other threads and are skipped, and ToList copies
            // OpenForms because closing a form changes it.
            EventHandler cancel = (s, e) => { foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => !f.InvokeRequired).ToList()) { dialogs++; f.Close(); } };
            Application.Idle += cancel;   // the media-root folder dialog for the missing file: the user cancels it
            try { ProjectInterchangeImporter.CreateFcpXmlImporter().Import(input, vegas, vegas.Project, s => log += s + "\n", () => { }, () => { }); }
            finally { Application.Idle -= cancel; }
            // At least one dialog must have appeared and been cancelled, proving the absent media
            // triggered the prompt.
            Assert.True(dialogs > 0);

            Project p = vegas.Project;
            var video = p.Tracks.Where(t => t.IsVideo()).ToList();
            Assert.Equal(2, video.Count);
            var main = video.Single(t => t.Events.Count == 2).Events;
            // Primary clips start at offset 0 and 120120/30000 s, which round to 0 and 4004 ms.
            Assert.Equal(new[] { 0L, 4004L }, main.Select(e => (long)Math.Round(e.Start.ToMilliseconds())).ToArray());
            // The second clip's start='30030/30000s' becomes a take offset of 1001 ms into a.mp4.
            Assert.Equal(Timecode.FromMilliseconds(1001), main[1].ActiveTake.Offset);
            Assert.Equal(Path.Combine(dir, "a.mp4"), Path.GetFullPath(main[0].ActiveTake.MediaPath));
            TrackEvent connected = video.Single(t => t.Events.Count == 1).Events[0];
            // The lane 1 clip at 60060/30000 s becomes a separate video track event at 2002 ms.
            Assert.Equal(Timecode.FromMilliseconds(2002), connected.Start);
            // Cancelling the folder dialog leaves gone.mov unresolved, so its media stays offline
            // instead of the event being dropped.
            Assert.True(connected.ActiveTake.Media.IsOffline());
            Assert.Equal("cue", p.Markers.Single().Label);
            // The marker at 30030/30000 s inside the first clip, which starts at 0, lands at 1001
            // ms on the timeline.
            Assert.Equal(Timecode.FromMilliseconds(1001), p.Markers[0].Position);
        }

        [Fact]
        public void X7_ScriptBridgeAnalyzesExportsAndImportsBack()
        {
            string dir = NewDir(), output = Path.Combine(dir, "bridge.fcpxml");
            Vegas vegas = SmallProject(dir);
            var bridge = new FcpXmlScriptBridge(vegas);
            // Balanced mode must find no blocking issue in SmallProject, which is what lets the
            // checked export proceed.
            Assert.Equal(0, bridge.AnalyzeCompatibility(FcpXmlCompatibilityMode.Balanced).BlockingIssues);
            Assert.True(bridge.ExportWithCompatibilityCheck(output, FcpXmlCompatibilityMode.Balanced));
            // Any preset works here; the first listed one is used and the file only has to contain
            // an fcpxml root.
            string preset = bridge.AvailablePresets.First().Name;
            Assert.True(bridge.ExportWithPreset(Path.Combine(dir, "preset.fcpxml"), preset));
            Assert.Contains("<fcpxml", File.ReadAllText(Path.Combine(dir, "preset.fcpxml")));

            var target = new Vegas();
            FcpXImporter.SuppressDialogs = true;
            var back = new FcpXmlScriptBridge(target);
            // The file written above is read into a new host; suppressing dialogs keeps the import
            // unattended.
            Assert.True(back.ImportWithCompatibilityCheck(output, FcpXmlCompatibilityMode.Balanced), back.GetLastDiagnostics());
            var events = target.Project.Tracks.Where(t => t.IsVideo()).SelectMany(t => t.Events).OrderBy(e => e.Start.Nanos).ToList();
            // e1, e2 and e3 must all return as video events; the audio clip is counted separately
            // and is excluded by IsVideo.
            Assert.Equal(3, events.Count);
            Assert.Equal(new[] { "m1" }, target.Project.Markers.Select(m => m.Label).ToArray());
            Assert.Contains("Import completed", back.GetLastDiagnostics());
            // The guide text only has to be non-empty.
            Assert.False(string.IsNullOrEmpty(back.GetTroubleshootingGuide()));
        }

        [Fact]
        public void RationalTimesAndFrameDurations()
        {
            // 29.97 fps maps to 1001/30000 s and 25 fps to 100/2500 s, each a frame as a rational
            // number of seconds.
            Assert.Equal("1001/30000s", FcpXCommon.GetFrameDuration(29.97, VideoFieldOrder.ProgressiveScan));
            Assert.Equal("100/2500s", FcpXCommon.GetFrameDuration(25, VideoFieldOrder.ProgressiveScan));
            // Results are in units of 10^-7 s: "5s" gives 50,000,000, and 1001/30000 s gives
            // 333,666, i.e. 333,666.67 truncated rather than rounded.
            Assert.Equal(333666L, FcpXCommon.ParsePreciseDurationNanos("1001/30000s"));
            Assert.Equal(50000000L, FcpXCommon.ParsePreciseDurationNanos("5s"));
            // A zero denominator yields -1 instead of throwing.
            Assert.Equal(-1L, FcpXCommon.ParsePreciseDurationNanos("1/0s"));
            Assert.True(FcpXCommon.TryParseFcpxmlSeconds("3003/3000s", out double seconds));
            Assert.Equal(1.001, seconds, 6);
            // One second, 10,000,000 units, must survive conversion to the precise string and back
            // unchanged.
            Assert.Equal(10000000L, FcpXCommon.ParsePreciseDurationNanos(FcpXCommon.GetPreciseDuration(10000000L)));
        }

        [Fact]
        public void SpineNormalizerNamesTransitionsFromTheirFilter()
        {
            var doc = new XmlDocument();
            // The first transition carries both a name attribute and a filter-video pointing at
            // effect r9; the second has neither.
            doc.LoadXml("<fcpxml><resources><effect id='r9' name='Wipe'/></resources><spine><transition name='Cross Dissolve'><filter-video ref='r9' name='Transition'/></transition><transition/></spine></fcpxml>");
            var transitions = doc.SelectNodes("//transition").Cast<XmlElement>().ToList();
            // The filter's effect name "Wipe" wins over the transition's own name attribute.
            Assert.Equal("Wipe", SpineNormalizer.GetTransitionDisplayName(transitions[0]));
            Assert.Equal("Cross Dissolve", SpineNormalizer.GetTransitionDisplayName(transitions[1]));
            // A bare transition and a null element both fall back to "Cross Dissolve".
            Assert.Equal("Cross Dissolve", SpineNormalizer.GetTransitionDisplayName(null));
        }

        [Fact]
        public void MediaPathsResolveBesideTheProjectAndMissingOnesAreReported()
        {
            string dir = NewDir();
            string moved = MediaFile(dir, "moved.mp4");
            string log = "";
            // The resolver is given the project path so it can look for media in the project's
            // folder; the collector appends each diagnostic to log.
            var resolver = new MediaPathResolver(Path.Combine(dir, "in.fcpxml"), new DiagnosticCollector(s => log += s + "\n"));
            // /elsewhere/moved.mp4 does not exist there, so the file of the same name beside the
            // project is returned.
            Assert.Equal(moved, resolver.ResolvePath("file:///elsewhere/moved.mp4", "r1"));
            Assert.Equal(moved, resolver.ResolvePath("file:///elsewhere/moved.mp4", "r1"));
            Assert.Null(resolver.ResolvePath("file:///elsewhere/missing.mp4", "r2"));
            // Asking twice for r1 still counts one resolution, and the failed r2 lookup adds none.
            Assert.Equal(1, resolver.GetResolvedCount());
            Assert.True(MediaPathResolver.NormalizeMediaReference("vegas://generated/x").IsGeneratedMedia);
            // Percent escapes in a file URL are decoded, so %20 becomes a space.
            Assert.Equal("/a b/c.mov", MediaPathResolver.NormalizeMediaReference("file:///a%20b/c.mov").NormalizedPath);
        }

        [Fact]
        public void OfflineMediaIsABlockingFindingAndStopsTheExport()
        {
            string dir = NewDir(), output = Path.Combine(dir, "blocked.fcpxml");
            Vegas vegas = SmallProject(dir);
            // Removing b.mov leaves e2 and e3 pointing at media that is no longer there.
            File.Delete(Path.Combine(dir, "b.mov"));
            var bridge = new FcpXmlScriptBridge(vegas);
            CompatibilityReport report = bridge.AnalyzeCompatibility(FcpXmlCompatibilityMode.ResolveSafe);
            // Two events use b.mov, yet the report holds exactly one blocking issue.
            Assert.Equal(1, report.BlockingIssues);
            Assert.Contains(report.Issues, i => i.Type == CompatibilityIssueType.MediaOffline && i.BlocksExport);
            Assert.False(bridge.ExportWithCompatibilityCheck(output, FcpXmlCompatibilityMode.ResolveSafe));
            // A blocked export returns false and writes no output file at all.
            Assert.False(File.Exists(output));
            Assert.Contains("blocking issue", bridge.GetLastDiagnostics());
        }

        [Fact]
        public void MalformedFcpxmlIsRejectedWithADiagnostic()
        {
            string dir = NewDir(), broken = Path.Combine(dir, "bad.fcpxml"), foreign = Path.Combine(dir, "other.fcpxml");
            // The asset and resources elements are never closed, so the document is not
            // well-formed XML.
            File.WriteAllText(broken, "<fcpxml version='1.9'><resources><asset id='r1'></resources>");
            // This file is well-formed but its root is xmeml, an FCP7 document, not fcpxml.
            File.WriteAllText(foreign, "<xmeml version='5'><sequence/></xmeml>");
            var vegas = new Vegas();
            var bridge = new FcpXmlScriptBridge(vegas);
            // Malformed XML surfaces as an XmlException to the caller, yet the bridge has already
            // recorded a diagnostic with the asserted code.
            Assert.Throws<XmlException>(() => bridge.ImportWithCompatibilityCheck(broken, FcpXmlCompatibilityMode.Balanced));
            Assert.Contains("Diagnostic_Import_19901C6D32E0", bridge.GetLastDiagnostics());
            // A well-formed file of the wrong kind does not throw; the import returns false with
            // one blocking issue.
            Assert.False(bridge.ImportWithCompatibilityCheck(foreign, FcpXmlCompatibilityMode.Balanced));
            Assert.Equal(1, bridge.LastImportCompatibilityReport.BlockingIssues);
            Assert.Contains("Import aborted", bridge.GetLastDiagnostics());
            // Neither rejected import may have added any track to the project.
            Assert.Empty(vegas.Project.Tracks);
        }

        // ---- 012 FCP7 XML, prproj and archive commands (X1, X2, X4, X6, X8) ----

        /// <summary>A PCM WAV file with the given channel count and rate.</summary>
        static string Wav(string dir, string name, int channels, int rate = 48000)
        {
            // Writes a 16-bit PCM header: byte rate is rate × 2 × channels and block align 2 ×
            // channels, so stereo at 48000 Hz gives 192000 and 4.
            string path = Path.Combine(dir, name);
            using (var w = new BinaryWriter(File.Create(path)))
            {
                // The RIFF size 36 + 8 = 44 covers the "WAVE" tag, the 24-byte fmt chunk and the
                // 16-byte data chunk after the first 8 bytes.
                w.Write("RIFF".ToCharArray()); w.Write(36 + 8); w.Write("WAVE".ToCharArray());
                w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write((short)channels);
                w.Write(rate); w.Write(rate * 2 * channels); w.Write((short)(2 * channels)); w.Write((short)16);
                // The data chunk holds 8 zero bytes, written as one long, matching the declared
                // length 8.
                w.Write("data".ToCharArray()); w.Write(8); w.Write(0L);
            }
            return path;
        }

        /// <summary>
        /// Flattens a control tree depth-first with the parent before its children, so nested
        /// dialog controls are found.
        /// </summary>
        static System.Collections.Generic.IEnumerable<Control> Controls(Control c) => new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(Controls));

        /// <summary>Plays the user at the WinForms dialogs a command opens: a file dialog gets the file
        /// (or, when it already names a file, that name in the media folder), other forms are closed.</summary>
        static EventHandler AnswerDialogs(string file, string mediaDir)
        {
            // The handler runs on every idle tick, so each form a command opens is handled when it
            // appears.
            EventHandler idle = (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => !f.InvokeRequired).ToList())
                {
                    var all = Controls(f).ToList();
                    // An editable drop-down combo is taken as the dialog's file name box.
                    ComboBox name = all.OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown);
                    // The & is stripped because button text may carry a mnemonic marker, as in
                    // "&Open".
                    Button ok = all.OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == "Open" || b.Text.Replace("&", "") == "Save");
                    if (name != null && ok != null)
                    {
                        // An empty name box gets the given file; a prefilled name, e.g. a media
                        // file being located, keeps its file name but is redirected into mediaDir.
                        name.Text = string.IsNullOrEmpty(name.Text) ? file : Path.Combine(mediaDir, Path.GetFileName(name.Text));
                        ok.PerformClick();
                    }
                    else f.Close();
                }
            };
            // Registered before returning, so the caller must unhook the returned handler in
            // finally.
            Application.Idle += idle;
            return idle;
        }

        /// <summary>
        /// XmlResolver is null so loading does not follow external references the document may
        /// name, such as a DOCTYPE.
        /// </summary>
        static XmlDocument Xml(string path) { var d = new XmlDocument { XmlResolver = null }; d.Load(path); return d; }

        [Fact]
        public void X1_Fcp7ExportCommandWritesXmeml()
        {
            string dir = NewDir(), output = Path.Combine(dir, "cut.xml");
            Vegas vegas = SmallProject(dir);
            // The command receives the output path through CustomScriptArgs, so no save dialog is
            // shown.
            Command(new ProjectInterchangeExporter(), vegas, "Final Cut Pro 7 Export").Invoke(new CustomScriptArgs(output));

            XmlDocument doc = Xml(output);
            XmlElement seq = (XmlElement)doc.SelectSingleNode("/xmeml/project/children/sequence");
            // 29.97 fps is written as timebase 30 with the ntsc flag TRUE.
            Assert.Equal("30", seq.SelectSingleNode("rate/timebase").InnerText);
            Assert.Equal("TRUE", seq.SelectSingleNode("rate/ntsc").InnerText);
            var videoTracks = seq.SelectNodes("media/video/track").Cast<XmlElement>().ToList();
            Assert.Equal(2, videoTracks.Count);
            // V1 is picked as the track with two clipitems, e1 and e2, whose names are the media
            // file names.
            var v1 = videoTracks.Single(t => t.SelectNodes("clipitem").Count == 2).SelectNodes("clipitem").Cast<XmlElement>().ToList();
            Assert.Equal(new[] { "a.mp4", "b.mov" }, v1.Select(c => c["name"].InnerText).ToArray());
            Assert.Equal("0", v1[0]["start"].InnerText);
            Assert.NotNull(seq.SelectSingleNode("media/video/track/transitionitem"));
            // The marker m1 and the region r1 both come out as sequence markers, in that order.
            Assert.Equal(new[] { "m1", "r1" }, seq.SelectNodes("marker/name").Cast<XmlNode>().Select(n => n.InnerText).ToArray());
            Assert.Contains("file://localhost/", doc.SelectSingleNode("//file/pathurl").InnerText);
        }

        [Fact]
        public void X2_AfterEffectsExportReadsTheAudioLayoutFromTheFile()
        {
            string dir = NewDir(), output = Path.Combine(dir, "cut.prproj");
            var vegas = new Vegas();
            var track = new AudioTrack(0, "A1");
            vegas.Project.Tracks.Add(track);
            // The mono file starts at 0 s and the stereo file at 2 s, each lasting 1 s, on one
            // audio track.
            foreach (var (file, at) in new[] { (Wav(dir, "mono.wav", 1), 0), (Wav(dir, "stereo.wav", 2), 2) })
            {
                var ev = new AudioEvent(Timecode.FromSeconds(at), Timecode.FromSeconds(1));
                track.Events.Add(ev);
                ev.AddTake(new Media(file).GetAudioStreamByIndex(0));
            }
            Command(new ProjectInterchangeExporter(), vegas, "After Effects Export").Invoke(new CustomScriptArgs(output));

            XmlDocument doc = Xml(output);
            Assert.Equal("PremiereData", doc.DocumentElement.Name);
            // One ChannelType per audio stream, "0" for the mono file and "1" for the stereo one,
            // read from the WAV headers rather than from the project.
            Assert.Equal(new[] { "0", "1" }, doc.SelectNodes("/PremiereData/AudioStream/ChannelType").Cast<XmlNode>().Select(n => n.InnerText).ToArray());
            // No element may be written with an empty ObjectRef attribute.
            Assert.DoesNotContain("ObjectRef=\"\"", File.ReadAllText(output));
            Assert.True(VegasCommon.IsMovFile(MovHeader(dir)));
            // A WAV file does not count as a MOV, while the ftyp header file does.
            Assert.False(VegasCommon.IsMovFile(Path.Combine(dir, "mono.wav")));
        }

        /// <summary>The first box of a QuickTime movie: an 'ftyp' box with the "qt  " brand.</summary>
        static string MovHeader(string dir)
        {
            string path = Path.Combine(dir, "q.mov");
            File.WriteAllBytes(path, new byte[] { 0, 0, 0, 20, (byte)'f', (byte)'t', (byte)'y', (byte)'p', (byte)'q', (byte)'t', 32, 32, 0, 0, 2, 0, (byte)'q', (byte)'t', 32, 32 });
            return path;
        }

        [Fact]
        public void X4_Fcp7ImportCommandBuildsANewProjectAndWritesItsLog()
        {
            string dir = NewDir(), xml = Path.Combine(dir, "cut.xml");
            Vegas source = SmallProject(dir);
            // The FCP7 file to import is made by the exporter, so the import reads a real round
            // trip of SmallProject.
            Command(new ProjectInterchangeExporter(), source, "Final Cut Pro 7 Export").Invoke(new CustomScriptArgs(xml));

            var vegas = new Vegas();
            Project before = vegas.Project;
            EventHandler answer = AnswerDialogs(xml, dir);
            // Invoke without arguments makes the command open a file dialog, which AnswerDialogs
            // fills with the xml path.
            try { Command(new ProjectInterchangeImporter(), vegas, "Final Cut Pro 7 Import").Invoke(); }
            finally { Application.Idle -= answer; }

            Project p = vegas.Project;
            // The import replaces the host's project object instead of filling the one that was
            // open.
            Assert.NotSame(before, p);
            Assert.Equal(29.97, p.Video.FrameRate, 2);
            var video = p.Tracks.Where(t => t.IsVideo()).ToList();
            Assert.Equal(new[] { 1, 2 }, video.Select(t => t.Events.Count).OrderBy(n => n).ToArray());
            TrackEvent second = video.Single(t => t.Events.Count == 2).Events[1];
            Assert.Equal(Path.Combine(dir, "b.mov"), second.ActiveTake.MediaPath);
            // e2 started at 3 s; at 29.97 fps that is 89.91 frames, read back as frame 90.
            Assert.Equal(90, second.Start.FrameCount);
            // m1 returns as a marker and r1 as a region, even though the FCP7 file stores both as
            // sequence markers.
            Assert.Equal(new[] { "m1" }, p.Markers.Select(m => m.Label).ToArray());
            Assert.Equal(new[] { "r1" }, p.Regions.Select(m => m.Label).ToArray());
            // The import writes a log whose name starts with the xml file name.
            Assert.NotEmpty(Directory.GetFiles(dir, "cut.xml*.log"));
        }

        [Fact]
        public void X6_AfterEffectsImportReadsTheExportBack()
        {
            string dir = NewDir(), prproj = Path.Combine(dir, "cut.prproj");
            Vegas source = SmallProject(dir);
            // A second marker at 2 s sits after m1, so marker order follows position.
            source.Project.Markers.Add(new Marker(Timecode.FromSeconds(2), "beat drop"));
            Command(new ProjectInterchangeExporter(), source, "After Effects Export").Invoke(new CustomScriptArgs(prproj));
            string gz = Path.Combine(dir, "packed.prproj");
            using (var input = File.OpenRead(prproj))
            using (var outFile = File.Create(gz))
            using (var zip = new System.IO.Compression.GZipStream(outFile, System.IO.Compression.CompressionMode.Compress)) input.CopyTo(zip);

            foreach (string file in new[] { prproj, gz })
            {
                var vegas = new Vegas();
                new AEImporter().Import(file, vegas, vegas.Project, s => { }, () => { }, () => { });
                var events = vegas.Project.Tracks.Where(t => t.IsVideo()).SelectMany(t => t.Events).OrderBy(e => e.Start.Nanos).ToList();
                // Sorted by start, the events are e1 at frame 0, e3 at 2 s (frame 60) and e2 at 3
                // s (frame 90).
                Assert.Equal(new long[] { 0, 60, 90 }, events.Select(e => e.Start.FrameCount).ToArray());
                Assert.Equal(new[] { "a.mp4", "b.mov", "b.mov" }, events.Select(e => Path.GetFileName(e.ActiveTake.MediaPath)).ToArray());
                Assert.Contains(vegas.Project.Tracks, t => t.IsAudio() && t.Events.Count == 1);
                Assert.Equal(new[] { "m1", "beat drop" }, vegas.Project.Markers.Select(m => m.Label).ToArray());
                Assert.Equal("r1", vegas.Project.Regions.Single().Label);
            }
        }

        [Fact]
        public void X6_X2_ExportAfterAnImportThatAddsABinFinishes()
        {
            string dir = NewDir(), prproj = Path.Combine(dir, "cut.prproj"), again = Path.Combine(dir, "cut2.prproj");
            Command(new ProjectInterchangeExporter(), SmallProject(dir), "After Effects Export").Invoke(new CustomScriptArgs(prproj));
            var vegas = new Vegas();
            new AEImporter().Import(prproj, vegas, vegas.Project, s => { }, () => { }, () => { });
            // Importing a prproj adds at least one media bin under the root bin of the media pool.
            Assert.NotEmpty(vegas.Project.MediaPool.RootMediaBin.OfType<MediaBin>());
            // The second export runs on a worker task so a hang fails after 60 s instead of
            // blocking the test run.
            var export = System.Threading.Tasks.Task.Run(() => Command(new ProjectInterchangeExporter(), vegas, "After Effects Export").Invoke(new CustomScriptArgs(again)));
            Assert.True(export.Wait(TimeSpan.FromSeconds(60)), "the export did not finish");
            Assert.True(File.Exists(again));
        }

        [Fact]
        public void X2_X6_MonoWavOfAProjectFileRoundTrips()
        {
            string dir = NewDir(), prproj = Path.Combine(dir, "mono.prproj"), file = Path.Combine(dir, "p.xml");
            // The project XML declares a 2 s mono WAV at 22050 Hz, also written to disk, used by
            // one audio event starting at 1 s and lasting 1 s.
            File.WriteAllText(file, $"<Project><Media id='w' path='{Wav(dir, "voice.wav", 1, 22050)}' length='2'><Stream type='Audio' channels='1' rate='22050'/></Media>"
                + "<Track type='Audio' name='A1'><Event start='1' length='1' media='w'/></Track></Project>");
            var source = new Vegas();
            // ProjectFile.Load fills the host from this XML, so media and event come from the file
            // format, not from direct construction.
            ProjectFile.Load(source, file);
            Command(new ProjectInterchangeExporter(), source, "After Effects Export").Invoke(new CustomScriptArgs(prproj));
            Assert.DoesNotContain("ObjectRef=\"\"", File.ReadAllText(prproj));

            var vegas = new Vegas();
            new AEImporter().Import(prproj, vegas, vegas.Project, s => { }, () => { }, () => { });
            TrackEvent ev = vegas.Project.Tracks.Single(t => t.IsAudio()).Events.Single();
            // Compared as frame counts, so the start survives the round trip to the frame.
            Assert.Equal(Timecode.FromSeconds(1).FrameCount, ev.Start.FrameCount);
            Assert.Equal("voice.wav", Path.GetFileName(ev.ActiveTake.MediaPath));
        }

        [Fact]
        public void X2_X6_ExactFrameRatesStayExact()
        {
            string dir = NewDir();
            foreach (double rate in new[] { 24.0, 30.0, 60.0 })
            {
                string prproj = Path.Combine(dir, rate + ".prproj");
                Vegas source = SmallProject(dir);
                source.Project.Video.FrameRate = rate;
                Command(new ProjectInterchangeExporter(), source, "After Effects Export").Invoke(new CustomScriptArgs(prproj));
                // The FrameRate element holds 254016000000 divided by the rate, e.g. 10584000000
                // for 24 fps and 8467200000 for 30 fps.
                Assert.Equal((254016000000L / (long)rate).ToString(), Xml(prproj).SelectSingleNode("/PremiereData/VideoTrackGroup/TrackGroup/FrameRate").InnerText);

                var vegas = new Vegas();
                new AEImporter().Import(prproj, vegas, vegas.Project, s => { }, () => { }, () => { });
                // Exact equality: 24, 30 and 60 must come back unchanged, not as nearby NTSC
                // values.
                Assert.Equal(rate, vegas.Project.Video.FrameRate);
            }
        }

        [Fact]
        public void X2_X6_PixelAspectRatiosOutsideTheListRoundTrip()
        {
            string dir = NewDir();
            foreach (double par in new[] { 1.0, 2.0 })
            {
                string prproj = Path.Combine(dir, par + ".prproj");
                Vegas source = SmallProject(dir);
                source.Project.Video.PixelAspectRatio = par;
                Command(new ProjectInterchangeExporter(), source, "After Effects Export").Invoke(new CustomScriptArgs(prproj));
                // The written aspect ratio holds a comma, and reading it back restores 1.0 or 2.0
                // exactly.
                Assert.Contains(",", Xml(prproj).SelectSingleNode("/PremiereData/VideoTrackGroup/PixelAspectRatio").InnerText);

                var vegas = new Vegas();
                new AEImporter().Import(prproj, vegas, vegas.Project, s => { }, () => { }, () => { });
                Assert.Equal(par, vegas.Project.Video.PixelAspectRatio);
            }
        }

        [Fact]
        public void X8_ArchiveCommandsByDefaultAndLegacyCommandsWhenTheSettingIsOn()
        {
            string dir = NewDir(), output = Path.Combine(dir, "archive", "cut.xml");
            Vegas vegas = SmallProject(dir);
            // Pointing the data folder at the temp dir keeps ProjectInterchange.settings, read and
            // written below, inside this test's folder.
            vegas.ApplicationDataFolder = dir;
            var commands = new ProjectInterchangeExporter();
            // By default the FCP7 Export command is an ArchiveCommand, which can copy media next
            // to the output.
            var archive = (ArchiveCommand)Command(commands, vegas, "Final Cut Pro 7 Export");
            archive.IncludeMedia = true;
            archive.Invoke(new CustomScriptArgs(output));

            // With IncludeMedia set, media files are copied into the output folder and the XML
            // points at the copies.
            Assert.True(File.Exists(Path.Combine(dir, "archive", "a.mp4")));
            Assert.Contains("file://localhost/" + Path.Combine(dir, "archive", "b.mov"), File.ReadAllText(output));
            Assert.Contains("2 of 2 media files copied", File.ReadAllText(output + ".log"));
            // Copying does not repoint the project: its first media still refers to the original
            // a.mp4.
            Assert.Equal(Path.Combine(dir, "a.mp4"), vegas.Project.MediaPool.First().FilePath);

            var settings = new XmlSettings(Path.Combine(dir, "ProjectInterchange.settings"));
            settings.Load();
            settings.SetBool("UseVegas12Commands", true);
            settings.Save();
            // A new exporter is initialised after the setting is saved, and its command list must
            // hold no archive commands.
            var legacy = new ProjectInterchangeExporter();
            legacy.InitializeModule(vegas);
            var list = legacy.GetCustomCommands().Cast<CustomCommand>().ToList();
            Assert.DoesNotContain(list, c => c is ArchiveCommand);
            // None of these commands may be added to a menu, and the first belongs to the Media
            // category.
            Assert.All(list, c => Assert.False(c.CanAddToMenu));
            Assert.Equal(CommandCategory.Media, list[0].Category);
        }

        [Fact]
        public void Fcp7RatesAndNtscAndMalformedInput()
        {
            Assert.True(VegasCommon.IsNTSC(29.97));
            Assert.False(VegasCommon.IsNTSC(25));
            string dir = NewDir(), pal = Path.Combine(dir, "pal.xml"), bad = Path.Combine(dir, "bad.xml");
            // A PAL sequence: 25 fps non-NTSC, 720×576, upper field first, with a marker at frame
            // 25 whose out of -1 leaves it without a length.
            File.WriteAllText(pal, "<xmeml version='5'><sequence><name>s</name><duration>50</duration><rate><ntsc>FALSE</ntsc><timebase>25</timebase></rate>"
                + "<media><video><format><samplecharacteristics><width>720</width><height>576</height><pixelaspectratio>PAL-601</pixelaspectratio><fielddominance>upper</fielddominance>"
                + "<rate><ntsc>FALSE</ntsc><timebase>25</timebase></rate></samplecharacteristics></format></video></media>"
                + "<marker><name>k</name><in>25</in><out>-1</out></marker></sequence></xmeml>");
            var vegas = new Vegas();
            new Fcp7Importer().Import(pal, vegas, vegas.Project, s => { }, () => { }, () => { });
            Assert.Equal(25, vegas.Project.Video.FrameRate);
            Assert.Equal(720, vegas.Project.Video.Width);
            // Frame 25 at 25 fps is 1 s.
            Assert.Equal(Timecode.FromSeconds(1), vegas.Project.Markers.Single().Position);

            // The XML is cut off mid-element, so parsing throws XmlException out of the importer.
            File.WriteAllText(bad, "<xmeml><sequence><rate>");
            Assert.Throws<XmlException>(() => new Fcp7Importer().Import(bad, vegas, vegas.Project, s => { }, () => { }, () => { }));
            File.WriteAllBytes(bad, new byte[] { 1, 2, 3, 4 });
            // Four arbitrary bytes are neither XML nor gzip; only some exception is required.
            Assert.ThrowsAny<Exception>(() => new AEImporter().Import(bad, vegas, vegas.Project, s => { }, () => { }, () => { }));
        }

        [Fact]
        public void X5_TrimmedRefClipImportsOnlyItsWindowAtItsOffset()
        {
            string dir = NewDir(), input = Path.Combine(dir, "ref.fcpxml");
            MediaFile(dir, "a.mp4");
            // The compound media r3 has a title from 0 to 2.002 s and a.mp4 from 2.002 to 4.004 s
            // with start 10.01 s; the ref-clip shows r3 from 1.001 s for 2.002 s at offset 0.
            File.WriteAllText(input, string.Format(@"<?xml version='1.0' encoding='utf-8'?>
<fcpxml version='1.9'>
  <resources>
    <format id='r1' frameDuration='1001/30000s' width='1920' height='1080'/>
    <asset id='r2' name='a' start='0s' duration='20s' hasVideo='1'><media-rep kind='original-media' src='file://localhost{0}/a.mp4'/></asset>
    <effect id='r4' name='Basic Title' uid='.../Titles.localized/Bumper:Opener.localized/Basic Title.localized/Basic Title.moti'/>
    <media id='r3' name='compound'><sequence format='r1' duration='120120/30000s' tcStart='0s'><spine>
      <title ref='r4' name='t' offset='0s' start='0s' duration='60060/30000s'/>
      <asset-clip ref='r2' name='a' offset='60060/30000s' start='300300/30000s' duration='60060/30000s'/>
    </spine></sequence></media>
  </resources>
  <library><event name='e'><project name='p'>
    <sequence format='r1' duration='60060/30000s' tcStart='0s'><spine>
      <ref-clip ref='r3' name='compound' offset='0s' start='30030/30000s' duration='60060/30000s'/>
    </spine></sequence>
  </project></event></library>
</fcpxml>", dir));
            FcpXImporter.SuppressDialogs = true;
            var vegas = new Vegas();
            ProjectInterchangeImporter.CreateFcpXmlImporter().Import(input, vegas, vegas.Project, s => { }, () => { }, () => { });

            // Only the a.mp4 event is checked; the title part of the compound is ignored here.
            TrackEvent clip = vegas.Project.Tracks.Where(t => t.IsVideo()).SelectMany(t => t.Events).Single(e => e.ActiveTake.MediaPath.EndsWith("a.mp4"));
            // The window 1.001–3.003 s meets the a.mp4 clip at 2.002–3.003 s, so it starts at
            // 2.002 − 1.001 = 1.001 s on the timeline.
            Assert.Equal(1001L, (long)Math.Round(clip.Start.ToMilliseconds()));
            // The visible part is 3.003 − 2.002 = 1.001 s long.
            Assert.Equal(1001L, (long)Math.Round(clip.Length.ToMilliseconds()));
            // The take offset is the clip's own start 10.01 s plus the 0 s cut into it, giving
            // 10010 ms.
            Assert.Equal(10010L, (long)Math.Round(clip.ActiveTake.Offset.ToMilliseconds()));
        }

        [Fact]
        public void FrameDurationsAndRatesOutsideTheTable()
        {
            // 12.5 fps still gets a frame duration string, which parses back to 0.08 s.
            Assert.True(FcpXCommon.TryParseFcpxmlSeconds(FcpXCommon.GetFrameDuration(12.5, VideoFieldOrder.ProgressiveScan), out double frame));
            Assert.Equal(0.08, frame, 4);
            // A frame duration of 1/15 s gives a rate of 15.
            Assert.Equal(15f, FcpXCommon.GetFrameRate("1/15s"));
        }
    }
}
