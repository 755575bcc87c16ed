/*
 * Hosts the detailed render dialog inside a dockable host pane that has a fixed window id. The
 * constructor creates the dialog window, makes the host main window its owner, shows it and calls
 * CreatePlexiglass(true). If either try stage fails, the error is logged and the constructor
 * returns early, skipping every later step. Dispose closes the dialog window before the base class
 * is disposed.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;

namespace CalsaVel.Vegas.DetailedRenderLibrary
{
    public class DetailedRenderHolderView : DockableControl
    {
        // ID for this dockable window
        protected const uint IDW_DetailedRender = 100000;

        private DetailedRenderDialog m_userControl;

        public DetailedRenderHolderView()
            : base(Vegas.LRZ("DetailedRenderTitle"))
        {
            m_userControl = new DetailedRenderDialog(this.myVegas);

            try
            {
                m_userControl.InitializeComponent();
            }
            catch (Exception e)
            {
                this.myVegas.LogEvent("DetailedRenderHolderView Init Failed: " + e.Message);
                return;
            }

            // Floating size of 300 by 500, with each side passed through myVegas.UIScale.
            this.DefaultFloatingSize = new System.Drawing.Size(myVegas.UIScale(300), myVegas.UIScale(500));

            try
            {
                // Owner takes the native handle of the host main window, which ties this WPF
                // window to it.
                WindowInteropHelper helper = new WindowInteropHelper(m_userControl);
                helper.Owner = this.myVegas.MainWindow.Handle;
                
                m_userControl.InitializeComponent();
                m_userControl.Show();
            }
            catch (Exception e)
            {
                this.myVegas.LogEvent("DetailedRenderDialog Init Failed: " + e.Message);
                return;
            }

            this.myVegas.CreatePlexiglass(true);
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    Vegas vegas = this.myVegas;
                    // The null check and reset keep a repeated Dispose from closing the dialog
                    // twice, and base.Dispose still runs in finally if Close throws.
                    if (m_userControl != null)
                    {
                        m_userControl.Close();
                        m_userControl = null;
                    }
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }


        /// <summary>
        /// Prefixes the id, so "Title" is looked up as "DetailedRender.Title".
        /// </summary>
        public static string LRZ(string id)
        {
            return Vegas.LRZ(string.Format("DetailedRender.{0}", id));
        }

        #region Properties

        /// <summary>
        /// Gets the dockable window id.
        /// </summary>
        /// <value>The dockable window id.</value>
        public override uint DockWindowID
        {
            get
            {
                return IDW_DetailedRender;
            }
            set
            {
                // The id is fixed at 100000, and any attempt to set it throws
                // NotSupportedException.
                throw new System.NotSupportedException();
            }
        }

        #endregion
    }
}
