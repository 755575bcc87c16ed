/*
 * Hosts the WPF Bratara browser control inside a dockable host pane. The constructor builds the
 * control with the runtime-install flag and login handler, sets the floating size through UIScale,
 * installs the control as the WPF child and hooks Closed so the control is closed with the pane.
 * Construction failures are logged rather than thrown, which may leave mUserControl null; that is
 * why Close checks it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CalsaVel.Vegas.Browser {
    [DesignerCategory("Code")]
    public class BrataraView : DockableControlWPF {
        protected const uint IDW_Bratara = 39;
        public Bratara mUserControl { get; }

        public BrataraView(bool allowWV2RuntimeInstall, VEGASLoginHandler theHandler)
        : base(Vegas.LRZ("VEGASHub.WindowTitle")) {
            try {
                mUserControl = new Bratara(myVegas, allowWV2RuntimeInstall, theHandler);
                mUserControl.InitializeComponent();

                this.DefaultFloatingSize = new Size(myVegas.UIScale(900), myVegas.UIScale(600));
                SetWPFChild(mUserControl);

                this.Closed += new EventHandler(Close);
            }
            catch (Exception e) {
                myVegas.LogEvent("Bratara Init Failed: " + e.Message);
            }
        }

        protected override void WndProc(ref Message m)     {
            // Answers WM_SETREDRAW with zero without passing it on, so redraw-suppression requests
            // never reach the base window.
            if (m.Msg == (int)0x000B)  // WM_SETREDRAW
            {
                m.Result = IntPtr.Zero;
                return;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// The ID is fixed, and any attempt to set it throws.
        /// </summary>
        public override uint DockWindowID { get => IDW_Bratara; set => throw new NotSupportedException(); }

        protected void Close(object sender, EventArgs args) {
            try {
                if(mUserControl != null) {
                    mUserControl.Close();
                }
            }
            catch (Exception) {
            }
        }
    }
}
