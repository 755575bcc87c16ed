/*
 * Hosts the TransitionWPF control in a dockable pane. The pane has a localized title, a 720-by-720
 * default floating size run through UIScale, and dock window ID 30.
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
    public class TransitionWPFHolderView : DockableControlWPF
    {
        private TransitionWPF m_userControl;

        protected const uint IDW_TransitionWPF = 30;

        /// <summary>
        /// LRZ is static since it runs before the base constructor. This call looks up
        /// "TransitionWPF.TransitionWPFTitle".
        /// </summary>
        public TransitionWPFHolderView()
            : base(LRZ("TransitionWPFTitle"))
        {
            DefaultFloatingSize = new System.Drawing.Size(myVegas.UIScale(720), myVegas.UIScale(720));

            try
            {
                // The control receives the Vegas object and this pane. A failure is logged and
                // rethrown, so construction fails outright.
                m_userControl = new TransitionWPF(myVegas, this);
                SetWPFChild(m_userControl);

            }
            catch (Exception exception) { myVegas.LogEvent("TransitionWPF Init Failed: " + exception.Message); throw; }

        }

        public static string LRZ(string id)
        {
            return Vegas.LRZ(string.Format("TransitionWPF.{0}", id));
        }

        public override uint DockWindowID
        {
            get
            {
                return IDW_TransitionWPF;
            }

            set
            {
                // Fixed at 30; setting it throws.
                throw new NotSupportedException();
            }
        }
    }
}
