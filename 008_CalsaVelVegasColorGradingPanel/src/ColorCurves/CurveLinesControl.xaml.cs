/*
 * Draws the current channel's color curve as cubic Bezier segments on LinesCanvas, and turns a
 * left double-click on the curve into a new curve point. PaintLines clears the canvas, then draws
 * either one default curve when CurveDotsList is empty or one segment per point through
 * PaintInbetweenLines. Each segment is a stack of three paths that share one shape: a wide
 * transparent path that takes mouse input, a 3px background stroke, and a 1px colored stroke.
 * Point positions (Left, Top) and handle lengths (BezHIn, BezVIn, BezHOut, BezVOut) are fractions
 * of the canvas and are scaled by ActualWidth and ActualHeight when drawn. The transparent path's
 * Tag carries the index that AddDot uses to insert a point. After that, AddDot asks
 * ColorGradingColorCurves.Instance to repaint and update the curve.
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
    /// Interaction logic for CurveLinesControl.xaml
    /// </summary>
    public partial class CurveLinesControl : UserControl
    {
        public CurveLinesControl()
        {
            InitializeComponent();
        }

        public static double barrier = 0.01;

        public void PaintLines()
        {
            // Every call rebuilds all paths and their handlers from scratch, so the old ones must
            // be removed first or they would pile up on the canvas.
            LinesCanvas.Children.Clear();

            if (CurveDotsList.Items.Count >= 1)
            {
                PaintInbetweenLines();
            }
            else
            {
                PaintDefaultLine();
            }
        }

        private void PaintDefaultLine()
        {
            // The default curve runs from the bottom-left corner to the top-right corner, because
            // WPF y grows downward. With a 200x100 canvas the points are start (0,100), control1
            // (50,75), control2 (150,25) and end (200,0). All four lie on the diagonal, so the
            // curve draws as a straight line.
            double firstX = LinesCanvas.ActualWidth * 0d;
            double firstY = LinesCanvas.ActualHeight * 1d;
            double secondX = LinesCanvas.ActualWidth * 1d;
            double secondY = LinesCanvas.ActualHeight * 0d;
            double tangent1x = LinesCanvas.ActualWidth * 0.25d;
            double tangent1y = LinesCanvas.ActualHeight * 0.25d;
            double tangent2x = LinesCanvas.ActualWidth * 0.25d;
            double tangent2y = LinesCanvas.ActualHeight * 0.25d;

            System.Windows.Point startPoint = new System.Windows.Point(firstX, firstY);
            System.Windows.Point controlPoint1 = new System.Windows.Point(firstX + tangent1x, firstY - tangent1y);
            System.Windows.Point controlPoint2 = new System.Windows.Point(secondX - tangent2x, secondY + tangent2y);
            System.Windows.Point endPoint = new System.Windows.Point(secondX, secondY);

            // Create path geometry for the clickable line
            System.Windows.Media.PathFigure pathFigure = new System.Windows.Media.PathFigure();
            System.Windows.Media.BezierSegment bezierSegment = new System.Windows.Media.BezierSegment();
            pathFigure.StartPoint = startPoint;
            bezierSegment.Point1 = controlPoint1;
            bezierSegment.Point2 = controlPoint2;
            bezierSegment.Point3 = endPoint;
            pathFigure.Segments = new System.Windows.Media.PathSegmentCollection() { bezierSegment };
            PathFigureCollection pathFigureCollection = new PathFigureCollection() { pathFigure };
            PathGeometry pathGeometry = new PathGeometry() { Figures = pathFigureCollection };

            // l1 = clickable line
            Path l1 = new Path() { Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent), StrokeThickness = 10, Data = pathGeometry, Tag = -1 };
            // A transparent stroke is still hit-testable in WPF. This 10px path gives a wide
            // target for hover and clicks while staying invisible.
            l1.MouseEnter += new MouseEventHandler((object o, MouseEventArgs s) => { OverLine(o, s); });
            l1.MouseLeave += new MouseEventHandler((object o, MouseEventArgs s) => { LeaveLine(o, s); });
            l1.MouseDown += new MouseButtonEventHandler((object o, MouseButtonEventArgs s) => { AddDot(o, s); });
            LinesCanvas.Children.Add(l1);

            // The background line
            PathGeometry backgroundPathGeometry = CreatePathGeometry(startPoint, controlPoint1, controlPoint2, endPoint);
            // The visible strokes are added above the hit path and are not hit-testable, so mouse
            // events pass through them to the transparent path underneath.
            Path l0 = new Path() { Stroke = (SolidColorBrush)Resources["ColorBG"], StrokeThickness = 3, Data = backgroundPathGeometry, IsHitTestVisible = false };
            LinesCanvas.Children.Add(l0);

            // The Bezier Curve
            PathGeometry curvePathGeometry = CreatePathGeometry(startPoint, controlPoint1, controlPoint2, endPoint);
            // The default curve takes the fully saturated colors from GetLineCurveColor. Segments
            // drawn between points use the lighter tints from GetLineColor instead.
            Path l2 = new Path() { Stroke = GetLineCurveColor(CurveModes.currentMode), StrokeThickness = 1, Data = curvePathGeometry, IsHitTestVisible = false };
            LinesCanvas.Children.Add(l2);
        }
        /// <summary>
        /// Wraps one cubic Bezier segment in a single figure, so each returned geometry is its own
        /// independent object.
        /// </summary>
        private PathGeometry CreatePathGeometry(System.Windows.Point start, System.Windows.Point control1, System.Windows.Point control2, System.Windows.Point end)
        {
            PathFigure pathFigure = new PathFigure() { StartPoint = start };
            BezierSegment bezierSegment = new BezierSegment() { Point1 = control1, Point2 = control2, Point3 = end };
            pathFigure.Segments = new PathSegmentCollection() { bezierSegment };
            return new PathGeometry() { Figures = new PathFigureCollection() { pathFigure } };
        }
        /// <summary>
        /// Unknown modes get a transparent brush, so nothing visible is drawn for them.
        /// </summary>
        private System.Windows.Media.SolidColorBrush GetLineCurveColor(CurveMode mode)
        {
            switch (mode)
            {
                case CurveMode.Wcurve:
                    return new SolidColorBrush(Colors.White);
                case CurveMode.Rcurve:
                    return new SolidColorBrush(Colors.Red);
                case CurveMode.Gcurve:
                    return new SolidColorBrush(Colors.Green);
                case CurveMode.Bcurve:
                    return new SolidColorBrush(Colors.Blue);
                default:
                    return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent);
            }
        }
        /// <summary>
        /// Segment i runs from point i to point i+1. Its first control point is point i pushed by
        /// its out-handle, and its second is point i+1 pulled left by its in-handle. Both vertical
        /// handle values are added, so a positive value moves a control point down. Example with a
        /// 200x100 canvas: point 0 at (0,1) with BezHOut 0.1 and point 1 at (0.5,0.5) with BezHIn
        /// 0.1, both vertical handles 0, give start (0,100), control1 (20,100), control2 (80,50)
        /// and end (100,50).
        /// </summary>
        public void PaintInbetweenLines()
        {
            // The variables live outside the loop, but each pass either assigns them or overwrites
            // them in the last-point branch.
            double firstX = 0d, firstY = 0d, secondX = 0d, secondY = 0d, tangent1x = 0d, tangent1y = 0d, tangent2x = 0d, tangent2y = 0d;
            for (int i = 0; i < CurveDotsList.Items.Count; i++)
            {
                if (i >= 0)
                {
                    firstX = LinesCanvas.ActualWidth * CurveDotsList.Items[i].Left;
                    firstY = LinesCanvas.ActualHeight * CurveDotsList.Items[i].Top;
                }
                // The last point has no successor. secondX and secondY are set to the last point
                // itself further down, so its segment has zero length.
                if (i < CurveDotsList.Items.Count - 1 && i >= 0)
                {
                    secondX = LinesCanvas.ActualWidth * CurveDotsList.Items[i + 1].Left;
                    secondY = LinesCanvas.ActualHeight * CurveDotsList.Items[i + 1].Top;
                }

                if (i >= 0)
                {
                    tangent1x = LinesCanvas.ActualWidth * (CurveDotsList.Items[i].BezHOut);
                    tangent1y = LinesCanvas.ActualHeight * (CurveDotsList.Items[i].BezVOut);
                }
                if (i < CurveDotsList.Items.Count - 1 && i >= 0)
                {
                    tangent2x = LinesCanvas.ActualWidth * (CurveDotsList.Items[i + 1].BezHIn);
                    tangent2y = LinesCanvas.ActualHeight * (CurveDotsList.Items[i + 1].BezVIn);
                }

                if (i == CurveDotsList.Items.Count - 1)
                {
                    secondX = firstX;
                    secondY = firstY;
                    tangent1x = 0;
                    tangent1y = 0;
                    tangent2x = 0;
                    tangent2y = 0;
                }
                System.Windows.Point startPoint = new System.Windows.Point(firstX, firstY);
                System.Windows.Point controlPoint1 = new System.Windows.Point(firstX + tangent1x, firstY + tangent1y);
                System.Windows.Point controlPoint2 = new System.Windows.Point(secondX - tangent2x, secondY + tangent2y);
                System.Windows.Point endPoint = new System.Windows.Point(secondX, secondY);

                System.Windows.Media.PathFigure pathFigure = new System.Windows.Media.PathFigure();
                System.Windows.Media.BezierSegment bezierSegment = new System.Windows.Media.BezierSegment();
                pathFigure.StartPoint = startPoint;
                bezierSegment.Point1 = controlPoint1;
                bezierSegment.Point2 = controlPoint2;
                bezierSegment.Point3 = endPoint;
                pathFigure.Segments = new System.Windows.Media.PathSegmentCollection() { bezierSegment };
                PathFigureCollection pathFigureCollection = new System.Windows.Media.PathFigureCollection() { pathFigure };
                PathGeometry pathGeometry = new PathGeometry() { Figures = pathFigureCollection };

                // l1 = clickable line
                Path l1 = new Path() { Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent), StrokeThickness = 10, Data = pathGeometry, Tag = i + 1 };
                // Tag is i+1, which is the list index a point inserted on this segment takes:
                // right after point i and before point i+1.
                l1.MouseEnter += new MouseEventHandler((object o, MouseEventArgs s) => { OverLine(o, s); });
                l1.MouseLeave += new MouseEventHandler((object o, MouseEventArgs s) => { LeaveLine(o, s); });
                l1.MouseDown += new MouseButtonEventHandler((object o, MouseButtonEventArgs s) => { AddDot(o, s); });
                LinesCanvas.Children.Add(l1);

                // The background and colored strokes reuse the hit path's geometry, so all three
                // layers keep exactly the same shape.
                Path l0 = CreatePath(pathGeometry, (SolidColorBrush)Resources["ColorBG"], 3);
                l0.IsHitTestVisible = false;
                LinesCanvas.Children.Add(l0);

                // These are lighter tints, for example (255,144,144) for red, unlike the saturated
                // default curve.
                System.Windows.Media.SolidColorBrush lineColor = GetLineColor(CurveModes.currentMode);
                Path l2 = CreatePath(pathGeometry, lineColor, 1);
                l2.IsHitTestVisible = false;
                LinesCanvas.Children.Add(l2);
            }
        }
        private Path CreatePath(PathGeometry geometry, SolidColorBrush strokeColor, double strokeThickness)
        {
            return new Path() { Stroke = strokeColor, StrokeThickness = strokeThickness, Data = geometry };
        }
        /// <summary>
        /// Unknown modes return transparent, so the segment is drawn with no visible color.
        /// </summary>
        private System.Windows.Media.SolidColorBrush GetLineColor(CurveMode mode)
        {
            switch (mode)
            {
                case CurveMode.Wcurve:
                    return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255));
                case CurveMode.Rcurve:
                    return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 144, 144));
                case CurveMode.Gcurve:
                    return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(144, 255, 144));
                case CurveMode.Bcurve:
                    return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(144, 144, 255));
                default:
                    return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent);
            }
        }
        /// <summary>
        /// Mouse.OverrideCursor applies to the whole application, so LeaveLine must set it back to
        /// null.
        /// </summary>
        private void OverLine(object o, MouseEventArgs s)
        {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Cross;
        }
        private void LeaveLine(object o, MouseEventArgs s)
        {
            Mouse.OverrideCursor = null;
        }
        /// <summary>
        /// Only a left double-click acts. itemIndex comes from the clicked path's Tag, which is the
        /// insertion slot set when the line was painted.
        /// </summary>
        private void AddDot(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && e.ClickCount == 2)
            {
                Path path = sender as Path;
                int itemIndex = Convert.ToInt32(path.Tag);
// Left double click adds a point at the clicked position

        System.Windows.Point point = e.GetPosition(LinesCanvas);

        // Normalize x and y to the range that can be added regardless of actual coordinates
        System.Windows.Point dotCoords = point;
        // The click is turned into canvas fractions so it matches the Left and Top values. For
        // example, x = 50 on a 200-wide canvas gives 0.25.
        double currL = dotCoords.X / LinesCanvas.ActualWidth;
        double currT = dotCoords.Y / LinesCanvas.ActualHeight;

        double maxInTang, maxOutTang;
		ColorGradingColorCurves.Instance.GetmaxInOut(currL, itemIndex, LinesCanvas.ActualWidth, out maxInTang, out maxOutTang);

        // prev is the point before the slot and next is the point currently in it. A new point is
        // only created when both exist.
        CurveDot prevControlPoint = itemIndex > 0 ? CurveDotsList.Items[itemIndex - 1] : null;
        CurveDot nextControlPoint = itemIndex < CurveDotsList.Items.Count ? CurveDotsList.Items[itemIndex] : null;


        // Ensure both previous and next control points are found
        if (prevControlPoint != null && nextControlPoint != null)
        {
            // Calculate the parameter t for cubic Bezier curve interpolation
            double parameterT = ComputeParameterT(currL, prevControlPoint.Left, nextControlPoint.Left);

            // Create new control point at the clicked position
            CurveDot newControlPoint = new CurveDot()
            {
                Left = currL,
                Top = currT,
                IsSelected = true,
                IsLocked = true
            };

            // Compute bezier handle values based on distances
            newControlPoint.BezHIn = (nextControlPoint.Left - currL)/2;
            // Each in-handle is half the gap to the next point, and each out-handle is half the
            // gap from the previous point. The vertical forms reduce to (currT - next.Top)/2 and
            // (currT - prev.Top)/2. Example with prev (0,1), next (1,0) and a click at (0.5,0.5):
            // BezHIn = 0.25, BezVIn = 0.25, BezHOut = 0.25, BezVOut = -0.25.
            newControlPoint.BezVIn = (1-nextControlPoint.Top - (1-currT))/2;
            newControlPoint.BezHOut  = -1*((prevControlPoint.Left - currL)/2);
            newControlPoint.BezVOut = (1-prevControlPoint.Top - (1-currT))/2;

            // Insert the new control point into the list
            CurveDotsList.Items.Insert(itemIndex, newControlPoint);

            // Adjust tangents for adjacent points
            AdjustTangentsForAdjacentPoints(prevControlPoint, newControlPoint, nextControlPoint, parameterT);
        }
                // The repaint and curve update run on every left double-click, including one where
                // no point was inserted.
                ColorGradingColorCurves.Instance.RePaint(DragObject.None);

                ColorGradingColorCurves.Instance.Curve_Update(false);
            }
        }

        // Helper function to compute the parameter t for cubic Bezier interpolation
        private double ComputeParameterT(double currentX, double firstX, double secondX)
        {
            // Gives where currentX falls between the two x values as a fraction. For example, 0.3
            // between 0.2 and 0.6 gives 0.25.
            return (currentX - firstX) / (secondX - firstX);
        }
        // Adjust tangents for the previous and next points to maintain smoothness
        private void AdjustTangentsForAdjacentPoints(CurveDot previousControlPoint, CurveDot newControlPoint, CurveDot nextControlPoint, double parameterT)
        {

            // The neighbors' handles are reset to half their gap to the new point. With prev
            // (0,1), new (0.5,0.5) and next (1,0), this gives prev.BezHOut 0.25, prev.BezVOut
            // -0.25, next.BezHIn 0.25 and next.BezVIn 0.25. Together with the new point's own
            // handles, every control point then lies on the diagonal, so the curve stays straight.
            previousControlPoint.BezHOut = (newControlPoint.Left - previousControlPoint.Left)/2;
            previousControlPoint.BezVOut = -1*(1-newControlPoint.Top - (1-previousControlPoint.Top))/2;
            nextControlPoint.BezHIn = (nextControlPoint.Left - newControlPoint.Left)/2;
            nextControlPoint.BezVIn = (1-nextControlPoint.Top - (1-newControlPoint.Top))/2;
        }
    }
}
