using System;
using System.Windows;
using System.Windows.Forms;
using CalsaVel.Vegas;
using Application = System.Windows.Application;

namespace MotionTrackWindow
{
	/// <summary>
	/// This class is used to provide a window that can be loaded and unloaded in a docking area within the Vegas
	/// application. The principle work of creating the DockView is carried out by the <see cref="CalsaVel.Vegas.DockableControlWPF"/> class.
	/// </summary>
	[System.ComponentModel.DesignerCategory("Code")]
	public class MotionTrackingView : DockableControlWPF
	{
        private MainWindow mUserControl;
        /// <summary>
        /// Fixed dock window ID returned by DockWindowID; the host uses it to identify this panel.
        /// </summary>
        protected const uint IDWMotionTrackGui = 31;

        /// <summary>
        /// Returns false and logs when the WPF content cannot be built; the panel then has no child
        /// control.
        /// </summary>
        private bool setup()
        {
            try
            {
                mUserControl = new MainWindow(this.myVegas);
                mUserControl.InitializeComponent();
                // Floating size is 280 by 360 scaled by the host's UI scale, so at 150% it becomes
                // 420 by 540.
                this.DefaultFloatingSize = new System.Drawing.Size(myVegas.UIScale(280), myVegas.UIScale(360));
                SetWPFChild(mUserControl);

            }
            catch (Exception ex)
            {
                myVegas.LogEvent("MotionTrack MainWindow Init Failed: " + ex.Message);
                return false;
            }
            return true;
        }


       public MotionTrackingView()  
            : base(Vegas.LRZ("MotionTrackGui.Title"))
		{
            // The result of setup is ignored, so a failed setup still produces a view.
            setup();
        }

        public void openMenu()
        {
            // Throws if setup failed, because mUserControl is then null.
            mUserControl.openAttachMenu();
        }


		///////////////////////////////////////////////////////////////////////
		// Dock labels and other properties
		///////////////////////////////////////////////////////////////////////

		public override uint DockWindowID
		{
			get
			{
				return IDWMotionTrackGui;
			}
			set
			{
				// The ID is fixed; setting it is rejected.
				throw new NotSupportedException();
			}
		}


    }
}
