/*
 * Paints the gradient behind the HSL curve editor for the active mode and clears dot selection
 * when the mouse is released. PaintBackgroundFill reads the static Modes.currentMode and
 * Current.ViewOffset and sizes the fill rectangle from the canvas's actual size. It then picks a
 * gradient brush from the control's resources by key. Grid_MouseUp deselects the dots in
 * DotsList.Items and asks the shared ColorGradingHSLCurves instance to repaint.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CalsaVel.Vegas.ColorGradingPanel.HSLCurves
{
    public partial class BackgroundControl : UserControl
    {
        public BackgroundControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// ActualWidth and ActualHeight are 0 before layout, so a call made before then gives a
        /// fill of zero size. Each mode matches exactly one branch, and SvL and SvS share the same
        /// brush.
        /// </summary>
        public void PaintBackgroundFill()
        {
            if (Modes.currentMode == Mode.HvH || Modes.currentMode == Mode.HvS || Modes.currentMode == Mode.HvL)
            {
        // Hue modes use a fill three canvas widths wide, placed one width left of the canvas and
        // then shifted by the offset. Example: width 300 and ViewOffset 0 give a fill 900 wide at
        // left -300; ViewOffset 0.5 moves it to -150. The canvas stays covered while the offset is
        // between -1 and 1.
        double fillWidth = BackgroundCanvas.ActualWidth * 3;
        BackgroundFill.Width = fillWidth;
        BackgroundFill.Height = BackgroundCanvas.ActualHeight;

        double fillLeft = Current.ViewOffset * BackgroundCanvas.ActualWidth - BackgroundCanvas.ActualWidth;

        BackgroundFill.Fill = (System.Windows.Media.LinearGradientBrush)this.Resources["TripleHueHorizon"];
        Canvas.SetLeft(BackgroundFill, fillLeft);
            }

            if (Modes.currentMode == Mode.SvH)
            {


                // The other modes fill exactly the canvas at left 0, which drops any shift left
                // from a hue mode.
                double fillWidth = BackgroundCanvas.ActualWidth;
                BackgroundFill.Width = fillWidth;
                BackgroundFill.Height = BackgroundCanvas.ActualHeight;

                BackgroundFill.Fill = (System.Windows.Media.LinearGradientBrush)this.Resources["SatHorizon"];
                Canvas.SetLeft(BackgroundFill, 0);
            }

            if (Modes.currentMode == Mode.SvL || Modes.currentMode == Mode.SvS)
            {


                double fillWidth = BackgroundCanvas.ActualWidth;
                BackgroundFill.Width = fillWidth;
                BackgroundFill.Height = BackgroundCanvas.ActualHeight;

                BackgroundFill.Fill = (System.Windows.Media.LinearGradientBrush)this.Resources["SatBaseHorizon"];
                Canvas.SetLeft(BackgroundFill, 0);
            }

            if (Modes.currentMode == Mode.LvH)
            {


                double fillWidth = BackgroundCanvas.ActualWidth;
                BackgroundFill.Width = fillWidth;
                BackgroundFill.Height = BackgroundCanvas.ActualHeight;

                BackgroundFill.Fill = (System.Windows.Media.LinearGradientBrush)this.Resources["LumHorizon"];
                Canvas.SetLeft(BackgroundFill, 0);
            }

            if (Modes.currentMode == Mode.LvS)
            {


                double fillWidth = BackgroundCanvas.ActualWidth;
                BackgroundFill.Width = fillWidth;
                BackgroundFill.Height = BackgroundCanvas.ActualHeight;

                BackgroundFill.Fill = (System.Windows.Media.LinearGradientBrush)this.Resources["LumSatHorizon"];
                Canvas.SetLeft(BackgroundFill, 0);
            }

            if (Modes.currentMode == Mode.LvL)
            {


                double fillWidth = BackgroundCanvas.ActualWidth;
                BackgroundFill.Width = fillWidth;
                BackgroundFill.Height = BackgroundCanvas.ActualHeight;

                BackgroundFill.Fill = (System.Windows.Media.LinearGradientBrush)this.Resources["LumLumHorizon"];
                Canvas.SetLeft(BackgroundFill, 0);
            }
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Every dot is deselected before the repaint, so all dots are redrawn unselected; the
        /// current drag object is passed on to RePaint.
        /// </summary>
        private void Grid_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Deselect all dots
            foreach (Dot x in DotsList.Items)
            {
                x.IsSelected = false;
            }

            // Then repaint...
            ColorGradingHSLCurves.Instance.RePaint(Current.currentDragObject);
        }
    }
}
