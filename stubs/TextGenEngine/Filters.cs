// Stand-in for the maker's TextGen engine (CoreGraphics.FilterLibrary, not here): the filters the
// effects layer (009) creates by name. Each keeps a few plain, XML-serializable parameters, presets,
// interpolation between two parameter sets, and a plain per-pixel or GDI+ effect; not the real ones.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary
{
    public class StandardFilter
    {
        public enum FilterUnit { PIXELS, NORMALIZED }

        [XmlIgnore] public FilterUnit DefaultUnitType { get; set; }
        public bool Enabled { get; set; } = true;
        public bool ExpandBoundingBox { get; set; }

        /// <summary>Names of the presets (display strings are looked up as "_preset_Name").</summary>
        [XmlIgnore] public virtual string[] PresetDescriptions { get { return new string[0]; } }

        /// <summary>Creates the filter whose class name is name (e.g. "Softlight").</summary>
        public static StandardFilter Create(string name)
        {
            Type type = typeof(StandardFilter).Assembly.GetTypes().FirstOrDefault(t =>
                t.Namespace == typeof(StandardFilter).Namespace && typeof(StandardFilter).IsAssignableFrom(t) && t.Name == name);
            if (type == null) throw new ArgumentException("no filter named " + name);
            return (StandardFilter)Activator.CreateInstance(type);
        }

        public static StandardFilter CreateFromPreset(Type type, int preset, string description)
        {
            var filter = (StandardFilter)Activator.CreateInstance(type);
            filter.ApplyPreset(preset);
            return filter;
        }

        protected virtual void ApplyPreset(int preset) { }

        /// <summary>Moves this filter's numeric parameters toward to's by progress (0..1); others switch at 1.</summary>
        public void Interpolate(StandardFilter to, double progress)
        {
            foreach (PropertyInfo p in GetType().GetProperties().Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0))
            {
                if (p.IsDefined(typeof(XmlIgnoreAttribute), true)) continue;
                object a = p.GetValue(this, null), b = p.GetValue(to, null);
                if (p.PropertyType == typeof(double)) p.SetValue(this, (double)a + ((double)b - (double)a) * progress, null);
                else if (p.PropertyType == typeof(float)) p.SetValue(this, (float)((float)a + ((float)b - (float)a) * progress), null);
                else if (p.PropertyType == typeof(int)) p.SetValue(this, (int)Math.Round((int)a + ((int)b - (int)a) * progress), null);
                else if (p.PropertyType == typeof(XmlColorFloat) && a != null && b != null) p.SetValue(this, ((XmlColorFloat)a).Interpolate((XmlColorFloat)b, progress), null);
                else if (progress >= 1.0) p.SetValue(this, b, null);
            }
        }

        /// <summary>Runs the effect over src; the result is a new buffer of the same size and format.</summary>
        public virtual ImageLock Process(ImageLock src, double pixelAspect)
        {
            ImageLock dst = ImageLock.Allocate(src.Width, src.Height, src.Format);
            dst.Copy(src);
            ProcessInPlace(dst);
            return dst;
        }

        protected void ProcessInPlace(ImageLock image)
        {
            float[] px = new float[4];
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    image.GetPixel(x, y, px);
                    ProcessPixel(x, y, image.Width, image.Height, px);
                    image.SetPixel(x, y, px);
                }
        }

        /// <summary>The per-pixel effect on premultiplied RGBA; plain filters leave the pixel.</summary>
        protected virtual void ProcessPixel(int x, int y, int width, int height, float[] rgba) { }

        /// <summary>True when the effect is drawn beneath the children (a shadow), else over them.</summary>
        [XmlIgnore] public virtual bool DrawsBelow { get { return false; } }

        /// <summary>Draws the effect over what the filter node's children drew.</summary>
        public virtual void Draw(GraphicsState gs, RectangleF bounds) { }
    }

    /// <summary>Base of the light filters: brightens toward white by Intensity.</summary>
    public class LightFilter : StandardFilter
    {
        public double Intensity { get; set; } = 0.5;

        [XmlIgnore] public override string[] PresetDescriptions { get { return new[] { "Default", "Subtle", "Strong" }; } }

        protected override void ApplyPreset(int preset) { Intensity = new[] { 0.5, 0.25, 1.0 }[preset]; }

        protected override void ProcessPixel(int x, int y, int width, int height, float[] rgba)
        {
            float k = (float)(Intensity * 0.5);
            for (int i = 0; i < 3; i++) rgba[i] += (rgba[3] - rgba[i]) * k;
        }

        public override void Draw(GraphicsState gs, RectangleF bounds)
        {
            if (bounds.IsEmpty) return;
            using (Brush b = new SolidBrush(Color.FromArgb((int)(Math.Max(0, Math.Min(1, Intensity)) * 128), Color.White)))
                gs.Graphics.FillRectangle(b, bounds);
        }
    }

    public class Softlight : LightFilter { }
    public class FillLight : LightFilter { }
    public class Glint : LightFilter { }
    public class Rays : LightFilter { }
    public class Defocus : LightFilter { }
    public class Starburst : LightFilter { }

    /// <summary>A shadow of the filtered content, offset and tinted.</summary>
    public class DropShadow : StandardFilter
    {
        public XmlColorFloat Color { get; set; } = XmlColorFloat.FromArgb(160, 0, 0, 0);
        public double Amount { get; set; }
        public double HorizontalOffset { get; set; }
        public double VerticalOffset { get; set; }

        [XmlIgnore] public override bool DrawsBelow { get { return true; } }

        public override void Draw(GraphicsState gs, RectangleF bounds)
        {
            if (bounds.IsEmpty) return;
            var r = new RectangleF(bounds.X + (float)HorizontalOffset, bounds.Y + (float)VerticalOffset, bounds.Width, bounds.Height);
            using (Brush b = new SolidBrush(Color.ToColor()))
                gs.Graphics.FillRectangle(b, r);
        }
    }

    public class MaskDefinition
    {
        public enum Type { ALPHA, LUMA }
        [XmlIgnore] public StandardFilter.FilterUnit DefaultUnitType { get; set; }

        /// <summary>Mask value (0..1) at pixel x, y of a width × height image.</summary>
        public virtual float Value(int x, int y, int width, int height) { return 1f; }
    }

    /// <summary>A linear wipe at Angle degrees; Progress is where the edge is, Falloff its softness.</summary>
    public class WipeMask : MaskDefinition
    {
        public double Angle { get; set; }
        public double Progress { get; set; } = 0.5;
        public double Falloff { get; set; }
        public bool AlphaMask { get; set; }

        public override float Value(int x, int y, int width, int height)
        {
            double a = Angle * Math.PI / 180, cx = Math.Cos(a), cy = Math.Sin(a);
            double span = Math.Abs(cx) * width + Math.Abs(cy) * height;
            double pos = span <= 0 ? 0 : ((x - width / 2.0) * cx + (y - height / 2.0) * cy) / span + 0.5;
            double soft = Math.Max(1e-6, Falloff);
            return (float)Math.Max(0, Math.Min(1, (Progress - pos) / soft + 0.5));
        }
    }

    /// <summary>Multiplies the image by a mask (in place).</summary>
    public class SimpleMask : StandardFilter
    {
        public enum MaskMode { WIPE }

        public SimpleMask() : this(MaskDefinition.Type.ALPHA, MaskMode.WIPE) { }
        public SimpleMask(MaskDefinition.Type type, MaskMode mode) { Mask = new WipeMask(); }

        public MaskDefinition Mask { get; set; }

        public override ImageLock Process(ImageLock image, double pixelAspect)
        {
            ProcessInPlace(image);
            return image;
        }

        protected override void ProcessPixel(int x, int y, int width, int height, float[] rgba)
        {
            float m = Mask.Value(x, y, width, height);
            for (int i = 0; i < 4; i++) rgba[i] *= m;
        }
    }

    /// <summary>The text generator: draws its Text with GDI+ (size relative to the frame height).</summary>
    public class Titler : StandardFilter
    {
        public delegate void ModifyNotification();

        public class Preferences
        {
            public bool ShowSafeAreas { get; set; }
        }

        public string Text { get; set; } = "Text";
        public string FontName { get; set; } = "Sans";
        public double FontSize { get; set; } = 0.1;
        public XmlColorFloat Color { get; set; } = XmlColorFloat.FromArgb(255, 255, 255, 255);
        public double X { get; set; } = 0.5;
        public double Y { get; set; } = 0.5;

        [XmlIgnore] public CorePrimitives.Timeline AnimationTimeline { get; } = new CorePrimitives.Timeline();

        [XmlIgnore] public override string[] PresetDescriptions { get { return new[] { "Default", "Large" }; } }

        protected override void ApplyPreset(int preset) { FontSize = preset == 1 ? 0.2 : 0.1; }

        public void RenderTo(ImageLock dst, RenderSettings settings)
        {
            using (Bitmap bitmap = ImageManager.Instance.BitmapFromImageLock(dst))
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                float size = (float)Math.Max(1, FontSize * settings.Height);
                using (Font font = new Font(FontName, size, GraphicsUnit.Pixel))
                using (Brush brush = new SolidBrush(Color.ToColor()))
                {
                    SizeF extent = g.MeasureString(Text, font);
                    g.DrawString(Text, font, brush, (float)(X * settings.Width - extent.Width / 2), (float)(Y * settings.Height - extent.Height / 2));
                }
            }
        }
    }
}
