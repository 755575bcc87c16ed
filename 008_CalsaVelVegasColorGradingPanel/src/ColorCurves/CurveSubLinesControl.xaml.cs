/*
 * Draws the inactive colour curves of the curve editor as Bezier paths on LinesCanvas, and turns a
 * click on one of them into a switch of the active curve. PaintLines clears the canvas and draws
 * each curve as one segment per dot, or as a default diagonal when its list is empty. Blue, green
 * and red are drawn only when their checkbox on ColorGradingColorCurves.Instance is checked; white
 * is always drawn. Each segment is a pair of Paths: a wide transparent one that takes the mouse
 * and a thin coloured one that ignores hit testing. The hover handlers swap the global cursor, and
 * the click handler makes that curve current in the shared CurveModes and CurveCurrent state, then
 * asks the panel to repaint.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace CalsaVel.Vegas.ColorGradingPanel.ColorCurves
{
    /// <summary>
    /// Interaktionslogik für CurveSubLinesControl.xaml
    /// </summary>
    public partial class CurveSubLinesControl : UserControl
	{
		public CurveSubLinesControl()
		{
			InitializeComponent();
		}

        /// <summary>
        /// Children are added in the order blue, green, red, white, so the white curve lies on top
        /// of the others. The curve named by CurveModes.currentMode is skipped whatever its
        /// checkbox says.
        /// </summary>
        public void PaintLines ()
		{
			// Clearing first makes every call rebuild the whole canvas; without it old paths and
			// their handlers would pile up on each repaint.
			LinesCanvas.Children.Clear();

			if (ColorGradingColorCurves.Instance.BChecked.IsChecked == true)
			{
				if (CurveModes.currentMode != CurveMode.Bcurve)
				{
					// A list with at least one dot is drawn from its dots; an empty list falls
					// back to the default diagonal.
					if (CurveModes.BcurveList.Count >= 1)
					{
						PaintInbetweenLines(CurveModes.BcurveList, CurveMode.Bcurve);
					}
					else
					{
						PaintDefaultLine(CurveMode.Bcurve);
					}
				}
			}
			if (ColorGradingColorCurves.Instance.GChecked.IsChecked == true)
			{
				if (CurveModes.currentMode != CurveMode.Gcurve)
				{
					if (CurveModes.GcurveList.Count >= 1)
					{
						PaintInbetweenLines(CurveModes.GcurveList, CurveMode.Gcurve);
					}
					else
					{
						PaintDefaultLine(CurveMode.Gcurve);
					}
				}
			}
			if (ColorGradingColorCurves.Instance.RChecked.IsChecked == true)
			{
				if (CurveModes.currentMode != CurveMode.Rcurve)
				{
					if (CurveModes.RcurveList.Count >= 1)
					{
						PaintInbetweenLines(CurveModes.RcurveList, CurveMode.Rcurve);
					}
					else
					{
						PaintDefaultLine(CurveMode.Rcurve);
					}
				}
			}
			if (CurveModes.currentMode != CurveMode.Wcurve)
			{
				if (CurveModes.WcurveList.Count >= 1)
				{
					PaintInbetweenLines(CurveModes.WcurveList, CurveMode.Wcurve);
				}
				else
				{
					PaintDefaultLine(CurveMode.Wcurve);
				}
			}
		}

        /// <summary>
        /// Every coordinate scales ActualWidth and ActualHeight, so before the canvas has been laid
        /// out they are all zero and the line collapses onto the origin.
        /// </summary>
        private void PaintDefaultLine(CurveMode curve)
		{
			double StartDotX = LinesCanvas.ActualWidth * 0;
			// Canvas Y grows downward, so the start sits bottom-left and the end top-right.
			double StartDotY = LinesCanvas.ActualHeight * 1;
            double EndDotX = LinesCanvas.ActualWidth * 1;
            double EndDotY = LinesCanvas.ActualHeight * 0;
            double In1DotX = LinesCanvas.ActualWidth * 0.25;
            double In1DotY = LinesCanvas.ActualHeight * 0.25;
            double Out1DotX = LinesCanvas.ActualWidth * 0.25;
            double Out1DotY = LinesCanvas.ActualHeight * 0.25;

            Point StartPoint = new Point(StartDotX, StartDotY);
			// Both handles lie on the diagonal, so the Bezier draws a straight line: on a 200 by
			// 100 canvas the start is (0,100), the handles (50,75) and (150,25), and the end
			// (200,0).
			Point HandlePointInTemp = new Point(StartDotX + In1DotX , StartDotY - In1DotY );
			Point HandlePointOutTemp = new Point(EndDotX - Out1DotX , EndDotY + Out1DotY);
			Point EndPoint = new Point(EndDotX, EndDotY);
			//Set up a path object containing the geometry for the curve 
			PathFigure myPathFigure = new PathFigure();
			BezierSegment myBezierSegment = new BezierSegment();
			myPathFigure.StartPoint = StartPoint;
			myBezierSegment.Point1 = HandlePointInTemp;
			myBezierSegment.Point2 = HandlePointOutTemp;
			myBezierSegment.Point3 = EndPoint;
			PathSegmentCollection mySegmentCollection = new PathSegmentCollection { myBezierSegment };
			myPathFigure.Segments = mySegmentCollection;
			PathFigureCollection myPathFigureCollection = new PathFigureCollection { myPathFigure };
			PathGeometry myPathGeometry = new PathGeometry();
			myPathGeometry.Figures = myPathFigureCollection;

			// A transparent brush, unlike a null one, still takes hit tests in WPF, so this
			// 10-pixel stroke is a wide invisible target over the thin line. Tag -1 marks the
			// default line, where segment paths carry a dot index.
			Path invisPath = new Path
			{
				Stroke = new SolidColorBrush(Colors.Transparent),
				StrokeThickness = 10,
				Data = myPathGeometry,
				Tag = -1
			};
			invisPath.MouseEnter += delegate (object o, System.Windows.Input.MouseEventArgs s)
			{
				this.OverLine(o, s);
			};
			invisPath.MouseLeave += delegate (object o, System.Windows.Input.MouseEventArgs s)
			{
				this.LeaveLine(o, s);
			};

			invisPath.MouseDown += delegate (object o, System.Windows.Input.MouseButtonEventArgs s)
			{
				// The delegate captures the curve argument, so a click knows which colour's line
				// was hit.
				this.AddDot(o, s, curve);
			};
			invisPath.Data = myPathGeometry;
			LinesCanvas.Children.Add(invisPath);


			// Das normale visuale Element

			PathFigure myPathFigure2 = new PathFigure();
			// The visible line gets its own geometry objects, built from the same four points.
			BezierSegment myBezierSegment2 = new BezierSegment();
			myPathFigure2.StartPoint = StartPoint;
			myBezierSegment2.Point1 = HandlePointInTemp;
			myBezierSegment2.Point2 = HandlePointOutTemp;
			myBezierSegment2.Point3 = EndPoint;
			PathSegmentCollection mySegmentCollection2 = new PathSegmentCollection();
			mySegmentCollection2.Add(myBezierSegment2);
			myPathFigure2.Segments = mySegmentCollection2;
			PathFigureCollection myPathFigureCollection2 = new PathFigureCollection();
			myPathFigureCollection2.Add(myPathFigure2);
			PathGeometry myPathGeometry2 = new PathGeometry();
			myPathGeometry2.Figures = myPathFigureCollection2;

			Path myPath = new Path();
            // Default lines use named dark colours at half opacity, while drawn segments use
            // full-opacity RGB values.
            if (curve == CurveMode.Wcurve) myPath.Stroke = new SolidColorBrush(Colors.Gray);
            if (curve == CurveMode.Rcurve) myPath.Stroke = new SolidColorBrush(Colors.DarkRed);
            if (curve == CurveMode.Gcurve) myPath.Stroke = new SolidColorBrush(Colors.DarkGreen);
            if (curve == CurveMode.Bcurve) myPath.Stroke = new SolidColorBrush(Colors.DarkBlue);

            myPath.StrokeThickness = 1;
			myPath.Data = myPathGeometry2;
			// With hit testing off, mouse events fall through to the invisible path beneath.
			myPath.IsHitTestVisible = false;
            myPath.Opacity = 0.5;

            LinesCanvas.Children.Add(myPath);
		}

		/// <summary>
		/// Draws one cubic Bezier per dot, from dot i to dot i+1, with Left, Top and the handle
		/// offsets taken as fractions of the canvas size. The eight coordinates live outside the
		/// loop, so a value not set in a pass keeps the one from the pass before.
		/// </summary>
		private void PaintInbetweenLines(System.Collections.ObjectModel.ObservableCollection<CurveDot> CurveList, CurveMode curve)
		{
			double StartDotX = 0;
			double StartDotY = 0;
			double EndDotX = 0;
			double EndDotY = 0;
			double In1DotX = 0;
			double In1DotY = 0;
			double Out1DotX = 0;
			double Out1DotY = 0;

			for (int i = 0; i < (CurveList.Count); i++)
			{
				if (i >= 0)
				{
					StartDotX = LinesCanvas.ActualWidth * CurveList[i].Left;
					StartDotY = LinesCanvas.ActualHeight * CurveList[i].Top;
				}
				// The end point and its incoming handle come from the next dot, which exists only
				// before the last index.
				if (i < CurveList.Count - 1)
				{
					if (i >= 0)
					{
						EndDotX = LinesCanvas.ActualWidth * CurveList[i + 1].Left;
						EndDotY = LinesCanvas.ActualHeight * CurveList[i + 1].Top;
					}
				}
				if (i >= 0)
				{
					In1DotX = LinesCanvas.ActualWidth * CurveList[i].BezHOut;
					In1DotY = LinesCanvas.ActualHeight * CurveList[i].BezVOut;
				}
				if (i < CurveList.Count - 1)
					if (i >= 0)
					{
						Out1DotX = LinesCanvas.ActualWidth * CurveList[i + 1].BezHIn;
						Out1DotY = LinesCanvas.ActualHeight * CurveList[i + 1].BezVIn;
					}
				// On the last dot, the end still holds this dot's position from the previous pass,
				// and with all handles zeroed the segment collapses to a point.
				if (i == CurveList.Count - 1)
				{
					In1DotX = 0;
					In1DotY = 0;
					Out1DotX = 0;
					Out1DotY = 0;
                }

                Point StartPoint = new Point(StartDotX, StartDotY);
                // The outgoing handle adds both offsets to the start, while the incoming handle
                // subtracts its horizontal offset from the end and adds its vertical one. On a 200
                // by 100 canvas, a dot at (0.1, 0.9) with BezHOut 0.05 and BezVOut -0.1, followed
                // by a dot at (0.5, 0.5) with BezHIn 0.05 and BezVIn 0.1, gives start (20,90),
                // handles (30,80) and (90,60), and end (100,50).
                Point HandlePointInTemp = new Point(StartDotX + In1DotX, StartDotY + In1DotY);
                Point HandlePointOutTemp = new Point(EndDotX - Out1DotX, EndDotY + Out1DotY);
                Point EndPoint = new Point(EndDotX, EndDotY);

                //Set up a path object containing the geometry for the curve 
                PathFigure myPathFigure = new PathFigure();
				BezierSegment myBezierSegment = new BezierSegment();
				myPathFigure.StartPoint = StartPoint;
				myBezierSegment.Point1 = HandlePointInTemp;
				myBezierSegment.Point2 = HandlePointOutTemp;
				myBezierSegment.Point3 = EndPoint;
				PathSegmentCollection mySegmentCollection = new PathSegmentCollection { myBezierSegment };
				myPathFigure.Segments = mySegmentCollection;
				PathFigureCollection myPathFigureCollection = new PathFigureCollection { myPathFigure };
				PathGeometry myPathGeometry = new PathGeometry { Figures = myPathFigureCollection };

				// Tag is i + 1, the index of this segment's end dot in CurveList.
				Path invisPath = new Path
				{
					Stroke = new SolidColorBrush(Colors.Transparent),
					StrokeThickness = 10,
					Data = myPathGeometry,
					Tag = i + 1
				};
				invisPath.MouseEnter += delegate (object o, System.Windows.Input.MouseEventArgs s)
				{
					this.OverLine(o, s);
				};
				invisPath.MouseLeave += delegate (object o, System.Windows.Input.MouseEventArgs s)
				{
					this.LeaveLine(o, s);
				};

				invisPath.MouseDown += delegate (object o, System.Windows.Input.MouseButtonEventArgs s)
				{
					this.AddDot(o, s, curve);
				};
				LinesCanvas.Children.Add(invisPath);


				// Das normale visuale Element

				PathFigure myPathFigure2 = new PathFigure();
				BezierSegment myBezierSegment2 = new BezierSegment();
				myPathFigure2.StartPoint = StartPoint;
				myBezierSegment2.Point1 = HandlePointInTemp;
				myBezierSegment2.Point2 = HandlePointOutTemp;
				myBezierSegment2.Point3 = EndPoint;
				PathSegmentCollection mySegmentCollection2 = new PathSegmentCollection();
				mySegmentCollection2.Add(myBezierSegment2);
				myPathFigure2.Segments = mySegmentCollection2;
				PathFigureCollection myPathFigureCollection2 = new PathFigureCollection();
				myPathFigureCollection2.Add(myPathFigure2);
				PathGeometry myPathGeometry2 = new PathGeometry();
				myPathGeometry2.Figures = myPathFigureCollection2;

				Path myPath = new Path();
                // Segment colours are fixed RGB triples per curve, with grey for the white curve.
                if (curve == CurveMode.Wcurve) myPath.Stroke = new SolidColorBrush(Color.FromRgb(128, 128, 128));
                if (curve == CurveMode.Rcurve) myPath.Stroke = new SolidColorBrush(Color.FromRgb(192, 64, 64));
                if (curve == CurveMode.Gcurve) myPath.Stroke = new SolidColorBrush(Color.FromRgb(64, 192, 64));
                if (curve == CurveMode.Bcurve) myPath.Stroke = new SolidColorBrush(Color.FromRgb(64, 64, 192));

                myPath.StrokeThickness = 1;
				myPath.Data = myPathGeometry2;
				myPath.IsHitTestVisible = false;
				LinesCanvas.Children.Add(myPath);
			}
		}


        private void OverLine(object o, System.Windows.Input.MouseEventArgs s)
        {
			// OverrideCursor applies to the whole application, so the hand shows wherever the
			// pointer goes until LeaveLine clears it.
			System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Hand;
        }
        private void LeaveLine(object o, System.Windows.Input.MouseEventArgs s)
        {
			// Null removes the override, so each element's own cursor shows again.
			System.Windows.Input.Mouse.OverrideCursor = null;
        }
        /// <summary>
        /// Ignores the click position and the sender; it only makes the clicked curve the active
        /// one. Setting currentMode also means the next PaintLines leaves that curve off this
        /// canvas.
        /// </summary>
        private void AddDot(object o, System.Windows.Input.MouseButtonEventArgs s, CurveMode curve)
        {
			if (curve == CurveMode.Wcurve)
			{
				CurveCurrent.currentCurveLineSetting = CurveModes.WcurveCurveLineSetting;
				CurveModes.currentMode = CurveMode.Wcurve;

				// The dot list shown for editing switches to this curve's collection.
				CurveDotsList.Items = CurveModes.WcurveList;

			}
			if (curve == CurveMode.Rcurve)
			{
				CurveCurrent.currentCurveLineSetting = CurveModes.RcurveCurveLineSetting;
				CurveModes.currentMode = CurveMode.Rcurve;

				CurveDotsList.Items = CurveModes.RcurveList;
			}
			if (curve == CurveMode.Gcurve)
			{
				CurveCurrent.currentCurveLineSetting = CurveModes.GcurveCurveLineSetting;
				CurveModes.currentMode = CurveMode.Gcurve;

				CurveDotsList.Items = CurveModes.GcurveList;
			}
			if (curve == CurveMode.Bcurve)
			{
				CurveCurrent.currentCurveLineSetting = CurveModes.BcurveCurveLineSetting;
				CurveModes.currentMode = CurveMode.Bcurve;

				CurveDotsList.Items = CurveModes.BcurveList;
			}
			// RePaint runs after all shared state has been switched, so it sees the new current
			// curve; DragObject.None passes no dragged item.
			ColorGradingColorCurves.Instance.RePaint(DragObject.None);
		}
	}
}
