// Host stand-in for part 010 (render dialog) and 024 (render-progress pane): renderers, render templates,
// render arguments, project video/audio properties and a stand-in renderer that writes a small text file
// naming the project, template and range (the host's renderers are not rebuilt).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace CalsaVel.Vegas
{
    /// <summary>
    /// Stands in for the host's render side with fixed behaviour in place of the host's own.
    /// Renderers builds a fixed list of a few renderers and templates on first use. Templates save
    /// their settings as name=value text through GetTemplateData, and CreateRenderTemplate reads
    /// that text back. BeginRender renders no media: it writes only a short text file naming the
    /// project, template and range, then raises RenderFinished with Complete before it returns. The
    /// template editor answers Cancel, and the about box and channel-mapping dialog only count
    /// their calls, so no host window opens.
    /// </summary>
    public enum VideoFieldOrder { ProgressiveScan, Progressive = ProgressiveScan, UpperFieldFirst, LowerFieldFirst }
    public enum HDRMode { SDR, HLG_709, HLG_2020, PQ_2020 }
    public enum HardwareAccelerationType { Unsupported = -1, Software = 0, Auto = 1, Hardware = 2 }
    [Flags] public enum AudioChannelFlags { None = 0, FrontLeft = 1, FrontRight = 2, FrontCenter = 4, LowFrequency = 8, BackLeft = 16, BackRight = 32, SideLeft = 64, SideRight = 128 }
    public enum AudioBusMode { Stereo, Surround, FivePointOneSurround, Surround51 }
    public enum VideoPixelFormat { Normal, Float32Video, Float32Full }
    public enum VideoOutputRotation { None, QuarterClockwise, Half, QuarterCounterclockwise }
    public enum RenderStatus { Complete, Canceled, Failed, Unknown }

    public partial class ProjectVideoProperties
    {
        public VideoPixelFormat PixelFormat { get; set; } = VideoPixelFormat.Normal;
        public VideoFieldOrder FieldOrder { get; set; } = VideoFieldOrder.ProgressiveScan;
        public VideoOutputRotation OutputRotation { get; set; }
        public HDRMode HDRMode { get; set; } = HDRMode.SDR;
    }

    public partial class ProjectAudioProperties
    {
        public uint SampleRate { get; set; } = 48000;
        public uint BitDepth { get; set; } = 16;
        public AudioBusMode MasterBusMode { get; set; } = AudioBusMode.Stereo;
    }

    public partial class Project
    {
        public ProjectAudioProperties Audio { get; } = new ProjectAudioProperties();
        /// <summary>The project's render folder.</summary>
        public string RenderPath { get; set; }
        public bool IsUntitled => string.IsNullOrEmpty(FilePath);
        /// <summary>The end of the last event.</summary>
        public Timecode Length => new Timecode(Tracks.SelectMany(t => t.Events).Select(e => e.End.Nanos).DefaultIfEmpty(0).Max());
        /// <summary>The host's channel mapping dialog; the stand-in has none to show and only records the call.</summary>
        public int MultichannelMappingDialogCalls { get; private set; }
        public void ShowMultichannelMappingDialog(IWin32Window owner) => MultichannelMappingDialogCalls++;
    }

    public partial class TransportControl
    {
        /// <summary>The loop region is the time selection.</summary>
        public Timecode LoopRegionStart { get => SelectionStart; set => SelectionStart = value; }
        public Timecode LoopRegionLength { get => SelectionLength; set => SelectionLength = value; }
    }

    public partial class RenderTemplate
    {
        public RenderTemplate(Renderer renderer, int templateID, string name) { Renderer = renderer; TemplateID = templateID; Name = name; TemplateGuid = Renderer.GuidOf(renderer?.Name + "/" + name); }
        public Renderer Renderer { get; }
        public int TemplateID { get; set; }
        public Guid TemplateGuid { get; set; }
        public string Name { get; set; }
        public string Notes { get; set; } = "";
        public bool Valid { get; set; } = true;
        public bool IsValid() => Valid;
        public int VideoWidth { get; set; }
        public int VideoHeight { get; set; }
        public double VideoFrameRate { get; set; }
        public double VideoPixelAspectRatio { get; set; } = 1.0;
        public VideoFieldOrder VideoFieldOrder { get; set; }
        public double VideoBitrate { get; set; }
        public int ColorDepth { get; set; } = 8;
        public HDRMode HDRMode { get; set; }
        public HardwareAccelerationType HardwareAccelerationType { get; set; } = HardwareAccelerationType.Software;
        public int AudioStreamCount { get; set; } = 1;
        public int AudioChannelCount { get; set; } = 2;
        public AudioChannelFlags AudioChannelFlags { get; set; }
        public int AudioBitsPerSample { get; set; } = 16;
        public uint AudioSampleRate { get; set; } = 48000;
        public double AudioBitrate { get; set; }
        public string AudioCodec { get; set; } = "";
        public string[] FileExtensions { get; set; } = { "*.bin" };

        static readonly string[] Fields = { nameof(Name), nameof(Notes), nameof(TemplateID), nameof(TemplateGuid), nameof(VideoWidth), nameof(VideoHeight), nameof(VideoFrameRate), nameof(VideoPixelAspectRatio), nameof(VideoFieldOrder), nameof(VideoBitrate), nameof(ColorDepth), nameof(HDRMode), nameof(HardwareAccelerationType), nameof(AudioStreamCount), nameof(AudioChannelCount), nameof(AudioChannelFlags), nameof(AudioBitsPerSample), nameof(AudioSampleRate), nameof(AudioBitrate), nameof(AudioCodec) };
        /// <summary>The template's settings as bytes (name=value lines), which CreateRenderTemplate reads back.</summary>
        public byte[] GetTemplateData() => Encoding.UTF8.GetBytes(string.Join("\n", Fields.Select(f => f + "=" + Convert.ToString(GetType().GetProperty(f).GetValue(this), CultureInfo.InvariantCulture))) + "\nFileExtensions=" + string.Join("|", FileExtensions));
        internal void SetTemplateData(byte[] data)
        {
            foreach (string line in Encoding.UTF8.GetString(data).Split('\n'))
            {
                int eq = line.IndexOf('='); if (eq < 0) continue;
                string name = line.Substring(0, eq), value = line.Substring(eq + 1);
                if (name == nameof(FileExtensions)) { FileExtensions = value.Split('|'); continue; }
                var p = GetType().GetProperty(name); if (p == null) continue;
                object v = p.PropertyType.IsEnum ? Enum.Parse(p.PropertyType, value) : p.PropertyType == typeof(Guid) ? Guid.Parse(value) : Convert.ChangeType(value, p.PropertyType, CultureInfo.InvariantCulture);
                p.SetValue(this, v);
            }
        }
        public override string ToString() => Name;
    }

    public partial class Renderer
    {
        public Renderer(Guid classID, string name) { ClassID = classID; Name = name; }
        public Guid ClassID { get; }
        public string Name { get; set; }
        public string FileTypeName => Name;
        public List<RenderTemplate> Templates { get; } = new List<RenderTemplate>();
        public bool SupportsVideo { get; set; }
        public bool SupportsAudio { get; set; }
        public bool SupportsMultichannel { get; set; }
        public bool SupportsLinkedProject { get; set; }
        public bool SupportsMarkers { get; set; }
        public RenderTemplate CreateRenderTemplate(byte[] data)
        {
            var t = new RenderTemplate(this, -1, "");
            t.SetTemplateData(data);
            return t;
        }
        /// <summary>The renderer's about box; the stand-in has none to show and only records the call.</summary>
        public int AboutBoxCalls { get; private set; }
        public void ShowAboutBox(IntPtr owner) => AboutBoxCalls++;
        public override string ToString() => Name;

        /// <summary>A stable GUID for a name (the stand-in's class ids are made from their names).</summary>
        internal static Guid GuidOf(string name) { using (var md5 = MD5.Create()) return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(name ?? ""))); }

        public static readonly Guid CLSID_CAACRenderFileClass = GuidOf("CAACRenderFileClass");
        public static readonly Guid CLSID_CAppleProResRenderFileClass = GuidOf("CAppleProResRenderFileClass");
        public static readonly Guid CLSID_CMPEG2RenderFileClass = GuidOf("CMPEG2RenderFileClass");
        public static readonly Guid CLSID_CMXFHDCAMSRRenderFileClass = GuidOf("CMXFHDCAMSRRenderFileClass");
        public static readonly Guid CLSID_CMXFRenderFileClass = GuidOf("CMXFRenderFileClass");
        public static readonly Guid CLSID_CSfAC3StudioRenderFileClass = GuidOf("CSfAC3StudioRenderFileClass");
        public static readonly Guid CLSID_CSfAIFRenderFileClass = GuidOf("CSfAIFRenderFileClass");
        public static readonly Guid CLSID_CSfAVIRenderFileClass = GuidOf("CSfAVIRenderFileClass");
        public static readonly Guid CLSID_CSfFLACRenderFileClass = GuidOf("CSfFLACRenderFileClass");
        public static readonly Guid CLSID_CSfMCMP4RenderFileClass_XAVCS = GuidOf("CSfMCMP4RenderFileClass_XAVCS");
        public static readonly Guid CLSID_CSfMCMPEG1RenderFileClass = GuidOf("CSfMCMPEG1RenderFileClass");
        public static readonly Guid CLSID_CSfMP3RenderFileClass = GuidOf("CSfMP3RenderFileClass");
        public static readonly Guid CLSID_CSfMP4v2RenderFileClass = GuidOf("CSfMP4v2RenderFileClass");
        public static readonly Guid CLSID_CSfMXFRenderFileClass_XAVC = GuidOf("CSfMXFRenderFileClass_XAVC");
        public static readonly Guid CLSID_CSfMxAV1RenderFileClass = GuidOf("CSfMxAV1RenderFileClass");
        public static readonly Guid CLSID_CSfMxAVCAACMP4RenderFileClass = GuidOf("CSfMxAVCAACMP4RenderFileClass");
        public static readonly Guid CLSID_CSfMxAVCRenderFileClass = GuidOf("CSfMxAVCRenderFileClass");
        public static readonly Guid CLSID_CSfMxHEVCAACMP4RenderFileClass = GuidOf("CSfMxHEVCAACMP4RenderFileClass");
        public static readonly Guid CLSID_CSfMxHEVCRenderFileClass = GuidOf("CSfMxHEVCRenderFileClass");
        public static readonly Guid CLSID_CSfOggRenderFileClass = GuidOf("CSfOggRenderFileClass");
        public static readonly Guid CLSID_CSfPCARenderFileClass = GuidOf("CSfPCARenderFileClass");
        public static readonly Guid CLSID_CSfWICRenderFileClass = GuidOf("CSfWICRenderFileClass");
        public static readonly Guid CLSID_CSfWMFRenderFileClassWMA_V11 = GuidOf("CSfWMFRenderFileClassWMA_V11");
        public static readonly Guid CLSID_CSfWMFRenderFileClassWMV_V11 = GuidOf("CSfWMFRenderFileClassWMV_V11");
        public static readonly Guid CLSID_CXDCAMEXRenderFileClass = GuidOf("CXDCAMEXRenderFileClass");
        public static readonly Guid CLSID_SfWave64RenderClass = GuidOf("SfWave64RenderClass");
        public static readonly Guid CLSID_SfWaveRenderClass = GuidOf("SfWaveRenderClass");

        /// <summary>The stand-in's installed renderers: a few video, audio and image formats with some templates each.</summary>
        internal static List<Renderer> StandInRenderers()
        {
            Renderer avc = new Renderer(CLSID_CSfMxAVCAACMP4RenderFileClass, "MAGIX AVC/AAC MP4") { SupportsVideo = true, SupportsAudio = true, SupportsMarkers = true };
            avc.Templates.Add(Video(avc, 1, "Internet HD 1080p 29.97 fps", 1920, 1080, 29.97, 16000000, "*.mp4"));
            avc.Templates.Add(Video(avc, 2, "Internet HD 720p 29.97 fps", 1280, 720, 29.97, 8000000, "*.mp4"));
            avc.Templates.Add(Video(avc, 3, "Vertical 1080x1920 29.97 fps", 1080, 1920, 29.97, 16000000, "*.mp4"));
            Renderer hevc = new Renderer(CLSID_CSfMxHEVCAACMP4RenderFileClass, "MAGIX HEVC/AAC MP4") { SupportsVideo = true, SupportsAudio = true };
            hevc.Templates.Add(Video(hevc, 1, "UHD 2160p 59.94 fps", 3840, 2160, 59.94, 60000000, "*.mp4"));
            Renderer prores = new Renderer(CLSID_CAppleProResRenderFileClass, "ProRes") { SupportsVideo = true, SupportsAudio = true, SupportsMultichannel = true };
            var pr = Video(prores, 1, "ProRes 422 HQ 1080p 25", 1920, 1080, 25, 180000000, "*.mov"); pr.AudioBitrate = 1536000; pr.AudioCodec = "audio/pcm"; prores.Templates.Add(pr);
            Renderer wav = new Renderer(CLSID_SfWaveRenderClass, "Wave (Microsoft)") { SupportsAudio = true, SupportsMultichannel = true };
            wav.Templates.Add(Audio(wav, 0, "Default Template", 48000, 24, 2304000, "*.wav"));
            wav.Templates.Add(Audio(wav, 1, "48,000 Hz, 16 Bit, Stereo, PCM", 48000, 16, 1536000, "*.wav"));
            var mono = Audio(wav, 2, "16,000 Hz, 16 Bit, Mono, PCM", 16000, 16, 256000, "*.wav"); mono.AudioChannelCount = 1; wav.Templates.Add(mono);
            Renderer flac = new Renderer(CLSID_CSfFLACRenderFileClass, "FLAC Audio") { SupportsAudio = true };
            flac.Templates.Add(Audio(flac, 1, "48,000 Hz, 24 Bit, Stereo", 48000, 24, 1000000, "*.flac"));
            Renderer mp3 = new Renderer(CLSID_CSfMP3RenderFileClass, "MP3 Audio") { SupportsAudio = true };
            mp3.Templates.Add(Audio(mp3, 1, "192 Kbps, CD Transparent Audio", 44100, 16, 192000, "*.mp3"));
            mp3.Templates.Add(Audio(mp3, 2, "64 Kbps, Voice", 44100, 16, 64000, "*.mp3"));
            Renderer image = new Renderer(CLSID_CSfWICRenderFileClass, "Image Sequence") { SupportsVideo = true };
            var png = Video(image, 1, "PNG", 1920, 1080, 0, 0, "*.png"); png.AudioStreamCount = 0; image.Templates.Add(png);
            return new List<Renderer> { avc, hevc, prores, wav, flac, mp3, image };
        }

        static RenderTemplate Video(Renderer r, int id, string name, int w, int h, double fps, double bps, string ext) =>
            new RenderTemplate(r, id, name) { VideoWidth = w, VideoHeight = h, VideoFrameRate = fps, VideoBitrate = bps, AudioBitrate = 320000, AudioCodec = "audio/aac", FileExtensions = new[] { ext } };
        static RenderTemplate Audio(Renderer r, int id, string name, uint rate, int bits, double bps, string ext) =>
            new RenderTemplate(r, id, name) { AudioSampleRate = rate, AudioBitsPerSample = bits, AudioBitrate = bps, AudioCodec = ext == "*.mp3" ? "audio/mpeg" : "audio/pcm", FileExtensions = new[] { ext } };
    }

    public partial class RenderArgs
    {
        public RenderArgs() { }
        public RenderArgs(Project project) { Project = project; }
        public Project Project { get; set; }
        public string OutputFile { get; set; }
        public RenderTemplate RenderTemplate { get; set; }
        public Timecode Start { get; set; } = new Timecode();
        public Timecode Length { get; set; }
        public bool WaitForIdle { get; set; }
        public bool ShowOpenButtonsOnComplete { get; set; }
        public bool CancelRender { get; set; }
        public bool UseSelection { get; set; }
        public bool UseProjectRotation { get; set; }
        public bool StretchVideo { get; set; }
        public bool UseChannelMapping { get; set; }
        public bool SaveProjectPathLink { get; set; }
        public bool IncludeMarkers { get; set; }
        public bool GenerateLoudnessLog { get; set; }
    }

    public partial class RenderStatusEventArgs : EventArgs
    {
        public RenderStatusEventArgs(RenderArgs args, RenderStatus status) { RenderArgs = args; Status = status; }
        public RenderArgs RenderArgs { get; }
        public RenderStatus Status { get; }
    }
    public delegate void RenderStatusEventHandler(object sender, RenderStatusEventArgs args);

    /// <summary>The host's main window; the stand-in has no window handle.</summary>
    public partial class MainWindowInfo : IWin32Window
    {
        public IntPtr Handle => IntPtr.Zero;
    }

    public partial class Vegas
    {
        List<Renderer> renderers;
        public IList<Renderer> Renderers => renderers ?? (renderers = Renderer.StandInRenderers());
        /// <summary>Trial/demo mode: the stand-in runs as an unpaid trial unless a test says otherwise.</summary>
        public bool IsDemoMode { get; set; } = true;
        public bool IsResetPrefs { get; set; }
        /// <summary>The host's language: the current culture, en-US where that is the invariant one (LANG=C).</summary>
        public System.Globalization.CultureInfo AppCultureInfo { get; set; } = System.Globalization.CultureInfo.CurrentCulture.Name == "" ? System.Globalization.CultureInfo.GetCultureInfo("en-US") : System.Globalization.CultureInfo.CurrentCulture;
        public MainWindowInfo MainWindow { get; } = new MainWindowInfo();
        public int PlexiglassCalls { get; private set; }
        public void CreatePlexiglass(bool show) => PlexiglassCalls++;

        /// <summary>The host's template editor; it cannot be shown here, so the stand-in answers Cancel.</summary>
        public DialogResult ShowRenderTemplateEditDialog(IWin32Window owner, Renderer renderer, bool includeDefaultTemplate, bool multichannelEnabled, RenderTemplate currentChoice, out RenderTemplate editedTemplate)
        {
            editedTemplate = null;
            return DialogResult.Cancel;
        }

        public readonly List<RenderArgs> Renders = new List<RenderArgs>();
        public event RenderStatusEventHandler RenderFinished;
        /// <summary>The stand-in renderer: writes a small text file naming the project, template and range, then reports the render finished.</summary>
        public void BeginRender(RenderArgs args)
        {
            if (args?.RenderTemplate == null) throw new ArgumentException("no render template");
            Renders.Add(args);
            Timecode start = args.UseSelection ? Transport.LoopRegionStart : args.Start;
            Timecode length = args.UseSelection ? Transport.LoopRegionLength : args.Length ?? (args.Project ?? Project).Length;
            if (!string.IsNullOrEmpty(args.OutputFile))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(args.OutputFile)));
                File.WriteAllText(args.OutputFile, $"project: {args.Project ?? Project}\ntemplate: {args.RenderTemplate.Renderer?.Name} / {args.RenderTemplate.Name}\nrange: {start} +{length}\n");
            }
            RenderFinished?.Invoke(this, new RenderStatusEventArgs(args, RenderStatus.Complete));
        }

        public static partial class COM
        {
            public static readonly List<string> Tracked = new List<string>();
            public static void VATrack(string category, string action, string value, string extra) => Tracked.Add($"{category}/{action}/{value}");
            public static int CancelProgManCalls;
            public static void CancelProgMan() => CancelProgManCalls++;
        }
    }
}
