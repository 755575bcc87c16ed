using CalsaVel.RaldaVo.Skins;
using CalsaVel.Vegas.ColorGradingPanel;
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
    /// Interaction logic for TangentControl.xaml
    /// </summary>
    public partial class TangentControl : UserControl
    {
        public TangentControl()
        {
            InitializeComponent();
        }

        /// <summary>         
        /// Adjusts a tangent that may exceed its bounds when close to a dot.         
        /// </summary>         
        public void CheckTangentDots()
        {
            // Every branch reads the neighbour at i + 1 or i - 1, so with a single dot those
            // indexes would not exist.
            if (DotsList.Items.Count > 1) //only does this if there are at least 2 dots
            {
                for (var i = 0; i < DotsList.Items.Count; i++) //goes through the list and gets every tangent
                {
                    //gets the actual position (in Canvas width units) of the IN tangents of the dots
                    var inTangent = TangentCanvas.ActualWidth * DotsList.Items[i].Left - TangentCanvas.ActualWidth * DotsList.Items[i].BezHIn;

                    //gets the actual position (in Canvas width units) of the OUT tangents of the dots
                    var outTangent = TangentCanvas.ActualWidth * DotsList.Items[i].Left + TangentCanvas.ActualWidth * DotsList.Items[i].BezHOut;

                    #region Check Tangents and Bound

                    // checks the first dot
                    if (i == 0)
                    {
                        //we need this for rolling bounds on the startup functionality
                        var rolloutDistance = TangentCanvas.ActualWidth - TangentCanvas.ActualWidth * DotsList.Items[DotsList.Items.Count - 1].Left;

                        //bounds the In tangent
                        if (Modes.currentMode == Mode.AllMode || Modes.currentMode == Mode.HvS || Modes.currentMode == Mode.HvL)
                        {
                            // inTangent is measured from the left edge, so a negative value has
                            // wrapped past it. It may wrap only as far as the gap from the last
                            // dot to the right edge.
                            if (inTangent < rolloutDistance * -1) //It is out of bound to the far left
                            {
                                //bound far left
                                var adjustedInTangent = TangentCanvas.ActualWidth * DotsList.Items[i].Left + rolloutDistance;
                                // This stores Left + (1 - lastLeft). For example, Left 0.1 and
                                // last Left 0.8 give 0.3.
                                DotsList.Items[i].BezHIn = adjustedInTangent / TangentCanvas.ActualWidth;
                            }
                        }

                        //bounds the Out tangent
                        if (outTangent > TangentCanvas.ActualWidth * DotsList.Items[i + 1].Left) 
                        {
                            //bound at the next dot
                            var adjustedOutTangent = TangentCanvas.ActualWidth * DotsList.Items[i + 1].Left - TangentCanvas.ActualWidth * DotsList.Items[i].Left;
                            // The tangent is capped so the handle sits exactly on the next dot.
                            DotsList.Items[i].BezHOut = adjustedOutTangent / TangentCanvas.ActualWidth;
                        }
                    }

                    //checks the last dot
                    else if (i == DotsList.Items.Count - 1)
                    {

                        //bounds the In tangent
                        if (inTangent < TangentCanvas.ActualWidth * DotsList.Items[i-1].Left) //It is overlapping the previous dot's out tangent
                        {
                            //bound at the previous dot
                            var adjustedInTangent = TangentCanvas.ActualWidth * DotsList.Items[i].Left - TangentCanvas.ActualWidth * DotsList.Items[i - 1].Left;
                            // The tangent is capped so the handle sits exactly on the previous
                            // dot.
                            DotsList.Items[i].BezHIn = adjustedInTangent / TangentCanvas.ActualWidth;
                        }

                        //bounds the Out tangent
                        var endOfCanvas = TangentCanvas.ActualWidth + TangentCanvas.ActualWidth * DotsList.Items[0].Left; //The end of the canvas for the out tangent

                        //rolling bounds
                        if (Modes.currentMode == Mode.AllMode || Modes.currentMode == Mode.HvS || Modes.currentMode == Mode.HvL)
                        {
                            if (outTangent > endOfCanvas) //It is out of bound to the far right
                            {
                                //bound far right
                                var adjustedOutTangent = endOfCanvas - TangentCanvas.ActualWidth * DotsList.Items[i].Left;
                                // This stores 1 + firstLeft - lastLeft. For example, 1 + 0.1 - 0.8
                                // = 0.3.
                                DotsList.Items[i].BezHOut = adjustedOutTangent / TangentCanvas.ActualWidth;
                            }
                        }
                    }

                    //if it is a middle dot 
                    else if (i > 0 && i < DotsList.Items.Count - 1) //not the first or last dot
                    {
                        //bounds the In tangent
                        if (inTangent < TangentCanvas.ActualWidth * DotsList.Items[i - 1].Left) //It is overlapping the previous dot's out tangent
                        {
                            //bound at the previous dot
                            var adjustedInTangent = TangentCanvas.ActualWidth * DotsList.Items[i].Left - TangentCanvas.ActualWidth * DotsList.Items[i - 1].Left;
                            DotsList.Items[i].BezHIn = adjustedInTangent / TangentCanvas.ActualWidth;
                        }

                        //bounds the Out tangent
                        if (outTangent > TangentCanvas.ActualWidth * DotsList.Items[i + 1].Left) //It is overlapping the next dot's in tangent
                        {
                            //bound at the next dot
                            var adjustedOutTangent = TangentCanvas.ActualWidth * DotsList.Items[i + 1].Left - TangentCanvas.ActualWidth * DotsList.Items[i].Left;
                            DotsList.Items[i].BezHOut = adjustedOutTangent / TangentCanvas.ActualWidth;
                        }
                    }

                    #endregion
                }
            }
        }

        /// <summary>         
        /// Locks the tangents so they maintain as a pair of opposite tangents that form smooth lines through the dots.         
        /// </summary>         
        public void LockTangents()
        {
            // With fewer than 2 dots, tangents are never locked.
            if (DotsList.Items.Count > 1) //only does this if there are at least 2 dots
            {
                for (var i = 0; i < DotsList.Items.Count; i++) //loops through to get each dot and then equalizes their tangents
                {
                    if (DotsList.Items[i].IsLocked == true) //only for tangents locked
                    {
                        var inHorizontal = DotsList.Items[i].BezHIn;
                        var outHorizontal = DotsList.Items[i].BezHOut;
                        var inVertical = DotsList.Items[i].BezVIn;
                        var outVertical = DotsList.Items[i].BezVOut;

                        // When both reaches are equal, the Out side drives.
                        if (inHorizontal < outHorizontal)
                        {
                            // The tangent with the shorter horizontal reach keeps its slope and
                            // the other one is mirrored to match. For example, in H 0.1 and V 0.05
                            // give slope 0.5, so an out H of 0.2 gets VOut = -0.1.
                            var ratioVertical = inVertical / inHorizontal;
                            // The ratio is computed before this check, but it is only used when
                            // the divisor is positive.
                            if (inHorizontal > 0) //do not divide by zero!
                            {
                                DotsList.Items[i].BezVOut = outHorizontal * ratioVertical * -1;
                            }
                        }
                        else
                        {
                            var ratioVertical = outVertical / outHorizontal;
                            if (outHorizontal > 0) //do not divide by zero!
                            {
                                DotsList.Items[i].BezVIn = inHorizontal * ratioVertical * -1;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This method is run when the LINE is SMOOTH and it recalculates the position of the dots given changes such as content aspect ratio and clip selection.
        /// </summary>
        public void CheckTangentDotsSmooth()
        {
            // The neighbour lookups below need at least 2 dots.
            if (DotsList.Items.Count > 1) //only does this if there are at least 2 dots
            {
                for (var i = 0; i < DotsList.Items.Count; i++) //goes through the list and gets every tangent
                {
                    #region Get Accurate Position of Tangents

                    // checks the first dot
                    if (i == 0)
                    {
                        var posInTangent = TangentCanvas.ActualWidth * DotsList.Items[i].Left;
                        var posOutTangent = TangentCanvas.ActualWidth * DotsList.Items[i + 1].Left;

                        //we need this for the StartUP when the rollover affect is needed
                        var rolloutDistance = TangentCanvas.ActualWidth - TangentCanvas.ActualWidth * DotsList.Items[DotsList.Items.Count - 1].Left;

                        // Only hue-axis modes wrap around. In other modes the first dot's In
                        // tangent keeps its value.
                        if (Modes.currentMode == Mode.AllMode || Modes.currentMode == Mode.HvS || Modes.currentMode == Mode.HvL)
                        {
                            //bounds the In tangent (once for smoothing)
                            var average = (posInTangent + rolloutDistance) / 2;
                            DotsList.Items[i].BezHIn = average / TangentCanvas.ActualWidth;
                        }

                        //bounds the Out tangent (once for smoothing)
                        var inverse = (posOutTangent - posInTangent) / 2;
                        DotsList.Items[i].BezHOut = inverse / TangentCanvas.ActualWidth;
                    }

                    //checks the last dot
                    else if (i == DotsList.Items.Count - 1)
                    {
                        var actualPositionOfDot = TangentCanvas.ActualWidth * DotsList.Items[i].Left;
                        var posBeforeDot = TangentCanvas.ActualWidth * DotsList.Items[i - 1].Left;
                        var rolloutDistance = TangentCanvas.ActualWidth - TangentCanvas.ActualWidth * DotsList.Items[DotsList.Items.Count - 1].Left;
                        var posAfterDot = TangentCanvas.ActualWidth * DotsList.Items[0].Left;

                        //gets two tangents for the last dot
                        var average = (actualPositionOfDot - posBeforeDot) / 2;
                        DotsList.Items[i].BezHIn = average / TangentCanvas.ActualWidth;

                        // Only the wrapping modes set the last dot's Out tangent.
                        if (Modes.currentMode == Mode.AllMode || Modes.currentMode == Mode.HvS || Modes.currentMode == Mode.HvL)
                        {
                            // This gives half the wrapped gap to the first dot, matching the first
                            // dot's In tangent. For example, (0.2 + 0.1) / 2 = 0.15.
                            var inverse = (rolloutDistance + posAfterDot) / 2;
                            DotsList.Items[i].BezHOut = inverse / TangentCanvas.ActualWidth;
                        }
                    }

                    //if it is a middle dot 
                    else if (i > 0 && i < DotsList.Items.Count - 1) //not the first or last dot
                    {
                        //gets tangents for a middle dot
                        var posBeforeDot = TangentCanvas.ActualWidth * DotsList.Items[i - 1].Left;
                        var posAfterDot = TangentCanvas.ActualWidth * DotsList.Items[i + 1].Left;
                        var actualPositionOfDot = TangentCanvas.ActualWidth * DotsList.Items[i].Left;

                        //In tangent
                        var average = (actualPositionOfDot - posBeforeDot) / 2;
                        DotsList.Items[i].BezHIn = average / TangentCanvas.ActualWidth;

                        //out tangent
                        var inverse = (posAfterDot - actualPositionOfDot) / 2;
                        DotsList.Items[i].BezHOut = inverse / TangentCanvas.ActualWidth;
                    }

                    #endregion
                }
            }
        }
        public void PaintTangentDots()
        {
            // The hue-axis modes draw the curve as a loop, so every dot gets both handles. The
            // saturation and luminance axes are finite and use the version that hides the end
            // handles.
            if(Modes.currentMode == Mode.AllMode || Modes.currentMode == Mode.HvS || Modes.currentMode == Mode.HvL)
            {
                PaintAroundTheWorldTangentDots();
            }
            if(Modes.currentMode == Mode.SvH || Modes.currentMode == Mode.SvS || Modes.currentMode == Mode.SvL)
            {
                PaintFiniteTangentDots();
            }
            if (Modes.currentMode == Mode.LvH || Modes.currentMode == Mode.LvS || Modes.currentMode == Mode.LvL)
            {
                PaintFiniteTangentDots();
            }
        }

        #region Paint the Tangent Dots

        /// <summary> Paints the Tangent Dots on the Canvas for finite curves.</summary>         
        public void PaintFiniteTangentDots()
        {
            // Clearing first keeps the canvas holding only the In/Out grid pairs, which the drag
            // code finds by child index. The new grids get fresh handlers, so the cleared grids
            // take their handlers with them.
            TangentCanvas.Children.Clear(); //Wipe out to redraw

            //loops through to create a visual/click/draggable dot for each tangent and put it in place
            for (var i = 0; i < DotsList.Items.Count; i++) //cycles through all dots
            {
                #region In Tangent

                //creates a grid
                var grid = new Grid();
                grid.Width = 20; //just a bigger area for the mouse to grip
                grid.Height = 20;

                //sets DataContext
                grid.DataContext = DotsList.Items[i];

                //sets the grid positionally on the canvas
                var posInTangent = TangentCanvas.ActualWidth * DotsList.Items[i].Left - TangentCanvas.ActualWidth * DotsList.Items[i].BezHIn;
                var posValueInTangent = TangentCanvas.ActualHeight * DotsList.Items[i].Top + TangentCanvas.ActualHeight * DotsList.Items[i].BezVIn;
                // The 20px grid is shifted by half its size, so its centre sits on the tangent
                // point.
                Canvas.SetLeft(grid, (posInTangent) - 10);
                Canvas.SetTop(grid, (posValueInTangent) - 10);

                //set dragging events
                grid.Background = new SolidColorBrush(Colors.Transparent);
                // Handlers are attached to each new grid. The cleared grids go away with theirs.
                grid.MouseEnter += (o, s) => { OverDragDot(o, s); };
                grid.MouseLeave += (o, s) => { LeaveDragDot(o, s); };
                grid.MouseDown += (o, s) => { StartDragDot(o, s); };
                grid.MouseMove += (o, s) => { DragDot(o, s); };
                grid.MouseUp += (o, s) => { FinishedDragDot(o, s); };
                grid.LostMouseCapture += (o, s) => { LostCapture(o, s); };

                //show or don't show
                if (Current.currentLineSetting == LineSetting.Smooth || Current.currentLineSetting == LineSetting.Selected)
                {
                    // These checks run in order and later ones override earlier ones. Smooth hides
                    // everything, Unselect shows everything, and Selected shows only the selected
                    // dot.
                    grid.Visibility = Visibility.Hidden;
                }
                if (Current.currentLineSetting == LineSetting.Unselect)
                {
                    grid.Visibility = Visibility.Visible;
                }
                //keeping these separate to determine some small differences
                if (DotsList.Items[i].IsSelected == true && Current.currentLineSetting == LineSetting.Selected)
                {
                    grid.Visibility = Visibility.Visible;
                }

                //first dot should not have an In tangent
                if(i == 0)
                {
                    // The end-handle rule is applied last, so it overrides every visibility
                    // setting. The grid is still added so the In/Out child pairing stays intact.
                    grid.Visibility = Visibility.Hidden;
                }
                        
                //adds grid to Canvas
                TangentCanvas.Children.Add(grid);

                //creates circle
                var dotIn = new Ellipse();
                dotIn.Fill = (SolidColorBrush)Resources["TextColor"]; //darktowhite
                dotIn.Stroke = (SolidColorBrush)Resources["ColorBG"]; //whitetodark
                dotIn.StrokeThickness = 1;
                dotIn.Width = 8;
                dotIn.Height = 8;

                //adds circle to grid
                grid.Children.Add(dotIn);
                #endregion

                #region Out Tangent

                //creates a grid
                var gridOut = new Grid();
                gridOut.Width = 20; //just a bigger area for the mouse to grip
                gridOut.Height = 20;

                //sets DataContext
                gridOut.DataContext = DotsList.Items[i];

                //sets the grid positionally on the canvas
                var posOutTangent = TangentCanvas.ActualWidth * DotsList.Items[i].Left + TangentCanvas.ActualWidth * DotsList.Items[i].BezHOut;
                var posValueOutTangent =  TangentCanvas.ActualHeight * DotsList.Items[i].Top + TangentCanvas.ActualHeight * DotsList.Items[i].BezVOut;
                Canvas.SetLeft(gridOut, (posOutTangent) - 10);
                Canvas.SetTop(gridOut, (posValueOutTangent) - 10);

                //creates the dragging events for the grid
                gridOut.Background = new SolidColorBrush(Colors.Transparent); //it needs a color to create the mouse events
                gridOut.MouseEnter += (o, s) => { OverDragDot(o, s); };
                gridOut.MouseLeave += (o, s) => { LeaveDragDot(o, s); };
                gridOut.MouseDown += (o, s) => { StartDragDot(o, s); };
                gridOut.MouseMove += (o, s) => { DragOutDot(o, s); };
                gridOut.MouseUp += (o, s) => { FinishedDragDot(o, s); };
                gridOut.LostMouseCapture += (o, s) => { LostCapture(o, s); };

                //show or don't show
                if (Current.currentLineSetting == LineSetting.Smooth || Current.currentLineSetting == LineSetting.Selected)
                {
                    gridOut.Visibility = Visibility.Hidden;
                }
                if (Current.currentLineSetting == LineSetting.Unselect)
                {
                    gridOut.Visibility = Visibility.Visible;
                }
                //keeping these separate to determine some small differences
                if (DotsList.Items[i].IsSelected == true && Current.currentLineSetting == LineSetting.Selected)
                {
                    gridOut.Visibility = Visibility.Visible;
                }

                //last dot should never have an OUT tangent on the overall curve
                if (i == DotsList.Items.Count - 1)
                {
                    // The grid is still added even when hidden, which keeps the index pairing the
                    // drag code relies on.
                    gridOut.Visibility = Visibility.Hidden;
                }

                //adds grid to Canvas
                TangentCanvas.Children.Add(gridOut);

                //creates circle
                var dotOut = new Ellipse();
                dotOut.Fill = (SolidColorBrush)Resources["TextColor"]; //darktowhite
                dotOut.Stroke = (SolidColorBrush)Resources["ColorBG"]; //whitetodark
                dotOut.StrokeThickness = 1;
                dotOut.Width = 8;
                dotOut.Height = 8;

                //adds circle to grid
                gridOut.Children.Add(dotOut);

                #endregion
            }
        }

        /// <summary> Paints the Tangent Dots on the Canvas for infinite curves.</summary>         
        public void PaintAroundTheWorldTangentDots()
        {
            // Clearing first keeps the canvas holding only the In/Out grid pairs, which the drag
            // code finds by child index.
            TangentCanvas.Children.Clear(); //Wipe out to redraw

            //loops through to create a visual/click/draggable dot for each tangent and put it in place
            for (var i = 0; i < DotsList.Items.Count; i++) //cycles through all dots
            {
                #region In Tangent

                //creates a grid
                var grid = new Grid();
                grid.Width = 20; //just a bigger area for the mouse to grip
                grid.Height = 20;

                //sets DataContext
                grid.DataContext = DotsList.Items[i];

                //sets the grid positionally on the canvas
                var posInTangent = TangentCanvas.ActualWidth * DotsList.Items[i].Left - TangentCanvas.ActualWidth * DotsList.Items[i].BezHIn;
                var posValueInTangent = TangentCanvas.ActualHeight * DotsList.Items[i].Top + TangentCanvas.ActualHeight * DotsList.Items[i].BezVIn;
                Canvas.SetLeft(grid, (posInTangent) - 10);
                Canvas.SetTop(grid, (posValueInTangent) - 10);

                //set dragging events
                grid.Background = new SolidColorBrush(Colors.Transparent);
                grid.MouseEnter += (o, s) => { OverDragDot(o, s); };
                grid.MouseLeave += (o, s) => { LeaveDragDot(o, s); };
                grid.MouseDown += (o, s) => { StartDragDot(o, s); };
                grid.MouseMove += (o, s) => { DragDot(o, s); };
                grid.MouseUp += (o, s) => { FinishedDragDot(o, s); };
                grid.LostMouseCapture += (o, s) => { LostCapture(o, s); };

                //show or don't show
                if (Current.currentLineSetting == LineSetting.Smooth || Current.currentLineSetting == LineSetting.Selected)
                {
                    grid.Visibility = Visibility.Hidden;
                }
                if (Current.currentLineSetting == LineSetting.Unselect)
                {
                    grid.Visibility = Visibility.Visible;
                }
                //keeping these separate to determine some small differences
                if (DotsList.Items[i].IsSelected == true && Current.currentLineSetting == LineSetting.Selected)
                {
                    grid.Visibility = Visibility.Visible;
                }

                //adds grid to Canvas
                TangentCanvas.Children.Add(grid);

                //creates circle
                var dotIn = new Ellipse();
                dotIn.Fill = (SolidColorBrush)Resources["TextColor"]; //darktowhite
                dotIn.Stroke = (SolidColorBrush)Resources["ColorBG"]; //whitetodark
                dotIn.StrokeThickness = 1;
                dotIn.Width = 8;
                dotIn.Height = 8;

                //adds circle to grid
                grid.Children.Add(dotIn);
                #endregion

                #region Out Tangent

                //creates a grid
                var gridOut = new Grid();
                gridOut.Width = 20; //just a bigger area for the mouse to grip
                gridOut.Height = 20;

                //sets DataContext
                gridOut.DataContext = DotsList.Items[i];

                //sets the grid positionally on the canvas
                var posOutTangent = TangentCanvas.ActualWidth * DotsList.Items[i].Left + TangentCanvas.ActualWidth * DotsList.Items[i].BezHOut;
                var posValueOutTangent = TangentCanvas.ActualHeight * DotsList.Items[i].Top + TangentCanvas.ActualHeight * DotsList.Items[i].BezVOut;
                Canvas.SetLeft(gridOut, (posOutTangent) - 10);
                Canvas.SetTop(gridOut, (posValueOutTangent) - 10);

                //creates the dragging events for the grid
                gridOut.Background = new SolidColorBrush(Colors.Transparent); //it needs a color to create the mouse events
                gridOut.MouseEnter += (o, s) => { OverDragDot(o, s); };
                gridOut.MouseLeave += (o, s) => { LeaveDragDot(o, s); };
                gridOut.MouseDown += (o, s) => { StartDragDot(o, s); };
                gridOut.MouseMove += (o, s) => { DragOutDot(o, s); };
                gridOut.MouseUp += (o, s) => { FinishedDragDot(o, s); };
                gridOut.LostMouseCapture += (o, s) => { LostCapture(o, s); };

                //show or don't show
                if (Current.currentLineSetting == LineSetting.Smooth || Current.currentLineSetting == LineSetting.Selected)
                {
                    gridOut.Visibility = Visibility.Hidden;
                }
                if (Current.currentLineSetting == LineSetting.Unselect)
                {
                    gridOut.Visibility = Visibility.Visible;
                }
                //keeping these separate to determine some small differences
                if (DotsList.Items[i].IsSelected == true && Current.currentLineSetting == LineSetting.Selected)
                {
                    gridOut.Visibility = Visibility.Visible;
                }
                //adds grid to Canvas
                TangentCanvas.Children.Add(gridOut);

                //creates circle
                var dotOut = new Ellipse();
                dotOut.Fill = (SolidColorBrush)Resources["TextColor"]; //darktowhite
                dotOut.Stroke = (SolidColorBrush)Resources["ColorBG"]; //whitetodark
                dotOut.StrokeThickness = 1;
                dotOut.Width = 8;
                dotOut.Height = 8;

                //adds circle to grid
                gridOut.Children.Add(dotOut);

                #endregion
            }
        }
        #endregion



        #region Drag Dots Directly

        /// <summary>         
        /// Just changes the mouse cursor to let the user know he is over a drag dot.         
        /// </summary>         
        private void OverDragDot(object o, MouseEventArgs s)
        {
            // OverrideCursor applies to the whole application, so the leave handler resets it.
            Mouse.OverrideCursor = Cursors.SizeAll;
        }
        /// <summary>         
        /// Lets the mouse know it is away from the dots.         
        /// </summary>         
        private void LeaveDragDot(object o, MouseEventArgs s)
        {
            // Setting the cursor to null restores normal cursor handling.
            Mouse.OverrideCursor = null;
        }

        /// <summary>         
        /// Just let us know we started a drag event.         
        /// </summary>         
        private void StartDragDot(object o, MouseButtonEventArgs s)
        {
            // Every mouse down opens an undo block named after the colour selected in the toolbar.
            ColorGradingHSLCurves.Instance.StartUndoBlock(((ContentControl)ColorGradingHSLCurves.Instance.Toolbar_HSL.ComboBox_ColorSelection.SelectedItem).Content.ToString());

            //this object
            Dot dot = (o as Grid).DataContext as Dot;

            //changes mouse state
            Current.currentDragObject = DragObject.Tangent;

            //forces mouse to continue being aware of the grid object           
            (o as Grid).CaptureMouse();
        }

        /// <summary>         
        /// logic for manipulating the grid object (tangent In type)         
        /// directly based on the mouse movements.         
        /// </summary>         
        private void DragDot(object o, MouseEventArgs s)
        {
            // Moves are ignored unless a tangent drag was started by mouse down.
            if (Current.currentDragObject == DragObject.Tangent)
            {
                var pos = s.GetPosition(TangentCanvas);
                var y = pos.Y;
                var x = pos.X;

                //this object
                Dot dot = (o as Grid).DataContext as Dot;

                //the dot's index in the list
                var iDot = DotsList.Items.IndexOf(dot);

                //sets dot to that position
                var newInTanHorizonal = TangentCanvas.ActualWidth * dot.Left - x;
                var ratioHorizontal = newInTanHorizonal / TangentCanvas.ActualWidth;


                //bounds tangents here (DEFAULT)
                var lowerBoundHorizontal = 0.0;
                var upperBoundHorizontal = 1.0;

                //bounds the tangents here (other dots exist)
                if (DotsList.Items.Count > 1)
                {
                    for (var i = 0; i < DotsList.Items.Count; i++)
                    {
                        if (i == 0 && DotsList.Items[i] == dot) //if this first dot we are dragging
                        {
                            //we need to get rollover distance here
                            upperBoundHorizontal = DotsList.Items[i].Left + (1.0 - DotsList.Items[DotsList.Items.Count - 1].Left);
                            break;
                        }
                        else if (DotsList.Items[i] == dot) //if this is dot we are dragging
                        {
                            //previous dot will be the lower bound
                            upperBoundHorizontal = DotsList.Items[i].Left - DotsList.Items[i-1].Left;
                            break;
                        }
                    }
                }

                // BezHIn is stored as a positive leftward distance in canvas-width fractions. It
                // is clamped to the range 0 up to the bound, so dragging to the right of the dot
                // gives 0.
                if (ratioHorizontal <= lowerBoundHorizontal)
                {
                    ratioHorizontal = lowerBoundHorizontal;
                }

                if (ratioHorizontal >= upperBoundHorizontal)
                {
                    ratioHorizontal = upperBoundHorizontal;
                }

                DotsList.Items[iDot].BezHIn = ratioHorizontal;
                // Only this grid is moved here instead of repainting everything, which keeps
                // capture on the same element during the drag.
                Canvas.SetLeft(o as Grid, (dot.Left - ratioHorizontal) * TangentCanvas.ActualWidth - 10);

                //vertical setting
                var newVerticalInTangent = TangentCanvas.ActualHeight * dot.Top - y;
                var ratioVertical = newVerticalInTangent / TangentCanvas.ActualHeight;
                // Canvas Y grows downward, so the sign is flipped to match the Top + BezVIn
                // formula used when painting. For example, with height 200, Top 0.5 and the mouse
                // at y 140, (100 - 140) / 200 = -0.2 becomes 0.2. The grid is then placed at (0.5
                // + 0.2) * 200 = 140.
                ratioVertical = ratioVertical * -1; //we have to invert this because this one uses a top position interpretation instead of a height interpretation
                DotsList.Items[iDot].BezVIn = ratioVertical;
                Canvas.SetTop(o as Grid, (dot.Top + ratioVertical) * TangentCanvas.ActualHeight - 10);

                //locks the tangents
                if (dot.IsLocked == true)
                {
                    // BezHIn was just set to ratioHorizontal, so this check keeps the slope
                    // division below from dividing by zero. At 0 the paired tangent is left as it
                    // was.
                    if(ratioHorizontal > 0)
                    {
                        var ratioOfTangents = dot.BezVIn / dot.BezHIn;
                        // The opposite tangent keeps its own length but takes the mirrored slope,
                        // so both handles stay on one straight line through the dot.
                        dot.BezVOut = dot.BezHOut * ratioOfTangents * -1;

                        //finds the position of the grid right next to this one to update it
                        var positionOfOutDot = TangentCanvas.Children.IndexOf((o as Grid)); // for an in DOT, the grid to move will be the one with a higher index or it will always be positionOfOutDot + 1
                        // Each paint pass adds a dot's In grid and then its Out grid, one after
                        // the other, and adds nothing else to TangentCanvas. So the Out grid
                        // paired with an In grid is always at the next child index. Adding any
                        // other child to the canvas would break this pairing.
                        var gridOut = TangentCanvas.Children[positionOfOutDot + 1] as Grid;
                        Canvas.SetTop(gridOut, (dot.Top + dot.BezVOut) * TangentCanvas.ActualHeight - 10);
                    }
                }

                // The curve is redrawn and updated on every mouse move.
                ColorGradingHSLCurves.Instance.RePaint(Current.currentDragObject);
                ColorGradingHSLCurves.Instance.HSLcurve_Update(false);
            }
        }

        /// <summary>         
        /// logic for manipulating the grid object (tangent Out type)         
        /// directly based on the mouse movements.         
        /// </summary>         
        private void DragOutDot(object o, MouseEventArgs s)
        {
            if (Current.currentDragObject == DragObject.Tangent)
            {
                var pos = s.GetPosition(TangentCanvas);
                var y = pos.Y;
                var x = pos.X;

                //this object
                Dot dot = (o as Grid).DataContext as Dot;

                //the dot's index in the list
                var iDot = DotsList.Items.IndexOf(dot);

                //sets dot to that position
                var newOutTanHorizonal = x - TangentCanvas.ActualWidth * dot.Left;
                var ratioHorizontal = newOutTanHorizonal / TangentCanvas.ActualWidth;


                //bounds tangents here (DEFAULT)
                var lowerBoundHorizontal = 0.0;
                var upperBoundHorizontal = 1.0;

                //bounds the tangents here (other dots exist)
                if (DotsList.Items.Count > 1)
                {
                    for (var i = 0; i < DotsList.Items.Count; i++)
                    {
                        if (i == DotsList.Items.Count - 1 && DotsList.Items[DotsList.Items.Count - 1] == dot) //if this the last dot we are dragging
                        {
                            //we need to get rollover distance here
                            upperBoundHorizontal = DotsList.Items[0].Left + (1.0 - DotsList.Items[i].Left);
                            break;
                        }
                        else if (DotsList.Items[i] == dot) //if this is dot we are dragging
                        {
                            //next dot will be the upper bound
                            upperBoundHorizontal = DotsList.Items[i +1].Left - DotsList.Items[i].Left;
                            break;
                        }
                    }
                }

                // BezHOut is a positive rightward distance, clamped to the range 0 up to the
                // bound.
                if (ratioHorizontal <= lowerBoundHorizontal)
                {
                    ratioHorizontal = lowerBoundHorizontal;
                }

                if (ratioHorizontal >= upperBoundHorizontal)
                {
                    ratioHorizontal = upperBoundHorizontal;
                }

                DotsList.Items[iDot].BezHOut = ratioHorizontal;
                Canvas.SetLeft(o as Grid, (dot.Left + ratioHorizontal) * TangentCanvas.ActualWidth - 10);

                //vertical setting
                var newVerticalOutTangent = TangentCanvas.ActualHeight * dot.Top - y;
                var ratioVertical = newVerticalOutTangent / TangentCanvas.ActualHeight;
                // The sign is flipped to match the Top + BezVOut formula used when painting, so
                // the grid lands back under the mouse.
                ratioVertical = ratioVertical * -1; //we have to invert this because this one uses a top position interpretation instead of a height interpretation
                DotsList.Items[iDot].BezVOut = ratioVertical;
                Canvas.SetTop(o as Grid, (dot.Top + ratioVertical) * TangentCanvas.ActualHeight - 10);

                //locks the tangents
                if (dot.IsLocked == true)
                {
                    // BezHOut equals ratioHorizontal here, so this guards the division below.
                    if (ratioHorizontal > 0)
                    {
                        var ratioOfTangents = dot.BezVOut / dot.BezHOut;
                        dot.BezVIn = dot.BezHIn * ratioOfTangents * -1;

                        //finds the position of the grid right next to this one to update it
                        var positionOfInDot = TangentCanvas.Children.IndexOf((o as Grid)); // for an out DOT, the grid to move will always be the one right before it, positionOfInDot - 1
                        // By the same paint order, the In grid paired with an Out grid sits at the
                        // previous child index.
                        var gridIn = TangentCanvas.Children[positionOfInDot - 1] as Grid;
                        Canvas.SetTop(gridIn, (dot.Top + dot.BezVIn) * TangentCanvas.ActualHeight - 10);
                    }
                }

                ColorGradingHSLCurves.Instance.RePaint(Current.currentDragObject);
                ColorGradingHSLCurves.Instance.HSLcurve_Update(false);
            }
        }

        private void FinishedDragDot(object o, MouseButtonEventArgs s)
        {
            (o as Grid).ReleaseMouseCapture();
        }

        private void LostCapture(object o, MouseEventArgs s)
        {
            // This runs on mouse up and on any other loss of capture, so the drag always ends.
            Current.currentDragObject = DragObject.None;
            ColorGradingHSLCurves.Instance.EndUndoBlock();
            ColorGradingHSLCurves.Instance.RePaint(Current.currentDragObject);
        }

        #endregion
    }
}
