/*
 * Wraps the MediaGeneratorWPF control in a dockable pane. The pane has a localized title, a
 * UIScale-adjusted 720-by-720 default floating size, and dock window ID 33.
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
    public class MediaGeneratorWPFHolderView : DockableControlWPF
    {
        private MediaGeneratorWPF m_userControl;

        protected const uint IDW_MediaGeneratorWPF = 33;

        /// <summary>
        /// The title key is built statically because no instance exists during the base call. It
        /// resolves "MediaGeneratorWPF.MediaGeneratorWPFTitle".
        /// </summary>
        public MediaGeneratorWPFHolderView()
            : base(LRZ("MediaGeneratorWPFTitle"))
        {
            DefaultFloatingSize = new System.Drawing.Size(myVegas.UIScale(720), myVegas.UIScale(720));

            try
            {
                // The child control is created with the Vegas object and this pane, then set as
                // the WPF content. Errors are logged, then rethrown to the caller.
                m_userControl = new MediaGeneratorWPF(myVegas, this);
                SetWPFChild(m_userControl);

            }
            catch (Exception exception) { myVegas.LogEvent("MediaGeneratorWPF Init Failed: " + exception.Message); throw; }

        }

        public static string LRZ(string id)
        {
            return Vegas.LRZ(string.Format("MediaGeneratorWPF.{0}", id));
        }


        public override uint DockWindowID
        {
            get
            {
                return IDW_MediaGeneratorWPF;
            }

            set
            {
                // Fixed at 33; any assignment throws.
                throw new NotSupportedException();
            }
        }

    }
}
