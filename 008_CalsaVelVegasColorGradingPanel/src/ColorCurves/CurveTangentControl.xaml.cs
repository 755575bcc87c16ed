/*
 * Lays out the tangent handles of the colour-curve editor and lets the user drag them, keeping
 * each handle as fractions of the canvas size on the shared CurveDotsList items. PaintTangentDots
 * rebuilds the canvas with an in-handle grid and an out-handle grid for every dot. Mouse events on
 * those grids drive DragDot and DragOutDot, which write new handle offsets back, keep the handles
 * of locked dots on one line, and ask ColorGradingColorCurves to repaint and update.
 * CheckTangentDots, CheckTangentDotsSmooth and LockTangents adjust the stored handle values in
 * bulk without touching the canvas children. A drag runs from StartDragDot to FinishedDragDot or
 * LostCapture, and those three share CurveCurrent.currentDragObject and one open undo block.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using CalsaVel.Vegas.ColorGradingPanel.Controls;

namespace CalsaVel.Vegas.ColorGradingPanel.ColorCurves
{
    /// <summary>
    /// Interaction logic for CurveTangentControl.xaml
    /// </summary>
    public partial class CurveTangentControl : UserControl
    {
        public CurveTangentControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shortens horizontal handle lengths that would reach past a neighbouring dot. An
        /// out-handle may extend at most to the next dot's Left, and an in-handle may extend back
        /// at most to the previous dot's Left. List neighbours are treated as horizontal
        /// neighbours. Nothing happens with fewer than two dots.
        /// </summary>
        public void CheckTangentDots()
        {
            if (CurveDotsList.Items.Count > 1)
            {
                for (int i = 0; i < CurveDotsList.Items.Count; i++)
                {
                    // Handle end X positions in pixels: the in-handle extends left of the dot and
                    // the out-handle extends right.
                    double tanglex = TangentCanvas.ActualWidth * CurveDotsList.Items[i].Left - TangentCanvas.ActualWidth * CurveDotsList.Items[i].BezHIn;
                    double tangrex = TangentCanvas.ActualWidth * CurveDotsList.Items[i].Left + TangentCanvas.ActualWidth * CurveDotsList.Items[i].BezHOut;


                    // The first dot has only its out-handle checked, and the last dot only its
                    // in-handle.
                    if (i == 0)
                    {
                        double fullwidth = TangentCanvas.ActualWidth - TangentCanvas.ActualWidth * CurveDotsList.Items[CurveDotsList.Items.Count - 1].Left;

                        // Example: Left 0.5, BezHOut 0.3 and next Left 0.7 put the end at 0.8W,
                        // past 0.7W, so BezHOut becomes 0.2, exactly the gap.
                        if (tangrex > TangentCanvas.ActualWidth * CurveDotsList.Items[i + 1].Left)
                        {
                            double realx = TangentCanvas.ActualWidth * CurveDotsList.Items[i + 1].Left - (TangentCanvas.ActualWidth * CurveDotsList.Items[i].Left);

                            // Dividing by ActualWidth turns the pixel gap back into a canvas
                            // fraction, the unit every Bez value uses.
                            CurveDotsList.Items[i].BezHOut = realx / TangentCanvas.ActualWidth;
                        }
                    }
                    else if (i == CurveDotsList.Items.Count - 1)
                    {
                        double fullwidth = TangentCanvas.ActualWidth + TangentCanvas.ActualWidth * CurveDotsList.Items[0].Left;

                        if (tanglex < TangentCanvas.ActualWidth * CurveDotsList.Items[i - 1].Left)
                        {
                            double realx = TangentCanvas.ActualWidth * CurveDotsList.Items[i].Left - (TangentCanvas.ActualWidth * CurveDotsList.Items[i - 1].Left);

                            CurveDotsList.Items[i].BezHIn = realx / TangentCanvas.ActualWidth;
                        }
                    }
                    else if (i > 0 && i < CurveDotsList.Items.Count - 1)
                    {
                        // Interior dots are limited on both sides, each handle against its own
                        // neighbour.
                        if (tanglex < TangentCanvas.ActualWidth * CurveDotsList.Items[i - 1].Left)
                        {
                            double realx = TangentCanvas.ActualWidth * CurveDotsList.Items[i].Left - (TangentCanvas.ActualWidth * CurveDotsList.Items[i - 1].Left);

                            CurveDotsList.Items[i].BezHIn = realx / TangentCanvas.ActualWidth;
                        }
                        if (tangrex > TangentCanvas.ActualWidth * CurveDotsList.Items[i + 1].Left)
                        {
                            double realx = TangentCanvas.ActualWidth * CurveDotsList.Items[i + 1].Left - (TangentCanvas.ActualWidth * CurveDotsList.Items[i].Left);

                            CurveDotsList.Items[i].BezHOut = realx / TangentCanvas.ActualWidth;
                        }
                    }

                    

                }
            }
        }

        /// <summary>
        /// Handles only locked dots other than the first and last. It puts the two handles on one
        /// straight line through the dot: the horizontally shorter handle keeps its slope, and the
        /// other handle's vertical offset is recomputed from it. The sign flip is needed because
        /// the in-handle sits at Left minus BezHIn while the out-handle sits at Left plus BezHOut.
        /// </summary>
        public void LockTangents() 
        {
            if (CurveDotsList.Items.Count > 1)
            {
                for (int i = 1; i < CurveDotsList.Items.Count-1; i++)
                {
                    if (CurveDotsList.Items[i].IsLocked)
                    {
                        double tangleftx = CurveDotsList.Items[i].BezHIn;
                        double tangrightx = CurveDotsList.Items[i].BezHOut;

                        double tangleftvalue = CurveDotsList.Items[i].BezVIn;
                        double tangrightvalue = CurveDotsList.Items[i].BezVOut;

                        // Example: BezHIn 0.1, BezVIn 0.05 and BezHOut 0.2 take this branch. The
                        // slope 0.5 gives BezVOut −0.1, so the in end (−0.1, +0.05) and the out
                        // end (+0.2, −0.1) lie on one line through the dot.
                        if (tangleftx < tangrightx)
                        {
                            double st = tangleftvalue / tangleftx;
                            // The slope is applied only for a positive handle length, so a
                            // zero-length in-handle leaves BezVOut unchanged.
                            if (tangleftx > 0)
                            {
                                CurveDotsList.Items[i].BezVOut = tangrightx * st * -1;
                            }
                        }
                        else 
                        {
                            // Equal lengths also land here, so the out-handle then sets the slope.
                            double st = tangrightvalue / tangrightx;
                            if (tangrightx > 0)
                            {
                                CurveDotsList.Items[i].BezVIn = tangleftx * st * -1;
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Resets handle lengths to half the distance to the neighbouring dots. The end dots also
        /// get vertical offsets, so their visible handle points at the midpoint toward their
        /// neighbour, and the opposite, hidden handle is mirrored. Interior dots get only
        /// horizontal lengths and keep their vertical offsets. At least two dots are needed because
        /// the end cases index a neighbour.
        /// </summary>
        public void CheckTangentDotsSmooth()
        {
            if (CurveDotsList.Items.Count > 1)
            {
                for (int i = 0; i < CurveDotsList.Items.Count; i++)
                {
                    if (i == 0)
                    {
                        double pos = TangentCanvas.ActualWidth * CurveDotsList.Items[i].Left;
                        double nextpos = TangentCanvas.ActualWidth * CurveDotsList.Items[i+1].Left;

                        // Example: dots at (Left 0.2, Top 0.8) and (Left 0.6, Top 0.4) give this
                        // dot BezHOut 0.2 and BezVOut −0.2. The last dot gets BezHIn 0.2 and
                        // BezVIn 0.2, so both handle ends meet at (0.4, 0.6).
                        double newpos = (nextpos - pos) / 2;

                        CurveDotsList.Items[i].BezHOut = newpos / TangentCanvas.ActualWidth;


                        double posy = TangentCanvas.ActualHeight * CurveDotsList.Items[i].Top;
                        double nextposy = TangentCanvas.ActualHeight * CurveDotsList.Items[i + 1].Top;

                        double newposy = (nextposy - posy) / 2;

                        CurveDotsList.Items[i].BezVOut = newposy / TangentCanvas.ActualHeight;
                        CurveDotsList.Items[i].BezVIn = CurveDotsList.Items[i].BezVOut * -1;
                    }
                    else if (i == CurveDotsList.Items.Count - 1)
                    {
                        double pos = TangentCanvas.ActualWidth * CurveDotsList.Items[i].Left;
                        double prevpos = TangentCanvas.ActualWidth * CurveDotsList.Items[i - 1].Left;

                        double newpos = (pos - prevpos) / 2;

                        CurveDotsList.Items[i].BezHIn = newpos / TangentCanvas.ActualWidth;



                        double posy = TangentCanvas.ActualHeight * CurveDotsList.Items[i].Top;
                        double prevposy = TangentCanvas.ActualHeight * CurveDotsList.Items[i - 1].Top;

                        // The order is previous minus current because BezVIn is added to Top when
                        // the in-handle is placed, which lands it halfway to the previous dot.
                        double newposy = (prevposy - posy) / 2;

                        CurveDotsList.Items[i].BezVIn = newposy / TangentCanvas.ActualHeight;
                        CurveDotsList.Items[i].BezVOut = CurveDotsList.Items[i].BezVIn * -1;
                    }
                    else if (i > 0 && i < CurveDotsList.Items.Count - 1)
                    {
                        double prevpos = TangentCanvas.ActualWidth * CurveDotsList.Items[i - 1].Left;
                        double nextpos = TangentCanvas.ActualWidth * CurveDotsList.Items[i + 1].Left;
                        double pos = TangentCanvas.ActualWidth * CurveDotsList.Items[i].Left;

                        double newposIn = (pos - prevpos) / 2;
                        CurveDotsList.Items[i].BezHIn = newposIn / TangentCanvas.ActualWidth;

                        double newposOut = (nextpos - pos) / 2;
                        CurveDotsList.Items[i].BezHOut = newposOut / TangentCanvas.ActualWidth;
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds every handle on the tangent canvas from the stored dot values, discarding the
        /// grids from the previous paint. Each dot adds its in-handle grid and then its out-handle
        /// grid. The locked-drag code finds a dot's partner handle at the adjacent child index, so
        /// this order must hold and no other children may be added.
        /// </summary>
        public void PaintTangentDots() 
        {
            this.TangentCanvas.Children.Clear();

            for (int i = 0; i < CurveDotsList.Items.Count; i++)
            {
                // A transparent 20-pixel grid gives a larger hit area than the 8-pixel ellipse,
                // and the −10 offsets centre it on the handle point.
                Grid dotgrid_tanglein = new Grid();
                dotgrid_tanglein.Width = 20;
                dotgrid_tanglein.Height = 20;

                // DataContext links the grid back to its dot; the drag handlers read the dot from
                // here.
                dotgrid_tanglein.DataContext = CurveDotsList.Items[i];

                // In-handle point: BezHIn measured leftward from the dot, and BezVIn added to Top,
                // so a positive value lies below the dot.
                double newdotpos_tanglex = TangentCanvas.ActualWidth * CurveDotsList.Items[i].Left - TangentCanvas.ActualWidth * CurveDotsList.Items[i].BezHIn;
                double newdotpos_tangley = TangentCanvas.ActualHeight * CurveDotsList.Items[i].Top + TangentCanvas.ActualHeight * CurveDotsList.Items[i].BezVIn;

                Canvas.SetLeft(dotgrid_tanglein, newdotpos_tanglex - 10);
                Canvas.SetTop(dotgrid_tanglein, newdotpos_tangley - 10);
                dotgrid_tanglein.Background = new SolidColorBrush(Colors.Transparent);

                dotgrid_tanglein.MouseEnter += (object o, MouseEventArgs s) => OverDragDot(o, s);
                dotgrid_tanglein.MouseLeave += (object o, MouseEventArgs s) => LeaveDragDot(o, s);

                dotgrid_tanglein.MouseDown += (object o, MouseButtonEventArgs s) => StartDragDot(o, s);
                dotgrid_tanglein.MouseMove += (object o, MouseEventArgs s) => DragDot(o, s);
                dotgrid_tanglein.MouseUp += (object o, MouseButtonEventArgs s) => FinishedDragDot(o, s);
                dotgrid_tanglein.LostMouseCapture += (object o, MouseEventArgs s) => LostCapture(o, s);

                // Smooth and Selected hide the handle, None shows it, and Selected shows it again
                // for a selected dot. Any other setting leaves the default visibility.
                if (CurveCurrent.currentCurveLineSetting == CurveLineSetting.Smooth
                    || CurveCurrent.currentCurveLineSetting == CurveLineSetting.Selected)
                {
                    dotgrid_tanglein.Visibility = Visibility.Hidden;
                }
                if (CurveCurrent.currentCurveLineSetting == CurveLineSetting.None)
                {
                    dotgrid_tanglein.Visibility = Visibility.Visible;
                }
                if (CurveDotsList.Items[i].IsSelected && CurveCurrent.currentCurveLineSetting == CurveLineSetting.Selected)
                {
                    dotgrid_tanglein.Visibility = Visibility.Visible;
                }
                // The first dot never shows an in-handle, whatever the setting.
                if (i == 0)
                {
                    dotgrid_tanglein.Visibility = Visibility.Hidden;
                }

                TangentCanvas.Children.Add(dotgrid_tanglein);


                Ellipse dot_tanglein = new Ellipse();
                // Colours come from the control's own resource dictionary under these two keys.
                dot_tanglein.Fill = (SolidColorBrush)this.Resources["TextColor"];
                dot_tanglein.Stroke = (SolidColorBrush)this.Resources["ColorBG"];
                dot_tanglein.StrokeThickness = 1;

                dot_tanglein.Width = 8;
                dot_tanglein.Height = 8;

                dotgrid_tanglein.Children.Add(dot_tanglein);





                Grid dotgrid_tangleout = new Grid();
                dotgrid_tangleout.Width = 20;
                dotgrid_tangleout.Height = 20;

                dotgrid_tangleout.DataContext = CurveDotsList.Items[i];

                double newdotpos_tanglexout = TangentCanvas.ActualWidth * CurveDotsList.Items[i].Left + TangentCanvas.ActualWidth * CurveDotsList.Items[i].BezHOut;
                double newdotpos_tangleyout = TangentCanvas.ActualHeight * CurveDotsList.Items[i].Top + TangentCanvas.ActualHeight * CurveDotsList.Items[i].BezVOut;

                Canvas.SetLeft(dotgrid_tangleout, newdotpos_tanglexout - 10);
                Canvas.SetTop(dotgrid_tangleout, newdotpos_tangleyout - 10);
                dotgrid_tangleout.Background = new SolidColorBrush(Colors.Transparent);

                dotgrid_tangleout.MouseEnter += (object o, MouseEventArgs s) => OverDragDot(o, s);
                dotgrid_tangleout.MouseLeave += (object o, MouseEventArgs s) => LeaveDragDot(o, s);

                dotgrid_tangleout.MouseDown += (object o, MouseButtonEventArgs s) => StartDragDot(o, s);
                // The out-handle moves through DragOutDot instead of DragDot, and all other
                // handlers are shared with the in-handle.
                dotgrid_tangleout.MouseMove += (object o, MouseEventArgs s) => DragOutDot(o, s);
                dotgrid_tangleout.MouseUp += (object o, MouseButtonEventArgs s) => FinishedDragDot(o, s);
                dotgrid_tangleout.LostMouseCapture += (object o, MouseEventArgs s) => LostCapture(o, s);

                if (CurveCurrent.currentCurveLineSetting == CurveLineSetting.Smooth
                   || CurveCurrent.currentCurveLineSetting == CurveLineSetting.Selected)
                {
                    dotgrid_tangleout.Visibility = Visibility.Hidden;
                }
                if (CurveCurrent.currentCurveLineSetting == CurveLineSetting.None)
                {
                    dotgrid_tangleout.Visibility = Visibility.Visible;
                }
                if (CurveDotsList.Items[i].IsSelected&& CurveCurrent.currentCurveLineSetting == CurveLineSetting.Selected)
                {
                    dotgrid_tangleout.Visibility = Visibility.Visible;
                }
                // The last dot never shows an out-handle.
                if (i == CurveDotsList.Items.Count-1)
                {
                    dotgrid_tangleout.Visibility = Visibility.Hidden;
                }

                TangentCanvas.Children.Add(dotgrid_tangleout);


                Ellipse dot_tangleout = new Ellipse();
                dot_tangleout.Fill = (SolidColorBrush)this.Resources["TextColor"];
                dot_tangleout.Stroke = (SolidColorBrush)this.Resources["ColorBG"];
                dot_tangleout.StrokeThickness = 1;

                dot_tangleout.Width = 8;
                dot_tangleout.Height = 8;

                dotgrid_tangleout.Children.Add(dot_tangleout);
            }
        }

        /// <summary>
        /// The cursor override applies to the whole application until LeaveDragDot clears it.
        /// </summary>
        void OverDragDot(object o, MouseEventArgs s)
        {
            Mouse.OverrideCursor = Cursors.SizeAll;
        }

        void LeaveDragDot(object o, MouseEventArgs s)
        {
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Starts a handle drag. It opens an undo block that FinishedDragDot or LostCapture closes,
        /// marks the drag as a tangent drag, and captures the mouse so move and up events keep
        /// reaching this grid after the pointer leaves it.
        /// </summary>
        void StartDragDot(object o, MouseButtonEventArgs s)
        {
            ColorGrading_View.Instance.StartUndoBlock(Basics.LRZ("ColorWheel.ColorCurves"), false);

            CurveDot dd = (o as Grid).DataContext as CurveDot;

            CurveCurrent.currentDragObject = DragObject.Tangent;

            (o as Grid).CaptureMouse();
        }

        /// <summary>
        /// Moves an in-handle with the pointer, but only during a tangent drag. The horizontal
        /// length is the pointer's distance left of the dot as a canvas fraction, clamped between
        /// zero and a limit. The vertical offset is the pointer's distance below the dot and is not
        /// clamped. Both are stored on the dot, the grid moves at once, and the curve is repainted
        /// and updated.
        /// </summary>
        void DragDot(object o, MouseEventArgs s)
        {
            if (CurveCurrent.currentDragObject == DragObject.Tangent)
            {
                var mouse = s.GetPosition(TangentCanvas);

                double ypos = mouse.Y;
                double xpos = mouse.X;

                CurveDot dd = (o as Grid).DataContext as CurveDot;

                int dotindex = CurveDotsList.Items.IndexOf(dd);

                // Example: dot Left 0.5, previous Left 0.3 and the pointer at 0.1 of the width
                // give 0.4, clamped to 0.2. A pointer right of the dot gives a negative length,
                // clamped to 0.
                double xlpos = TangentCanvas.ActualWidth * dd.Left - xpos;
                double xlvalue = xlpos / TangentCanvas.ActualWidth;



                double minrange = 0;
                double maxrange = 1;

                if (CurveDotsList.Items.Count > 1) 
                {
                    for(int i = 0;i < CurveDotsList.Items.Count;i++) 
                    {
                        // For the first dot the limit is its Left plus the space right of the last
                        // dot; for any other dot it is the gap back to the previous dot.
                        if (i == 0&&CurveDotsList.Items[i]==dd) 
                        {
                            maxrange = CurveDotsList.Items[i].Left + (1-CurveDotsList.Items[CurveDotsList.Items.Count-1].Left);
                            break;
                        }
                        else if (CurveDotsList.Items[i] == dd)
                        {
                            maxrange = CurveDotsList.Items[i].Left - CurveDotsList.Items[i-1].Left;
                            break;
                        }
                    }
                
                }

                if (xlvalue <= minrange)
                {
                    xlvalue = minrange;
                }
                if (xlvalue >= maxrange)
                {
                    xlvalue = maxrange;
                }

                CurveDotsList.Items[dotindex].BezHIn = xlvalue;

                Canvas.SetLeft(o as Grid, (dd.Left - xlvalue) * TangentCanvas.ActualWidth - 10);


                double ylpos = TangentCanvas.ActualHeight * dd.Top - ypos;
                double ylvalue = ylpos / TangentCanvas.ActualHeight;

                // Negation makes the offset positive when the pointer is below the dot, matching
                // how Top plus BezVIn places the handle.
                double yvalue = ylvalue * -1;

                CurveDotsList.Items[dotindex].BezVIn = yvalue;
                Canvas.SetTop(o as Grid, (dd.Top+yvalue) * TangentCanvas.ActualHeight - 10);

                // A locked dot keeps its handles on one line: the out-handle's vertical offset is
                // recomputed from the new in-handle slope, as in LockTangents. The xlvalue check
                // avoids dividing by a zero length.
                if (dd.IsLocked&&xlvalue>0)
                {
                    double ratioOfTangents = dd.BezVIn / dd.BezHIn;

                    dd.BezVOut = dd.BezHOut * ratioOfTangents * -1;

                    // The out-handle grid is taken as the next canvas child, which relies on the
                    // in-then-out order from PaintTangentDots.
                    int positionOfOutDot = TangentCanvas.Children.IndexOf(o as Grid);

                    Grid final_tangleout = TangentCanvas.Children[positionOfOutDot + 1] as Grid;

                    Canvas.SetTop(final_tangleout, (dd.Top + dd.BezVOut) * TangentCanvas.ActualHeight - 10);
                }


                ColorGradingColorCurves.Instance.RePaint(CurveCurrent.currentDragObject);
                ColorGradingColorCurves.Instance.Curve_Update(true);
            }
        }

        /// <summary>
        /// Mirror of DragDot for an out-handle. The length is the pointer's distance right of the
        /// dot, limited to the gap to the next dot. For the last dot the limit is the first dot's
        /// Left plus the space right of the last dot. For a locked dot, the in-handle's vertical
        /// offset follows the new slope, and the in-handle grid, the previous canvas child, is
        /// moved to match.
        /// </summary>
        void DragOutDot(object o, MouseEventArgs s)
        {
            if (CurveCurrent.currentDragObject == DragObject.Tangent)
            {
                var mouse = s.GetPosition(TangentCanvas);

                double ypos = mouse.Y;
                double xpos = mouse.X;

                CurveDot dd = (o as Grid).DataContext as CurveDot;

                int dotindex = CurveDotsList.Items.IndexOf(dd);

                // Example: dot Left 0.4, next Left 0.7 and the pointer at 0.9 of the width give
                // 0.5, clamped to 0.3.
                double xlpos = xpos - TangentCanvas.ActualWidth * dd.Left;
                double xlvalue = xlpos / TangentCanvas.ActualWidth;


                double minrange = 0;
                double maxrange = 1;

                if (CurveDotsList.Items.Count > 1)
                {
                    for (int i = 0; i < CurveDotsList.Items.Count; i++)
                    {
                        if (i == CurveDotsList.Items.Count-1 && CurveDotsList.Items[CurveDotsList.Items.Count-1] == dd)
                        {
                            maxrange = CurveDotsList.Items[0].Left + (1 - CurveDotsList.Items[i].Left);
                            break;
                        }
                        else if (CurveDotsList.Items[i] == dd)
                        {
                            maxrange = CurveDotsList.Items[i+1].Left - CurveDotsList.Items[i].Left;
                            break;
                        }
                    }

                }


                if (xlvalue <= minrange)
                {
                    xlvalue = minrange;
                }
                if (xlvalue >= maxrange)
                {
                    xlvalue = maxrange;
                }


                CurveDotsList.Items[dotindex].BezHOut = xlvalue;

                Canvas.SetLeft(o as Grid, (dd.Left + xlvalue) * TangentCanvas.ActualWidth - 10);


                double ylpos = TangentCanvas.ActualHeight * dd.Top - ypos;
                double ylvalue = ylpos / TangentCanvas.ActualHeight;

                double yvalue = ylvalue * -1;


                CurveDotsList.Items[dotindex].BezVOut = yvalue;
                Canvas.SetTop(o as Grid, (dd.Top + yvalue) * TangentCanvas.ActualHeight - 10);

                if (dd.IsLocked && xlvalue > 0)
                {
                    double ratioOfTangents = dd.BezVOut / dd.BezHOut;

                    dd.BezVIn = dd.BezHIn * ratioOfTangents * -1;

                    int positionOfInDot = TangentCanvas.Children.IndexOf(o as Grid);

                    Grid final_tanglein = TangentCanvas.Children[positionOfInDot - 1] as Grid;

                    Canvas.SetTop(final_tanglein, (dd.Top + dd.BezVIn) * TangentCanvas.ActualHeight - 10);
                }

                // Writes the four handle values to the console on every move.
                Console.WriteLine("BezVIn:" + dd.BezVIn.ToString() + " " + "BezVOut:" + dd.BezVOut.ToString());

                Console.WriteLine("BezHIn:" + dd.BezHIn.ToString() + " " + "BezHOut:" + dd.BezHOut.ToString());


                ColorGradingColorCurves.Instance.RePaint(CurveCurrent.currentDragObject);
                ColorGradingColorCurves.Instance.Curve_Update(true);
            }
        }

        /// <summary>
        /// Ends a tangent drag. The drag state is reset before the capture is released, because
        /// releasing raises LostMouseCapture; LostCapture would otherwise close the undo block a
        /// second time.
        /// </summary>
        void FinishedDragDot(object o, MouseButtonEventArgs s)
        {
            if (CurveCurrent.currentDragObject == DragObject.Tangent)
            {
                CurveCurrent.currentDragObject = DragObject.None;
                ColorGrading_View.Instance.EndUndoBlock(false, false);
            }

            (o as Grid).ReleaseMouseCapture();
        }

        /// <summary>
        /// Runs after FinishedDragDot releases capture and also when capture is taken away
        /// mid-drag. Only in the second case is the state still Tangent, so only then is the undo
        /// block closed here. The final repaint runs with no drag object.
        /// </summary>
        void LostCapture(object o, MouseEventArgs s)
        {
            if (CurveCurrent.currentDragObject == DragObject.Tangent)
            {
                ColorGrading_View.Instance.EndUndoBlock(false, false);
            }

            CurveCurrent.currentDragObject = DragObject.None;

            ColorGradingColorCurves.Instance.RePaint(CurveCurrent.currentDragObject);
        }
    }
}
