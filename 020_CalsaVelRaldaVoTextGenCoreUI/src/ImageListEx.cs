using System;
using System.Drawing;
using System.Windows.Forms;

namespace CalsaVel.RaldaVo.TextGen.CoreUI
{
    /// <summary>
    /// The drag preview: an image list whose image is drawn over the control at the cursor while
    /// a drag runs (BeginDrag, DoDrag on each feedback, EndDrag), hidden with ShowHide(false).
    /// </summary>
    public class ImageListEx : IDisposable
    {
        private readonly Control control;
        private readonly ImageList imageList = new ImageList();
        private int dragIndex = -1;
        private Point hotspot;
        private Rectangle lastDrawn = Rectangle.Empty;
        private bool visible = true;

        public ImageListEx(Control control)
        {
            this.control = control;
            imageList.ColorDepth = ColorDepth.Depth32Bit;
        }

        public ImageList ImageList
        {
            get { return imageList; }
        }

        public bool InDrag
        {
            get { return dragIndex >= 0; }
        }

        public void Clear()
        {
            imageList.Images.Clear();
        }

        public void Add(Bitmap bitmap)
        {
            imageList.Images.Add(bitmap);
        }

        /// <summary>Starts showing image index with the cursor at hotspot within it.</summary>
        public void BeginDrag(int index, Point hotspot)
        {
            if (index < 0 || index >= imageList.Images.Count) return;
            dragIndex = index;
            this.hotspot = hotspot;
            DoDrag();
        }

        /// <summary>Moves the preview to the current cursor position.</summary>
        public void DoDrag()
        {
            if (!InDrag || control.IsDisposed) return;
            Erase();
            if (!visible) return;
            Point pt = control.PointToClient(Cursor.Position);
            Image image = imageList.Images[dragIndex];
            lastDrawn = new Rectangle(pt.X - hotspot.X, pt.Y - hotspot.Y, image.Width, image.Height);
            using (Graphics g = control.CreateGraphics())
            {
                g.DrawImage(image, lastDrawn.Location);
            }
        }

        public void ShowHide(bool show)
        {
            visible = show;
            if (show) DoDrag(); else Erase();
        }

        public void EndDrag()
        {
            Erase();
            dragIndex = -1;
        }

        private void Erase()
        {
            if (!lastDrawn.IsEmpty && !control.IsDisposed)
            {
                control.Invalidate(lastDrawn);
                control.Update();
            }
            lastDrawn = Rectangle.Empty;
        }

        public void Dispose()
        {
            imageList.Dispose();
        }
    }
}
