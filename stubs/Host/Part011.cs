// Host stand-in (namespace CalsaVel.Vegas): the members and types part 011 (VegasUtilities) calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CalsaVel.Vegas
{
    public partial class CustomCommand
    {
        /// <summary>The host's nested form of the script arguments; an object argument (dialog args, configs) arrives in it.</summary>
        public class CustomScriptArgs : CalsaVel.Vegas.CustomScriptArgs
        {
            public CustomScriptArgs(object args) : base(args) { }
        }
    }

    public enum DialogReturnType { No = 0, Yes = 1, ReturnCode_CancelNo = 0, ReturnCode_OkYes = 1, ReturnCode_Cancel = 2 }

    /// <summary>What the host passes to its information and radio dialogs, and gets back from them.</summary>
    public interface IInfoDialogArgs
    {
        string Title { get; set; }
        string Description { get; set; }
        bool ShowCancelNo { get; set; }
        bool IsYesOrNo { get; set; }
        bool ShowThreeButtons { get; set; }
        bool DisplayDontAskAgain { get; set; }
        bool AlwaysPreserveShowAgainState { get; set; }
        string OkText { get; set; }
        string AlternateCheckboxText { get; set; }
        string Radio1Text { get; set; }
        string Radio2Text { get; set; }
        string Radio3Text { get; set; }
        string Radio4Text { get; set; }
        bool WasCancelled { get; set; }
        bool DontAskAgain { get; set; }
        int SelectionInt { get; set; }
        DialogReturnType ReturnCode { get; set; }
        int ReturnCodeInt { get; set; }
    }

    public partial class InfoDialogArgs : IInfoDialogArgs
    {
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public bool ShowCancelNo { get; set; }
        public bool IsYesOrNo { get; set; }
        public bool ShowThreeButtons { get; set; }
        public bool DisplayDontAskAgain { get; set; }
        public bool AlwaysPreserveShowAgainState { get; set; }
        public string OkText { get; set; } = "";
        public string AlternateCheckboxText { get; set; } = "";
        public string Radio1Text { get; set; } = "";
        public string Radio2Text { get; set; } = "";
        public string Radio3Text { get; set; } = "";
        public string Radio4Text { get; set; } = "";
        public bool WasCancelled { get; set; } = true;
        public bool DontAskAgain { get; set; }
        public int SelectionInt { get; set; }
        public DialogReturnType ReturnCode { get; set; }
        public int ReturnCodeInt { get; set; }
    }

    /// <summary>What the host passes to its open/save file dialog commands, and gets back.</summary>
    public interface IFileDialogArgs
    {
        string Filter { get; set; }
        int FilterIndex { get; set; }
        string FilePath { get; set; }
        string DefaultName { get; set; }
        bool IsOK { get; set; }
        bool FileExists { get; set; }
    }

    public partial class FileDialogArgs : IFileDialogArgs
    {
        public string Filter { get; set; } = "";
        public int FilterIndex { get; set; } = 1;
        public string FilePath { get; set; } = "";
        public string DefaultName { get; set; } = "";
        public bool IsOK { get; set; }
        public bool FileExists { get; set; }
    }

    /// <summary>The host's selective-paste choices: numbered attributes with names and states, and the video FX to paste.</summary>
    public interface ISelPastAttrConfig { }

    public partial class SelPastAttrConfig : ISelPastAttrConfig
    {
        readonly Dictionary<int, bool> items = new Dictionary<int, bool>();
        readonly Dictionary<int, string> names = new Dictionary<int, string>();
        readonly Dictionary<int, bool> hasButton = new Dictionary<int, bool>();
        readonly List<(string id, string name, bool on)> videoFX = new List<(string, string, bool)>();
        readonly Dictionary<int, int> subPrefs = new Dictionary<int, int>();
        public bool CancelDlg { get; set; }
        public void AddItem(int key, string name, bool state, bool hasActionButton = false) { items[key] = state; names[key] = name; hasButton[key] = hasActionButton; }
        public Dictionary<int, bool> GetItems() => items;
        public Dictionary<int, string> GetNames() => names;
        public Dictionary<int, bool> GetHasButtonItems() => hasButton;
        public void SetItemState(int key, bool state) => items[key] = state;
        public void AddVideoFXItem(string id, string name, bool on) => videoFX.Add((id, name, on));
        public void GetVideoFXCount(out int count) => count = videoFX.Count;
        public void GetVideoFXItem(int i, out string id, out string name, out bool on) { (id, name, on) = videoFX[i]; }
        public void SetVideoFXItemState(int i, bool on) => videoFX[i] = (videoFX[i].id, videoFX[i].name, on);
        public void GetSubPrefItemState(int i, out int state) => subPrefs.TryGetValue(i, out state);
        public void SetSubPrefItemState(int i, int state) => subPrefs[i] = state;
    }

    /// <summary>One row of the host's preference grid.</summary>
    public partial class PreferenceEntry
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public bool IsInternal { get; set; } = true;
        public bool Visible { get; set; } = true;
    }

    public interface IPreferenceDialogConfig { }

    public partial class PreferenceDialogConfig : IPreferenceDialogConfig
    {
        public List<PreferenceEntry> Items { get; } = new List<PreferenceEntry>();
        public bool CancelDlg { get; set; }
        public List<PreferenceEntry> GetItems() => Items;
    }

    /// <summary>One entry of the host's burger menu, shown checked when it is on the menu.</summary>
    public partial class BurgerMenuConfigItem
    {
        public BurgerMenuConfigItem(string name, bool isChecked) { Name = name; Checked = isChecked; }
        public string Name { get; set; }
        public bool Checked { get; set; }
        public override string ToString() => Name;
    }

    public interface IBurgerMenuConfig { }

    public partial class BurgerMenuConfig : IBurgerMenuConfig
    {
        public List<BurgerMenuConfigItem> Items { get; } = new List<BurgerMenuConfigItem>();
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public bool CancelDlg { get; set; }
        public List<BurgerMenuConfigItem> GetItems() => Items;
    }

    public enum InterfaceType { Default, Dark, Medium, Light, Extra, Lighter }
    public enum SettingsPathID { PrefsSettingsPath }

    /// <summary>Values one part of the host hands to a script by name; each is read once.</summary>
    public partial interface IDataExchange
    {
        void GetAndRemoveInt64(string name, out long value);
    }

    public partial class DataExchange : IDataExchange
    {
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public void SetInt64(string name, long value) => Values[name] = value;
        /// <summary>The value stored under the name, removed as it is read; missing gives the fallback.</summary>
        T TakeValue<T>(string name, T missing)
        {
            T value = Values.TryGetValue(name, out object v) ? (T)v : missing;
            Values.Remove(name);
            return value;
        }
        public void GetAndRemoveInt64(string name, out long value) => value = TakeValue(name, -1L);
    }

    /// <summary>Shows a folder browser owned by a window; the stand-in shows the WinForms dialog, or a
    /// queued dialog answer "file:PATH" selects PATH and presses OK (a run without a user).</summary>
    public static partial class FolderBrowserLauncher
    {
        public static System.Windows.Forms.DialogResult ShowFolderBrowser(System.Windows.Forms.FolderBrowserDialog dlg, System.Windows.Forms.IWin32Window owner)
        {
            string path = DialogAnswers.TakeFile();
            if (path == null) return dlg.ShowDialog(owner);
            dlg.SelectedPath = path;
            return System.Windows.Forms.DialogResult.OK;
        }
    }

    public static partial class Appgrade
    {
        public static bool IsMovieStudio() => false;
    }

    public partial class StringSetting
    {
        public StringSetting(string name, string value) : this(name) { Value = value; }
    }

    public partial class Vegas
    {
        public string ShortAppName { get; set; } = "VEGAS";
        public InterfaceType InterfaceType { get; set; } = InterfaceType.Dark;
        public void GetInterfaceType(out InterfaceType type) => type = InterfaceType;
        public int UIUpdates { get; private set; }
        public void UpdateUI() => UIUpdates++;
        public Timecode Cursor { get => Transport.CursorPosition; set => Transport.CursorPosition = value; }
        public string GetApplicationDataPath(Environment.SpecialFolder folder) => ApplicationDataFolder ?? Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(folder, Environment.SpecialFolderOption.Create), ShortAppName)).FullName;
        public Media AddMedia(string path) => Project.MediaPool.AddMedia(path);
        public bool OpenProject(string path) { ProjectFile.Load(this, path); return true; }
        public bool NewProject(bool promptSave, bool showDialog) { Project = new Project(); return true; }
        public bool ImportFile(string path, bool autoOpenMedia, bool openAsNew) => AddMedia(path) != null;

        /// <summary>What scripts and other parts hand over through COM.GetData.</summary>
        public static DataExchange Data { get; } = new DataExchange();

        public static partial class COM
        {
            public static readonly List<string> Calls = new List<string>();
            public static bool UndoBlockCheckSuppressed { get; private set; }
            public static void SuppressUndoBlockCheck(bool suppress) => UndoBlockCheckSuppressed = suppress;
            /// <summary>The host runs the frame command; the stand-in records and logs it.</summary>
            public static void PostFrameCommand(int id) { Calls.Add("PostFrameCommand " + id); Instance?.LogEvent("frame command: " + id); }
            public static void PurgeAllAutoSaveFiles(bool currentProjectOnly) => Calls.Add("PurgeAllAutoSaveFiles " + currentProjectOnly);
            public static void ShowHelp(IntPtr owner, uint topic) => Calls.Add("ShowHelp " + topic);
            public static void LaunchCreatorApp(string path) => Calls.Add("LaunchCreatorApp " + path);
            static readonly Dictionary<SettingsPathID, string> settingsPaths = new Dictionary<SettingsPathID, string>();
            public static void GetSettingsPath(SettingsPathID id, out string path) => settingsPaths.TryGetValue(id, out path);
            public static void SetSettingsPath(SettingsPathID id, string path) => settingsPaths[id] = path;
            public static void ApplyPreferences(IPreferenceDialogConfig config) => Calls.Add("ApplyPreferences");
            public static string OnlineHelpURL { get; private set; }
            public static void SetOnlineHelpURL(string url) { OnlineHelpURL = url; Instance?.LogEvent("online help URL: " + url); }
            public static void GetData(out IDataExchange data) => data = Data;
            public static void CloseVideoEffectUiIfNoFilters() => Calls.Add("CloseVideoEffectUiIfNoFilters");
        }
    }

    public partial class ProjectVideoProperties
    {
        public int Width { get; set; } = 1920;
        public int Height { get; set; } = 1080;
        public double PixelAspectRatio { get; set; } = 1.0;
        public double FrameRate { get => Timecode.DefaultFrameRate; set => Timecode.DefaultFrameRate = value; }
    }

    /// <summary>The project's video bus; its effects apply to the whole output.</summary>
    public partial class BusTrack
    {
        public Effects Effects { get; } = new Effects();
    }

    public partial class Project
    {
        public static Project ActiveProject => Vegas.Instance?.Project;
        public static partial class COM
        {
            public static string FilePath => ActiveProject?.FilePath;
        }
        public ProjectVideoProperties Video { get; } = new ProjectVideoProperties();
        public BusTrack VideoBus { get; } = new BusTrack();
        public TrackEventGroups TrackEventGroups { get; } = new TrackEventGroups();
        public TrackEventGroups Groups => TrackEventGroups;
        public bool Untitled { get; private set; }
        public void SetUntitledFlag() { Untitled = true; FilePath = null; }
        /// <summary>The host rebuilds its project state after settings change; nothing to rebuild here.</summary>
        public void CloneProject(string path) { }
        public int VideoFxUIUpdates { get; private set; }
        public void UpdateVideoFxUI() => VideoFxUIUpdates++;
        public bool SaveProject(string path)
        {
            FilePath = path;
            ProjectFile.Write(Vegas.Temporary(this)).Save(path);
            return true;
        }
    }

    public partial class Tracks
    {
        /// <summary>The host's collections are live: a loop sees tracks added or removed while it runs.</summary>
        public new IEnumerator<Track> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
    }

    public partial class TrackEvents
    {
        /// <summary>The host's collections are live: a loop sees events split or removed while it runs.</summary>
        public new IEnumerator<TrackEvent> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
    }

    /// <summary>Events grouped to move together; an event is in one group at most.</summary>
    public partial class TrackEventGroup : System.Collections.ObjectModel.Collection<TrackEvent>
    {
        public TrackEventGroup() { }
        public TrackEventGroup(Project project) { }
        protected override void InsertItem(int index, TrackEvent item)
        {
            if (Contains(item)) return;
            item.Group?.Remove(item);
            base.InsertItem(index, item);
            item.Group = this;
        }
        protected override void RemoveItem(int index) { this[index].Group = null; base.RemoveItem(index); }
    }

    public partial class TrackEventGroups : System.Collections.ObjectModel.Collection<TrackEventGroup>
    {
        /// <summary>Loops see the groups as they were when the loop began, so a group can be removed inside one.</summary>
        public new IEnumerator<TrackEventGroup> GetEnumerator() => this.ToList().GetEnumerator();
        protected override void RemoveItem(int index) { foreach (TrackEvent e in this[index].ToList()) this[index].Remove(e); base.RemoveItem(index); }
    }

    public abstract partial class TrackEvent
    {
        static long nextEventID;
        long eventID;
        public long EventID => eventID != 0 ? eventID : (eventID = ++nextEventID);
        public TrackEventGroup Group { get; internal set; }
        public bool IsGrouped => Group != null;
        public bool IsAdjustmentEvent => this is VideoAdjustmentEvent;
        public void AdjustStartLength(Timecode start, Timecode length, bool adjustTakes)
        {
            if (adjustTakes) foreach (Take t in Takes) t.Offset = t.Offset + (start - Start);
            Start = start; Length = length;
        }
        public Take AddTake(MediaStream stream, bool makeActive = true) { var take = new Take(stream, makeActive); Takes.Add(take); return take; }
        /// <summary>Slips the active take so it plays in sync with a grouped event of the same media.</summary>
        public void SyncBySlip(bool anyTrack)
        {
            TrackEvent other = Group?.FirstOrDefault(e => e != this && e.ActiveTake?.Media != null && e.ActiveTake.Media == ActiveTake?.Media);
            if (other != null) ActiveTake.Offset = other.ActiveTake.Offset + (Start - other.Start);
        }
    }

    public partial class VideoTrack
    {
        public VideoEvent AddVideoEvent(Timecode start, Timecode length) { var e = new VideoEvent(start, length); Events.Add(e); return e; }
    }

    public partial class AudioTrack
    {
        public AudioEvent AddAudioEvent(Timecode start, Timecode length) { var e = new AudioEvent(start, length); Events.Add(e); return e; }
        public bool ArmRecord { get; set; }
    }

    public partial class VideoAdjustmentEvent : VideoEvent
    {
        public VideoAdjustmentEvent() { }
        public VideoAdjustmentEvent(Timecode start, Timecode length) : base(start, length) { }
        public int FrameWidth { get; private set; }
        public int FrameHeight { get; private set; }
        public double PixelAspectRatio { get; private set; }
        public void UpdateDimensions(int width, int height, double pixelAspect) { FrameWidth = width; FrameHeight = height; PixelAspectRatio = pixelAspect; }
    }

    public partial class Take
    {
        public bool IsGenerator => Media?.IsGenerated() == true;
    }

    public enum EnvelopeType { Velocity, Composite, FadeToColor, Volume, Pan, Mute, CompositeLevel, FadeToColorType, Fader, MotionBlurType, TrackCompositeLevel, TrackMute, TrackPan, TrackVolume }

    public partial class EnvelopePoint
    {
        public EnvelopePoint(Timecode x, double y) { X = x; Y = y; }
        public Timecode X { get; set; }
        public double Y { get; set; }
    }

    /// <summary>Points kept in time order, as the host keeps them.</summary>
    public partial class EnvelopePoints : System.Collections.ObjectModel.Collection<EnvelopePoint>
    {
        protected override void InsertItem(int index, EnvelopePoint item) => base.InsertItem(this.Count(p => p.X <= item.X), item);
    }

    public partial class Envelope
    {
        public Envelope(EnvelopeType type)
        {
            Type = type;
            Neutral = type == EnvelopeType.Velocity || type == EnvelopeType.Composite ? 1.0 : 0.0;
            Points.Add(new EnvelopePoint(new Timecode(), Neutral));
        }
        public EnvelopeType Type { get; }
        public double Neutral { get; }
        public EnvelopePoints Points { get; } = new EnvelopePoints();
        /// <summary>The value at a time, linear between points.</summary>
        public double ValueAt(Timecode t)
        {
            EnvelopePoint before = Points.LastOrDefault(p => p.X <= t), after = Points.FirstOrDefault(p => p.X > t);
            if (before == null) return after?.Y ?? Neutral;
            if (after == null) return before.Y;
            return before.Y + (after.Y - before.Y) * (t.Nanos - before.X.Nanos) / (double)(after.X.Nanos - before.X.Nanos);
        }
    }

    public partial class Envelopes : System.Collections.ObjectModel.Collection<Envelope>
    {
        public bool HasEnvelope(EnvelopeType type) => this.Any(e => e.Type == type);
        public Envelope FindByType(EnvelopeType type) => this.FirstOrDefault(e => e.Type == type);
    }

    public partial class VideoEvent
    {
        public Envelopes Envelopes { get; } = new Envelopes();
    }

    public partial class Timecode
    {
        /// <summary>One frame later.</summary>
        public static Timecode operator ++(Timecode t) => t + FromFrames(1);
        public Timecode SnapToFrame(double frameRate) => FromFrames((long)Math.Round(Nanos * frameRate / NanosPerSecond), frameRate);
    }

    public static partial class ProjectTimecode
    {
        public static Timecode FromMilliseconds(Project project, double ms) => Timecode.FromMilliseconds(ms);
    }

    /// <summary>Data a script keeps on a media item under its own key.</summary>
    public partial class CustomDataContainer
    {
        readonly Dictionary<Guid, object> values = new Dictionary<Guid, object>();
        public void SetObject(Guid key, object value) => values[key] = value;
        public object GetObject(Guid key) => values.TryGetValue(key, out object v) ? v : null;
    }

    public partial class Media
    {
        public string Title { get; set; }
        public CustomDataContainer CustomData { get; } = new CustomDataContainer();
        public int Refreshes { get; private set; }
        public void RefreshNeeded() => Refreshes++;
        /// <summary>Every take that plays this media plays the other one instead.</summary>
        public void ReplaceWith(Media other)
        {
            foreach (Track track in Vegas.Instance?.Project?.Tracks ?? new Tracks(null))
                foreach (TrackEvent e in track.Events)
                    foreach (Take take in e.Takes)
                        if (take.Media == this)
                            take.MediaStream = other.Streams.GetItemByMediaType(take.MediaStream.MediaType, Streams.Where(s => s.MediaType == take.MediaStream.MediaType).ToList().IndexOf(take.MediaStream)) ?? take.MediaStream;
        }
    }

    /// <summary>A part of a media file used as media of its own.</summary>
    public partial class Subclip : Media
    {
        public Subclip(Project project, string path, Timecode start, Timecode length, bool reverse, string name) : base(path)
        {
            Start = start; Length = length; Reverse = reverse; Title = name;
        }
        public Timecode Start { get; }
        public bool Reverse { get; }
    }

    /// <summary>A project file used as media.</summary>
    public partial class NestedProject : Media
    {
        public NestedProject(string path) : base(path) { }
    }

    /// <summary>A folder of the media pool; holds media and other bins.</summary>
    public partial class MediaBin : System.Collections.ObjectModel.Collection<object>
    {
        public MediaBin(Project project, string name) { Name = name; }
        public string Name { get; set; }
        public void Add(Media media) => base.Add(media);
        public void Add(MediaBin bin) => base.Add(bin);
    }

    public partial class MediaPool
    {
        public Media this[string key] => Find(key);
        public MediaBin RootMediaBin { get; } = new MediaBin(null, "Media Pool");
        public void RemoveUnusedMedia()
        {
            var used = new HashSet<Media>(project.Tracks.SelectMany(t => t.Events).SelectMany(e => e.Takes).Select(k => k.Media));
            media.RemoveAll(m => !used.Contains(m));
        }
    }

    public enum OFXParameterType { Invalid, Boolean, Choice, Custom, Double, Double2D, Double3D, Integer, Integer2D, Integer3D, PushButton, RGB, RGBA, String, Group, PageGroup }
    public enum OFXInterpolationType { Linear, Hold, Manual, Split, Fast, Slow, Smooth, Unknown }
    public enum VideoPreviewSize { Auto, Full, Half, Quarter, Draft, Auto1024x576 }

    public abstract partial class OFXParameter
    {
        public bool Secret { get; set; }
        public OFXParameterType ParameterType =>
            this is OFXBooleanParameter ? OFXParameterType.Boolean : this is OFXChoiceParameter ? OFXParameterType.Choice :
            this is OFXCustomParameter ? OFXParameterType.Custom : this is OFXDoubleParameter ? OFXParameterType.Double :
            this is OFXDouble2DParameter ? OFXParameterType.Double2D : this is OFXIntegerParameter ? OFXParameterType.Integer :
            this is OFXInteger2DParameter ? OFXParameterType.Integer2D : this is OFXPushButtonParameter ? OFXParameterType.PushButton :
            this is OFXStringParameter ? OFXParameterType.String : this is OFXGroupParameter ? OFXParameterType.Group :
            this is OFXDouble3DParameter ? OFXParameterType.Double3D : this is OFXInteger3DParameter ? OFXParameterType.Integer3D :
            this is OFXRGBParameter ? OFXParameterType.RGB : this is OFXRGBAParameter ? OFXParameterType.RGBA : OFXParameterType.Invalid;
        /// <summary>The host tells the plug-in a value changed; the plug-in reacts through Changed.</summary>
        public void ParameterChanged(bool fromUI = false) { ChangeCount++; Changed?.Invoke(this); }
        public int ChangeCount { get; private set; }
        public event Action<OFXParameter> Changed;
    }

    public partial class OFXKeyframe<T>
    {
        public Timecode Time { get; set; }
        public T Value { get; set; }
        public OFXInterpolationType Interpolation { get; set; }
        public double NextControlPointX { get; set; }
        public double NextControlPointY { get; set; }
        public double PrevControlPointX { get; set; }
        public double PrevControlPointY { get; set; }
    }

    /// <summary>Keyframes in time order; a parameter with keyframes is animated.</summary>
    public partial class OFXKeyframes<T> : System.Collections.ObjectModel.Collection<OFXKeyframe<T>>
    {
        readonly OFXParameter owner;
        public OFXKeyframes(OFXParameter owner) { this.owner = owner; }
        protected override void InsertItem(int index, OFXKeyframe<T> item) { base.InsertItem(this.Count(k => k.Time <= item.Time), item); owner.IsAnimated = true; }
        protected override void RemoveItem(int index) { base.RemoveItem(index); owner.IsAnimated = Count > 0; }
        protected override void ClearItems() { base.ClearItems(); owner.IsAnimated = false; }
    }

    public partial struct OFXDouble2D { public double X; public double Y; }
    public partial struct OFXInteger2D { public int X; public int Y; }
    public partial class OFXGroupParameter : OFXParameter<object> { public OFXGroupParameter(string name) : base(name) { } }

    /// <summary>A button of the plug-in's UI; pressing it runs the plug-in's action (Changed).</summary>
    public partial class OFXPushButtonParameter : OFXParameter<bool>
    {
        public OFXPushButtonParameter(string name) : base(name) { }
        public void Trigger(VideoPreviewSize size = default) => ParameterChanged();
    }

    public partial class OFXEffect
    {
        public void AllParametersChanged() { foreach (OFXParameter p in Parameters) p.ParameterChanged(); }
    }
}

namespace PlugInLib { internal static class PlugInLibNamespace { } }

namespace CalsaVel.Vegas
{
    public partial class PlugInNode
    {
        /// <summary>The parameters each new instance of the plug-in starts with (a real plug-in declares them when it loads).</summary>
        public Func<OFXParameter[]> DeclareParameters { get; set; }
    }
}

namespace CalsaVel.Vegas
{
    /// <summary>
    /// Answers the modal WinForms dialogs a command opens, in place of a user (a run under Xvfb has
    /// none): each answer names the button to press (its Name or Text), in the order the dialogs
    /// open; "file:PATH" types PATH into a file dialog and presses its OK button; "close" closes
    /// the dialog. The runner takes them from HOST_DIALOG_ANSWERS (separated by '|').
    /// </summary>
    public static partial class DialogAnswers
    {
        static readonly Queue<string> answers = new Queue<string>();
        static bool installed;
        public static readonly List<string> Log = new List<string>();

        public static void Add(params string[] list)
        {
            foreach (string a in list) answers.Enqueue(a);
            if (installed) return;
            installed = true;
            System.Windows.Forms.Application.Idle += (s, e) => AnswerActive();
        }

        public static int Pending => answers.Count;

        /// <summary>The path of the next answer when it is "file:PATH" (taken from the queue), else null.</summary>
        public static string TakeFile()
        {
            if (answers.Count == 0 || !answers.Peek().StartsWith("file:")) return null;
            Log.Add("FolderBrowserDialog: " + answers.Peek());
            return answers.Dequeue().Substring(5);
        }
        public static void Clear() => answers.Clear();

        public static void FromEnvironment()
        {
            string env = Environment.GetEnvironmentVariable("HOST_DIALOG_ANSWERS");
            if (!string.IsNullOrEmpty(env)) Add(env.Split('|'));
        }

        static IEnumerable<System.Windows.Forms.Control> All(System.Windows.Forms.Control c) =>
            c.Controls.Cast<System.Windows.Forms.Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        static void AnswerActive()
        {
            // The top modal dialog that is not already closing; a press that opens another dialog
            // runs its loop from here, and that dialog is answered from the queue in turn.
            System.Windows.Forms.Form form = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().LastOrDefault(f => f.Modal && f.Visible);
            // A dialog whose press is still running (it opened another one) waits until it is done.
            if (form == null || form.DialogResult != System.Windows.Forms.DialogResult.None || answers.Count == 0 || pressing.Contains(form)) return;
            pressing.Add(form);
            try { Answer(form, answers.Dequeue()); }
            finally { pressing.Remove(form); }
        }

        static readonly HashSet<System.Windows.Forms.Form> pressing = new HashSet<System.Windows.Forms.Form>();

        static void Answer(System.Windows.Forms.Form form, string answer)
        {
            Log.Add(form.GetType().Name + ": " + answer);
            if (answer == "close") { form.Close(); return; }
            System.Windows.Forms.Button button;
            if (answer.StartsWith("file:"))
            {
                // The editable name box, and the button that accepts it (neither Cancel nor Help).
                System.Windows.Forms.Control name = All(form).FirstOrDefault(c => c.Visible && c is System.Windows.Forms.ComboBox box && box.DropDownStyle == System.Windows.Forms.ComboBoxStyle.DropDown)
                    ?? All(form).First(c => c.Visible && c is System.Windows.Forms.TextBox);
                name.Text = Path.GetFullPath(answer.Substring(5)); // a relative path is the runner's, not the dialog's folder
                button = form.AcceptButton as System.Windows.Forms.Button
                    ?? All(form).OfType<System.Windows.Forms.Button>().First(b => b.Visible && b.Text != "Cancel" && b.Text != "Help");
            }
            else
                button = All(form).OfType<System.Windows.Forms.Button>().FirstOrDefault(b => b.Name == answer || b.Text == answer);
            if (button != null) button.PerformClick(); else form.Close();
        }
    }
}
