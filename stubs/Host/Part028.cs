// Host stand-in (namespace CalsaVel.Vegas): the members and types parts 028 (ObroRel: hub sign-in state, help URL) and 006 (Render As) call.
using System;
using System.Linq;

namespace CalsaVel.Vegas
{
    public partial class Vegas
    {
        /// <summary>The stand-in host is an unregistered trial: no serial number.</summary>
        public string AppSerialNumber { get; set; } = "";
        public bool IsTrialMode { get; set; } = true;
        public int TrialDaysRemaining { get; set; }

        /// <summary>The host version as numbers, read from Version ("major.minor.patch"; a missing part is 0).</summary>
        public void GetVersionInfo(out uint major, out uint minor, out uint patch)
        {
            uint[] v = (Version ?? "").Split('.').Select(p => uint.TryParse(p, out uint n) ? n : 0).Concat(new uint[3]).ToArray();
            major = v[0]; minor = v[1]; patch = v[2];
        }

        /// <summary>The address the host's Help menu opens.</summary>
        public string OnlineHelpURL { get; private set; } = "";
        public void SetOnlineHelpURL(string url) { OnlineHelpURL = url; LogEvent("online help URL: " + url); }

        /// <summary>The hub sign-in state the host shows.</summary>
        bool hubLoggedIn;
        public bool VEGASHubIsLoggedIn() => hubLoggedIn;
        /// <summary>Raised by the host when its hub sign-in flag changes.</summary>
        public event EventHandler VegasHubStatusChanged;
        public void SetVEGASHubIsLoggedIn(bool loggedIn)
        {
            bool changed = hubLoggedIn != loggedIn;
            hubLoggedIn = loggedIn;
            LogEvent("VEGAS Hub signed in: " + loggedIn);
            if (changed) VegasHubStatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace CalsaVel.Vegas.DomainManager
{
    /// <summary>The host's access to its running application from anywhere in the extension's domain.</summary>
    public static partial class VegasDomainManager
    {
        public static Vegas GetVegas() => Vegas.Instance;

        /// <summary>The stand-in host holds no command table: the request ("Category.Name") is logged.</summary>
        public static void InvokeCustomCmdByName(string name) => Vegas.Instance?.LogEvent("command requested: " + name);
    }
}

namespace CalsaVel.Vegas
{
    // Part 006 (Render As): what its render items read from a renderer.
    public partial class Renderer
    {
        /// <summary>The file extensions of the renderer's templates, each once.</summary>
        public string[] FileExtensions => Templates.SelectMany(t => t.FileExtensions).Distinct().ToArray();
        public bool CanEditTemplates { get; set; } = true;
        public bool HasAboutBox { get; set; }
    }
}
