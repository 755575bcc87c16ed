// Host stand-in additions for 017 (motion tracking): OFX keyframes, 2D/custom parameters, plug-in parameter sets, native calls, events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace CalsaVel.Vegas
{

    public abstract partial class OFXParameter
    {
        /// <summary>A fresh copy at its default value, as the host makes one for each new instance of a plug-in.</summary>
        internal abstract OFXParameter NewInstance();
        internal abstract void SetText(string text);
        internal abstract void ReadKeys(XElement p);
        internal abstract void WriteKeys(XElement p);
        /// <summary>The group parameter this one sits in, if any.</summary>
        public string ParentName { get; set; }
    }

    /// <summary>A parameter's keyframes seen as its own keyframe class.</summary>
    public partial class OFXKeyframes<T, K> : IEnumerable<K> where K : OFXKeyframe<T>
    {
        readonly OFXKeyframes<T> all;
        public OFXKeyframes(OFXKeyframes<T> all) { this.all = all; }
        public K this[int index] => (K)all[index];
        public int Count => all.Count;
        public void Clear() => all.Clear();
        public void RemoveAt(int index) => all.RemoveAt(index);
        public int IndexOf(K keyframe) => all.IndexOf(keyframe);
        public IEnumerator<K> GetEnumerator() => all.Cast<K>().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class OFXParameter<T>
    {
        OFXKeyframes<T> keyframes;
        public OFXKeyframes<T> Keyframes => keyframes ?? (keyframes = new OFXKeyframes<T>(this));
        protected virtual OFXKeyframe<T> NewKeyframe() => new OFXKeyframe<T>();
        /// <summary>Linear blend of two values; types that do not blend hold the first.</summary>
        protected virtual T Blend(T a, T b, double f) => a;
        /// <summary>How far apart two values are (for keyframe reduction); types without a measure never merge.</summary>
        protected virtual double Distance(T a, T b) => double.PositiveInfinity;
        internal override OFXParameter NewInstance() { var p = (OFXParameter<T>)MemberwiseClone(); p.keyframes = null; p.IsAnimated = false; p.Value = p.Default; return p; }
        internal virtual T Parse(string text) => (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        internal virtual string Format(T value) => Convert.ToString(value, CultureInfo.InvariantCulture);
        internal override void SetText(string text) { Value = Default = Parse(text); }
        internal override void ReadKeys(XElement p)
        {
            foreach (XElement k in p.Elements("Key"))
                SetValueAtTime(Timecode.FromSeconds(double.Parse((string)k.Attribute("time"), CultureInfo.InvariantCulture)), Parse((string)k.Attribute("value")));
        }
        internal override void WriteKeys(XElement p)
        {
            p.SetAttributeValue("value", Format(Value));
            p.Add(Keyframes.Select(k => new XElement("Key", new XAttribute("time", (k.Time.Nanos / (double)Timecode.NanosPerSecond).ToString("0.#######", CultureInfo.InvariantCulture)), new XAttribute("value", Format(k.Value)))));
        }

        public void SetValueAtTime(Timecode time, T value) => SetValueAtTime(time, value, OFXInterpolationType.Linear);
        public void SetValueAtTime(Timecode time, T value, OFXInterpolationType interpolation)
        {
            OFXKeyframe<T> k = Keyframes.FirstOrDefault(x => x.Time == time);
            if (k != null) { k.Value = value; k.Interpolation = interpolation; return; }
            k = NewKeyframe();
            k.Time = time; k.Value = value; k.Interpolation = interpolation;
            Keyframes.Add(k);
        }

        /// <summary>The value at a time: the static value, else the keyframe in force (blended between keyframes).</summary>
        public T GetValueAtTime(Timecode time)
        {
            if (!IsAnimated || Keyframes.Count == 0) return Value;
            OFXKeyframe<T> before = Keyframes.LastOrDefault(k => k.Time <= time), after = Keyframes.FirstOrDefault(k => k.Time > time);
            if (before == null) return after.Value;
            if (after == null || before.Interpolation == OFXInterpolationType.Hold) return before.Value;
            return Blend(before.Value, after.Value, (time.Nanos - before.Time.Nanos) / (double)(after.Time.Nanos - before.Time.Nanos));
        }

        /// <summary>Drops each keyframe that its neighbours already give within the tolerance.</summary>
        public void ReduceKeyframes(double tolerance)
        {
            for (int i = 1; i < Keyframes.Count - 1;)
            {
                OFXKeyframe<T> a = Keyframes[i - 1], k = Keyframes[i], b = Keyframes[i + 1];
                T between = Blend(a.Value, b.Value, (k.Time.Nanos - a.Time.Nanos) / (double)(b.Time.Nanos - a.Time.Nanos));
                if (Distance(between, k.Value) <= tolerance) Keyframes.RemoveAt(i); else i++;
            }
        }
    }

    public partial struct OFXDouble2D
    {
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", X, Y);
    }
    public partial struct OFXInteger2D
    {
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", X, Y);
    }

    public partial class OFXChoiceParameter
    {
        internal override OFXChoice Parse(string text) => Choices[int.Parse(text, CultureInfo.InvariantCulture)];
        internal override string Format(OFXChoice value) => value?.Index.ToString(CultureInfo.InvariantCulture) ?? "";
    }


    public partial class OFXDoubleParameter
    {
        public double DisplayMin { get; set; }
        public double DisplayMax { get; set; } = 1;
        protected override double Blend(double a, double b, double f) => a + (b - a) * f;
        protected override double Distance(double a, double b) => Math.Abs(a - b);
    }

    public partial class OFXDouble2DParameter : OFXParameter<OFXDouble2D>
    {
        public OFXDouble2DParameter(string name, OFXDouble2D value = default) : base(name, value) { }
        public OFXDouble2D DisplayMin { get; set; }
        public OFXDouble2D DisplayMax { get; set; } = new OFXDouble2D { X = 1, Y = 1 };
        public new OFXKeyframes<OFXDouble2D, OFXDouble2DKeyframe> Keyframes => new OFXKeyframes<OFXDouble2D, OFXDouble2DKeyframe>(base.Keyframes);
        protected override OFXDouble2D Blend(OFXDouble2D a, OFXDouble2D b, double f) => new OFXDouble2D { X = a.X + (b.X - a.X) * f, Y = a.Y + (b.Y - a.Y) * f };
        protected override double Distance(OFXDouble2D a, OFXDouble2D b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        internal override OFXDouble2D Parse(string text) { string[] v = text.Split(','); return new OFXDouble2D { X = double.Parse(v[0], CultureInfo.InvariantCulture), Y = double.Parse(v[1], CultureInfo.InvariantCulture) }; }
        internal override string Format(OFXDouble2D value) => value.ToString();
    }

    public partial class OFXInteger2DParameter : OFXParameter<OFXInteger2D>
    {
        public OFXInteger2DParameter(string name, OFXInteger2D value = default) : base(name, value) { }
        internal override OFXInteger2D Parse(string text) { string[] v = text.Split(','); return new OFXInteger2D { X = int.Parse(v[0], CultureInfo.InvariantCulture), Y = int.Parse(v[1], CultureInfo.InvariantCulture) }; }
        internal override string Format(OFXInteger2D value) => value.ToString();
    }


    public partial class OFXCustomParameter : OFXParameter<string>
    {
        public OFXCustomParameter(string name, string value = "") : base(name, value) { }
        public new OFXKeyframes<string, OFXCustomKeyframe> Keyframes => new OFXKeyframes<string, OFXCustomKeyframe>(base.Keyframes);
    }

    public partial class OFXEffect
    {
        public string Label => Effect?.Description;
        /// <summary>The effect's own time (its position in the event); the host moves it as the preview moves.</summary>
        public Timecode CurrentTime { get; set; } = new Timecode();
    }

    public partial class Effect
    {
        /// <summary>The effect's overlay is being edited in the preview.</summary>
        public bool ActiveInteract { get; set; }
        public bool ForceShowingOverlayInteract { get; set; }
    }

    public partial class PlugInNode
    {
        /// <summary>The plug-in's parameters as first seen on one of its effects; each new effect of the plug-in gets them at their defaults.</summary>
        internal OFXEffect ParameterSet;
        Effect generatorEffect;
        /// <summary>A generator's node stands for its effect (its parameters) where code reads them.</summary>
        public static implicit operator Effect(PlugInNode node) => node == null ? null : node.generatorEffect ?? (node.generatorEffect = new Effect(node));
        public OFXEffect OFXEffect => ((Effect)this).OFXEffect;
    }

    public partial class Effects
    {
        /// <summary>As the host does, an effect added without parameters gets its plug-in's parameter set.</summary>
        protected override void InsertItem(int index, Effect item)
        {
            PlugInNode node = item.PlugIn;
            if (node != null && item.OFXEffect.Parameters.Count == 0 && node.ParameterSet != null)
                item.OFXEffect.Parameters.AddRange(node.ParameterSet.Parameters.Select(p => p.NewInstance()));
            else if (node != null && node.ParameterSet == null && item.OFXEffect.Parameters.Count > 0)
                node.ParameterSet = item.OFXEffect;
            base.InsertItem(index, item);
        }
    }

    public partial class VideoEvent
    {
        public bool IsAdjustmentEvent { get; set; }
    }

    public partial class ProjectPreview
    {
        public VideoPreviewSize PreviewSize { get; set; } = VideoPreviewSize.Auto;
        public VideoRenderQuality RenderQuality { get; set; } = VideoRenderQuality.Preview;
    }

    public partial class Project
    {
        public ProjectPreview Preview { get; } = new ProjectPreview();
        /// <summary>The host undoes the last undo block; the stand-in records the request.</summary>
        public void Undo() => UndoBlock.Log.Add("(undo)");
        public void Redo() => UndoBlock.Log.Add("(redo)");
    }

    /// <summary>Values the host hands back after a drag-and-drop popup; each is read once.</summary>
    public partial interface IDataExchange
    {
        void GetAndRemoveInt(string key, out int value);
    }

    public partial class DataExchange : IDataExchange
    {
        public void GetAndRemoveInt(string key, out int value) => value = TakeValue(key, -1);
    }

    public partial class Vegas
    {
        public event EventHandler TrackEventDataChanged, TrackEventStateChanged, ProjectOpened, ProjectClosed, ProjectPropsChanged, PlaybackStarted, PlaybackStopped;

        public static partial class COM
        {
            public static bool MotionTrackingMode { get; private set; }
            public static int SelectedEventFxId { get; private set; } = -1;
            public static void SetMotionTrackingMode(bool on) => MotionTrackingMode = on;
            public static void SetSelectedEventFxId(int index) => SelectedEventFxId = index;
        }
    }
}
