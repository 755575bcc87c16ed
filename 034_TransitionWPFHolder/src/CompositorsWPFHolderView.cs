/*
 * Puts the CompositorsWPF control inside a dockable pane. The pane gets a localized title, a
 * 720-by-720 default floating size scaled by UIScale, and the fixed dock window ID 35.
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
    public class CompositorsWPFHolderView : DockableControlWPF
    {
        private CompositorsWPF m_userControl;

        protected const uint IDW_CompositorsWPF = 35;

        /// <summary>
        /// LRZ has to be static because the base constructor call runs before the instance exists.
        /// Here it looks up "CompositorsWPF.CompositorsWPFTitle".
        /// </summary>
        public CompositorsWPFHolderView()
            : base(LRZ("CompositorsWPFTitle"))
        {
            DefaultFloatingSize = new System.Drawing.Size(myVegas.UIScale(720), myVegas.UIScale(720));

            try
            {
                // The control gets both the Vegas object and this pane. Any failure is logged and
                // rethrown, so the constructor never returns a pane without its child.
                m_userControl = new CompositorsWPF(myVegas, this);
                SetWPFChild(m_userControl);

            }
            catch (Exception exception) { myVegas.LogEvent("CompositorsWPF Init Failed: " + exception.Message); throw; }

        }

        public static string LRZ(string id)
        {
            return Vegas.LRZ(string.Format("CompositorsWPF.{0}", id));
        }

        public override uint DockWindowID
        {
            get
            {
                return IDW_CompositorsWPF;
            }

            set
            {
                // The ID is fixed; assigning it throws.
                throw new NotSupportedException();
            }
        }
    }
}
