// Stand-in for the maker's TextGen primitives library (CalsaVel.RaldaVo.TextGen.CorePrimitives, not here):
// tags, property-path binding, XML serialization cache, resources, timing and the animation timeline.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Serialization;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Timeline;

namespace CalsaVel.RaldaVo.TextGen.CorePrimitives
{
    /// <summary>A set of tags written as a space-separated string.</summary>
    public class Tags
    {
        private readonly List<string> tags = new List<string>();

        public Tags() { }
        public Tags(string tagString) { AddTags(tagString); }

        static IEnumerable<string> Split(string s) { return (s ?? "").Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries); }

        public string TagString
        {
            get { return string.Join(" ", tags); }
            set { tags.Clear(); AddTags(value); }
        }

        public void AddTags(string s) { foreach (string t in Split(s)) if (!tags.Contains(t)) tags.Add(t); }
        public void RemoveTags(string s) { foreach (string t in Split(s)) tags.Remove(t); }
        public bool Contains(string tag) { return tags.Contains(tag); }
        public int CountMatchingTags(string s) { return Split(s).Count(tags.Contains); }
        public override string ToString() { return TagString; }
    }

    public static class Macro
    {
        public static bool IsNaN(double v) { return double.IsNaN(v); }
        public static double bound(double v, double min, double max) { return v < min ? min : v > max ? max : v; }
        public static bool IsWithinEpsilon(double a, double b, double epsilon) { return Math.Abs(a - b) <= epsilon; }
    }

    /// <summary>Elapsed time in seconds.</summary>
    public class StopWatch
    {
        private readonly System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>Time since start: seconds, or milliseconds when seconds is false.</summary>
        public double QueryTime(bool seconds) { return seconds ? watch.Elapsed.TotalSeconds : watch.Elapsed.TotalMilliseconds; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class DisplayAttribute : Attribute
    {
        public DisplayAttribute(string displayName) { DisplayName = displayName; }
        public DisplayAttribute(string displayName, string category) { DisplayName = displayName; Category = category; }
        public string DisplayName { get; set; }
        public string Category { get; set; }
    }

    public interface ICollectionItem
    {
        object InnerItem { get; }
        bool ExposeAsText { get; }
    }

    public static class AsyncCall
    {
        /// <summary>Calls the delegate on the control's thread (Invoke, or BeginInvoke when async).</summary>
        public static object AutoInvoke(Control control, bool async, Delegate method, object[] args)
        {
            if (control.InvokeRequired)
                return async ? control.BeginInvoke(method, args) : control.Invoke(method, args);
            return method.DynamicInvoke(args);
        }
    }

    /// <summary>Display strings and embedded streams. Without a string table a key is its own text.</summary>
    public static class ResManager
    {
        public static string GetDisplayString(Type type, string key) { return key; }

        /// <summary>The embedded resource whose name ends with name, in the assembly of owner (an object or a Type).</summary>
        public static Stream GetStream(object owner, string name)
        {
            Assembly asm = (owner as Type ?? owner.GetType()).Assembly;
            string res = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(name, StringComparison.OrdinalIgnoreCase));
            return res == null ? null : asm.GetManifestResourceStream(res);
        }
    }

    /// <summary>XML serialization with cached serializers.</summary>
    public static class SerializerCache
    {
        private static readonly Dictionary<Type, XmlSerializer> cache = new Dictionary<Type, XmlSerializer>();

        static XmlSerializer Get(Type type)
        {
            lock (cache)
            {
                XmlSerializer s;
                if (!cache.TryGetValue(type, out s)) cache[type] = s = new XmlSerializer(type);
                return s;
            }
        }

        public static void Serialize(object obj, Stream stream) { Get(obj.GetType()).Serialize(stream, obj); }

        public static object Deserialize(Stream stream, bool closeStream, Type type)
        {
            try { return Get(type).Deserialize(stream); }
            finally { if (closeStream) stream.Close(); }
        }

        public static object Deserialize(object resourceSpace, string path, Type type)
        {
            Stream stream = ResManager.GetStream(resourceSpace, path);
            if (stream == null) throw new FileNotFoundException("resource not found", path);
            return Deserialize(stream, true, type);
        }
    }

    /// <summary>Reads and writes values by property path ("A.B", "List[2]", "Effects.[\"Opacity\"].Value").</summary>
    public static class DataBinding
    {
        public class PropertyChain
        {
            public class PropertyLevel
            {
                public enum PropertyClass { PROPERTY, INDEX }
                public PropertyClass ItemClass;
                public PropertyInfo Info;
                public object Owner;
                public object Key;
                public int ListIndex = -1;

                public object GetProperty(object unused)
                {
                    if (ItemClass == PropertyClass.PROPERTY) return Info.GetValue(Owner, null);
                    return Key;
                }
            }

            public List<PropertyLevel> Chain = new List<PropertyLevel>();
            public PropertyLevel LastItem { get { return Chain[Chain.Count - 1]; } }
            public Type LastPropertyType;

            public PropertyChain(object obj, string path)
            {
                object current = obj;
                foreach (string part in Parts(path))
                {
                    var level = new PropertyLevel { Owner = current };
                    if (part.StartsWith("["))
                    {
                        string key = part.Trim('[', ']').Trim('"');
                        level.ItemClass = PropertyLevel.PropertyClass.INDEX;
                        int index;
                        if (int.TryParse(key, out index)) { level.ListIndex = index; level.Key = index; }
                        else level.Key = key;
                        current = Index(current, level.Key);
                    }
                    else
                    {
                        level.ItemClass = PropertyLevel.PropertyClass.PROPERTY;
                        level.Info = current == null ? null : current.GetType().GetProperty(part);
                        if (level.Info == null) throw new ArgumentException("no property " + part + " in " + path);
                        LastPropertyType = level.Info.PropertyType;
                        current = level.Info.GetValue(current, null);
                    }
                    Chain.Add(level);
                }
                Value = current;
            }

            public object Value;
        }

        static IEnumerable<string> Parts(string path)
        {
            foreach (string dotted in path.Split('.'))
            {
                string s = dotted;
                int b = s.IndexOf('[');
                if (b > 0) { yield return s.Substring(0, b); s = s.Substring(b); }
                if (s.Length > 0) yield return s;
            }
        }

        static object Index(object owner, object key)
        {
            if (owner is IDictionary d) return d[key];
            if (owner is IList l) return l[(int)key];
            return null;
        }

        public static object GetProperty(object obj, string path)
        {
            if (obj == null || string.IsNullOrEmpty(path)) return obj;
            return new PropertyChain(obj, path).Value;
        }

        public static void SetProperty(object obj, string path, object value, out bool valueChanged)
        {
            var chain = new PropertyChain(obj, path);
            PropertyChain.PropertyLevel last = chain.LastItem;
            object old = chain.Value;
            if (last.ItemClass == PropertyChain.PropertyLevel.PropertyClass.PROPERTY)
            {
                object v = Convert(value, last.Info.PropertyType);
                last.Info.SetValue(last.Owner, v, null);
                valueChanged = !Equals(old, v);
            }
            else
            {
                if (last.Owner is IDictionary d) d[last.Key] = value;
                else if (last.Owner is IList l) l[(int)last.Key] = value;
                valueChanged = !Equals(old, value);
            }
        }

        static object Convert(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value)) return value;
            if (type.IsEnum) return value is string s ? Enum.Parse(type, s) : Enum.ToObject(type, value);
            if (value is string str)
            {
                var conv = System.ComponentModel.TypeDescriptor.GetConverter(type);
                if (conv.CanConvertFrom(typeof(string))) return conv.ConvertFromInvariantString(str);
            }
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        public static string IndexPropertyString(Type type, int index) { return "[" + index + "]"; }
    }

    /// <summary>Animation timeline: rows animate a node's property path over time (seconds).</summary>
    public class Timeline
    {
        private readonly List<Row> rows = new List<Row>();

        public double ReferenceTick { get; set; }
        public double Time { get; private set; }

        /// <summary>The end of the last row (infinity when nothing is animated).</summary>
        public double Range
        {
            get
            {
                double end = rows.Count == 0 ? double.PositiveInfinity : rows.Max(r => r.End);
                return end;
            }
        }

        public Row FindRow(Node node, string property, bool create)
        {
            Row row = rows.FirstOrDefault(r => r.Target == node && r.Property == property);
            if (row == null && create) rows.Add(row = new ValueRow(node, property));
            return row;
        }

        public Row AddRow(Node node, string property, bool replace, bool keep)
        {
            if (replace) RemoveRow(node, property, false, false);
            var row = new ValueRow(node, property);
            rows.Add(row);
            return row;
        }

        public void RemoveRow(Node node, string property, bool finish, bool notify)
        {
            foreach (Row r in rows.Where(r => r.Target == node && r.Property == property).ToList())
            {
                if (finish) r.Apply(double.PositiveInfinity);
                rows.Remove(r);
                r.OnRemoved();
            }
        }

        /// <summary>Moves to clock tick (seconds); returns true when a value changed.</summary>
        public bool UpdateTick(double tick, bool force)
        {
            return UpdateTime(tick - ReferenceTick, force);
        }

        public bool UpdateTime(double time, bool force)
        {
            Time = time;
            bool changed = false;
            foreach (Row r in rows.ToList())
            {
                changed |= r.Apply(time);
                if (r.IsFinished(time))
                {
                    rows.Remove(r);
                    r.OnRemoved();
                }
            }
            return changed;
        }
    }
}
