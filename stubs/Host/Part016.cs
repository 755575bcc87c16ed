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

    /// <summary>Keyed values the host hands over (adapter data, popup answers); each is read once.</summary>
    public partial interface IDataExchange
    {
        void GetAndRemoveInt(string key, out int value);
        void GetAndRemoveString(string key, out string value);
        void GetAndRemoveUInt64(string key, out ulong value);
        void GetAndRemoveUInt(string key, out uint value);
    }

    public partial class DataExchange : IDataExchange
    {
        // Values and GetAndRemoveInt as 017's host file has them: one copy stays when both are merged.
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public void GetAndRemoveInt(string key, out int value)
        {
            value = Values.TryGetValue(key, out object v) ? (int)v : -1;
            Values.Remove(key);
        }
        public void GetAndRemoveString(string key, out string value) { value = Values.TryGetValue(key, out object v) ? (string)v : null; Values.Remove(key); }
        public void GetAndRemoveUInt64(string key, out ulong value) { value = Values.TryGetValue(key, out object v) ? (ulong)v : 0; Values.Remove(key); }
        public void GetAndRemoveUInt(string key, out uint value) { value = Values.TryGetValue(key, out object v) ? (uint)v : 0; Values.Remove(key); }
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
