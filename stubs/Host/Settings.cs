// Stand-in for the host editor's settings helpers (namespace CalsaVel.Vegas): XmlSettings keeps
// named settings in an XML file; Appgrade tells the edition; Vegas.COM and MS are the host's native calls, answered plainly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace CalsaVel.Vegas
{
    public abstract partial class XmlSetting
    {
        protected XmlSetting(string name) { Name = name; }
        public string Name { get; }
        internal abstract XElement Write();
        internal abstract void Read(XElement e);
    }

    public partial class StringSetting : XmlSetting
    {
        public StringSetting(string name) : base(name) { }
        public string Value { get; set; } = "";
        internal override XElement Write() => new XElement("Setting", new XAttribute("Name", Name), Value ?? "");
        internal override void Read(XElement e) => Value = e.Value;
    }

    public partial class StringListSetting : XmlSetting
    {
        public StringListSetting(string name) : base(name) { }
        public List<string> Value { get; set; } = new List<string>();
        internal override XElement Write() => new XElement("Setting", new XAttribute("Name", Name), Value.Select(v => new XElement("Item", v)));
        internal override void Read(XElement e) => Value = e.Elements("Item").Select(i => i.Value).ToList();
    }

    public partial class XmlSettings
    {
        readonly Dictionary<string, XElement> stored = new Dictionary<string, XElement>();
        public string SettingsFile { get; set; }

        public bool Load()
        {
            stored.Clear();
            if (string.IsNullOrEmpty(SettingsFile) || !File.Exists(SettingsFile)) return false;
            foreach (XElement e in XDocument.Load(SettingsFile).Root.Elements("Setting"))
                stored[(string)e.Attribute("Name")] = e;
            return true;
        }

        public bool Save()
        {
            if (string.IsNullOrEmpty(SettingsFile)) return false;
            string dir = Path.GetDirectoryName(Path.GetFullPath(SettingsFile));
            Directory.CreateDirectory(dir);
            new XDocument(new XElement("Settings", stored.Values)).Save(SettingsFile);
            return true;
        }

        public bool GetSetting(XmlSetting setting)
        {
            if (!stored.TryGetValue(setting.Name, out XElement e)) return false;
            setting.Read(e);
            return true;
        }

        public void SetSetting(XmlSetting setting) => stored[setting.Name] = setting.Write();
    }

    public static partial class Appgrade
    {
        public static bool IsVegasPro() => true;
        public static bool IsVMSPE() => false;
        public static bool IsVMSHD() => false;
    }

    public static partial class MS
    {
        /// <summary>
        /// Always true here, whatever the handle, whereas the Win32 IsWindowVisible this is named
        /// after answers false for a window that is hidden or whose parent is hidden.
        /// </summary>
        public static bool IsWindowVisible(IntPtr handle) => true;
    }

    public partial class Vegas
    {
        /// <summary>The host's native calls, answered plainly by the stand-in.</summary>
        public static partial class COM
        {
            public static void GetScaleFactor(out double scale) { scale = 1.0; }
            public static void LogEvent(string text) => Instance?.LogEvent(text);
        }
    }
}
