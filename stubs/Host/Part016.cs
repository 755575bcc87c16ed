// Host stand-in additions for parts 016/019 (guided creator), 025 (hardware pane), 031 (project notes), 032 (quick start).
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace CalsaVel.Vegas
{
    /// <summary>Data a script keeps with the project under its own key. The host stores it serialised with
    /// the project, so a read gives back a copy of what the last write stored.</summary>
    public partial class ProjectCustomData
    {
        readonly Dictionary<Guid, KeyValuePair<Type, string>> values = new Dictionary<Guid, KeyValuePair<Type, string>>();
        public void SetObject(Guid key, object value)
        {
            StringWriter text = new StringWriter();
            new XmlSerializer(value.GetType()).Serialize(text, value);
            values[key] = new KeyValuePair<Type, string>(value.GetType(), text.ToString());
        }
        public object GetObject(Guid key)
            => values.TryGetValue(key, out var v) ? new XmlSerializer(v.Key).Deserialize(new StringReader(v.Value)) : null;
    }

    /// <summary>The timeline ruler (same shape as 012's; one copy stays when both are merged).</summary>
    public partial class ProjectRuler
    {
        public RulerFormat Format { get; set; } = RulerFormat.Time;
    }

    public partial class Project
    {
        public ProjectCustomData CustomData { get; } = new ProjectCustomData();
        public ProjectRuler Ruler { get; } = new ProjectRuler();
    }

    public partial class Timecode
    {
        public string ToPositionString(RulerFormat format) => ToString(format);
    }

    public partial class TransportControl
    {
        public Timecode PlayCursorPosition => CursorPosition;
    }

    public partial class Vegas
    {
        public event EventHandler ProjectOpened;
        public event EventHandler ProjectPropsChanged;
        public event EventHandler TimeCursorPositionChanged;
        public event EventHandler RulerFormatChanged;
        public event EventHandler PlaybackStopped;
        public event EventHandler PreferencesUpdated;
    }
}
