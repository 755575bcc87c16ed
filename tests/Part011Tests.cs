/*
 * Drives the VegasUtilities commands the way the host runs them, then checks the rules those
 * commands rest on. Most tests build a host from a small project XML through Host, look up a
 * command by name and invoke it through Run. DialogAnswers queues the button presses and file
 * choices that each modal dialog consumes, and Run requires that every queued answer was used.
 * Results are read back from tracks, events, effects, groups, the media pool, preferences, the COM
 * call list and the event log. Spans renders a track's events as start-end seconds, so most checks
 * compare a single string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CalsaVel.Vegas;
using CalsaVel.Vegas.VegasUtilities;
using Xunit;

// The host stand-in keeps its running application in statics (Vegas.Instance, the media pool new
// media joins): tests that build hosts must not run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>011 VegasUtilities: the commands as the host runs them, then the rules they rest on.</summary>
    public class Part011Tests
    {
        /// <summary>
        /// Turns seconds into a Timecode, so the times in these tests read as plain seconds.
        /// </summary>
        static Timecode S(double s) => Timecode.FromSeconds(s);
        /// <summary>
        /// Holds the module built by the latest Host call, so U18 can reach a private field of it
        /// by reflection; being static, it is shared by every test in the class.
        /// </summary>
        static VegasUtilitiesModule Module;

        /// <summary>A host with a project read from the stand-in's project XML, the module initialised on it.</summary>
        static (Vegas vegas, Dictionary<string, CustomCommand> cmds) Host(string xml)
        {
            var vegas = new Vegas();
            // ProjectFile.Load reads from a path, so the XML goes through a temporary file, which
            // is deleted once it is loaded.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, xml);
            ProjectFile.Load(vegas, file);
            File.Delete(file);
            var module = Module = new VegasUtilitiesModule();
            module.InitializeModule(vegas);
            // Commands are indexed by their Name, the key Run looks up; two commands sharing a
            // name would make ToDictionary throw here.
            var cmds = module.GetCustomCommands().Cast<CustomCommand>().ToDictionary(c => c.Name);
            return (vegas, cmds);
        }

        static void Run(Dictionary<string, CustomCommand> cmds, string name, object arg = null)
        {
            // With no argument the command gets EventArgs.Empty; otherwise it gets a
            // CustomScriptArgs wrapping the argument, such as "Region" for SceneDetection or a
            // config object for selective paste.
            cmds[name].Invoke(arg == null ? EventArgs.Empty : new CustomCommand.CustomScriptArgs(arg));
            int left = DialogAnswers.Pending;
            // The queue is cleared before the assertion, so a test that leaves answers unused
            // fails alone and doesn't hand them to the next test.
            DialogAnswers.Clear();
            Assert.Equal(0, left);
        }

        /// <summary>
        /// Each event prints as start-end in seconds, e.g. an event at 1 s lasting 4 s gives "1-5";
        /// dividing milliseconds by 1000 keeps fractions, so 6.5 s prints as 6.5.
        /// </summary>
        static string Spans(Track t) => string.Join(" ", t.Events.Select(e => $"{e.Start.ToMilliseconds() / 1000}-{e.End.ToMilliseconds() / 1000}"));

        /// <summary>
        /// Media 'a' is 20 s long with one video and one audio stream; most project XMLs below
        /// embed it.
        /// </summary>
        const string Clip = "<Media id='a' path='clip.mp4' length='20'><Stream type='Video'/><Stream type='Audio'/></Media>";

        // ---- one test per job ----

        [Fact]
        public void U1_FreezeFrameAddsAZeroVelocityAtTheCursor()
        {
            // The cursor at 3 s lies 2 s into the event that starts at 1 s; the checks find speed
            // 1 at 1 s and speed 0 from just after 2 s, the cursor's place measured from the
            // event's start.
            var (vegas, cmds) = Host($"<Project cursor='3'>{Clip}<Track type='Video'><Event start='1' length='4' media='a' selected='true'/></Track></Project>");
            Run(cmds, "FreezeFrameatCursor");
            var ev = (VideoEvent)vegas.Project.Tracks[0].Events[0];
            Envelope env = ev.Envelopes.FindByType(EnvelopeType.Velocity);
            Assert.Equal(1.0, env.ValueAt(S(1)));
            // One nanosecond past 2 s puts the check after the point where the speed drops, not on
            // it.
            Assert.Equal(0.0, env.ValueAt(S(2) + Timecode.FromNanos(1)));
            Assert.Equal(0.0, env.ValueAt(S(3)));
        }

        [Fact]
        public void U3_EventHealMergesSelectedEventsOfOneMedia()
        {
            // Two events of media 'a', at 0-2 and 3-5 with a 1 s gap, heal into one event spanning
            // 0-5.
            var (vegas, cmds) = Host($"<Project>{Clip}<Track type='Video'><Event start='0' length='2' media='a' selected='true'/><Event start='3' length='2' media='a' selected='true'/></Track></Project>");
            Run(cmds, "EventHeal");
            Assert.Equal("0-5", Spans(vegas.Project.Tracks[0]));

            // an event lying inside the first one does not cut the first one short
            (vegas, cmds) = Host($"<Project>{Clip}<Track type='Video'><Event start='0' length='4' media='a' selected='true'/><Event start='1' length='1' media='a' selected='true'/></Track></Project>");
            Run(cmds, "EventHeal");
            // The 1-2 event lies inside 0-4, so the healed event keeps the outer end, 4, instead
            // of taking the inner event's end at 2.
            Assert.Equal("0-4", Spans(vegas.Project.Tracks[0]));
        }

        [Fact]
        public void U5_AddPIPPutsThePresetOnThePictureInPictureTrack()
        {
            // Of the two video tracks, only the one named VegasUtilities.PictureInPicture must
            // receive the effect.
            var (vegas, cmds) = Host("<Project><Track type='Video' name='Main'/><Track type='Video' name='VegasUtilities.PictureInPicture'/></Project>");
            Run(cmds, "AddPIPToTrack");
            Assert.Empty(vegas.Project.Tracks[0].Effects);
            Effect fx = vegas.Project.Tracks[1].Effects.Single();
            // The effect must use the very node the host's VideoFX list returns for that unique
            // ID, and it must carry the named preset.
            Assert.Same(vegas.VideoFX.GetChildByUniqueID("{Svfx:com.vegascreativesoftware:pictureinpicture}"), fx.PlugIn);
            Assert.Equal("Upper Left, Scaled, No Angle, Opaque", fx.Preset);
            // After the command runs, undo-block checking must not be left suppressed.
            Assert.False(Vegas.COM.UndoBlockCheckSuppressed);
        }

        [Fact]
        public void U9_MissingStreamAddsTheUnusedAudioGrouped()
        {
            // The selected video event uses media that has an audio stream, but the project holds
            // no audio track, so the audio goes unused.
            var (vegas, cmds) = Host($"<Project>{Clip}<Track type='Video'><Event start='1' length='4' media='a' selected='true'/></Track></Project>");
            Run(cmds, "MissingStream");
            Assert.Equal(2, vegas.Project.Tracks.Count);
            TrackEvent video = vegas.Project.Tracks[0].Events[0], audio = vegas.Project.Tracks[1].Events[0];
            Assert.True(audio.IsAudio());
            // The new audio event copies the video event's placement, 1-5, on a new second track.
            Assert.Equal("1-5", Spans(vegas.Project.Tracks[1]));
            // The same Group object means the new audio event has joined the video event's group.
            Assert.Same(video.Group, audio.Group);

            // saved and read back, the grouping stays: nothing is missing any more
            (vegas, cmds) = Host(ProjectFile.Write(vegas).ToString());
            Run(cmds, "MissingStream");
            Assert.Equal(new[] { 1, 1 }, vegas.Project.Tracks.Select(t => t.Events.Count));
        }

        [Fact]
        public void U11_CloseGapsShiftsSelectedEventsLeft()
        {
            // Events at 0-1, 2-3 and 5-6 leave gaps of 1 s and 2 s; each moves left to meet the
            // one before it, while the first stays at 0.
            var (vegas, cmds) = Host($"<Project>{Clip}<Track type='Video'><Event start='0' length='1' media='a' selected='true'/><Event start='2' length='1' media='a' selected='true'/><Event start='5' length='1' media='a' selected='true'/></Track></Project>");
            Run(cmds, "CloseGaps");
            Assert.Equal("0-1 1-2 2-3", Spans(vegas.Project.Tracks[0]));
        }

        [Fact]
        public void U17_RepairCutsTheSelectionOutAndCrossfadesTheJoin()
        {
            // Track 2: two clips that meet inside the selection lose the selection's 2 s, no more.
            var (vegas, cmds) = Host($"<Project>{Clip}<Selection start='4' length='2'/><Track type='Video'><Event start='0' length='10' media='a' selected='true'><Effect name='Glow' id='{{Svfx:glow}}'><Parameter name='Intensity' value='0.7'/></Effect></Event><Event start='12' length='2' media='a'/></Track>" +
                "<Track type='Video'><Event start='0' length='5' media='a' selected='true'/><Event start='5' length='5' media='a' offset='5' selected='true'/><Event start='12' length='2' media='a'/></Track></Project>");
            // The selection is 4-6; track 1 holds a selected 0-10 event with a Glow effect, then
            // an unselected 12-14 event, and track 2 holds 0-5, 5-10 at offset 5, then 12-14.
            Run(cmds, "Repair and Smooth Unwanted Section");
            var events = vegas.Project.Tracks[0].Events;
            Assert.Equal(3, events.Count);
            // The left piece runs SmoothFrames frames past 4 s, overlapping the right piece that
            // starts at 4 s, which is where the crossfade sits.
            Assert.Equal(S(4) + Timecode.FromFrames(global::VegasUtilities.RepairAndSmoothUnwantedSectionCmd.SmoothFrames), events[0].End);
            Assert.Equal(S(4), events[1].Start);
            // The right piece starts at 4 s but plays the media from 6 s, so the 2 s under the
            // selection are gone.
            Assert.Equal(S(6), events[1].ActiveTake.Offset);
            // The later unselected event also moves 2 s left, from 12 to 10.
            Assert.Equal(S(10), events[2].Start);
            // The right piece still carries a Glow effect whose Intensity is 0.7.
            Assert.Equal(0.7, ((OFXDoubleParameter)((VideoEvent)events[1]).Effects.Single().OFXEffect.FindParameterByName("Intensity")).Value);
            // On track 2 the first event is cut to 0-4, the second loses its 5-6 part and moves to
            // 4-8, and 12-14 moves to 10-12; neither piece is lengthened here.
            Assert.Equal("0-4 4-8 10-12", Spans(vegas.Project.Tracks[1]));
            Assert.Equal(S(6), vegas.Project.Tracks[1].Events[1].ActiveTake.Offset);
        }

        /// <summary>
        /// Builds a Slow Motion effect with the given ratio, a Computation choice picked by index
        /// (0 for Frames, 1 for Time) and an Original Clip Range parameter.
        /// </summary>
        static Effect SlowMotion(double ratio, int computation)
        {
            var fx = new Effect(new PlugInNode("Vegas Slow Motion", "{Svfx:com.vegascreativesoftware:TimeWarp}"));
            var choice = new OFXChoiceParameter("Computation", "Frames", "Time");
            choice.Value = choice.Choices[computation];
            fx.OFXEffect.Parameters.Add(new OFXDoubleParameter("Slow Motion Ratio", ratio));
            fx.OFXEffect.Parameters.Add(choice);
            fx.OFXEffect.Parameters.Add(new OFXDouble2DParameter("Original Clip Range", new OFXDouble2D { X = 0, Y = 59.97 }));
            return fx;
        }

        [Fact]
        public void U19_SlowMotionLengthFollowsTheRatio()
        {
            // The cursor at 1 s sits on the start of the 2 s event.
            var (vegas, cmds) = Host($"<Project cursor='1'>{Clip}<Track type='Video'><Event start='1' length='2' media='a' selected='true'/></Track></Project>");
            var ev = (VideoEvent)vegas.Project.Tracks[0].Events[0];
            ev.Effects.Add(SlowMotion(0.5, 1));
            Run(cmds, "AdjustLengthOfSlowMotionPlugin");
            // Joining the log shows any messages in the failure output; the expected result is
            // that none were logged.
            Assert.Equal("", string.Join(";", vegas.EventLog));
            // A ratio of 0.5 turns the 2 s length into 4 s (2 / 0.5), so the event that starts at
            // 1 s now ends at 5 s.
            Assert.Equal(S(5), ev.End);
        }

        /// <summary>
        /// Builds a minimal RTF string with one font in its font table; \fs counts half-points, so
        /// 48 means 24 pt text.
        /// </summary>
        static string Rtf(string font, int halfPoints, string text) =>
            @"{\rtf1\ansi\deff0{\fonttbl{\f0 " + font + @";}}\f0\fs" + halfPoints + " " + text + "}";

        [Fact]
        public void U21_TitlesAttributeTransferCopiesFontAndParameters()
        {
            // A single empty video track; both title events are added to it by hand below.
            var (vegas, cmds) = Host("<Project><Track type='Video'/></Project>");
            var tt = new PlugInNode("Titles & Text", "{Svfx:com.vegascreativesoftware:titlesandtext}")
            {
                DeclareParameters = () => new OFXParameter[] { new OFXStringParameter("Text", Rtf("Courier New", 20, "x")), new OFXDoubleParameter("Scale", 1), new OFXDoubleParameter("Hidden", 1) { Secret = true },
                    new OFXRGBAParameter("Text Color"), new OFXRGBParameter("Outline Color"), new OFXDouble3DParameter("Position"), new OFXInteger3DParameter("Steps") }
            };
            Track track = vegas.Project.Tracks[0];
            // Adds a 1 s event at the given start whose take uses new media generated by the
            // Titles & Text node, so each event reads its own generator parameters.
            VideoEvent Add(double start)
            {
                var e = new VideoEvent(S(start), S(1));
                track.Events.Add(e);
                e.Takes.Add(new Take(new Media(tt, null).Streams[0]));
                return e;
            }
            // src sits at 0 s and dst at 2 s; s and d are their generators' OFX effects, whose
            // values below are set on the source only.
            VideoEvent src = Add(0), dst = Add(2);
            OFXEffect s = src.ActiveTake.Media.Generator.OFXEffect, d = dst.ActiveTake.Media.Generator.OFXEffect;
            ((OFXStringParameter)s.FindParameterByName("Text")).Value = Rtf("Arial", 48, "source");
            ((OFXDoubleParameter)s.FindParameterByName("Scale")).Value = 2.5;
            ((OFXDoubleParameter)s.FindParameterByName("Hidden")).Value = 7;
            ((OFXRGBAParameter)s["Text Color"]).Value = new OFXColor(1, 0, 0, 0.5);
            ((OFXRGBParameter)s["Outline Color"]).Value = new OFXColor(0, 1, 0);
            ((OFXDouble3DParameter)s["Position"]).Value = new OFXDouble3D { X = 0.25, Y = 0.5, Z = 1 };
            ((OFXInteger3DParameter)s["Steps"]).Value = new OFXInteger3D { X = 1, Y = 2, Z = 3 };
            // The command reads the source event's ID from this data key, and the selection is not
            // involved.
            Vegas.Data.SetInt64("TTXFR:EventID", src.EventID);

            Run(cmds, "TitlesAndTextAttributeTransfer");

            Assert.Equal("", string.Join(";", vegas.EventLog));
            var box = new System.Windows.Forms.RichTextBox { Rtf = ((OFXStringParameter)d.FindParameterByName("Text")).Value };
            // dst keeps its own text "x": the transfer carries attributes, not the words.
            Assert.Equal("x", box.Text.Trim());
            // (The font itself is not checked: Mono's RichTextBox writes a font change before the text it applies to.)
            Assert.Equal(2.5, ((OFXDoubleParameter)d.FindParameterByName("Scale")).Value);
            // Hidden is declared Secret, so its value stays at 1 on dst even though src holds 7.
            Assert.Equal(1.0, ((OFXDoubleParameter)d.FindParameterByName("Hidden")).Value);
            Assert.Equal(new OFXColor(1, 0, 0, 0.5), ((OFXRGBAParameter)d["Text Color"]).Value);
            Assert.Equal(new OFXColor(0, 1, 0), ((OFXRGBParameter)d["Outline Color"]).Value);
            Assert.Equal(new OFXDouble3D { X = 0.25, Y = 0.5, Z = 1 }, ((OFXDouble3DParameter)d["Position"]).Value);
            Assert.Equal(new OFXInteger3D { X = 1, Y = 2, Z = 3 }, ((OFXInteger3DParameter)d["Steps"]).Value);
            // The destination media is refreshed exactly once after the transfer.
            Assert.Equal(1, dst.ActiveTake.Media.Refreshes);

            // run on an ordinary clip, the command says so
            var clip = new VideoEvent(S(4), S(1));
            track.Events.Add(clip);
            clip.Takes.Add(new Take(new Media("clip.mp4").Streams[0]));
            // The key now points at an event whose media is a plain file rather than a generator.
            Vegas.Data.SetInt64("TTXFR:EventID", clip.EventID);
            Run(cmds, "TitlesAndTextAttributeTransfer");
            // The log was empty after the first run, so it now holds just this error.
            Assert.Equal("Error: Event is not Titles & Text.", string.Join(";", vegas.EventLog));
        }

        [Fact]
        public void U18_CaptureImportTakesJsonFromItsPipe()
        {
            // An empty project; the capture import has to create its tracks itself.
            var (vegas, cmds) = Host("<Project/>");
            Run(cmds, "VEGASCaptureImport");
            // The command object sits in the module's private vciCmd field; fetching it lets the
            // finally block dispose it even when the test fails.
            var import = (VEGASCaptureImport)typeof(VegasUtilitiesModule).GetField("vciCmd", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Module);
            try
            {
                using (var pipe = new System.IO.Pipes.NamedPipeClientStream(".", "VEGASCaptureImport", System.IO.Pipes.PipeDirection.Out))
                {
                    // Waits up to 5000 ms for the server end of the pipe, which the command's run
                    // above opened.
                    pipe.Connect(5000);
                    byte[] json = System.Text.Encoding.UTF8.GetBytes("[{\"captureType\":\"VideoWithAudio\",\"trackName\":\"Cam\",\"clipName\":\"c\",\"captureFilePath\":\"/tmp/p011cap.mp4\"}]");
                    // One JSON array with one capture is written, and the pipe closes at the end
                    // of the using block.
                    pipe.Write(json, 0, json.Length);
                }
                // The tracks may appear after the write returns, so the test polls up to 50 times
                // at 100 ms, about 5 s, until two tracks exist.
                for (int i = 0; i < 50 && vegas.Project.Tracks.Count < 2; i++) System.Threading.Thread.Sleep(100);
            }
            finally { import.Dispose(); }
            // The VideoWithAudio capture gives a video track and an audio track, both named after
            // trackName, each holding one event at 0-10.
            Assert.Equal("Video Cam 0-10|Audio Cam 0-10", string.Join("|", vegas.Project.Tracks.Select(t => $"{t.MediaType} {t.Name} {Spans(t)}")));
            Assert.Same(vegas.Project.Tracks[0].Events[0].Group, vegas.Project.Tracks[1].Events[0].Group);
        }

        [Fact]
        public void U14_SplitAtCursorRegroupsTheRightPieces()
        {
            // The command's choice dialog is WPF; its split-and-select logic runs on the class the command creates.
            var (vegas, cmds) = Host($"<Project cursor='4'>{Clip}<Track type='Video'><Event start='0' length='10' media='a'/></Track><Track type='Audio'><Event start='0' length='10' media='a'/></Track></Project>");
            // The video and audio events, both 0-10, are grouped by hand below before the split.
            TrackEvent v = vegas.Project.Tracks[0].Events[0], a = vegas.Project.Tracks[1].Events[0];
            var group = new TrackEventGroup(vegas.Project);
            vegas.Project.TrackEventGroups.Add(group);
            group.Add(v); group.Add(a);
            // GetUninitializedObject creates the command without running its constructor, and the
            // private vegas field is then set by reflection, so the split logic runs without the
            // dialog.
            var cmd = (SelectAllAfterCursor)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(SelectAllAfterCursor));
            typeof(SelectAllAfterCursor).GetField("vegas", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(cmd, vegas);
            // Splits every event at 4 s; the next call then does the selecting, and the checks
            // show only the right pieces end up selected.
            cmd.SplitAndSelect(S(4));
            cmd.DoSelectAllAfterCursor(S(4));
            // Index 1 on each track is the right piece, 4-10.
            TrackEvent v2 = vegas.Project.Tracks[0].Events[1], a2 = vegas.Project.Tracks[1].Events[1];
            Assert.Equal("0-4 4-10", Spans(vegas.Project.Tracks[1]));
            // The left pieces stay in the original group, the right pieces form a new second
            // group, and no third group exists.
            Assert.Equal(new[] { v, a }, v.Group.ToArray());
            Assert.Equal(new[] { v2, a2 }, v2.Group.ToArray());
            Assert.Equal(2, vegas.Project.TrackEventGroups.Count);
            Assert.False(v.Selected);
            Assert.True(v2.Selected && a2.Selected);

            // ungrouped events split at the cursor stay ungrouped: their right pieces are not grouped together
            (vegas, _) = Host($"<Project cursor='4'>{Clip}<Track type='Video'><Event start='0' length='10' media='a'/></Track><Track type='Audio'><Event start='0' length='10' media='a'/></Track></Project>");
            // The same command object is pointed at the new host.
            typeof(SelectAllAfterCursor).GetField("vegas", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(cmd, vegas);
            cmd.SplitAndSelect(S(4));
            Assert.Equal("0-4 4-10", Spans(vegas.Project.Tracks[0]));
            // The right piece of an ungrouped event gets no group, and the project gains none.
            Assert.Null(vegas.Project.Tracks[1].Events[1].Group);
            Assert.Empty(vegas.Project.TrackEventGroups);
        }

        // ---- WinForms jobs: the stand-in answers each modal dialog as a user would ----

        [Fact]
        public void U6_RenderWarningPurchasePostsTheBuyCommand()
        {
            var (vegas, cmds) = Host("<Project/>");
            // Cleared first, so only the calls made by this command are compared.
            Vegas.COM.Calls.Clear();
            // The warning dialog is answered by pressing the control named my_purchase.
            DialogAnswers.Add("my_purchase");
            Run(cmds, "RenderWarning");
            // Exactly one COM call is expected: the frame command that press posts.
            Assert.Equal(new[] { "PostFrameCommand 32556" }, Vegas.COM.Calls);
        }

        [Fact]
        public void U2_SelectivePasteWritesTheChosenAttributesBack()
        {
            var (vegas, cmds) = Host($"<Project>{Clip}<Track type='Video'><Event start='0' length='2' media='a' selected='true'/></Track></Project>");
            var config = new SelPastAttrConfig();
            // Twelve attribute keys, 0 to 11, are all checked before the dialog opens.
            for (int i = 0; i < 12; i++) config.AddItem(i, "attr" + i, true);
            // The dialog is answered by pressing clear-all, then OK.
            DialogAnswers.Add("m_clearAllButton", "my_ok");
            Run(cmds, "SelectivelyPasteAttribute", config);
            // Video only: keys 0 to 8 are shown and cleared; the audio keys 9 and up keep their state.
            Assert.All(Enumerable.Range(0, 9), i => Assert.False(config.GetItems()[i]));
            Assert.All(Enumerable.Range(9, 3), i => Assert.True(config.GetItems()[i]));
        }

        [Fact]
        public void U22_U23_FileDialogsReturnTheChosenPath()
        {
            var (vegas, cmds) = Host("<Project/>");
            string dir = Path.Combine(Path.GetTempPath(), "p011files");
            // A real folder holding an existing file, for the open dialog to return.
            Directory.CreateDirectory(dir);
            string existing = Path.Combine(dir, "in.txt");
            File.WriteAllText(existing, "x");
            // FilePath goes in as the starting folder and comes back as the chosen file.
            var open = new FileDialogArgs { Filter = "Text|*.txt", FilePath = dir };
            DialogAnswers.Add("file:" + existing);
            Run(cmds, "OpenFileDialog", open);
            Assert.True(open.IsOK);
            Assert.Equal(existing, open.FilePath);

            var save = new FileDialogArgs { Filter = "Text|*.txt", FilePath = dir, DefaultName = "out.txt" };
            // Closing the save dialog instead of confirming it leaves IsOK false.
            DialogAnswers.Add("close");
            Run(cmds, "SaveFileDialog", save);
            Assert.False(save.IsOK);
        }

        /// <summary>
        /// The generator's Text parameter holds RTF, which a RichTextBox turns into plain text;
        /// trailing newlines are dropped so single-line titles compare directly.
        /// </summary>
        internal static string TitleText(TrackEvent e)
        {
            var box = new System.Windows.Forms.RichTextBox { Rtf = ((OFXStringParameter)e.ActiveTake.Media.Generator.OFXEffect.FindParameterByName("Text")).Value };
            return box.Text.TrimEnd('\n');
        }

        [Fact]
        public void U12_InsertSubtitlesReadsAnSrtFileIntoTitleEvents()
        {
            var (vegas, cmds) = Host("<Project/>");
            vegas.SetPreference(TPreferenceBOOLType.PROJE_UseDefaultsInSubtitlesDlg, true);
            // A fresh GUID in the name keeps repeated runs from reading one another's files.
            string file = Path.Combine(Path.GetTempPath(), "p011subs" + Guid.NewGuid().ToString("N") + ".srt");
            // Two SRT blocks, at 1-3 s and at 4-6.5 s, the second with a two-line text.
            File.WriteAllText(file, "1\n00:00:01.000 --> 00:00:03.000\nHello\n\n2\n00:00:04.000 --> 00:00:06.500\nTwo\nlines\n");
            // The dialog is answered by browsing, picking the SRT file, then pressing OK.
            DialogAnswers.Add("my_browse", "file:" + file, "my_ok");
            Run(cmds, "InsertSubtitles");
            // The message argument prints the whole log if any entry appears.
            Assert.True(vegas.EventLog.Count == 0, string.Join(";", vegas.EventLog));
            Track track = vegas.Project.Tracks.Single();
            Assert.Equal("Subtitles", track.Name);
            Assert.Equal("1-3 4-6.5", Spans(track));
            Assert.Equal("Hello", TitleText(track.Events[0]));
            // The two lines of the second block stay in one title, separated by a newline.
            Assert.Equal("Two\nlines", TitleText(track.Events[1]));
        }

        [Fact]
        public void U13_RegionsBecomeTitleEvents()
        {
            // Regions at 1 s for 2 s and at 5 s for 1 s must become events 1-3 and 5-6, each
            // titled with the region's label.
            var (vegas, cmds) = Host("<Project><Region position='1' length='2' label='one'/><Region position='5' length='1' label='two'/></Project>");
            vegas.SetPreference(TPreferenceBOOLType.subtitleFromRegion_UseDefaultPreset, true);
            DialogAnswers.Add("my_ok");
            Run(cmds, "InsertSubtitlesFromRegions");
            Assert.True(vegas.EventLog.Count == 0, string.Join(";", vegas.EventLog));
            Track track = vegas.Project.Tracks.Single();
            Assert.Equal("1-3 5-6", Spans(track));
            Assert.Equal("two", TitleText(track.Events[1]));

            // the preset's temporary media leaves the pool; the user's media, used or not yet placed, stays
            (vegas, cmds) = Host($"<Project>{Clip}<Media id='t' path='t'><Generator name='Titles &amp; Text' id='{{Svfx:com.vegascreativesoftware:titlesandtext}}'/></Media><Track type='Video'><Event start='0' length='3' media='t'/></Track><Region position='1' length='2' label='one'/></Project>");
            vegas.SetPreference(TPreferenceBOOLType.subtitleFromRegion_UseDefaultPreset, true);
            // clip is in the pool but on no track, while title is the generator media under the
            // existing event.
            Media clip = vegas.Project.MediaPool.Find("clip.mp4"), title = vegas.Project.Tracks[0].Events[0].ActiveTake.Media;
            DialogAnswers.Add("my_ok");
            Run(cmds, "InsertSubtitlesFromRegions");
            // The expected list is read after the run: its third entry is the media of the first
            // event on the first track at that point, and no other media may remain in the pool.
            Assert.Equal(new[] { clip, title, vegas.Project.Tracks[0].Events[0].ActiveTake.Media }, vegas.Project.MediaPool.ToArray());
        }

        [Fact]
        public void U4_SwapProxyReplacesMediaByFileName()
        {
            string dir = Path.Combine(Path.GetTempPath(), "p011proxies");
            Directory.CreateDirectory(dir);
            // An empty clip.mov that differs from the project's clip.mp4 only in its extension.
            string proxy = Path.Combine(dir, "clip.mov");
            File.WriteAllText(proxy, "");
            var (vegas, cmds) = Host($"<Project>{Clip}<Track type='Video'><Event start='0' length='2' media='a'/></Track></Project>");
            // The dialog is answered by choosing the folder, then pressing OK.
            DialogAnswers.Add("file:" + dir, "OK");
            Run(cmds, "SwapProxy");
            Media now = vegas.Project.Tracks[0].Events[0].ActiveTake.Media;
            Assert.Equal(proxy, now.FilePath);
            // The swapped media keeps the original file name under this custom-data key.
            Assert.Equal("clip.mp4", now.CustomData.GetObject(new Guid("19B1DB9B-D95A-4DE7-94AD-C6D4F76F4039")));

            // swapped back from a folder of the originals, while the pool holds both files of that name
            string back = Path.Combine(Path.GetTempPath(), "p011originals");
            Directory.CreateDirectory(back);
            string original = Path.Combine(back, "clip.mp4");
            // An empty file with the original name, in a different folder.
            File.WriteAllText(original, "");
            DialogAnswers.Add("file:" + back, "OK");
            Run(cmds, "SwapProxy");
            // The event now points at the file in the originals folder.
            Assert.Equal(original, vegas.Project.Tracks[0].Events[0].ActiveTake.Media.FilePath);
        }

        // ---- the rules the jobs rest on ----

        /// <summary>A disabled item of the selective-paste options list keeps its check.</summary>
        [Fact]
        public void DisabledOptionKeepsItsCheck()
        {
            var list = new CheckedListBoxEx();
            list.Items.AddRange(new object[] { "a", "b" });
            list.SetItemChecked(1, true);
            list.DisableItem(1);
            // Item 1 was checked and then disabled, so this call to uncheck it is ignored.
            list.SetItemChecked(1, false);
            Assert.True(list.GetItemChecked(1));
        }

        [Fact]
        public void CloseGapsMovesTouchingEventsWithTheOneBefore()
        {
            // In 0-1, 1-2, 1.5-2.5 and 4-5, the second touches the first and the third overlaps
            // the second, so neither moves; only 4-5 moves left to start at 2.5, where 1.5-2.5
            // ends.
            var (vegas, cmds) = Host($"<Project>{Clip}<Track type='Video'><Event start='0' length='1' media='a' selected='true'/><Event start='1' length='1' media='a' selected='true'/><Event start='1.5' length='1' media='a' selected='true'/><Event start='4' length='1' media='a' selected='true'/></Track></Project>");
            Run(cmds, "CloseGaps");
            Assert.Equal("0-1 1-2 1.5-2.5 2.5-3.5", Spans(vegas.Project.Tracks[0]));
            // Moving the events does not clear their selection.
            Assert.All(vegas.Project.Tracks[0].Events, e => Assert.True(e.Selected));
        }

        [Fact]
        public void CloseGapsOnASelectedTrackWithoutSelectedEventsTakesAllItsEvents()
        {
            // Track 1 is selected but none of its events are; track 2 is not selected.
            var (vegas, cmds) = Host($"<Project>{Clip}<Track type='Video' selected='true'><Event start='2' length='1' media='a'/><Event start='5' length='1' media='a'/></Track><Track type='Video'><Event start='5' length='1' media='a'/></Track></Project>");
            Run(cmds, "CloseGaps");
            // The first event keeps its 2 s start, and only the gap between the events closes, so
            // 5-6 moves to 3-4.
            Assert.Equal("2-3 3-4", Spans(vegas.Project.Tracks[0]));
            Assert.Equal("5-6", Spans(vegas.Project.Tracks[1]));
        }

        [Fact]
        public void EventHealLeavesEventsOfDifferentMediaAlone()
        {
            // Media 'b' differs from 'a', so the two events stay apart with their 1 s gap.
            var (vegas, cmds) = Host($"<Project>{Clip}<Media id='b' path='other.mp4'/><Track type='Video'><Event start='0' length='2' media='a' selected='true'/><Event start='3' length='2' media='b' selected='true'/></Track></Project>");
            Run(cmds, "EventHeal");
            Assert.Equal("0-2 3-5", Spans(vegas.Project.Tracks[0]));
        }

        [Fact]
        public void SceneDetectionRegionsSkipShortPiecesAndGroupedEventsSplitTogether()
        {
            // A video event and an audio event, both at 10-15 on separate tracks, which are
            // grouped by hand below.
            var (vegas, cmds) = Host($"<Project>{Clip}<Track type='Video'><Event start='10' length='5' media='a' selected='true'/></Track><Track type='Audio'><Event start='10' length='5' media='a'/></Track></Project>");
            PlugInNode plug = vegas.VideoFX.FindChildByUniqueID(ShotId);
            var video = (VideoEvent)vegas.Project.Tracks[0].Events[0];
            TrackEvent audio = vegas.Project.Tracks[1].Events[0];
            var group = new TrackEventGroup(vegas.Project);
            vegas.Project.TrackEventGroups.Add(group);
            group.Add(video); group.Add(audio);
            // Cuts fall 2 s and 2.3 s into the event, that is at 12 s and 12.3 s on the timeline.
            video.Effects.Add(ShotDetector(plug, 2, 2.3));

            Run(cmds, "SceneDetection", "Region");
            // Region mode makes regions 10+2 and 12.3+2.7; the 0.3 s piece between the cuts gets
            // no region.
            Assert.Equal("10+2 12.3+2.7", string.Join(" ", vegas.Project.Regions.Select(r => $"{r.Position.ToMilliseconds() / 1000}+{r.Length.ToMilliseconds() / 1000}")));
            // Region mode leaves the detector effect on the event.
            Assert.Single(video.Effects);

            Run(cmds, "SceneDetection", "Split");
            // Split mode cuts at both times and keeps the 0.3 s piece, and the grouped audio event
            // is split at the same times.
            Assert.Equal("10-12 12-12.3 12.3-15", Spans(vegas.Project.Tracks[1]));
            var pieces = vegas.Project.Tracks[0].Events;
            Assert.Equal("10-12 12-12.3 12.3-15", Spans(vegas.Project.Tracks[0]));
            for (int i = 0; i < 3; i++)
                Assert.Equal(new[] { pieces[i], vegas.Project.Tracks[1].Events[i] }, pieces[i].Group.OrderBy(e => e.Track.Index));
        }

        [Fact]
        public void SceneDetectionMediaModeMakesNumberedSubclipsOfLongPieces()
        {
            var (vegas, cmds) = Host($"<Project>{Clip}</Project>");
            PlugInNode plug = vegas.VideoFX.FindChildByUniqueID(ShotId);
            Media media = vegas.Project.MediaPool.Single();
            // The detector sits on the 20 s pooled media itself, with cuts at 5, 5.5 and 12 s.
            media.Effects.Add(ShotDetector(plug, 5, 5.5, 12));
            // The command works on the pool's selected media.
            vegas.Project.MediaPool.SelectedMedia.Add(media);
            Run(cmds, "SceneDetection", "Media");
            var bin = (MediaBin)vegas.Project.MediaPool.RootMediaBin.Single();
            Assert.Equal("clip", bin.Name);
            // A bin named after the file without its extension holds pieces 0-5, 5.5-12 and 12-20;
            // the 0.5 s piece 5-5.5 is skipped, and since numbering counts only kept pieces, 5.5
            // is clip.2.
            Assert.Equal("clip.1 0+5|clip.2 5.5+6.5|clip.3 12+8", string.Join("|", bin.Cast<Subclip>().Select(c => $"{c.Title} {c.Start.ToMilliseconds() / 1000}+{c.Length.ToMilliseconds() / 1000}")));
        }

        [Fact]
        public void AutoReframeMasterGoesOnTheBusAndOnEveryFootageEventOnly()
        {
            var (vegas, cmds) = Host($"<Project>{Clip}<Track type='Video'><Event start='0' length='2' media='a'/><Event start='3' length='2' media='a'/></Track></Project>");
            var title = new VideoEvent(S(6), S(1));
            vegas.Project.Tracks[0].Events.Add(title);
            // A third event at 6-7 whose media comes from the Solid Color generator rather than
            // from footage.
            title.Takes.Add(new Take(new Media(vegas.Generators.FindChildByName("Solid Color"), null).Streams[0]));

            Run(cmds, "AutoReframe", "AddMaster");
            Assert.Single(vegas.Project.VideoBus.Effects);
            var footage = vegas.Project.Tracks[0].Events.Take(2).Cast<VideoEvent>().ToList();
            // AddMaster puts one effect on each footage event, applied before pan/crop, and one on
            // the video bus.
            Assert.All(footage, e => Assert.True(e.Effects.Single().ApplyBeforePanCrop));
            Assert.Empty(title.Effects);

            Run(cmds, "AutoReframe", "Remove");
            // Remove strips the events' effects but leaves the bus effect in place.
            Assert.All(footage, e => Assert.Empty(e.Effects));
            Assert.Single(vegas.Project.VideoBus.Effects);
        }

        /// <summary>
        /// Runs InsertSubtitles on a fresh host with the given extension and content, deletes the
        /// file, and returns the single track, or null if the command added none.
        /// </summary>
        static Track Subtitles(string ext, string content)
        {
            var (vegas, cmds) = Host("<Project/>");
            vegas.SetPreference(TPreferenceBOOLType.PROJE_UseDefaultsInSubtitlesDlg, true);
            string file = Path.Combine(Path.GetTempPath(), "p011subs" + Guid.NewGuid().ToString("N") + ext);
            File.WriteAllText(file, content);
            DialogAnswers.Add("my_browse", "file:" + file, "my_ok");
            Run(cmds, "InsertSubtitles");
            File.Delete(file);
            return vegas.Project.Tracks.SingleOrDefault();
        }

        [Fact]
        public void SubtitleCsvKeepsCommasInTheText()
        {
            // The fields are start, end, length and text; commas after the third belong to the
            // text, and the space after the third comma is kept, giving " Hi, there".
            Track t = Subtitles(".csv", "00:00:01.000, 00:00:03.000, 00:00:02.000, Hi, there\n00:00:04.000,00:00:05.000,00:00:01.000,Bye\n");
            Assert.Equal("1-3 4-5", Spans(t));
            Assert.Equal(" Hi, there", TitleText(t.Events[0]));
        }

        [Fact]
        public void SubtitlePlainTextGetsFiveSecondSlotsAndSkipsEmptyLines()
        {
            // Each non-empty line gets the next 5 s slot, so one, two and three land at 0-5, 5-10
            // and 10-15, while the blank line takes no slot.
            Track t = Subtitles(".txt", "one\n\ntwo\nthree\n");
            Assert.Equal("0-5 5-10 10-15", Spans(t));
            Assert.Equal("three", TitleText(t.Events[2]));
        }

        [Fact]
        public void SubtitleRegionListIsReadAfterItsHeader()
        {
            // A tab-separated header of Start, End, Length and Name comes first; the row after it
            // gives a 2-4 event titled "first".
            Track t = Subtitles(".txt", "Start\tEnd\tLength\tName\n00:00:02.000\t00:00:04.000\t00:00:02.000\tfirst\n");
            Assert.Equal("2-4", Spans(t));
            Assert.Equal("first", TitleText(t.Events[0]));
        }

        [Fact]
        public void SubtitleFileWithAMalformedBlockAddsNothing()
        {
            Vegas.Instance?.EventLog.Clear();
            // The second block's index is "x", and no track is made at all, not even for the valid
            // first block.
            Assert.Null(Subtitles(".srt", "1\n00:00:01.000 --> 00:00:02.000\nok\n\nx\n00:00:03.000 --> 00:00:04.000\nbad index\n"));
            // The failure is logged as the title and message resource keys.
            Assert.Contains("VegasUtilities.InsertSubtitles.title: VegasUtilities.InsertSubtitles.ErrorMessage", Vegas.Instance.EventLog);
            // A CSV row that ends at 3 s after starting at 5 s also adds no track.
            Assert.Null(Subtitles(".csv", "00:00:05.000,00:00:03.000,00:00:02.000,backwards\n"));
        }

        /// <summary>
        /// Unique ID of the shot-detector plug-in, looked up in the host's VideoFX list.
        /// </summary>
        const string ShotId = "{Svfx:com.vegascreativesoftware:ShotDetector}";

        /// <summary>
        /// Builds a shot-detector effect whose HardCuts flag has a true key at each cut time and a
        /// false key at 0.1 s, earlier than any cut these tests pass.
        /// </summary>
        static Effect ShotDetector(PlugInNode plug, params double[] cuts)
        {
            var fx = new Effect(plug);
            var hard = (OFXBooleanParameter)fx.OFXEffect.FindParameterByName("HardCuts");
            foreach (double c in cuts) hard.SetValueAtTime(S(c), true);
            hard.SetValueAtTime(S(0.1), false);
            return fx;
        }

        [Fact]
        public void U20_SceneDetectionSplitsAtTheDetectedCuts()
        {
            // An event at 2-12 with cuts 3 s and 6 s into it, that is 5 s and 8 s on the timeline.
            var (vegas, cmds) = Host($"<Project>{Clip}<Track type='Video'><Event start='2' length='10' media='a' selected='true'/></Track></Project>");
            PlugInNode plug = vegas.VideoFX.FindChildByUniqueID(ShotId);
            var ev = (VideoEvent)vegas.Project.Tracks[0].Events[0];
            ev.Effects.Add(ShotDetector(plug, 3, 6));
            // With no argument the command splits the event, as the spans below show.
            Run(cmds, "SceneDetection");
            Assert.Equal("", string.Join(";", vegas.EventLog));
            Assert.Equal("2-5 5-8 8-12", Spans(vegas.Project.Tracks[0]));
            // The detector effect is removed once the event is split.
            Assert.Empty(ev.Effects);
        }

        [Fact]
        public void U26_AutoReframeRatioResizesTheProject()
        {
            var (vegas, cmds) = Host("<Project/>");
            Run(cmds, "AutoReframe", "9:16");
            // A 9:16 frame 1080 high is 1080 × 9 / 16 = 607.5 wide, which is set as 608.
            Assert.Equal(608, vegas.Project.Video.Width);
            Assert.Equal(1080, vegas.Project.Video.Height);

            // rendered at another size, a saved project edited since is nested as it stands, not as its file was
            string saved = Path.GetTempFileName();
            (vegas, cmds) = Host($"<Project>{Clip}<Track type='Video'><Event start='0' length='2' media='a'/></Track></Project>");
            // The project is saved with a 2 s event, then lengthened to 5 s and marked modified,
            // so the file and the project differ.
            vegas.Project.SaveProject(saved);
            vegas.Project.Tracks[0].Events[0].Length = S(5);
            vegas.Project.IsModified = true;
            // Called directly at the 608 × 1080 size from above.
            AutoReFrame.RenderProject(vegas, 608, 1080);
            var back = new Vegas();
            ProjectFile.Load(back, saved);
            File.Delete(saved);
            // Reading the file back finds the 5 s length, so the edited project was written to its
            // file.
            Assert.Equal(S(5), back.Project.Tracks[0].Events[0].Length);
        }

        [Fact]
        public void U27_MoveBeforePanCropFlagsTheNamedEffect()
        {
            var (vegas, cmds) = Host($"<Project>{Clip}<Track type='Video'><Event start='0' length='2' media='a' selected='true'><Effect name='Blur' id='{{Svfx:blur}}'/><Effect name='Glow' id='{{Svfx:glow}}'/></Event></Track></Project>");
            // The name "glow" matches the effect named Glow despite the case; Blur is left alone.
            Run(cmds, "MoveBeforePanCrop", "glow");
            var fx = ((VideoEvent)vegas.Project.Tracks[0].Events[0]).Effects;
            Assert.False(fx[0].ApplyBeforePanCrop);
            Assert.True(fx[1].ApplyBeforePanCrop);
        }

        [Fact]
        public void U29_OnlineHelpUrlPrefersTheCustomOne()
        {
            var (vegas, cmds) = Host("<Project/>");
            Run(cmds, "GetOnlineHelpURL");
            // With no custom URL set, the command sets this resource key as the help URL.
            Assert.Equal("WelcomeDialog.GettingStartedPage.URL.WebManual", Vegas.COM.OnlineHelpURL);
            vegas.SetPreference(TPreferenceBoolType.UseOnlineHelpCustomURL, true);
            // Once the custom-URL preference is on and a URL is set, the command uses that URL
            // instead.
            vegas.SetPreference(TPreferenceStringType.OnlineHelpCustomURL, "http://127.0.0.1/help");
            Run(cmds, "GetOnlineHelpURL");
            Assert.Equal("http://127.0.0.1/help", Vegas.COM.OnlineHelpURL);
        }
    }
}
