/*
 * WPF window that overlays the client area of the Vegas main window and shows a localized progress
 * label. The constructor subscribes to the host's AppWindowChanged event, so each host window
 * change re-runs AdjustPosition, and the Closed handler unsubscribes so a closed window is no
 * longer moved by the host. AdjustPosition reads Win32 pixel geometry and scales it by DPI ratios
 * into WPF units.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using VegasPlugin;
using CalsaVel.Vegas.VegasUtilities;
using CalsaVel.RaldaVo.Skins;
using CalsaVel.Vegas.GuiUtilities;
using System.Drawing;

namespace CalsaVel.Vegas.GPCLibrary
{
    /// <summary>
    /// Interaction logic for ProgressBar.xaml
    /// </summary>
    public partial class ProgressBar : Window
    {
        private Vegas m_vegas;

        public ProgressBar(Vegas vegas)
        {
            m_vegas = vegas;
            InitializeComponent();
            SetupStrings();
            m_vegas.AppWindowChanged += new System.EventHandler(HandleAppWindowChanged);
            this.Closed += (s, e) => m_vegas.AppWindowChanged -= new System.EventHandler(HandleAppWindowChanged);
        }

        private void HandleAppWindowChanged(object sender, System.EventArgs args)
        {
            this.AdjustPosition();
        }
        
        public void AdjustPosition()
        {
            MS.RECT VegasRect;
            // If either Win32 call fails, an error dialog appears and the window keeps its
            // previous position and size.
            if (false == MS.GetClientRect(m_vegas.MainWindow.Handle, out VegasRect)) {
                InformationDialog.ShowDialogOk(Vegas.LRZ("QuickStart.ProjMediaTitle"), "ERROR");
                return;
            }
            MS.POINT VegasCornerScreenCoords;
            if (false == MS.ClientToScreen(m_vegas.MainWindow.Handle, out VegasCornerScreenCoords)) {
                InformationDialog.ShowDialogOk(Vegas.LRZ("QuickStart.ProjMediaTitle"), "ERROR");
                return;
            }
            double dpiRatioX = 1.0, dpiRatioY = 1.0;
            // The ratios convert device pixels to WPF units of 96 per inch: at 144 DPI the ratio
            // is 96/144 ≈ 0.667, so a client area 1500 pixels wide gives a Width of 1000.
            GetDPIRatios(out dpiRatioX, out dpiRatioY);

            Top = VegasCornerScreenCoords.y * dpiRatioY;
            Left = VegasCornerScreenCoords.x * dpiRatioX;
            Width = (VegasRect.Right - VegasRect.Left) * dpiRatioX;
            Height = (VegasRect.Bottom - VegasRect.Top) * dpiRatioY;
        }

        private void SetupStrings()
        {
            m_progressBarLabel.Text = ProgressBar.LRZ("ProgressBarLabel");
        }

        public static string LRZ(string id)
        {
            return Vegas.LRZ(String.Format("GuidedVideoCreator.{0}", id));
        }

        public static void GetDPIRatios(out double dpiRatioX, out double dpiRatioY)
        {
            using (Graphics g = Graphics.FromHwnd(System.IntPtr.Zero))
            {
                dpiRatioX = 96.0 / g.DpiX;
                dpiRatioY = 96.0 / g.DpiY;
            }
        }
    }
}
