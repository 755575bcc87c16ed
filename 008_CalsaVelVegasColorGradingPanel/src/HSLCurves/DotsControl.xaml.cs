/*
 * Draws each dot of DotsList as a small marker on DotCanvas and turns mouse and context-menu input
 * into edits of the dots' positions and Bezier handles. Dot positions are stored as fractions of
 * the canvas size, so PaintDots multiplies them by ActualWidth/ActualHeight and DragDot divides
 * back. A left press opens an undo block and captures the mouse, DragDot moves the dot on each
 * mouse move, and releasing the button closes the undo block while the lost-capture handler ends
 * the drag state. After each edit the shared ColorGradingHSLCurves.Instance is asked to repaint
 * and, for most edits, to update the curve. Drag state lives in static fields, so it is shared by
 * every DotsControl.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CalsaVel.Vegas.ColorGradingPanel.HSLCurves
{
	/// <summary>
	/// Interaction logic for DotsControl.xaml
	/// </summary>
	public partial class DotsControl : UserControl
	{
		/// <summary>
		/// Smallest horizontal gap, as a fraction of canvas width, that DragDot keeps between a
		/// dragged dot and either neighbor.
		/// </summary>
		public static readonly double Barrier = 0.01;
		/// <summary>
		/// Offset from the mouse to the marker's top-left corner at press time, in canvas pixels,
		/// so a drag keeps the point where the marker was grabbed.
		/// </summary>
		private static Double leftO = 0;
		private static Double topO = 0;
		/// <summary>
		/// Handle values captured when a drag starts and written back on every move, so dragging
		/// changes position but not the horizontal handles of the dragged dot or its two neighbors.
		/// </summary>
		private static Double PrevDragBezHOut = 0;
		private static Double CurrentDragBezHIn = 0;
		private static Double CurrentDragBezHOut = 0;
		private static Double NextDragBezHIn = 0;
		

        public DotsControl()
		{
			InitializeComponent();
			SetupStrings();
		}

        private void SetupStrings()
        {

        }

		public void PaintDots()
		{

			// Markers are rebuilt from scratch on every call, so old markers and their handlers
			// are dropped.
			DotCanvas.Children.Clear();
			for (int i = 0; i < DotsList.Items.Count; i++)
			{
				Grid gridCtrl = new Grid();
				gridCtrl.Width = 20;
				gridCtrl.Height = 20;
				// The marker carries its Dot so the mouse handlers can find it again with IndexOf.
				gridCtrl.DataContext = DotsList.Items[i];
				Double xPos = DotCanvas.ActualWidth * DotsList.Items[i].Left;
				Double yPos = DotCanvas.ActualHeight * DotsList.Items[i].Top;
				// Markers are 20 px square, so subtracting 10 centers them on the dot; for example
				// Left 0.5 on a 400 px canvas gives x 200 and a marker left edge of 190.
				Canvas.SetLeft(gridCtrl, xPos - 10);
				Canvas.SetTop(gridCtrl, yPos - 10);
				gridCtrl.Background = new SolidColorBrush(Colors.Transparent);
				gridCtrl.MouseEnter += (object o, MouseEventArgs s) => OverDragDot(o, s);
				gridCtrl.MouseLeave += (object o, MouseEventArgs s) => LeaveDragDot(o, s);
				gridCtrl.MouseDown += (object o, MouseButtonEventArgs s) => StartDragDot(o, s);
				gridCtrl.MouseMove += (object o, MouseEventArgs s) => DragDot(o, s);
				gridCtrl.MouseUp += (object o, MouseButtonEventArgs s) => FinishedDragDot(o, s);
				gridCtrl.LostMouseCapture += (object o, MouseEventArgs s) => LostCapture(o, s);

				DotCanvas.Children.Add(gridCtrl);

				Ellipse outerColor = new Ellipse();
				outerColor.Fill = new SolidColorBrush(Colors.Transparent);
				outerColor.Stroke = new SolidColorBrush(Colors.Transparent);
				// The outer ring shows only on the selected dot and stays transparent otherwise.
				if (DotsList.Items[i].IsSelected == true)
				{
					outerColor.Fill = (SolidColorBrush)this.Resources["TextColor"];
					outerColor.Stroke = (SolidColorBrush)this.Resources["ColorBG"];
				}
				outerColor.StrokeThickness = 1;
				outerColor.Width = 16;
				outerColor.Height = 16;
				gridCtrl.Children.Add(outerColor);

				Ellipse middleColor = new Ellipse();
				middleColor.Fill = new SolidColorBrush(DotsList.Items[i].EndColor);
				middleColor.Stroke = (SolidColorBrush)this.Resources["ColorBG"];
				middleColor.StrokeThickness = 1;
				middleColor.Width = 12;
				middleColor.Height = 12;
				gridCtrl.Children.Add(middleColor);
			}
		}

		private void OverDragDot(object o, MouseEventArgs s)
		{
            // With the axis locked DragDot changes only Top, hence the vertical-only cursor.
            if (Current.AxisLocked)
                Mouse.OverrideCursor = Cursors.SizeNS;
            else
                Mouse.OverrideCursor = Cursors.SizeAll;
        }

		private void LeaveDragDot(object o, MouseEventArgs s)
		{
			Mouse.OverrideCursor = null;
		}

		private void StartDragDot(object o, MouseButtonEventArgs s)
		{
			var grid = o as Grid;
			if (grid == null) return;

			var item = grid.DataContext as Dot;
			int index = DotsList.Items.IndexOf(item);

			// Offsets are recorded for every button before the switch, though only a left-button
			// drag uses them.
			SetOffsetValues(grid, s);

			var instance = ColorGradingHSLCurves.Instance; 

			switch (s.ChangedButton)
			{
				case MouseButton.Middle:
					HandleMiddleClick(instance, index);
					break;

				case MouseButton.Right:
					ShowContextMenu(item, grid);
					break;

				case MouseButton.Left:
					// The first press of a double-click has already gone through StartDotDrag; the
					// second press, with ClickCount 2, resets the handles.
					if (s.ClickCount == 2)
					{
						AdjustTangentSettings(instance, item, index);
					}
					else
					{
						StartDotDrag(instance, item, index, grid);
					}
					break;
			}
		}

		private void SetOffsetValues(Grid grid, MouseButtonEventArgs s)
		{
			// Example: marker left 90 and mouse at 95 give leftO = -5; moving the mouse to 125
			// makes DragDot compute a center of 125 - 5 + 10 = 130.
			leftO = Canvas.GetLeft(grid) - s.GetPosition(DotCanvas).X;
			topO = Canvas.GetTop(grid) - s.GetPosition(DotCanvas).Y;
		}


		private void HandleMiddleClick(ColorGradingHSLCurves instance, int index)
		{
			// The undo block is labeled with the current color selection text.
			instance.StartUndoBlock(GetColorSelectionText());
			DotsList.Items.RemoveAt(index);
			Current.currentDragObject = DragObject.None;
			instance.RePaint(Current.currentDragObject);
			instance.HSLcurve_Update(false);
			instance.EndUndoBlock();
		}

		private void ShowContextMenu(Dot item, Grid grid)
		{
			MenuSmoothCurves.IsChecked = Current.currentLineSetting == LineSetting.Smooth;
			MenuShowSelectedTangents.IsChecked = Current.currentLineSetting == LineSetting.Selected;
			MenuShowAllTangents.IsChecked = Current.currentLineSetting == LineSetting.All;
			MenuLockAxis.IsChecked = Current.AxisLocked;

			MenuLockedTangent.IsChecked = item.IsLocked;
			// The menu handlers read the dot back from the DataContext that the clicked MenuItem
			// inherits from this menu.
			DotCanvas.ContextMenu.DataContext = item;
			DotCanvas.ContextMenu.PlacementTarget = grid;
			DotCanvas.ContextMenu.IsOpen = true;
		}

		private void AdjustTangentSettings(ColorGradingHSLCurves instance, Dot item, int index)
		{
			// The dot is taken out of the list before GetmaxInOut runs and is put back at the same
			// index afterwards.
			DotsList.Items.RemoveAt(index);
			double maxIn, maxOut;
			instance.GetmaxInOut(item.Left, index, DotCanvas.ActualWidth, out maxIn, out maxOut);
			// Each horizontal handle is half the limit from GetmaxInOut, capped at 0.125; for
			// example maxOut 0.1 gives BezHIn 0.05, and maxOut 0.4 gives 0.125.
			item.BezHIn = Math.Min(maxOut / 2, 0.125);
			item.BezHOut = Math.Min(maxIn / 2, 0.125);
			item.BezVIn = 0;
			item.BezVOut = 0;
			DotsList.Items.Insert(index, item);

			instance.SelectDot(DotsList.Items[index]);
			instance.RePaint(Current.currentDragObject);
			// The undo block wraps only the curve update, after the handles have already been
			// changed.
			instance.StartUndoBlock(GetColorSelectionText());
			instance.HSLcurve_Update(false);
			instance.EndUndoBlock();
		}

		private void StartDotDrag(ColorGradingHSLCurves instance, Dot item, int index, Grid grid)
		{
			// This undo block stays open until FinishedDragDot closes it on mouse up.
			instance.StartUndoBlock(GetColorSelectionText());
			instance.SelectDot(DotsList.Items[index]);
			Current.currentDragObject = DragObject.Dot;
			//Wide Mode Neighbor consideration
			SetNeighborHandles(index);

			CurrentDragBezHIn = item.BezHIn;
			CurrentDragBezHOut = item.BezHOut;

			// Capture keeps MouseMove and MouseUp coming to this marker when the pointer leaves
			// it.
			grid.CaptureMouse();
		}

		private void SetNeighborHandles(int index)
		{
			int itemCount = DotsList.Items.Count;
			// With zero or one dot the neighbor fields keep whatever values they held before.
			if (itemCount <= 1)
				return;

			// Neighbors wrap around: the first dot's previous neighbor is the last dot, and the
			// last dot's next neighbor is the first.
			if (index == 0)
			{
				PrevDragBezHOut = DotsList.Items[itemCount - 1].BezHOut;
				NextDragBezHIn = DotsList.Items[1].BezHIn;
			}
			else if (index == itemCount - 1)
			{
				PrevDragBezHOut = DotsList.Items[index - 1].BezHOut;
				NextDragBezHIn = DotsList.Items[0].BezHIn;
			}
			else
			{
				PrevDragBezHOut = DotsList.Items[index - 1].BezHOut;
				NextDragBezHIn = DotsList.Items[index + 1].BezHIn;
			}
		}

		private string GetColorSelectionText()
		{
			// Assumes the selected combo box item is a ContentControl; its content becomes the
			// undo label.
			return
			((ContentControl)ColorGradingHSLCurves.Instance.Toolbar_HSL.ComboBox_ColorSelection.SelectedItem).Content.ToString();
		}

		private void DragDot(object o, MouseEventArgs s)
		{
			// Mouse moves over a marker while no dot drag is in progress are ignored.
			if (Current.currentDragObject == DragObject.Dot)
			{
				Dot item = (o as Grid).DataContext as Dot;
				int index = DotsList.Items.IndexOf(item);

				Point position = s.GetPosition(DotCanvas);

				// Adding 10 turns the marker's top-left position back into the dot's center.
				double yPos = position.Y + topO + 10;
				double xPos = position.X + leftO + 10;
				//move constrainst... 
				if (yPos > DotCanvas.ActualHeight)
					yPos = DotCanvas.ActualHeight;
				if (yPos < 0)
					yPos = 0;
				// Horizontal limits do not wrap: the first dot is bounded by 0 and the last by 1.
				// Example: neighbors at 0.3 and 0.5 keep xStep within 0.31 to 0.49.
				double leftLimit = (index > 0 ? DotsList.Items[index - 1].Left : 0);
				double rightLimit = (index < DotsList.Items.Count - 1 ? DotsList.Items[index + 1].Left : 1);
				double xStep = xPos / DotCanvas.ActualWidth;
				if (xStep > rightLimit - Barrier)
					xStep = rightLimit - Barrier;
				if (xStep < leftLimit + Barrier)
					xStep = leftLimit + Barrier;

				//store nominal Values
				if (!Current.AxisLocked)
				{
					// When the axis is locked, Left and the marker's horizontal position are left
					// unchanged.
					DotsList.Items[index].Left = xStep;
					Canvas.SetLeft(o as Grid, xStep * DotCanvas.ActualWidth - 10);
				}
				DotsList.Items[index].Top = yPos / DotCanvas.ActualHeight;
				Canvas.SetTop(o as Grid, yPos - 10);


				(((o as Grid).Children[0]) as Ellipse).Fill = new SolidColorBrush(Colors.White);
				(((o as Grid).Children[0]) as Ellipse).Stroke = (SolidColorBrush)this.Resources["ColorBG"];

				(((o as Grid).Children[1]) as Ellipse).Fill = new SolidColorBrush(DotsList.Items[index].EndColor);

				// Handles are restored from the drag-start copies.
				DotsList.Items[index].BezHIn = CurrentDragBezHIn; //restore
				DotsList.Items[index].BezHOut = CurrentDragBezHOut; //restore
				//Wide: should nearby dots change accordingly
				if (DotsList.Items.Count > 1) 
				{
					if (index == 0) //first one
					{
						DotsList.Items[DotsList.Items.Count - 1].BezHOut = PrevDragBezHOut;
						DotsList.Items[1].BezHIn = NextDragBezHIn;
					}
				    else if (index == DotsList.Items.Count - 1) // last one 
				    {
						DotsList.Items[index - 1].BezHOut = PrevDragBezHOut;
						DotsList.Items[0].BezHIn = NextDragBezHIn;
				    }
				    else
				    {
						DotsList.Items[index - 1].BezHOut = PrevDragBezHOut;
						DotsList.Items[index + 1].BezHIn = NextDragBezHIn;
				    }
				}
				ColorGradingHSLCurves.Instance.RePaint(Current.currentDragObject);
				ColorGradingHSLCurves.Instance.HSLcurve_Update(false);
			}
		}

		private void FinishedDragDot(object o, MouseButtonEventArgs s)
		{
			// Read before releasing capture, because the release raises LostMouseCapture, whose
			// handler sets currentDragObject to None.
			bool wasDragging = Current.currentDragObject == DragObject.Dot;
			(o as Grid).ReleaseMouseCapture();
			if (wasDragging)
				ColorGradingHSLCurves.Instance.EndUndoBlock();
		}

		private void LostCapture(object o, MouseEventArgs s)
		{
			var item = (o as Grid).DataContext as Dot;
			// Any loss of capture ends the drag state and repaints.
			Current.currentDragObject = DragObject.None;
			ColorGradingHSLCurves.Instance.RePaint(Current.currentDragObject);
		}

		private void MenuShowSelectedTangents_Click(object sender, RoutedEventArgs e)
		{
			// The three line-setting items act as one exclusive choice.
			MenuSmoothCurves.IsChecked = false;
			MenuShowSelectedTangents.IsChecked = true;
			MenuShowAllTangents.IsChecked = false;
			Current.currentLineSetting = LineSetting.Selected;
			ColorGradingHSLCurves.Instance.RePaint(DragObject.None);
		}

		private void MenuSmoothCurves_Click(object sender, RoutedEventArgs e)
		{
			MenuSmoothCurves.IsChecked = true;
			MenuShowSelectedTangents.IsChecked = false;
			MenuShowAllTangents.IsChecked = false;
			// Smooth mode zeroes the vertical handle parts of every dot.
			foreach (var item in DotsList.Items)
			{
				item.BezVIn = 0;
				item.BezVOut = 0;
			}
			Current.currentLineSetting = LineSetting.Smooth;

			ColorGradingHSLCurves.Instance.RePaint(DragObject.None);
		}

		private void MenuShowAllTangents_Click(object sender, RoutedEventArgs e)
		{
			MenuSmoothCurves.IsChecked = false;
			MenuShowSelectedTangents.IsChecked = false;
			MenuShowAllTangents.IsChecked = true;
			Current.currentLineSetting = LineSetting.All;
			ColorGradingHSLCurves.Instance.RePaint(DragObject.None);
		}

		private void MenuLockAxis_Click(object sender, RoutedEventArgs e)
		{
			// The new lock state is taken from the menu item's check mark.
			Current.AxisLocked = MenuLockAxis.IsChecked;
			ColorGradingHSLCurves.Instance.RePaint(DragObject.None);
		}

		private void MenuLockedTangent_Click(object sender, RoutedEventArgs e)
		{
			// The dot comes from the DataContext set in ShowContextMenu.
			Dot item = (sender as MenuItem).DataContext as Dot;
			item.IsLocked = (sender as MenuItem).IsChecked;
			Current.currentDragObject = DragObject.None;
			ColorGradingHSLCurves.Instance.RePaint(Current.currentDragObject);
		}

		private void MenuResetDot_Click(object sender, RoutedEventArgs e)
		{
			Dot item = (sender as MenuItem).DataContext as Dot;
			int index = DotsList.Items.IndexOf(item);
			DotsList.Items.RemoveAt(index);


			double maxIn, maxOut;
			ColorGradingHSLCurves.Instance.GetmaxInOut(item.Left, index, DotCanvas.ActualWidth, out maxIn, out maxOut);
			// Each limit is capped at 0.25 and then halved, so handles are at most 0.125; for
			// example maxIn 0.3 gives BezHIn 0.125, and maxIn 0.1 gives 0.05.
			if (maxIn > 0.25) maxIn = 0.25;
			if (maxOut > 0.25) maxOut = 0.25;
			maxOut = maxOut / 2;
			maxIn = maxIn / 2;

			item.BezHIn = maxIn;
			item.BezHOut = maxOut;
			item.BezVIn = 0;
			item.BezVOut = 0;

			// The dot is moved back to the vertical middle of the canvas.
			item.Top = 0.5;

			DotsList.Items.Insert(index, item);
			Current.currentDragObject = DragObject.None;
			ColorGradingHSLCurves.Instance.RePaint(Current.currentDragObject);
			ColorGradingHSLCurves.Instance.HSLcurve_Update(false);
		}

		private void MenuDeleteDot_Click(object sender, RoutedEventArgs e)
		{
			Dot item = (sender as MenuItem).DataContext as Dot;
			int index = DotsList.Items.IndexOf(item);
			// The delete runs only while the dot is still in the list.
			if (index != -1)
			{
				DotsList.Items.RemoveAt(index);
				Current.currentDragObject = DragObject.None;
				ColorGradingHSLCurves.Instance.RePaint(Current.currentDragObject);
				ColorGradingHSLCurves.Instance.HSLcurve_Update(false);
			}
		}

	}
}
