// Stand-in for the maker's TextGen engine (CoreGraphics, not here): node library, layout values, colours.
using System;
using System.Drawing;
using System.Xml.Serialization;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics
{
    public class NumberAttribute : Attribute
    {
        public NumberAttribute(double min, double max, double step, int decimals, double scale)
        {
            Min = min; Max = max; Step = step; Decimals = decimals; Scale = scale;
        }
        public double Min, Max, Step, Scale;
        public int Decimals;
    }

    /// <summary>XML-serializable colour.</summary>
    public class XmlColor
    {
        public XmlColor() { }
        public XmlColor(Color c) { Color = c; }
        [XmlIgnore] public Color Color { get; set; }
        [XmlAttribute("argb")] public int Argb { get { return Color.ToArgb(); } set { Color = Color.FromArgb(value); } }
        public static XmlColor FromArgb(int a, int r, int g, int b) { return new XmlColor(Color.FromArgb(a, r, g, b)); }
        public static implicit operator Color(XmlColor c) { return c == null ? Color.Empty : c.Color; }
        public static implicit operator XmlColor(Color c) { return new XmlColor(c); }
    }

    /// <summary>Colour with float channels (0..1).</summary>
    public class XmlColorFloat
    {
        public float A = 1, R, G, B;
        public static XmlColorFloat FromArgb(int a, int r, int g, int b) { return new XmlColorFloat { A = a / 255f, R = r / 255f, G = g / 255f, B = b / 255f }; }
        public Color ToColor() { return Color.FromArgb((int)(A * 255), (int)(R * 255), (int)(G * 255), (int)(B * 255)); }
        public XmlColorFloat Interpolate(XmlColorFloat to, double t)
        {
            float f = (float)t;
            return new XmlColorFloat { A = A + (to.A - A) * f, R = R + (to.R - R) * f, G = G + (to.G - G) * f, B = B + (to.B - B) * f };
        }
    }
}

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout
{
    public class LayoutValue
    {
        public enum UnitType { Units, pixel, percent, em, Em = em, Fraction = percent, Pixel = pixel }

        public LayoutValue() { }
        public LayoutValue(double value, UnitType type) { Value = value; Type = type; }
        public LayoutValue(double value, UnitType type, double offset, UnitType offsetType) : this(value, type) { Offset = offset; OffsetType = offsetType; }

        [XmlAttribute] public double Value { get; set; }
        [XmlAttribute] public UnitType Type { get; set; }
        [XmlAttribute] public double Offset { get; set; }
        [XmlAttribute] public UnitType OffsetType { get; set; }

        /// <summary>Offset written as text, e.g. "-1.0em" or "4px".</summary>
        [XmlIgnore]
        public string _offset
        {
            get { return Offset.ToString(System.Globalization.CultureInfo.InvariantCulture) + (OffsetType == UnitType.em ? "em" : ""); }
            set
            {
                string v = value.Trim();
                OffsetType = v.EndsWith("em") ? UnitType.em : UnitType.Units;
                Offset = double.Parse(v.TrimEnd('m', 'e', 'p', 'x'), System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        static double Resolve(double v, UnitType t, float em, float extent)
        {
            switch (t)
            {
                case UnitType.percent: return v * extent;
                case UnitType.em: return v * em;
                default: return v;
            }
        }

        /// <summary>The value in pixels for an em size and the parent's extent.</summary>
        public float Get(float em, float extent) { return (float)(Resolve(Value, Type, em, extent) + Resolve(Offset, OffsetType, em, extent)); }
    }

    public class LayoutRectangle
    {
        public enum Preset { FillCanvasTotal }

        public LayoutRectangle() { }
        public LayoutRectangle(Preset preset)
        {
            Left = new LayoutValue(0, LayoutValue.UnitType.Units);
            Top = new LayoutValue(0, LayoutValue.UnitType.Units);
            Width = new LayoutValue(1, LayoutValue.UnitType.percent);
            Height = new LayoutValue(1, LayoutValue.UnitType.percent);
        }
        public LayoutRectangle(LayoutValue width, LayoutValue height) { Width = width; Height = height; }
        public LayoutRectangle(LayoutValue left, LayoutValue top, LayoutValue width, LayoutValue height) { Left = left; Top = top; Width = width; Height = height; }

        public LayoutValue Left { get; set; }
        public LayoutValue Top { get; set; }
        public LayoutValue Width { get; set; }
        public LayoutValue Height { get; set; }

        /// <summary>The rectangle in pixels; a missing width or height fills the parent.</summary>
        public RectangleF GetRectangle(double emSize, float parentWidth, float parentHeight, SizeF parent)
        {
            float em = (float)emSize, w = parent.Width > 0 ? parent.Width : parentWidth, h = parent.Height > 0 ? parent.Height : parentHeight;
            return new RectangleF(Left == null ? 0 : Left.Get(em, w), Top == null ? 0 : Top.Get(em, h),
                Width == null ? w : Width.Get(em, w), Height == null ? h : Height.Get(em, h));
        }
    }

    public class LayoutFrame
    {
        public LayoutFrame() { }
        public LayoutFrame(double left, double top, double right, double bottom, LayoutValue.UnitType type)
        {
            Left = new LayoutValue(left, type); Top = new LayoutValue(top, type); Right = new LayoutValue(right, type); Bottom = new LayoutValue(bottom, type);
        }
        public LayoutValue Left { get; set; }
        public LayoutValue Top { get; set; }
        public LayoutValue Right { get; set; }
        public LayoutValue Bottom { get; set; }
    }

    public class LayoutSize
    {
        public LayoutValue Width { get; set; }
        public LayoutValue Height { get; set; }
    }

    public class LayoutPosition
    {
        public LayoutValue X { get; set; }
        public LayoutValue Y { get; set; }
    }

    /// <summary>A node's layout declaration: content rectangle, margin, inline flow.</summary>
    public class LayoutBox
    {
        public LayoutRectangle ContentRectangle { get; set; }
        public LayoutFrame Margin { get; set; }
        public bool Inlined { get; set; }
    }
}

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary
{
    // The parameter library: nothing in it is called here.
    internal static class ParamLibraryNamespace { }
}

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.Scripting
{
    using CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary;

    /// <summary>Script access to a title: one text block per line of its text.</summary>
    public class ScriptableTitler
    {
        public delegate void ModifyNotification();

        public event ModifyNotification Modified;

        public ScriptableTitler(Titler titler) { Titler = titler; }

        public Titler Titler { get; private set; }
        public int BlockCount { get { return Titler.Text.Split('\n').Length; } }

        public ScriptableTextBlock GetBlock(int index) { return index >= 0 && index < BlockCount ? new ScriptableTextBlock(this, index) : null; }

        internal void OnModified() { if (Modified != null) Modified(); }
    }

    public class ScriptableTextBlock
    {
        private readonly ScriptableTitler owner;
        private readonly int index;

        internal ScriptableTextBlock(ScriptableTitler owner, int index) { this.owner = owner; this.index = index; }

        public string Text { get { return owner.Titler.Text.Split('\n')[index]; } }

        public void ReplaceSubstring(int start, int length, string text)
        {
            string[] lines = owner.Titler.Text.Split('\n');
            lines[index] = lines[index].Remove(start, length).Insert(start, text);
            owner.Titler.Text = string.Join("\n", lines);
            owner.OnModified();
        }
    }
}
