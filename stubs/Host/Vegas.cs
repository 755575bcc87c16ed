// Stand-in for the host editor's application object and its command/docking API (namespace
// CalsaVel.Vegas). The host itself is not rebuilt: this plain model lets the parts run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CalsaVel.Vegas
{
    public enum CommandCategory { File, Edit, View, Insert, Tools, Options, Help, Tracks, Events, Media, Script, Event, HelpAndTools, Motion, Menu, Views = View }

    public interface ICustomCommandModule
    {
        void InitializeModule(Vegas vegas);
        ICollection GetCustomCommands();
    }

    public partial class CustomCommand
    {
        public CustomCommand(CommandCategory category, string name) { Category = category; Name = name; }
        public CommandCategory Category { get; }
        public string Name { get; }
        public string DisplayName { get; set; }
        public string Tooltip { get; set; }
        public string HelpText { get; set; }
        public string IconFile { get; set; }
        public bool Checked { get; set; }
        public bool Enabled { get; set; } = true;
        public bool CanAddToMenu { get; set; } = true;
        public bool CanAddToToolbar { get; set; } = true;
        public bool CanAddToKeybindings { get; set; } = true;
        public List<CustomCommand> SubCommands { get; } = new List<CustomCommand>();
        public event EventHandler Invoked;
        public event EventHandler MenuPopup;
        /// <summary>What the host does when the user picks the command: the popup first, then the command.</summary>
        public void Invoke(EventArgs args = null) { MenuPopup?.Invoke(this, EventArgs.Empty); Invoked?.Invoke(this, args ?? EventArgs.Empty); }
        public override string ToString() => Name;
    }

    /// <summary>Arguments the host passes when a command is invoked with an argument.</summary>
    public partial class CustomScriptArgs : EventArgs
    {
        public CustomScriptArgs(object args) { ArgsObj = args; }
        public object ArgsObj { get; set; }
        public override string ToString() => ArgsObj?.ToString() ?? "";
    }

    public partial class Vegas
    {
        /// <summary>The application the stand-in host runs; dock views read it as their myVegas.</summary>
        public static Vegas Instance { get; private set; }

        public Vegas() : this(new Project()) { }
        public Vegas(Project project)
        {
            Instance = this;
            Project = project;
            AddBuiltInPlugIns();
        }

        Project project;
        public Project Project
        {
            get => project;
            set { project = value; MediaPool.Current = project?.MediaPool; }
        }
        public string Version { get; set; } = "1.0";

        /// <summary>The host's string tables are not here: a string id stands for its text.</summary>
        public static string LRZ(string id) => id;
        public static string LRZ(string id, params object[] args) => id;

        public readonly List<string> EventLog = new List<string>();
        public void LogEvent(string text) { EventLog.Add(text); Console.Error.WriteLine("[host log] " + text); }

        public int UIScale(int value) => value;
        public double UIScaleFactor() => 1.0;
        public int UIGetSplitterWidth() => 4;
        public bool UIIsLiteInterface() => false;

        // Plug-in trees: the host's built-in plug-ins (BuiltInPlugIns.cs), and those a project file or a test adds.
        public PlugInNode VideoFX { get; } = new PlugInNode("Video FX");
        public PlugInNode AudioFX { get; } = new PlugInNode("Audio FX");
        public PlugInNode VideoCompositeFX { get; } = new PlugInNode("Compositors");
        public PlugInNode Generators { get; } = new PlugInNode("Generators");
        public PlugInNode Transitions { get; } = new PlugInNode("Transitions");
        public PlugInNode VideoFXPackages { get; } = new PlugInNode("Video FX Packages");
        public PlugInNode LoadPlugInByType(PlugInType type)
        {
            switch (type)
            {
                case PlugInType.VideoFX: return VideoFX;
                case PlugInType.AudioFX: return AudioFX;
                case PlugInType.VideoCompositeFX: return VideoCompositeFX;
                case PlugInType.Generator: return Generators;
                case PlugInType.Transition: return Transitions;
                default: return VideoFXPackages;
            }
        }

        // Docking: views are kept by title; WinForms views are shown in a form by the runner.
        public readonly List<DockableControl> DockViews = new List<DockableControl>();
        public Action<DockableControl> ShowDockView;
        /// <summary>A view is found by its name, or by the title id its name begins (LRZ returns ids: "X.Title" for view "X").</summary>
        public bool FindDockView(string name) => DockViews.Any(v => v.Name == name || v.DisplayName == name || v.Name == name + ".Title");
        public bool ActivateDockView(string name) => FindDockView(name);
        public void LoadDockView(DockableControl view)
        {
            DockViews.Add(view);
            if (ShowDockView != null) ShowDockView(view);
        }

        // Preferences: the stand-in's defaults unless a setter stored a value.
        public readonly Dictionary<string, object> Preferences = new Dictionary<string, object>();
    }

    /// <summary>A dock view; myVegas is set before the derived constructor body runs, as in the host.</summary>
    public partial class DockableControl : UserControl
    {
        protected Vegas myVegas;
        public DockableControl() : this(null) { }
        public DockableControl(string title)
        {
            myVegas = Vegas.Instance;
            DisplayName = title;
            Name = title ?? GetType().Name;
        }
        public string DisplayName { get; set; }
        public virtual uint DockWindowID { get; set; }
        public Size DefaultFloatingSize { get; set; } = new Size(400, 300);
        public Control ParentWindow => Parent;
        public event EventHandler SetFocusHandler;
        public event EventHandler KillFocusHandler;
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); SetFocusHandler?.Invoke(this, e); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); KillFocusHandler?.Invoke(this, e); }
    }

    /// <summary>A dock view that hosts a WPF element; WPF does not run on the stand-in host, so the child is only kept.</summary>
    public partial class DockableControlWPF : DockableControl
    {
        public DockableControlWPF() { }
        public DockableControlWPF(string title) : base(title) { }
        public object WPFChild { get; private set; }
        public void SetWPFChild(object child) { WPFChild = child; }
    }
}
