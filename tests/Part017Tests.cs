/*
 * Tests for the motion-tracking module and the helpers it rests on. Most tests load one example
 * project through Open, run a named module command through Run, and read the resulting effect
 * parameters by name with P at times from S. The transfer tests call CopyMotionTracks directly
 * with the four corner parameters of the tracker on the second track's media. The last tests need
 * no project: they cover the native homography routines, anchor text encoding and fitting, and the
 * JSON mask decoder.
 */
using System;
using System.IO;
using System.Linq;
using CalsaVel.Vegas;
using MotionTrackWindow;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test here loads a new host, so tests in this collection do not run in parallel.
    /// </summary>
    [CollectionDefinition("Part017", DisableParallelization = true)]
    public class Part017Collection { }

    /// <summary>017 motion tracking: M2, M3, M5 through the module's commands, M6 transfers, and the rules they rest on.</summary>
    [Collection("Part017")]
    public class Part017Tests
    {
        /// <summary>
        /// Unique ID of the bezier mask plug-in; tests pick the mask effect out of an event's chain
        /// by comparing against it.
        /// </summary>
        const string BzId = "{Svfx:com.vegascreativesoftware:bzmasking}";

        /// <summary>The example project: a selected event with smart-mask and planar-tracker shapes, a keyed tracker on another clip, bezier mask and PiP targets.</summary>
        static Vegas Open()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "examples", "motiontracking.xml"))) dir = Path.GetDirectoryName(dir);
            var vegas = new Vegas();
            ProjectFile.Load(vegas, Path.Combine(dir, "examples", "motiontracking.xml"));
            return vegas;
        }

        static void Run(Vegas vegas, string name, string arg = null)
        {
            var module = new MotionTrackingHolder();
            module.InitializeModule(vegas);
            // A new module is initialised on every run. Single throws unless exactly one command
            // has the given name. A null arg sends EventArgs.Empty; a given one is wrapped in
            // CustomScriptArgs.
            module.GetCustomCommands().Cast<CustomCommand>().Single(c => c.Name == name).Invoke(arg == null ? EventArgs.Empty : new CustomScriptArgs(arg));
        }

        static VideoEvent Event(Vegas vegas, int track) => (VideoEvent)vegas.Project.Tracks[track].Events[0];
        /// <summary>
        /// Casts whatever FindParameterByName returns, so asking for a parameter as the wrong type
        /// fails with an invalid cast inside the test.
        /// </summary>
        static T P<T>(Effect fx, string name) where T : OFXParameter => (T)fx.OFXEffect.FindParameterByName(name);
        static Timecode S(double s) => Timecode.FromSeconds(s);

        [Fact]
        public void M2_SmartMaskShapesBecomeKeyedBezierMasks()
        {
            Vegas vegas = Open();
            Run(vegas, "CopyShapeToBzMask");
            VideoEvent ev = Event(vegas, 0);
            // The new mask is appended at the end of the chain, while the chain's first effect
            // stays in place and is switched to bypass.
            Effect bz = ev.Effects.Last();
            Assert.Equal(BzId, bz.PlugIn.UniqueID);
            Assert.True(ev.Effects[0].Bypass);
            // Both source shapes get their own slot, suffixes _0 and _1, each enabled and animated
            // with two anchor keyframes.
            for (int n = 0; n < 2; n++)
            {
                Assert.True(P<OFXBooleanParameter>(bz, "Enable_" + n).Value);
                Assert.True(P<OFXBooleanParameter>(bz, "CurveAnimation_" + n).Value);
                Assert.Equal(4, P<OFXChoiceParameter>(bz, "ModeTrk_" + n).Value.Index);
                Assert.Equal(3, P<OFXChoiceParameter>(bz, "Type_" + n).Value.Index);
                Assert.Equal(2, P<OFXCustomParameter>(bz, "AnchorList_" + n).Keyframes.Count);
            }
            // the second shape moves right by 0.05 between the keyframes; its box includes the handles
            Assert.Equal(0.75, P<OFXDouble2DParameter>(bz, "Location_1").GetValueAtTime(S(1)).X, 6);
            Assert.Equal(0.14, P<OFXDoubleParameter>(bz, "Width_1").GetValueAtTime(S(1)), 6);
        }

        [Fact]
        public void M3_PlanarTrackerKeyframesBecomeBezierMaskKeyframes()
        {
            Vegas vegas = Open();
            Run(vegas, "mocha_applyBezierMasks");
            Effect bz = Event(vegas, 0).Effects.Single(f => f.PlugIn.UniqueID == BzId);
            var anchors = P<OFXCustomParameter>(bz, "AnchorList_0").Keyframes;
            // a key per source keyframe, each emptied again one frame later
            Assert.Equal(new long[] { 0, 1, S(1).FrameCount, S(1).FrameCount + 1 }, anchors.Select(k => k.Time.FrameCount));
            // At 1 s the key holds four decoded anchors, and the key one frame later decodes to
            // none, so each shape key is closed again right after it.
            Assert.Equal(4, Utilities.DecodeAnchorData4BzmaskingPlugin(anchors[2].Value).Length);
            Assert.Empty(Utilities.DecodeAnchorData4BzmaskingPlugin(anchors[3].Value));
            // 1000 over 1920 is a pixel position divided by the frame width, the same normalising
            // the JSON decoder test checks.
            Assert.Equal(1000 / 1920.0, P<OFXDouble2DParameter>(bz, "Location_0").GetValueAtTime(S(1)).X, 6);
            // the copy succeeds, so no planar-tracker-pro retry reports a missing effect
            Assert.Empty(vegas.EventLog);
        }

        [Fact]
        public void M3_ASixthMaskAppearingLaterIsSkippedAndTheOthersKeepTheirKeys()
        {
            Vegas vegas = Open();
            // masks(first) builds tracker JSON with masks indexed from first to 5, each with the
            // same two vertices at (100,100) and (200,200) and zero tangents. masks(1) gives five
            // masks and masks(0) gives six.
            string masks(int first) => "{\"masks\":[" + string.Join(",", Enumerable.Range(first, 6 - first).Select(i =>
                "{\"bezier_mask\":{\"index\":" + i + ",\"vertices\":[{\"pos\":{\"x\":100,\"y\":100},\"tan_in\":{\"x\":0,\"y\":0},\"tan_out\":{\"x\":0,\"y\":0}},{\"pos\":{\"x\":200,\"y\":200},\"tan_in\":{\"x\":0,\"y\":0},\"tan_out\":{\"x\":0,\"y\":0}}]}}")) + "]}";
            OFXStringParameter source = P<OFXStringParameter>(Event(vegas, 0).Effects[1], "vegas_masks");
            source.SetValueAtTime(S(0), masks(1));
            // The 0 s key carries five masks, and the 1 s key adds the index-0 mask, so the mask
            // count rises during the clip.
            source.SetValueAtTime(S(1), masks(0));
            Run(vegas, "mocha_applyBezierMasks");
            Effect bz = Event(vegas, 0).Effects.Single(f => f.PlugIn.UniqueID == BzId);
            Assert.Empty(vegas.EventLog);
            // Anchor lists 0 to 4 each keep the four keys the single-mask test expects, and the
            // log stays empty, so the changing count neither drops keys nor reports an error.
            for (int n = 0; n < 5; n++)
                Assert.Equal(new long[] { 0, 1, S(1).FrameCount, S(1).FrameCount + 1 }, P<OFXCustomParameter>(bz, "AnchorList_" + n).Keyframes.Select(k => k.Time.FrameCount));
        }

        [Fact]
        public void M5_TrackerIsAddedToAndRemovedFromTheSelectedEventsMedia()
        {
            Vegas vegas = Open();
            Media media = Event(vegas, 0).ActiveTake.Media;
            // Add, Other and Remove are passed as the command argument. Add puts one tracker on
            // the media, not on the event, with no corner keyframes yet.
            Run(vegas, "Motiontracker", "Add");
            Effect tracker = Assert.Single(media.Effects);
            Assert.Equal(0, P<OFXDouble2DParameter>(tracker, "CornerTL").Keyframes.Count);
            // Other leaves exactly one tracker on the media.
            Run(vegas, "Motiontracker", "Other");
            Assert.Single(media.Effects);
            Run(vegas, "Motiontracker", "Remove");
            Assert.Empty(media.Effects);
        }

        static OFXDouble2DParameter[] TrackerCorners(Vegas vegas)
        {
            // The tracker on the second track's media supplies the corners, in the order top-left,
            // top-right, bottom-right, bottom-left; the Copy calls take this as the tracked quad.
            Effect tracker = Event(vegas, 1).ActiveTake.Media.Effects[0];
            return new[] { "CornerTL", "CornerTR", "CornerBR", "CornerBL" }.Select(n => P<OFXDouble2DParameter>(tracker, n)).ToArray();
        }

        [Fact]
        public void M6_TrackingToPictureInPictureFollowsCentreAndScale()
        {
            Vegas vegas = Open();
            Effect pip = Event(vegas, 1).Effects[1];
            // With the similarity model the PiP centre moves from X 0.55 at 1 s to 0.61 at 2 s,
            // with scale 1.1 and angle 0, while DistortionScaleY gets no keyframes at all.
            Assert.True(CopyMotionTracks.CopyToPip(TrackerCorners(vegas), GtModelAlgorithm.Similarity, S(0), "tracker", pip, S(0)));
            OFXDouble2DParameter location = P<OFXDouble2DParameter>(pip, "Location");
            Assert.Equal(0.55, location.GetValueAtTime(S(1)).X, 4);
            Assert.Equal(0.61, location.GetValueAtTime(S(2)).X, 4);
            Assert.Equal(1.1, P<OFXDoubleParameter>(pip, "Scale").GetValueAtTime(S(2)), 4);
            Assert.Equal(0, P<OFXDoubleParameter>(pip, "Angle").GetValueAtTime(S(2)), 4);
            Assert.Equal(0, P<OFXDoubleParameter>(pip, "DistortionScaleY").Keyframes.Count);
        }

        [Fact]
        public void M6_TrackingToBezierMaskByHomographyMapsTheTrackedQuad()
        {
            Vegas vegas = Open();
            Effect bz = Event(vegas, 1).Effects[0];
            var size = new OFXInteger2D { X = 1920, Y = 1080 };
            // Only this call passes the two trailing flags as true. The tracked quad then reads
            // back at 2 s with both right corners at X 0.72, top at Y 0.38 and bottom at Y 0.62.
            Assert.True(CopyMotionTracks.CopyToBzMasking(TrackerCorners(vegas), GtModelAlgorithm.Homography, S(0), size, "tracker", bz, 0, S(0), true, true));
            OFXDouble2D tr = P<OFXDouble2DParameter>(bz, "TrkTransformPoints_01").GetValueAtTime(S(2));
            OFXDouble2D br = P<OFXDouble2DParameter>(bz, "TrkTransformPoints_03").GetValueAtTime(S(2));
            Assert.Equal(0.72, tr.X, 4); Assert.Equal(0.38, tr.Y, 4);
            Assert.Equal(0.72, br.X, 4); Assert.Equal(0.62, br.Y, 4);
            Assert.Equal(3, P<OFXChoiceParameter>(bz, "ModeTrk_0").Value.Index);
            // Effects[1] of this event is the Picture-in-Picture effect used in the PiP test, so
            // copying to it as a bezier mask returns false.
            Assert.False(CopyMotionTracks.CopyToBzMasking(TrackerCorners(vegas), GtModelAlgorithm.Homography, S(0), size, "tracker", Event(vegas, 1).Effects[1], 0, S(0)));
        }

        [Fact]
        public void M6_TrackingToStabilizeFeedsItsMotionDataAndChoices()
        {
            Vegas vegas = Open();
            // The stabilizer is added here by unique ID and then fed tracking that starts at 1 s.
            Effect stab = Event(vegas, 1).Effects.AddEffect(vegas.VideoFX.FindChildByUniqueID("{Svfx:com.vegascreativesoftware:Stabilize}"));
            Assert.True(CopyMotionTracks.CopyToStabilize(TrackerCorners(vegas), GtModelAlgorithm.Homography, S(1), "tracker", stab, new OFXInteger2D { X = 1920, Y = 1080 }));
            Assert.Equal(1, P<OFXIntegerParameter>(stab, "ApplyExternalMotion").Value);
            // Motion data is in pixels, unlike the mask and PiP targets: X 0.5 of the 1920-wide
            // frame reads back as 960.
            Assert.Equal(0.5 * 1920, P<OFXDouble2DParameter>(stab, "ExternalMotionData1").GetValueAtTime(S(2)).X, 4);
            // each choice is one of its own parameter's choices
            OFXChoiceParameter compensation = P<OFXChoiceParameter>(stab, "MotionCompensation");
            // Assert.Same checks reference identity, so each value must be the very object held in
            // its parameter's Choices, not an equal copy.
            Assert.Same(compensation.Choices[0], compensation.Value);
            Assert.Same(P<OFXChoiceParameter>(stab, "StabilizeMode").Choices[1], P<OFXChoiceParameter>(stab, "StabilizeMode").Value);
        }

        [Fact]
        public void M6_ShapeFileImportFollowsTheShapeByHomography()
        {
            string file = Path.GetTempFileName();
            // square(dx) gives corners (0.4+dx,0.4), (0.6+dx,0.4), (0.6+dx,0.6), (0.4+dx,0.6). The
            // invariant culture keeps '.' as the decimal mark whatever the machine's locale.
            string square(double dx) => string.Format(System.Globalization.CultureInfo.InvariantCulture, "Bezier(Point({0},0.4),Point({1},0.4),Point({1},0.6),Point({0},0.6))", 0.4 + dx, 0.6 + dx);
            // A shape file with a 1920 by 1080 source and keys at frame 0 and frame 10, where the
            // square has moved 0.1 to the right.
            File.WriteAllText(file, "Keyframe Data\nSource Width\t1920\nSource Height\t1080\nShape data\n\t0\t" + square(0) + "\n\t10\t" + square(0.1) + "\nEnd of Keyframe Data\n");
            var corners = Enumerable.Range(0, 4).Select(i => new OFXDouble2DParameter("c" + i)).ToArray();
            OFXDouble2DParameter loc = new OFXDouble2DParameter("loc"), scale = new OFXDouble2DParameter("scale");
            OFXDoubleParameter w = new OFXDoubleParameter("w"), h = new OFXDoubleParameter("h");
            OFXCustomParameter curve = new OFXCustomParameter("curve");
            Assert.True(MochaExchange.CopyFromMochaShapeFile(ref corners, ref loc, ref w, ref h, ref scale, ref curve, file, out OFXInteger2D size, out bool perspective));
            File.Delete(file);
            Assert.False(perspective);
            Assert.Equal(1920, size.X);
            // Location is the square's centre at frame 0: (0.4 + 0.6) / 2 = 0.5.
            Assert.Equal(0.5, loc.Value.X, 6);
            OFXDouble2D tl = corners[0].GetValueAtTime(Timecode.FromFrames(10));
            // At frame 10 the top-left corner sits at 0.4 + 0.1 = 0.5 in X with Y unchanged,
            // following the shape's shift.
            Assert.Equal(0.5, tl.X, 3); Assert.Equal(0.4, tl.Y, 3);
        }

        [Fact]
        public void NativeHomographyOfAKnownSquareToQuadMapping()
        {
            // A row-major 3×3 matrix with last entry 1; the loop projects the square's corners
            // with it, and calcHomography must recover it.
            float[] known = { 2f, 0.5f, 10f, 0.1f, 1.5f, 20f, 0.001f, 0.002f, 1f };
            float[] square = { 0, 0, 100, 0, 100, 100, 0, 100 }, quad = new float[8];
            for (int i = 0; i < 4; i++)
            {
                float x = square[2 * i], y = square[2 * i + 1], d = known[6] * x + known[7] * y + known[8];
                // For corner (100,0): d = 0.1 + 1 = 1.1, x = (200 + 10) / 1.1 ≈ 190.91 and y = (10
                // + 20) / 1.1 ≈ 27.27.
                quad[2 * i] = (known[0] * x + known[1] * y + known[2]) / d;
                quad[2 * i + 1] = (known[3] * x + known[4] * y + known[5]) / d;
            }
            float[] h = new float[9];
            NativeMethods.calcHomography(square, quad, h, 4);
            for (int i = 0; i < 9; i++) Assert.Equal(known[i], h[i], 3);

            // a quarter turn and doubling about the centre: the centre stays, rotation 90, scale 2
            float[] p = new float[6];
            // The quad turns each corner a quarter about (50,50) and doubles its distance: corner
            // (0,0), at offset (-50,-50), lands at (150,-50), at offset (100,-100).
            NativeMethods.calcTransformationParameter(200, 100, square, new float[] { 50, 50 }, new float[] { 150, -50, 150, 150, -50, 150, -50, -50 }, p);
            // The first two results are the centre divided by the 200 and 100 passed first, 50/200
            // = 0.25 and 50/100 = 0.5, followed by angle 90 and scale 2 on both axes.
            Assert.Equal(new[] { 0.25f, 0.5f, 90f, 2f, 2f, 0f }.Select(v => Math.Round(v, 3)), p.Select(v => Math.Round(v, 3)));
        }

        [Fact]
        public void AnchorDataEncodesDecodesAndFits()
        {
            var a = new Utilities.AnchorData[2];
            a[0].pos = new System.Windows.Point(0.2, 0.3); a[0].tangentA = new System.Windows.Point(0.1, 0.3); a[0].tangentB = new System.Windows.Point(0.3, 0.3);
            a[1].pos = new System.Windows.Point(0.6, 0.7); a[1].tangentA = new System.Windows.Point(0.6, 0.8); a[1].tangentB = new System.Windows.Point(0.6, 0.6);
            string text = Utilities.EncodeAnchorData4BzmaskingPlugin(a);
            // Carriage returns are stripped before decoding, so the round trip only needs the
            // decoder to read newline-separated text. Text that is not anchor data decodes to an
            // empty array.
            Assert.Equal(a, Utilities.DecodeAnchorData4BzmaskingPlugin(text.Replace("\r", "")));
            Assert.Empty(Utilities.DecodeAnchorData4BzmaskingPlugin("x\n1\n2"));

            // The bounds span every pos and tangent: X runs from 0.1 to 0.6 and Y from 0.3 to 0.8,
            // giving width and height 0.5 and centre (0.35, 0.55).
            var fit = Utilities.AutoFitBezierCurve(a, out double w, out double h, out double cx, out double cy);
            Assert.Equal(0.5, w, 9); Assert.Equal(0.5, h, 9); Assert.Equal(0.35, cx, 9); Assert.Equal(0.55, cy, 9);
            // Fitted points are offsets from that centre: tangentA.X becomes 0.1 − 0.35 = −0.25.
            Assert.Equal(-0.25, fit[0].tangentA.X, 9);
            Utilities.AutoFitBezierCurve(new Utilities.AnchorData[0], out w, out h, out cx, out cy);
            // An empty input reports width 1 rather than 0.
            Assert.Equal(1, w);

            // groups, masks and points are told apart by runs of newlines; a point without six values is dropped
            var groups = Utilities.DecodeAnchorData("1\n2\n3\n4\n5\n6\n\n7\n8\n9\n10\n11\n12\n\n\n1\n2\n\n\n\n1\n2\n3\n4\n5\n6\n");
            // One newline splits values, two split points, three split masks and four split
            // groups. The first group holds a two-point mask and a mask whose only point, 1 and 2,
            // was dropped. The six-value point after four newlines forms the second group.
            Assert.Equal(2, groups.Count);
            Assert.Equal(new[] { 2, 0 }, groups[0].Select(m => m.Count));
            // The sixth value of the second point, 12, lands in tangentB.Y.
            Assert.Equal(12, groups[0][0][1].tangentB.Y);
        }

        [Fact]
        public void JsonKeyframesDecodeToScaledMirroredAnchors()
        {
            string json = "{\"masks\":[{\"bezier_mask\":{\"index\":2,\"vertices\":[{\"pos\":{\"x\":480,\"y\":270},\"tan_in\":{\"x\":-96,\"y\":0},\"tan_out\":{\"x\":0,\"y\":54}}]}}]}";
            var mask = Assert.Single(Utilities.DecodeJson4BzmaskingPlugin(json, 1920, 1080));
            Assert.Equal(2f, mask.index);
            // Positions are divided by the frame size and Y is flipped: 480/1920 = 0.25, and 1 −
            // 270/1080 = 0.75.
            Assert.Equal(0.25, mask.anchors[0].pos.X, 9); Assert.Equal(0.75, mask.anchors[0].pos.Y, 9);
            // Tangents are offsets from the vertex: tan_in gives (480 − 96)/1920 = 0.2, and
            // tan_out Y gives 1 − (270 + 54)/1080 = 0.7.
            Assert.Equal(0.2, mask.anchors[0].tangentA.X, 9);
            Assert.Equal(0.7, mask.anchors[0].tangentB.Y, 9);
            // JSON without a masks array yields no masks; this call leaves out the frame size.
            Assert.Empty(Utilities.DecodeJson4BzmaskingPlugin("{\"version\":1}"));
        }
    }
}
