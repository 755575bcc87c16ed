/*
 * Puts a draggable handle under each curve point and turns mouse and context-menu input into edits
 * of the shared DotsList.Items. PaintSubDots rebuilds the handles and wires up their mouse events.
 * StartDragDot selects a point, records its own horizontal Bezier handle lengths and those of its
 * neighbours in static fields, and captures the mouse. DragDot then keeps the point's Left between
 * its neighbours and writes the recorded lengths back on every move, and the drag ends in
 * LostCapture once capture is released. Menu handlers change the Current line and axis settings or
 * reset or delete a point, then have ColorGradingHSLCurves.Instance repaint and, after edits,
 * update the curve.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

using CalsaVel.Vegas;

using SkinFormsTranslator;

namespace CalsaVel.Vegas.ColorGradingPanel.HSLCurves
{
	/// <summary>
	/// Interaction logic for SubDotsControl.xaml
	/// </summary>
	public partial class SubDotsControl : UserControl
	{
		// Dragging internal variables not for set
		private static double PrevDragBezHOut     = 0.0;
		/// <summary>
		/// These four fields hold the snapshot that StartDragDot takes and DragDot writes back;
		/// being static, every instance shares them and they hold only the latest drag.
		/// </summary>
		private static double CurrentDragBezHIn   = 0.0;
		private static double CurrentDragBezHOut  = 0.0;
		private static double NextDragBezHIn      = 0.0;
		
		/// <summary>
		/// The smallest gap, as a fraction of the width, kept between a dragged point and its
		/// neighbours or the 0 and 1 ends.
		/// </summary>
		public static readonly double Barrier = 0.01;

		public SubDotsControl()
		{
			InitializeComponent();
			SetupStrings();
		}

		private void SetupStrings()
		{

		}

		public void PaintSubDots()
		{
			SubDotCanvas.Children.Clear();

			for(int i = 0; i < DotsList.Items.Count; i++)
			{
				// Each hit area is a 20-pixel-wide Grid as tall as the canvas, centred on the
				// point by shifting it 10 pixels left; its DataContext carries the Dot so the
				// handlers can find it.
				Grid     subdot = new Grid();
				subdot.Width = 20;
				subdot.Height = SubDotCanvas.ActualHeight;
				subdot.DataContext = DotsList.Items[i];
				double newX = SubDotCanvas.ActualWidth * DotsList.Items[i].Left;

				Canvas.SetLeft(subdot, newX - 10);
				Canvas.SetTop(subdot, 0);
				// A transparent background, rather than none, makes the whole Grid answer the
				// mouse, not just the 8-pixel square.
				subdot.Background = new SolidColorBrush(Colors.Transparent);
				subdot.MouseEnter += delegate(object o, MouseEventArgs s) {OverDragDot(o, s);};
				subdot.MouseLeave += delegate(object o, MouseEventArgs s) {LeaveDragDot(o, s);};

				subdot.MouseDown += delegate(object o, MouseButtonEventArgs s) {StartDragDot(o, s);};
				subdot.MouseMove += delegate(object o, MouseEventArgs s) {DragDot(o, s);};
				subdot.MouseUp += delegate(object o, MouseButtonEventArgs s) {FinishedDragDot(o, s);};
				subdot.LostMouseCapture += delegate(object o, MouseEventArgs s) {LostCapture(o, s);};

				SubDotCanvas.Children.Add(subdot);
				Rectangle dot = new Rectangle();
				dot.Fill = new SolidColorBrush(DotsList.Items[i].StartColor);
				dot.Stroke = (SolidColorBrush)Resources["ColorBG"];
				dot.StrokeThickness = 1;
				dot.Width = 8;
				dot.Height = 8;
				subdot.Children.Add(dot);
			}
		}

		private void OverDragDot(object o, MouseEventArgs s)
		{
			// Sets the cursor for the whole application until LeaveDragDot clears it.
			Mouse.OverrideCursor = Cursors.SizeWE;
		}

		private void LeaveDragDot(object o, MouseEventArgs s)
		{
			Mouse.OverrideCursor = null;
		}

		private void StartDragDot(object o,  MouseButtonEventArgs s)
		{
			Dot   dd    = (o as Grid).DataContext as Dot;

			// The list index drives the neighbour lookups below; the Dot itself comes from the
			// Grid's DataContext.
			int index = DotsList.Items.IndexOf(dd);
			//Menu
			if(s.ChangedButton == MouseButton.Right)
			{
				MenuSmoothCurves.IsChecked = false;
				MenuShowSelectedTangents.IsChecked = false;
				MenuShowAllTangents.IsChecked = false;

				if(Current.currentLineSetting == LineSetting.Smooth)
				{
					MenuSmoothCurves.IsChecked = true;
				}

				if(Current.currentLineSetting == LineSetting.Selected)
				{
					MenuShowSelectedTangents.IsChecked = true;
				}

				if(Current.currentLineSetting == LineSetting.All)
				{
					MenuShowAllTangents.IsChecked = true;
				}

				MenuLockAxis.IsChecked = Current.AxisLocked;
				MenuLockedTangent.IsChecked = dd.IsLocked;

				// The menu's DataContext becomes this Dot, which is how the menu-item handlers
				// below get the point from sender.DataContext.
				SubDotCanvas.ContextMenu.DataContext = dd;
				SubDotCanvas.ContextMenu.PlacementTarget = (o as Grid);
				SubDotCanvas.ContextMenu.IsOpen      = true;

				return;
			}
			
			//RESET
			if(s.ChangedButton == MouseButton.Left && s.ClickCount == 2)
			{
				// A double left click sets Top back to 0.5 and starts no drag.
				if(dd != null)
				{
					dd.Top = 0.5;
				}

				ColorGradingHSLCurves hslc = ColorGradingHSLCurves.Instance;
				hslc.SelectDot(DotsList.Items[index]);
				hslc.RePaint(Current.currentDragObject);
				hslc.HSLcurve_Update(false);
				return;
			}

			ColorGradingHSLCurves.Instance.SelectDot(DotsList.Items[index]);
			Current.currentDragObject = DragObject.Subdot;
			// Neighbour handle lengths wrap around: for the first point the previous one is the
			// last, and for the last point the next one is the first; with only one point the
			// static values are left as they were.
			if(DotsList.Items.Count > 1)
			{
				if(index == 0)
				{
					PrevDragBezHOut = DotsList.Items[DotsList.Items.Count - 1].BezHOut;
					NextDragBezHIn = DotsList.Items[1].BezHIn;
				}
				else if(index == DotsList.Items.Count-1)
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

			// The mouse capture that follows keeps MouseMove and MouseUp coming to this Grid even
			// when the pointer leaves it.
			CurrentDragBezHIn  = dd.BezHIn;
			CurrentDragBezHOut = dd.BezHOut;

			(o as Grid).CaptureMouse();
		}

		private void DragDot(object o,  MouseEventArgs s)
		{
			// Acts only while a subdot drag is active, so hovering alone changes nothing.
			if(Current.currentDragObject == DragObject.Subdot)
			{
				Point startPoint          = s.GetPosition(SubDotCanvas);
				Point loc                 = startPoint;
				double dragX              = loc.X;

				Dot   dd                  = (o as Grid).DataContext as Dot;
				int index  = DotsList.Items.IndexOf(dd);

				// Unlike the handle snapshot, position limits do not wrap: the first point is
				// bounded below by 0 and the last above by 1.
				double prev_barrier       = 0.0;
				if(index > 0)
				{
					prev_barrier          = DotsList.Items[index-1].Left;
				}

				double next_barrier = 1.0;
				if(index < DotsList.Items.Count-1)
				{
					next_barrier          = DotsList.Items[index+1].Left;
				}

				double normX              = dragX / SubDotCanvas.ActualWidth;

				// The upper clamp runs first, so with neighbours 0.30 and 0.50 a pointer at 0.495
				// gives 0.49; if the neighbours are closer than 0.02 the lower clamp wins, so 0.40
				// and 0.41 give 0.41.
				if(normX > next_barrier-(Barrier))
				{
					normX                 = next_barrier-(Barrier);
				}
				if(normX < prev_barrier+(Barrier))
				{
					normX                 = prev_barrier+(Barrier);
				}

				// Only this Grid is moved here; its square is refilled from StartColor read after
				// Left changed, and the repaint below redraws the rest.
				DotsList.Items[index].Left = normX;
				Canvas.SetLeft((o as Grid), normX * SubDotCanvas.ActualWidth - 10);
				((o as Grid).Children[0] as Rectangle).Fill = new SolidColorBrush(DotsList.Items[index].StartColor);

				//Reinstall current size if it was made wider by other drag
				DotsList.Items[index].BezHIn      = CurrentDragBezHIn;
				DotsList.Items[index].BezHOut     = CurrentDragBezHOut;

				//smooth edges
				if(DotsList.Items.Count > 1)
				{
					// Neighbour writes follow the same wrap-around as in StartDragDot and put back
					// the lengths recorded when the drag began.
					if(index == 0)
					{
						DotsList.Items[DotsList.Items.Count-1].BezHOut = PrevDragBezHOut;
						DotsList.Items[1].BezHIn  = NextDragBezHIn;
					}
					else if(index == DotsList.Items.Count-1)
					{
						DotsList.Items[index - 1].BezHOut= PrevDragBezHOut;
						DotsList.Items[0].BezHIn  = NextDragBezHIn;
					}
					else
					{
						DotsList.Items[index - 1].BezHOut= PrevDragBezHOut;
						DotsList.Items[index + 1].BezHIn  = NextDragBezHIn;
					}
				}

				// Every move repaints and updates the curve, not just the release.
				ColorGradingHSLCurves.Instance.RePaint(Current.currentDragObject);
				ColorGradingHSLCurves.Instance.HSLcurve_Update(false);
			}
		}

		/// <summary>
		/// Releasing capture raises LostMouseCapture, so the drag really ends in LostCapture, which
		/// also covers capture lost in any other way.
		/// </summary>
		private void FinishedDragDot(object o,  MouseButtonEventArgs s)
		{
			(o as Grid).ReleaseMouseCapture();
		}

		private void LostCapture(object o,  MouseEventArgs s)
		{
			Current.currentDragObject = DragObject.None;
			ColorGradingHSLCurves.Instance.RePaint(Current.currentDragObject);
		}
		// !Dragging


		//Menu Stuff
		private void MenuShowSelectedTangents_Click(object sender, RoutedEventArgs e)
		{
			// The three line-setting items act as a radio group: each handler checks itself,
			// clears the other two and stores its setting in Current.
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

			// Smooth mode zeroes every point's vertical handle values BezVIn and BezVOut;
			// horizontal lengths stay.
			foreach(Dot dd in DotsList.Items)
			{
				dd.BezVIn                  = 0.0;
				dd.BezVOut                 = 0.0;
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
			Current.AxisLocked              = MenuLockAxis.IsChecked;
			ColorGradingHSLCurves.Instance.RePaint(DragObject.None);
		}

		private void MenuLockedTangent_Click(object sender, RoutedEventArgs e)
		{
			// The item's DataContext comes from the context menu, which StartDragDot set to the
			// clicked Dot.
			Dot        dd = (sender as MenuItem).DataContext as Dot;
			dd.IsLocked = (sender as MenuItem).IsChecked;
			Current.currentDragObject   = DragObject.None;
			ColorGradingHSLCurves.Instance.RePaint(Current.currentDragObject);
		}

		private void MenuResetDot_Click(object sender, RoutedEventArgs e)
		{
			Dot        dd = (sender as MenuItem).DataContext as Dot;
			int index     = DotsList.Items.IndexOf(dd);

			// The point is taken out before GetmaxInOut is called with its old Left and index,
			// then put back at the same index so list order is kept.
			DotsList.Items.RemoveAt(index);

			double maxInLeft;
			double maxOutRight;
			ColorGradingHSLCurves.Instance.GetmaxInOut(dd.Left, index, SubDotCanvas.ActualWidth, out maxInLeft, out maxOutRight);

			// Each limit is capped at 0.25 and then halved, so the new lengths never go above
			// 0.125; a limit of 0.4 becomes 0.125 and 0.1 becomes 0.05.
			if(maxInLeft > 0.25){ maxInLeft = 0.25; }
			if(maxOutRight > 0.25){ maxOutRight = 0.25; }
			maxOutRight = maxOutRight / 2;
			maxInLeft = maxInLeft / 2;

			dd.BezHIn = maxInLeft;
			dd.BezHOut = maxOutRight;
			dd.BezVIn = 0.0;
			dd.BezVOut = 0.0;
			dd.Top                      = 0.5;
			
			DotsList.Items.Insert(index, dd);

			Current.currentDragObject   = DragObject.None;
			ColorGradingHSLCurves.Instance.RePaint(Current.currentDragObject);
			ColorGradingHSLCurves.Instance.HSLcurve_Update(false);
		}

		private void MenuDeleteDot_Click(object sender, RoutedEventArgs e)
		{
			Dot        dd = (sender as MenuItem).DataContext as Dot;
			int index = DotsList.Items.IndexOf(dd);
			
			// IndexOf gives -1 when the Dot is no longer in the list, and then nothing is removed
			// or repainted.
			if(index != -1)
			{
				DotsList.Items.RemoveAt(index);
				Current.currentDragObject   = DragObject.None;
				ColorGradingHSLCurves.Instance.RePaint(Current.currentDragObject);
				ColorGradingHSLCurves.Instance.HSLcurve_Update(false);
			}
		}
	}
}
