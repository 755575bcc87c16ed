/*
 * Draws the points of a colour curve as 20-pixel hit areas on a canvas and turns mouse input on
 * them into edits of the shared CurveDotsList.Items. Positions are stored as 0–1 fractions of the
 * canvas size: they are converted to pixels when painting and back to fractions while dragging. A
 * left press saves neighbouring Bezier handle lengths into static fields and captures the mouse.
 * Each move then rewrites position and handles and repaints through
 * ColorGradingColorCurves.Instance, and release or lost capture ends the drag and its undo block.
 * Middle click, double click and the context menu remove or reset dots, and menu items also switch
 * CurveCurrent display and lock settings.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;
using System.Windows.Shapes;
using System;

namespace CalsaVel.Vegas.ColorGradingPanel.ColorCurves;

public partial class CurveDotsControl : UserControl
{
    /// <summary>
    /// Bezier handle lengths saved when a drag starts and written back on every move, so the
    /// handles keep their starting values while the dot moves. They are static, so every instance
    /// of this control shares them.
    /// </summary>
    private static double PrevDragBezHOut = 0;
    private static double CurrentDragBezHIn = 0;
    private static double CurrentDragBezHOut = 0;
    private static double NextDragBezHIn = 0;
    /// <summary>
    /// Offset from the mouse to the dot grid's top-left corner at press time, so the dot keeps its
    /// place under the cursor instead of jumping when a drag begins.
    /// </summary>
    private static double leftO = 0;
    private static double topO = 0;
    /// <summary>
    /// Minimum gap, as a fraction of the canvas width, kept between a dragged dot's Left and its
    /// neighbours' Left values, so dots cannot reach or pass each other.
    /// </summary>
    public static readonly double Barrier = 0.01;

    public CurveDotsControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Rebuilds every dot from scratch, so it must run again after the list or the canvas size
    /// changes. For a 200-pixel-wide canvas and Left 0.25, the dot centre is at x 50 and the
    /// 20-pixel grid is placed at 40.
    /// </summary>
    public void PaintDots()
    {
        // Clearing first takes the old grids, and the handlers attached to them, off the canvas,
        // so repeated paints do not stack dots.
        DotCanvas.Children.Clear();

        for (var i = 0; i < CurveDotsList.Items.Count; i++)
        {
            // Each grid carries its CurveDot as DataContext, and the mouse handlers use it to find
            // the dot's index in the list.
            Grid dotGrid = new()
            {
                Width = 20,
                Height = 20,
                DataContext = CurveDotsList.Items[i]
            };
            var dotX = DotCanvas.ActualWidth * CurveDotsList.Items[i].Left;
            var dotY = DotCanvas.ActualHeight * CurveDotsList.Items[i].Top;
            Canvas.SetLeft(dotGrid, dotX - 10);
            Canvas.SetTop(dotGrid, dotY - 10);
            // A transparent background makes the whole 20x20 square respond to the mouse, not just
            // the drawn ellipses.
            dotGrid.Background = new SolidColorBrush(Colors.Transparent);
            dotGrid.MouseEnter += (o, s) => OverDragDot(o, s);
            dotGrid.MouseLeave += (o, s) => LeaveDragDot(o, s);
            dotGrid.MouseDown += (o, s) => StartDragDot(o, s);
            dotGrid.MouseMove += (o, s) => DragDot(o, s);
            dotGrid.MouseUp += (o, s) => FinishedDragDot(o, s);
            dotGrid.LostMouseCapture += (o, s) => LostCapture(o, s);
            DotCanvas.Children.Add(dotGrid);

            Ellipse outerDot = new()
            {
                Fill = new SolidColorBrush(Colors.Transparent),
                Stroke = new SolidColorBrush(Colors.Transparent)
            };
            // The 16-pixel outer ring is visible only on the selected dot; on other dots it stays
            // transparent.
            if (CurveDotsList.Items[i].IsSelected)
            {
                outerDot.Fill = (SolidColorBrush)Resources["TextColor"];
                outerDot.Stroke = (SolidColorBrush)Resources["ColorBG"];
            }

            outerDot.StrokeThickness = 1;
            outerDot.Width = 16;
            outerDot.Height = 16;
            // Child order matters: UpdateVisualStyle expects the outer ellipse at index 0 and the
            // inner one at index 1.
            dotGrid.Children.Add(outerDot);

            Ellipse innerDot = new()
            {
                Fill = (SolidColorBrush)Resources["TextColor"],
                Stroke = (SolidColorBrush)Resources["ColorBG"],
                StrokeThickness = 1,
                Width = 12,
                Height = 12
            };
            dotGrid.Children.Add(innerDot);
        }
    }

    /// <summary>
    /// The first and last dots, and every dot while the axis is locked, move only vertically in
    /// UpdateDotPosition, so they get the vertical resize cursor; all other dots get the four-way
    /// cursor.
    /// </summary>
    private void OverDragDot(object o, MouseEventArgs s)
    {
        Grid dotGrid = o as Grid;
        CurveDot curveDot = dotGrid.DataContext as CurveDot;
        var i = CurveDotsList.Items.IndexOf(curveDot);

        if (i == 0 || i == CurveDotsList.Items.Count - 1)
        {
            Mouse.OverrideCursor = Cursors.SizeNS;
        }
        else if (CurveCurrent.AxisLocked)
        {
            Mouse.OverrideCursor = Cursors.SizeNS;
        }
        else
        {
            Mouse.OverrideCursor = Cursors.SizeAll;
        }
    }

    private void LeaveDragDot(object o, MouseEventArgs s) => Mouse.OverrideCursor = null;

    /// <summary>
    /// Handles a press by button: middle removes an inner dot, right opens the context menu, a left
    /// double click resets the handles, and a single left click starts a drag.
    /// </summary>
    private void StartDragDot(object sender, MouseButtonEventArgs e)
    {
        Grid dotGrid = sender as Grid;
        CurveDot curveDot = dotGrid.DataContext as CurveDot;
        var i = CurveDotsList.Items.IndexOf(curveDot);

        // The grid-to-mouse offset is stored for every button, but only UpdateDotPosition, during
        // a drag, reads it.
        leftO = Canvas.GetLeft(dotGrid) - e.GetPosition(DotCanvas).X;
        topO = Canvas.GetTop(dotGrid) - e.GetPosition(DotCanvas).Y;

        var colorCurvesInstance = ColorGradingColorCurves.Instance;

        switch (e.ChangedButton)
        {
            case MouseButton.Middle:
                // Endpoints are excluded, so a middle click cannot remove the first or last dot.
                if (i > 0 && i < CurveDotsList.Items.Count - 1)
                {
                    RemoveDot(colorCurvesInstance, i);
                }
                break;

            case MouseButton.Right:
                ConfigureContextMenu(dotGrid, curveDot, i);
                break;

            case MouseButton.Left:
                if (e.ClickCount == 2)
                {
                    HandleDoubleClick(curveDot, i);
                }
                else
                {
                    PrepareForDragging(dotGrid, curveDot, i);
                }
                break;

            default:
                break;
        }
    }

    /// <summary>
    /// Removal runs inside its own undo block and clears the drag state before repainting and
    /// updating the curve.
    /// </summary>
    private static void RemoveDot(ColorGradingColorCurves colorCurvesInstance, int dotIndex)
    {
        ColorGrading_View.Instance.StartUndoBlock(ColorGrading_View.Instance.Grid_Color_Curves.Curves_RGB_Label.Content.ToString(), false);

        CurveDotsList.Items.RemoveAt(dotIndex);
        CurveCurrent.currentDragObject = DragObject.None;

        colorCurvesInstance.RePaint(CurveCurrent.currentDragObject);
        ColorGradingColorCurves.Instance.Curve_Update(true);
        ColorGrading_View.Instance.EndUndoBlock(false, false);
    }

    /// <summary>
    /// The same canvas menu is reused for every dot, so its check marks are synced with
    /// CurveCurrent and the clicked dot each time before it opens.
    /// </summary>
    private void ConfigureContextMenu(Grid dotGrid, CurveDot curveDot, int dotIndex)
    {
        //reset menu
        MenuSmoothCurves.IsChecked = CurveCurrent.currentCurveLineSetting == CurveLineSetting.Smooth;
        MenuShowSelectedTangents.IsChecked = CurveCurrent.currentCurveLineSetting == CurveLineSetting.Selected;
        MenuShowAllTangents.IsChecked = CurveCurrent.currentCurveLineSetting == CurveLineSetting.All;
        MenuLockAxis.IsChecked = CurveCurrent.AxisLocked;
        MenuLockGrid.IsChecked = CurveCurrent.GridLocked;

        // Disable delete menu for end points
        MenuDeleteDot.IsEnabled = dotIndex > 0 && dotIndex < CurveDotsList.Items.Count - 1;

        MenuLockedTangent.IsChecked = curveDot.IsLocked;
        // The menu click handlers read the target dot back from this DataContext through the menu
        // item's parent.
        DotCanvas.ContextMenu.DataContext = curveDot;
        DotCanvas.ContextMenu.PlacementTarget = dotGrid;
        DotCanvas.ContextMenu.IsOpen = true;
    }

    /// <summary>
    /// Resets the dot's horizontal handles to half of the limits GetmaxInOut reports, capped at
    /// 0.125, and flattens the vertical handles. For example, maxOut 0.3 gives BezHIn 0.125 and
    /// maxOut 0.1 gives 0.05. The dot is taken out of the list while the limits are computed, then
    /// put back at the same index.
    /// </summary>
    private void HandleDoubleClick(CurveDot curveDot, int dotIndex)
    {
        var colorCurvesInstance = ColorGradingColorCurves.Instance;

        ColorGrading_View.Instance.StartUndoBlock(ColorGrading_View.Instance.Grid_Color_Curves.Curves_RGB_Label.Content.ToString(), false);

        CurveDotsList.Items.RemoveAt(dotIndex);

        colorCurvesInstance.GetmaxInOut(curveDot.Left, dotIndex, DotCanvas.ActualWidth, out double maxIn, out double maxOut);
        curveDot.BezHIn = Math.Min(maxOut / 2, 0.125);
        curveDot.BezHOut = Math.Min(maxIn / 2, 0.125);
        curveDot.BezVIn = 0;
        curveDot.BezVOut = 0;

        CurveDotsList.Items.Insert(dotIndex, curveDot);

        colorCurvesInstance.SelectDot(CurveDotsList.Items[dotIndex]);
        colorCurvesInstance.RePaint(CurveCurrent.currentDragObject);
        ColorGradingColorCurves.Instance.Curve_Update(true);
    }

    /// <summary>
    /// Begins a drag. It opens an undo block that FinishedDragDot closes, selects the dot, and
    /// records the handle lengths. It also captures the mouse, so MouseMove and MouseUp keep
    /// reaching this grid after the cursor leaves it.
    /// </summary>
    private void PrepareForDragging(Grid dotGrid, CurveDot curveDot, int dotIndex)
    {
        var colorCurvesInstance = ColorGradingColorCurves.Instance;

        ColorGrading_View.Instance.StartUndoBlock(ColorGrading_View.Instance.Grid_Color_Curves.Curves_RGB_Label.Content.ToString(), false);

        colorCurvesInstance.SelectDot(CurveDotsList.Items[dotIndex]);

        CurveCurrent.currentDragObject = DragObject.Dot;

        SetNeighboringBezierHandles(dotIndex);
        CurrentDragBezHIn = curveDot.BezHIn;
        CurrentDragBezHOut = curveDot.BezHOut;

        dotGrid.CaptureMouse();
    }

    /// <summary>
    /// Reads only the neighbours that exist: the first dot has no previous neighbour and the last
    /// has no next. With a single dot nothing is read.
    /// </summary>
    private void SetNeighboringBezierHandles(int index)
    {
        if (CurveDotsList.Items.Count > 1)
        {
            if (index == 0)
            {
                NextDragBezHIn = CurveDotsList.Items[1].BezHIn;
            }
            else if (index == CurveDotsList.Items.Count - 1)
            {
                PrevDragBezHOut = CurveDotsList.Items[index - 1].BezHOut;
            }
            else
            {
                PrevDragBezHOut = CurveDotsList.Items[index - 1].BezHOut;
                NextDragBezHIn = CurveDotsList.Items[index + 1].BezHIn;
            }
        }
    }

    /// <summary>
    /// Runs on every mouse move over the grid, but acts only while currentDragObject is Dot, that
    /// is, between a left press and the loss of capture.
    /// </summary>
    private void DragDot(object o, MouseEventArgs s)
    {
        if (CurveCurrent.currentDragObject != DragObject.Dot)
        {
            return;
        }

        var dotGrid = o as Grid;
        var curveDot = dotGrid?.DataContext as CurveDot;
        if (curveDot == null)
        {
            return;
        }

        int index = CurveDotsList.Items.IndexOf(curveDot);
        // When the grid's dot is no longer in the list and exactly two dots remain, the code takes
        // index 1 if that dot's Top is 0 and index 0 otherwise, then continues with that list
        // entry selected. With any other count the move is ignored.
        if (index == -1)
        {
            if (CurveDotsList.Items.Count() != 2)
            {
                return;
            }

            index = curveDot.Top == 0 ? 1 : 0;
            curveDot = CurveDotsList.Items[index];
            curveDot.IsSelected = true;
        }

        // Position comes first, then the highlight, then the handle restore. Only after all three
        // does the curve repaint and update from the new values.
        UpdateDotPosition(dotGrid, s, index);
        UpdateVisualStyle(dotGrid);
        UpdateBezierHandles(index);

        var colorCurvesInstance = ColorGradingColorCurves.Instance;

        colorCurvesInstance.RePaint(CurveCurrent.currentDragObject);
        ColorGradingColorCurves.Instance.Curve_Update(true);
    }

    /// <summary>
    /// Converts the mouse position back into 0–1 fractions; adding the stored offset and 10 gives
    /// the dot centre, which mirrors the minus 10 in PaintDots.
    /// </summary>
    private void UpdateDotPosition(Grid dotGrid, MouseEventArgs s, int index)
    {
        var mousePosition = s.GetPosition(DotCanvas);
        var newDotX = mousePosition.X + leftO + 10;
        var newDotY = mousePosition.Y + topO + 10;

        // Clamping to the canvas height keeps Top within 0 to 1.
        newDotY = Math.Max(0, Math.Min(newDotY, DotCanvas.ActualHeight));

        double leftConstraint = index > 0 ? CurveDotsList.Items[index - 1].Left : 0;
        double rightConstraint = index < CurveDotsList.Items.Count - 1 ? CurveDotsList.Items[index + 1].Left : 1;

        double newLeftValue = newDotX / DotCanvas.ActualWidth;
        // With neighbours at 0.30 and 0.50, a mouse at 0.60 gives 0.49 and a mouse at 0.20 gives
        // 0.31.
        newLeftValue = Math.Max(leftConstraint + Barrier, Math.Min(newLeftValue, rightConstraint - Barrier));

        // Only inner dots with the axis unlocked move horizontally. For endpoints and axis-locked
        // dots only Top changes, and the Left computed above is dropped.
        if (index > 0 && index < CurveDotsList.Items.Count - 1 && !CurveCurrent.AxisLocked)
        {
            if (CurveCurrent.GridLocked)
            {
                // The grid lock snaps to steps of 0.01, so 0.4567 becomes 0.46.
                newLeftValue = Math.Round(newLeftValue, 2);
            }
            CurveDotsList.Items[index].Left = newLeftValue;
            Canvas.SetLeft(dotGrid, (newLeftValue * DotCanvas.ActualWidth) - 10);
        }

        double newTopValue = newDotY / DotCanvas.ActualHeight;
        if (CurveCurrent.GridLocked)
        {
            newTopValue = Math.Round(newTopValue, 2);
        }
        CurveDotsList.Items[index].Top = newTopValue;
        Canvas.SetTop(dotGrid, (newTopValue * DotCanvas.ActualHeight) - 10);
    }

    /// <summary>
    /// Paints the dragged dot white, relying on the ellipse order set in PaintDots.
    /// </summary>
    private void UpdateVisualStyle(Grid dotGrid)
    {
        if (dotGrid?.Children[0] is Ellipse outerDot)
        {
            outerDot.Fill = new SolidColorBrush(Colors.White);
            outerDot.Stroke = (SolidColorBrush)Resources["ColorBG"];
        }

        if (dotGrid?.Children[1] is Ellipse innerDot)
        {
            innerDot.Fill = new SolidColorBrush(Colors.White);
        }
    }

    /// <summary>
    /// Writes the values saved at drag start back onto the dragged dot and its neighbours, so their
    /// handle lengths stay as they were when the drag began.
    /// </summary>
    private void UpdateBezierHandles(int index)
    {
        CurveDotsList.Items[index].BezHIn = CurrentDragBezHIn;
        CurveDotsList.Items[index].BezHOut = CurrentDragBezHOut;

        // A single dot has no neighbours to restore.
        if (CurveDotsList.Items.Count <= 1)
        {
            return;
        }

        if (index == 0)
        {
            CurveDotsList.Items[CurveDotsList.Items.Count - 1].BezHOut = PrevDragBezHOut;
            CurveDotsList.Items[1].BezHIn = NextDragBezHIn;
        }
        else if (index == CurveDotsList.Items.Count - 1)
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

    /// <summary>
    /// Releasing capture raises LostMouseCapture, which clears the drag state; the undo block
    /// opened in PrepareForDragging closes here.
    /// </summary>
    private void FinishedDragDot(object o, MouseButtonEventArgs s)
    {
        ((Grid)o).ReleaseMouseCapture();

        ColorGrading_View.Instance.EndUndoBlock(false, false);
    }

    /// <summary>
    /// Also runs when capture is taken away without a mouse-up, so the drag ends in that case as
    /// well.
    /// </summary>
    private void LostCapture(object o, MouseEventArgs s)
    {
        CurveCurrent.currentDragObject = DragObject.None;
        ColorGradingColorCurves.Instance.RePaint(CurveCurrent.currentDragObject);
    }

    /// <summary>
    /// The three line-setting items act as one radio group: each click checks its own item,
    /// unchecks the other two, and repaints with the new setting.
    /// </summary>
    private void MenuShowSelectedTangents_Click(object sender, RoutedEventArgs e)
    {
        MenuSmoothCurves.IsChecked = false;
        MenuShowSelectedTangents.IsChecked = true;
        MenuShowAllTangents.IsChecked = false;

        CurveCurrent.currentCurveLineSetting = CurveLineSetting.Selected;

        ColorGradingColorCurves.Instance.RePaint(DragObject.None);
    }

    private void MenuSmoothCurves_Click(object sender, RoutedEventArgs e)
    {
        MenuSmoothCurves.IsChecked = true;
        MenuShowSelectedTangents.IsChecked = false;
        MenuShowAllTangents.IsChecked = false;

        CurveCurrent.currentCurveLineSetting = CurveLineSetting.Smooth;

        ColorGradingColorCurves.Instance.RePaint(DragObject.None);
    }

    private void MenuShowAllTangents_Click(object sender, RoutedEventArgs e)
    {
        MenuSmoothCurves.IsChecked = false;
        MenuShowSelectedTangents.IsChecked = false;
        MenuShowAllTangents.IsChecked = true;

        CurveCurrent.currentCurveLineSetting = CurveLineSetting.All;

        ColorGradingColorCurves.Instance.RePaint(DragObject.None);
    }

    /// <summary>
    /// Copies the item's check state into the dot's IsLocked, then clears the drag state, repaints
    /// and updates the curve.
    /// </summary>
    private void MenuLockedTangent_Click(object sender, RoutedEventArgs e)
    {
        CurveDot curveDot = ((sender as MenuItem).Parent as FrameworkElement).DataContext as CurveDot;
        if (curveDot != null)
        {
            curveDot.IsLocked = (sender as MenuItem).IsChecked;

            CurveCurrent.currentDragObject = DragObject.None;
            ColorGradingColorCurves.Instance.RePaint(CurveCurrent.currentDragObject);
            ColorGradingColorCurves.Instance.Curve_Update(false);
        }
    }

    private void MenuLockAxis_Click(object sender, RoutedEventArgs e)
    {
        // The new lock takes effect on the next hover or drag, through the cursor choice and the
        // horizontal-move check.
        CurveCurrent.AxisLocked = MenuLockAxis.IsChecked;
        ColorGradingColorCurves.Instance.RePaint(DragObject.None);
    }

    private void MenuLockGrid_Click(object sender, RoutedEventArgs e)
    {
        // The grid lines are repainted too, because their spacing depends on GridLocked.
        CurveCurrent.GridLocked = MenuLockGrid.IsChecked;
        ColorGradingColorCurves.Instance.GridLines.PaintGridLines();
        ColorGradingColorCurves.Instance.RePaint(DragObject.None);
        ColorGradingColorCurves.Instance.Curve_Update(false);
    }

    /// <summary>
    /// Puts the dot back on the line where Top is 1 - Left, so Left 0.25 gives Top 0.75. Handle
    /// limits are capped at 0.25 and halved, so handles are at most 0.125: maxIn 0.4 gives BezHIn
    /// 0.125, and maxIn 0.1 gives 0.05.
    /// </summary>
    private void MenuResetDot_Click(object sender, RoutedEventArgs e)
    {
        CurveDot curveDot = ((sender as MenuItem).Parent as FrameworkElement).DataContext as CurveDot;
        if (curveDot != null)
        {
            var index = CurveDotsList.Items.IndexOf(curveDot);
            // A dot that is no longer in the list is ignored.
            if (index != -1)
            {
                CurveDotsList.Items.RemoveAt(index);

                ColorGradingColorCurves.Instance.GetmaxInOut(curveDot.Left, index, DotCanvas.ActualWidth, out double maxIn, out double maxOut);

                if (maxIn > 0.25)
                {
                    maxIn = 0.25;
                }
                if (maxOut > 0.25)
                {
                    maxOut = 0.25;
                }

                maxOut /= 2;
                maxIn /= 2;

                curveDot.BezHIn = maxIn;
                curveDot.BezHOut = maxOut;
                curveDot.BezVIn = 0;
                curveDot.BezVOut = 0;
                curveDot.Top = 1 - curveDot.Left;

                CurveDotsList.Items.Insert(index, curveDot);

                CurveCurrent.currentDragObject = DragObject.None;
                ColorGradingColorCurves.Instance.RePaint(CurveCurrent.currentDragObject);
                ColorGradingColorCurves.Instance.Curve_Update(false);
            }
        }
    }

    /// <summary>
    /// Deletes the dot the menu was opened on; ConfigureContextMenu disables this item for the
    /// first and last dots.
    /// </summary>
    private void MenuDeleteDot_Click(object sender, RoutedEventArgs e)
    {
        CurveDot curveDot = ((sender as MenuItem).Parent as FrameworkElement).DataContext as CurveDot;
        if (curveDot != null)
        {
            var index = CurveDotsList.Items.IndexOf(curveDot);
            if (index != -1)
            {
                CurveDotsList.Items.RemoveAt(index);

                CurveCurrent.currentDragObject = DragObject.None;
                ColorGradingColorCurves.Instance.RePaint(CurveCurrent.currentDragObject);
                ColorGradingColorCurves.Instance.Curve_Update(false);
            }
        }
    }
}
