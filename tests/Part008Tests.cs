/*
 * Tests the colour-grading bridge class Validation, which attaches a grading plug-in effect at
 * event, track, media or bus level, and tests the LUT lists built from folders of .cube files.
 * Each test starts from a fresh host with one video track holding one unselected event, and a
 * grading plug-in that declares a fixed set of parameters. The setters take the host and a level
 * and report whether the write was accepted. The getters take only a name and read the effect that
 * the last attach stored in static state, so tests attach before reading and reset that state
 * around each run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using CalsaVel.Vegas;
using CalsaVel.Vegas.ColorGradingPanel;
using CalsaVel.Vegas.ColorGradingPanel.ColorCurves;
using CalsaVel.Vegas.ColorGradingPanel.Controls;
using Xunit;

namespace Tests
{
    /// <summary>The bridge keeps its effect in static fields and media register in the open pool: run alone.</summary>
    [CollectionDefinition("Part008", DisableParallelization = true)]
    public class Part008Collection { }

    /// <summary>
    /// G2: the grading-effect bridge (Validation) attaches, finds and removes the effect at each
    /// level and writes and reads each kind of parameter; G3: LUT lists from a folder of .cube files.
    /// </summary>
    [Collection("Part008")]
    public class Part008Tests : IDisposable
    {
        /// <summary>
        /// Default curve text: a point count followed by six numbers per point, here 2 and then
        /// twelve values.
        /// </summary>
        const string Identity = "2:0:0:0:0:0.33:0.33:1:1:-0.33:-0.33:0:0";
        readonly Vegas vegas = new Vegas();
        readonly VideoTrack track = new VideoTrack(0, "V1");
        readonly VideoEvent ev = new VideoEvent(Timecode.FromSeconds(0), Timecode.FromSeconds(4));
        readonly Media media = new Media("clip.mp4");

        public Part008Tests()
        {
            // Validation keeps its effect, owner and success flag in static fields, so each test
            // clears them first, and Dispose clears them again.
            Validation.Reset();
            // The grading plug-in is found by its unique ID, and its declared parameters are fixed
            // here: one of each kind the bridge reads, the curve Wcurve starting at Identity, and
            // six ColorWheel_Lift channels ending _R, _G, _B, _U, _V and _Y that the RGB getter
            // reads as one group.
            var grading = vegas.VideoFX.FindChildByUniqueID(Validation.FXID_COLORGRADING);
            grading.DeclareParameters = () => new OFXParameter[]
            {
                new OFXDoubleParameter("brightness"), new OFXIntegerParameter("quality", 1),
                new OFXBooleanParameter("cameraLut_Bypass"), new OFXStringParameter("cameraLut_Preset_ComboBox"),
                new OFXChoiceParameter("colorSpace", "Rec709", "ACEScct", "LogC"), new OFXStringParameter("Wcurve", Identity),
            }.Concat(new[] { "_R", "_G", "_B", "_U", "_V", "_Y" }.Select(c => new OFXDoubleParameter("ColorWheel_Lift" + c))).ToArray();
            // The event is added unselected, and the event-level tests select it themselves; the
            // first assertion of the selection test relies on it staying unselected.
            vegas.Project.Tracks.Add(track);
            track.Events.Add(ev);
        }

        public void Dispose() => Validation.Reset();

        /// <summary>
        /// Resolves the effect for a level through a new bridge; the result is null when the level
        /// has no target or the plug-in is missing.
        /// </summary>
        Effect Attach(Validation.FxLevels level) => new Validation(vegas, level).ValidationLevel();

        /// <summary>
        /// SingleOrDefault throws if an owner carries two grading effects, so each use also checks
        /// that no duplicate was added.
        /// </summary>
        static Effect Grading(Effects effects) => effects.SingleOrDefault(e => e.PlugIn.UniqueID == Validation.FXID_COLORGRADING);

        [Fact]
        public void G1_PanelCommandIsOfferedInTheViewMenu()
        {
            // The holder is initialised with the host and must then offer exactly one command,
            // whose display name is expected as the key text itself.
            var holder = new ColorGradingHolder();
            holder.InitializeModule(vegas);
            var command = holder.GetCustomCommands().Cast<CustomCommand>().Single();
            Assert.Equal("ColorGradingGuiCommand", command.Name);
            Assert.Equal(CommandCategory.View, command.Category);
            Assert.Equal("ColorGradingTools.Title", command.DisplayName);
        }

        [Fact]
        public void G2_EventLevel_AddsOnceInAnUndoStep_ThenFindsAndRemoves()
        {
            ev.Selected = true;
            Effect added = Attach(Validation.FxLevels.Event);
            Assert.Same(added, Grading(ev.Effects));
            // The effect is added inside an undo block whose label ends up in the test log.
            Assert.Contains("ColorGrading.AddColorGrading", UndoBlock.Log);
            Assert.Same(ev, Validation._effectOwner);
            Assert.True(Validation._validationSuccessed);

            // Clearing the static state makes the second attach look up the effect on the event
            // again; the single effect shows it was found rather than added twice.
            Validation.Reset();
            Assert.Same(added, Attach(Validation.FxLevels.Event));
            Assert.Single(ev.Effects);

            // Removal through a fresh bridge empties the event and clears the static effect.
            new Validation(vegas, Validation.FxLevels.Event).RemoveColorGrading();
            Assert.Empty(ev.Effects);
            Assert.Null(Validation._effect);
        }

        [Fact]
        public void G2_EventLevel_NeedsExactlyOneSelectedVideoEventAndThePlugIn()
        {
            // No event is selected yet, so nothing is attached.
            Assert.Null(Attach(Validation.FxLevels.Event));

            ev.Selected = true;
            // Two selected video events are refused as well, and the first event gets no effect.
            var second = new VideoEvent(Timecode.FromSeconds(5), Timecode.FromSeconds(1)) { Selected = true };
            track.Events.Add(second);
            Assert.Null(Attach(Validation.FxLevels.Event));
            Assert.Empty(ev.Effects);

            second.Selected = false;
            // With one event selected but the plug-in removed from the host's video FX list,
            // attaching fails and the success flag stays false.
            vegas.VideoFX.Children.Clear();
            Assert.Null(Attach(Validation.FxLevels.Event));
            Assert.False(Validation._validationSuccessed);
        }

        [Fact]
        public void G2_TrackLevel_UsesTheFirstSelectedTrack()
        {
            // A selected audio track ahead of it cannot hold the video effect and is passed over.
            var audioTrack = new AudioTrack(1, "A1") { Selected = true };
            vegas.Project.Tracks.Add(audioTrack);
            // V1 is not selected, so V2 is the first selected video track and takes the effect.
            var other = new VideoTrack(2, "V2") { Selected = true };
            vegas.Project.Tracks.Add(other);
            Effect added = Attach(Validation.FxLevels.Track);
            Assert.Same(added, Grading(other.Effects));
            Assert.Empty(track.Effects);
            Assert.Empty(audioTrack.Effects);

            new Validation(vegas, Validation.FxLevels.Track).RemoveColorGrading();
            Assert.Empty(other.Effects);
        }

        [Fact]
        public void G2_MediaLevel_UsesTheFirstSelectedMediaWithVideo()
        {
            // The .wav media is refused and gets no effect; once the selection is replaced by the
            // .mp4 media, attaching succeeds.
            var audio = new Media("voice.wav");
            vegas.Project.MediaPool.SelectedMedia.Add(audio);
            Assert.Null(Attach(Validation.FxLevels.Media));
            Assert.Empty(audio.Effects);

            vegas.Project.MediaPool.SelectedMedia.Clear();
            vegas.Project.MediaPool.SelectedMedia.Add(media);
            Assert.Same(Attach(Validation.FxLevels.Media), Grading(media.Effects));
            new Validation(vegas, Validation.FxLevels.Media).RemoveColorGrading();
            Assert.Empty(media.Effects);
        }

        [Fact]
        public void G2_BusLevel_UsesTheVideoBus()
        {
            // There is exactly one video bus and one audio bus; only the video bus receives the
            // effect and is recorded as its owner.
            BusTrack videoBus = vegas.Project.BusTracks.Single(b => b.MediaType == MediaType.Video);
            Effect added = Attach(Validation.FxLevels.BusTrack);
            Assert.Same(added, Grading(videoBus.Effects));
            Assert.Same(videoBus, Validation._effectOwner);
            Assert.Empty(vegas.Project.BusTracks.Single(b => b.MediaType == MediaType.Audio).Effects);

            new Validation(vegas, Validation.FxLevels.BusTrack).RemoveColorGrading();
            Assert.Empty(videoBus.Effects);
        }

        [Fact]
        public void G2_NumberBoolAndChoiceParameters_AreWrittenAndReadBack()
        {
            ev.Selected = true;
            var level = Validation.FxLevels.Event;
            // The setters run before Attach and find the target from the host and level
            // themselves; the Attach that follows stores the same effect so the name-only getters
            // can read it.
            Assert.True(Validation.SetParameterValue("brightness", 0.25, vegas, level));
            Assert.True(Validation.SetIntegerParameterValue("quality", 3, vegas, level));
            Validation.SetBoolParameter("cameraLut_Bypass", true, vegas, level);
            Assert.True(Validation.SetChoiceParameterValue("colorSpace", 2, vegas, level));
            Attach(level);

            Assert.Equal(0.25, Validation.GetDoubleParameter("brightness"));
            Assert.Equal(3, Validation.GetIntegerParameter("quality"));
            Assert.True(Validation.GetBooleanParameter("cameraLut_Bypass"));
            Assert.Equal(2, Validation.GetChoiceParameter("colorSpace"));
            // Index 2 names the third declared option, LogC, after Rec709 and ACEScct.
            Assert.Equal("LogC", ((OFXChoiceParameter)Grading(ev.Effects).OFXEffect.FindParameterByName("colorSpace")).Value.Name);

            // Wrong kind, unknown name and a choice out of range are refused.
            Assert.False(Validation.SetIntegerParameterValue("brightness", 1, vegas, level));
            Assert.False(Validation.SetParameterValue("missing", 1, vegas, level));
            // With three options the valid indices are 0 to 2, so 3 is refused and the stored
            // index stays 2.
            Assert.False(Validation.SetChoiceParameterValue("colorSpace", 3, vegas, level));
            Assert.Equal(2, Validation.GetChoiceParameter("colorSpace"));
        }

        [Fact]
        public void G2_Getters_GiveDefaultsBeforeAnEffectIsResolved()
        {
            // Before any attach, the double getter gives NaN, the integer getter its supplied
            // default, the RGB getter nothing, and the curve getter null text that counts as
            // default; a blank name throws.
            Assert.True(double.IsNaN(Validation.GetDoubleParameter("brightness")));
            Assert.Equal(7, Validation.GetIntegerParameter("quality", 7));
            Assert.Empty(Validation.GetRGBParameterValue("ColorWheel_Lift"));
            Assert.Equal((null, true), Validation.GetCurveParameterValue("Wcurve"));
            Assert.Throws<ArgumentNullException>(() => Validation.GetDoubleParameter(" "));
        }

        [Fact]
        public void G2_StringParameter_TakesBlankOrAnExistingPathOnly()
        {
            ev.Selected = true;
            var level = Validation.FxLevels.Event;
            // A real file is written under a unique temp name, because a missing path is refused;
            // the finally block deletes it.
            string lut = Path.Combine(Path.GetTempPath(), "p008_" + Guid.NewGuid().ToString("N") + ".cube");
            File.WriteAllText(lut, "LUT_3D_SIZE 2\n");
            try
            {
                Assert.True(Validation.SetStringParameterValue("cameraLut_Preset_ComboBox", lut, vegas, level));
                // With the trailing true argument, a path to no file is refused while the existing
                // file is accepted.
                Assert.False(Validation.SetStringParameterValue("cameraLut_Preset_ComboBox", lut + ".missing", vegas, level, true));
                Assert.True(Validation.SetStringParameterValue("cameraLut_Preset_ComboBox", lut, vegas, level, true));
                Attach(level);
                Assert.Equal(lut, Validation.GetStringParameter("cameraLut_Preset_ComboBox"));
                // The LUT read back is named after the file without its extension.
                LUT asLut = Validation.GetStringParameterValueAsLUT("cameraLut_Preset_ComboBox");
                Assert.Equal(Path.GetFileNameWithoutExtension(lut), asLut.Name);

                // A blank value is accepted and reads back as no LUT.
                Assert.True(Validation.SetStringParameterValue("cameraLut_Preset_ComboBox", " ", vegas, level));
                Assert.Null(Validation.GetStringParameterValueAsLUT("cameraLut_Preset_ComboBox"));
            }
            finally { File.Delete(lut); }
        }

        [Fact]
        public void G2_RGBParameter_IsReadAsRGBUVY()
        {
            ev.Selected = true;
            var level = Validation.FxLevels.Event;
            // Each channel is written on its own, and all six are read back as floats in the order
            // R, G, B, U, V, Y.
            double[] values = { 0.1, 0.2, 0.3, -0.4, 0.5, 0.6 };
            string[] suffixes = { "_R", "_G", "_B", "_U", "_V", "_Y" };
            for (int i = 0; i < 6; i++)
                Assert.True(Validation.SetParameterValue("ColorWheel_Lift" + suffixes[i], values[i], vegas, level));
            Attach(level);
            Assert.Equal(values.Select(v => (float)v), Validation.GetRGBParameterValue("ColorWheel_Lift"));
        }

        [Fact]
        public void G2_Curve_IdentityInAnotherFormCountsAsDefault_ABentCurveDoesNot()
        {
            ev.Selected = true;
            var level = Validation.FxLevels.Event;
            // identity3 is the same diagonal with a middle point added; bent differs from Identity
            // only in its third value.
            const string identity3 = "3:0:0:0:0:0.25:0.25:0.5:0.5:-0.1:-0.1:0.1:0.1:1:1:-0.25:-0.25:0:0";
            const string bent = "2:0:0.1:0:0:0.33:0.33:1:1:-0.33:-0.33:0:0";

            // The editor's untouched diagonal, written with other tangent lengths than the default.
            string diagonal = CurveText.Of(CurveText.Identity());
            // The first value of each pair is the write's success; both the 0.25 form and the
            // three-point form are stored and read back as written, not replaced by Identity.
            Assert.Equal("2:0:0:0:0:0.25:0.25:1:1:-0.25:-0.25:0:0", diagonal);
            Assert.Equal((true, true), Validation.SetCurveParameterValue("Wcurve", diagonal, vegas, level));
            Assert.Equal((diagonal, true), Validation.GetCurveParameterValue("Wcurve"));
            Assert.Equal((true, true), Validation.SetCurveParameterValue("Wcurve", identity3, vegas, level));
            Assert.Equal((identity3, true), Validation.GetCurveParameterValue("Wcurve"));

            // The second value tells whether the curve being written is equivalent to the default.
            Assert.Equal((true, false), Validation.SetCurveParameterValue("Wcurve", bent, vegas, level));
            Assert.Equal((bent, false), Validation.GetCurveParameterValue("Wcurve"));

            // Writing curve text to the double parameter brightness fails, and the second value
            // still reports true.
            Assert.Equal((false, true), Validation.SetCurveParameterValue("brightness", bent, vegas, level));
        }

        [Fact]
        public void G1_CurvesAreReadBackAsTheEditorsPoints_NoneWithoutAnEffect()
        {
            ev.Selected = true;
            var level = Validation.FxLevels.Event;
            // Three points of six numbers each; Of turns them into curve text, and Read parses
            // Wcurve back into the same arrays.
            var dots = new[] { new[] { 0, 1, 0, 0, 0.25, -0.125 }, new[] { 0.5, 0.25, 0.125, 0.0625, 0.125, -0.0625 }, new[] { 1, 0, 0.25, 0.125, 0, 0 } };
            Assert.True(Validation.SetCurveParameterValue("Wcurve", CurveText.Of(dots), vegas, level).Success);
            Attach(level);

            Assert.Equal(dots, CurveText.Read("Wcurve"));
            // Rcurve was never declared, so reading it gives no points; after Reset no effect is
            // resolved, and Wcurve gives none either.
            Assert.Empty(CurveText.Read("Rcurve"));
            Validation.Reset();
            Assert.Empty(CurveText.Read("Wcurve"));
        }

        [Fact]
        public void G3_LutFolder_SplitsCameraLutsFromNumberedLooks()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "p008_luts_" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                // The stale entry is dropped and notes.txt is skipped. Named files go to the
                // camera list, sorted and with underscores shown as spaces. 5.cube and 12.cube go
                // to the look list, behind a first entry that has a label key and an empty path.
                foreach (string name in new[] { "Zeta_Log_to_709.cube", "5.cube", "Alpha_SLog3.cube", "12.cube", "notes.txt" })
                    File.WriteAllText(Path.Combine(folder, name), "LUT_3D_SIZE 2\n");
                var cameraLuts = new ObservableCollection<LUT> { new LUT("stale", "") };
                var lookLuts = new ObservableCollection<LUT>();

                LUT.AddLutsFromPath(folder, cameraLuts, lookLuts);

                Assert.Equal(new[] { "Alpha SLog3", "Zeta Log to 709" }, cameraLuts.Select(l => l.Name));
                Assert.Equal(Path.Combine(folder, "Alpha_SLog3.cube"), cameraLuts[0].Path);
                Assert.Equal("VegasUtilities.AutoSave.None", lookLuts[0].Name);
                Assert.Equal("", lookLuts[0].Path);
                // The look titles are sorted here because their order in the list is not asserted.
                Assert.Equal(new[] { "Losing Private Brian", "Winter is Coming" }, lookLuts.Skip(1).Select(l => l.Name).OrderBy(n => n));

                // A selected LUT stored under its file name is found under its display name.
                Assert.Equal(1, new LUT("Zeta_Log_to_709", "").FirstIndexInCollection(cameraLuts));
                Assert.Equal(-1, new LUT("Other", "").FirstIndexInCollection(cameraLuts));

                // The empty 99.cube joins the camera list and sorts before the letter names; the
                // list holds exactly three entries, so the second call replaces its content
                // instead of appending.
                File.WriteAllText(Path.Combine(folder, "99.cube"), "");
                LUT.AddLutsFromPath(folder, cameraLuts, lookLuts);
                Assert.Equal(new[] { "99", "Alpha SLog3", "Zeta Log to 709" }, cameraLuts.Select(l => l.Name));
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void G3_LutList_UsesThumbnailsBesideTheFilesAndRenamesNumberedLooks()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "p008_luts_" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                foreach (string name in new[] { "b_look.cube", "b_look.png", "a_look.cube", "7.cube" })
                    File.WriteAllText(Path.Combine(folder, name), "");

                // This overload returns one sorted list of the .cube files. Each entry gets the
                // .png that shares its base name as thumbnail, or else the supplied default; the
                // .png itself is not listed.
                ObservableCollection<LUT> luts = LUT.AddLutsFromPath(folder, "default.png");

                Assert.Equal(new[] { "7", "a look", "b look" }, luts.Select(l => l.Name));
                Assert.Equal(new[] { "default.png", "default.png", Path.Combine(folder, "b_look.png") }, luts.Select(l => l.ThumbLUT));
                // RenameTitle gives the numbered look 7 a display title and leaves the named looks
                // unchanged.
                Assert.Equal(new[] { "Nade Gunner", "a look", "b look" }, LUT.RenameTitle(luts).Select(l => l.Name));
            }
            finally { Directory.Delete(folder, true); }
        }
    }
}
