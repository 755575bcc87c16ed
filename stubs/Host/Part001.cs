// Host stand-in (namespace CalsaVel.Vegas): the members and types parts 001 (assistant pane), 033 (text to speech) and 022 (hub browser) call.
using System;
using System.Collections.Generic;

namespace CalsaVel.Vegas
{
    public partial class Vegas
    {
        /// <summary>Raised once the host has finished starting (the stand-in runner does not raise it).</summary>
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

    public partial class Media
    {
        public Media(PlugInNode generator) : this(generator, null) { }
        public static Media CreateInstance(Project project, PlugInNode generator) => new Media(project, generator, null);
    }

    /// <summary>A hub download shown in the host's progress manager.</summary>
    public partial class HubOpArgs
    {
        public string Filename { get; set; }
        public string UniqueId { get; set; }
        public string StatusText { get; set; }
        public int PercentComplete { get; set; }
        /// <summary>Set when the user cancels the download in the progress manager.</summary>
        public bool CancelOp { get; set; }
    }

    public enum HubOpStatus { Failed = -1, Started = 0 }

    public partial class Project
    {
        public static partial class COM
        {
            /// <summary>The hub downloads the progress manager shows, by id.</summary>
            public static readonly Dictionary<string, HubOpArgs> HubDownloads = new Dictionary<string, HubOpArgs>();

            public static void DownloadHubMedia(HubOpArgs args, out int status)
            {
                HubDownloads[args.UniqueId] = args;
                status = (int)HubOpStatus.Started;
            }

            public static void SetProgManPercentComplete(string uniqueId, int percentComplete)
            {
                if (HubDownloads.TryGetValue(uniqueId, out HubOpArgs args)) args.PercentComplete = percentComplete;
            }

            /// <summary>The id of a download the user cancelled, or "" when none is.</summary>
            public static void GetHubDownloadCancelledId(out string uniqueId)
            {
                uniqueId = "";
                foreach (HubOpArgs args in HubDownloads.Values) if (args.CancelOp) uniqueId = args.UniqueId;
            }
        }
    }
}
