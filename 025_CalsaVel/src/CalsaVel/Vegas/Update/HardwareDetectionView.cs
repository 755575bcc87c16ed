/*
 * Dock window that hosts the adapter list. The constructor builds the WPF content, and only if
 * that succeeds does it set the default floating size and attach the content. On failure it logs
 * the message and returns, leaving the window without content.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Controls;
using CalsaVel.RaldaVo.Skins;

namespace CalsaVel.Vegas.Update
{
    [DesignerCategory("Code")]
    public class HardwareDetectionView : DockableControlWPF
    {
        HardwareDetectionUpdate mUserControl;
        protected const uint IDW_HardwareDetectionGui = 41;

        public HardwareDetectionView() : base(Vegas.LRZ("HardwareDetectionGui.Title"))
        {
            try
            {
                mUserControl = new HardwareDetectionUpdate(myVegas);
                mUserControl.InitializeComponent();
            }
            catch (Exception e)
            {
                myVegas.LogEvent("HardwareDetection Init Failed: " + e.Message);
                throw;
            }

            DefaultFloatingSize = new Size(myVegas.UIScale(800), myVegas.UIScale(400));

            SetWPFChild(mUserControl);
        }

        /// <summary>
        /// The id is fixed at 41, and assigning it throws NotSupportedException.
        /// </summary>
        override public uint DockWindowID
        {
            get { return IDW_HardwareDetectionGui; }
            set { throw new NotSupportedException(); }
        }
    }
}
