using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

using CalsaVel.RaldaVo.TextGen.CoreUI;

namespace CalsaVel.RaldaVo.TextGen.ControlLibrary
{
	public class WidgetHostControl : System.Windows.Forms.UserControl
	{
		private const int WM_GETDLGCODE = 0x0087;
		private const int WM_KEYDOWN = 0x0100;
		private const int WM_CHAR = 0x0102;

		private System.ComponentModel.Container components = null;
		private WidgetHost widgetHost;
		private Bitmap backbuffer;
		private bool enableInput = true;

		public WidgetHostControl()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			SetStyle(ControlStyles.ResizeRedraw, true);
			SetStyle(ControlStyles.AllPaintingInWmPaint, true);

			this.Load += new EventHandler(WidgetHostControl_Load);
			this.SizeChanged += new EventHandler(WidgetHostControl_SizeChanged);

			this.widgetHost = new WidgetHost(this, null, null);

			this.HandleDestroyed += new EventHandler(WidgetHostControl_HandleDestroyed);
		}

		private void WidgetHostControl_HandleDestroyed(object sender, EventArgs e)
		{
			if (this.widgetHost != null)
			{
				this.widgetHost.Close();
			}
		}

		public bool EnableInput
		{
			get
			{
				return this.enableInput;
			}
			set
			{
				this.SetStyle(ControlStyles.Selectable, value);
				this.TabStop = value;
				this.widgetHost.EnableInput = value;
				this.enableInput = value;
			}
		}


		protected override void OnPaintBackground(PaintEventArgs pevent)
		{
			// ignore this to prevent flicker - do everything in the OnPaint method
		}

		protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
		{
			if (this.backbuffer == null)
			{
				this.backbuffer = new Bitmap(
					this.ClientSize.Width,
					this.ClientSize.Height,
					PixelFormat.Format32bppPArgb);
			}

			using (Graphics backbufferGraphics = Graphics.FromImage(this.backbuffer))
			{
				backbufferGraphics.SetClip(e.ClipRectangle);

				backbufferGraphics.Clear(this.BackColor);

				if (!this.DesignMode)
				{
					this.widgetHost.Draw(backbufferGraphics);
				}
			}

			if (!this.DesignMode)
			{
				// don't paint the overlays on top (editor frames etc)
				widgetHost.DisableOverlay(true);
			}

			// blit clip rect to foreground
			CompositingMode oldMode = e.Graphics.CompositingMode;
			e.Graphics.CompositingMode = CompositingMode.SourceCopy;
			e.Graphics.DrawImageUnscaled(this.backbuffer, 0, 0);
			e.Graphics.CompositingMode = oldMode;

			if (!this.DesignMode)
			{
				// re-enable overlay
				widgetHost.DisableOverlay(false);
			}
		}

		protected override void OnSizeChanged(EventArgs e)
		{
			if (this.backbuffer != null)
			{
				this.backbuffer.Dispose();
				this.backbuffer = null;
			}

			base.OnSizeChanged(e);
		}

		public WidgetHost Host
		{
			get { return this.widgetHost; }
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
				if (this.widgetHost != null)
				{
					this.widgetHost.Dispose();
					this.widgetHost = null;
				}
				if (this.backbuffer != null)
				{
					this.backbuffer.Dispose();
					this.backbuffer = null;
				}
			}
			base.Dispose(disposing);
		}

		protected override bool ProcessDialogKey(System.Windows.Forms.Keys keyData)
		{
			if (!this.enableInput)
			{
				return true; // don't let tab key select parent
			}
			else
			{
				return false;
			}
		}		

		protected override void WndProc(ref System.Windows.Forms.Message m)
		{
			// Monitor for IME overides
			if (ImeManager.Instance.WndProc(this, ref m))
				return;

			// check first in our message
			if (m.Msg == WM_GETDLGCODE && m.LParam != IntPtr.Zero)
			{
				// determine what's happening
				System.Windows.Forms.Message message = (System.Windows.Forms.Message)m.GetLParam(typeof(System.Windows.Forms.Message));

				if (message.Msg == WM_KEYDOWN)
				{
					if (!this.enableInput)
						return; // don't do anything

					int keyCode = (int)message.WParam;
					if (keyCode == (int)Keys.Tab)
					{
						// forward unless shift is held down
						bool forward = ((keyCode == (int)Keys.Tab) && ((Control.ModifierKeys & Keys.Shift) == 0));

						// note that we've seeked beyond our bounds if seekedBeyond = true
						bool seekedBeyond = false;

						// move to the next widget
						Widget widget = this.widgetHost.GetNextWidget(!forward, out seekedBeyond);

						// at this point we may have seeked to the next available control or beyond our current bounds
						if (seekedBeyond)
						{
							// can't focus on any widgets in our current bounds
							// clear our private widget focus so it doesn't get restored yet
							Host.DefaultWidget = null; 
							return;
						}
						else if ((!seekedBeyond) && (widget != null))
						{
							// set the message result so that the message won't get passed onto the windows message pump
							m.Result = new IntPtr(3);
							return;
						}
					}
					else
					{
						// just set the message result so that the message won't get passed onto the windows message pump
						m.Result = new IntPtr(4);
						return;
					}
				}
				else if (message.Msg == WM_CHAR)
				{
					// just eat the event we have to do this because the windows message pump also use WM_KEYDOWN/WM_CHAR events to handle the focus as we do as well
					m.Result = new IntPtr(4);
				}

				return;
			}
			else if (m.Msg == WidgetHost.FocusRestoreMsg)
			{
				m.Result = new IntPtr(0);
				this.Focus();	// restore focus to WidgetHost
				return;
			}

			// do the default event handling
			base.WndProc (ref m);
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion

		private void WidgetHostControl_SizeChanged(object sender, System.EventArgs e)
		{
			this.widgetHost.Refresh();
		}

		private void WidgetHostControl_Load(object sender, System.EventArgs e)
		{
			this.widgetHost.Refresh();
		}
	}
}
