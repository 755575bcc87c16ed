/*
 * Implements a canvas node that acts as an interactive widget: the host calls its public On…
 * methods for mouse, keyboard, IME, drag-and-drop, modal and close input, and the widget forwards
 * each call to protected or public events that subclasses and other code subscribe to. Hover and
 * press feedback works through activation tags: entering or pressing adds tag strings to
 * activeTags, and a traversal of the skin then shows or hides every node whose ActivationTags
 * match, fading it on the host's animation timeline. When a skin is set, every AutoScroll canvas
 * in it gets a scroll container and a scrollbar, and the static scroll helpers move the
 * container's transform to follow the scrollbar position. An optional eight-pixel header strip
 * above the client area can be dragged to move the widget, which is why Contains records which
 * part was hit before any drag starts.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Windows.Forms;

using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Timeline;

namespace CalsaVel.RaldaVo.TextGen.CoreUI
{
    public class Widget : CanvasNode
    {
        /// <summary>
        /// Subscribers learn about changes to ReadProtect; the event is raised only when the value
        /// actually flips.
        /// </summary>
        protected delegate void ReadProtectionChangeHandler(bool readprotect);

        protected event ReadProtectionChangeHandler ReadProtectionChanged;

        private bool readprotect;

        protected delegate void PlacementChangeHandler(Rectangle rect);

        protected event PlacementChangeHandler PlacementChanged;

        /// <summary>
        /// Contains asks this handler whether a point inside the widget counts as a hit; without a
        /// subscriber the widget body is never hit, only its header.
        /// </summary>
        protected delegate bool HittestHandler(float x, float y);

        protected event HittestHandler Hittest;

        /// <summary>
        /// PromoteSubhit lets a subscriber swap the node that was hit for another, for example to
        /// report a containing item instead of a child.
        /// </summary>
        protected delegate Node SubHittestHandler(Node subnode, bool dragDropTest);

        protected event SubHittestHandler Subhittest;

        protected delegate void BeginDragHandler(Node hit);
        protected delegate void BeginDragHandlerEx(Node hit, bool rightDrag);

        /// <summary>
        /// OnBeginDrag raises BeginDragEx when it has subscribers and falls back to BeginDrag only
        /// otherwise, so a subscriber on BeginDrag is skipped whenever BeginDragEx also has one.
        /// </summary>
        protected event BeginDragHandler BeginDrag;
        protected event BeginDragHandlerEx BeginDragEx;

        protected delegate void DragHandler(Point ptDelta, MouseState ms);

        protected event DragHandler Drag;

        protected delegate void EndDragHandler(bool cancel);

        protected event EndDragHandler EndDrag;

        protected delegate void ClickHandler(Node hit, bool right);
        protected delegate void ClickHandlerEx(Node hit, MouseState ms);

        /// <summary>
        /// OnClick raises both Click and ClickEx, in that order, after the global click hook.
        /// </summary>
        protected event ClickHandler Click;
        protected event ClickHandlerEx ClickEx;

        public delegate void ClickHook(Widget widget, Node hit, bool right);

        /// <summary>
        /// Static, so one subscriber list is shared by every widget instance and is raised before
        /// that widget's own click events.
        /// </summary>
        public static event ClickHook GlobalClickHook;

        protected delegate void DoubleClickHandler(Node hit, MouseState ms);

        protected event DoubleClickHandler DoubleClick;

        protected delegate void MouseDownHandler(Node hit, MouseState ms);
        protected delegate void MouseDownExHandler(Node hit, Widget previousFocus, MouseState ms);

        protected event MouseDownHandler MouseDown;
        protected event MouseDownExHandler MouseDownEx;

        public delegate void MouseDownHook(Widget widget, Node hit, bool right);

        /// <summary>
        /// Static like GlobalClickHook; OnMouseDown raises it before any pressed-tag handling or
        /// per-widget events.
        /// </summary>
        public static event MouseDownHook GlobalMouseDownHook;

        protected delegate void MouseUpHandler();

        protected event MouseUpHandler MouseUp;

        public delegate void MouseUpHook();

        public static event MouseUpHook GlobalMouseUpHook;

        protected delegate void MouseEnterHandler(Node hit);

        protected event MouseEnterHandler MouseEnter;

        protected delegate void MouseMoveHandler(Node hit, float x, float y);

        protected event MouseMoveHandler MouseMove;

        protected delegate void MouseLeaveHandler();
        protected delegate void MouseLeaveHandlerEx(Node newNode);

        /// <summary>
        /// OnMouseLeave raises both of these, plain first.
        /// </summary>
        protected event MouseLeaveHandler MouseLeave;
        protected event MouseLeaveHandlerEx MouseLeaveEx;

        protected delegate void KeyPressHandler(KeyPressEventArgs e);

        protected event KeyPressHandler KeyPress;

        protected delegate void KeyHandler(KeyEventArgs e);

        protected event KeyHandler KeyDown;
        protected event KeyHandler KeyUp;

        protected delegate void ContainedKeyHandler(Widget focus, KeyEventArgs e);

        /// <summary>
        /// Raised with the widget that holds keyboard focus, so a container can react to keys
        /// pressed inside one of its children.
        /// </summary>
        protected event ContainedKeyHandler KeyDownContained;

        public delegate void FocusHandler(Node node, bool gained);

        public event FocusHandler FocusChanged;

        public delegate void CloseHandler();

        public event CloseHandler Closed;

        public delegate void EnterModalHandler(Widget widget);

        public event EnterModalHandler EnterModal;

        public delegate void LeaveModalHandler(Widget widget);

        public event LeaveModalHandler LeaveModal;

        public delegate void ImeCompositionStartHandler();

        public event ImeCompositionStartHandler ImeCompositionStart;

        /// <summary>
        /// If nobody subscribes, GetImeCandidateWindowPosition uses the local origin (0,0) before
        /// converting it.
        /// </summary>
        public delegate void ImeGetCandidateWindowPositionHandler(out PointF ptf);

        public event ImeGetCandidateWindowPositionHandler ImeGetCandidateWindowPosition;

        public delegate void ImeCompositionChangeHandler(string composition, byte[] attribs, int cursor);

        public event ImeCompositionChangeHandler ImeCompositionChange;

        public delegate void ImeCompositionEndHandler(string composition);

        public event ImeCompositionEndHandler ImeCompositionEnd;

        /// <summary>
        /// OnDragDropQuery starts allow at false, so a drop is refused unless a subscriber sets it
        /// to true and DropTarget is enabled.
        /// </summary>
        public delegate void DragDropQueryHandler(IDataObject data, PointF ptf, ref bool allow);

        public event DragDropQueryHandler DragDropQuery;

        public delegate void DragDropHandler(IDataObject data, PointF ptf);

        public event DragDropHandler DragDropEnter;

        public event DragDropHandler DragDropDrop;

        public event DragDropHandler DragDropOver;

        public delegate void DragDropLeaveHandler();

        public event DragDropLeaveHandler DragDropLeave;

        /// <summary>
        /// Set by Contains on every hit test and read afterwards by the drag methods and the header
        /// drawing; the header path therefore depends on Contains running before OnBeginDrag.
        /// </summary>
        private Hitcode hitType;
        /// <summary>
        /// The node passed to OnBeginDrag, compared with this in OnDrag and OnEndDrag to tell a
        /// header move from a forwarded drag.
        /// </summary>
        private Node nodeDrag;
        private bool inDrag;
        private bool headerEnabled;
        private string tooltipText = String.Empty;
        private bool dragSource;
        private bool dropTarget;
        private bool wantsDoubleClick = true;
        private bool hasFocus = false;
        /// <summary>
        /// Placement location saved when a header drag begins; each OnDrag adds the accumulated
        /// delta to this point rather than to the current location.
        /// </summary>
        private Point ptReference = new Point(0, 0);
        private StyleSheet stylesheet = null;

        /// <summary>
        /// The set of activation tags currently switched on for this widget; ToggleVisibility
        /// matches each skin node's ActivationTags against it.
        /// </summary>
        private Tags activeTags = new Tags();

        /// <summary>
        /// These keep the exact tag strings that were added on enter and on press, so leave and
        /// release remove the same strings even though they depend on the node hit at the time.
        /// </summary>
        private string MouseEnterTags = String.Empty;
        private string MouseDownTags = String.Empty;

        /// <summary>
        /// Hooks focus drawing before the node draws and header drawing after it, and marks the
        /// widget as a hit target so hit testing reaches Contains.
        /// </summary>
        public Widget()
        {
            PreDraw += Widget_PreDraw;

            PostDraw += Widget_ContextDraw;

            HitTarget = true;
        }

        /// <summary>
        /// The placement size at origin (0,0), i.e. the widget's own coordinate space; the header
        /// strip lies just above it at negative Y.
        /// </summary>
        public Rectangle ClientRectangle
        {
            get
            {
                return new Rectangle(0, 0, Placement.Width, Placement.Height);
            }
        }

        /// <summary>
        /// Falls back from the widget's own stylesheet to the host's root stylesheet, and yields
        /// null when neither exists.
        /// </summary>
        public StyleSheet StyleSheet
        {
            get
            {
                if (stylesheet != null) return stylesheet;

                if (WidgetHost != null) return WidgetHost.RootStyleSheet;

                return null;
            }

            set
            {
                stylesheet = value;
            }
        }

        /// <summary>
        /// A Host of any type other than WidgetHost makes this cast throw; a null Host yields null,
        /// which many callers check for.
        /// </summary>
        public WidgetHost WidgetHost
        {
            get
            {
                return (WidgetHost)Host;
            }
        }

        /// <summary>
        /// The getter resolves the layout content rectangle with the current em size against a zero
        /// origin and size, then converts it to an integer bounding rectangle; a node with no
        /// content rectangle reports an empty rectangle.
        /// </summary>
        public Rectangle Placement
        {
            get
            {
                if (Box.ContentRectangle != null)
                {
                    var fRectUnscaled = Box.ContentRectangle.GetRectangle(EmSize, 0, 0, new SizeF(0, 0));

                    return ConvertToBoundingRectangle(fRectUnscaled);
                }

                return new Rectangle(0, 0, 0, 0);
            }

            set
            {
                // Invalidating before and after the change means both the area the widget leaves
                // and the area it moves to are repainted.
                Invalidate();

                // The placement is stored as an all-pixel layout rectangle, replacing any percent
                // or em layout the node had.
                LayoutRectangle rectDecl = new LayoutRectangle();

                rectDecl.Top = new LayoutValue((float)value.Top, LayoutValue.UnitType.pixel);
                rectDecl.Left = new LayoutValue((float)value.Left, LayoutValue.UnitType.pixel);
                rectDecl.Width = new LayoutValue((float)value.Width, LayoutValue.UnitType.pixel);
                rectDecl.Height = new LayoutValue((float)value.Height, LayoutValue.UnitType.pixel);

                Box.ContentRectangle = rectDecl;

                // The layout transform is rebuilt as a pure translation to the new top-left
                // corner, discarding any other layout transform.
                LayoutTransform.Reset();
                LayoutTransform.Translate(value.Left, value.Top);

                Invalidate();

                if (PlacementChanged != null)
                {
                    PlacementChanged(value);
                }
            }
        }

        public bool ReadProtect
        {
            get { return readprotect; }

            set
            {
                if (readprotect != value)
                {
                    readprotect = value;

                    if (ReadProtectionChanged != null)
                    {
                        ReadProtectionChanged(value);
                    }
                }
            }
        }

        public virtual bool DragSource
        {
            get { return dragSource; }
            set { dragSource = value; }
        }

        public virtual string TooltipText
        {
            get { return tooltipText; }
            set { tooltipText = value; }
        }

        public bool WantsDoubleClick
        {
            get { return wantsDoubleClick; }
            set { wantsDoubleClick = value; }
        }

        public bool DropTarget
        {
            get { return dropTarget; }
            set { dropTarget = value; }
        }

        /// <summary>
        /// Raises FocusChanged only on an actual change and then invalidates, so the focus ring
        /// drawn in Widget_PreDraw appears or disappears.
        /// </summary>
        public bool HasFocus
        {
            get
            {
                return hasFocus;
            }

            set
            {
                if (hasFocus != value)
                {
                    hasFocus = value;

                    if (FocusChanged != null)
                    {
                        FocusChanged(this, value);
                    }

                    Invalidate();

                }
            }
        }

        /// <summary>
        /// Traversal callback for ToggleActivationTags; args are the active Tags, the widget at
        /// which the traversal starts, and the delay. Nested widgets other than that root return
        /// false straight away and are not processed, and untagged nodes only report false when
        /// they are hidden. A tagged node becomes visible exactly when at least one of its
        /// ActivationTags is active, with an animated fade unless the node has animation disabled.
        /// </summary>
        private bool ToggleVisibility(Node node, params object[] args)
        {
            object rootItem = args[1];

            if (node is Widget && node != rootItem)
            {
                return false;
            }

            if (node.ActivationTags == null || node.ActivationTags == String.Empty)
            {
                // sub Widget or MouseAnchor

                if (node.Visible == false)
                {
                    return false;
                }
            }
            else
            {
                Tags tagsActive = (Tags)args[0];
                double animtime = (double)args[2];

                const double TRANSITION_OUT = 0.25;
                const double TRANSITION_IN = 0;

                double fade_out_duration = TRANSITION_OUT;
                double fade_in_duration = TRANSITION_IN;

                bool visible = tagsActive.CountMatchingTags(node.ActivationTags) > 0;

                // With animation disabled, any pending Visible row is dropped first so a scheduled
                // hide cannot later override the direct assignment.
                if (node.AnimationDisabled)
                {
                    CancelOutstandingAnimations(node, "Visible");
                    node.Visible = visible;
                }
                else
                {
                    // A node already in the target state is left alone unless the timeline still
                    // holds a pending Visible change for it; that pending row would otherwise hide
                    // a node whose tag was just re-enabled, so the animation is restarted.
                    if (node.Visible == visible)
                    {
                        if (WidgetHost == null || WidgetHost.AnimationTimeline.FindRow(node, "Visible", false) == null)
                        {
                            return true;
                        }

                    }

                    // When Macro.IsNaN reports no explicit delay, showing waits HoverDelay and
                    // hiding waits HoverPersist; if that node value is also unset, the change
                    // starts at once.
                    if (Macro.IsNaN(animtime))
                    {
                        animtime = visible ? node.HoverDelay : node.HoverPersist;

                        if (Macro.IsNaN(animtime)) animtime = 0.0;
                    }

                    // Default fades are 0.25 time units out and 0 in; a node's own HoverFadeOut
                    // and HoverFadeIn replace them when set.
                    if (!Macro.IsNaN(node.HoverFadeOut))
                    {
                        fade_out_duration = node.HoverFadeOut;
                    }

                    if (!Macro.IsNaN(node.HoverFadeIn))
                    {
                        fade_in_duration = node.HoverFadeIn;
                    }

                    double opacity_start = -9.999999999999998e+14;

                    // A node without its own Opacity fades from fully transparent when showing or
                    // fully opaque when hiding; otherwise the initial value above is passed on
                    // unchanged.
                    if (Macro.IsNaN(node.Opacity))
                    {
                        opacity_start = visible ? 0.0 : 1.0;
                    }

                    AnimateVisibilityChange(node, visible, opacity_start, visible ? 1.0 : 0.0, visible ? fade_in_duration : fade_out_duration, 0, 0, animtime);
                }

                // Hiding with no delay reports false to the traversal; hidden or delayed nodes
                // keep returning true.
                if (!visible && animtime <= 0.0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Removes any Visible row for the node from the host's timeline; without a WidgetHost
        /// there is nothing to cancel.
        /// </summary>
        public static void CancelOutstandingAnimations(Node node, string property)
        {
            WidgetHost widgetHost = (WidgetHost)node.Host;

            if (widgetHost != null)
            {
                widgetHost.AnimationTimeline.RemoveRow(node, property, false, false);
            }
        }

        /// <summary>
        /// Schedules a fade, an optional vertical slide and, when hiding, a delayed Visible=false
        /// on the host's animation timeline, all starting delay units after the host's current
        /// AnimationTime. For example with AnimationTime 5, delay 0.5 and duration 0.25, opacity
        /// moves during 5.5 to 5.75 and a hidden node turns invisible at 5.75. Without a WidgetHost
        /// the visibility is set immediately and nothing animates.
        /// </summary>
        public static void AnimateVisibilityChange(Node node, bool visible, double opacityStart, double opacityTarget, double duration, double xslide, double yslide, double delay, Row.RemoveNotifyHandler slideRemoveNotify)
        {
            const double SEGMENT = 1.0;
            const double COMPLETE = 1.0;

            const string FADE = "fade";
            const string SLIDE = "slide";
            const string VISIBILITY = "visibility";

            WidgetHost widgetHost = (WidgetHost)node.Host;

            if (widgetHost != null)
            {
                // legacy

                node.AddEffect("Opacity", null);

                double start = widgetHost.AnimationTime + delay;

                var valueRow1 = (ValueRow)widgetHost.AnimationTimeline.AddRow(node, "Effects.[\"Opacity\"].Value", true, false);

                // When Macro.IsNaN reports the start opacity as unset the row ramps to the target
                // with LinearRamp; otherwise it runs from opacityStart to opacityTarget with a
                // SegmentEvaluator.
                if (Macro.IsNaN(opacityStart))
                {
                    valueRow1.Initialize(FADE, null, new Block(start, duration, SEGMENT, new LinearRamp(opacityTarget), Block.CombineMode.union), true, true, node.InvalidationDelegate);
                }
                else
                {
                    valueRow1.Initialize(FADE, null, new Block(start, duration, SEGMENT, new SegmentEvaluator(opacityStart, opacityTarget), Block.CombineMode.union), true, true, node.InvalidationDelegate);
                }

                // A positive slide moves the offset from 0 to -yslide, a negative one from yslide
                // back to 0; yslide 10 gives 0 to -10, yslide -10 gives -10 to 0.
                if (yslide != 0)
                {
                    double yslideStart = yslide > 0 ? 0 : yslide;
                    double yslideTarget = yslide > 0 ? -yslide : 0;

                    var valueRow2 = (ValueRow)widgetHost.AnimationTimeline.AddRow(node, "AnimationTransform.Offset.Y", true, false);
                    if (slideRemoveNotify != null)
                    {
                        ((Row)valueRow2).RemoveNotify += slideRemoveNotify;
                    }

                    valueRow2.Initialize(SLIDE, null, new Block(start, duration, SEGMENT, new SegmentEvaluator(yslideStart, yslideTarget), Block.CombineMode.union), true, true, node.InvalidationDelegate);
                }

                // Showing makes the node visible immediately and drops any pending hide, so the
                // fade-in is actually seen.
                if (visible)
                {
                    widgetHost.AnimationTimeline.RemoveRow(node, "Visible", false, false);
                    node.Visible = true;
                }
                else
                {
                    // Hiding keeps the node visible during the fade and uses a zero-length block
                    // at start + duration to switch Visible off once the fade ends.
                    var valueRow3 = (ValueRow)widgetHost.AnimationTimeline.AddRow(node, "Visible", true, false);

                    valueRow3.Initialize(VISIBILITY, null, new Block(start + duration, 0, COMPLETE, new LinearRamp(0), Block.CombineMode.union), true, true, node.InvalidationDelegate);
                }
            }
            else
            {
                node.Visible = visible;
            }
        }

        public static void AnimateVisibilityChange(Node node, bool visible, double opacityStart, double opacityTarget, double duration, double xslide, double yslide, double delay)
        {
            AnimateVisibilityChange(node, visible, opacityStart, opacityTarget, duration, xslide, yslide, delay, null);
        }

        public virtual ContextMenu CreateContextMenu(object context)
        {
            return null;
        }

        public virtual void OnContextMenuSelect(MenuItem item, object context)
        {
        }

        public virtual void OnContextMenuDismiss(object context)
        {
        }

        public void ToggleActivationTags(string tags, bool enable)
        {
            ToggleActivationTags(tags, enable, -9.999999999999998e+14);
        }

        /// <summary>
        /// Only when the tag set's string form changes does the skin get traversed, so enabling a
        /// tag that is already active or removing one that is absent costs nothing and restarts no
        /// animations.
        /// </summary>
        public void ToggleActivationTags(string tags, bool enable, double delay)
        {
            string strOld = ((object)activeTags).ToString();

            if (enable)
            {
                activeTags.AddTags(tags);
            }
            else
            {
                activeTags.RemoveTags(tags);
            }

            string strNew = ((object)activeTags).ToString();

            if (strNew != strOld)
            {
                if (Skin != null)
                {
                    Skin.Traverse(ToggleVisibility, false, false, new object[] { activeTags, this, delay });
                }
            }
        }

        /// <summary>
        /// Traversal callback that adds, for every node carrying ActivationTags, the number of its
        /// tags matching the supplied set; the Refcount object carries the running total because
        /// callback args are passed as objects.
        /// </summary>
        private bool CountTags(Node node, params object[] args)
        {
            if (node.ActivationTags != null && node.ActivationTags != String.Empty)
            {
                Tags tagsActive = (Tags)args[0];
                Refcount refcount = (Refcount)args[1];

                refcount.Count += tagsActive.CountMatchingTags(node.ActivationTags);
            }

            return true;
        }

        /// <summary>
        /// Parses tagString into a temporary Tags set and sums matches over the whole skin without
        /// touching activeTags; returns 0 when there is no skin.
        /// </summary>
        public int CountTagMatches(string tagString)
        {
            Tags tagsActive = new Tags(tagString);

            var refcount = new Refcount();

            if (Skin != null)
            {
                Skin.Traverse(CountTags, false, false, new object[] { tagsActive, refcount });
            }

            return refcount.Count;
        }

        public bool HeaderEnabled
        {
            get { return headerEnabled; }
            set { headerEnabled = value; }
        }

        /// <summary>
        /// Merges the client rectangle with the header strip above it, so the reported bounds
        /// include the header even when HeaderEnabled is false.
        /// </summary>
        public override RectangleF BoundingBox
        {
            get
            {
                Rectangle rectHeader = getWidgetHeader(ClientRectangle);
                Rectangle rectBounding = Node.MergeBoundingBox(ClientRectangle, rectHeader);
                return ConvertToRectangle(rectBounding);
            }
        }

        public virtual Size DragSlop
        {
            get
            {
                return new Size(3, 3);
            }
        }

        public virtual bool WantsTabletInput
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Draws a translucent rounded rectangle over the node's rectangle as the focus indication;
        /// subclasses can override it to draw their own.
        /// </summary>
        protected virtual void DrawFocus(GraphicsState gs)
        {
            var rect = new RectangleNode();
            rect.Visible = true;
            rect.RectangleF = RectangleF;
            rect.XRadius = 4.0f;
            rect.YRadius = 4.0f;
            rect.Style = new ShapeNodeStyle(Color.FromArgb(32, 89, 104, 130), Color.FromArgb(168, 89, 104, 130), 0.5f);
            rect.OnDraw(gs);
        }

        public enum Hitcode
        {
            Internal,
            WidgetHeader
        }

        /// <summary>
        /// Snapshot of one pointer event. The tablet constructors set TabletInput and force
        /// RightButton false, while the mouse constructors leave Pressure at 0, Eraser false and
        /// Time 0.
        /// </summary>
        public class MouseState
        {
            public readonly bool LeftButton;
            public readonly bool RightButton;
            public readonly bool TabletInput;
            public readonly float Pressure;
            public readonly bool Eraser;
            public readonly uint Time;

            public readonly float XFloat;
            public readonly float YFloat;

            /// <summary>
            /// Math.Round uses banker's rounding here, so 2.5 becomes 2 and 3.5 becomes 4.
            /// </summary>
            public int X
            {
                get
                {
                    return (int)System.Math.Round(XFloat);

                }
            }

            public int Y
            {
                get
                {
                    return (int)System.Math.Round(YFloat);

                }
            }

            public MouseState(int x, int y, bool left, bool right)
                : this((float)x, (float)y, left, right, false, 0, false, 0)
            {
            }

            public MouseState(int x, int y, bool left, float pressure, bool eraser, uint time)
                : this((float)x, (float)y, left, false, true, pressure, eraser, time)
            {
            }

            public MouseState(float x, float y, bool left, float pressure, bool eraser, uint time)
                : this(x, y, left, false, true, pressure, eraser, time)
            {
            }

            public MouseState(float x, float y, bool left, bool right)
                : this(x, y, left, right, false, 0, false, 0)
            {
            }

            public MouseState(float x, float y, bool left, bool right, bool tabletInput, float pressure, bool eraser, uint time)
            {
                this.XFloat = x;
                this.YFloat = y;
                this.LeftButton = left;
                this.RightButton = right;
                this.TabletInput = tabletInput;
                // Pressure, eraser and time are stored only for tablet input; for mouse input they
                // keep their default values whatever was passed.
                if (tabletInput)
                {
                    this.Pressure = pressure;
                    this.Eraser = eraser;
                    this.Time = time;
                }
            }
        }

        /// <summary>
        /// Resets the hit type on every call, then tests the header strip first: a header hit
        /// returns true even when the widget has no Hittest subscriber. Example: client size
        /// 200x100 gives header (0,-8,200,8), so a point at (10,-3) is a header hit.
        /// </summary>
        public override bool Contains(float x, float y)
        {
            hitType = Hitcode.Internal;

            if (HeaderEnabled)
            {
                Rectangle rectHeader = getWidgetHeader(ClientRectangle);

                if (rectHeader.Contains((int)x, (int)y))
                {
                    hitType = Hitcode.WidgetHeader;
                    return true;
                }
            }

            return Hittest != null && Visible == true && Hittest(x, y);
        }

        /// <summary>
        /// Returns the node unchanged when the widget is hidden or has no Subhittest subscriber.
        /// </summary>
        public override Node PromoteSubhit(Node node, bool dragDropTest)
        {
            if (Subhittest != null && Visible == true)
            {
                node = Subhittest(node, dragDropTest);
            }
            return node;
        }

        /// <summary>
        /// Default refuses drag promotion for a sub-hit; subclasses override to opt in.
        /// </summary>
        public virtual bool PromoteDrag(Node subhit)
        {
            return false;
        }

        public void OnBeginDrag(Node hit, bool rightDrag)
        {
            inDrag = true;
            nodeDrag = hit;

            // A header drag on the widget itself only records the current location for moving; any
            // other drag is forwarded to subscribers.
            if (hit == this && hitType == Hitcode.WidgetHeader)
            {
                ptReference = this.Placement.Location;
            }
            else
            {
                if (BeginDragEx != null)
                {
                    BeginDragEx(hit, rightDrag);
                }
                else if (BeginDrag != null)
                {
                    BeginDrag(hit);
                }
            }
        }

        public void OnDrag(Point ptDelta, MouseState ms)
        {
            if (inDrag)
            {
                // Example: a header drag begun at (50,40) with delta (10,-5) moves the widget to
                // (60,35), keeping its size.
                if (nodeDrag == this && hitType == Hitcode.WidgetHeader)
                {
                    this.Placement = new Rectangle(ptReference.X + ptDelta.X, ptReference.Y + ptDelta.Y, Placement.Width, Placement.Height);
                }
                else
                {
                    if (Drag != null)
                    {
                        Drag(ptDelta, ms);
                    }
                }
            }
        }

        public void OnEndDrag(bool cancel)
        {
            // Calls arriving without a drag in progress are ignored; header moves end without
            // raising EndDrag.
            if (inDrag)
            {
                if (nodeDrag != this || hitType != Hitcode.WidgetHeader)
                {
                    if (EndDrag != null)
                    {
                        EndDrag(cancel);
                    }
                }

                inDrag = false;
            }
        }

        public void OnClick(Node hit, MouseState ms)
        {
            if (GlobalClickHook != null)
            {
                GlobalClickHook(this, hit, ms.RightButton);
            }

            if (Click != null)
            {
                Click(hit, ms.RightButton);
            }

            if (ClickEx != null)
            {
                ClickEx(hit, ms);
            }
        }

        public void OnDoubleClick(Node hit, MouseState ms)
        {
            if (DoubleClick != null)
            {
                DoubleClick(hit, ms);
            }
        }

        /// <summary>
        /// Builds the tag string for auto hover or press from the hit node's Id and HoverChain and
        /// switches it on. Example: base "hover", Id "btn", HoverChain "x" gives
        /// "hover.btn_hover.x"; with no hit node only the base tag is used.
        /// </summary>
        private string HandleAutoTagActivation(string baseTag, Node hit)
        {
            if (hit != null)
            {
                if (!String.IsNullOrEmpty(hit.Id))
                {
                    baseTag += "." + hit.Id + "_" + baseTag;
                }

                if (!String.IsNullOrEmpty(hit.HoverChain))
                {
                    baseTag += "." + hit.HoverChain;
                }
            }

            ToggleActivationTags(baseTag, true);

            return baseTag;
        }

        public void OnMouseDown(Node hit, Widget previousFocus, MouseState ms)
        {
            if (GlobalMouseDownHook != null)
            {
                GlobalMouseDownHook(this, hit, ms.RightButton);
            }

            // Pressed tags are added only for writable widgets, while OnMouseUp removes
            // MouseDownTags whenever AutoPress is set.
            if (AutoPress && !this.ReadProtect)
            {
                MouseDownTags = HandleAutoTagActivation("pressed", hit);
            }

            if (MouseDown != null)
            {
                MouseDown(hit, ms);
            }

            if (MouseDownEx != null)
            {
                MouseDownEx(hit, previousFocus, ms);
            }

        }

        public void OnMouseUp()
        {
            if (GlobalMouseUpHook != null)
            {
                GlobalMouseUpHook();
            }

            if (AutoPress)
            {
                ToggleActivationTags(MouseDownTags, false);
            }

            if (MouseUp != null)
            {
                MouseUp();
            }
        }

        /// <summary>
        /// A name starting with # loads a cursor from the embedded resource "Resources." plus the
        /// rest of the name, resolved relative to this object's runtime type; if loading fails it
        /// falls through to the named list. The names are matched case-insensitively, and any
        /// unknown name, including a # name whose resource failed, gives the default cursor.
        /// </summary>
        System.Windows.Forms.Cursor CursorFromString(string name)
        {
            if (name.StartsWith("#"))
            {
                try
                {
                    string resourceName = "Resources." + name.TrimStart(new char[] { '#' });
                    System.Windows.Forms.Cursor tempCursor = new System.Windows.Forms.Cursor(this.GetType(), resourceName);
                    if (tempCursor != null)
                        return tempCursor;
                }
                catch
                {
                    // no return, search for style below
                }
            }

            switch (name.ToLower())
            {
                case "hand":
                    return System.Windows.Forms.Cursors.Hand;
                case "vsplit":
                    return System.Windows.Forms.Cursors.VSplit;
                case "hsplit":
                    return System.Windows.Forms.Cursors.HSplit;
                case "cross":
                    return System.Windows.Forms.Cursors.Cross;
                case "ibeam":
                    return System.Windows.Forms.Cursors.IBeam;
                case "no":
                    return System.Windows.Forms.Cursors.No;
                default:
                    return System.Windows.Forms.Cursors.Default;
            }
        }

        /// <summary>
        /// Hit must not be null here, since its HoverCursor is read. The tooltip is entered only
        /// when TooltipText is set, and the cursor changes only when the hit node names one.
        /// </summary>
        public void OnMouseEnter(Node hit)
        {
            if (AutoHover)
            {
                if (!ReadProtect)
                {
                    MouseEnterTags = HandleAutoTagActivation("hover", hit);
                }
            }

            if (MouseEnter != null)
            {
                MouseEnter(hit);
            }

            if (String.IsNullOrEmpty(TooltipText) == false)
            {
                if (WidgetHost != null)
                {
                    WidgetHost.TooltipEnter(this);
                }
            }

            if (String.IsNullOrEmpty(hit.HoverCursor) == false)
            {
                if (WidgetHost != null)
                {
                    WidgetHost.Control.Cursor = CursorFromString(hit.HoverCursor);
                }
            }
        }

        public void OnMouseMove(Node hit, float x, float y)
        {
            if (MouseMove != null)
            {
                MouseMove(hit, x, y);
            }
        }

        /// <summary>
        /// Always restores the default cursor and leaves the tooltip when a host exists, regardless
        /// of whether enter changed them.
        /// </summary>
        public void OnMouseLeave(Node newNode)
        {
            if (AutoHover)
            {
                ToggleActivationTags(MouseEnterTags, false);
            }

            if (MouseLeave != null)
            {
                MouseLeave();
            }

            if (MouseLeaveEx != null)
            {
                MouseLeaveEx(newNode);
            }

            if (WidgetHost != null)
            {
                WidgetHost.TooltipLeave();
                WidgetHost.Control.Cursor = System.Windows.Forms.Cursors.Default;
            }
        }

        /// <summary>
        /// Scrolls only when the hit canvas has AutoScroll and its direct child named scrollbar is
        /// visible; returning true tells the caller the wheel was consumed.
        /// </summary>
        public virtual bool OnMouseWheel(CanvasNode hit, int delta, PointF ptf)
        {
            if (hit != null && hit.AutoScroll)
            {
                var scrollbar = (ScrollBar)FindDirectChild(hit, "scrollbar");
                if (scrollbar != null && scrollbar.Visible)
                {
                    scrollbar.Scroll(delta);
                    return true;
                }
            }

            return false;
        }

        public void OnClose()
        {
            if (Closed != null)
            {
                Closed();
            }
        }

        public void OnEnterModal()
        {
            if (EnterModal != null)
            {
                EnterModal(this);
            }
        }

        public void OnLeaveModal()
        {
            if (LeaveModal != null)
            {
                LeaveModal(this);
            }
        }

        public void OnKeyPress(KeyPressEventArgs e)
        {
            if (KeyPress != null)
            {
                KeyPress(e);
            }
        }

        public void OnImeCompositionStart()
        {
            if (ImeCompositionStart != null)
            {
                ImeCompositionStart();
            }
        }

        /// <summary>
        /// Converts the subscriber's position into the WorldFlipped system; adding 0.5 before
        /// truncating rounds halves upward for the non-negative values, so 12.5 gives 13 and 12.4
        /// gives 12.
        /// </summary>
        public Point GetImeCandidateWindowPosition()
        {
            // Build a point in float coordinates

            PointF ptf = new PointF(0, 0);

            if (ImeGetCandidateWindowPosition != null)
            {
                ImeGetCandidateWindowPosition(out ptf);
            }

            // Convert to screen coordinates guaranteed to be non-negative

            ptf = Convert(ptf, CoordinateSystem.WorldFlipped);

            // Round up to int coordinates

            return new Point((int)(ptf.X + 0.5f), (int)(ptf.Y + 0.5f));
        }

        public void OnImeCompositionChange(string composition, byte[] attribs, int cursor)
        {
            if (ImeCompositionChange != null)
            {
                ImeCompositionChange(composition, attribs, cursor);
            }
        }

        public void OnImeCompositionEnd(string composition)
        {
            if (ImeCompositionEnd != null)
            {
                ImeCompositionEnd(composition);
            }
        }

        public void OnKeyDown(KeyEventArgs e)
        {
            if (KeyDown != null)
            {
                KeyDown(e);
            }
        }

        public void OnKeyDownContained(Widget focus, KeyEventArgs e)
        {
            if (KeyDownContained != null)
            {
                KeyDownContained(focus, e);
            }
        }

        public void OnKeyUp(KeyEventArgs e)
        {
            if (KeyUp != null)
            {
                KeyUp(e);
            }
        }

        /// <summary>
        /// Every drag-and-drop method does nothing unless DropTarget is set, so a widget must opt
        /// in before its drop events fire.
        /// </summary>
        public bool OnDragDropQuery(IDataObject data, PointF ptf)
        {
            bool allow = false;
            if (DragDropQuery != null && DropTarget)
            {
                DragDropQuery(data, ptf, ref allow);
            }
            return allow;
        }

        public void OnDragDropEnter(IDataObject data, PointF ptf)
        {
            if (DragDropEnter != null && DropTarget)
            {
                DragDropEnter(data, ptf);
            }
        }

        public void OnDragDrop(IDataObject data, PointF ptf)
        {
            if (DragDropDrop != null && DropTarget)
            {
                DragDropDrop(data, ptf);
            }
        }

        public void OnDragDropOver(IDataObject data, PointF ptf)
        {
            if (DragDropOver != null && DropTarget)
            {
                DragDropOver(data, ptf);
            }
        }

        public void OnDragDropLeave()
        {
            if (DragDropLeave != null && DropTarget)
            {
                DragDropLeave();
            }
        }

        /// <summary>
        /// Returns object first, then the item's runtime type and each base type up to but
        /// excluding object; a string gives [object, string] and a null item gives just [object].
        /// </summary>
        private Type[] GetSubTypes(object item)
        {
            var subtypes = new List<Type>();

            subtypes.Add(typeof(object));

            if (item != null)
            {
                var t = item.GetType();

                while (t != null && t != typeof(object))
                {
                    subtypes.Add(t);
                    t = t.BaseType;
                }
            }

            return subtypes.ToArray();
        }

        /// <summary>
        /// Resolves the dragged widget's Binding against its active data context. A collection item
        /// is wrapped in a DataObject that also exposes its inner item under every type of its
        /// class chain, and as text when ExposeAsText is set, so drop targets can ask for any of
        /// those formats; other values are returned as they are, and no data context gives null.
        /// </summary>
        public virtual object CreateDragDropObject(Widget dragItem)
        {
            var dataContext = dragItem.ActiveDataContext;

            if (dataContext != null)
            {
                var item = DataBinding.GetProperty(dataContext, dragItem.Binding);

                if (item != null && item is ICollectionItem)
                {
                    var collectionItem = (ICollectionItem)item;

                    var dataObject = new DataObject(item);

                    var subtypes = GetSubTypes(collectionItem.InnerItem);

                    foreach (var t in subtypes)
                    {
                        dataObject.SetData(t, collectionItem.InnerItem);
                    }

                    if (collectionItem.ExposeAsText)
                    {
                        dataObject.SetData(DataFormats.Text, collectionItem.InnerItem);
                    }

                    return dataObject;
                }
                else
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// The header is an eight-pixel strip of the same width sitting directly above the widget
        /// rectangle.
        /// </summary>
        private Rectangle getWidgetHeader(Rectangle rectWidget)
        {
            return new Rectangle(rectWidget.Left, rectWidget.Top - 8, rectWidget.Width, 8);
        }

        private void drawWidgetHeader(GraphicsState gs, Rectangle rectWidget, bool selected)
        {
            // A selected header, meaning the last hit test landed on it, is drawn more opaque; the
            // top edge line uses the same color at full opacity.
            Color colorHeader = selected ? Color.FromArgb(220, 255, 255, 255) : Color.FromArgb(160, 255, 255, 255);

            Rectangle rectHeader = getWidgetHeader(rectWidget);

            using (var sb = new SolidBrush(colorHeader))
            {
                gs.Graphics.FillRectangle(sb, rectHeader);
            }

            using (var pen = new Pen(Color.FromArgb(255, colorHeader.R, colorHeader.G, colorHeader.B)))
            {
                // Right - 1 keeps the line on the strip's last pixel column instead of one past
                // it.
                gs.Graphics.DrawLine(pen, rectHeader.Left, rectHeader.Top, rectHeader.Right - 1, rectHeader.Top);
            }
        }

        private void Widget_ContextDraw(GraphicsState gs)
        {
            if (HeaderEnabled)
            {
                drawWidgetHeader(gs, ClientRectangle, hitType == Hitcode.WidgetHeader);
            }
        }

        private void Widget_PreDraw(GraphicsState gs)
        {
            if (HasFocus)
            {
                DrawFocus(gs);
            }
        }

        /// <summary>
        /// Permanently turns off auto scroll for the canvas: a visible scrollbar is hidden and the
        /// container widened to full width, and AutoScroll is cleared so later Scroll_Add and
        /// ScrollToShow calls skip this canvas.
        /// </summary>
        public static void FreezeAutoScroll(CanvasNode canvas)
        {
            if (canvas.AutoScroll)
            {
                var scrollbar = (CanvasNode)FindDirectChild(canvas, "scrollbar");

                if (scrollbar.Visible)
                {
                    var scrollcontainer = (CanvasNode)FindDirectChild(canvas, "scrollcontainer");

                    scrollbar.Visible = false;

                    scrollcontainer.Box.ContentRectangle.Width = new LayoutValue(1, LayoutValue.UnitType.percent);
                }

                canvas.AutoScroll = false;
            }
        }

        /// <summary>
        /// Scrolls only when the child is outside the visible window or forceScroll is set.
        /// Example: Range 1000, Coverage 200, Position 0.5 shows 400 to 600; a child at Y 650 with
        /// height 20 exceeds 580, so Position becomes 650/800 = 0.8125 and the container shifts up
        /// by 650. With the scrollbar hidden or no child the container transform is simply reset.
        /// </summary>
        public static void ScrollToShow(CanvasNode canvas, Node childNodeToShow, bool forceScroll)
        {
            if (canvas.AutoScroll)
            {
                var scrollbar = (ScrollBar)FindDirectChild(canvas, "scrollbar");
                var scrollcontainer = (CanvasNode)FindDirectChild(canvas, "scrollcontainer");

                if (scrollbar.Visible == true && childNodeToShow != null)
                {
                    var ptfRelative = childNodeToShow.Convert(new PointF(0, 0), CoordinateSystem.WorldFlipped, scrollcontainer);

                    double positionRange = (scrollbar.Range - scrollbar.Coverage);

                    if (forceScroll || ptfRelative.Y < scrollbar.Position * positionRange || ptfRelative.Y > (scrollbar.Position * positionRange) + scrollbar.Coverage - childNodeToShow.BoundingBox.Height)
                    {
                        double positionNew = ptfRelative.Y / positionRange;
                        scrollbar.Position = Macro.bound(positionNew, 0.0, 1.0);

                        Scroll_Changed(scrollbar);
                    }
                }
                else
                {
                    scrollcontainer.Transform.Reset();
                }
            }
        }

        /// <summary>
        /// Walks up CanvasNode ancestors to the nearest one that auto-scrolls with a visible
        /// scrollbar; if none exists nothing happens.
        /// </summary>
        public static void ScrollToShow(Node nodeToShow, bool forceScroll)
        {
            var canvas = (CanvasNode)nodeToShow.GetParentOfType(typeof(CanvasNode));

            for (;  canvas != null;  canvas = (CanvasNode)canvas.GetParentOfType(typeof(CanvasNode)))
            {
                if (canvas.AutoScroll)
                {
                    var scrollbar = (ScrollBar)FindDirectChild(canvas, "scrollbar");

                    if (scrollbar.Visible == true)
                    {
                        break;
                    }
                }
            }

            if (canvas != null)
            {
                ScrollToShow(canvas, nodeToShow, forceScroll);
            }
        }

        public static void ScrollToShow(Node nodeToShow)
        {
            ScrollToShow(nodeToShow, false);
        }

        class Refcount
        {
            public int Count;
        }

        /// <summary>
        /// Collects every AutoScroll canvas into the list in args[0]; such a canvas must declare a
        /// content width, otherwise the skin setup fails with an exception.
        /// </summary>
        private bool FindAutoScrollNodes(Node node, params object[] args)
        {
            if (node is CanvasNode)
            {
                var canvasNode = (CanvasNode)node;

                if (canvasNode.AutoScroll)
                {
                    if (canvasNode.Box.ContentRectangle.Width == null)
                    {
                        throw new Exception("Autoscroll canvases must have defined widths");
                    }

                    var scrollbars = (List<CanvasNode>)args[0];

                    scrollbars.Add(canvasNode);
                }
            }

            return true;
        }

        /// <summary>
        /// Adds a full-width scroll container and a scrollbar named scrollbar to the canvas; the
        /// scroll helpers find both again by these ids. The scrollbar starts hidden and appears
        /// only when the canvas raises AddScroll.
        /// </summary>
        private void AddScrollBar(CanvasNode canvas)
        {
            var scrollcontainer = new CanvasNode("scrollcontainer", true);

            scrollcontainer.Box.ContentRectangle = new LayoutRectangle(new LayoutValue(1.0, LayoutValue.UnitType.percent), null);

            canvas.AddContainer(scrollcontainer);

            var scrollbar = new ScrollBar("scrollbar", false);
            scrollbar.NoClip = true;

            scrollbar.Box.ContentRectangle = new LayoutRectangle(new LayoutValue(0.0, LayoutValue.UnitType.percent), new LayoutValue(1.0, LayoutValue.UnitType.percent), new LayoutValue(1.0, LayoutValue.UnitType.percent), new LayoutValue(1.0, LayoutValue.UnitType.percent, -1.0, LayoutValue.UnitType.em));

            canvas.Add(scrollbar);

            scrollbar.Changed += Scroll_Changed;
            canvas.AddScroll += Scroll_Add;
            canvas.RemoveScroll += Scroll_Remove;
        }

        /// <summary>
        /// The base call must run first because the traversal reads the Skin it sets; scrollbars
        /// are added after the traversal finishes, and hover and press behavior is copied from the
        /// skin canvas.
        /// </summary>
        protected override void SetSkin(CanvasNode canvas, string id)
        {
            base.SetSkin(canvas, id);

            var arr = new List<CanvasNode>();

            Skin.Traverse(FindAutoScrollNodes, false, true, new object[] { arr });

            foreach (var node in arr)
            {
                AddScrollBar(node);
            }

            AutoHover = canvas.AutoHover;
            AutoPress = canvas.AutoPress;
        }

        /// <summary>
        /// Example: Range 1000, Coverage 200 and Position 0.25 give an offset of 800 × 0.25 = 200,
        /// so the container is translated up 200 pixels.
        /// </summary>
        private static void Scroll_Changed(ScrollBar scrollbar)
        {
            double positionRange = (scrollbar.Range - scrollbar.Coverage);

            double pixelOffset = positionRange * scrollbar.Position;

            var canvas = (CanvasNode)scrollbar.Parent;

            var scrollcontainer = (CanvasNode)canvas.FindChildById("scrollcontainer");

            scrollcontainer.Transform.Reset();
            scrollcontainer.Transform.Translate(0f, (float)-pixelOffset);
            scrollcontainer.Invalidate();
        }

        /// <summary>
        /// Undoes Scroll_Add: hides the scrollbar, resets the scroll offset, restores the
        /// container's full width and tells the canvas the scrollbar space is now zero.
        /// </summary>
        private void Scroll_Remove(CanvasNode canvas)
        {
            if (canvas.AutoScroll)
            {
                var scrollbar = (CanvasNode)FindDirectChild(canvas, "scrollbar");

                if (scrollbar.Visible == true)
                {
                    CanvasNode scrollcontainer = (CanvasNode)FindDirectChild(canvas, "scrollcontainer");

                    scrollbar.Visible = false;

                    scrollcontainer.Transform.Reset();
                    scrollcontainer.Box.ContentRectangle.Width = new LayoutValue(1, LayoutValue.UnitType.percent);
                    scrollcontainer.ApplyLayoutChange();

                    canvas.NotifyScrollVisibilityChange(true, 0, LayoutValue.UnitType.em);
                }
            }
        }

        /// <summary>
        /// On first appearance the scrollbar is shown at the top and the container narrowed by 1.5
        /// em to make room for it; Range and Coverage are updated on every call so the position
        /// mapping follows content changes.
        /// </summary>
        private void Scroll_Add(CanvasNode canvas, double heightInner, double heightOuter)
        {
            if (canvas.AutoScroll)
            {
                var scrollbar = (ScrollBar)FindDirectChild(canvas, "scrollbar");

                if (scrollbar.Visible == false)
                {
                    CanvasNode scrollcontainer = (CanvasNode)FindDirectChild(canvas, "scrollcontainer");

                    scrollbar.Visible = true;
                    scrollbar.Position = 0.0;

                    scrollcontainer.Box.ContentRectangle.Width = new LayoutValue(1.0, LayoutValue.UnitType.percent, -1.5, LayoutValue.UnitType.em);
                    canvas.ApplyLayoutChange();

                    canvas.NotifyScrollVisibilityChange(true, 1.5, LayoutValue.UnitType.em);
                }

                scrollbar.Range = heightInner;
                scrollbar.Coverage = heightOuter;
            }
        }

        /// <summary>
        /// Checks only immediate children, not deeper descendants, and returns the first child with
        /// a matching id, or null.
        /// </summary>
        private static Node FindDirectChild(Node node, string id)
        {
            foreach (Node child in node.Children)
            {
                if (child.Id == id)
                {
                    return child;
                }
            }

            return null;
        }
    }
}
