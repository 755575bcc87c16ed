/*
 * Shifts the hue-curve view by dragging a handle, keeping the shift in the shared
 * Current.ViewOffset and moving every point in DotsList.Items by the same amount. A press on the
 * handle marks the view fader as the drag target and captures the mouse. Move_Fader applies each
 * change, wraps values into 0–1 and re-sorts the points. Losing capture ends the drag, and a
 * double-click resets.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CalsaVel.Vegas.ColorGradingPanel.HSLCurves
{
    public partial class ViewFaderControl : UserControl
    {
        /// <summary>
        /// Static, so every instance shares it; it holds the delta already applied, which lets
        /// Move_Fader turn a running total into a step.
        /// </summary>
        private static double lastDelta = 0;

        public ViewFaderControl()
        {
            InitializeComponent();
        }

        public void PaintViewFader()
        {
            double w = ViewFaderCanvas.ActualWidth;
            double w2 = w / 2;
            // An offset of 0 puts the handle at the centre; with width 200 and offset 0.5 the
            // handle sits at 100 + 50 = 150.
            double x = w2 + Current.ViewOffset * w2;

            ViewFaderValue.Text = System.Math.Round(Current.ViewOffset, 3).ToString();
            Canvas.SetLeft(ViewFaderHandle, x);
        }

        private void ViewFaderHandle_MouseEnter(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.SizeWE;
        }

        private void ViewFaderHandle_MouseLeave(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = null;
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && e.ClickCount == 2)
            {
                ResetFader();
            }
            lastDelta = 0;
        }

        private void ViewFaderHandle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && e.ClickCount == 2)
            {
                ResetFader();
                // Returning here skips mouse capture, so a double-click resets without starting a
                // drag.
                return;
            }

            lastDelta = 0;
            Current.currentDragObject = DragObject.ViewFader;
            (sender as Grid).CaptureMouse();
        }

        private void ViewFaderHandle_MouseMove(object sender, MouseEventArgs e)
        {
            Move_Fader(e);
        }

        public void Move_Fader_Start()
        {
            lastDelta = 0;
        }

        public void Move_Fader(MouseEventArgs e, double delta = 0, double newViewOffsetFader = 0)
        {
            if (Current.currentDragObject == DragObject.ViewFader)
            {
                if (delta < -1) delta = -1;
                if (delta > 1) delta = 1;

                // delta is a total since the drag began, so only the difference is applied; totals
                // of 0.3 and then 0.5 give steps of 0.3 and 0.2.
                double step = delta - lastDelta;

                Current.ViewOffset = Current.ViewOffset + step;
                // One wrap step, so 0.9 + 0.2 = 1.1 becomes 0.1.
                if (Current.ViewOffset < 0) Current.ViewOffset = Current.ViewOffset + 1;
                if (Current.ViewOffset > 1) Current.ViewOffset = Current.ViewOffset - 1;

                foreach (var dot in DotsList.Items)
                {
                    dot.Left = dot.Left + step;
                    if (dot.Left < 0) dot.Left = dot.Left + 1;
                    if (dot.Left > 1) dot.Left = dot.Left - 1;
                }

                lastDelta = delta;

                // Wrapping can carry a point from one end to the other, so the list is sorted by
                // Left again.
                DotsList.Items.Sort(CompareByStart);
                ColorGradingHSLCurves.Instance.RePaint(Current.currentDragObject);
            }
        }

        private int CompareByStart(Dot x, Dot y)
        {
            return x.Left.CompareTo(y.Left);
        }

        /// <summary>
        /// Releasing capture raises LostMouseCapture, which ends the drag.
        /// </summary>
        private void ViewFaderHandle_MouseUp(object sender, MouseButtonEventArgs e)
        {
            (sender as Grid).ReleaseMouseCapture();
        }

        private void ViewFaderHandle_LostMouseCapture(object sender, MouseEventArgs e)
        {
            // This also runs when capture is taken away some other way, so the drag ends then too.
            Current.currentDragObject = DragObject.None;
            ColorGradingHSLCurves.Instance.RePaint(DragObject.None);
        }

        public void ResetFader()
        {
            foreach (var dot in DotsList.Items)
            {
                // Subtracting the offset undoes the whole shift, so with offset 0.3 a point at 0.1
                // goes to -0.2 and wraps to 0.8. This loop has to run before ViewOffset is set to
                // zero.
                dot.Left = dot.Left - Current.ViewOffset;
                if (dot.Left < 0) dot.Left += 1;
                if (dot.Left > 1) dot.Left -= 1;
            }

            DotsList.Items.Sort(CompareByStart);

            Current.ViewOffset = 0;

            ColorGradingHSLCurves.Instance.RePaint(DragObject.None);
        }
    }
}
