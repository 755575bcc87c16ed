// Host stand-in additions for parts 016/019 (guided creator), 025 (hardware pane), 031 (project notes), 032 (quick start).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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

    public partial class Project
    {
        public ProjectCustomData CustomData { get; } = new ProjectCustomData();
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
        public event EventHandler TimeCursorPositionChanged;
        public event EventHandler RulerFormatChanged;
        public event EventHandler PreferencesUpdated;
    }

    /// <summary>Keyed values the host hands over (adapter data, popup answers); each is read once.</summary>
    public partial interface IDataExchange
    {
        void GetAndRemoveString(string key, out string value);
        void GetAndRemoveUInt64(string key, out ulong value);
        void GetAndRemoveUInt(string key, out uint value);
    }

    public partial class DataExchange : IDataExchange
    {
        public void GetAndRemoveString(string key, out string value) => value = TakeValue<string>(key, null);
        public void GetAndRemoveUInt64(string key, out ulong value) => value = TakeValue(key, 0UL);
        public void GetAndRemoveUInt(string key, out uint value) => value = TakeValue(key, 0u);
    }

    /// <summary>A graphics adapter as the host reports it.</summary>
    public partial class DisplayAdapter
    {
        public string Name { get; set; }
        public ulong Id { get; set; }
        public uint VendorId { get; set; }
    }

    public partial class Vegas
    {
        public static partial class COM
        {
            static List<DisplayAdapter> adapters;
            /// <summary>The adapters the host reports: this machine's PCI display controllers (none where it has none).</summary>
            public static List<DisplayAdapter> Adapters { get => adapters ?? (adapters = MachineAdapters()); set => adapters = value; }

            public static void GetAdapterInfo(out IDataExchange data)
            {
                DataExchange d = new DataExchange();
                d.Values["AdapterCount"] = Adapters.Count;
                for (int i = 0; i < Adapters.Count; i++)
                {
                    d.Values[$"Adapter:{i}:uiName"] = Adapters[i].Name;
                    d.Values[$"Adapter:{i}:id"] = Adapters[i].Id;
                    d.Values[$"Adapter:{i}:vendorID"] = Adapters[i].VendorId;
                }
                data = d;
            }

            // PCI devices of class 0x03 (display controller): vendor and device ids, named by driver and slot.
            static List<DisplayAdapter> MachineAdapters()
            {
                string root = "/sys/bus/pci/devices";
                if (!Directory.Exists(root)) return new List<DisplayAdapter>();
                uint Hex(string dir, string file) => Convert.ToUInt32(File.ReadAllText(Path.Combine(dir, file)).Trim(), 16);
                return Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal)
                    .Where(d => File.Exists(Path.Combine(d, "class")) && (Hex(d, "class") >> 16) == 0x03)
                    .Select(d => new DisplayAdapter
                    {
                        Name = string.Join(" ", File.ReadAllLines(Path.Combine(d, "uevent")).Where(l => l.StartsWith("DRIVER=")).Select(l => l.Substring(7)).Concat(new[] { Path.GetFileName(d) })),
                        Id = Hex(d, "device"),
                        VendorId = Hex(d, "vendor"),
                    }).ToList();
            }
        }
    }
}

namespace CalsaVel.Vegas
{
    /// <summary>The host's Win32 helpers; here they answer for WinForms windows of this process (no other window has a handle here).</summary>
    public static partial class MS
    {
        public struct RECT { public int Left, Top, Right, Bottom; }
        public struct POINT { public int x, y; }
        public static bool GetClientRect(IntPtr handle, out RECT rect)
        {
            System.Windows.Forms.Control c = System.Windows.Forms.Control.FromHandle(handle);
            rect = c == null ? new RECT() : new RECT { Right = c.ClientSize.Width, Bottom = c.ClientSize.Height };
            return c != null;
        }
        public static bool ClientToScreen(IntPtr handle, out POINT point)
        {
            System.Windows.Forms.Control c = System.Windows.Forms.Control.FromHandle(handle);
            System.Drawing.Point p = c == null ? System.Drawing.Point.Empty : c.PointToScreen(System.Drawing.Point.Empty);
            point = new POINT { x = p.X, y = p.Y };
            return c != null;
        }
    }

    public partial class Vegas
    {
        public event EventHandler AppWindowChanged;
        public MainWindowInfo TimelineWindow { get; } = new MainWindowInfo();

        /// <summary>The host's save dialog; the stand-in has no user: it saves to the path it is given, and with none it is cancelled.</summary>
        public bool SaveProjectDialog(string path) => path != null && Project.SaveProject(path);

        /// <summary>Draws a thumbnail of the file into the caller's 32-bit pixel buffer; the stand-in draws image files
        /// System.Drawing reads (frame time 0) and has no decoder for other media (-1).</summary>
        public void GetBestThumbForFile(string path, IntPtr pixels, int width, int height, out long frameTime)
        {
            frameTime = -1;
            try
            {
                using (var image = System.Drawing.Image.FromFile(path))
                using (var target = new System.Drawing.Bitmap(width, height, width * 4, System.Drawing.Imaging.PixelFormat.Format32bppRgb, pixels))
                using (var g = System.Drawing.Graphics.FromImage(target))
                    g.DrawImage(image, 0, 0, width, height);
                frameTime = 0;
            }
            catch (Exception) { }
        }
    }

    public partial class PlugInNode
    {
        public PlugInNode FindChildByClassID(Guid id) => GetChildByClassID(id);
    }

    public static partial class RenderLookups
    {
        public static Renderer FindByClassID(this IList<Renderer> renderers, Guid classID) => renderers.FirstOrDefault(r => r.ClassID == classID);
        public static RenderTemplate FindByGuid(this List<RenderTemplate> templates, Guid guid) => templates.FirstOrDefault(t => t.TemplateGuid == guid);
    }

    public partial class Project
    {
        /// <summary>Renders with the stand-in renderer and reports how it ended.</summary>
        public RenderStatus Render(RenderArgs args)
        {
            args.Project = this;
            Vegas.Instance.BeginRender(args);
            return RenderStatus.Complete;
        }
    }
}

// Namespaces 016's ProgressBar names in using directives only (none of their members is called).
namespace VegasPlugin
{
    internal static class VegasPluginNamespace { }
}

namespace CalsaVel.Vegas.GuiUtilities
{
    internal static class GuiUtilitiesNamespace { }
}
