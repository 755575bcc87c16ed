/*
 * Draws a draggable vertical marker for each interior curve point on SubDotCanvas. Dragging moves
 * the point horizontally, and a context menu lets the user reset or delete points and change curve
 * display settings. A left press selects the point, sets CurveCurrent.currentDragObject to Subdot,
 * saves the horizontal handle lengths of the point and its neighbors in static fields, opens an
 * undo block and captures the mouse. DragDot acts only while that flag is set: it clamps the new x
 * between the neighbors, writes the saved handle values back, then repaints and updates the curve.
 * Mouse up releases capture and closes the undo block. LostCapture then clears the drag flag and
 * repaints. Point data lives in the shared CurveDotsList.Items, and settings live in CurveCurrent.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CalsaVel.Vegas.ColorGradingPanel.ColorCurves
{
    /// <summary>
    /// Interaction logic for CurveSubDotsControl.xaml
    /// </summary>
    public partial class CurveSubDotsControl : UserControl
    {
        public CurveSubDotsControl()
        {
            InitializeComponent();
            SetupStrings();
        }

        private void SetupStrings()
        {
        }
        public void PaintSubDots()
        {
            // Markers are rebuilt on every paint, so the old ones are cleared first.
            SubDotCanvas.Children.Clear();

            System.Windows.Media.SolidColorBrush ColorL = (SolidColorBrush)Resources["ColorL"];
            System.Windows.Media.SolidColorBrush ColorBG = (SolidColorBrush)Resources["ColorBG"];

            // The first and last points get no marker. With fewer than three points, nothing is
            // drawn.
            for (int i = 1; i < CurveDotsList.Items.Count - 1; i++)
            {
                Grid grid = new Grid();
                Rectangle r = new Rectangle() { Width = 1, VerticalAlignment = VerticalAlignment.Stretch, Fill = ColorL};
                grid.Children.Add(r);
                // The 20px grid is centered on the point by shifting it left by 10. For example,
                // Left 0.25 on a 400-wide canvas puts the point at x 100 and the grid at 90.
                grid.Width = 20;
                grid.Height = SubDotCanvas.ActualHeight;
                // The handlers find the point through the grid's DataContext and look up its
                // current index with IndexOf.
                grid.DataContext = CurveDotsList.Items[i];
                double x = SubDotCanvas.ActualWidth * CurveDotsList.Items[i].Left;
                Canvas.SetLeft(grid, x - 10);
                Canvas.SetTop(grid, 0);
                // The transparent background makes the whole 20px strip hit-testable, not just the
                // 1px line and the square.
                grid.Background = (new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent));

                grid.MouseEnter += new MouseEventHandler(OverDragDot);
                grid.MouseLeave += new MouseEventHandler(LeaveDragDot);
                grid.MouseDown += new MouseButtonEventHandler(StartDragDot);
                grid.MouseMove += new MouseEventHandler(DragDot);
                grid.MouseUp += new MouseButtonEventHandler(FinishedDragDot);
                grid.LostMouseCapture += new MouseEventHandler(LostCapture);

                SubDotCanvas.Children.Add(grid);

                Rectangle rect = new Rectangle() { Fill = ColorL, Stroke = ColorBG, StrokeThickness = 1, Width = 8, Height = 8 };
                grid.Children.Add(rect);

            }
        }
        /// <summary>
        /// These static values are captured when a drag starts and rewritten on every move. They
        /// are shared by all instances of this control.
        /// </summary>
        private static double PrevDragBezHOut = 0;
        private static double CurrentDragBezHIn = 0;
        private static double CurrentDragBezHOut = 0;
        private static double NextDragBezHIn = 0;
        /// <summary>
        /// This is the minimum normalized gap a dragged point keeps from its neighbors.
        /// </summary>
        public static readonly double Barrier = 0.01; 


        private void StartDragDot(object o, MouseButtonEventArgs s)
        {
            Grid grid = o as Grid;
            if (grid == null)
                return;
            CurveDot item = grid.DataContext as CurveDot;
            int index = CurveDotsList.Items.IndexOf(item);
            switch (s.ChangedButton)
            {
                case MouseButton.Left:
                    // A double-click resets the point onto the diagonal and returns before any
                    // drag begins.
                    if (s.ClickCount == 2)
                    {
						ColorGrading_View.Instance.StartUndoBlock(CalsaVel.Vegas.ColorGradingPanel.Controls.Basics.LRZ("ColorWheel.Reset") + ": " + ColorGrading_View.Instance.Grid_Color_Curves.Curves_RGB_Label.Content.ToString(), false);
                        UpdateDotPosition(item, index);
                        return;
                    }
					// The undo block opened here is closed by FinishedDragDot on mouse up.
					ColorGrading_View.Instance.StartUndoBlock(ColorGrading_View.Instance.Grid_Color_Curves.Curves_RGB_Label.Content.ToString(), false);
                    StartDotDrag(item, index, grid);
                    break;
                case MouseButton.Right:
                    ShowContextMenu(item, grid);
                    break;
            }
        }

        /// <summary>
        /// The menu's DataContext is set to the point, and its menu items inherit it. The menu
        /// handlers read the point from the sender's DataContext.
        /// </summary>
        private void ShowContextMenu(CurveDot item, Grid grid)
        {
            MenuSmoothCurves.IsChecked = CurveCurrent.currentCurveLineSetting == CurveLineSetting.Smooth;
            MenuShowSelectedTangents.IsChecked = CurveCurrent.currentCurveLineSetting == CurveLineSetting.Selected;
            MenuShowAllTangents.IsChecked = CurveCurrent.currentCurveLineSetting == CurveLineSetting.All;
            MenuLockAxis.IsChecked = CurveCurrent.AxisLocked;
            MenuLockGrid.IsChecked = CurveCurrent.GridLocked;
            MenuLockedTangent.IsChecked = item.IsLocked;
            SubDotCanvas.ContextMenu.DataContext = item;
            SubDotCanvas.ContextMenu.PlacementTarget = grid;
            SubDotCanvas.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Setting Top to 1 - Left puts the point on the identity diagonal. For example, Left 0.3
        /// gives Top 0.7, which is 30% up from the bottom.
        /// </summary>
        private void UpdateDotPosition(CurveDot item, int index)
        {
            if (item != null)
            {
                item.Top = 1 - item.Left;
            }
            ColorGradingColorCurves screen = ColorGradingColorCurves.Instance;
            screen.SelectDot(CurveDotsList.Items[index]);
            screen.RePaint(CurveCurrent.currentDragObject);
        }

        private void StartDotDrag(CurveDot item, int index, Grid grid)
        {
            ColorGradingColorCurves.Instance.SelectDot(CurveDotsList.Items[index]);
            CurveCurrent.currentDragObject = DragObject.Subdot;
            // The wrap-around branches cover the first and last indices, using the other end of
            // the list as the neighbor. PaintSubDots gives those points no marker.
            if (CurveDotsList.Items.Count > 1)
            {
                if (index == 0)
                {
                    PrevDragBezHOut = CurveDotsList.Items[CurveDotsList.Items.Count - 1].BezHOut;
                    NextDragBezHIn = CurveDotsList.Items[1].BezHIn;
                }
                else if (index == CurveDotsList.Items.Count - 1)
                {
                    PrevDragBezHOut = CurveDotsList.Items[index - 1].BezHOut;
                    NextDragBezHIn = CurveDotsList.Items[0].BezHIn;
                }
                else
                {
                    PrevDragBezHOut = CurveDotsList.Items[index - 1].BezHOut;
                    NextDragBezHIn = CurveDotsList.Items[index + 1].BezHIn;
                }
            }
            CurrentDragBezHIn = item.BezHIn;
            CurrentDragBezHOut = item.BezHOut;
            // Capture keeps MouseMove events coming to this grid when the cursor leaves the 20px
            // strip. Releasing it raises LostCapture.
            grid.CaptureMouse();
        }

        private void OverDragDot(object o, MouseEventArgs s)
        {
            // The west-east cursor shows that the marker only moves horizontally.
            Mouse.OverrideCursor = Cursors.SizeWE;
        }

        private void LeaveDragDot(object o, MouseEventArgs s)
        {
            Mouse.OverrideCursor = null;
        }

        private void DragDot(object o, MouseEventArgs s)
        {
            if (CurveCurrent.currentDragObject == DragObject.Subdot)
            {
                Point position = s.GetPosition(SubDotCanvas);
                CurveDot item = ((o as Grid).DataContext) as CurveDot;
                int index = CurveDotsList.Items.IndexOf(item);
                double minXToleranceValue = index > 0 ? CurveDotsList.Items[index - 1].Left : 0;
                double maxXToleranceValue = index < CurveDotsList.Items.Count - 1 ? CurveDotsList.Items[index + 1].Left : 1;
                double newCoordinateX = position.X / SubDotCanvas.ActualWidth;
                // The new x is clamped to stay Barrier inside both neighbors. With neighbors at
                // 0.2 and 0.5 and the pointer at 0.1, the result is max(0.21, min(0.49, 0.1)) =
                // 0.21.
                newCoordinateX = Math.Max(minXToleranceValue + Barrier, Math.Min(maxXToleranceValue - Barrier, newCoordinateX));

                if (CurveCurrent.GridLocked)
                {
                    // With the grid locked, x snaps to two decimals, so 0.347 becomes 0.35.
                    newCoordinateX = System.Math.Round(newCoordinateX, 2);
                }

                item.Left = newCoordinateX;
                // Only this marker is moved directly. The curve itself is redrawn by the repaint
                // below.
                Canvas.SetLeft(o as Grid, (newCoordinateX * SubDotCanvas.ActualWidth)-10);

                // The handles saved at drag start are written back, so the horizontal handles of
                // the point and its neighbors hold their drag-start values throughout the drag.
                item.BezHIn = CurrentDragBezHIn;
                item.BezHOut = CurrentDragBezHOut;
                UpdateNeighborTangents(index);
                ColorGradingColorCurves screen = ColorGradingColorCurves.Instance;
                screen.RePaint(CurveCurrent.currentDragObject);
                screen.Curve_Update(false);
            }
        }

        /// <summary>
        /// Uses the same neighbor choice, including the wrap-around at both ends, as StartDotDrag.
        /// </summary>
        private void UpdateNeighborTangents(int index)
        {
            int lastIndex = CurveDotsList.Items.Count - 1;
            if (CurveDotsList.Items.Count > 1)
            {
                if (index == 0)
                {
                    CurveDotsList.Items[lastIndex].BezHOut = PrevDragBezHOut;
                    CurveDotsList.Items[1].BezHIn = NextDragBezHIn;
                }
                else if (index == lastIndex)
                {
                    CurveDotsList.Items[index - 1].BezHOut = PrevDragBezHOut;
                    CurveDotsList.Items[0].BezHIn = NextDragBezHIn;
                }
                else
                {
                    CurveDotsList.Items[index - 1].BezHOut = PrevDragBezHOut;
                    CurveDotsList.Items[index + 1].BezHIn = NextDragBezHIn;
                }
            }
        }

        private void FinishedDragDot(object o, MouseButtonEventArgs s)
        {
            Grid subDotControl = o as Grid;
            // Releasing capture raises LostCapture, which ends the drag state.
            subDotControl.ReleaseMouseCapture();
                ColorGrading_View.Instance.EndUndoBlock(false, false);
        }

        private void LostCapture(object o, MouseEventArgs s)
        {
            // This also runs when capture is lost for any other reason, so a drag never stays
            // active without capture.
            CurveCurrent.currentDragObject = DragObject.None;
            ColorGradingColorCurves screen = ColorGradingColorCurves.Instance;
            screen.RePaint(CurveCurrent.currentDragObject);
        }

        private void MenuShowSelectedTangents_Click(object sender, RoutedEventArgs e)
        {
            // The three display options behave like radio buttons, so the other two are unchecked
            // by hand.
            MenuSmoothCurves.IsChecked = false;
            MenuShowSelectedTangents.IsChecked = true;
            MenuShowAllTangents.IsChecked = false;
            CurveCurrent.currentCurveLineSetting = CurveLineSetting.Selected;
            ColorGradingColorCurves screen = ColorGradingColorCurves.Instance;
            screen.RePaint(DragObject.None);
        }

        private void MenuSmoothCurves_Click(object sender, RoutedEventArgs e)
        {
            MenuSmoothCurves.IsChecked = true;
            MenuShowSelectedTangents.IsChecked = false;
            MenuShowAllTangents.IsChecked = false;
            // Smooth mode zeroes every vertical handle, so each control point sits level with its
            // own point.
            foreach (CurveDot dot in CurveDotsList.Items)
            {
                dot.BezVIn = 0;
                dot.BezVOut = 0;
            }
            CurveCurrent.currentCurveLineSetting = CurveLineSetting.Smooth;
            ColorGradingColorCurves screen = ColorGradingColorCurves.Instance;
            screen.RePaint(DragObject.None);
        }

        private void MenuShowAllTangents_Click(object sender, RoutedEventArgs e)
        {
            MenuSmoothCurves.IsChecked = false;
            MenuShowSelectedTangents.IsChecked = false;
            MenuShowAllTangents.IsChecked = true;
            CurveCurrent.currentCurveLineSetting = CurveLineSetting.All;
            ColorGradingColorCurves screen = ColorGradingColorCurves.Instance;
            screen.RePaint(DragObject.None);
        }

        private void MenuLockAxis_Click(object sender, RoutedEventArgs e)
        {
	        CurveCurrent.AxisLocked = MenuLockAxis.IsChecked;
            ColorGradingColorCurves screen = ColorGradingColorCurves.Instance;
            screen.RePaint(DragObject.None);
        }

        private void MenuLockGrid_Click(object sender, RoutedEventArgs e)
        {
            CurveCurrent.GridLocked = MenuLockGrid.IsChecked;
            ColorGradingColorCurves screen = ColorGradingColorCurves.Instance;

            // The grid lines are repainted before the curve so that they reflect the new grid lock
            // state.
            screen.GridLines.PaintGridLines();

            screen.RePaint(DragObject.None);
        }

        private void MenuLockedTangent_Click(object sender, RoutedEventArgs e)
        {
            CurveDot item = (sender as MenuItem).DataContext as CurveDot;
            // The menu's DataContext was set to the clicked point in ShowContextMenu.
            item.IsLocked = (sender as MenuItem).IsChecked;
            CurveCurrent.currentDragObject = DragObject.None;
            ColorGradingColorCurves screen = ColorGradingColorCurves.Instance;
            screen.RePaint(CurveCurrent.currentDragObject);
        }

        private void MenuResetDot_Click(object sender, RoutedEventArgs e)
        {
            CurveDot item = (sender as MenuItem).DataContext as CurveDot;
            int index = CurveDotsList.Items.IndexOf(item);
            // The point is removed before GetmaxInOut runs, so the limits are measured as if the
            // point were absent at that index.
            CurveDotsList.Items.RemoveAt(index);
			double maxInTang;
			double maxOutTang;
			ColorGradingColorCurves.Instance.GetmaxInOut(item.Left, index, SubDotCanvas.ActualWidth, out maxInTang, out maxOutTang);
			// The limits are halved and then capped at 0.125. For example, a max in of 0.3 becomes
			// 0.15 and then 0.125, while a max out of 0.2 becomes 0.1.
			maxInTang  /= 2;
			maxOutTang /= 2;
            // Each handle is capped by the room on its own side.
            item.BezHIn = Math.Min(maxInTang, 0.25 / 2 );
            item.BezHOut = Math.Min(maxOutTang, 0.25 / 2 );
            item.BezVIn = 0;
            item.BezVOut = 0;
            item.Top = 1 - item.Left;
            // Reinserting at the same index keeps the points in their original left-to-right
            // order.
            CurveDotsList.Items.Insert(index, item);
            CurveCurrent.currentDragObject = DragObject.None;
            ColorGradingColorCurves screen = ColorGradingColorCurves.Instance;
            screen.RePaint(CurveCurrent.currentDragObject);
        }

        private void MenuDeleteDot_Click(object sender, RoutedEventArgs e)
        {
            CurveDot item = (sender as MenuItem).DataContext as CurveDot;
            int index = CurveDotsList.Items.IndexOf(item);
            // Deleting a point triggers a repaint but no Curve_Update call.
            CurveDotsList.Items.RemoveAt(index);
            CurveCurrent.currentDragObject = DragObject.None;
            ColorGradingColorCurves screen = ColorGradingColorCurves.Instance;
            screen.RePaint(CurveCurrent.currentDragObject);
        }
    }
}
