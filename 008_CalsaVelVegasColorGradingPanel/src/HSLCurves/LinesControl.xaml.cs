/*
 * Draws an editable curve control whose dots sit in DotsList as fractions of LinesCanvas's size,
 * and lets the user add dots by double-clicking the curve. PaintLines clears the canvas and
 * redraws from scratch: a flat default line when there are no dots, otherwise one Bezier segment
 * per gap between dots plus an extra segment before the first dot and after the last. The segments
 * either stop at the edges or wrap around, depending on Modes.currentMode. Each segment is three
 * stacked Paths: a wide transparent one that takes mouse input and carries an insert index in its
 * Tag, then a background stroke and a thin line, neither of which can be hit. A left double-click
 * on a hit path inserts a Dot at that Tag index, provided it is not within the static barrier
 * fraction of an existing dot's Left, and then asks ColorGradingHSLCurves.Instance to repaint and
 * update.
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
    /// Interaction logic for LinesControl.xaml
    /// </summary>
    public partial class LinesControl : UserControl
    {
        //Barrier between points
        public static double barrier = 0.01;



        /// <summary>
        /// Builds the control from its XAML; it draws nothing until PaintLines is called.
        /// </summary>
        public LinesControl()
        {
            // Must run before any paint, because the painters read LinesCanvas and the ColorBG and
            // TextColor brushes from this control's Resources.
            InitializeComponent();
        }

        //------------------------------------------------------------------------------ 

        /// <summary>
        /// Paint the lines or Line
        /// </summary>
        public void PaintLines()
        {
            // Every call rebuilds all paths. Without this clear, old segments with stale Tag
            // indices would stay on the canvas and still react to clicks.
            LinesCanvas.Children.Clear();

            // Either paint default lines or inbetween lines
            if (DotsList.Items.Count >= 1)
            {
                //---Inbetween lines PAINT---///
                PaintInbetweenLines();
            }
            else
            {
                //---Default line PAINT---///
                PaintDefaultLine();
            }
        }
        

        /// <summary>
        /// Paint the default lines
        /// </summary>
        private void PaintDefaultLine()
        {
            //PATH 1 STARTPOINT
            double StartPointX = LinesCanvas.ActualWidth * 0.0;
            // Start and end sit at half height, so the default curve runs flat across the vertical
            // middle of the canvas.
            double StartPointY = LinesCanvas.ActualHeight * 0.5;

            //PATH 2 ENDPOINT
            double EndPointX = LinesCanvas.ActualWidth * 1;
            // The end point is the right edge at the same half height as the start.
            double EndPointY = LinesCanvas.ActualHeight * 0.5;

            //PATH 3 POINT1
            double Point1X = LinesCanvas.ActualWidth * 0.5;
            // Both control points have a Y offset of zero, so neither one bends the curve
            // vertically.
            double Point1Y = LinesCanvas.ActualHeight * 0.5 * 0.0; 
            //PATH 4 POINT2
            double Point2X = LinesCanvas.ActualWidth * 0.5 * 1;
            // With W=200 and H=100 the points come out as start (0,50), point1 (100,50), point2
            // (100,50) and end (200,50): a straight horizontal line.
            double Point2Y = LinesCanvas.ActualHeight * 0.5 * 0.0;

            // The two control points are stored as offsets from the segment's ends. Point1 adds
            // its offset to the start, while point2 subtracts its X offset from the end and adds
            // its Y offset.
            Point startpoint = new Point(StartPointX, StartPointY);
            Point point1 = new Point(StartPointX + Point1X, StartPointY + Point1Y);
            Point point2 = new Point(EndPointX - Point2X, EndPointY + Point2Y);
            Point endpoint = new Point(EndPointX, EndPointY);

            // First of the three stacked paths: this one receives the mouse events.
            PathFigure pathFigure = new PathFigure();
            BezierSegment bezierSegment = new BezierSegment();

            pathFigure.StartPoint = startpoint;

            bezierSegment.Point1 = point1;
            bezierSegment.Point2 = point2;
            bezierSegment.Point3 = endpoint;

            // Each path gets its own geometry objects, even though all three use the same four
            // points.
            PathSegmentCollection pathSegmentCollection = new PathSegmentCollection { bezierSegment };

            pathFigure.Segments = pathSegmentCollection;

            PathFigureCollection pathFigureCollection = new PathFigureCollection { pathFigure };

            PathGeometry pathGeometry = new PathGeometry();
            pathGeometry.Figures = pathFigureCollection;
            // A transparent stroke 10 wide gives a click target wider than the visible line. Tag
            // -1 marks the default line, and AddDot turns it into insert index 0.
            System.Windows.Shapes.Path path = new System.Windows.Shapes.Path()
            {
                Stroke = new SolidColorBrush(Colors.Transparent),
                StrokeThickness = 10,
                Data = pathGeometry,
                Tag = -1,
            };
            // The cursor handlers only swap the mouse cursor. The MouseDown handler decides for
            // itself whether a click adds a dot.
            path.MouseEnter += (o, s) => OverLine(o, s);
            path.MouseLeave += (o, s) => LeaveLine(o, s);
            path.MouseDown += (o, s) => AddDot(o, s);
            path.Data = pathGeometry;

            // The hit path is added first, so it lies beneath the visible strokes. Those strokes
            // have IsHitTestVisible off, so clicks still reach this path.
            LinesCanvas.Children.Add(path);

            //______________________________//
            //Path 2, The BackGround Curve
            PathFigure pathFigure2 = new PathFigure();
            // Second path: a 3-wide stroke in the ColorBG brush, drawn under the thin line.
            BezierSegment bezierSegment2 = new BezierSegment();

            pathFigure2.StartPoint = startpoint;

            bezierSegment2.Point1 = point1;
            bezierSegment2.Point2 = point2;
            bezierSegment2.Point3 = endpoint;

            PathSegmentCollection pathSegmentCollection2 = new PathSegmentCollection();
            pathSegmentCollection2.Add(bezierSegment2);

            pathFigure2.Segments = pathSegmentCollection2;

            PathFigureCollection pathFigureCollection2 = new PathFigureCollection();
            pathFigureCollection2.Add(pathFigure2);

            PathGeometry pathGeometry2 = new PathGeometry();
            pathGeometry2.Figures = pathFigureCollection2;

            System.Windows.Shapes.Path path2 = new System.Windows.Shapes.Path();
            // The cast needs a ColorBG resource of type SolidColorBrush. If it is missing or of
            // another type, painting throws.
            path2.Stroke = (SolidColorBrush)this.Resources["ColorBG"];
            path2.StrokeThickness = 3;
            path2.Data = pathGeometry2;
            // Hit testing is off so this stroke never takes mouse events meant for the path below
            // it.
            path2.IsHitTestVisible = false;

            LinesCanvas.Children.Add(path2);

            //______________________________//
            //Path 3, The Line Curve

            PathFigure pathFigure3 = new PathFigure();
            // Third path: the 1-wide line in the TextColor brush, added last so it draws on top.
            BezierSegment bezierSegment3 = new BezierSegment();

            pathFigure3.StartPoint = startpoint;

            bezierSegment3.Point1 = point1;
            bezierSegment3.Point2 = point2;
            bezierSegment3.Point3 = endpoint;

            PathSegmentCollection pathSegmentCollection3 = new PathSegmentCollection();
            pathSegmentCollection3.Add(bezierSegment3);

            pathFigure3.Segments = pathSegmentCollection3;

            PathFigureCollection pathFigureCollection3 = new PathFigureCollection();
            pathFigureCollection3.Add(pathFigure3);

            PathGeometry pathGeometry3 = new PathGeometry();
            pathGeometry3.Figures = pathFigureCollection3;

            System.Windows.Shapes.Path path3 = new System.Windows.Shapes.Path();
            path3.Stroke = (SolidColorBrush)this.Resources["TextColor"];
            path3.StrokeThickness = 1;
            path3.Data = pathGeometry3;
            // Not hit-testable, for the same reason as the background stroke.
            path3.IsHitTestVisible = false;
            
            LinesCanvas.Children.Add(path3);
        }
       
        /// <summary>
        /// (re)Paint the Lines
        /// </summary>
        private void PaintInbetweenLines()
        {
            //HvH
            if (Modes.currentMode == Mode.HvH || Modes.currentMode == Mode.HvS || Modes.currentMode == Mode.HvL)
            {
                // Modes with hue on the horizontal axis wrap around, so the curve continues past
                // the right edge into the left.
                PaintAroundTheWorldLines();
            }
            if (Modes.currentMode == Mode.SvH || Modes.currentMode == Mode.SvS || Modes.currentMode == Mode.SvL)
            {
                // Saturation-based modes use curves with open ends.
                PaintFiniteLines();
            }
            if (Modes.currentMode == Mode.LvH || Modes.currentMode == Mode.LvS || Modes.currentMode == Mode.LvL)
            {
                // Luminance-based modes use the same open-ended painter. For any mode outside
                // these nine, nothing is drawn after the clear.
                PaintFiniteLines();
            }
        }

        /// <summary>
        /// Paint lines that don't go around the world, like the Saturation or Luminance curves
        /// </summary>
        private void PaintFiniteLines()
        {
            //---Values of the points---//
            double StartPointX = 0;
            double StartPointY = 0;
            double EndPointX = 0;
            double EndPointY = 0;
            //---OUT---///
            double BezierOutX = 0;
            double BezierOutY = 0;
            //---IN---///
            double BezierInX = 0;
            double BezierInY = 0;

            // Runs Count+1 times. i=-1 draws the lead-in to the first dot, i = Count-1 draws the
            // tail after the last dot, and each other i joins dot i to dot i+1. It indexes
            // Items[0], so it needs at least one dot, which PaintLines ensures.
            for (int i = -1; i < DotsList.Items.Count; i++)
            {
                //------Start Point-----//
                if (i < 0)
                {
                    // The lead-in starts one full canvas width left of the first dot at the same
                    // height. With W=200, H=100 and dot 0 at Left 0.25, Top 0.4, it runs from
                    // (-150,40) to (50,40).
                    StartPointX = LinesCanvas.ActualWidth * (DotsList.Items[0].Left - 1);
                    StartPointY = LinesCanvas.ActualHeight * DotsList.Items[0].Top;
                }
                if (i >= 0)
                {
                    // From the second iteration on, each segment starts at dot i.
                    StartPointX = LinesCanvas.ActualWidth * DotsList.Items[i].Left;
                    StartPointY = LinesCanvas.ActualHeight * DotsList.Items[i].Top;
                }

                //------END Point-----//
                if (i < 0)
                {
                    // The lead-in always ends exactly on the first dot.
                    EndPointX = LinesCanvas.ActualWidth * DotsList.Items[0].Left;
                    EndPointY = LinesCanvas.ActualHeight * DotsList.Items[0].Top;
                }
                // Middle segments end on the next dot. With a single dot this branch never runs,
                // and that dot's segment is treated as the tail.
                if (i < DotsList.Items.Count - 1 && i >= 0)
                {
                    EndPointX = LinesCanvas.ActualWidth * DotsList.Items[i + 1].Left;
                    EndPointY = LinesCanvas.ActualHeight * DotsList.Items[i + 1].Top;
                }
                if (i == DotsList.Items.Count - 1)
                {
                    // The tail ends one canvas width right of the last dot, at the same height.
                    EndPointX = LinesCanvas.ActualWidth * (1 + DotsList.Items[i].Left);
                    EndPointY = LinesCanvas.ActualHeight * DotsList.Items[i].Top;
                }

                //------Bezier OUT-----//
                if (i < 0)
                {
                    // The lead-in has no out handle, so it leaves its start point straight toward
                    // the first dot.
                    BezierOutX = 0;
                    BezierOutY = 0;
                }
                if (i >= 0)
                {
                    // For a real dot, its out handle is scaled from fractions to pixels.
                    BezierOutX = LinesCanvas.ActualWidth * DotsList.Items[i].BezHOut;
                    BezierOutY = LinesCanvas.ActualHeight * DotsList.Items[i].BezVOut;
                }

                //------Bezier IN-----//
                if (i < 0)
                {
                    // The lead-in also has no in handle, so it is a straight horizontal line.
                    BezierInX  = 0;
                    BezierInY = 0;

                }
                if (i < DotsList.Items.Count - 1 && i >= 0)
                {
                    // A middle segment arrives at dot i+1 using that dot's in handle.
                    BezierInX = LinesCanvas.ActualWidth * DotsList.Items[i + 1].BezHIn;
                    BezierInY = LinesCanvas.ActualHeight * DotsList.Items[i + 1].BezVIn;
                }
                if (i == DotsList.Items.Count - 1)
                {
                    // On the tail this replaces the out handle set just above, so the tail is also
                    // flat. Only segments between two real dots are curved.
                    BezierOutX = 0;
                    BezierOutY = 0;
                    BezierInX = 0;
                    BezierInY = 0;
                }


                Point startpoint = new Point(StartPointX, StartPointY);
                // Example: W=200 and dot i at (0.2,0.5) with BezHOut 0.1 and BezVOut 0 gives start
                // (40,50) and point1 (60,50).
                Point point1 = new Point(StartPointX + BezierOutX, StartPointY + BezierOutY);
                // The in handle's X is subtracted from the end point, so a positive BezHIn pulls
                // point2 to the left of the next dot.
                Point point2 = new Point(EndPointX - BezierInX, EndPointY + BezierInY);
                Point endpoint = new Point(EndPointX, EndPointY);


                PathFigure pathFigure = new PathFigure();
                BezierSegment bezierSegment = new BezierSegment();

                pathFigure.StartPoint = startpoint;

                bezierSegment.Point1 = point1;
                bezierSegment.Point2 = point2;
                bezierSegment.Point3 = endpoint;

                PathSegmentCollection pathSegmentCollection = new PathSegmentCollection { bezierSegment };

                pathFigure.Segments = pathSegmentCollection;

                PathFigureCollection pathFigureCollection = new PathFigureCollection { pathFigure };

                PathGeometry pathGeometry = new PathGeometry { Figures = pathFigureCollection };
                // The Tag i+1 is the DotsList index where a dot clicked onto this segment belongs.
                // The segment between dots 1 and 2 has i=1, so it gets Tag 2, and inserting at 2
                // places the new dot between them. The lead-in gets 0 and the tail gets Count.
                System.Windows.Shapes.Path path = new System.Windows.Shapes.Path() 
                {
                    Stroke = new SolidColorBrush(Colors.Transparent),
                    StrokeThickness = 10,
                    Data = pathGeometry,
                    Tag = i + 1,
                }; 
                // The same three handlers are attached to every segment's hit path. Because the
                // canvas is cleared on each paint, they are never attached twice to one path.
                path.MouseEnter += (o, s) => OverLine(o, s);
                path.MouseLeave += (o, s) => LeaveLine(o, s);
                path.MouseDown += (o, s) => AddDot(o, s);

                LinesCanvas.Children.Add(path);

                //______________________________//
                //Path 2, The BackGround Curve
                PathFigure pathFigure2 = new PathFigure();
                BezierSegment bezierSegment2 = new BezierSegment();

                pathFigure2.StartPoint = startpoint;

                bezierSegment2.Point1 = point1;
                bezierSegment2.Point2 = point2;
                bezierSegment2.Point3 = endpoint;

                PathSegmentCollection pathSegmentCollection2 = new PathSegmentCollection();
                pathSegmentCollection2.Add(bezierSegment2);

                pathFigure2.Segments = pathSegmentCollection2;

                PathFigureCollection pathFigureCollection2 = new PathFigureCollection();
                pathFigureCollection2.Add(pathFigure2);

                PathGeometry pathGeometry2 = new PathGeometry();
                pathGeometry2.Figures = pathFigureCollection2;

                System.Windows.Shapes.Path path2 = new System.Windows.Shapes.Path();
                // Same ColorBG background stroke as in the default line.
                path2.Stroke = (SolidColorBrush)this.Resources["ColorBG"];
                path2.StrokeThickness = 3;
                path2.Data = pathGeometry2;
                path2.IsHitTestVisible = false;

                LinesCanvas.Children.Add(path2);

                //______________________________//
                //Path 3, The Line Curve

                PathFigure pathFigure3 = new PathFigure();
                BezierSegment bezierSegment3 = new BezierSegment();

                pathFigure3.StartPoint = startpoint;

                bezierSegment3.Point1 = point1;
                bezierSegment3.Point2 = point2;
                bezierSegment3.Point3 = endpoint;

                PathSegmentCollection pathSegmentCollection3 = new PathSegmentCollection();
                pathSegmentCollection3.Add(bezierSegment3);

                pathFigure3.Segments = pathSegmentCollection3;

                PathFigureCollection pathFigureCollection3 = new PathFigureCollection();
                pathFigureCollection3.Add(pathFigure3);

                PathGeometry pathGeometry3 = new PathGeometry();
                pathGeometry3.Figures = pathFigureCollection3;

                System.Windows.Shapes.Path path3 = new System.Windows.Shapes.Path();
                // Same TextColor line drawn on top.
                path3.Stroke = (SolidColorBrush)this.Resources["TextColor"];
                path3.StrokeThickness = 1;
                path3.Data = pathGeometry3;
                path3.IsHitTestVisible = false;
                // Only the lead-in and the tail, which extend beyond the outer dots, are drawn
                // dashed: 3 units on, 2 off.
                if (i < 0 || i == DotsList.Items.Count - 1)
                {
                    DoubleCollection dashedLine = new DoubleCollection();
                    dashedLine.Add(3);
                    dashedLine.Add(2);
                    path3.StrokeDashArray = dashedLine;
                }

                LinesCanvas.Children.Add(path3);
            }
        }

        /// <summary>
        /// Paint the lines for curves that go around the world like Hue VS hue,and Hue vs Sat
        /// </summary>
        private void PaintAroundTheWorldLines()
        {
            //---Values of the points---//
            double StartPointX = 0;
            double StartPointY = 0;
            double EndPointX = 0;
            double EndPointY = 0;
            //---OUT---///
            double BezierOutX = 0;
            double BezierOutY = 0;
            //---IN---///
            double BezierInX = 0;
            double BezierInY = 0;

            // Same Count+1 layout as the open-ended painter, except that the ends join the last
            // dot back to the first, so the edges meet.
            for (int i = -1; i < DotsList.Items.Count; i++)
            {
            //------Start Point-----//
            if (i < 0)
            {
                // The lead-in starts at the last dot shifted one width to the left. With W=200,
                // last dot at Left 0.9 and first at 0.1, it runs from x=-20 to x=20.
                StartPointX = LinesCanvas.ActualWidth * (DotsList.Items[DotsList.Items.Count - 1].Left - 1);
                StartPointY = LinesCanvas.ActualHeight * DotsList.Items[DotsList.Items.Count - 1].Top;
            }
            if (i >= 0)
            {
                StartPointX = LinesCanvas.ActualWidth * DotsList.Items[i].Left;
                StartPointY = LinesCanvas.ActualHeight * DotsList.Items[i].Top;
            }

            //------END Point-----//
            if (i < 0)
            {
                // The lead-in ends on the first dot, as in the open-ended painter.
                EndPointX = LinesCanvas.ActualWidth * DotsList.Items[0].Left;
                EndPointY = LinesCanvas.ActualHeight * DotsList.Items[0].Top;
            }
            if (i < DotsList.Items.Count - 1 && i >= 0)
            {
                // Middle segments join dot i to dot i+1.
                EndPointX = LinesCanvas.ActualWidth * DotsList.Items[i + 1].Left;
                EndPointY = LinesCanvas.ActualHeight * DotsList.Items[i + 1].Top;
            }
            if (i == DotsList.Items.Count - 1)
            {
                // The tail ends at the first dot shifted one width to the right. It is therefore
                // the lead-in moved right by W, and the curve matches where it leaves the right
                // edge and enters the left.
                EndPointX = LinesCanvas.ActualWidth * (1 + DotsList.Items[0].Left);
                EndPointY = LinesCanvas.ActualHeight * DotsList.Items[0].Top;
            }

            //------Bezier OUT-----//
            if (i < 0)
            {
                // Unlike the open-ended painter, the lead-in keeps the last dot's out handle, so
                // the wrapped segment curves the same way at both ends.
                BezierOutX = LinesCanvas.ActualWidth * DotsList.Items[DotsList.Items.Count - 1].BezHOut;
                BezierOutY = LinesCanvas.ActualHeight * DotsList.Items[DotsList.Items.Count - 1].BezVOut;
            }
            if (i >= 0)
            {
                BezierOutX = LinesCanvas.ActualWidth * DotsList.Items[i].BezHOut;
                BezierOutY = LinesCanvas.ActualHeight * DotsList.Items[i].BezVOut;
            }

            //------Bezier IN-----//
            if (i < 0)
            {
                // The lead-in arrives at the first dot with that dot's in handle.
                BezierInX = LinesCanvas.ActualWidth * DotsList.Items[0].BezHIn;
                BezierInY = LinesCanvas.ActualHeight * DotsList.Items[0].BezVIn;

            }
            if (i < DotsList.Items.Count - 1 && i >= 0)
            {
                // Middle segments use dot i+1's in handle, the same rule as the open-ended
                // painter.
                BezierInX = LinesCanvas.ActualWidth * DotsList.Items[i + 1].BezHIn;
                BezierInY = LinesCanvas.ActualHeight * DotsList.Items[i + 1].BezVIn;
            }
            if (i == DotsList.Items.Count - 1)
            {
                // The tail also arrives at the first dot's shifted copy with the first dot's in
                // handle. With a single dot, both the lead-in and the tail start and end at that
                // dot, one width apart.
                BezierInX = LinesCanvas.ActualWidth * DotsList.Items[0].BezHIn;
                BezierInY = LinesCanvas.ActualHeight * DotsList.Items[0].BezVIn;
            }


                Point startpoint = new Point(StartPointX, StartPointY);
                Point point1 = new Point(StartPointX + BezierOutX, StartPointY + BezierOutY);
                Point point2 = new Point(EndPointX - BezierInX, EndPointY + BezierInY);
                Point endpoint = new Point(EndPointX, EndPointY);

                PathFigure pathFigure = new PathFigure();
                BezierSegment bezierSegment = new BezierSegment();

                pathFigure.StartPoint = startpoint;

                bezierSegment.Point1 = point1;
                bezierSegment.Point2 = point2;
                bezierSegment.Point3 = endpoint;

                PathSegmentCollection pathSegmentCollection = new PathSegmentCollection();
                pathSegmentCollection.Add(bezierSegment);

                pathFigure.Segments = pathSegmentCollection;

                PathFigureCollection pathFigureCollection = new PathFigureCollection();
                pathFigureCollection.Add(pathFigure);

                PathGeometry pathGeometry = new PathGeometry();
                pathGeometry.Figures = pathFigureCollection;
                System.Windows.Shapes.Path path = new System.Windows.Shapes.Path();
                path.Stroke = new SolidColorBrush(Colors.Transparent);
                path.StrokeThickness = 10;
                path.Data = pathGeometry;
                // Tag 0 on the lead-in inserts before the first dot, and Tag Count on the tail
                // appends after the last. None of these segments is dashed.
                path.Tag = i + 1;
                path.MouseEnter += (o, s) => OverLine(o, s);
                path.MouseLeave += (o, s) => LeaveLine(o, s);
                path.MouseDown += (o, s) => AddDot(o, s);

                LinesCanvas.Children.Add(path);

                //______________________________//
                //Path 2, The BackGround Curve
                PathFigure pathFigure2 = new PathFigure();
                BezierSegment bezierSegment2 = new BezierSegment();

                pathFigure2.StartPoint = startpoint;

                bezierSegment2.Point1 = point1;
                bezierSegment2.Point2 = point2;
                bezierSegment2.Point3 = endpoint;

                PathSegmentCollection pathSegmentCollection2 = new PathSegmentCollection();
                pathSegmentCollection2.Add(bezierSegment2);

                pathFigure2.Segments = pathSegmentCollection2;

                PathFigureCollection pathFigureCollection2 = new PathFigureCollection();
                pathFigureCollection2.Add(pathFigure2);

                PathGeometry pathGeometry2 = new PathGeometry();
                pathGeometry2.Figures = pathFigureCollection2;

                System.Windows.Shapes.Path path2 = new System.Windows.Shapes.Path();
                path2.Stroke = (SolidColorBrush)this.Resources["ColorBG"];
                path2.StrokeThickness = 3;
                path2.Data = pathGeometry2;
                path2.IsHitTestVisible = false;

                LinesCanvas.Children.Add(path2);

                //______________________________//
                //Path 3, The Line Curve

                PathFigure pathFigure3 = new PathFigure();
                BezierSegment bezierSegment3 = new BezierSegment();

                pathFigure3.StartPoint = startpoint;

                bezierSegment3.Point1 = point1;
                bezierSegment3.Point2 = point2;
                bezierSegment3.Point3 = endpoint;

                PathSegmentCollection pathSegmentCollection3 = new PathSegmentCollection();
                pathSegmentCollection3.Add(bezierSegment3);

                pathFigure3.Segments = pathSegmentCollection3;

                PathFigureCollection pathFigureCollection3 = new PathFigureCollection();
                pathFigureCollection3.Add(pathFigure3);

                PathGeometry pathGeometry3 = new PathGeometry();
                pathGeometry3.Figures = pathFigureCollection3;

                System.Windows.Shapes.Path path3 = new System.Windows.Shapes.Path();
                path3.Stroke = (SolidColorBrush)this.Resources["TextColor"];
                path3.StrokeThickness = 1;
                path3.Data = pathGeometry3;
                path3.IsHitTestVisible = false;
                
                LinesCanvas.Children.Add(path3);
            }
        }

        private void OverLine(Object o, MouseEventArgs s)
        {
            // OverrideCursor applies to the whole application while the pointer is over any hit
            // path.
            Mouse.OverrideCursor = Cursors.Cross;
        }
        private void LeaveLine(Object o, MouseEventArgs s)
        {
            // Setting it to null hands the cursor back to the normal per-element choice.
            Mouse.OverrideCursor = null;
        }

        //---We use the MousDown DoubleClick action to add a Dot on the line.
        private void AddDot(Object o, MouseButtonEventArgs s)
        {
            //Line from which we extract the Dot's number
            Path path = o as Path;

            // Only a left double-click acts. Any other click, including a single left click,
            // returns without adding a dot or repainting.
            if (s.ChangedButton == MouseButton.Left && s.ClickCount == 2)
            {
                //Get the Dot number
                int value = Convert.ToInt32(path.Tag);

                //Get the click position
                Point position = s.GetPosition(LinesCanvas);

                //Convert position in percentage
                double Top = position.Y / LinesCanvas.ActualHeight;
                // The click becomes fractions of the canvas size, the same units the dots use. A
                // click at (50,25) on a 200×100 canvas gives Left 0.25 and Top 0.25. GetmaxInOut,
                // on the next line, receives the Tag value as read, before the clamping below.
                double Left = position.X / LinesCanvas.ActualWidth;

                //Set the Bezier Curve IN and OUT values in percentage of LinesCanvas width/height
                ColorGradingHSLCurves.Instance.GetmaxInOut(Left, value, LinesCanvas.ActualWidth, out double maxIn, out double maxOut);

                //Default value
                if (DotsList.Items.Count < 1)
                {
                    // With no dots the only hit path is the default line, so the dot becomes the
                    // first item.
                    value = 0;
                }
                if (value < 0)
                {
                    // A negative Tag, such as the default line's -1, is also turned into insert
                    // index 0.
                    value = 0;
                }


                //Verification
                bool canDo = true;
                // This loop clears every dot's selection, even when the new dot is then rejected,
                // and checks how close each existing dot is to the click.
                for (int i = 0; i < DotsList.Items.Count; i++)
                {
                    Dot dot = DotsList.Items[i];
                    dot.IsSelected = false;
                    // A dot blocks the insert if its Left is strictly within barrier of the click.
                    // With barrier 0.01 and a dot at 0.50, a click at 0.505 is refused and one at
                    // 0.52 is allowed.
                    if (dot.Left + barrier > Left && dot.Left - barrier < Left)
                    {
                        // The loop keeps going after a match, so every dot still gets deselected.
                        canDo = false;
                    }
                }
                //We don't want to add a dot too near from another. We check it.
                if (canDo)
                {
                    //Prevent the bezier curve of the dot to goes to far out
                    if(maxIn > 0.25)
                    {
                        // The handle lengths from GetmaxInOut are capped at a quarter of the
                        // canvas width.
                        maxIn = 0.25;
                    }
                    if(maxOut > 0.25)
                    {
                        maxOut = 0.25;
                    }
                    
                    // Halving after the cap means a new dot's horizontal handles are at most 0.125
                    // of the width.
                    maxOut /= 2;
                    // In the insert below, maxOut becomes the new dot's BezHIn and maxIn its
                    // BezHOut. Both vertical handles start at 0, so a new dot has flat handles. It
                    // is inserted at the clamped index, selected and locked.
                    maxIn /= 2;

                    //Add a dot
                    DotsList.Items.Insert(value,
                        new Dot
                        {
                            Top = Top,
                            Left = Left,
                            BezHIn = maxOut,
                            BezVIn = 0,
                            BezHOut = maxIn,
                            BezVOut = 0,

                            IsSelected = true,
                            IsLocked = true
                        });
                }


                // Repaint
                ColorGradingHSLCurves.Instance.RePaint(DragObject.None);
                // Together with the RePaint call just above, this runs on every left double-click
                // on a hit path, whether or not a dot was added.
                ColorGradingHSLCurves.Instance.HSLcurve_Update(false);
            }
        }

    }
}
