// Stand-in for the maker's TextGen widget library (WidgetLibrary, not here): the image-inspection
// widgets of 002's picture control (panner, histogram, scan-line graph, node view), plain GDI+.
using System;
using System.Drawing;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreUI;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
    /// <summary>Overview of an image with the visible part (Selection, normalized 0..1) framed.</summary>
    public class Panner : Widget
    {
        public delegate void SelectionChangeHandler(Panner panner);

        public event SelectionChangeHandler SelectionChanged;

        private RectangleF selection = new RectangleF(0, 0, 1, 1);

        public Panner() { }

        public Image BackgroundImage { get; set; }

        public RectangleF Selection
        {
            get { return selection; }
            set
            {
                selection = value;
                Invalidate();
                if (SelectionChanged != null) SelectionChanged(this);
            }
        }

        /// <summary>The selection scaled into rect (rounded out to whole pixels when asked).</summary>
        public RectangleF GetScaledSelectionF(Rectangle rect, bool round)
        {
            var r = new RectangleF(rect.Left + selection.Left * rect.Width, rect.Top + selection.Top * rect.Height, selection.Width * rect.Width, selection.Height * rect.Height);
            return round ? (RectangleF)Node.ConvertToBoundingRectangle(r) : r;
        }

        protected override void Draw(GraphicsState gs)
        {
            if (gs.Graphics == null) return;
            Rectangle client = ClientRectangle;
            if (BackgroundImage != null) gs.Graphics.DrawImage(BackgroundImage, client);
            gs.Graphics.DrawRectangle(Pens.Red, Rectangle.Round(GetScaledSelectionF(client, false)));
        }
    }

    /// <summary>Luminance histogram of an image (256 bins).</summary>
    public class Histogram
    {
        public Histogram(Image image)
        {
            Bins = new int[256];
            Bitmap bitmap = image as Bitmap ?? new Bitmap(image);
            for (int y = 0; y < bitmap.Height; y++)
                for (int x = 0; x < bitmap.Width; x++)
                {
                    Color c = bitmap.GetPixel(x, y);
                    Bins[(c.R * 299 + c.G * 587 + c.B * 114) / 1000]++;
                }
        }

        public int[] Bins { get; private set; }
    }

    public class HistogramPlot : Widget
    {
        private Histogram histogram;

        public HistogramPlot() { }

        public Histogram Histogram
        {
            get { return histogram; }
            set { histogram = value; Invalidate(); }
        }

        protected override void Draw(GraphicsState gs)
        {
            if (gs.Graphics == null || histogram == null) return;
            Rectangle client = ClientRectangle;
            int max = Math.Max(1, System.Linq.Enumerable.Max(histogram.Bins));
            for (int i = 0; i < 256 && client.Width > 0; i++)
            {
                float x = client.Left + i * client.Width / 256f, h = histogram.Bins[i] * client.Height / (float)max;
                gs.Graphics.DrawLine(Pens.Gray, x, client.Bottom, x, client.Bottom - h);
            }
        }
    }

    /// <summary>Graph of one scan line's luminance; dragged vertically over the image.</summary>
    public class ScanGraph : Widget
    {
        public delegate Rectangle DragValidator(Rectangle rect, ref bool inverted);
        public delegate void DragNotifyHandler();

        public event DragValidator DragValidate;
        public event DragNotifyHandler DragNotify;

        private byte[] line = new byte[0];

        public ScanGraph() { }

        public bool Inverted { get; set; }

        public void SetScanlineData(Bitmap bitmap, int y)
        {
            if (bitmap == null || y < 0 || y >= bitmap.Height) return;
            line = new byte[bitmap.Width];
            for (int x = 0; x < bitmap.Width; x++)
            {
                Color c = bitmap.GetPixel(x, y);
                line[x] = (byte)((c.R * 299 + c.G * 587 + c.B * 114) / 1000);
            }
            Invalidate();
        }

        /// <summary>Moves the graph to rect as far as DragValidate allows, then reports it.</summary>
        public void MoveTo(Rectangle rect)
        {
            bool inverted = Inverted;
            if (DragValidate != null) rect = DragValidate(rect, ref inverted);
            Inverted = inverted;
            Placement = rect;
            if (DragNotify != null) DragNotify();
        }

        protected override void Draw(GraphicsState gs)
        {
            if (gs.Graphics == null || line.Length < 2) return;
            Rectangle client = ClientRectangle;
            var pts = new PointF[line.Length];
            for (int x = 0; x < line.Length; x++)
                pts[x] = new PointF(client.Left + x * client.Width / (float)(line.Length - 1), client.Bottom - line[x] * client.Height / 255f);
            gs.Graphics.DrawLines(Pens.Yellow, pts);
        }
    }

    /// <summary>Shows a node (tree) given as NodeElement inside itself.</summary>
    public class NodeView : Widget
    {
        private Node element;

        public NodeView() { }

        public Node Root { get { return element; } }

        public Node NodeElement
        {
            get { return element; }
            set
            {
                if (element != null) Remove(element);
                element = value;
                if (element != null) Add(element);
                Invalidate();
            }
        }

        public void ShowHideChildren(bool show, bool recursive)
        {
            foreach (Node child in Children)
            {
                child.Visible = show;
                if (recursive) child.Traverse((n, a) => { n.Visible = show; return true; }, true, false);
            }
        }
    }
}

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary.Primitives
{
    // The widget primitives: nothing in it is called here.
    internal static class PrimitivesNamespace { }
}
