// Host stand-in additions for part 012 (project interchange): project properties, envelopes, fades, motion keyframes,
// OFX keyframes, bins, groups, subclips, nested projects; plain in-memory state so an import builds what an export writes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CalsaVel.Vegas
{
    /// <summary>
    /// Adds in-memory host types and members for project interchange. These cover enums, property
    /// classes with default values, envelopes, fades, pan/crop keyframes, OFX parameters that
    /// rebuild their keyframes when copied, and boolean settings stored as strings.
    /// Project.CloneProject walks media, bins, tracks, events, takes, groups, markers and regions,
    /// and copies public settable plain values by reflection. A dictionary maps each source media
    /// to a single new media, so media shared by several takes or bins stay shared in the copy.
    /// While it runs, MediaPool.Current points at the copy's pool and is restored in a finally
    /// block. ReadProject and Vegas.Temporary likewise save and restore Vegas.Instance, plus the
    /// open project or current pool, around building a Vegas object, so the running one stays
    /// current.
    /// </summary>
    public enum CurveType { None, Linear, Fast, Slow, Sharp, Smooth }
    public enum ChannelRemapping { Standard, All, Left, Right, StereoToStereo, StereoToMonoLeft, StereoToMonoRight, MonoToLeftPlusToRight, MonoToRightPlusToLeft }
    /// <summary>The layout names some callers compare with AudioEvent.Channels: the remapping that leaves stereo as it is, and the right channel only.</summary>
    public static class ChannelLayout
    {
        public const ChannelRemapping Stereo = ChannelRemapping.Standard;
        public const ChannelRemapping RightOnly = ChannelRemapping.Right;
    }
    public enum VideoAlphaType { Undefined, None, Straight, Premultiplied, PremultipliedDirty }
    [Flags] public enum ArchiveProjectFlags { None = 0, MediaManagement_CopySourceFiles = 1 }
    public enum VideoResampleMode { Smart, Force, Disable }
    public enum PanType { Add, EqualPower, Balance }
    public enum VideoDeinterlaceMethod { None, BlendFields, InterpolateFields }
    public enum VideoRenderQuality { Draft, Preview, Good, Best, BestQuality }
    public enum MotionBlurType { Gaussian, Box, Pyramid, Triangle }
    public enum AudioResampleQuality { Draft, Preview, Good, Best }
    public enum TimeStretchPitchShift { Elastique, Classic, None }
    public enum VideoKeyframeType { Linear, Fast, Slow, Smooth, Sharp, Hold }

    /// <summary>Timecodes made against a project's frame rate.</summary>
    public static partial class ProjectTimecode
    {
        static double Rate(Project p) => p?.Video.FrameRate ?? Timecode.DefaultFrameRate;
        public static Timecode FromFrames(Project project, long frames) => Timecode.FromFrames(frames, Rate(project));
        public static Timecode FromNanos(Project project, long nanos) => Timecode.FromNanos(nanos);
        public static Timecode FromSeconds(Project project, double s) => Timecode.FromSeconds(s);
        public static Timecode FromString(Project project, string text) => Timecode.FromString(text);
    }

    public partial class ProjectVideoProperties
    {
        public VideoDeinterlaceMethod DeinterlaceMethod { get; set; }
        public VideoRenderQuality RenderQuality { get; set; } = VideoRenderQuality.Good;
        public MotionBlurType MotionBlurType { get; set; }
    }

    public partial class ProjectAudioProperties
    {
        public AudioResampleQuality ResampleQuality { get; set; } = AudioResampleQuality.Good;
    }

    public partial class ProjectSummary
    {
        public string Title { get; set; } = "";
        public string Artist { get; set; } = "";
        public string Comments { get; set; } = "";
    }

    public partial class ProjectRuler
    {
        public RulerFormat Format { get; set; } = RulerFormat.Time;
        public Timecode StartTime { get; set; } = new Timecode();
        public double BeatsPerMinute { get; set; } = 120;
        public uint BeatsPerMeasure { get; set; } = 4;
    }

    public partial class BusTrack
    {
        public Envelopes Envelopes { get; } = new Envelopes();
    }

    public partial class AudioBusTrack
    {
        public string Name { get; set; }
        public PanType PanType { get; set; } = PanType.EqualPower;
        public Envelopes Envelopes { get; } = new Envelopes();
    }

    public partial class Project
    {
        public ProjectSummary Summary { get; } = new ProjectSummary();
        public ProjectRuler Ruler { get; } = new ProjectRuler();
        public string UntitledName { get; private set; }
        public void SetUntitledProjectName(string name) => UntitledName = name;
        public VideoTrack AddVideoTrack() { var t = new VideoTrack(Tracks.Count, null); Tracks.Add(t); return t; }
        public AudioTrack AddAudioTrack() { var t = new AudioTrack(Tracks.Count, null); Tracks.Add(t); return t; }
        /// <summary>The host keeps hidden tracks hidden while this is alive; the stand-in has nothing to keep.</summary>
        public IDisposable CreateBackgroundProjectActiveState() => new ActiveState();
        sealed class ActiveState : IDisposable { public void Dispose() { } }

        /// <summary>Saves the project to a path; with CopySourceFiles its file media are copied beside it and the project points at the copies.</summary>
        public bool ArchiveProject(string path, ArchiveProjectFlags flags)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(folder);
            if ((flags & ArchiveProjectFlags.MediaManagement_CopySourceFiles) != 0)
                foreach (Media m in MediaPool.Where(m => !m.IsGenerated() && m.FilePath != null && File.Exists(m.FilePath)))
                {
                    string copy = Path.Combine(folder, Path.GetFileName(m.FilePath));
                    if (!string.Equals(Path.GetFullPath(m.FilePath), copy, StringComparison.OrdinalIgnoreCase)) File.Copy(m.FilePath, copy, true);
                    m.FilePath = copy;
                }
            ProjectFile.Write(Vegas.Temporary(this)).Save(path);
            return true;
        }
    }

    public partial class Vegas
    {
        /// <summary>Replaces the open project with a new, empty one.</summary>
        public bool NewProject() => NewProject(false, false);
        public Project CreateEmptyProject() => new Project();
        /// <summary>Reads a project file into a project of its own; the open project stays.</summary>
        public Project ReadProject(string path)
        {
            Vegas saved = Instance; Project open = Project;
            try { Project p = ProjectFile.Load(new Vegas(), path); p.FilePath = path; return p; }
            finally { Instance = saved; Project = open; }
        }
        /// <summary>An application object around a project, for the project file writer; the running one stays current.</summary>
        internal static Vegas Temporary(Project p)
        {
            Vegas saved = Instance; MediaPool pool = MediaPool.Current;
            var v = new Vegas(p);
            Instance = saved; MediaPool.Current = pool;
            return v;
        }
        /// <summary>
        /// Returns at once in this stub, whereas the host's call blocks until the application is
        /// idle.
        /// </summary>
        public void WaitForIdle() { }
        /// <summary>Where the host keeps per-user data; a run or test may point it elsewhere.</summary>
        public string ApplicationDataFolder { get; set; }
    }

    public partial class Media
    {
        static uint nextId;
        uint? mediaId;
        public uint MediaID => mediaId ?? (mediaId = ++nextId).Value;
        public string Comment { get; set; } = "";
        public Project Project { get; internal set; }
        public Timecode TimecodeIn { get; set; } = new Timecode();
        public RulerFormat RulerFormat { get; set; } = RulerFormat.Time;
        public MediaMarkerList Markers { get; } = new MediaMarkerList();
        public MediaRegionList Regions { get; } = new MediaRegionList();
        public bool IsSubclip() => this is Subclip;
        public static Media CreateInstance(Project project, string path)
        {
            Media m = project?.MediaPool.Find(path);
            if (m != null) return m;
            m = new Media(path);
            if (project != null && project.MediaPool.Find(path) == null) project.MediaPool.Register(m);
            m.Project = project;
            return m;
        }
        /// <summary>Adds a stream the file does not have, as the host does for offline media.</summary>
        public MediaStream CreateOfflineStream(MediaType type)
        {
            MediaStream s = type == MediaType.Audio ? (MediaStream)new AudioStream(this) : new VideoStream(this);
            s.IsOffline = true;
            Streams.Add(s);
            return s;
        }
    }

    public partial class Subclip
    {
        Media parentMedia;
        /// <summary>The media the subclip is cut from: the one set, else the pool's media of the same file.</summary>
        public Media ParentMedia { get => parentMedia ?? (Project ?? Vegas.Instance?.Project)?.MediaPool.Find(FilePath); set => parentMedia = value; }
        public bool IsReversed => Reverse;
    }

    public partial class MediaMarker : Marker
    {
        public MediaMarker(Timecode position, string label) : base(position, label) { }
    }

    public partial class MediaRegion : Region
    {
        public MediaRegion(Timecode position, Timecode length, string label) : base(position, length, label) { }
    }

    public partial class MediaMarkerList : List<MediaMarker> { }
    public partial class MediaRegionList : List<MediaRegion> { }

    public abstract partial class MediaStream
    {
        public bool IsOffline { get; set; }
        public Timecode Offset { get; set; } = new Timecode();
        public string StreamInfoText => $"{MediaType} stream {Index}";
    }

    public partial class VideoStream
    {
        public VideoFieldOrder FieldOrder { get; set; } = VideoFieldOrder.ProgressiveScan;
        public double PixelAspectRatio { get; set; } = 1.0;
        public VideoAlphaType AlphaChannel { get; set; } = VideoAlphaType.None;
        public VideoOutputRotation Rotation { get; set; }
        public string Format { get; set; } = "";
    }

    public partial class AudioStream
    {
        public uint BitDepth { get; set; } = 16;
    }

    public partial class Take
    {
        public static Take CreateInstance(Project project, MediaStream stream, bool makeActive, string name) => new Take(stream, makeActive, name);
        public string MediaPath => Media?.FilePath;
        public int StreamIndex => MediaStream == null ? -1 : Media.Streams.Where(s => s.MediaType == MediaStream.MediaType).ToList().IndexOf(MediaStream);
        int? channelCount;
        public int FirstAudioChannelIndex { get; private set; }
        public int AudioChannelCount => channelCount ?? (MediaStream as AudioStream)?.Channels ?? 0;
        /// <summary>Plays only some channels of a multichannel audio stream.</summary>
        public void SetAudioChannels(int firstChannel, int count) { FirstAudioChannelIndex = firstChannel; channelCount = count; }
    }

    public partial class Fade
    {
        public Timecode Length { get; set; } = new Timecode();
        public CurveType Curve { get; set; } = CurveType.Fast;
        public CurveType ReciprocalCurve { get; set; } = CurveType.Slow;
        public float Gain { get; set; } = 1f;
        /// <summary>The transition effect played over the fade, if any.</summary>
        public Effect Transition { get; set; }
    }

    public abstract partial class TrackEvent
    {
        public Fade FadeIn { get; } = new Fade();
        public Fade FadeOut { get; } = new Fade();
        public bool Loop { get; set; } = true;
        public TrackEvent SyncEvent { get; set; }
        public CustomDataContainer CustomData { get; } = new CustomDataContainer();
        public Take AddTake(MediaStream stream, bool makeActive, string name) { var t = new Take(stream, makeActive, name); Takes.Add(t); return t; }
        /// <summary>Changes the playback rate; without keeping the length, the event's length follows the rate.</summary>
        public bool AdjustPlaybackRate(double rate, bool keepLength)
        {
            if (rate <= 0) return false;
            if (!keepLength) Length = new Timecode((long)Math.Round(Length.Nanos * PlaybackRate / rate));
            PlaybackRate = rate;
            return true;
        }
    }

    public partial class VideoEvent
    {
        public VideoMotion VideoMotion => videoMotion ?? (videoMotion = new VideoMotion(this));
        VideoMotion videoMotion;
        public bool MaintainAspectRatio { get; set; } = true;
        public VideoResampleMode ResampleMode { get; set; } = VideoResampleMode.Smart;
    }

    public partial class AudioEvent
    {
        public ChannelRemapping Channels { get; set; } = ChannelRemapping.Standard;
        public bool InvertPhase { get; set; }
        public bool Normalize { get; private set; }
        public double NormalizeGain { get; set; } = 1.0;
        public void SetNormalize(bool normalize, double gain) { Normalize = normalize; NormalizeGain = gain; }
        public bool PitchLock { get; set; }
        public double PitchSemis { get; set; }
        public TimeStretchPitchShift Method { get; set; }
        public int SourceStreamIndex => ActiveTake?.StreamIndex ?? 0;
        public Envelopes Envelopes { get; } = new Envelopes();
    }

    public abstract partial class Track
    {
        public Envelopes Envelopes { get; } = new Envelopes();
        public object BusTrack { get; } = new AudioBusTrack();
    }

    public partial class VideoTrack
    {
        public float CompositeLevel { get; set; } = 1f;
        public bool IsCompositingChild { get; set; }
        public bool IsCompositingParent { get; set; }
        public TrackMotion TrackMotion { get; } = new TrackMotion();
    }

    public partial class AudioTrack
    {
        public new AudioBusTrack BusTrack => (AudioBusTrack)base.BusTrack;
        public bool InvertPhase { get; set; }
        public float Volume { get; set; } = 1f;
        public float PanX { get; set; }
        public float PanY { get; set; }
        public float PanCenter { get; set; }
    }

    public partial class TrackMotion
    {
        public bool HasMotionData { get; set; }
        public bool HasShadowData { get; set; }
        public bool HasGlowData { get; set; }
    }

    public partial class EnvelopePoint
    {
        public EnvelopePoint(Timecode x, double y, CurveType curve) : this(x, y) { Curve = curve; }
        public CurveType Curve { get; set; } = CurveType.Linear;
        public override string ToString() => $"{X}={Y}";
    }

    public partial class EnvelopePoints
    {
        public EnvelopePoint GetPointAtX(Timecode x) => this.FirstOrDefault(p => p.X == x);
    }

    /// <summary>The project's markers (or regions) as the callers' list type.</summary>
    public partial class MarkerList : IEnumerable<Marker>
    {
        readonly IEnumerable<Marker> items;
        MarkerList(IEnumerable<Marker> items) { this.items = items; }
        public static implicit operator MarkerList(Markers m) => new MarkerList(m);
        public IEnumerator<Marker> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public partial class RegionList : IEnumerable<Region>
    {
        readonly IEnumerable<Region> items;
        RegionList(IEnumerable<Region> items) { this.items = items; }
        public static implicit operator RegionList(Regions r) => new RegionList(r);
        public IEnumerator<Region> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class VideoMotionVertex
    {
        public VideoMotionVertex(float x, float y) { X = x; Y = y; }
        public float X { get; set; }
        public float Y { get; set; }
        public override string ToString() => $"({X}, {Y})";
    }

    /// <summary>The four corners of a pan/crop frame.</summary>
    public partial class VideoMotionBounds
    {
        public VideoMotionBounds(VideoMotionVertex topLeft, VideoMotionVertex topRight, VideoMotionVertex bottomRight, VideoMotionVertex bottomLeft)
        {
            TopLeft = topLeft; TopRight = topRight; BottomRight = bottomRight; BottomLeft = bottomLeft;
        }
        public VideoMotionBounds(float x1, float y1, float x2, float y2, float x3, float y3, float x4, float y4)
            : this(new VideoMotionVertex(x1, y1), new VideoMotionVertex(x2, y2), new VideoMotionVertex(x3, y3), new VideoMotionVertex(x4, y4)) { }
        public VideoMotionVertex TopLeft { get; set; }
        public VideoMotionVertex TopRight { get; set; }
        public VideoMotionVertex BottomRight { get; set; }
        public VideoMotionVertex BottomLeft { get; set; }
    }

    /// <summary>A pan/crop keyframe: position, frame corners, centre and rotation (radians).</summary>
    public partial class VideoMotionKeyframe
    {
        public VideoMotionKeyframe(Project project, Timecode position)
        {
            Position = position;
            float w = project?.Video.Width ?? 1920, h = project?.Video.Height ?? 1080;
            Bounds = new VideoMotionBounds(0, 0, w, 0, w, h, 0, h);
            Center = new VideoMotionVertex(w / 2, h / 2);
        }
        public Timecode Position { get; set; }
        public VideoMotionBounds Bounds { get; set; }
        public VideoMotionVertex TopLeft => Bounds.TopLeft;
        public VideoMotionVertex TopRight => Bounds.TopRight;
        public VideoMotionVertex BottomRight => Bounds.BottomRight;
        public VideoMotionVertex BottomLeft => Bounds.BottomLeft;
        public VideoMotionVertex Center { get; set; }
        public double Rotation { get; set; }
        public double Smoothness { get; set; }
        public VideoKeyframeType Type { get; set; } = VideoKeyframeType.Linear;
        /// <summary>Turns the frame's corners about its centre.</summary>
        public void RotateBy(double angle)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            VideoMotionVertex R(VideoMotionVertex v) => new VideoMotionVertex(
                (float)(Center.X + (v.X - Center.X) * c - (v.Y - Center.Y) * s), (float)(Center.Y + (v.X - Center.X) * s + (v.Y - Center.Y) * c));
            Bounds = new VideoMotionBounds(R(TopLeft), R(TopRight), R(BottomRight), R(BottomLeft));
            Rotation += angle;
        }
    }

    /// <summary>Keyframes kept in time order; the first one always stands at the event start.</summary>
    public partial class VideoMotionKeyframes : IEnumerable<VideoMotionKeyframe>
    {
        readonly List<VideoMotionKeyframe> keyframes = new List<VideoMotionKeyframe>();
        readonly VideoEvent owner;
        public VideoMotionKeyframes(VideoEvent owner) { this.owner = owner; Clear(); }
        public int Count => keyframes.Count;
        public VideoMotionKeyframe this[int index] => keyframes[index];
        public void Add(VideoMotionKeyframe k)
        {
            keyframes.RemoveAll(o => o.Position == k.Position);
            keyframes.Insert(keyframes.Count(o => o.Position < k.Position), k);
        }
        public bool Remove(VideoMotionKeyframe k) => keyframes.Remove(k);
        /// <summary>Removes the keyframes; a plain one stays at the event start.</summary>
        public void Clear() { keyframes.Clear(); keyframes.Add(new VideoMotionKeyframe(owner?.Project, new Timecode())); }
        public IEnumerator<VideoMotionKeyframe> GetEnumerator() => keyframes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class VideoMotion
    {
        public VideoMotion(VideoEvent owner) { Keyframes = new VideoMotionKeyframes(owner); }
        public VideoMotionKeyframes Keyframes { get; }
        public bool ScaleToFill { get; set; }
        byte[] nativeState;
        public byte[] GetNativeState() => nativeState ?? new byte[0];
        public void SetNativeState(byte[] state) => nativeState = state;
    }

    public partial class Effect
    {
        byte[] nativeState;
        /// <summary>The plug-in's opaque state; the stand-in keeps what was set.</summary>
        public byte[] GetNativeState() => nativeState ?? new byte[0];
        public bool SetNativeState(byte[] state) { nativeState = state; return true; }
    }

    public partial class OFXEffect
    {
        public OFXParameter this[string name] => FindParameterByName(name);
        public string PlugInPath => Effect?.PlugIn?.UniqueID;
    }


    public abstract partial class OFXParameter
    {
        internal virtual OFXParameter Copy() => (OFXParameter)MemberwiseClone();
    }

    public partial class OFXParameter<T>
    {
        internal override OFXParameter Copy()
        {
            var c = (OFXParameter<T>)MemberwiseClone();
            c.keyframes = null;
            foreach (OFXKeyframe<T> k in Keyframes) c.SetValueAtTime(k.Time, k.Value, k.Interpolation);
            c.IsAnimated = IsAnimated;
            return c;
        }
    }

    public struct OFXDouble3D { public double X, Y, Z; }
    public struct OFXInteger3D { public int X, Y, Z; }
    public struct OFXColor
    {
        public OFXColor(double r, double g, double b) : this(r, g, b, 1) { }
        public OFXColor(double r, double g, double b, double a) { R = r; G = g; B = b; A = a; }
        public double R, G, B, A;
    }

    public partial class OFXDoubleKeyframe : OFXKeyframe<double> { }
    public partial class OFXDouble2DKeyframe : OFXKeyframe<OFXDouble2D> { }
    public partial class OFXDouble3DKeyframe : OFXKeyframe<OFXDouble3D> { }
    public partial class OFXIntegerKeyframe : OFXKeyframe<int> { }
    public partial class OFXInteger2DKeyframe : OFXKeyframe<OFXInteger2D> { }
    public partial class OFXInteger3DKeyframe : OFXKeyframe<OFXInteger3D> { }
    public partial class OFXBooleanKeyframe : OFXKeyframe<bool> { }
    public partial class OFXChoiceKeyframe : OFXKeyframe<OFXChoice> { }
    public partial class OFXStringKeyframe : OFXKeyframe<string> { }
    public partial class OFXCustomKeyframe : OFXKeyframe<string> { }
    public partial class OFXRGBKeyframe : OFXKeyframe<OFXColor> { }
    public partial class OFXRGBAKeyframe : OFXKeyframe<OFXColor> { }

    public partial class OFXDoubleParameter
    {
        public double Min { get; set; } = 0;
        public double Max { get; set; } = 1;
        protected override OFXKeyframe<double> NewKeyframe() => new OFXDoubleKeyframe();
    }
    public partial class OFXIntegerParameter
    {
        protected override OFXKeyframe<int> NewKeyframe() => new OFXIntegerKeyframe();
    }
    public partial class OFXBooleanParameter
    {
        protected override OFXKeyframe<bool> NewKeyframe() => new OFXBooleanKeyframe();
    }
    public partial class OFXStringParameter
    {
        protected override OFXKeyframe<string> NewKeyframe() => new OFXStringKeyframe();
    }
    public partial class OFXChoiceParameter
    {
        protected override OFXKeyframe<OFXChoice> NewKeyframe() => new OFXChoiceKeyframe();
    }
    public partial class OFXDouble2DParameter
    {
        protected override OFXKeyframe<OFXDouble2D> NewKeyframe() => new OFXDouble2DKeyframe();
    }
    public partial class OFXDouble3DParameter : OFXParameter<OFXDouble3D>
    {
        public OFXDouble3DParameter(string name) : base(name) { }
        protected override OFXKeyframe<OFXDouble3D> NewKeyframe() => new OFXDouble3DKeyframe();
    }
    public partial class OFXInteger2DParameter
    {
        protected override OFXKeyframe<OFXInteger2D> NewKeyframe() => new OFXInteger2DKeyframe();
    }
    public partial class OFXInteger3DParameter : OFXParameter<OFXInteger3D>
    {
        public OFXInteger3DParameter(string name) : base(name) { }
        protected override OFXKeyframe<OFXInteger3D> NewKeyframe() => new OFXInteger3DKeyframe();
    }
    public partial class OFXRGBParameter : OFXParameter<OFXColor>
    {
        public OFXRGBParameter(string name) : base(name) { }
        protected override OFXKeyframe<OFXColor> NewKeyframe() => new OFXRGBKeyframe();
    }
    public partial class OFXRGBAParameter : OFXParameter<OFXColor>
    {
        public OFXRGBAParameter(string name) : base(name) { }
        protected override OFXKeyframe<OFXColor> NewKeyframe() => new OFXRGBAKeyframe();
    }
    public partial class OFXCustomParameter
    {
        protected override OFXKeyframe<string> NewKeyframe() => new OFXCustomKeyframe();
    }

    public partial class XmlSettings
    {
        public XmlSettings() { }
        public XmlSettings(string path) { SettingsFile = path; }
        /// <summary>Reads a stored boolean; false when the setting was never stored.</summary>
        public bool GetBool(string name, ref bool value)
        {
            var s = new StringSetting(name);
            if (!GetSetting(s)) return false;
            value = s.Value == "true" || s.Value == "True";
            return true;
        }
        public void SetBool(string name, bool value) => SetSetting(new StringSetting(name) { Value = value ? "true" : "false" });
    }

    public partial class Project : IDisposable
    {
        public bool IsDisposed { get; private set; }
        public void Dispose() { IsDisposed = true; }

        /// <summary>A deep copy: media, bins, tracks, events with takes, fades, envelopes, motion and effects, groups, markers, regions.</summary>
        public Project CloneProject()
        {
            var c = new Project { FilePath = FilePath, IsModified = IsModified };
            MediaPool saved = MediaPool.Current;
            MediaPool.Current = c.MediaPool;
            try
            {
                Copy(Video, c.Video); Copy(Audio, c.Audio); Copy(Summary, c.Summary); Copy(Ruler, c.Ruler);
                var media = new Dictionary<Media, Media>();
                Media Map(Media m)
                {
                    if (m == null) return null;
                    if (media.TryGetValue(m, out Media n)) return n;
                    n = m is Subclip sc ? new Subclip(c, sc.FilePath, sc.Start, sc.Length, sc.Reverse, sc.Title) { ParentMedia = Map(sc.ParentMedia) }
                        : m is NestedProject ? new NestedProject(m.FilePath)
                        : m.IsGenerated() ? new Media(m.Generator.PlugIn, m.GeneratorPreset) : new Media(m.FilePath);
                    if (!c.MediaPool.Contains(n)) c.MediaPool.Register(n);
                    media[m] = n;
                    n.Length = m.Length; n.Comment = m.Comment; n.TimecodeIn = m.TimecodeIn; n.RulerFormat = m.RulerFormat; n.Project = c;
                    n.Streams.Clear();
                    foreach (MediaStream s in m.Streams) n.Streams.Add(CopyStream(s, n));
                    n.Markers.AddRange(m.Markers.Select(k => new MediaMarker(k.Position, k.Label)));
                    n.Regions.AddRange(m.Regions.Select(k => new MediaRegion(k.Position, k.Length, k.Label)));
                    n.Effects.AddRange(m.Effects.Select(CopyEffect));
                    return n;
                }
                foreach (Media m in MediaPool.ToList()) Map(m);
                CopyBin(MediaPool.RootMediaBin, c.MediaPool.RootMediaBin, c, Map);
                var groups = Groups.ToDictionary(g => g, g => new TrackEventGroup(c));
                foreach (TrackEventGroup g in groups.Values) c.Groups.Add(g);
                foreach (Track t in Tracks)
                {
                    Track nt = t is AudioTrack ? (Track)new AudioTrack(c.Tracks.Count, t.Name) : new VideoTrack(c.Tracks.Count, t.Name);
                    Copy(t, nt);
                    c.Tracks.Add(nt);
                    nt.Effects.AddRange(t.Effects.Select(CopyEffect));
                    foreach (Envelope en in t.Envelopes) nt.Envelopes.Add(CopyEnvelope(en));
                    foreach (TrackEvent e in t.Events)
                    {
                        TrackEvent ne = e is AudioEvent ? (TrackEvent)new AudioEvent(e.Start, e.Length, e.Name) : new VideoEvent(e.Start, e.Length, e.Name);
                        Copy(e, ne); Copy(e.FadeIn, ne.FadeIn); Copy(e.FadeOut, ne.FadeOut);
                        if (e.FadeIn.Transition != null) ne.FadeIn.Transition = CopyEffect(e.FadeIn.Transition);
                        if (e.FadeOut.Transition != null) ne.FadeOut.Transition = CopyEffect(e.FadeOut.Transition);
                        nt.Events.Add(ne);
                        foreach (Take k in e.Takes)
                        {
                            Media nm = Map(k.Media);
                            MediaStream ns = nm?.Streams.ElementAtOrDefault(k.MediaStream.Index);
                            Take nk = new Take(ns, k.IsActive, k.Name) { Offset = k.Offset };
                            if (k.FirstAudioChannelIndex != 0 || k.AudioChannelCount != ((k.MediaStream as AudioStream)?.Channels ?? 0)) nk.SetAudioChannels(k.FirstAudioChannelIndex, k.AudioChannelCount);
                            ne.Takes.Add(nk);
                        }
                        if (e is VideoEvent ve && ne is VideoEvent nve)
                        {
                            nve.Effects.AddRange(ve.Effects.Select(CopyEffect));
                            foreach (Envelope en in ve.Envelopes) nve.Envelopes.Add(CopyEnvelope(en));
                            nve.VideoMotion.Keyframes.Clear();
                            foreach (VideoMotionKeyframe k in ve.VideoMotion.Keyframes)
                                nve.VideoMotion.Keyframes.Add(new VideoMotionKeyframe(c, k.Position) { Bounds = new VideoMotionBounds(k.TopLeft, k.TopRight, k.BottomRight, k.BottomLeft), Center = k.Center, Rotation = k.Rotation, Smoothness = k.Smoothness, Type = k.Type });
                            nve.VideoMotion.ScaleToFill = ve.VideoMotion.ScaleToFill;
                            nve.VideoMotion.SetNativeState(ve.VideoMotion.GetNativeState());
                        }
                        if (e is AudioEvent ae && ne is AudioEvent nae)
                        {
                            nae.Effects.AddRange(ae.Effects.Select(CopyEffect));
                            foreach (Envelope en in ae.Envelopes) nae.Envelopes.Add(CopyEnvelope(en));
                            nae.SetNormalize(ae.Normalize, ae.NormalizeGain);
                        }
                        if (e.Group != null) groups[e.Group].Add(ne);
                    }
                }
                foreach (Marker m in Markers) c.Markers.Add(new Marker(m.Position, m.Label));
                foreach (Region r in Regions) c.Regions.Add(new Region(r.Position, r.Length, r.Label));
            }
            finally { MediaPool.Current = saved; }
            return c;
        }

        static void CopyBin(MediaBin from, MediaBin to, Project c, Func<Media, Media> map)
        {
            foreach (object item in from)
                if (item is MediaBin b) { var nb = new MediaBin(c, b.Name); to.Add(nb); CopyBin(b, nb, c, map); }
                else to.Add(map((Media)item));
        }

        static MediaStream CopyStream(MediaStream s, Media owner)
        {
            MediaStream n = s is AudioStream ? (MediaStream)new AudioStream(owner) : new VideoStream(owner);
            Copy(s, n);
            return n;
        }

        static Envelope CopyEnvelope(Envelope e)
        {
            var n = new Envelope(e.Type);
            n.Points.Clear();
            foreach (EnvelopePoint p in e.Points) n.Points.Add(new EnvelopePoint(p.X, p.Y, p.Curve));
            return n;
        }

        internal static Effect CopyEffect(Effect e)
        {
            var n = new Effect(e.PlugIn) { Preset = e.Preset, Bypass = e.Bypass, ApplyBeforePanCrop = e.ApplyBeforePanCrop };
            n.OFXEffect.Parameters.Clear();
            n.OFXEffect.Parameters.AddRange(e.OFXEffect.Parameters.Select(p => p.Copy()));
            n.SetNativeState(e.GetNativeState());
            return n;
        }

        /// <summary>Copies the public settable value properties (numbers, strings, enums, timecodes) of one object to another of the same kind.</summary>
        static void Copy(object from, object to)
        {
            foreach (var p in from.GetType().GetProperties())
            {
                if (!p.CanWrite || p.GetSetMethod() == null || p.GetIndexParameters().Length > 0 || !p.DeclaringType.IsAssignableFrom(to.GetType())) continue;
                Type t = p.PropertyType;
                if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(Timecode))
                    p.SetValue(to, p.GetValue(from));
            }
        }
    }
}
