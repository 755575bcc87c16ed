// Stand-in for the host editor's project model (namespace CalsaVel.Vegas): a plain in-memory
// timeline of tracks, events, takes and media that keeps real state so commands compute results.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace CalsaVel.Vegas
{
    public enum MediaType { Unknown = 0, Video = 1, Audio = 2, Text = 4, Marker = 8 }

    /// <summary>A list that tells each item it was added or removed, so owners stay in step.</summary>
    public class OwnedList<T> : Collection<T>
    {
        internal Action<T> Added, Removed;
        protected override void InsertItem(int index, T item) { base.InsertItem(index, item); Added?.Invoke(item); }
        protected override void RemoveItem(int index) { T item = this[index]; base.RemoveItem(index); Removed?.Invoke(item); }
        protected override void SetItem(int index, T item) { Removed?.Invoke(this[index]); base.SetItem(index, item); Added?.Invoke(item); }
        public void AddRange(IEnumerable<T> items) { foreach (T i in items.ToList()) Add(i); }
    }

    public partial class Project
    {
        public Project()
        {
            Tracks = new Tracks(this);
            MediaPool = new MediaPool(this);
        }
        public string FilePath { get; set; }
        public Tracks Tracks { get; }
        public MediaPool MediaPool { get; }
        public bool IsModified { get; set; }
        public override string ToString() => FilePath ?? "(untitled)";
    }

    public partial class Tracks : OwnedList<Track>
    {
        readonly Project project;
        public Tracks(Project project)
        {
            this.project = project;
            Added = t => t.Project = project;
            Removed = t => t.Project = null;
        }
        protected override void InsertItem(int index, Track item)
        {
            if (index == Count && item.requestedIndex >= 0 && item.requestedIndex < Count) index = item.requestedIndex;
            base.InsertItem(index, item);
        }
    }

    public abstract partial class Track
    {
        internal int requestedIndex = -1;
        protected Track(MediaType type, int index, string name)
        {
            MediaType = type; requestedIndex = index; Name = name;
            Events = new TrackEvents(this);
        }
        protected Track(Project project, MediaType type, int index, string name) : this(type, index, name) { }
        public Project Project { get; internal set; }
        public MediaType MediaType { get; }
        public string Name { get; set; }
        public int Index => Project?.Tracks.IndexOf(this) ?? requestedIndex;
        public int DisplayIndex => Index + 1;
        public TrackEvents Events { get; }
        public bool Selected { get; set; }
        public bool Mute { get; set; }
        public bool Solo { get; set; }
        public Effects Effects { get; } = new Effects();
        public bool IsVideo() => MediaType == MediaType.Video;
        public bool IsAudio() => MediaType == MediaType.Audio;
        public override string ToString() => Name;
    }

    public partial class VideoTrack : Track
    {
        public VideoTrack() : this(-1, null) { }
        public VideoTrack(int index) : this(index, null) { }
        public VideoTrack(int index, string name) : base(MediaType.Video, index, name) { }
        public VideoTrack(Project project, int index) : this(index, null) { }
        public VideoTrack(Project project, int index, string name) : this(index, name) { }
    }

    public partial class AudioTrack : Track
    {
        public AudioTrack() : this(-1, null) { }
        public AudioTrack(int index) : this(index, null) { }
        public AudioTrack(int index, string name) : base(MediaType.Audio, index, name) { }
        public AudioTrack(Project project, int index) : this(index, null) { }
        public AudioTrack(Project project, int index, string name) : this(index, name) { }
    }

    public partial class TrackEvents : OwnedList<TrackEvent>
    {
        public TrackEvents(Track track)
        {
            Added = e => e.Track = track;
            Removed = e => e.Track = null;
        }
    }

    public abstract partial class TrackEvent
    {
        protected TrackEvent(MediaType type, Timecode start, Timecode length, string name)
        {
            MediaType = type;
            Start = start ?? new Timecode();
            Length = length ?? new Timecode();
            Name = name;
            Takes = new Takes(this);
        }
        public MediaType MediaType { get; }
        public Track Track { get; internal set; }
        public Project Project => Track?.Project;
        public string Name { get; set; }
        public Timecode Start { get; set; }
        public Timecode Length { get; set; }
        public Timecode End { get => Start + Length; set => Length = value - Start; }
        public bool Selected { get; set; }
        public bool Mute { get; set; }
        public bool Locked { get; set; }
        public double PlaybackRate { get; set; } = 1.0;
        public int Index => Track?.Events.IndexOf(this) ?? -1;
        public Takes Takes { get; }
        public Take ActiveTake
        {
            get => Takes.FirstOrDefault(t => t.IsActive) ?? Takes.FirstOrDefault();
            set { foreach (Take t in Takes) t.IsActive = ReferenceEquals(t, value); }
        }
        public bool IsVideo() => MediaType == MediaType.Video;
        public bool IsAudio() => MediaType == MediaType.Audio;
        public override string ToString() => $"{MediaType} event {Name} at {Start}";

        /// <summary>Splits the event at an offset from its start; the returned right part lands on the same track.</summary>
        public TrackEvent Split(Timecode offset)
        {
            TrackEvent right = CloneShape(Start + offset, Length - offset);
            foreach (Take t in Takes) right.Takes.Add(new Take(t.MediaStream, t.IsActive) { Offset = t.Offset + offset, Name = t.Name });
            Length = offset;
            Track?.Events.Insert(Index + 1, right);
            Group?.Add(right);
            return right;
        }

        /// <summary>Copies the event, with its takes, onto a track at a position.</summary>
        public TrackEvent Copy(Track destination, Timecode start)
        {
            TrackEvent copy = CloneShape(start, Length);
            foreach (Take t in Takes) copy.Takes.Add(new Take(t.MediaStream, t.IsActive) { Offset = t.Offset, Name = t.Name });
            destination.Events.Add(copy);
            return copy;
        }

        protected abstract TrackEvent CloneShape(Timecode start, Timecode length);
        internal TrackEvent CopyCommon(TrackEvent to)
        {
            to.Name = Name; to.Mute = Mute; to.PlaybackRate = PlaybackRate; to.Selected = Selected;
            return to;
        }
    }

    public partial class VideoEvent : TrackEvent
    {
        public VideoEvent() : this(new Timecode(), new Timecode(), null) { }
        public VideoEvent(Timecode start, Timecode length) : this(start, length, null) { }
        public VideoEvent(Timecode start, Timecode length, string name) : base(MediaType.Video, start, length, name) { }
        public VideoEvent(Project project, Timecode start, Timecode length) : this(start, length, null) { }
        public VideoEvent(Project project, Timecode start, Timecode length, string name) : this(start, length, name) { }
        public Effects Effects { get; } = new Effects();
        protected override TrackEvent CloneShape(Timecode start, Timecode length) { var e = new VideoEvent(start, length, Name); e.Effects.AddRange(Effects.Select(Project.CopyEffect)); return CopyCommon(e); }
    }

    public partial class AudioEvent : TrackEvent
    {
        public AudioEvent() : this(new Timecode(), new Timecode(), null) { }
        public AudioEvent(Timecode start, Timecode length) : this(start, length, null) { }
        public AudioEvent(Timecode start, Timecode length, string name) : base(MediaType.Audio, start, length, name) { }
        public AudioEvent(Project project, Timecode start, Timecode length) : this(start, length, null) { }
        public AudioEvent(Project project, Timecode start, Timecode length, string name) : this(start, length, name) { }
        public Effects Effects { get; } = new Effects();
        protected override TrackEvent CloneShape(Timecode start, Timecode length) { var e = new AudioEvent(start, length, Name); e.Effects.AddRange(Effects.Select(Project.CopyEffect)); return CopyCommon(e); }
    }

    public partial class Takes : OwnedList<Take>
    {
        public Takes(TrackEvent owner)
        {
            Added = t => { t.Event = owner; if (t.IsActive) foreach (Take o in this) if (!ReferenceEquals(o, t)) o.IsActive = false; };
            Removed = t => t.Event = null;
        }
    }

    public partial class Take
    {
        public Take(MediaStream stream) : this(stream, true) { }
        public Take(MediaStream stream, bool makeActive) : this(stream, makeActive, null) { }
        public Take(MediaStream stream, bool makeActive, string name)
        {
            MediaStream = stream; IsActive = makeActive; Name = name ?? stream?.Parent?.FilePath;
        }
        public MediaStream MediaStream { get; set; }
        public Media Media => MediaStream?.Parent;
        public TrackEvent Event { get; internal set; }
        public string Name { get; set; }
        public Timecode Offset { get; set; } = new Timecode();
        public bool IsActive { get; set; }
        public int Index => Event?.Takes.IndexOf(this) ?? -1;
        public Timecode AvailableLength => Media == null ? new Timecode() : Media.Length - Offset;
    }

    public partial class Media
    {
        public Media(string path) : this(path, null) { }
        public Media(string path, string label)
        {
            FilePath = path;
            Streams = new MediaStreams(this);
            // Every file starts at ten seconds, and only a readable WAV header below replaces it,
            // so other audio and video files keep this fixed length instead of the length the host
            // measures from the media.
            Length = Timecode.FromSeconds(10);
            // A file path alone says nothing of its streams; guess from the extension, as the
            // host's media probe would find them; a WAV file's header gives its channels, rate and length.
            string ext = Path.GetExtension(path ?? "").ToLowerInvariant();
            bool audioOnly = ext == ".wav" || ext == ".mp3" || ext == ".aac" || ext == ".flac" || ext == ".ogg" || ext == ".m4a";
            bool stillOrVideo = !audioOnly;
            bool still = ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".bmp" || ext == ".gif" || ext == ".tif" || ext == ".tiff";
            if (stillOrVideo) Streams.Add(new VideoStream(this));
            if (audioOnly || (!still && ext != "")) Streams.Add(new AudioStream(this));
            byte[] wav = ext == ".wav" && File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
            if (wav.Length > 12 && System.Text.Encoding.ASCII.GetString(wav, 8, 4) == "WAVE")
            {
                var header = WaveAudio.Header(wav);
                GetAudioStreamByIndex(0).Channels = header.channels; GetAudioStreamByIndex(0).SampleRate = header.rate;
                long bytesPerSecond = (long)header.channels * (header.bits / 8) * header.rate;
                if (header.dataAt >= 0 && bytesPerSecond > 0) Length = Timecode.FromNanos(header.dataLen * Timecode.NanosPerSecond / bytesPerSecond);
            }
            MediaPool.Current?.Register(this);
        }
        public Media(PlugInNode generator, string preset)
        {
            Generator = generator == null ? null : new Effect(generator) { Preset = preset }; FilePath = generator?.Name; GeneratorPreset = preset;
            Streams = new MediaStreams(this);
            Streams.Add(new VideoStream(this));
            Length = Timecode.FromSeconds(10);
            MediaPool.Current?.Register(this);
        }
        public Media(Project project, PlugInNode generator, string preset) : this(generator, preset) { }

        public string FilePath { get; set; }
        public string KeyString => FilePath;
        public Timecode Length { get; set; }
        public MediaStreams Streams { get; }
        public Effects Effects { get; } = new Effects();
        public Effect Generator { get; }
        public string GeneratorPreset { get; set; }
        public bool IsGenerated() => Generator != null;
        public bool IsOffline() => Generator == null && FilePath != null && !File.Exists(FilePath);
        public bool HasVideo() => Streams.Any(s => s.MediaType == MediaType.Video);
        public bool HasAudio() => Streams.Any(s => s.MediaType == MediaType.Audio);
        public int StreamCount(MediaType type) => Streams.Count(s => s.MediaType == type);
        public VideoStream GetVideoStreamByIndex(int index) => Streams.OfType<VideoStream>().ElementAtOrDefault(index);
        public AudioStream GetAudioStreamByIndex(int index) => Streams.OfType<AudioStream>().ElementAtOrDefault(index);
        public override string ToString() => FilePath;
    }

    public partial class MediaStreams : OwnedList<MediaStream>
    {
        public MediaStreams(Media media) { Added = s => s.Parent = media; }
        public MediaStream GetItemByMediaType(MediaType type, int index) => this.Where(s => s.MediaType == type).ElementAtOrDefault(index);
    }

    public abstract partial class MediaStream
    {
        protected MediaStream(MediaType type) { MediaType = type; }
        public MediaType MediaType { get; }
        public Media Parent { get; internal set; }
        public int Index => Parent?.Streams.IndexOf(this) ?? -1;
        public Timecode Length => Parent?.Length;
    }

    public partial class VideoStream : MediaStream
    {
        public VideoStream(Media media) : base(MediaType.Video) { }
        /// <summary>
        /// Width, height and frame rate are fixed defaults here and are never read from the file,
        /// whereas the host reports the stream's actual format.
        /// </summary>
        public int Width { get; set; } = 1920;
        public int Height { get; set; } = 1080;
        public double FrameRate { get; set; } = 29.97;
    }

    public partial class AudioStream : MediaStream
    {
        public AudioStream(Media media) : base(MediaType.Audio) { }
        /// <summary>
        /// Channels and sample rate stay at 2 and 48000 unless the Media constructor finds a WAV
        /// header, so MP3, AAC and the other audio files always report these defaults.
        /// </summary>
        public int Channels { get; set; } = 2;
        public double SampleRate { get; set; } = 48000;
    }

    public partial class MediaPool : IEnumerable<Media>
    {
        /// <summary>The pool of the project the stand-in host has open; new media registers there.</summary>
        internal static MediaPool Current;
        readonly List<Media> media = new List<Media>();
        readonly Project project;
        public MediaPool(Project project) { this.project = project; }
        internal void Register(Media m) { if (m.FilePath != null && Find(m.FilePath) != null && m.Generator == null) return; media.Add(m); }
        public int Count => media.Count;
        public Media Find(string key) => media.FirstOrDefault(m => string.Equals(m.FilePath, key, StringComparison.OrdinalIgnoreCase));
        public Media AddMedia(string path) => Find(path) ?? new Media(path);
        public bool Remove(Media m) => media.Remove(m);
        public bool Remove(string key) => media.Remove(Find(key));
        public void Clear() => media.Clear();
        public Media[] GetSelectedMedia() => media.Where(m => SelectedMedia.Contains(m)).ToArray();
        public HashSet<Media> SelectedMedia { get; } = new HashSet<Media>();
        public IEnumerator<Media> GetEnumerator() => media.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Marks a group of changes; the stand-in records the labels so a run can show them.</summary>
    public partial class UndoBlock : IDisposable
    {
        public static readonly List<string> Log = new List<string>();
        public UndoBlock(string label) : this(null, label) { }
        public UndoBlock(Project project, string label) { Label = label; Log.Add(label); }
        public UndoBlock(Project project, string label, bool unused) : this(project, label) { }
        public string Label { get; }
        /// <summary>
        /// Cancel is only stored and Dispose does nothing with it, so setting it undoes no change
        /// here, unlike the host, where a cancelled block discards the changes made inside it.
        /// </summary>
        public bool Cancel { get; set; }
        public void Dispose() { }
    }
}
