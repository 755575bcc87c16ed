// Stand-in for the host editor's plug-in tree and effects (namespace CalsaVel.Vegas): plug-in
// nodes with presets, effects that hold a plug-in, a preset and OFX parameters with values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CalsaVel.Vegas
{
    public enum PlugInType { Unknown, VideoFX, AudioFX, VideoCompositeFX, Generator, Transition, VideoFXPackage, Renderer }

    public enum VIDEOPLUGINPOOLCONTEXT
    {
        VIDEOPLUGIN_EFFECT = 0, VIDEOPLUGINPOOLFX = 0,
        VIDEOPLUGIN_COMPOSITE = 1, VIDEOPLUGINPOOLVIDEOCOMPOSITE = 1,
        VIDEOPLUGIN_GENERATOR = 2, VIDEOPLUGINPOOLGENERATOR = 2,
        VIDEOPLUGIN_TRANSITION = 3, VIDEOPLUGINPOOLTRANSITION = 3,
    }

    public partial class PlugInNode : IEnumerable<PlugInNode>
    {
        readonly List<PlugInNode> children = new List<PlugInNode>();
        public PlugInNode(string name, string uniqueId = null, params string[] presets)
        {
            Name = name; UniqueID = uniqueId; Presets = new EffectPresets(presets.Select(p => new EffectPreset(p)));
        }
        public string Name { get; set; }
        public string UniqueID { get; set; }
        public Guid ClassID { get; set; }
        public string Info { get; set; } = "";
        public string Group { get; set; } = "";
        public bool IsOFX { get; set; } = true;
        public bool IsContainer => children.Count > 0;
        public bool IsFixedSize { get; set; }
        public PlugInType PlugInType { get; set; }
        public PlugInNode Parent { get; private set; }
        public EffectPresets Presets { get; }
        public int QuickPresetCount => Presets.Count;
        public string QuickPresetName(int index) => Presets[index].Name;
        public IList<PlugInNode> Children => children;
        public PlugInNode Add(PlugInNode child) { child.Parent = this; children.Add(child); return child; }
        public PlugInNode FindChildByUniqueID(string id) => Flatten().FirstOrDefault(n => n.UniqueID == id);
        public PlugInNode FindChildByName(string name) => Flatten().FirstOrDefault(n => n.Name == name);
        public PlugInNode GetChildByName(string name) => FindChildByName(name);
        public PlugInNode GetChildByUniqueID(string id) => FindChildByUniqueID(id);
        public PlugInNode GetChildByClassID(Guid id) => Flatten().FirstOrDefault(n => n.ClassID == id);
        IEnumerable<PlugInNode> Flatten() => children.SelectMany(c => new[] { c }.Concat(c.Flatten()));
        public IEnumerator<PlugInNode> GetEnumerator() => children.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public override string ToString() => Name;

        // Preview rendering belongs to the host's renderer, which is not rebuilt: the stand-in
        // paints a flat frame so thumbnail code runs.
        public bool InitPlugin(int width, int height) => true;
        public bool CanAnimate() => false;
        /// <summary>
        /// AnimatePlugin writes nothing into the buffer and returns false, and CanAnimate is fixed
        /// at false, while the host's plug-in renders its frame into that buffer.
        /// </summary>
        public bool AnimatePlugin(double position, IntPtr buffer, int width, int height, bool mixBtoA) => false;
    }

    public partial class EffectPreset
    {
        public EffectPreset(string name) { Name = name; }
        public string Name { get; }
        public override string ToString() => Name;
    }

    public partial class EffectPresets : List<EffectPreset>
    {
        public EffectPresets(IEnumerable<EffectPreset> presets) : base(presets) { }
    }

    public partial class Effect
    {
        public Effect(PlugInNode plugIn)
        {
            PlugIn = plugIn;
            OFXEffect = new OFXEffect(this);
            if (plugIn?.DeclareParameters != null) OFXEffect.Parameters.AddRange(plugIn.DeclareParameters());
        }
        public PlugInNode PlugIn { get; }
        public string Description { get => description ?? PlugIn?.Name; set => description = value; }
        string description;
        public OFXEffect OFXEffect { get; }
        public bool IsOFX => PlugIn?.IsOFX ?? false;
        public bool Bypass { get; set; }
        public bool ApplyBeforePanCrop { get; set; }
        public Effects Parent { get; internal set; }
        public int Index => Parent?.IndexOf(this) ?? -1;
        public string Preset { get; set; }
        public EffectPreset CurrentPreset { get => PlugIn?.Presets.FirstOrDefault(p => p.Name == Preset); set => Preset = value?.Name; }
        public EffectPresets Presets => PlugIn?.Presets ?? new EffectPresets(new EffectPreset[0]);
        public override string ToString() => Description;
    }

    public partial class Effects : OwnedList<Effect>
    {
        public Effects() { Added = e => e.Parent = this; Removed = e => e.Parent = null; }
        public Effect AddEffect(PlugInNode plugIn) { var e = new Effect(plugIn); Add(e); return e; }
        /// <summary>
        /// The package file is never opened: this adds one effect whose new node takes the file
        /// name without extension as its name and the full path as its unique id, whereas the host
        /// adds the effects the package holds.
        /// </summary>
        public Effect AddEffectsFromPackage(string packagePath) => AddEffect(new PlugInNode(System.IO.Path.GetFileNameWithoutExtension(packagePath), packagePath));
    }

    public partial class OFXEffect
    {
        public OFXEffect(Effect owner) { Effect = owner; }
        public Effect Effect { get; }
        public List<OFXParameter> Parameters { get; } = new List<OFXParameter>();
        public OFXParameter FindParameterByName(string name) => Parameters.FirstOrDefault(p => p.Name == name);
    }

    public abstract partial class OFXParameter
    {
        protected OFXParameter(string name) { Name = name; }
        public string Name { get; set; }
        public string Label { get; set; }
        public bool IsAnimated { get; set; }
        public abstract object ValueObject { get; }
        public override string ToString() => $"{Name}={ValueObject}";
    }

    public partial class OFXParameter<T> : OFXParameter
    {
        public OFXParameter(string name, T value = default) : base(name) { Value = value; Default = value; }
        public T Value { get; set; }
        public T Default { get; set; }
        public override object ValueObject => Value;
    }

    public partial class OFXDoubleParameter : OFXParameter<double> { public OFXDoubleParameter(string name, double value = 0) : base(name, value) { } }
    public partial class OFXIntegerParameter : OFXParameter<int> { public OFXIntegerParameter(string name, int value = 0) : base(name, value) { } }
    public partial class OFXBooleanParameter : OFXParameter<bool> { public OFXBooleanParameter(string name, bool value = false) : base(name, value) { } }
    public partial class OFXStringParameter : OFXParameter<string> { public OFXStringParameter(string name, string value = "") : base(name, value) { } }

    public partial class OFXChoice
    {
        public OFXChoice(int index, string name) { Index = index; Name = name; }
        public int Index { get; }
        public string Name { get; }
        public override string ToString() => Name;
    }

    public partial class OFXChoiceParameter : OFXParameter<OFXChoice>
    {
        public OFXChoiceParameter(string name, params string[] choices) : base(name)
        {
            Choices = choices.Select((c, i) => new OFXChoice(i, c)).ToArray();
            Value = Default = Choices.FirstOrDefault();
        }
        public OFXChoice[] Choices { get; }
    }
}
