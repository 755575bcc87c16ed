// Stand-in for the host's built-in plug-ins (namespace CalsaVel.Vegas): the generators, video
// effects and transitions that the parts look up by id or name, each with the parameters the parts
// read on a new effect of it. The plug-ins themselves (their rendering and analysis) are not rebuilt.
using System;
using System.Linq;
using System.Xml.Linq;

namespace CalsaVel.Vegas
{
    public partial class Vegas
    {
        /// <summary>All plug-ins: each pool is a child (not re-parented), so a look-up by id or name reaches every pool.</summary>
        public PlugInNode PlugIns { get; } = new PlugInNode("Plug-Ins");

        void AddBuiltInPlugIns()
        {
            foreach (PlugInNode pool in new[] { VideoFX, AudioFX, VideoCompositeFX, Generators, Transitions, VideoFXPackages }) PlugIns.Children.Add(pool);

            BuiltIn(Generators, "Titles & Text", "{Svfx:com.vegascreativesoftware:titlesandtext}", "Text:string", 53);
            BuiltIn(Generators, "Solid Color", "{Svfx:com.vegascreativesoftware:solidcolor}", "");

            BuiltIn(VideoFX, "Auto ReFrame", "{Svfx:com.vegascreativesoftware:autoframe}", "Position:double2d; PreviewAspect:int2d; SourceAspect:double; SourcePosMinLimits:double2d; " +
                "SourcePosMaxLimits:double2d; AnalysisBtn:button; AnalysisRes:int; AnalysisFollow:bool; AnalysisManual:bool; Preview:choice:0|1; AdjustParam:bool; CountEventFXs:int2d; " +
                "AnalysisSmoothing:double; ShotBoundaries:int");
            BuiltIn(VideoFX, "Shot Detector", "{Svfx:com.vegascreativesoftware:ShotDetector}", "HardCuts:bool; Fades:bool; Dissolves:bool; AnalysisScript:bool");
            BuiltIn(VideoFX, "Vegas Slow Motion", "{Svfx:com.vegascreativesoftware:TimeWarp}", "Slow Motion Ratio:double; Computation:choice:0|1; Original Clip Range:double2d; BufferPoints:custom");
            string wheels = string.Concat(new[] { "Lift", "Gamma", "Gain", "Offset", "Shadows", "Midtones", "Highlights", "Log_Offset" }.SelectMany(w => "RGBUVY".Select(c => $"ColorWheel_{w}_{c}:double; ")));
            BuiltIn(VideoFX, "Color Grading", "{Svfx:com.vegascreativesoftware:colorgrading}", wheels + "lowThreshold_LogColorWheel:double; highThreshold_LogColorWheel:double; " +
                "inputMin:double; inputMax:double; outputMin:double; outputMax:double; brightness:double; contrast:double; contrastCenter:double; saturation:double; logExposure:double; " +
                "temperature:double; tint:double; hue:double; saturationHSL:double; luminance:double; cameraLut_Strength:double; lookLut_Strength:double; cameraLut_Bypass:bool; " +
                "lookLut_Bypass:bool; cameraLut_tetrahedral_ToggleButton:bool; lookLut_tetrahedral_ToggleButton:bool; LogColorWheel_ShowThresholdLines:bool; " +
                "cameraLut_Preset_ComboBox:string; lookLut_Preset_ComboBox:string; m_ExportLUTButton:string; Wcurve:string; Rcurve:string; Gcurve:string; Bcurve:string; " +
                "HvH:string; HvS:string; HvL:string; SvH:string; SvS:string; SvL:string; LvH:string; LvS:string; LvL:string");
            // Five mask slots; the slot's Enable comes first, as the tracking panel numbers the masks by the order of the Enable parameters.
            BuiltIn(VideoFX, "Bezier Masking", "{Svfx:com.vegascreativesoftware:bzmasking}", string.Concat(Enumerable.Range(0, 5).Select(n => $"Enable_{n}:bool; StartIntTrk_{n}:int; " +
                $"DirectionTrk_{n}:choice:0|1|2|3|4; KFIntervalTrk_{n}:int; ModeTrk_{n}:choice:0|1|2|3|4; PrecisionTrk_{n}:choice:0|1; TrkTransformPoints_{n}0:double2d; TrkTransformPoints_{n}1:double2d; " +
                $"TrkTransformPoints_{n}2:double2d; TrkTransformPoints_{n}3:double2d; Type_{n}:choice:0|1|2|3; CurveAnimation_{n}:bool; EditMode_{n}:bool; EditTool_{n}:choice:0|1; " +
                $"AnchorList_{n}:custom; Width_{n}:double; Height_{n}:double; Angle_{n}:double; TrkShear_{n}:double; Location_{n}:double2d; AnchorScale_{n}:double2d; ")));
            // MotionVectors before ShowMotionVectors: the panel takes the first parameter whose name contains "MotionVectors".
            BuiltIn(VideoFX, "Vegas Motion Tracker", "{Svfx:com.vegascreativesoftware:MotionTracker}", "Identifier:int; Direction:int; DetectionRange:int2d; Status:int; MotionModel:int; " +
                "Tracker:int; CornerTL:double2d; CornerTR:double2d; CornerBR:double2d; CornerBL:double2d; ClipSize:int2d; MotionVectors:custom; ShowMotionVectors:bool; MaskInvert:bool");
            BuiltIn(VideoFX, "Picture in Picture", "{Svfx:com.vegascreativesoftware:pictureinpicture}", "KeepProportions:choice:0|1|2; Location:double2d; Angle:double; Scale:double; " +
                "DistortionScaleY:double; DistortionShear:double; DistortionHgSize:double2d; CornerTL:double2d; CornerTR:double2d; CornerBR:double2d; CornerBL:double2d")
                .ClassID = new Guid("cfe8a6e3-1c07-4229-844c-c4710aafabb4");
            BuiltIn(VideoFX, "Stabilize", "{Svfx:com.vegascreativesoftware:Stabilize}", "ApplyExternalMotion:int; ExternalProjectSize:int2d; ExternalMotionData1:double2d; " +
                "ExternalMotionData2:double2d; ExternalMotionData3:double2d; ExternalMotionData4:double2d; StaticReference:int; Ransac:int; GeometricModel:int; " +
                "StabilizeMode:choice:0|1; MotionCompensation:choice:0|1");

            BuiltIn(Transitions, "Vegas Zoom", null, "Direction:choice:0|1; Center:double2d; BorderSize:double; BorderColor:rgb");
            BuiltIn(Transitions, "Vegas Split", null, "Direction:choice:0|1; Center:double2d; BorderSize:double; BorderColor:rgb");
            BuiltIn(Transitions, "Vegas Page Peel", null, "PeelAngle:double; FoldRadius:double");
            BuiltIn(Transitions, "Vegas Slide", null, "Direction:choice:0|1; Angle:double");
            BuiltIn(Transitions, "Vegas Star Wipe", null, "Direction:choice:0|1; Center:double2d; Arms:int; Ratio:double; Cycles:int; Angle:double; Border:double; BorderColor:rgb");
            BuiltIn(Transitions, "Vegas Squeeze", null, "Start:choice:0|1|2|3; SqueezePreviousImage:bool; Border:double; BorderColor:rgb");
            BuiltIn(Transitions, "Vegas Clock Wipe", null, "Direction:choice:0|1");
            BuiltIn(Transitions, "Vegas Dissolve", null, "");
            BuiltIn(Transitions, "Vegas Barn Door", null, "Direction:choice:0|1; Orientation:choice:0|1; BorderSize:double; BorderColor:rgb");
            BuiltIn(Transitions, "Vegas Push", null, "Direction:choice:0|1|2|3; PushOffPreviousImage:bool; BorderSize:double; BorderColor:rgb");
            BuiltIn(Transitions, "Vegas Swap", null, "Direction:choice:0|1|2|3; BorderSize:double; BorderColor:rgb");
            BuiltIn(Transitions, "Vegas Linear Wipe", null, "Angle:double; Feather:double");
            BuiltIn(Transitions, "Vegas Cross Effect", null, "EffectSettingsMaxZoom:double; EffectSettingsMaxBlur:double; EffectType:choice:0|1|2|3; ApplyTo:choice:0|1|2; " +
                "FadeRange:double; EffectSettingsSource:double2d; EffectSettingsDestination:double2d");
        }

        /// <summary>
        /// A built-in plug-in with at least one preset; its parameters are "name:type" entries separated by ';', typed
        /// as the project file types them, a choice with its choices (named by index) after a second colon ("Mode:choice:0|1").
        /// </summary>
        static PlugInNode BuiltIn(PlugInNode pool, string name, string id, string parameters, int presets = 1)
        {
            string[][] words = parameters.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(w => w.Trim().Split(':')).Where(w => w[0] != "").ToArray();
            return pool.Add(new PlugInNode(name, id, Enumerable.Range(0, presets).Select(i => "Preset " + i).ToArray())
            {
                DeclareParameters = () => words.Select(w => ProjectFile.ReadParameter(new XElement("Parameter", new XAttribute("name", w[0]), new XAttribute("type", w[1]),
                    w.Length > 2 ? new XAttribute("choices", w[2]) : null))).ToArray()
            });
        }
    }
}
