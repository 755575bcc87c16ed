/*
 * Places the VideoFXWPF control in a dockable pane. The pane has a localized title, a
 * UIScale-adjusted 720-by-720 default floating size, and dock window ID 32.
 */
using System;
using System.ComponentModel;
using System.Windows;
using TransitionWPFLibrary;
using CalsaVel.Vegas;
using VideoFXWPFDialog;


namespace TransitionWPFHolder
{
    [DesignerCategory("Code")]
    public class VideoFXWPFHolderView : DockableControlWPF
    {
        private VideoFXWPF m_userControl;

        protected const uint IDW_VideoFXWPF = 32;

        /// <summary>
        /// The static LRZ runs before the base constructor and here resolves
        /// "VideoFXWPF.VideoFXWPFTitle".
        /// </summary>
        public VideoFXWPFHolderView()
            : base(LRZ("VideoFXWPFTitle"))
        {
            DefaultFloatingSize = new System.Drawing.Size(myVegas.UIScale(720), myVegas.UIScale(720));

            try
            {
                // The control is built with the Vegas object and this pane. Failures are logged,
                // then rethrown.
                m_userControl = new VideoFXWPF(myVegas, this);
                SetWPFChild(m_userControl);

            }
            catch (Exception exception) { myVegas.LogEvent("VideoFXWPF Init Failed: " + exception.Message); throw; }

        }

        public static string LRZ(string id)
        {
            return Vegas.LRZ(string.Format("VideoFXWPF.{0}", id));
        }

        public override uint DockWindowID
        {
            get
            {
                return IDW_VideoFXWPF;
            }

            set
            {
                // Fixed at 32; assignment throws.
                throw new NotSupportedException();
            }
        }

    }
}
