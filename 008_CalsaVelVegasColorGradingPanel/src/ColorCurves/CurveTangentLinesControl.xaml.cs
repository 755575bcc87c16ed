/*
 * Draws the tangent lines of the colour-curve editor: from each dot, a segment to its in-handle
 * point and one to its out-handle point. It uses the same canvas-fraction values and visibility
 * rules as the handle dots.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CalsaVel.Vegas.ColorGradingPanel.ColorCurves
{
    /// <summary>
    /// Interaction logic for CurveTangentLinesControl.xaml
    /// </summary>
    public partial class CurveTangentLinesControl : UserControl
    {
        public CurveTangentLinesControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Rebuilds the canvas from the stored dot values. For each dot it adds a 3-pixel path in
        /// the background colour and then a 1-pixel path in the text colour with the same segments.
        /// Because the thin line is added second, it draws on top of the wider backing stroke.
        /// </summary>
        public void PaintTangentLines()
        {
            this.TangentLinesCanvas.Children.Clear();

            for(int i = 0; i < CurveDotsList.Items.Count;i++) 
            {
                double xpos = this.TangentLinesCanvas.ActualWidth * CurveDotsList.Items[i].Left;
                double ypos = this.TangentLinesCanvas.ActualHeight * CurveDotsList.Items[i].Top;

                double tangleftx = this.TangentLinesCanvas.ActualWidth * CurveDotsList.Items[i].BezHIn;
                double tanglefty = this.TangentLinesCanvas.ActualHeight * CurveDotsList.Items[i].BezVIn;

                double tangrightx = this.TangentLinesCanvas.ActualWidth * CurveDotsList.Items[i].BezHOut;
                double tangrighty = this.TangentLinesCanvas.ActualHeight * CurveDotsList.Items[i].BezVOut;

                var inLine = new Point(xpos, ypos);


                // Same placement as the handle dots: BezHIn to the left, BezHOut to the right, and
                // both vertical offsets added to Top.
                var leftoutLine = new Point((xpos - tangleftx), (ypos + tanglefty));
                var rightoutLine = new Point((xpos + tangrightx), (ypos + tangrighty));







                LineGeometry cdl_1 = new LineGeometry();
                cdl_1.StartPoint = inLine;
                cdl_1.EndPoint = leftoutLine;


                LineGeometry cdl_2 = new LineGeometry();
                cdl_2.StartPoint = inLine;
                cdl_2.EndPoint = rightoutLine;







                GeometryGroup gg = new GeometryGroup();

                // The first dot has no in-segment and the last dot no out-segment, so the
                // visibility checks below need no end cases. A single dot gets an empty group.
                if (i > 0)
                {
                    gg.Children.Add(cdl_1);
                }
                if (i < CurveDotsList.Items.Count - 1)
                {
                    gg.Children.Add(cdl_2);
                }


                // Create a Path to set a bg color.
                System.Windows.Shapes.Path bg_path = new System.Windows.Shapes.Path();

                bg_path.Stroke = (SolidColorBrush)this.Resources["ColorBG"];
                bg_path.StrokeThickness = 3;

                bg_path.Data = gg;
                bg_path.DataContext = CurveDotsList.Items[i];



                // Smooth and Selected hide the lines, None shows them, and Selected shows a
                // selected dot's lines again.
                if (CurveCurrent.currentCurveLineSetting == CurveLineSetting.Smooth
                   || CurveCurrent.currentCurveLineSetting == CurveLineSetting.Selected)
                {
                    bg_path.Visibility = Visibility.Hidden;
                }
                if (CurveCurrent.currentCurveLineSetting == CurveLineSetting.None)
                {
                    bg_path.Visibility = Visibility.Visible;
                }
                if (CurveDotsList.Items[i].IsSelected && CurveCurrent.currentCurveLineSetting == CurveLineSetting.Selected)
                {
                    bg_path.Visibility = Visibility.Visible;
                }

                this.TangentLinesCanvas.Children.Add(bg_path);

                // Create a Path for contorl line.
                System.Windows.Shapes.Path fg_path = new System.Windows.Shapes.Path();

                // Separate geometry instances are built for the foreground path instead of reusing
                // those of the background path.
                LineGeometry cdl_1_a = new LineGeometry();
                cdl_1_a.StartPoint = inLine;
                cdl_1_a.EndPoint = leftoutLine;


                LineGeometry cdl_2_a = new LineGeometry();
                cdl_2_a.StartPoint = inLine;
                cdl_2_a.EndPoint = rightoutLine;






                GeometryGroup gg_a = new GeometryGroup();

                if (i > 0)
                {
                    gg_a.Children.Add(cdl_1_a);
                }
                if (i < CurveDotsList.Items.Count - 1)
                {
                    gg_a.Children.Add(cdl_2_a);
                }

                fg_path.Stroke = (SolidColorBrush)this.Resources["TextColor"];
                fg_path.StrokeThickness = 1;


                fg_path.Data = gg_a;
                fg_path.DataContext = CurveDotsList.Items[i];



                // Unlocked dots get a dashed line of 3 on and 2 off, in multiples of the stroke
                // thickness; locked dots stay solid.
                if (!CurveDotsList.Items[i].IsLocked)
                {
                    DoubleCollection gap = new DoubleCollection();
                    gap.Add(3);
                    gap.Add(2);

                    fg_path.StrokeDashArray = gap;
                }





                if (CurveCurrent.currentCurveLineSetting == CurveLineSetting.Smooth
                   || CurveCurrent.currentCurveLineSetting == CurveLineSetting.Selected)
                {
                    fg_path.Visibility = Visibility.Hidden;
                }
                if (CurveCurrent.currentCurveLineSetting == CurveLineSetting.None)
                {
                    fg_path.Visibility = Visibility.Visible;
                }
                if (CurveDotsList.Items[i].IsSelected && CurveCurrent.currentCurveLineSetting == CurveLineSetting.Selected)
                {
                    fg_path.Visibility = Visibility.Visible;
                }

                this.TangentLinesCanvas.Children.Add(fg_path);
            }
        }
    }
}
