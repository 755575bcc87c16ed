// Stand-in for the maker's device plug-in layer CalsaVel.RaldaVo.ExternalVideoDevice (not here; no device
// is rebuilt): the managed property page base, the settings store (real values per name and flag, with
// defaults) and its change notifications, as the DeckLink (003) and AJA (004) pages call them.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace CalsaVel.RaldaVo.ExternalVideoDevice
{
    /// <summary>Device mode; the two pages name the same values differently (preview = flag 1, print = flag 2).</summary>
    public enum DeviceMode
    {
        UNDEFINED = 0,
        PREVIEW = 1,
        PRINT = 2,
        Preview = PREVIEW,
        Firewire = PRINT,
    }

    public interface IMessage
    {
        string Name { get; }
        uint Flags { get; }
    }

    public interface IMessageRecipient
    {
        void ReceiveMessage(IMessage msg);
    }

    /// <summary>Counts nested locks; Locked while any Lock() is not yet disposed.</summary>
    public class HandlerLock
    {
        int myCount;
        public bool Locked { get { return myCount > 0; } }
        public IDisposable Lock()
        {
            myCount++;
            return new Releaser(this);
        }
        sealed class Releaser : IDisposable
        {
            HandlerLock myOwner;
            public Releaser(HandlerLock owner) { myOwner = owner; }
            public void Dispose()
            {
                if (myOwner != null) myOwner.myCount--;
                myOwner = null;
            }
        }
    }

    public interface ISettingsEx
    {
        void GetInt32(string name, uint flags, out int value);
        void GetUInt32(string name, uint flags, out uint value);
        void GetDouble(string name, uint flags, out double value);
        void GetBool(string name, uint flags, out bool value);
        void SetInt32(string name, uint flags, int value);
        void SetUInt32(string name, uint flags, uint value);
        void SetDouble(string name, uint flags, double value);
        void SetBool(string name, uint flags, bool value);
    }

    /// <summary>The device's settings: values stored per (name, flags); a missing value reads as its default.</summary>
    public class Settings : ISettingsEx
    {
        readonly Dictionary<string, object> myValues = new Dictionary<string, object>();
        readonly Dictionary<string, object> myDefaults = new Dictionary<string, object>();
        readonly List<IMessageRecipient> myRecipients = new List<IMessageRecipient>();

        static string Key(string name, uint flags) { return flags + ":" + name; }

        /// <summary>The device declares a setting's default (what a missing value reads as).</summary>
        public void SetDefault(string name, uint flags, object value) { myDefaults[Key(name, flags)] = value; }

        public bool Contains(string name, uint flags) { return myValues.ContainsKey(Key(name, flags)); }

        public IEnumerable<KeyValuePair<string, object>> Values { get { return myValues; } }

        T Read<T>(Dictionary<string, object> from, string name, uint flags)
        {
            object v;
            if (from.TryGetValue(Key(name, flags), out v) && v != null)
                return (T)Convert.ChangeType(v, typeof(T));
            return default(T);
        }

        T Get<T>(string name, uint flags)
        {
            return Contains(name, flags) ? Read<T>(myValues, name, flags) : Read<T>(myDefaults, name, flags);
        }

        void Set(string name, uint flags, object value)
        {
            myValues[Key(name, flags)] = value;
            var msg = new SettingChanged(name, flags);
            foreach (IMessageRecipient r in myRecipients.ToArray())
                r.ReceiveMessage(msg);
        }

        public void GetInt32(string name, uint flags, out int value) { value = Get<int>(name, flags); }
        public void GetUInt32(string name, uint flags, out uint value) { value = Get<uint>(name, flags); }
        public void GetDouble(string name, uint flags, out double value) { value = Get<double>(name, flags); }
        public void GetBool(string name, uint flags, out bool value) { value = Get<bool>(name, flags); }

        public int GetInt32(string name, uint flags) { return Get<int>(name, flags); }
        public uint GetUInt32(string name, uint flags) { return Get<uint>(name, flags); }
        public double GetDouble(string name, uint flags) { return Get<double>(name, flags); }
        public bool GetBool(string name, uint flags) { return Get<bool>(name, flags); }
        public int GetInt32Default(string name, uint flags) { return Read<int>(myDefaults, name, flags); }

        public void SetInt32(string name, uint flags, int value) { Set(name, flags, value); }
        public void SetUInt32(string name, uint flags, uint value) { Set(name, flags, value); }
        public void SetDouble(string name, uint flags, double value) { Set(name, flags, value); }
        public void SetBool(string name, uint flags, bool value) { Set(name, flags, value); }

        public void BeginNotifications(IMessageRecipient recipient)
        {
            if (!myRecipients.Contains(recipient)) myRecipients.Add(recipient);
        }

        public void EndNotifications(IMessageRecipient recipient) { myRecipients.Remove(recipient); }

        sealed class SettingChanged : IMessage
        {
            public SettingChanged(string name, uint flags) { Name = name; Flags = flags; }
            public string Name { get; private set; }
            public uint Flags { get; private set; }
        }
    }

    /// <summary>Base of a device property page the native plug-in hosts: SetObject hands the settings, Apply writes them.</summary>
    public class ManagedPropertyPage : UserControl
    {
        public static readonly Size DefaultPageSize = new Size(360, 200);

        protected HandlerLock myIgnorePageDirty = new HandlerLock();

        public ManagedPropertyPage() { Size = DefaultPageSize; }

        /// <summary>True after a user change until Apply.</summary>
        public bool IsDirty { get; private set; }

        public event EventHandler PageDirty;

        public virtual void SetObject(object pUnk) { }

        public virtual void Apply() { IsDirty = false; }

        protected void OnPageDirty()
        {
            if (myIgnorePageDirty.Locked) return;
            IsDirty = true;
            PageDirty?.Invoke(this, EventArgs.Empty);
        }
    }
}
