/*
 * Hosts a WidgetHost in a borderless, taskbar-less layered window that closes when it loses
 * activation or when Escape is pressed. The WidgetHost gets UpdateDisplay as its update callback.
 * Each call draws the widgets into a premultiplied ARGB bitmap and pushes it to the screen with
 * UpdateLayeredWindow, so per-pixel transparency shows through. CreateParams adds the layered
 * style this call relies on, and WndProc watches activation messages and the host's focus-restore
 * message. Disposing the form also disposes the host.
 */
using CalsaVel.RaldaVo.TextGen.CoreGraphics;

using System;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;

namespace CalsaVel.RaldaVo.TextGen.CoreUI
{
    public class WidgetHostForm : Form
    {
        private const byte AC_SRC_ALPHA = 1;
        private const byte AC_SRC_NO_ALPHA = 0;
        private const uint ULW_ALPHA = 0x00000002;
        private const byte BLENDOP_OVER = 0;


        /// <summary>
        /// Mirrors the 4-byte native blend descriptor field by field. The constructor sets plain
        /// source-over blending with BlendFlags zero, AlphaFormat marking per-pixel alpha in the
        /// bitmap, and the given constant alpha scaling the whole image.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 4)]
        private struct BLENDFUNCTION
        {
            [FieldOffset(0)]
            public readonly byte BlendOp;
            [FieldOffset(1)]
            public readonly byte BlendFlags;
            [FieldOffset(2)]
            public readonly byte SourceConstantAlpha;
            [FieldOffset(3)]
            public readonly byte AlphaFormat;

            public BLENDFUNCTION(byte constantAlpha)
            {
                BlendOp = BLENDOP_OVER;
                BlendFlags = AC_SRC_NO_ALPHA;
                SourceConstantAlpha = constantAlpha;
                AlphaFormat = AC_SRC_ALPHA;
            }
        }

        /// <summary>
        /// Width and height pair laid out as the 8-byte native structure, passed by reference to
        /// UpdateLayeredWindow.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 8)]
        private struct SIZE
        {
            [FieldOffset(0)]
            public readonly int cx;
            [FieldOffset(4)]
            public readonly int cy;

            public SIZE(int cx, int cy)
            {
                this.cx = cx;
                this.cy = cy;
            }
        }

        /// <summary>
        /// X and y pair in the 8-byte native layout, used both for the window position and the
        /// source origin.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 8)]
        private struct POINT
        {
            [FieldOffset(0)]
            public readonly int x;
            [FieldOffset(4)]
            public readonly int y;

            public POINT(int x, int y)
            {
                this.x = x;
                this.y = y;
            }
        }

        private WidgetHost widgetHost;

        [DllImport("user32.dll")]
        private static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst,
            [In] ref POINT ptDst, [In] ref SIZE size, IntPtr hdcSrc, [In] ref POINT ptSrc,
            uint crKey, [In] ref BLENDFUNCTION pblend, uint dwFlags);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        private static extern IntPtr SelectObject(IntPtr hdc, IntPtr hobj);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteDC(IntPtr hdc);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool PostMessage(IntPtr hwnd, int Msg, IntPtr wParam, IntPtr lParam);

        private void InitializeComponent()
        {
            ShowInTaskbar = false;
        }

        public WidgetHostForm(StyleSheet stylesheet)
        {
            InitializeComponent();

            // The host is given this form and UpdateDisplay as its callback, so every redraw it
            // requests goes through the layered-window path below.
            widgetHost = new WidgetHost(this, new WidgetHost.UpdateHandler(UpdateDisplay), stylesheet);

            FormBorderStyle = FormBorderStyle.None;

            SizeChanged += new EventHandler(WidgetHostForm_SizeChanged);
            KeyDown += new KeyEventHandler(WidgetHostForm_KeyDown);
            Closed += new EventHandler(WidgetHostForm_Closed);
        }

        public WidgetHost Host { get { return widgetHost; } }

        public void UpdateDisplay()
        {
            if (this.IsDisposed)
                return;
            
            // Location and Size of a top-level form are screen coordinates, which
            // UpdateLayeredWindow uses to place the window. A zero width or height returns early
            // because a Bitmap of that size cannot be created.
            var bounds = new Rectangle(Location, Size);
            if (bounds.Size.IsEmpty)
                return;

            // The premultiplied format matches what AC_SRC_ALPHA expects, so partly transparent
            // pixels blend correctly. Clearing to transparent black leaves undrawn areas fully
            // see-through.
            using (var b = new Bitmap(bounds.Width, bounds.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb))
            {
                using (var g = System.Drawing.Graphics.FromImage(b))
                {
                    g.Clear(Color.FromArgb(0, 0, 0, 0));
                    widgetHost.Draw(g);
                }

                var hBitmap = new IntPtr();
                var compatibleDevice = new IntPtr();
                var oldBitmap = new IntPtr();
                try
                {
                    hBitmap = b.GetHbitmap(Color.FromArgb(0, 0, 0, 0));
                    // Passing a zero handle makes a memory DC compatible with the screen.
                    // SelectObject returns the bitmap it displaced, which is kept so it can be put
                    // back before the DC is deleted.
                    compatibleDevice = CreateCompatibleDC(IntPtr.Zero);
                    oldBitmap = SelectObject(compatibleDevice, hBitmap);

                    var alpha = new BLENDFUNCTION(255);
                    var src = new POINT(0, 0);
                    var wSize = new SIZE(bounds.Width, bounds.Height);
                    var wPos = new POINT(bounds.Left, bounds.Top);

                    widgetHost.DisableOverlay(true);
                    // A zero destination DC means the screen DC is used. crKey is ignored because
                    // only ULW_ALPHA is passed, and a constant alpha of 255 leaves each pixel's
                    // own alpha unscaled.
                    UpdateLayeredWindow(Handle, new IntPtr(0), ref wPos, ref wSize, compatibleDevice, ref src, 0, ref alpha, ULW_ALPHA);
                    widgetHost.DisableOverlay(false);
                }
                catch (Exception)
                {
                    // ignore exceptions that occur, to avoid infinite repaint loop
                }
                finally
                {
                    // Releases in reverse order of creation: restore the DC's original bitmap,
                    // delete the DC, then delete the GDI bitmap. If GetHbitmap never produced a
                    // handle, nothing is freed.
                    if (hBitmap != IntPtr.Zero)
                    {
                        if (compatibleDevice != IntPtr.Zero)
                        {
                            SelectObject(compatibleDevice, oldBitmap);
                            DeleteDC(compatibleDevice);
                        }

                        DeleteObject(hBitmap);
                    }
                }
            }
        }

        /// <summary>
        /// The layered extended style has to be present when the window handle is created,
        /// otherwise UpdateLayeredWindow cannot be used on it.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                const int WS_EX_LAYERED = 0x00080000;
                var cp = base.CreateParams;
                cp.ExStyle |= WS_EX_LAYERED;
                return cp;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The null check and the reset to null make a second disposal do nothing.
                if (widgetHost != null)
                {
                    widgetHost.Dispose();
                    widgetHost = null;
                }
            }

            base.Dispose(disposing);
        }

        private void WidgetHostForm_SizeChanged(object sender, EventArgs e)
        {
        }

        private const int WM_ACTIVATEAPP = 0x001C;
        private const int WM_NCACTIVATE = 0x0086;

        /// <summary>
        /// Closes only for calls marked external and only while the form is visible, so a hidden
        /// form is left alone.
        /// </summary>
        private void Close(bool external)
        {
            if (external && this.Visible)
                base.Close();
        }

        protected override void WndProc(ref Message m)
        {
            // Default handling runs first, then the message is inspected. A wParam of zero means
            // the window or the application is losing activation.
            base.WndProc(ref m);

            if (m.Msg == WM_NCACTIVATE)
            {
                if ((int)m.WParam == 0)
                {
                    // window has been deactivated, close widget
                    Close(true);
                }
            }
            else if (m.Msg == WM_ACTIVATEAPP)
            {
                if ((int)m.WParam == 0)
                {
                    // application has been deactivated, close widget
                    Close(true);
                }
            }
            else if (m.Msg == WidgetHost.FocusRestoreMsg)
            {
                Focus();
            }
        }

        private void WidgetHostForm_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape calls the base Close directly, so it skips the visibility check in
            // Close(bool).
            if (e.KeyCode == Keys.Escape)
            {
                base.Close();
            }
        }

        private void WidgetHostForm_Closed(object sender, EventArgs e)
        {
            Close(false);
        }
    }
}
