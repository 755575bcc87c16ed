/*
 * Draws the Bezier tangent handles of the curve's control dots onto TangentLinesCanvas, turning
 * each dot's normalized position and handle offsets in DotsList.Items into pixel line segments.
 * PaintTangentLines picks one of two painters from Modes.currentMode. Both painters clear the
 * canvas and rebuild it completely, so each call replaces every earlier line. For each dot they
 * add a thick ColorBG path and then a thin TextColor path over the same segments, and
 * Current.currentLineSetting together with the dot's IsSelected flag decides which pairs show. The
 * painters read ActualWidth and ActualHeight, so the lines reflect the canvas size at the moment
 * of the call.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CalsaVel.Vegas.ColorGradingPanel.HSLCurves
{
    /// <summary>
    /// Interaction logic for TangentLinesControl.xaml
    /// </summary>
    public partial class TangentLinesControl : UserControl
    {
        public TangentLinesControl()
        {
            // Builds the XAML-defined tree, including TangentLinesCanvas and the ColorBG and
            // TextColor resources that the painters look up, so painting depends on this having
            // run.
            InitializeComponent();
        }

        #region Painting tangent lines
        /// <summary>
        /// Chooses a painter from the shared Modes.currentMode: the three Hv modes use wrap-around
        /// handles, and the Sv and Lv modes use finite ones. The checks are independent ifs, but a
        /// mode matches at most one group. For any mode outside these nine nothing runs, and the
        /// canvas keeps its previous lines.
        /// </summary>
        public void PaintTangentLines()
        {
            // if it's around the world
            if (Modes.currentMode == Mode.HvH ||
                Modes.currentMode == Mode.HvS ||
                Modes.currentMode == Mode.HvL)
            {
                PaintAroundTheWorldTangentLines();
            }
            // if it's from H or L to S
            if (Modes.currentMode == Mode.SvH ||
                Modes.currentMode == Mode.SvS ||
                Modes.currentMode == Mode.SvL)
            {
                PaintFiniteTangentLines();
            }
            // if it's from H or S to L
            if (Modes.currentMode == Mode.LvH ||
                Modes.currentMode == Mode.LvS ||
                Modes.currentMode == Mode.LvL)
            {
                PaintFiniteTangentLines();
            }
        }

        // for finite curves
        public void PaintFiniteTangentLines()
        {
            // Clearing first means each call rebuilds every path from the current dots instead of
            // stacking new lines on old ones; with no dots the loop does nothing and the canvas
            // stays empty.
            TangentLinesCanvas.Children.Clear();
            // Left, Top and the Bez offsets are fractions of the canvas, scaled here to pixels.
            // Horizontally the in-handle lies BezHIn to the left and the out-handle BezHOut to the
            // right. Vertically both offsets are added as they are, so their sign sets the
            // direction. For example, with width 200, Left 0.5, BezHIn 0.1 and BezHOut 0.15, xIn
            // is 100 - 20 = 80 and xOut is 100 + 30 = 130.
            for (int i = 0; i < DotsList.Items.Count; i++)
            {
                // in of the control dot
                double xIn = TangentLinesCanvas.ActualWidth * DotsList.Items[i].Left
                    - TangentLinesCanvas.ActualWidth * DotsList.Items[i].BezHIn;
                double yIn = TangentLinesCanvas.ActualHeight * DotsList.Items[i].Top
                    + TangentLinesCanvas.ActualHeight * DotsList.Items[i].BezVIn;
                // out of the control dot
                double xOut = TangentLinesCanvas.ActualWidth * DotsList.Items[i].Left
                    + TangentLinesCanvas.ActualWidth * DotsList.Items[i].BezHOut;
                double yOut = TangentLinesCanvas.ActualHeight * DotsList.Items[i].Top
                    + TangentLinesCanvas.ActualHeight * DotsList.Items[i].BezVOut;


                // adding linecolor
                Point Point1 = new Point(TangentLinesCanvas.ActualWidth * DotsList.Items[i].Left,
                    TangentLinesCanvas.ActualHeight * DotsList.Items[i].Top);
                Point PointIn = new Point(xIn, yIn);
                LineGeometry lineInFirst = new LineGeometry()
                {
                    StartPoint = Point1,
                    EndPoint = PointIn
                };

                Point PointOut = new Point(xOut, yOut);
                LineGeometry lineOutFirst = new LineGeometry()
                {
                    StartPoint = Point1,
                    EndPoint = PointOut
                };

                // The end dots get one handle each: the first dot (i == 0) draws no in-handle and
                // the last dot draws no out-handle, matching a curve that stops at its ends. With
                // a single dot both are skipped and the group stays empty, so that dot's paths
                // draw nothing.
                GeometryGroup myGeometryGroupFirst = new GeometryGroup();
                // if it's not the first dot
                if (i > 0)
                {
                    myGeometryGroupFirst.Children.Add(lineInFirst);
                }
                // if it's not the last dot
                if (i < DotsList.Items.Count - 1)
                {
                    myGeometryGroupFirst.Children.Add(lineOutFirst);
                }

                // This thick background-coloured path is added before the thin one, so the 1-pixel
                // line is drawn over it with a border one pixel wide on each side.
                Path firstLines = new Path();
                firstLines.Stroke = (SolidColorBrush)this.Resources["ColorBG"];
                firstLines.StrokeThickness = 3;
                firstLines.Data = myGeometryGroupFirst;
                // Each path carries its dot as DataContext, linking the drawn lines to the item
                // they came from.
                firstLines.DataContext = DotsList.Items[i];

                // Visibility is set in three steps, with later steps overriding earlier ones:
                // Smooth and Selected hide the pair, Normal shows it, and under Selected a dot
                // whose IsSelected is true is shown again. In Selected mode, therefore, only the
                // selected dots' handles appear; under any other setting the Path keeps WPF's
                // default, Visible.
                if (Current.currentLineSetting == LineSetting.Smooth || // on Smooth
                    Current.currentLineSetting == LineSetting.Selected) // on Selected
                {
                    firstLines.Visibility = Visibility.Hidden;
                }
                if (Current.currentLineSetting == LineSetting.Normal)
                {
                    firstLines.Visibility = Visibility.Visible;
                }
                if (DotsList.Items[i].IsSelected &&
                    Current.currentLineSetting == LineSetting.Selected) // on Selected
                {
                    firstLines.Visibility = Visibility.Visible;
                }

                TangentLinesCanvas.Children.Add(firstLines);
                
                //  adding text color

                // in of the control dot
                Point Point2 = new Point(TangentLinesCanvas.ActualWidth * DotsList.Items[i].Left,
                    TangentLinesCanvas.ActualHeight * DotsList.Items[i].Top);
                // The thin overlay builds its own LineGeometry objects with the same endpoints as
                // the thick layer, recomputing the start point from the same Left and Top.
                Point PointIn2 = new Point(xIn, yIn);
                LineGeometry lineInSecond = new LineGeometry()
                {
                    StartPoint = Point2,
                    EndPoint = PointIn2
                };

                // out of the control dot
                Point PointOut2 = new Point(xOut, yOut);
                LineGeometry lineOutSecond = new LineGeometry()
                {
                    StartPoint = Point2,
                    EndPoint = PointOut2
                };

                // Same end-dot rules as the thick path, so both layers of a dot cover identical
                // segments.
                GeometryGroup myGeometryGroupSecond = new GeometryGroup();
                // if it's not the first dot
                if (i > 0)
                {
                    myGeometryGroupSecond.Children.Add(lineInSecond);
                }
                // if it's not the last dot
                if (i < DotsList.Items.Count - 1)
                {
                    myGeometryGroupSecond.Children.Add(lineOutSecond);
                }

                Path secondLines = new Path();
                secondLines.Stroke = (SolidColorBrush)this.Resources["TextColor"];
                secondLines.StrokeThickness = 1;
                secondLines.Data = myGeometryGroupSecond;
                secondLines.DataContext = DotsList.Items[i];

                // Unlocked dots get a dashed overlay and locked dots a solid one. Dash values
                // count in multiples of StrokeThickness, so at thickness 1 this gives 3 pixels
                // drawn and 2 pixels of gap.
                if (!DotsList.Items[i].IsLocked)
                {
                    DoubleCollection dashes = new DoubleCollection();
                    dashes.Add(3);
                    dashes.Add(2);
                    secondLines.StrokeDashArray = dashes;
                }

                // Same visibility rules as the thick path, so the two layers of a dot are shown or
                // hidden together.
                if (Current.currentLineSetting == LineSetting.Smooth || // on Smooth
                    Current.currentLineSetting == LineSetting.Selected) // on Selected
                {
                    secondLines.Visibility = Visibility.Hidden;
                }
                if (Current.currentLineSetting == LineSetting.Normal)
                {
                    secondLines.Visibility = Visibility.Visible;
                }
                if (DotsList.Items[i].IsSelected &&
                    Current.currentLineSetting == LineSetting.Selected) // on Selected
                {
                    secondLines.Visibility = Visibility.Visible;
                }

                // Added after the thick path, so it sits above it in z-order.
                TangentLinesCanvas.Children.Add(secondLines);
            }
        }

        // for infinite curves, which span all around the color color wheel
        public void PaintAroundTheWorldTangentLines()
        {
            // Same rebuild as the finite painter: clear the canvas, then add two paths per dot in
            // the same order.
            TangentLinesCanvas.Children.Clear();
            for (int i = 0; i < DotsList.Items.Count; i++)
            {
                // in of the control dot
                double xIn = TangentLinesCanvas.ActualWidth * DotsList.Items[i].Left
                    - TangentLinesCanvas.ActualWidth * DotsList.Items[i].BezHIn;
                double yIn = TangentLinesCanvas.ActualHeight * DotsList.Items[i].Top
                    + TangentLinesCanvas.ActualHeight * DotsList.Items[i].BezVIn;
                // out of the control dot
                double xOut = TangentLinesCanvas.ActualWidth * DotsList.Items[i].Left
                    + TangentLinesCanvas.ActualWidth * DotsList.Items[i].BezHOut;
                double yOut = TangentLinesCanvas.ActualHeight * DotsList.Items[i].Top
                    + TangentLinesCanvas.ActualHeight * DotsList.Items[i].BezVOut;


                // adding linecolor
                Point Point1 = new Point(TangentLinesCanvas.ActualWidth * DotsList.Items[i].Left,
                    TangentLinesCanvas.ActualHeight * DotsList.Items[i].Top);
                Point PointIn = new Point(xIn, yIn);
                LineGeometry lineInFirst = new LineGeometry()
                {
                    StartPoint = Point1,
                    EndPoint = PointIn
                };

                Point PointOut = new Point(xOut, yOut);
                LineGeometry lineOutFirst = new LineGeometry()
                {
                    StartPoint = Point1,
                    EndPoint = PointOut
                };

                // On the wrap-around curve every dot has neighbours on both sides, so the first
                // and last dots also get both handles, with no index checks, unlike the finite
                // painter.
                GeometryGroup myGeometryGroupFirst = new GeometryGroup();
                myGeometryGroupFirst.Children.Add(lineInFirst);
                myGeometryGroupFirst.Children.Add(lineOutFirst);

                Path firstLines = new Path();
                firstLines.Stroke = (SolidColorBrush)this.Resources["ColorBG"];
                firstLines.StrokeThickness = 3;
                firstLines.Data = myGeometryGroupFirst;
                firstLines.DataContext = DotsList.Items[i];

                if (Current.currentLineSetting == LineSetting.Smooth || // on Smooth
                    Current.currentLineSetting == LineSetting.Selected) // on Selected
                {
                    firstLines.Visibility = Visibility.Hidden;
                }
                if (Current.currentLineSetting == LineSetting.Normal)
                {
                    firstLines.Visibility = Visibility.Visible;
                }
                if (DotsList.Items[i].IsSelected &&
                    Current.currentLineSetting == LineSetting.Selected) // on Selected
                {
                    firstLines.Visibility = Visibility.Visible;
                }

                TangentLinesCanvas.Children.Add(firstLines);

                //  adding text color

                // in of the control dot
                Point Point2 = new Point(TangentLinesCanvas.ActualWidth * DotsList.Items[i].Left,
                    TangentLinesCanvas.ActualHeight * DotsList.Items[i].Top);
                Point PointIn2 = new Point(xIn, yIn);
                LineGeometry lineInSecond = new LineGeometry()
                {
                    StartPoint = Point2,
                    EndPoint = PointIn2
                };

                // out of the control dot
                Point PointOut2 = new Point(xOut, yOut);
                LineGeometry lineOutSecond = new LineGeometry()
                {
                    StartPoint = Point2,
                    EndPoint = PointOut2
                };

                // Both handles again, matching the thick layer above.
                GeometryGroup myGeometryGroupSecond = new GeometryGroup();
                myGeometryGroupSecond.Children.Add(lineInSecond);
                myGeometryGroupSecond.Children.Add(lineOutSecond);

                Path secondLines = new Path();
                secondLines.Stroke = (SolidColorBrush)this.Resources["TextColor"];
                secondLines.StrokeThickness = 1;
                secondLines.Data = myGeometryGroupSecond;
                secondLines.DataContext = DotsList.Items[i];

                // Same dash rule as the finite painter: the line is solid only when the dot is
                // locked.
                if (!DotsList.Items[i].IsLocked)
                {
                    DoubleCollection dashes = new DoubleCollection();
                    dashes.Add(3);
                    dashes.Add(2);
                    secondLines.StrokeDashArray = dashes;
                }

                if (Current.currentLineSetting == LineSetting.Smooth || // on Smooth
                    Current.currentLineSetting == LineSetting.Selected) // on Selected
                {
                    secondLines.Visibility = Visibility.Hidden;
                }
                if (Current.currentLineSetting == LineSetting.Normal)
                {
                    secondLines.Visibility = Visibility.Visible;
                }
                // Under Selected, a selected dot overrides the earlier hide step, as in the finite
                // painter.
                if (DotsList.Items[i].IsSelected &&
                    Current.currentLineSetting == LineSetting.Selected) // on Selected
                {
                    secondLines.Visibility = Visibility.Visible;
                }

                TangentLinesCanvas.Children.Add(secondLines);
            }
        }
        #endregion
    }
}
