/*
 * WPF window laid over the Vegas timeline pane, extended upward to cover an assumed 21-pixel title
 * bar, that follows the host's AppWindowChanged event until it is closed. Its power-user button
 * asks for confirmation, then closes the overlay and posts a frame command to the host.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CalsaVel.Vegas.VegasUtilities;
using System.Drawing;


namespace CalsaVel.Vegas.GPCLibrary
{
    /// <summary>
    /// Interaction logic for TimelineBlocker.xaml
    /// </summary>
    public partial class TimelineBlocker : Window
    {
        private Vegas m_vegas;

        public TimelineBlocker(Vegas vegas)
        {
            m_vegas = vegas;
            InitializeComponent();
            m_vegas.AppWindowChanged += new System.EventHandler(HandleAppWindowChanged);
            Closed += (s, e) => m_vegas.AppWindowChanged -= new System.EventHandler(HandleAppWindowChanged);
        }

        private void HandleAppWindowChanged(object sender, System.EventArgs args)
        {
            this.AdjustPlexiglass();
        }

        public void AdjustPlexiglass()
        {
            MS.RECT VegasRect;
            // If either call fails, an error dialog is shown and the overlay stays where it was.
            if (false == MS.GetClientRect(m_vegas.TimelineWindow.Handle, out VegasRect))
            {
                InformationDialog.ShowDialogOk(Vegas.LRZ("QuickStart.ProjMediaTitle"), "ERROR");
                return;
            }
            MS.POINT VegasCornerScreenCoords;
            if (false == MS.ClientToScreen(m_vegas.TimelineWindow.Handle, out VegasCornerScreenCoords))
            {
                InformationDialog.ShowDialogOk(Vegas.LRZ("QuickStart.ProjMediaTitle"), "ERROR");
                return;
            }
            double dpiRatioX = 1.0, dpiRatioY = 1.0;
            double TitleBarHeight = 21;
            GetDPIRatios(out dpiRatioX, out dpiRatioY);
            
            // The title bar height is applied in device pixels before scaling: a client origin at
            // screen y 200 with 500 pixels of height at 96 DPI gives Top 179 and Height 521.
            Top = (VegasCornerScreenCoords.y - TitleBarHeight) * dpiRatioY;
            Left = VegasCornerScreenCoords.x * dpiRatioX;
            Width = (VegasRect.Right - VegasRect.Left ) * dpiRatioX;
            Height = (VegasRect.Bottom - VegasRect.Top + TitleBarHeight) * dpiRatioY;
        }

        public static void GetDPIRatios(out double dpiRatioX, out double dpiRatioY)
        {
            using (Graphics g = Graphics.FromHwnd(System.IntPtr.Zero))
            {
                dpiRatioX = 96.0 / g.DpiX;
                dpiRatioY = 96.0 / g.DpiY;
            }
        }
        
        /// <summary>
        /// Closes the overlay and posts the host command only when UserConfirm returns true.
        /// </summary>
        private void PowerUserButton_Click(object sender, RoutedEventArgs e)
        {
            if (true == UserConfirm())
            {
                this.Close();
                Vegas.COM.PostFrameCommand(33473);
            }
        }

        bool
        UserConfirm()
        {
            ConfirmDialog ui = new ConfirmDialog(m_vegas);
            // The dialog is shown only while the sort-order override warning preference is on;
            // otherwise GetResult is read from the dialog without it ever being displayed.
            if (true == m_vegas.GetPreference(TPreferenceBOOLType.PrefBoolShowSortOrderOverrideWarning))
                ui.ShowDialog();
            return ui.GetResult();
        }
    }
}
