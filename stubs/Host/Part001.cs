// Host stand-in (namespace CalsaVel.Vegas): the members and types parts 001 (assistant pane), 033 (text to speech) and 022 (hub browser) call.
using System;
using System.Collections.Generic;

namespace CalsaVel.Vegas
{
    public partial class Vegas
    {
        /// <summary>Raised once the host has finished starting; the stand-in host is started when a part loads.</summary>
        public event EventHandler AppInitialized;

        /// <summary>True while the host restores its saved dock layout; the stand-in restores none.</summary>
        public bool IsLoadingDockview() => false;

        /// <summary>The help topics the host was asked to show.</summary>
        public readonly List<int> ContextHelpShown = new List<int>();
        public void ShowContextHelp(int topic) => ContextHelpShown.Add(topic);
    }

    public partial class DockableControlWPF
    {
        /// <summary>Raised when the host closes the pane.</summary>
        public event EventHandler Closed;
    }

    /// <summary>Values an extension stores on a timeline event under its own keys.</summary>
    public partial class CustomDataContainer
    {
        readonly Dictionary<Guid, object> values = new Dictionary<Guid, object>();
        public void SetObject(Guid key, object value) => values[key] = value;
        public object GetObject(Guid key) => values.TryGetValue(key, out object v) ? v : null;
    }

    public abstract partial class TrackEvent
    {
        public CustomDataContainer CustomData { get; } = new CustomDataContainer();
        public Take AddTake(MediaStream stream, bool makeActive, string name) { var take = new Take(stream, makeActive, name); Takes.Add(take); return take; }
    }

    public partial class Media
    {
        public Media(PlugInNode generator) : this(generator, null) { }
        public static Media CreateInstance(Project project, PlugInNode generator) => new Media(project, generator, null);
        public string Comment { get; set; } = "";
    }
}
