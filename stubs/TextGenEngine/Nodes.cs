// Stand-in for the maker's TextGen engine (CoreGraphics.NodeLibrary, not here): canvas, image,
// rectangle and filter nodes drawn plainly with GDI+.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Xml.Serialization;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary
{
    /// <summary>A container node; can scroll its content (AutoScroll) and lay out dynamically.</summary>
    public class CanvasNode : Node
    {
        public delegate void DynamicLayoutHandler(CanvasNode canvas, double layoutWidth, double layoutHeight);
        public delegate void AddScrollHandler(CanvasNode canvas, double heightInner, double heightOuter);
        public delegate void RemoveScrollHandler(CanvasNode canvas);

        public event DynamicLayoutHandler DynamicLayout;
        public event AddScrollHandler AddScroll;
        public event RemoveScrollHandler RemoveScroll;

        private Node container;

        public CanvasNode() { }
        public CanvasNode(string id, bool hitTarget) : base(id) { HitTarget = hitTarget; Visible = true; }

        public bool AutoScroll { get; set; }
        public Color BackColor { get; set; } = Color.Empty;
        public ShapeNodeStyle Style { get; set; }

        /// <summary>Content goes into the container from now on (used for scrolling).</summary>
        public void AddContainer(Node node)
        {
            Add(node);
            container = node;
        }

        public override void Layout(SizeF parentSize)
        {
            base.Layout(parentSize);
            if (DynamicLayout != null) DynamicLayout(this, RectangleF.Width, RectangleF.Height);
            if (AutoScroll && container != null)
            {
                float inner = 0;
                foreach (Node c in container.Children) inner = Math.Max(inner, c.LayoutTransform.ToMatrix2D().DY + c.RectangleF.Height);
                if (inner > RectangleF.Height && AddScroll != null) AddScroll(this, inner, RectangleF.Height);
                else if (inner <= RectangleF.Height && RemoveScroll != null) RemoveScroll(this);
            }
        }

        public void NotifyScrollVisibilityChange(bool layout, double width, LayoutValue.UnitType type)
        {
            if (layout) Invalidate();
        }

        protected override void Draw(GraphicsState gs)
        {
            if (BackColor.A > 0 && gs.Graphics != null)
                using (Brush b = new SolidBrush(BackColor)) gs.Graphics.FillRectangle(b, RectangleF);
            if (Style != null && Style.Fill != null && gs.Graphics != null)
                using (Brush b = new SolidBrush(Style.Fill)) gs.Graphics.FillRectangle(b, RectangleF);
        }

        /// <summary>Reads a canvas from XML (attributes Id, BackColor as ARGB, children as nested CanvasNode).</summary>
        public static Node Deserialize(Stream stream, object owner, bool closeStream, Type[] extraTypes)
        {
            try
            {
                var doc = new System.Xml.XmlDocument();
                doc.Load(stream);
                return Read(doc.DocumentElement);
            }
            finally
            {
                if (closeStream) stream.Close();
            }
        }

        private static CanvasNode Read(System.Xml.XmlElement e)
        {
            var canvas = new CanvasNode(e.GetAttribute("Id"), false);
            if (e.HasAttribute("BackColor")) canvas.BackColor = Color.FromArgb(System.Convert.ToInt32(e.GetAttribute("BackColor"), 16));
            foreach (System.Xml.XmlNode child in e.ChildNodes)
                if (child is System.Xml.XmlElement ce) canvas.Add(Read(ce));
            return canvas;
        }
    }

    public class ShapeNodeStyle
    {
        public ShapeNodeStyle() { }
        public ShapeNodeStyle(Color fill, Color stroke, float width) { Fill = fill; Stroke = stroke; StrokeWidth = width; }
        public XmlColor Fill { get; set; }
        public XmlColor Stroke { get; set; }
        public float StrokeWidth { get; set; }
    }

    /// <summary>A (rounded) rectangle filled and stroked with its style.</summary>
    public class RectangleNode : Node
    {
        public float XRadius { get; set; }
        public float YRadius { get; set; }
        public ShapeNodeStyle Style { get; set; } = new ShapeNodeStyle();

        protected override void Draw(GraphicsState gs)
        {
            if (gs.Graphics == null) return;
            RectangleF r = RectangleF;
            using (GraphicsPath path = new GraphicsPath())
            {
                if (XRadius > 0 && YRadius > 0 && r.Width > 2 * XRadius && r.Height > 2 * YRadius)
                {
                    float dx = 2 * XRadius, dy = 2 * YRadius;
                    path.AddArc(r.Left, r.Top, dx, dy, 180, 90);
                    path.AddArc(r.Right - dx, r.Top, dx, dy, 270, 90);
                    path.AddArc(r.Right - dx, r.Bottom - dy, dx, dy, 0, 90);
                    path.AddArc(r.Left, r.Bottom - dy, dx, dy, 90, 90);
                    path.CloseFigure();
                }
                else path.AddRectangle(r);
                if (Style.Fill != null) using (Brush b = new SolidBrush(Style.Fill)) gs.Graphics.FillPath(b, path);
                if (Style.Stroke != null && Style.StrokeWidth > 0) using (Pen p = new Pen(Style.Stroke, Style.StrokeWidth)) gs.Graphics.DrawPath(p, path);
            }
        }
    }

    /// <summary>Draws a bitmap's source rectangle into the destination rectangle.</summary>
    public class ImageNode : Node
    {
        public Image Image { get; set; }
        public bool AutoDispose { get; set; } = true;
        public RectangleF RectfSrc { get; set; }
        public RectangleF RectfDst { get; set; }
        /// <summary>Kept for callers; the stand-in draws directly without a cache.</summary>
        public bool EnableSmartCache { get; set; }
        public InterpolationMode InterpolationMode { get; set; } = InterpolationMode.Bilinear;

        public override RectangleF BoundingBox { get { return RectfDst; } }

        protected override void Draw(GraphicsState gs)
        {
            if (Image == null || gs.Graphics == null) return;
            RectangleF src = RectfSrc.IsEmpty ? new RectangleF(0, 0, Image.Width, Image.Height) : RectfSrc;
            RectangleF dst = RectfDst.IsEmpty ? src : RectfDst;
            InterpolationMode mode = gs.Graphics.InterpolationMode;
            gs.Graphics.InterpolationMode = InterpolationMode;
            gs.Graphics.DrawImage(Image, dst, src, GraphicsUnit.Pixel);
            gs.Graphics.InterpolationMode = mode;
        }
    }

    /// <summary>Applies its StandardFilter to what its children draw.</summary>
    public class FilterNode : Node
    {
        /// <summary>Creates the node for a filter named by its class name (e.g. "Softlight", "Titler").</summary>
        public FilterNode(StandardFilter filter) { StandardFilter = filter; }

        public FilterNode(string filter)
        {
            StandardFilter = StandardFilter.Create(filter);
        }

        public StandardFilter StandardFilter { get; set; }

        /// <summary>The object an editor edits: the filter.</summary>
        public object PrimaryObject { get { return StandardFilter; } }

        public override void OnDraw(GraphicsState gs, bool drawChildren, bool isometric, int depth, float separation)
        {
            if (!Visible) return;
            bool active = StandardFilter != null && StandardFilter.Enabled && gs.Graphics != null;
            if (active && StandardFilter.DrawsBelow) StandardFilter.Draw(gs, BoundingBoxOfChildren());
            base.OnDraw(gs, drawChildren, isometric, depth, separation);
            if (active && !StandardFilter.DrawsBelow) StandardFilter.Draw(gs, BoundingBoxOfChildren());
        }

        private RectangleF BoundingBoxOfChildren()
        {
            RectangleF r = RectangleF.Empty;
            foreach (Node c in Children)
            {
                if (!c.Visible) continue;
                RectangleF b = c.LocalMatrix().TransformRectangle(c.BoundingBox);
                r = r.IsEmpty ? b : RectangleF.Union(r, b);
            }
            return r;
        }
    }
}
