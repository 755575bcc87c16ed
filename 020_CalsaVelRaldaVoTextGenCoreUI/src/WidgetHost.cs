/*
 * Connects one Windows Forms container control to a root widget node and turns the control's
 * events into calls on the widgets under the cursor or holding focus. Mouse input is hit tested
 * against the topmost nodes first, then against the modal widget or the whole tree. A three-state
 * machine (Inactive, PreDrag, Drag) then decides between hover, click, internal drag and a system
 * drag-and-drop with a rendered preview. Invalidations coming up from the node tree either become
 * control invalidations or, when an update callback is supplied, are counted and flushed by a 10
 * ms timer that also advances the animation timeline. Focus, tab cycling, input capture, tooltips
 * and context menus all read and change the same host fields, and Close stops every timer before
 * Dispose finishes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;

namespace CalsaVel.RaldaVo.TextGen.CoreUI
{
	/// <summary>
	/// Owns the root widget, the input state machine and all timers for a single control. Every
	/// control event is subscribed once in the constructor, so the host reacts to that control for
	/// as long as both exist.
	/// </summary>
	public class WidgetHost : IDisposable
	{
		/// <summary>
		/// Optional callback passed to the constructor. When it is set, paint invalidations are not
		/// forwarded to the control but counted, and the next timer tick calls it once if any are
		/// pending.
		/// </summary>
		public delegate void UpdateHandler();
		/// <summary>
		/// Signature for the Closing event, which takes no arguments.
		/// </summary>
		public delegate void ClosingHandler();
		/// <summary>
		/// Raised from Close after the redraw timer and every managed timer have been stopped and
		/// disposed, and before the host is marked closed.
		/// </summary>
		public event ClosingHandler Closing;

		/// <summary>
		/// Handler given to EnterCaptureMode. It receives each mouse or key event, with the other
		/// argument null, plus the point in the captured widget's local space; returning false ends
		/// the capture.
		/// </summary>
		public delegate bool CaptureEventHandler(MouseEventArgs me, KeyEventArgs ke, PointF ptf);
		/// <summary>
		/// Receives only the local point of each captured mouse event, and is called before the
		/// event handler for that same event.
		/// </summary>
		public delegate void CaptureHandler(PointF ptf);

		/// <summary>
		/// Inactive tracks hover. PreDrag starts at a mouse down on a widget and lasts until
		/// release or until the cursor leaves the slop box. Drag sends every move to the dragging
		/// widget until release or Escape.
		/// </summary>
		private enum MouseState { Inactive, PreDrag, Drag }

		// conversion flags used with Node.Convert and Node.ConcatenateNodeMatrices.
		private const uint ScreenPointFlags = 11;
		/// <summary>
		/// Used whenever a control client point is turned into a widget's local coordinates before
		/// calling one of its input handlers.
		/// </summary>
		private const uint LocalPointFlags = 27;
		/// <summary>
		/// Used to convert an invalidated bounding box into control pixels, to build the matrix
		/// that places each topmost node when drawing, and to position the drag preview.
		/// </summary>
		private const uint HostMatrixFlags = 75;
		/// <summary>
		/// Used only to compose the matrix passed to the hit test of each topmost node.
		/// </summary>
		private const uint HostHitTestFlags = 91;

		private ContainerControl control;				// the control this WidgetHost will display into.
		/// <summary>
		/// Client point of the last press or tablet packet, and the origin for every drag delta.
		/// UpdateDragAnchor and ResetMouseAnchor move it while a drag is running.
		/// </summary>
		private Point ptAnchor = new Point(0, 0);
		/// <summary>
		/// Read by MouseClientPosition, which cannot call PointToClient before the handle exists.
		/// </summary>
		private bool handleCreated = false;				// true, after the control's handle has been created.
		/// <summary>
		/// Read only by control_GotFocus, where false stops the default widget from being focused
		/// when the control gains focus.
		/// </summary>
		private bool enableInput = true;

		/// <summary>
		/// Set around the programmatic cursor move in ResetMouseAnchor, so the MouseMove raised by
		/// that move is not handled as user input.
		/// </summary>
		private bool ignoreMouseMove = false;			// allow us to turn off our Handling of the MouseMove messages.
		/// <summary>
		/// Counts tablet packets delivered since the last press. While it is above zero, positions
		/// from the control's mouse events are not turned into OnMouseDown or OnDrag calls.
		/// </summary>
		private int cTabletInput = 0;

		private Node hit;								// the node which initiated the last non-inactive tablet input state, it will continue to receive
														// input until transitioning back to the Inactive state.
		private Node subhit;							// the sub-Widget node initiating a drag within its parent Widget.
		private Node lastPress;							// the last node pressed on via the mouse - maintain this for double click support

		/// <summary>
		/// Starts as Inactive, the enum's default value.
		/// </summary>
		private MouseState mouseState;

		/// <summary>
		/// Copied from the pressed widget's DragSlop on each press. PreDrag turns into a drag once
		/// the cursor leaves this tolerance around ptAnchor on either axis.
		/// </summary>
		private Size hitSlop = new Size(0, 0);			// distance the mouse may move before a drag begins.
		/// <summary>
		/// Each widget that receives OnMouseDown is pushed here, and mouseUp pops them in reverse
		/// order. A nested re-hit-test in form_MouseDown can push a second widget during the same
		/// press.
		/// </summary>
		private Stack<Widget> mouseUpStack = new Stack<Widget>();	// widgets which receive OnMouseUp when the mouse is released.

		/// <summary>
		/// Set through the ModalWidget property, which notifies both the outgoing and the incoming
		/// widget. While it is set, hit tests below the topmost nodes are confined to its subtree.
		/// </summary>
		private Widget modalWidget = null;				// if non-null, currently in modal state for the specified widget

		private Widget focusWidget = null;				// currently focused node.
		/// <summary>
		/// Position of the focused widget in the enumeration that tab cycling uses.
		/// GetCurrentFocusWidget uses it to pick a replacement when the focused widget has left the
		/// tree.
		/// </summary>
		private int ixFocus;                            // index of last focused widget

		/// <summary>
		/// An explicit default set here overrides the first-widget fallback in the DefaultWidget
		/// getter.
		/// </summary>
		private Widget defaultWidget = null;			// defaults to the first drawn node with a TabStop.
		public static int FocusRestoreMsg = 0x464;

		/// <summary>
		/// Refilled by PrepForDraw whenever the layout has changed. These nodes are drawn after the
		/// main tree and hit tested before it, last entry first, so they lie above everything else
		/// both visually and for input.
		/// </summary>
		private List<Node> topMostNodes = new List<Node>();

		private StyleSheet stylesheet;					// the root Style Sheet.
		/// <summary>
		/// When above 0.001, Draw makes a second pass over the tree with this value; setting it
		/// invalidates the whole root.
		/// </summary>
		private double isometric_separation = 0;

		/// <summary>
		/// When true and no update callback is set, each invalidated rectangle is first filled red
		/// straight onto the window and the thread sleeps for 10 ms before the real invalidation.
		/// </summary>
		private bool debugInvalidation = false;
		/// <summary>
		/// Holds the single rendered drag preview and shows it as an overlay while a system
		/// drag-and-drop is running.
		/// </summary>
		private ImageListEx imageListDrag;
		/// <summary>
		/// Built on the first system drag and reused for every later preview.
		/// </summary>
		private CoreGraphics.FilterLibrary.SimpleMask dragMask = null;
		/// <summary>
		/// Drop target widget currently under the cursor during an incoming drag. It gets
		/// OnDragDropEnter once, then query and over calls, and finally OnDragDropLeave or
		/// OnDragDrop when it stops being the target.
		/// </summary>
		private Widget dragTarget;
		/// <summary>
		/// While set, HandleCapture consumes every mouse and key event before any hit testing or
		/// focus handling takes place.
		/// </summary>
		private Widget widgetCaptured;					// widget that wants ALL the mouse and key inputs.
		private CaptureEventHandler captureEventHandler;// ... delegate for processing input events
		private CaptureHandler captureHandler;

		/// <summary>
		/// Makes the body of Close run once; later calls find it set and do nothing.
		/// </summary>
		private bool closed = false;
		/// <summary>
		/// Set once in the constructor. While true, Refresh skips resizing the root to the client
		/// rectangle.
		/// </summary>
		private bool dpiActive = false;
		/// <summary>
		/// Set by RegisterForTabletInput. It enables packet reads on press, packet flushing on
		/// release and unregistration when the handle is destroyed.
		/// </summary>
		private bool registeredForTabletInput = false;
		private UpdateHandler update;

		#region Constructor
		/// <summary>
		/// Creates a placeholder node, responsible for sizing our controls appropriately.
		/// </summary>
		public WidgetHost(ContainerControl control, UpdateHandler update, StyleSheet stylesheet)
		{
			this.control = control;						// save the control to manage

			// The mouse, keyboard, focus, size and drag events below route all input through the
			// handlers of this class.
			this.control.MouseDown += new MouseEventHandler( form_MouseDown );
			this.control.MouseUp += new MouseEventHandler(form_MouseUp);
			this.control.MouseMove += new MouseEventHandler(form_MouseMove);
			this.control.DoubleClick += new EventHandler(control_DoubleClick);
			this.control.MouseWheel += new MouseEventHandler(control_MouseWheel);

			this.control.SizeChanged += new EventHandler(control_SizeChanged);
			this.control.HandleDestroyed += new EventHandler( control_HandleDestroyed );
			this.control.GotFocus += new EventHandler( control_GotFocus );
			this.control.LostFocus += new EventHandler( control_LostFocus );
			this.control.KeyPress += new KeyPressEventHandler( control_KeyPress );
			this.control.KeyDown += new KeyEventHandler( control_KeyDown );
			this.control.KeyUp += new KeyEventHandler(control_KeyUp);
			this.control.MouseLeave += new EventHandler(control_MouseLeave);

			this.control.DragEnter += new DragEventHandler( control_DragEnter);
			this.control.DragOver += new DragEventHandler( control_DragOver );
			this.control.DragLeave += new EventHandler( control_DragLeave );
			this.control.DragDrop += new DragEventHandler( control_DragDrop );
			this.control.GiveFeedback += new GiveFeedbackEventHandler( control_GiveFeedback );

			this.control.HandleCreated += new EventHandler( control_HandleCreated );

			// Without AllowDrop the control never raises the drag events that feed
			// control_HandleDragDrop.
			this.control.AllowDrop = true;					// allow drag and drop to register

			imageListDrag = new ImageListEx(this.control);	// manages the "drag" imagelist overlay.

			this.stylesheet = stylesheet;
			this.update = update;

			// Determine if DPI scaling is occurring. To do this we must
			// create a bitmap and a graphics object. Then we can ask
			// for the current DPI of the graphics object.

			Bitmap bitmap = new Bitmap( 32, 32 );
			// The DPI is read from a Graphics built on a fresh bitmap and must exceed 1.5 times
			// 96. For example, 144 dpi gives exactly 1.5 and leaves dpiActive false, while 192 dpi
			// gives 2.0 and sets it.
			Graphics g = Graphics.FromImage(bitmap);
			if(g != null)
			{
				double actualDpi = g.DpiY;
				dpiActive = ( actualDpi / 96.0 ) > 1.5; 	// if this is above 1.5 we are using a larger DPI.
				g.Dispose();
			}
			bitmap.Dispose();

			// Must prepare the root node -- allows chaining.

			widgetHost.Visible = true;
			// The root widget reports its paint invalidations, layout invalidations and layout
			// changes back here, and these three handlers drive the repaint and layout queues.
			widgetHost.Host = this;
			widgetHost.Invalidated += new Node.InvalidationHandler( widgetHost_Invalidated );
			widgetHost.LayoutInvalidated += new Node.LayoutInvalidationHandler(widgetHost_LayoutInvalidated);
			widgetHost.LayoutChanged += new Node.LayoutChangeHandler(widgetHost_LayoutChanged);

			// Bases the timeline's reference on the current stopwatch reading, so AnimationTime
			// starts near zero.
			AnimationTimeline.ReferenceTick = AnimationClockTick;
		}
		#endregion

		/// <summary>
		/// Stops and disposes the redraw timer and every managed timer, then raises Closing. The
		/// timer field is left null afterwards, so GetManagedTimer returns null and
		/// control_HandleCreated skips the timer setup.
		/// </summary>
		public void Close()
		{
            if (!closed)
            {
                if (timer != null)
                {
                    timer.Stop();
                    timer.Dispose();
                    timer = null;
                }

                // Timers handed out by GetManagedTimer are disposed here as well, so callers must
                // not restart them after the host closes.
                foreach (System.Timers.Timer t in managedTimers)
                {
                    t.Stop();
                    t.Dispose();
                }
                managedTimers.Clear();

                if (Closing != null)
                {
                    Closing();
                }

                closed = true;
            }
		}

		#region Control Callbacks
		/// <summary>
		/// Root node of the widget tree. The constructor wires its events, and Add puts every
		/// top-level node under it.
		/// </summary>
		private Widget widgetHost = new Widget();    // this is the root node for our application, it holds the stylesheet data.
		/// <summary>
		/// While false and an update callback is set, invalidations are neither counted nor sent to
		/// the control. Draw clears it while Refresh runs.
		/// </summary>
		private bool enableUpdate = true;           // internal, turn on and off update processing as desired.
		/// <summary>
		/// Filled by widgetHost_LayoutInvalidated without duplicates and emptied only by the next
		/// Draw.
		/// </summary>
		private List<Node> invalidLayoutNodes = new List<Node>();  // this is a list of nodes which have invalid layouts and need to be refreshed.

		// The concept of our the timeline is that time is expressed in time since watch start.
		// The reference time is intended to be a clocktick when animation was specified relative
		// to 0.
		private Timeline timeline = new Timeline();

		/// <summary>
		/// Created together with the host, but configured and started only once the control's
		/// handle exists; Close sets the field to null.
		/// </summary>
		private System.Timers.Timer timer = new System.Timers.Timer();
		/// <summary>
		/// Every timer returned by GetManagedTimer, kept so that Close can stop and dispose all of
		/// them.
		/// </summary>
		List<System.Timers.Timer> managedTimers = new List<System.Timers.Timer>();

		// this watch provides the animation clock ticks.
		StopWatch watch = new StopWatch();

		/// <summary>
		/// Starts the redraw timer and creates the tooltip, both of which need the control's
		/// handle; the tooltip field stays null until this runs.
		/// </summary>
		void control_HandleCreated( object sender, EventArgs e )
		{
			if (timer != null)
			{
				timer.Interval = 10;							// 10 milliseconds is default timer, this can be changed though for debug.
				// A one-shot timer that is restarted at the end of timer_Elapsed means ticks never
				// overlap, even when a tick takes longer than 10 ms.
				timer.AutoReset = false;
				// Elapsed is marshalled to the control's UI thread, so the tick can touch controls
				// and widget state directly.
				timer.SynchronizingObject = control;
				timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);
				timer.Start();
			}

			tooltip = new ToolTip();
			tooltip.ShowAlways = true;

			handleCreated = true;
		}

		/// <summary>
		/// Each tick first advances the animation timeline. Without an update callback, an
		/// animation invalidation forces an immediate paint. With a callback, the callback runs
		/// once if any invalidations were counted since the last tick; ten invalidations in between
		/// still produce one call.
		/// </summary>
		void timer_Elapsed( Object sender, System.Timers.ElapsedEventArgs e )
		{
			// determine if timer influenced the graphics system, then if the control's handler 
			// hasn't processed graphics, cause it to happen now.
			bool invalidated = AnimationTimeline.UpdateTick(this.AnimationClockTick, false);
			if(update == null)
			{
				if(invalidated)
				{
					control.Update();		// cause ScreenPaint to initiate any changes associated with animation processing.
				}
			}
			else
			{
				if(missedUpdates > 0)
				{
					update();
					missedUpdates = 0;
				}
			}
			// Restarted by hand because AutoReset is off; after Close has nulled the field, no
			// further tick is scheduled.
			if (timer != null)
			{
				timer.Start();
			}
		}

		/// <summary>
		/// Returns the control itself when it is a form, otherwise the form that contains it, which
		/// is null if the control is not on a form.
		/// </summary>
		public Form ParentForm
		{
			get
			{
				Form parentForm = null;
				if(control is Form)
				{
					parentForm = (Form)control;
				}
				else
				{
					parentForm = control.ParentForm;
				}
				return parentForm;
			}
		}

		public Control Control { get { return control; } }

        /// <summary>
        /// Read only when the control gains focus, to decide whether the default widget should take
        /// it.
        /// </summary>
        public bool EnableInput
        {
            get { return enableInput; }
            set { enableInput = value; }
        }

		/// <summary>
		/// Passes straight through to the root widget's ByPassFilterNodes.
		/// </summary>
		public bool BypassEffects
		{
			get { return this.widgetHost.ByPassFilterNodes; }
			set { this.widgetHost.ByPassFilterNodes = value; }
		}

        public Keys ModifierKeys
        {
            get { return Control.ModifierKeys; }
        }

        public MouseButtons MouseButtons
        {
            get { return Control.MouseButtons; }
        }

        public bool EnableUpdate
        {
            get { return enableUpdate; }
            set { enableUpdate = value; }
        }

        /// <summary>
        /// True from DragEnter until DragDrop or DragLeave arrives on this control.
        /// </summary>
        public bool PerformingDragDrop
        {
            get { return performingDragDrop; }
        }

        /// <summary>
        /// Assigning a new timeline rebases its reference tick to the current clock, so animation
        /// times on it restart from zero.
        /// </summary>
        public Timeline AnimationTimeline
        {
            get { return this.timeline; }
            set
            {
                this.timeline = value;
                timeline.ReferenceTick = AnimationClockTick;
            }
        }

        /// <summary>
        /// All animation timing in the host is read from this one stopwatch.
        /// </summary>
        public double AnimationClockTick
        {
            get
            {
                return watch.QueryTime(true);
            }
        }

        /// <summary>
        /// Elapsed time since the timeline's reference tick, in the stopwatch's units.
        /// </summary>
        public double AnimationTime
        {
            get
            {
                return AnimationClockTick - AnimationTimeline.ReferenceTick;
            }
        }

        /// <summary>
        /// True while a press is being tracked or a widget holds capture. The mouse wheel is
        /// ignored during that time.
        /// </summary>
        public bool HasCapture
        {
            get
            {
                return
                        mouseState == MouseState.Drag ||
                        mouseState == MouseState.PreDrag ||
                        this.widgetCaptured != null;
            }
        }

        /// <summary>
        /// this StyleSheet inherits from the StyleSheet global methods on the NodeCatalog itself.
        /// </summary>
        public StyleSheet RootStyleSheet
        {
            get { return this.stylesheet; }
            set { this.stylesheet = value; }
        }

        /// <summary>
        /// The Widget Root.
        /// </summary>
        public Widget RootWidget { get { return this.widgetHost; } }

        /// <summary>
        /// The current mouse position, relative to the client area of the host's control.
        /// </summary>
        public PointF MouseClientPosition
        {
            get
            {
                // Before the handle exists PointToClient cannot be used, so the client origin is
                // returned instead.
                if (this.handleCreated)
                {
                    Point pt = control.PointToClient(Control.MousePosition);
                    return new PointF(pt.X, pt.Y);
                }
                else
                {
                    return new PointF(0, 0);
                }
            }
        }


        /// <summary>
        /// Reads the tablet packets queued for the control's window handle.
        /// </summary>
        public Tablet.Packet[] TabletPackets
        {
            get
            {
                return Tablet.Instance.GetPackets(control.Handle);
            }
        }

        [Number(0, 1, 0, 0, 1)]
        public double IsometricSeparation
        {
            get { return this.isometric_separation; }
            set
            {
                this.isometric_separation = value;
                RootWidget.Invalidate();
            }
        }

        /// <summary>
        /// if non-null, only the specified Widget and it's children can be input to.
        /// </summary>
        public Widget ModalWidget
        {
            get
            {
                return this.modalWidget;
            }
            // Each assignment notifies both widgets, so assigning the current modal widget again
            // calls OnLeaveModal and then OnEnterModal on it.
            set
            {
                if (this.modalWidget != null)
                {
                    this.modalWidget.OnLeaveModal();
                }
                this.modalWidget = value;
                if (this.modalWidget != null)
                {
                    this.modalWidget.OnEnterModal();
                }
            }
        }

        /// <summary>
        /// If the user is dragging, this provides the anchor point from which drags are calculated
        /// </summary>
        public Point DragAnchor { get { return this.ptAnchor; } }

        /// <summary>
        /// Update the drag anchor, allowing the Widget to correspond exactly with a mouse move.
        /// </summary>
        public void UpdateDragAnchor(Point ptDelta)
        {
            // Lets a widget that has moved itself under the cursor keep later deltas relative to
            // its new position. For example, anchor (100, 50) shifted by (5, 0) makes a later move
            // to (110, 50) report a delta of (5, 0) instead of (10, 0).
            this.ptAnchor.X += ptDelta.X;
            this.ptAnchor.Y += ptDelta.Y;
        }

        /// <summary>
        /// Moves the system cursor to a client point and then takes the anchor from where the
        /// cursor actually is, read back from Cursor.Position.
        /// </summary>
        public void ResetMouseAnchor(Point pt)
        {
            // Moving the cursor raises a MouseMove, which must not be handled as a drag step.
            this.ignoreMouseMove = true;
            Cursor.Position = control.PointToScreen(pt);
            this.ptAnchor = this.control.PointToClient(Cursor.Position);
            this.ignoreMouseMove = false;
        }

        public IntPtr Handle
        {
            get { return this.control.Handle; }
        }

		/// <summary>
		/// Retrieve a managed timer for framework usage, synchronized with the host control
		/// and calling the ElapsedEventHandler specified.  It can be stopped and started as required,
		/// it's not necessary to dispose of it, but it can be done.  All managed timers are
		/// stopped and released when the host is closed.
		/// </summary>
		public System.Timers.Timer GetManagedTimer(double interval, bool autoreset, bool start, System.Timers.ElapsedEventHandler handler)
		{
            // After Close the field is null, so no new timers are handed out.
            if (timer == null)
            {
                return null;
            }
            else
            {
                // A local timer that shadows the field; it is added to managedTimers so that Close
                // can stop it.
                System.Timers.Timer timer = new System.Timers.Timer();
                timer.Interval = interval;
                timer.AutoReset = autoreset;
                timer.SynchronizingObject = control;
                if (handler != null)
                {
                    timer.Elapsed += handler;
                }
                managedTimers.Add(timer);
                if (start)
                {
                    timer.Start();
                }
                return timer;
            }
		}

		/// <summary>
		/// When a managed timer is no longer needed this call shuts it down
		/// </summary>
		public void ReleaseManagedTimer(System.Timers.Timer timer)
		{
			// The timer is stopped and disposed even if it was never in managedTimers.
			timer.Stop();
			timer.Dispose();
			managedTimers.Remove(timer);
		}

		/// <summary>
		/// Created in control_HandleCreated.
		/// </summary>
		ToolTip tooltip = null;
		System.Timers.Timer tooltipTimer = null;
		Widget tooltipWidget = null;

		/// <summary>
		/// Runs when the delay timer fires. It shows the pending widget's text near the mouse and
		/// clears the pending widget, so each TooltipEnter shows the text at most once.
		/// </summary>
		private void TooltipPop(Object sender, System.Timers.ElapsedEventArgs e)
		{
			if (tooltipWidget != null)
			{
                Point pt = control.PointToClient(Control.MousePosition);
                if(control.Cursor != null)
                {
                    // Put the Tooltip below the mouse cursor so it doesn't obscure editing the text in a textbox
                    pt.Y = pt.Y + (control.Cursor.Size.Height-10);
                }
                // AutoPopDelay is used as the display duration.
                tooltip.Show(tooltipWidget.TooltipText, control, pt, tooltip.AutoPopDelay);
				tooltipWidget = null;
			}
		}

		/// <summary>
		/// Widgets with empty tooltip text get nothing. Otherwise a one-shot managed timer with the
		/// tooltip's AutomaticDelay schedules TooltipPop.
		/// </summary>
		public void TooltipEnter(Widget widget)
		{
			if (!string.IsNullOrEmpty(widget.TooltipText))
			{
				tooltipWidget = widget;
				tooltipTimer = GetManagedTimer(tooltip.AutomaticDelay, false, true, TooltipPop);
			}
		}

		/// <summary>
		/// Cancels a pending show by releasing its timer, and hides any tooltip already on screen.
		/// </summary>
		public void TooltipLeave()
		{
			tooltipWidget = null;
			if (tooltipTimer != null)
			{
				ReleaseManagedTimer(tooltipTimer);
				tooltipTimer = null;
			}
			tooltip.Hide(control);
		}

        /// <summary>
        /// Walks submenus recursively and attaches the handler only to leaf items, because items
        /// with children open submenus rather than being chosen.
        /// </summary>
        private void SubscribeToClickEvents(Menu.MenuItemCollection items)
        {
            foreach(MenuItem subitem in items)
            {
                if (subitem.MenuItems.Count == 0)
                {
                    subitem.Click += OnMenuItemSelect;
                }
                else
                {
                    SubscribeToClickEvents(subitem.MenuItems);
                }
            }
        }

        private object menuContext = null;

        /// <summary>
        /// The first selection is forwarded along with the context given when the menu opened.
        /// Clearing menuWidget afterwards stops the cancel tracker from also reporting a dismiss.
        /// </summary>
        private void OnMenuItemSelect(object obj, EventArgs args)
        {
            if (menuWidget != null)
            {
                menuWidget.OnContextMenuSelect((MenuItem)obj, this.menuContext);
                menuWidget = null;
            }
        }

		Widget menuWidget = null;
		System.Timers.Timer menuTimer = null;

        /// <summary>
        /// Does nothing when the widget supplies no menu. Otherwise the widget and context are
        /// stored so that either a selection or the tracker timer started after Show can report
        /// back to the widget.
        /// </summary>
        private void PopContextMenu(Widget widget, Point pt, object context)
        {
            ContextMenu cm = widget.CreateContextMenu(context);
            if (cm != null)
            {
                SubscribeToClickEvents(cm.MenuItems);
                menuWidget = widget;
                menuContext = context;
                cm.Show(control, pt);

				if(menuTimer == null)
				{
					// The tracker is created once with a 0.01 ms interval and reused for every
					// menu. Each menu restarts it, and when it fires while menuWidget is still
					// set, the widget is told the menu was dismissed.
					menuTimer = GetManagedTimer(0.01, false, false, PopContextMenu_CancelTracker);
				}
				menuTimer.Start();
            }
        }

		private void PopContextMenu_CancelTracker( object sender, System.Timers.ElapsedEventArgs e )
		{
			if(menuWidget != null)
			{
				menuWidget.OnContextMenuDismiss( menuContext );
			}
			menuWidget = null;
		}

        /// <summary>
        /// Converts a point in the widget's space to client pixels and rounds half up; for example,
        /// (10.4, 20.6) becomes (10, 21).
        /// </summary>
        public void PopContextMenu(Widget widget, PointF ptf, object context)
        {
            ptf = widget.Convert(ptf, ScreenPointFlags, null);
            PopContextMenu(widget, new Point((int)(ptf.X + 0.5), (int)(ptf.Y + 0.5)), context);
        }

        /// <summary>
        /// Opens the menu at the current mouse position, converted to client coordinates.
        /// </summary>
        public void PopContextMenu(Widget widget, object context)
        {
            Point pt = control.PointToClient(Control.MousePosition);
            PopContextMenu(widget, pt, context);
        }

		/// <summary>
		/// Passing an empty rectangle makes widgetHost_Invalidated compute each node's bounding box
		/// itself.
		/// </summary>
		private void InvalidateNodes( List<Node> nodes )
		{
			foreach ( Node node in nodes )
			{
				widgetHost_Invalidated( node, System.Drawing.RectangleF.Empty, false );		// invalidate node, to update last
			}
		}

		/// <summary>
		/// This call refreshes the host control and it's layout
		/// </summary>
		public void Refresh()
		{
			// An empty client rectangle, as when the window is minimized, skips the resize and the
			// layout-change count entirely.
			if (!control.ClientRectangle.IsEmpty)               // only refresh once the control has a valid client rectangle
			{
				// Invalidating before and after the resize repaints both the area the nodes
				// covered and the area they cover now.
				InvalidateNodes( invalidLayoutNodes );			// they may already have the correct layout

				if(dpiActive == false)
				{
					widgetHost.Resize(control.ClientRectangle.Width, control.ClientRectangle.Height );
					InvalidateNodes(invalidLayoutNodes);		// they may have incorrectly been sized by the original, incorrect layout
				}
				// Forces the next Draw to run PrepForDraw again.
				this.layoutChanges += 1;
			}
		}

		/// <summary>
		/// With a shadow, the node is wrapped in a filter node whose id is the node's id plus a
		/// suffix. The wrapper becomes the top-level node, so the node's parent is the filter node
		/// rather than the root.
		/// </summary>
		public void Add(Node node, bool addDropShadow)
		{
			if (addDropShadow)
			{
				CoreGraphics.FilterLibrary.DropShadow shadow = new CoreGraphics.FilterLibrary.DropShadow();
				// Black at alpha 160, amount 24, offset 8 pixels right and 8 down.
				shadow.Color = XmlColorFloat.FromArgb(160, 0, 0, 0 );
				shadow.DefaultUnitType = CoreGraphics.FilterLibrary.StandardFilter.FilterUnit.PIXELS;
				shadow.Amount = 24;
				shadow.HorizontalOffset = 8;
				shadow.VerticalOffset = 8;

				CoreGraphics.NodeLibrary.FilterNode dropShadow = new CoreGraphics.NodeLibrary.FilterNode(shadow);
				dropShadow.Visible = true;
				dropShadow.Id = node.Id +"_shadow";
				dropShadow.Add(node);
				this.Add(dropShadow);
			}
			else
			{
				this.Add(node);
			}
		}

		/// <summary>
		/// Adds a top level node to this host.
		/// </summary>
		/// <param name="node"></param>
		public void Add(Node node)
		{
			widgetHost.Add(node);
		}

		/// <summary>
		/// Draws the widget into the specified graphics object.
		/// </summary>
		/// <param name="g"></param>
		public void Draw( Graphics g )
		{
			// The text hint and the matrix are popped in reverse order of their pushes, so the
			// Graphics state outside the call is restored.
			GraphicsState gs = new GraphicsState(g);
			
			gs.PushTextRenderingHint(System.Drawing.Text.TextRenderingHint.ClearTypeGridFit);
			gs.PushMatrix();

			Draw(gs);

			gs.PopMatrix();
			gs.PopTextRenderingHint();

			// The second pass redraws the tree with anti-aliased text and the separation value,
			// after the normal pass.
			if (this.isometric_separation > 0.001)
			{
				gs.PushMatrix();
				gs.PushTextRenderingHint(System.Drawing.Text.TextRenderingHint.AntiAlias);
				widgetHost.OnDraw(gs, true, true, 0, (float)this.isometric_separation);
				gs.PopTextRenderingHint();
				gs.PopMatrix();
			}
		}

		/// <summary>
		/// disable the drag image.
		/// </summary>
		/// <param name="disable"></param>
		public void DisableOverlay(bool disable)
		{
			// Acts only while a drag image is showing: true hides it and false shows it again.
			if(imageListDrag.InDrag)
			{
				imageListDrag.ShowHide(!disable);
			}
		}

		/// <summary>
		/// Draws the widget into the specified graphics object.
		/// </summary>
		/// <param name="g"></param>
		public void Draw(GraphicsState gs)
		{
			// this call must happen before the OnDraw, because the OnDraw call may cause an invalidation which can
			// lead to a re-entrancy re the clocktick.
			this.AnimationTimeline.UpdateTick(AnimationClockTick, true);
			// Layout invalidations collected since the last draw are handled here. EnableUpdate is
			// turned off meanwhile, so the invalidations raised by Refresh are not counted for the
			// update callback, and the list is emptied afterwards.
			if (invalidLayoutNodes.Count > 0)
			{
				bool isEnabled = EnableUpdate;
				EnableUpdate = false;
				Refresh();
				invalidLayoutNodes.Clear();
				EnableUpdate = isEnabled;
			}

			// PrepForDraw refills topMostNodes, and it runs only when the layout has changed since
			// the last draw.
			if (this.layoutChanges > 0)
			{
				GraphicsState childState = new GraphicsState(gs.Matrix);
				this.widgetHost.PrepForDraw(childState, topMostNodes);
				this.layoutChanges = 0;
			}

			// The root is drawn first; the topmost nodes are then painted over it in list order.
			widgetHost.OnDraw(gs, true, false, 0, 0f);

			if (topMostNodes.Count > 0)
			{
				foreach (Node node in topMostNodes)
				{
					if (node.Visible)
					{
						// Each topmost node gets the matrix composed from itself up to the root,
						// so it is drawn in its proper place even though it is drawn outside its
						// parent's pass.
						Matrix2D matrix =
							new Matrix2D();
						node.ConcatenateNodeMatrices(
							matrix,
							HostMatrixFlags,
							widgetHost);
						gs.PushMatrix(matrix, false);
						node.OnDraw(gs, false, false, 0, 0f);
						gs.PopMatrix();
					}
				}
			}
		}

		/// <summary>
		/// Converts a point in the node's space to screen pixels without losing the fraction. For
		/// example, client (10.3, 4.6) rounds to (10, 5), the control maps that to screen (210,
		/// 105), and adding back (0.3, -0.4) gives (210.3, 104.6).
		/// </summary>
		public PointF ConvertToScreen(PointF ptf, Node node)
		{
			PointF ptfScreen = node.Convert(new PointF(ptf.X, ptf.Y), ScreenPointFlags);
			Point pt = new Point((int)System.Math.Round(ptfScreen.X) ,(int)System.Math.Round(ptfScreen.Y));
			Point ptScreenCoordinates = control.PointToScreen(new Point(pt.X, pt.Y));
			return new PointF(ptScreenCoordinates.X + (ptfScreen.X - pt.X), ptScreenCoordinates.Y + ( ptfScreen.Y - pt.Y) );
		}

		/// <summary>
		/// Registers at most once, and only when a tablet is found; it returns true only on the
		/// call that actually registered.
		/// </summary>
		public bool RegisterForTabletInput()
		{
            if ( Tablet.Instance.Found && registeredForTabletInput == false )
            {
                Tablet.Instance.Register(control.Handle);
                registeredForTabletInput = true;
                return true;
            }
            return false;
		}

		#endregion

		#region Focus, Default Widget, and Tab Cycling
		/// <summary>
		/// specifies which widget is currently focused. Will update each widget
		/// correspondingly, and store focused widget here.
		/// </summary>
		public Widget Focus
		{
			get { return this.focusWidget; }
			set
			{
				// Null clears the flag on the old widget. A widget from another host, or one that
				// is not a tab stop, is ignored and leaves focus unchanged.
				if ( value == null )
				{
					if (this.focusWidget != null)
					{
						this.focusWidget.HasFocus = false;
					}
					this.focusWidget = null;
				}
				else if ( value.Host == this && value.TabStop == true )
				{
					// Takes keyboard focus for the control first, so that key events reach this
					// host.
					if ( this.control.Focused == false )
					{
						this.control.Focus();
					}

					if ( this.focusWidget != null && this.focusWidget != value )
					{
						this.focusWidget.HasFocus = false;
					}
					this.focusWidget = value;
					this.focusWidget.HasFocus = true;
					// Records the widget's index so that GetCurrentFocusWidget can pick a
					// replacement if the widget is later removed.
					ixFocus = widgetHost.FindIndexByCriteria(typeof(Widget), true, true, focusWidget);
				}
			}
		}

		/// <summary>
		/// the first node drawn and tab stoppable will be the default,
		/// if not otherwise specified here.
		/// </summary>
		public Widget DefaultWidget
		{
			// Without an explicit default, returns the widget at index 0 of the same search that
			// tab cycling walks.
			get
			{
				if ( this.defaultWidget != null )
				{
					return this.defaultWidget;
				}
				else
				{
					return (Widget) widgetHost.FindByCriteria( typeof(Widget), true, true, 0);
				}
			}
			set
			{
				// A widget that belongs to another host is ignored.
				if ( value == null )
				{
					this.defaultWidget = null;
				}
				else if ( value.Host == this )
				{
					this.defaultWidget = value;
				}
			}
		}

		/// <summary>
		/// Prefers the focused widget and then the explicit default. If that widget has left the
		/// tree, shown by a null Host, the widget now at the last recorded focus index replaces it;
		/// after the focused third widget is removed, the new third widget is used.
		/// </summary>
		private Widget GetCurrentFocusWidget()
		{
			Widget focus = null;
			if ( this.focusWidget != null )
			{
				focus = this.focusWidget;
			}
			else if ( this.defaultWidget != null )
			{
				focus = this.defaultWidget;
			}

			if ( focus != null && focus.Host == null )
			{
				focus = (Widget) widgetHost.FindByCriteria( typeof(Widget), true, true, ixFocus);
			}
			return focus;
		}

		/// <summary>
		/// When no candidate exists, focus is left as it is.
		/// </summary>
		public void RestoreFocus()
		{
			Widget focus = GetCurrentFocusWidget();
			
			if ( focus != null )
			{
				this.Focus = focus;
			}
		}

		/// <summary>
		/// Moves one place through the tab enumeration and wraps around. With 5 widgets, going back
		/// from index 0 gives 4 and going forward from 4 gives 0, and both cases set looped.
		/// </summary>
		public Widget GetNextWidget( bool previous, out bool looped )
		{
			Widget next = null;
			looped = false;
			Widget focus = GetCurrentFocusWidget();
			if (focus != null)
			{
				int ixFocus = widgetHost.FindIndexByCriteria(typeof(Widget), true, true, focus);
				// If the current widget is not found in the enumeration, null is returned.
				if (ixFocus >= 0)
				{
					int cWidgets = widgetHost.FindCountByCriteria(typeof(Widget), true, true);
					int ixNext = (previous == true) ? (ixFocus - 1) : (ixFocus + 1);	// figure out next or previous index to go to...

					if (ixNext < 0)
					{
						looped = true;
						ixNext = cWidgets - 1;
					}
					else if (ixNext >= cWidgets)
					{
						looped = true;
						ixNext = 0;
					}

					next = (Widget)widgetHost.FindByCriteria(typeof(Widget), true, true, ixNext);
				}
			}
			else
			{
				// With neither a focused nor a default widget, returns the first widget and
				// reports no loop.
				next = (Widget)widgetHost.FindByCriteria(typeof(Widget), true, true, 0);	// get first stoppable node.
				looped = false;
			}
			return next;
		}

		#endregion

		#region Modal Capturing

		/// <summary>
		/// All three arguments are required. The control also captures the mouse, so moves outside
		/// it still arrive until the capture ends.
		/// </summary>
		public void EnterCaptureMode(Widget capture, CaptureHandler handler, CaptureEventHandler eventHandler)
		{
			if (capture == null || handler == null || eventHandler == null )
			{
				throw new ArgumentNullException();
			}

			this.widgetCaptured = capture;
			this.captureHandler = handler;
			this.captureEventHandler = eventHandler;

			this.control.Capture = true;
		}

		/// <summary>
		/// Handle an input if in Capture mode, otherwise return false.
		/// </summary>
		private bool HandleCapture(MouseEventArgs me, KeyEventArgs ke)
		{
			// While a widget is captured, every event is consumed, including the one whose handler
			// ends the capture.
			if ( this.widgetCaptured != null )
			{
				PointF ptfRelative = new PointF(0, 0);
				if (me != null)
				{
					// Key events skip captureHandler and pass the origin as their point.
					ptfRelative = widgetCaptured.Convert(new Point(me.X, me.Y), LocalPointFlags);
					this.captureHandler(ptfRelative);
				}
				if (this.captureEventHandler(me, ke, ptfRelative) == false )
				{
					// if the captureEventHandler doesn't want the capture to continue, then disable it.
					this.widgetCaptured = null;
					this.captureHandler = null;
					this.captureEventHandler = null;
					this.control.Capture = false;
				}
				return true;
			}
			else
			{
				return false;
			}
		}

		#endregion

		#region Refresh and Repaint Suite

		/// <summary>
		/// Any positive value makes the next Draw run PrepForDraw, which then resets the count to
		/// zero.
		/// </summary>
		private int layoutChanges;

		/// <summary>
		/// Invalidations deferred for the update callback since the last timer tick.
		/// </summary>
		int missedUpdates = 0;
		/// <summary>
		/// Nesting count from DisableInvalidations. While it is positive, paint and layout
		/// invalidations are dropped rather than queued.
		/// </summary>
		int invalidateDisabled = 0;

		private void widgetHost_LayoutInvalidated(Node node)
		{
			if (invalidateDisabled > 0)
			{
				return;
			}
			if ( !invalidLayoutNodes.Contains( node ) )		// store for later layout update.
			{
				this.invalidLayoutNodes.Add( node );
			}
		}

		private void widgetHost_LayoutChanged(Node node)
		{
			layoutChanges += 1;
		}

		/// <summary>
		/// Calls nest, so two calls with true need two calls with false before invalidations flow
		/// again.
		/// </summary>
		public void DisableInvalidations(bool disable)
		{
			if (disable == true)
			{
				invalidateDisabled += 1;
			}
			else
			{
				invalidateDisabled -= 1;
			}
		}

		/// <summary>
		/// Invalidation propogation receiver, must update associated control's rectangle.
		/// </summary>
		private void widgetHost_Invalidated(Node node, RectangleF rectf, bool updateNow)
		{
			if ( invalidateDisabled > 0 )
			{
				return;
			}

			if ( control != null)
			{
				Rectangle rectInvalid = Rectangle.Empty;
				if ( node != null )
				{
					RectangleF bb = (rectf.IsEmpty) ? node.CalculateBoundingBox(new GraphicsState(), true) : rectf;
					if ( !bb.IsEmpty )
					{
						rectInvalid = Node.ConvertToBoundingRectangle(node.Convert(bb, HostMatrixFlags));
						rectInvalid.Inflate( 3, 3 );					// allows antialiasing to get its work out!!!
					}
				}

				// With an update callback, the rectangle is discarded and the invalidation is only
				// counted for the next timer tick.
				if (this.update != null && enableUpdate == true)
				{
					this.missedUpdates += 1;
					return;			// defer until tick sucks us back in for an update!
				}
				
				if(this.update == null)
				{
					if ( debugInvalidation == true && !control.IsDisposed && !rectInvalid.IsEmpty)
					{
						Graphics g = Graphics.FromHwnd( control.Handle );
						using(SolidBrush brush = new SolidBrush(Color.Red))
						{
							g.FillRectangle(brush, rectInvalid);
						}
						System.Threading.Thread.Sleep(10);		// allow console to be updated, because otherwise it can be flitted over.
					}
					if (!rectInvalid.IsEmpty)
					{
						// Only non-empty areas are sent to the control. updateNow then paints
						// synchronously instead of waiting for the message queue.
						control.Invalidate(rectInvalid);
					}
					if(updateNow)
						control.Update();
				}
			}
		}

		#endregion

        #region mouse handling

		/// <summary>
		/// A widget is its own containing widget; otherwise the nearest enclosing widget is looked
		/// up, and that may be null.
		/// </summary>
		Widget ContainingWidget(Node node)
		{
			if (node is Widget)
			{
				return (Widget)node;
			}
			else
			{
				return (Widget)node.ContainingNodeOfType(typeof(Widget));
			}
		}
		/// <summary>
		/// The wheel goes to the innermost canvas under the cursor first. If its widget does not
		/// handle it, the search moves outward to the next enclosing canvas, stopping at the first
		/// handler, at a canvas with no parent, or when no widget contains the canvas.
		/// </summary>
		private void control_MouseWheel( Object sender, MouseEventArgs e )
		{
			if ( HasCapture == false )
			{
				Node node = form_Hittest( e.X, e.Y, false );
				if ( node != null )
				{
					CoreGraphics.NodeLibrary.CanvasNode canvasNode =
						(CoreGraphics.NodeLibrary.CanvasNode)node.ContainingNodeOfType( typeof( CoreGraphics.NodeLibrary.CanvasNode ) );			// if this node has a canvas, it can scroll.

					while(canvasNode != null)
					{
						Widget widget = ContainingWidget( canvasNode );
						if ( widget == null )
							break;					// let unhandled mousewheel get handled by Windows.
						PointF ptfLocalMouse = widget.Convert( e.Location, LocalPointFlags );
						bool handled = widget.OnMouseWheel( canvasNode, e.Delta, ptfLocalMouse );
						if ( handled == true || canvasNode.Parent == null )
						{
							break;
						}
						else
						{
							canvasNode = (CoreGraphics.NodeLibrary.CanvasNode) canvasNode.Parent.ContainingNodeOfType( typeof( CoreGraphics.NodeLibrary.CanvasNode ) );
						}

					}
				}
			}
		}

		private void form_MouseDown( Object sender, MouseEventArgs e)
		{
			// The event entry point, with nestedCall false so the capture and state checks run.
			form_MouseDown(sender, e, false);
		}

		/// <summary>
		/// Hit tests at control client coordinates, including topmost nodes and the modal
		/// restriction.
		/// </summary>
		public Node FindWidget(int x, int y)
		{
			return form_Hittest(x, y, false);
		}

		/// <summary>
		/// Topmost nodes are tested from last to first, each with its composed matrix. If none of
		/// them is hit, the test runs on the modal widget's subtree when one is set, otherwise on
		/// the whole tree.
		/// </summary>
		private Node form_Hittest(int x, int y, bool dropTest)
		{
			int topCount = this.topMostNodes.Count;
			if (topCount > 0)
			{
				for (int ixNode = topCount - 1; ixNode >= 0; ixNode--)
				{
					Node node = topMostNodes[ixNode];
					if (node.Visible)
					{
						Matrix2D matrix = new Matrix2D();
						node.ConcatenateNodeMatrices(
							matrix,
							HostHitTestFlags,
							widgetHost);
						Node foundNode = node.onHittest(x, y, dropTest, matrix);
						if (foundNode != null)
						{
							return foundNode;
						}
					}
				}
			}
			if (modalWidget != null)
			{
				return modalWidget.OnHittest(x, y, false);
			}
			else
			{
				return widgetHost.OnHittest(x, y, false);
			}
		}

        private void form_MouseDown(Object sender, MouseEventArgs e, bool nestedCall)
        {
            Node hitFound = form_Hittest(e.X, e.Y, false);
            if (hitFound != null)
            {
                Widget widget = ContainingWidget(hitFound);
                // A repeated click on a widget that wants double clicks is left to
                // control_DoubleClick, so no second press is delivered for it.
                if (e.Clicks > 1 && widget.WantsDoubleClick)
                {
                    return;
                }
            }

            if (!nestedCall)
            {
                if (HandleCapture(e, null))
                {
                    return;
                }
                if (this.mouseState != MouseState.Inactive)	// if using tablet input this will be called frequently, when buttons are held down.
                {										// ignore when we are already in a mouse state not tracking the mouse.
                    return;
                }
            }

            // Replaces the hovered node with the pressed one, which stays the input target until
            // the state returns to Inactive.
            this.hit = hitFound;			// pick up mouse input to process for tablet input.

            // A press outside the modal widget ends modal mode. A right click is then hit tested
            // again against the whole tree so it reaches the widget there, while a left click only
            // ends modal mode.
            if (this.modalWidget != null && this.hit == null)
            {
                this.ModalWidget = null;	// clear modal if we receive input outside the modal context, so any widgets can accept the input.
                if (e.Button == MouseButtons.Right)
                {
                    this.hit = form_Hittest(e.X, e.Y, false);
                }
            }

            if (this.hit != null)
            {
                Widget widget = ContainingWidget(this.hit);
                this.lastPress = this.hit;
                this.ptAnchor = new Point(e.X, e.Y);
                this.cTabletInput = 0;
                this.mouseState = MouseState.PreDrag;

                this.hitSlop = widget.DragSlop;

                Widget oldFocus = this.Focus;
                // Focus moves to the widget or, if it is not a tab stop, to its nearest tab-stop
                // ancestor. When no such ancestor exists, focus stays where it was.
                if (widget.TabStop)
                {
                    this.Focus = widget;
                }
                else
                {
                    Widget parent = (Widget)widget.GetParentOfType(typeof(Widget));
                    while (parent != null)
                    {
                        if (parent.TabStop)
                        {
                            this.Focus = parent;
                            break;
                        }
                        parent = (Widget)parent.GetParentOfType(typeof(Widget));
                    }
                }

                // handle tablet inputs
                if (this.registeredForTabletInput && widget.WantsTabletInput)
                {
                    // A tablet press uses the screen position of the first left-button packet as
                    // the anchor and passes pressure, eraser and time. The packet count then keeps
                    // the plain mouse path below from running.
                    Tablet.Packet packet = Tablet.Instance.FirstLbuttonPacket(control.Handle);
                    if (packet != null)
                    {
                        Point pt = control.PointToClient(new Point(packet.X, packet.Y));

                        this.ptAnchor = pt;
                        this.cTabletInput += 1;
                        widget.OnMouseDown(hit, oldFocus, new Widget.MouseState(pt.X, pt.Y, true, packet.Pressure, packet.Eraser, packet.Time));
                        this.mouseUpStack.Push(widget);
                    }
                }

                // handle non-tablet inputs.
                if (this.cTabletInput == 0)
                {
                    PointF ptfLocal = widget.Convert(new Point(e.X, e.Y), LocalPointFlags);
                    widget.OnMouseDown(hit, oldFocus, new Widget.MouseState(ptfLocal.X, ptfLocal.Y, e.Button == MouseButtons.Left, e.Button == MouseButtons.Right));
                    // If handling the press removed the node from the tree, tracking is abandoned
                    // and nothing is pushed for mouse up.
                    if (this.hit.Host == null)
                    {
                        this.hit = null;
                        this.mouseState = MouseState.Inactive;
                    }
                    else
                    {
                        this.mouseUpStack.Push(widget);
                    }
                }

                if (this.hit != null)
                {
                    // If the press changed the tree so that another node is now under the point,
                    // the press is handled again for that node. nestedCall skips the capture and
                    // state checks, which would reject it because the state is already PreDrag.
                    Node hitNode = form_Hittest(e.X, e.Y, false);
                    if (hitNode != this.hit)		// the node may have invalidated during the mouse down processing, redo the hittest.
                    {
                        this.form_MouseDown(sender, e, true);
                    }

                    widget.Invalidate();
                }
            }
        }

        private void mouseUp()
        {
            // Pops in reverse order of the presses, so nested widgets are released before the
            // widgets that contain them.
            while(this.mouseUpStack.Count > 0)
            {
                Widget widget = this.mouseUpStack.Pop();
                widget.OnMouseUp();
            }
        }

        /// <summary>
        /// Ends an internal drag. A sub-widget that started it gets its own OnMouseUp, the widget
        /// owning the drag after promotion gets OnEndDrag, the state returns to Inactive and the
        /// pressed widgets are released. When the drag is cancelled, hover is recomputed at the
        /// cursor.
        /// </summary>
        private void form_EndDrag(bool cancel)
        {
            if (this.subhit != null && this.subhit != this.hit)
            {
                Widget widget = ContainingWidget( this.subhit );		// if we were dragging a slider within a window, let the slider release the mouse.
                widget.OnMouseUp();
                widget.Invalidate();
            }

            Widget hitWidget = ContainingWidget(this.hit);
            // Each true from PromoteDrag hands the drag to the next widget outward, matching the
            // promotion done when the drag began.
            while (hitWidget.PromoteDrag(hit))
            {
                hitWidget = ContainingWidget(hitWidget.Parent);
            }
            hitWidget.OnEndDrag(cancel);

            this.mouseState = MouseState.Inactive;
            this.mouseUp();
            if(cancel)
            {
                Point pt = control.PointToClient( Control.MousePosition );
                this.updateHittest( pt.X, pt.Y );
            }
        }

        private void form_MouseUp( Object sender, MouseEventArgs e)
        {
            if ( HandleCapture(e, null) )
            {
                return;
            }

            // Still being in PreDrag means the cursor never left the slop box, so the release
            // counts as a click. Any other button ends tracking without a click.
            if ( this.mouseState == MouseState.PreDrag )
            {
                Widget widget = ContainingWidget( this.hit );
                if ( e.Button == MouseButtons.Right || e.Button == MouseButtons.Left )
                {
                    PointF ptfLocal = widget.Convert(new Point(e.X, e.Y), LocalPointFlags);
                    widget.OnClick(this.hit, new Widget.MouseState(ptfLocal.X, ptfLocal.Y, e.Button == MouseButtons.Left, e.Button == MouseButtons.Right));
                }
                this.mouseState = MouseState.Inactive;
                this.mouseUp();
            }
            else if ( this.mouseState == MouseState.Drag )
            {
                // A final move at the release point is delivered before the drag ends, so the
                // widget sees the last position.
                this.form_MouseMove(sender, e);
                this.form_EndDrag( false );
            }

			if ( this.registeredForTabletInput == true )
			{
				// Drops queued packets so the next press starts with a fresh tablet queue.
				Tablet.Instance.FlushPackets( control.Handle );
			}
        }

        /// <summary>
        /// When the node under the point changes, the old widgets get OnMouseLeave with the new
        /// node, the new widget gets OnMouseEnter, and subhit is cleared.
        /// </summary>
        private void updateHittest(int x, int y)
        {
            Node newhit = form_Hittest(x, y, false);
            if (this.hit != newhit)
            {
                if (this.subhit != null && this.subhit != this.hit)
                {
                    Widget widget = ContainingWidget( this.subhit );
                    widget.OnMouseLeave(newhit);
                }
                if (this.hit != null)
                {
                    Widget widget = ContainingWidget( this.hit );
                    widget.OnMouseLeave(newhit);
                }

                this.hit = newhit;
                this.subhit = null;
                if (this.hit != null)
                {
                    Widget widget = ContainingWidget(this.hit);
                    widget.OnMouseEnter(this.hit);
                }
            }
        }

        private void form_MouseMove( Object sender, MouseEventArgs e)
        {
            if ( HandleCapture(e, null) )
            {
                return;
            }

            if ( this.ignoreMouseMove == true )
            {
                return;
            }

            // Hover tracking: refresh the node under the cursor, then report the local position to
            // its widget.
            if ( this.mouseState == MouseState.Inactive )		// ignore mouse message in Inactive state, to allow tablet input, which can also trigger Mouse Moves.
            {
                updateHittest(e.X, e.Y);

                // update position in client rect on a widget.
                if ( this.hit != null )
                {
                    Widget widget = ContainingWidget( this.hit );
                    PointF ptfLocal = widget.Convert(new Point(e.X, e.Y), LocalPointFlags);
                    widget.OnMouseMove(hit, ptfLocal.X, ptfLocal.Y);
                }
            }
            else if ( this.mouseState == MouseState.PreDrag )  // between Mouse Down and deciding if we should "drag" something, when the mouse does to drag way, perpetuate it.
            {
                // Leaving the slop tolerance on either axis starts a drag.
                if ( Macro.IsWithinEpsilon(e.X, this.ptAnchor.X, this.hitSlop.Width) == false ||
                    Macro.IsWithinEpsilon(e.Y, this.ptAnchor.Y, this.hitSlop.Height) == false )
                {
					Widget widgetSubHit = ContainingWidget(this.hit);
					// promote the drag to the containing widget which handles it.
					Widget widget = widgetSubHit;
					// Each level that accepts promotion moves outward. Afterwards subhit holds the
					// previous hit so form_EndDrag can release it, and widget is the outermost
					// accepting widget.
					while (widget.PromoteDrag(hit))
					{
						subhit = hit;
						hit = widgetSubHit;
						widget = ContainingWidget(widget.Parent);
					}

					// A widget marked as a drag source starts a system drag-and-drop, which runs
					// inside control_DoDragDrop, and the state then returns to Inactive. Otherwise
					// an internal drag begins, with a flag for the right button.
					if (widgetSubHit.DragSource)
					{
						control_DoDragDrop(widget, widgetSubHit, e.X, e.Y);
						this.mouseState = MouseState.Inactive;
					}
					else
					{
						this.mouseState = MouseState.Drag;
						widget.OnBeginDrag(hit, e.Button == MouseButtons.Right);
					}
                }
            }
            else if (this.mouseState == MouseState.Drag)   // generate all mouse messages at hit.
            {
				Widget widget = ContainingWidget(this.hit);
				while (widget.PromoteDrag(hit))
				{
					widget = ContainingWidget(widget.Parent);
				}
				
				// During a drag, tablet packets whose Buttons value is 1 become OnDrag calls
				// carrying pressure. Every packet raises the count, so once any arrives the mouse
				// position is no longer used for this press.
				if (widget.WantsTabletInput == true)
                {
                    Tablet.Packet[] packets = Tablet.Instance.GetPackets(control.Handle);
                    if (packets.Length > 0)
                    {
                        foreach (Tablet.Packet packet in packets)
                        {
                            if (packet.Buttons == 1)		// there's no changes, so ignore, we can't send the same point twice...
                            {
                                Point pt = control.PointToClient(new Point(packet.X, packet.Y));
                                Point ptDelta = new Point(pt.X - ptAnchor.X, pt.Y - ptAnchor.Y);

                                PointF ptfLocal = widget.Convert(pt, LocalPointFlags);
                                widget.OnDrag(ptDelta, new Widget.MouseState(ptfLocal.X, ptfLocal.Y, true, packet.Pressure, packet.Eraser, packet.Time));
                            }
                            this.cTabletInput += 1;
                        }
                    }
                }

                if (this.cTabletInput == 0)
                {
                    // The delta is measured from the press point in client pixels; anchor (100,
                    // 50) and mouse (112, 47) give (12, -3), while the local point is converted
                    // separately.
                    Point ptDelta = new Point(e.X - ptAnchor.X, e.Y - ptAnchor.Y);

                    PointF ptfLocal = widget.Convert(new PointF(e.X, e.Y), LocalPointFlags);
                    widget.OnDrag(ptDelta, new Widget.MouseState(ptfLocal.X, ptfLocal.Y, true, false));
                }
            }
        }

        /// <summary>
        /// Leaving the control while hovering sends OnMouseLeave(null) and repaints; nothing is
        /// sent while a press is being tracked.
        /// </summary>
        void control_MouseLeave(object sender, EventArgs e)
        {
            if (this.mouseState == MouseState.Inactive && this.hit != null)
            {
                if (this.subhit != null && this.subhit != this.hit)
                {
                    Widget widget = ContainingWidget( this.subhit );
                    widget.OnMouseLeave(null);
                    widget.Invalidate();
                }
                Widget hitWidget = ContainingWidget(this.hit);
                hitWidget.OnMouseLeave(null);
                hitWidget.Invalidate();
            }
        }

		/// <summary>
		/// Resizes the root to the new client size and repaints it all. Empty sizes are skipped so
		/// that no layout is computed for a zero area.
		/// </summary>
		void control_SizeChanged( object sender, EventArgs e )
		{
			if ( !control.ClientRectangle.IsEmpty )				// the layout for nodes can be determined
			{
				widgetHost.Resize( control.ClientRectangle.Width, control.ClientRectangle.Height );
				widgetHost.Invalidate();								// must invalidate x,y,width,height
				this.layoutChanges += 1;
			}
		}
		
		/// <summary>
		/// Undoes the tablet registration for this handle.
		/// </summary>
		private void control_HandleDestroyed(Object sender, EventArgs e)
        {
			if ( this.registeredForTabletInput == true )
			{
				Tablet.Instance.Unregister(control.Handle);
			}
		}

		/// <summary>
		/// Give first stoppable node the focus.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void control_GotFocus(Object sender, EventArgs e)
		{
			// With input disabled, the control can take focus without any widget being focused.
			if (enableInput == false)
			{
				return;
			}

			// if we got focus from another source, and we had no focus node, then make the default the focus
			// otherwise, let the keyboard state remain until we invoke keyboard operation.
			if ( Focus == null )
			{
				// A default widget that has been removed from the tree is forgotten, and nothing
				// is focused this time.
				if ( DefaultWidget != null && DefaultWidget.Host == null )
				{
					DefaultWidget = null;
					return;			// if DefaultWidget was previously reset, then its paren't host is null.
				}
				this.Focus = this.DefaultWidget;
			}
		}

		/// <summary>
		/// Forget currently focused widget.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void control_LostFocus(Object sender, EventArgs e)
		{
			// Clearing widget focus here means the next GotFocus focuses the default widget, not
			// the one focused before.
			this.Focus = null;
		}

		/// <summary>
		/// Key presses go only to the focused widget.
		/// </summary>
		private void control_KeyPress( Object sender, KeyPressEventArgs e )
		{
			if ( this.Focus != null )
			{
				Focus.OnKeyPress(e);
			}
		}

		/// <summary>
		/// Order of handling: capture, then Escape cancelling a drag, then the focused widget, then
		/// its ancestors outward until one marks the event handled, and last the host's own focus
		/// movement and modal escape.
		/// </summary>
		private void control_KeyDown( Object sender, KeyEventArgs e)
		{
			if ( HandleCapture(null, e) )
			{
				return;
			}

			Keys k = e.KeyCode;
			if ( k == Keys.Escape && this.mouseState == MouseState.Drag )
			{
				this.form_EndDrag(true);
				e.Handled = true;
			}

			if ( this.Focus != null && this.Focus.WidgetHost != null && e.Handled == false )
			{
				Focus.OnKeyDown(e);

				// Checked again because OnKeyDown may have moved focus or removed the widget from
				// its host.
				if ( this.Focus != null && this.Focus.WidgetHost != null && e.Handled == false )
				{
					Widget focusWidget = this.Focus;
					Widget widget = (Widget)focusWidget.GetParentOfType( typeof( Widget ) );
					while ( widget != null )
					{
						widget.OnKeyDownContained( focusWidget, e );
						if ( e.Handled == true )
						{
							break;
						}
						widget = (Widget) widget.GetParentOfType( typeof( Widget ) );
					}
				}
			}

			if ( e.Handled == false )
			{
				switch ( e.KeyCode )			// figure out if we are moving focus...
				{
					// Tab moves forward and Shift+Tab back, Down moves forward and Up back. The
					// key is marked handled even when there is no next widget.
					case Keys.Tab:
					case Keys.Down:
					case Keys.Up:
					{
						bool isForward = ( e.KeyCode == Keys.Down ) || ( e.KeyCode == Keys.Right ) || ( e.KeyCode == Keys.Tab && ( e.Modifiers & Keys.Shift) == 0 );
						bool scrolled = false;
						Widget next = GetNextWidget( !isForward, out scrolled );
						if ( next != null )
						{
							this.Focus = next;
							Widget.ScrollToShow( next );
						}

						e.Handled = true;
						break;
					}

					// An Escape not taken by a drag or a widget ends modal mode.
					case Keys.Escape:
					{
						if ( modalWidget != null )
						{
							this.ModalWidget = null;
						}
						break;
					}
				}
			}
		}

		private void control_KeyUp(object sender, KeyEventArgs e)
		{
			if ( this.Focus != null )
			{
				Focus.OnKeyUp(e);
			}
		}

		bool performingDragDrop = false;
		/// <summary>
		/// A double click goes to the widget of the last pressed node only if that widget opted in.
		/// It carries the current cursor position in local space with the left flag set.
		/// </summary>
		private void control_DoubleClick(object sender, EventArgs e)
		{
			if ( this.lastPress != null )
			{
				Widget widget = ContainingWidget( this.lastPress );
				if ( widget.WantsDoubleClick == true )			// double click must be specifically enabled
				{
					Point pt = control.PointToClient(Control.MousePosition);
					PointF ptfLocal = widget.Convert(pt, LocalPointFlags);
					widget.OnDoubleClick(this.lastPress, new Widget.MouseState(ptfLocal.X, ptfLocal.Y, true, false));
				}
			}
		}
		#endregion

		#region Drag and Drop Handling

		/// <summary>
		/// Renders the source into a preview of at most 256 by 256 pixels and fades it with a
		/// diagonal alpha wipe. A blocking system drag then runs with that preview shown and ends
		/// before this method returns.
		/// </summary>
		private void control_DoDragDrop( Widget widgetHandler, Widget dragSource, int mouseX, int mouseY )
		{
			// Render the drag source into the drag imagelist, which is shown as an overlay while
			// Windows performs the drag and drop operation.

			GraphicsState gsInvCompute = new GraphicsState();
			Matrix2D matrix = new Matrix2D();
            // The matrix maps from the source up to host pixels, so the bounding box and the
            // source's origin below are in control pixels.
            dragSource.ConcatenateNodeMatrices(matrix, HostMatrixFlags, null);
			gsInvCompute.Matrix.Multiply(matrix);
			RectangleF rect = dragSource.CalculateBoundingBox(gsInvCompute, true);
			
			PointF ptfDragAnchor = gsInvCompute.Matrix.TransformPoint(new PointF(0, 0));

			Rectangle rectDraw = Node.ConvertToBoundingRectangle(rect);
			// Grown 2 pixels on every side and then clamped; a 300 by 40 box becomes 304 by 44 and
			// then 256 by 44, cropping its right side.
			rectDraw.Inflate(2,2);
			rectDraw.Width = Math.Min(rectDraw.Width, 256 );			// the drag image is limited to 256x256
			rectDraw.Height = Math.Min(rectDraw.Height, 256 );
			imageListDrag.ImageList.ImageSize = new Size(rectDraw.Width, rectDraw.Height);

			using(ImageLock imageLock = ImageManager.Instance.GetFilledImageLock(rectDraw.Width, rectDraw.Height, PixelFormat.PixelFormat_ARGB_32_PARGB, Color.FromArgb(0,0,0,0)))
			{
				using (Bitmap bitmap = ImageManager.Instance.BitmapFromImageLock(imageLock) )
				{
					using (Graphics g = Graphics.FromImage(bitmap))
					{
						GraphicsState gs = new GraphicsState(g);
						// Shifts drawing so the box's top-left corner lands at the bitmap origin;
						// an origin at (50, 30) with the box at (40, 20) translates by (10, 10).
						gs.Matrix.Translate( ptfDragAnchor.X - rectDraw.X, ptfDragAnchor.Y - rectDraw.Y );
						dragSource.OnDraw( gs );

						if ( dragMask == null )
						{
							dragMask = new CoreGraphics.FilterLibrary.SimpleMask(CoreGraphics.FilterLibrary.MaskDefinition.Type.ALPHA, CoreGraphics.FilterLibrary.SimpleMask.MaskMode.WIPE );
							CoreGraphics.FilterLibrary.WipeMask wipeMask = (CoreGraphics.FilterLibrary.WipeMask) dragMask.Mask;
							wipeMask.DefaultUnitType = CoreGraphics.FilterLibrary.StandardFilter.FilterUnit.NORMALIZED;
							wipeMask.Angle = 35;
							wipeMask.Progress = 0.5;
							wipeMask.Falloff = 0.6;
							wipeMask.AlphaMask = true;
						}
						// The wipe is applied in place to the locked pixels before the bitmap is
						// added to the image list.
						dragMask.Process( imageLock, 1.0 );
						imageListDrag.Clear();
						imageListDrag.Add(bitmap);
					}
				}
			}
			
			// When the handler returns no drag object, no drag happens, although the preview was
			// already rendered.
			object dragObject = widgetHandler.CreateDragDropObject(dragSource);
			if ( dragObject != null )
			{
				// The hotspot keeps the cursor at the same spot on the preview; a mouse at (60,
				// 35) with the box at (40, 20) puts it at (20, 15) in the image.
				imageListDrag.BeginDrag(0, new Point(mouseX - rectDraw.X, mouseY - rectDraw.Y));
				control.DoDragDrop( dragObject, DragDropEffects.All );
				imageListDrag.EndDrag();
			}
		}

		/// <summary>
		/// Moves the overlay on each feedback event of the system drag.
		/// </summary>
		private void control_GiveFeedback( object sender, GiveFeedbackEventArgs e )
		{
			if(imageListDrag.InDrag)
			{
				imageListDrag.DoDrag();
			}
		}

		/// <summary>
		/// Starts at the widget containing the node and walks outward to the first widget marked as
		/// a drop target.
		/// </summary>
		private Widget findDragDropHandler( Node hit )
		{
			Widget widget = (Widget)hit.GetContainerOfType(typeof(Widget));
			while ( widget != null )
			{
				if (widget.DropTarget == true)
				{
					return widget;
				}
				else
				{
					widget = (Widget)widget.GetParentOfType(typeof(Widget));
				}
			}
			return null;
		}

		/// <summary>
		/// Shared by enter, over and drop. It hit tests in drop mode, switches targets with leave
		/// and enter calls, and sets the Move effect when the target accepts the query. A drop
		/// reaches the current target whether or not its query accepted.
		/// </summary>
		private void control_HandleDragDrop(Object sender, DragEventArgs e, bool drop)
        {
            Point pt = control.PointToClient(new Point(e.X, e.Y));
            Node hit = form_Hittest(pt.X, pt.Y, true);
            if (hit != null)
            {
                Widget found = findDragDropHandler(hit);
                if (this.dragTarget != null & dragTarget != found)
                {
                    dragTarget.OnDragDropLeave();
                    this.dragTarget = null;
                }

                if (found != null)
                {
                    PointF ptfLocal = found.Convert(pt, LocalPointFlags);
                    if (this.dragTarget == null)
                    {
                        this.dragTarget = found;
                        this.dragTarget.OnDragDropEnter(e.Data, ptfLocal);
                    }

                    if (this.dragTarget.OnDragDropQuery(e.Data, ptfLocal))
                    {
                        this.dragTarget.OnDragDropOver(e.Data, ptfLocal);
                        e.Effect = DragDropEffects.Move;
                    }

                    if (drop)
                    {
                        this.dragTarget.OnDragDrop(e.Data, ptfLocal);
                        this.dragTarget = null;
                    }
                }
                else
                {
                    e.Effect = DragDropEffects.None;
                }
            }
            else
            {
                if (this.dragTarget != null)
                {
                    dragTarget.OnDragDropLeave();
                    this.dragTarget = null;
                }
                e.Effect = DragDropEffects.None;
            }
        }

        private void control_DragOver(object sender, DragEventArgs e)
        {
            // DragOver only updates the target and the effect.
            control_HandleDragDrop(sender, e, false);
        }

        private void control_DragDrop(object sender, DragEventArgs e)
        {
            // The drop is delivered before the flag is cleared.
            control_HandleDragDrop(sender, e, true);
            performingDragDrop = false;
        }

        private void control_DragEnter(Object sender, DragEventArgs e)
        {
            // Set before the shared handler runs.
            performingDragDrop = true;
            control_HandleDragDrop(sender, e, false);
        }

        private void control_DragLeave(Object sender, EventArgs e)
        {
            // Leaving the control releases the current target.
            if (this.dragTarget != null)
            {
                this.dragTarget.OnDragDropLeave();
                this.dragTarget = null;
            }
            performingDragDrop = false;
        }

        #endregion

        #region Dispose pattern implementation
		private bool disposed = false;

		/// <summary>
		/// Explicit disposal runs Close and skips the finalizer.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
        }

		/// <summary>
		/// Only the disposing path calls Close; the finalizer path only marks the host as disposed.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!this.disposed)
			{
				if (disposing)
				{
					Close();
				}
				disposed = true;
			}
		}

		~WidgetHost()
		{
			// Leaves timers and events untouched.
			Dispose(false);
		}
		#endregion
	}
}
