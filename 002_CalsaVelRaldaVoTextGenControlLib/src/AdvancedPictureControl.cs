/*
 * A Windows Forms user control that shows one image inside a widget host and layers interactive
 * widgets over it: a panner for moving around the image when it is not scaled to fit, a histogram
 * plot, a draggable scan-line graph, a node-view overlay, a strip of on/off switches bound to the
 * control's own properties, and a busy indicator. Setting Image, ScaleToFit, PannerLocation or
 * GraphOverlay, or resizing the control, calls RecalcInternals. RecalcInternals sizes the panner,
 * works out the panner selection and maps it through LogicalToPhysical into the image node's
 * destination rectangle. It then places the scan graph again. Logical coordinates are fractions
 * from 0 to 1 of the image's first-to-last pixel positions, and physical coordinates are client
 * pixels. The scan row fraction dyScan and the busy-signal counter are the state shared between
 * the event handlers.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using CalsaVel.RaldaVo.TextGen.CoreUI;
using CalsaVel.RaldaVo.TextGen.WidgetLibrary;

namespace CalsaVel.RaldaVo.TextGen.ControlLibrary
{
    #region AdvancedPictureControl

    public class AdvancedPictureControl : System.Windows.Forms.UserControl
    {
        #region Members

        private System.ComponentModel.Container components = null;
        private WidgetHostControl widgetHostControl;
        
        /// <summary>
        /// Guard that makes AddDebugOverlay create its widgets only once per control.
        /// </summary>
        private bool debugOverlayAdded = false;
        /// <summary>
        /// When true, LogicalToPhysical fits the whole image into the client area and
        /// RecalcInternals forces the panner selection to the unit square. When false, the image is
        /// shown at one image pixel per client pixel and the panner selection picks the visible
        /// part.
        /// </summary>
        private bool scaleToFit = true;
        /// <summary>
        /// Mirrored into histogramPlot.Visible. While true, the histogram is rebuilt from the image
        /// on every Image assignment.
        /// </summary>
        private bool histogramEnabled = false;
        /// <summary>
        /// Read only by RecalcInternals, and only while the panner has no placement width yet.
        /// Changing it after the panner has been placed keeps the panner where it already is.
        /// </summary>
        private Corner pannerLocation = Corner.TopRight;
        /// <summary>
        /// Taken from widgetHostControl.Host after InitializeComponent has run. Every node and
        /// widget of this control is added to it.
        /// </summary>
        private WidgetHost widgetHost;
        
        // Widgets
        private Panner panner = new Panner();
        private HistogramPlot histogramPlot = new HistogramPlot();
        private ScanGraph scangraph = new ScanGraph();
        /// <summary>
        /// Vertical position of the scan line as a fraction of image height, where 0 is the top row
        /// and 1 the bottom row. The row is (int)(dyScan * (Height - 1)), so 0.5 on a 101-row image
        /// gives row 50. scangraph_DragNotify changes it and clamps it to [0, 1].
        /// </summary>
        private double dyScan = 0.5;
        /// <summary>
        /// Shows the GraphOverlay node. It is wrapped in nodeViewCanvas, which is the node actually
        /// added to the host.
        /// </summary>
        private NodeView nodeView = new NodeView();
        private CanvasNode nodeViewCanvas = new CanvasNode();
        /// <summary>
        /// Stays null if busy.xml cannot be loaded. Both visibility methods check for null before
        /// using it.
        /// </summary>
        private CanvasNode busySignal;
        /// <summary>
        /// FolderContents returns this same instance, so callers change the list the control holds.
        /// </summary>
        private ArrayList folderContents = new ArrayList();
        /// <summary>
        /// Draws the image. RecalcInternals sets its destination rectangle (RectfDst) and
        /// panner_SelectionChanged sets its source rectangle (RectfSrc).
        /// </summary>
        private ImageNode imageNode = new ImageNode();
        /// <summary>
        /// Nesting depth of counted EnableBusySignal calls. The indicator is shown when the count
        /// goes from 0 to 1 and hidden when it goes from 1 to 0.
        /// </summary>
        int cBusySignals = 0;
        #endregion

        #region Constructor

        /// <summary>
        /// Order matters here: InitializeComponent must run first because widgetHost comes from the
        /// designer-created control, and the style sheet must be attached before the editors, which
        /// are built from it. Nodes are then added in this order: image, switches, node-view
        /// canvas, scan graph, panner, histogram, busy signal.
        /// </summary>
        public AdvancedPictureControl()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();

            panner.HeaderEnabled = true;
            histogramPlot.HeaderEnabled = true;
            widgetHost = widgetHostControl.Host;
            
            // Attach the style sheet embedded in this assembly
            widgetHost.RootStyleSheet = StyleSheet.Deserialize(this, "advancedpicturecontrolstylesheet.xml");
            // Routes every resize through RecalcInternals, which places the image and widgets
            // again.
            this.SizeChanged += new EventHandler(this.AdvancedPictureControl_SizeChanged);

            // Add the image node
            imageNode.Id = "imagenode";
            widgetHost.Add(imageNode);

            // Add the left switches
            CanvasNode switches = new CanvasNode();
            // The switch strip spans the full width of its container and is 2.5 em tall.
            LayoutRectangle switchesrect = new LayoutRectangle();
            switchesrect.Width = new LayoutValue(1.0, LayoutValue.UnitType.Fraction);
            switchesrect.Height = new LayoutValue(2.5, LayoutValue.UnitType.Em);
            switches.Box.ContentRectangle = switchesrect;
            switches.Id = "switches";
            switches.Dimensions = new SizeF(20, 20);
            switches.Visible = true;
            // With this control as data context, each editor's Binding string names a public
            // property of this control, such as HistogramEnabled.
            switches.DataContext = this;
            widgetHost.Add(switches);

            StyleSheet ss = widgetHost.RootStyleSheet;

            RectangleNode rect = new RectangleNode();
            rect.Visible = true;
            rect.RectangleF = new RectangleF(0, 0, 20, 20);
            // Half-transparent white backdrop, alpha 128 out of 255, behind the switches.
            rect.Style.Fill = XmlColor.FromArgb(128, 255, 255, 255);
            switches.Add(rect);

            BooleanEditor editor;
            // The same LayoutFrame and LayoutRectangle instances are handed to all three editors
            // below. Changing one of these objects later affects every editor.
            LayoutFrame margin = new LayoutFrame(0.25,0.25,0.25,0.25, LayoutValue.UnitType.Em);
            LayoutRectangle contents = new LayoutRectangle();
            contents.Width = new LayoutValue(11, LayoutValue.UnitType.Em);
            contents.Height = new LayoutValue(2, LayoutValue.UnitType.Em);

            editor = new BooleanEditor(ss, null);
            editor.Binding = "HistogramEnabled";
            editor.Label = "Show Histogram";
            editor.Visible = true;
            editor.Id = "show_histogram";
            editor.Box.Inlined = true;
            editor.Box.Margin = margin;
            editor.Box.ContentRectangle = contents;
            switches.Add(editor);
            editor.DataContext = null;

            editor = new BooleanEditor(ss, null);
            editor.Binding = "ScanGraphEnabled";
            editor.Label = "Show Scangraph";
            editor.Visible = true;
            editor.Id = "show_scangraph";
            editor.Box.Inlined = true;
            editor.Box.Margin = margin;
            editor.Box.ContentRectangle = contents;
            switches.Add(editor);
            editor.DataContext = null;

            editor = new BooleanEditor(ss, null);
            editor.Binding = "ScaleToFit";
            editor.Label = "Scale to Fit";
            editor.Visible = true;
            editor.Id = "scaletofit";
            editor.Box.Inlined = true;
            editor.Box.Margin = margin;
            editor.Box.ContentRectangle = contents;
            switches.Add(editor);
            editor.DataContext = null;

            // create a zero-sized hosting canvas which will host the "node view" widget
            LayoutRectangle nodeViewContentRect = new LayoutRectangle();
            nodeViewContentRect.Width = new LayoutValue(1.0, LayoutValue.UnitType.Fraction);
            // Full width of the container minus one em, expressed through the offset string.
            nodeViewContentRect.Width._offset="-1.0em";
            nodeViewContentRect.Height = new LayoutValue(2.0f, LayoutValue.UnitType.Em);
            nodeView.Box.ContentRectangle = nodeViewContentRect;
            nodeView.Box.Margin = new LayoutFrame(0.5,0.5,0.5,0.5, LayoutValue.UnitType.Em);
            nodeView.Id = "rootnodeview";
            nodeViewCanvas.Add(nodeView);

            LayoutRectangle nodeViewHostingRectangle = new LayoutRectangle();
            nodeViewHostingRectangle.Width = new LayoutValue(120.0f, LayoutValue.UnitType.Pixel);
            
            // These properties will later be readjusted for centering & scaling
            nodeViewCanvas.Box.ContentRectangle = nodeViewHostingRectangle;
            nodeViewCanvas.Box.Margin = new LayoutFrame(0,0,0,0, LayoutValue.UnitType.Em);
            nodeViewCanvas.Id = "nodeviewHost";
            nodeViewCanvas.Style = new ShapeNodeStyle();
            nodeViewCanvas.Style.Fill = XmlColor.FromArgb(48, 255, 255, 255);
            nodeViewCanvas.Visible = true;
            nodeViewCanvas.Dimensions = new SizeF(100.0f, 100.0f);

            widgetHost.Add(nodeViewCanvas);

            // Add all widgets - own separate descriptor (to support better z-order)
            scangraph.Id = "scangraph";
            widgetHost.Add(scangraph);
            panner.Id = "panner";
            // The panner and the histogram are added with a second argument of true, unlike the
            // other widgets.
            widgetHost.Add(panner, true);
            histogramPlot.Id = "histogram";
            widgetHost.Add(histogramPlot, true);

            // Try and create busy signal
            try
            {
                // Loads the busy indicator from the embedded busy.xml. Any failure is swallowed,
                // so the control still works without an indicator and busySignal stays null.
                busySignal = (CanvasNode)CanvasNode.Deserialize(ResManager.GetStream(this, "busy.xml"), this, true, null);
                busySignal.Visible = false;
                widgetHost.Add(busySignal);
            }
            catch(Exception)
            {}

            // Associate event listeners
            scangraph.DragValidate += new ScanGraph.DragValidator(this.scangraph_DragValidate);
            scangraph.DragNotify += new ScanGraph.DragNotifyHandler(this.scangraph_DragNotify);
            panner.SelectionChanged += new Panner.SelectionChangeHandler(this.panner_SelectionChanged);

            // Runs last, after the style sheet and root widget exist.
            AddDebugOverlay();
        }
        
        /// <summary>
        /// Asks the root style sheet to create editor widgets under the root widget. It passes the
        /// type double, the name "IsometricSeparation", the text "Iso" and widgetHost as arguments.
        /// The flag turns every later call into a no-op.
        /// </summary>
        private void AddDebugOverlay()
        {
            if (!debugOverlayAdded)
            {
                widgetHost.RootStyleSheet.CreateWidgets(null, widgetHost.RootWidget, 
                    -1,
                    Factory.GetEditorType, widgetHost, typeof(double), "IsometricSeparation", string.Empty,  
                    "Iso", true, 
                    null, null);
                debugOverlayAdded = true;
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if(components != null)
                {
                    components.Dispose();
                }
                // Detaches the image from the node and drops the node reference. Whether the image
                // itself is disposed is left to the image node.
                if (imageNode != null)
                {
                    imageNode.Image = null;
                    imageNode = null;
                }
            }
            base.Dispose( disposing );
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.widgetHostControl = new CalsaVel.RaldaVo.TextGen.ControlLibrary.WidgetHostControl();
            this.SuspendLayout();
            // 
            // widgetHostControl
            // 
            this.widgetHostControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.widgetHostControl.Location = new System.Drawing.Point(0, 0);
            this.widgetHostControl.Name = "widgetHostControl";
            this.widgetHostControl.Size = new System.Drawing.Size(696, 392);
            this.widgetHostControl.TabIndex = 0;
            // 
            // AdvancedPictureControl
            // 
            this.Controls.Add(this.widgetHostControl);
            this.Name = "AdvancedPictureControl";
            this.Size = new System.Drawing.Size(696, 392);
            this.ResumeLayout(false);

        }
        #endregion

        #endregion

        #region Properties

        /// <summary>
        /// The setter turns on the node's smart cache, makes the node visible and rebuilds the
        /// histogram and scan data as their switches allow. It then calls RecalcInternals with
        /// imageChanged set to true, so the panner also gets the new thumbnail.
        /// </summary>
        [XmlIgnore]
        public Image Image
        {
            get
            {
                return imageNode.Image;
            }
            set
            {
                imageNode.EnableSmartCache = true;
                imageNode.Image = value;
                imageNode.Visible = true;
                if (HistogramEnabled)
                {
                    histogramPlot.Histogram = new Histogram(value);
                }
                // When the scan graph is shown, the new image must be a Bitmap, because the cast
                // below throws for any other Image type.
                if (ScanGraphEnabled && value != null)
                {
                    // The scan row comes from the current dyScan, so a new image keeps the same
                    // relative scan-line height.
                    scangraph.SetScanlineData((Bitmap)value, (int)(dyScan * (Image.Height-1)));
                }
                RecalcInternals(true, true);
                SafeInvalidate();
            }
        }

        [XmlIgnore]
        public ArrayList FolderContents
        {
            get
            {
                return folderContents;
            }
        }

        [XmlIgnore]
        public Node GraphOverlay
        {
            get
            {
                return nodeView.Root;
            }
            // A null value hides the node view. Any non-null value shows it, and the layout is
            // recalculated without treating the image as changed.
            set
            {
                nodeView.NodeElement = value;
                nodeView.Visible = (value != null);
                RecalcInternals(false, false);
                SafeInvalidate();
            }
        }

        public StyleSheet RootStyleSheet
        {
            get
            {
                if (widgetHost != null)
                    return widgetHost.RootStyleSheet;
                else
                    return null;
            }
        }


        /// <summary>
        /// Lets the busy-signal updates be passed to AsyncCall.AutoInvoke as a delegate with an
        /// argument array.
        /// </summary>
        private delegate void _enableBusySignal(bool enable);

        /// <summary>
        /// Counted visibility. For example, enable, enable, disable leaves the count at 1 and the
        /// indicator visible, and only the second disable hides it.
        /// </summary>
        private void enableBusySignal(bool enable)
        {
            if (enable)
            {
                cBusySignals++;
                if (cBusySignals == 1)
                {

                    if (busySignal != null)
                    {
                        busySignal.Visible = true;
                    }                    
                }

            }
            else
            {
                cBusySignals--;
                if (cBusySignals == 0)
                {
                    if (busySignal != null)
                    {
                        busySignal.Visible = false;                        
                    }
                }
            }

        }

        /// <summary>
        /// Sets visibility directly and neither reads nor changes cBusySignals.
        /// </summary>
        private void enableBusySignalAbsolute(bool enable)
        {

            if (busySignal != null)
            {
                if  (busySignal.Visible != enable)
                    busySignal.Visible = enable;
            }

        }
        /// <summary>
        /// This method increments / decrements a counter. The busy signal will
        /// go off when the counter reaches zero.
        /// </summary>
        public void EnableBusySignal(bool enable)
        {
            // Routes the counted update through AsyncCall.AutoInvoke with this control instead of
            // calling it directly.
            AsyncCall.AutoInvoke(this, false, new _enableBusySignal(enableBusySignal), new object[] { enable });
        }

        /// <summary>
        /// This is defined for backwards compat only. If this is set to false. It will revert to the old behavior of counting
        /// </summary>
        public void EnableBusySignal(bool enable, bool skipRefCounting)
        {
            // True selects the absolute, uncounted behaviour. False behaves exactly like the
            // one-argument overload.
            if (skipRefCounting)
                AsyncCall.AutoInvoke(this, false, new _enableBusySignal(enableBusySignalAbsolute), new object[] { enable });
            else
                AsyncCall.AutoInvoke(this, false, new _enableBusySignal(enableBusySignal), new object[] { enable });
        }

        /// <summary>
        /// If true, an internal Image object will be disposed when a new image is loaded 
        /// into the control. By default, this is false.
        /// </summary>
        [XmlIgnore]
        public bool AutoDispose
        {
            get 
            {
                return imageNode.AutoDispose;
            }
            set
            {
                imageNode.AutoDispose = value;
            }
        }

        /// <summary>
        /// Gets/sets the InterpolationMode attribute of the image.
        /// </summary>
        [XmlIgnore]
        public InterpolationMode InterpolationMode
        {
            get
            {
                return imageNode.InterpolationMode;
            }
            set
            {
                // Only the repaint is requested. The layout does not depend on interpolation.
                imageNode.InterpolationMode = value;
                SafeInvalidate();
            }
        }

        [XmlIgnore]
        public bool ScaleToFit
        {
            get
            {
                return scaleToFit;
            }
            set
            {
                scaleToFit = value;
                // The panner is hidden while fitting, because RecalcInternals then pins its
                // selection to the whole image.
                panner.Visible = !value;
                RecalcInternals(false, false);
                SafeInvalidate();
            }
        }

        [XmlIgnore]
        public bool HistogramEnabled
        {
            get
            {
                return histogramEnabled;
            }
            set
            {
                histogramEnabled = value;
                histogramPlot.Visible = value;
                if (histogramEnabled)
                {
                    // The histogram is built from whatever image is loaded at the moment of
                    // enabling. Disabling only hides the plot.
                    histogramPlot.Histogram = new Histogram(imageNode.Image);
                }
                SafeInvalidate();
            }
        }

        [XmlIgnore]
        public bool ScanGraphEnabled
        {
            get
            {
                // The scan graph's own visibility is the only store of this setting.
                return scangraph.Visible;
            }
            set
            {
                scangraph.Visible = value;
                // Scan data is loaded only when an image exists and the graph is being turned on.
                // The image must then be a Bitmap because of the cast.
                if (Image != null & value)
                {
                    scangraph.SetScanlineData((Bitmap)Image, (int)(dyScan * (Image.Height-1)));
                }
                SafeInvalidate();
            }
        }

        [XmlIgnore]
        public Corner PannerLocation
        {
            get
            {
                return pannerLocation;
            }
            set
            {
                // Takes effect only while the panner is still unplaced. See the check on
                // panner.Placement.Width in RecalcInternals.
                pannerLocation = value;
                RecalcInternals(false, false);
                SafeInvalidate();
            }
        }

        #endregion

        #region Control method overrides

        /// <summary>
        /// When called from a thread other than the one that created the control, InvokeRequired is
        /// true and nothing is invalidated or queued. The repaint then waits for a later
        /// invalidation on the UI thread.
        /// </summary>
        private void SafeInvalidate()
        {
            if (!InvokeRequired)
            {
                Invalidate();
            }
        }

        #endregion

        #region Private Methods and Enums

        /// <summary>
        /// Maps a logical point (0 = first pixel, 1 = last pixel) to client coordinates, or returns
        /// (0, 0) when there is no image. Example in fit mode: a 400x200 client with a 200x200
        /// image gives ratio_available 2 &gt; ratio_image 1, so factor = 200/200 = 1. Then dx = 0
        /// maps to x = 0.5*(400 - 200) = 100, and dx = 1 maps to 100 + 199 = 299.
        /// </summary>
        private PointF LogicalToPhysical(double dx, double dy)
        {
            if (imageNode.Image != null)
            {
                int ww = imageNode.Image.Width;
                int hh = imageNode.Image.Height;

                Rectangle rect = this.ClientRectangle;

                if (scaleToFit)
                {
                    double ratio_image = (double)ww/(double)hh;
                    double ratio_available_x = (double)rect.Width/(double)ww;
                    double ratio_available_y = (double)rect.Height/(double)hh;
                    double ratio_available = ((double)rect.Width / (double)rect.Height); // what we got
                    // A client area wider in proportion than the image is limited by its height,
                    // so the vertical scale is used, and the other way round.
                    double factor = ratio_available > ratio_image?ratio_available_y:ratio_available_x;
                    return new PointF(
                        (float)(rect.Left + 0.5*(rect.Width - ww*factor) + factor*dx*(ww - 1)),
                        (float)(rect.Top  + 0.5*(rect.Height - hh*factor) + factor*dy*(hh - 1)));
                }
                else
                {
                    // At natural size the selected part is centred. With a selection of 0.5 wide
                    // starting at 0.25, an 800-pixel image and a 400-pixel client, x = 0.5*(400 -
                    // 400) - 200 + dx*799, so dx = 0.25 lands near the client's left edge.
                    return new PointF(
                        (float)(rect.Left + 0.5*(rect.Width - ww*panner.Selection.Width)  - panner.Selection.Left*ww + dx*(ww-1)), 
                        (float)(rect.Top  + 0.5*(rect.Height - hh*panner.Selection.Height) - panner.Selection.Top*hh  + dy*(hh-1)));
                }
            }
            return new PointF(0, 0);
        }

        /// <summary>
        /// Exact inverse of LogicalToPhysical for the same image, client size, mode and panner
        /// selection. In the 400x200 example above, x = 100 maps back to 0 and x = 299 maps back to
        /// 1.
        /// </summary>
        private PointF PhysicalToLogical(double dx, double dy)
        {
            if (imageNode.Image != null)
            {
                int ww = imageNode.Image.Width;
                int hh = imageNode.Image.Height;

                Rectangle rect = this.ClientRectangle;

                if (scaleToFit)
                {
                    double ratio_image = (double)ww/(double)hh;
                    double ratio_available_x = (double)rect.Width/(double)ww;
                    double ratio_available_y = (double)rect.Height/(double)hh;
                    double ratio_available = ((double)rect.Width / (double)rect.Height); // what we got
                    double factor = ratio_available > ratio_image?ratio_available_y:ratio_available_x;
                    return new PointF(
                        (float)((dx - rect.Left - 0.5*(rect.Width - ww*factor))/factor/(ww - 1)),
                        (float)((dy - rect.Top  - 0.5*(rect.Height - hh*factor))/factor/(hh - 1)));
                }
                else
                {
                    return new PointF(
                        (float)((dx - rect.Left - 0.5*(rect.Width - ww*panner.Selection.Width)  + panner.Selection.Left*ww)/(ww-1)), 
                        (float)((dy - rect.Top  - 0.5*(rect.Height - hh*panner.Selection.Height) + panner.Selection.Top*hh )/(hh-1)));
                }
            }
            return new PointF(0, 0);
        }

        /// <summary>
        /// Does not assume any preset vales within the Widget.
        /// </summary>
        private void RecalcScangraphPosition()
        {
            // Places a strip 64 pixels tall that spans the displayed image width at the scan row.
            // When inverted, the strip hangs below the line with its top on it. Otherwise it sits
            // above the line with its bottom on it. Adding 0.5f rounds to the nearest pixel.
            if (imageNode.Image != null)
            {
                PointF left = LogicalToPhysical(0, dyScan);
                PointF right = LogicalToPhysical(1, dyScan);
                bool inverted = scangraph.Inverted;
                scangraph.Placement = new Rectangle(
                    (int)(left.X + 0.5f),
                    inverted?(int)(left.Y + 0.5f):(int)(left.Y - 64 + 0.5f),
                    (int)(right.X - left.X + 0.5f),
                    64);
            }
        }

        /// <summary>
        /// Handles changes in selection, center top width and percentage, 
        /// recalcs widget layout.
        /// </summary>
        private void RecalcInternals(bool imageChanged, bool sizeChanged)
        {
            // Only a new image needs a new panner thumbnail.
            if (imageChanged)
            {
                panner.BackgroundImage = imageNode.Image;
            }
            // Need to recalc histogram and panner positions. To avoid flicker, have to do some preset-
            // ting here.
            Rectangle rect = this.ClientRectangle;
            if (imageNode.Image != null)
            {
                int width = imageNode.Image.Width;
                int height = imageNode.Image.Height;

                // The panner thumbnail keeps the image aspect ratio with its longer side at 120
                // pixels. An 800x400 image gives 120x60 and a 300x600 image gives 60x120. A square
                // image takes the else branch and gives 120x120.
                double ratio = (double)width/(double)height;

                const double maxWidth = 120;
                int wwiFinal, hhiFinal;
            
                if (ratio > 1)
                {
                    wwiFinal = (int)maxWidth;
                    hhiFinal = (int)(maxWidth/ratio + 0.5);
                }
                else
                {
                    hhiFinal = (int)maxWidth;
                    wwiFinal = (int)(maxWidth*ratio + 0.5);
                }

                // A width below 1 means the panner has never been placed, so it goes into the
                // chosen corner with a 10-pixel inset. Once placed, only its size is updated and
                // its location is kept.
                if (panner.Placement.Width < 1)
                {
                    switch (PannerLocation)
                    {
                        case Corner.TopLeft:
                            panner.Placement = new Rectangle(rect.Left + 10, rect.Top + 10, wwiFinal, hhiFinal);
                            break;
                        case Corner.TopRight:
                            panner.Placement = new Rectangle(rect.Right - wwiFinal - 10, rect.Top + 10, wwiFinal, hhiFinal);
                            break;
                        case Corner.BottomLeft:
                            panner.Placement = new Rectangle(rect.Left + 10, rect.Bottom - hhiFinal - 10, wwiFinal, hhiFinal);
                            break;
                        case Corner.BottomRight:
                            panner.Placement = new Rectangle(rect.Right - wwiFinal - 10, rect.Bottom - hhiFinal - 10, wwiFinal, hhiFinal);
                            break;
                    }
                }
                else
                {
                    panner.Placement = new Rectangle(panner.Placement.Location.X, panner.Placement.Location.Y, wwiFinal, hhiFinal);
                }

                if (histogramPlot.Placement.Width < 1)
                {
                    // The first placement of the histogram is 280x90, centred horizontally and 10
                    // pixels above the bottom of the client area.
                    int wwpic = 280;
                    int hhpic = 90;
                    histogramPlot.Placement = new Rectangle(rect.Left + (rect.Width - wwpic)/2, rect.Bottom - hhpic - 10, wwpic, hhpic);
                }

                if (scaleToFit)
                {
                    panner.Selection = new RectangleF(0, 0, 1, 1);
                
                }
                else
                {
                    // At natural size, the selection is the fraction of the image that fits in the
                    // client, capped at 1. For a 400x300 client and an 800x600 image this gives
                    // 0.5 x 0.5.
                    double width_selection = (double)rect.Width/(double)width;
                    double height_selection = (double)rect.Height/(double)height;
                
                    // Do not enlarge the image beyond its natural size by zooming out.
                    width_selection = Math.Min(width_selection, 1);
                    height_selection = Math.Min(height_selection, 1);

                    // How far to offset the selection
                    double offset_x = ((double)panner.Selection.Left) + ((double)panner.Selection.Width)/2;
                    double offset_y = ((double)panner.Selection.Top ) + ((double)panner.Selection.Height)/2;

                    double new_x = Macro.bound(offset_x - width_selection/2, 0, 1 - width_selection);
                    double new_y = Macro.bound(offset_y - height_selection/2, 0, 1 - height_selection);

                    panner.Selection = new RectangleF((float)new_x, (float)new_y, (float)width_selection, (float)height_selection);
                }

                // Mapping the selection's corners gives the screen rectangle the image node draws
                // into. In fit mode that is the whole fitted image.
                PointF leftTop = LogicalToPhysical(panner.Selection.Left, panner.Selection.Top);
                PointF rightBottom = LogicalToPhysical(panner.Selection.Right, panner.Selection.Bottom);

                imageNode.RectfDst = new RectangleF(leftTop, 
                    new SizeF(rightBottom.X - leftTop.X, rightBottom.Y - leftTop.Y));
                RecalcScangraphPosition();
            }
            // Runs even without an image, so the node view and host refresh after every
            // recalculation.
            nodeView.ShowHideChildren(true, true);
            widgetHost.Refresh();
        }

        /// <summary>
        /// Paints the frame between an outer and an inner rectangle as up to four bands. The top
        /// and bottom bands span the outer width, while the side bands span only the inner height
        /// so corners are not painted twice. Bands with no thickness are skipped.
        /// </summary>
        private void FillOuterRectangle(Graphics g, Color clr, Rectangle rectOuter, Rectangle rectInner)
        {
            using (Brush brush = new SolidBrush(clr))
            {
                if (rectOuter.Top < rectInner.Top)
                {
                    g.FillRectangle(brush, rectOuter.Left, rectOuter.Top, rectOuter.Width, rectInner.Top - rectOuter.Top); 
                }
                if (rectOuter.Bottom > rectInner.Bottom)
                {
                    g.FillRectangle(brush, rectOuter.Left, rectInner.Bottom, rectOuter.Width, rectOuter.Bottom - rectInner.Bottom); 
                }
                if (rectOuter.Left < rectInner.Left)
                {
                    g.FillRectangle(brush, rectOuter.Left, rectInner.Top, rectInner.Left - rectOuter.Left, rectInner.Height); 
                }
                if (rectOuter.Right > rectInner.Right)
                {
                    g.FillRectangle(brush, rectInner.Right, rectInner.Top, rectOuter.Right - rectInner.Right, rectInner.Height); 
                }
            }
        }

        #endregion

        #region Private methods and event handlers

        /// <summary>
        /// Copies the new selection, scaled to the image's pixel rectangle, into the image node's
        /// source rectangle, then moves the scan graph to follow. It expects an image to be loaded,
        /// because it reads imageNode.Image's size directly.
        /// </summary>
        private void panner_SelectionChanged(Panner panner)
        {
            imageNode.RectfSrc = this.panner.GetScaledSelectionF(new Rectangle(0, 0, imageNode.Image.Width, imageNode.Image.Height), false); 
            RecalcScangraphPosition();
        }
        
        // EVENT: User is dragging the scangraph widget
        private Rectangle scangraph_DragValidate(Rectangle rect, ref bool inverted)
        {
            PointF up = LogicalToPhysical(0, 0);
            PointF down = LogicalToPhysical(1, 1);
            if (scaleToFit   == false)
            {
                // When scaling, the top pixel may be invisible, 
                // so the algorithm must take change of scale factors into account.
                up = LogicalToPhysical(panner.Selection.Left, panner.Selection.Top);
                down = LogicalToPhysical(panner.Selection.Right, panner.Selection.Bottom);
            }
            // Add 0.5 since the computation above is for the pixel's left/top corner,
            // the actual displayed pixel extends to half a pixel later.
            int displayTop = (int)(up.Y + 0.5f);
            int displayBottom = (int)(down.Y + 0.5f);
            if (rect.Top < displayTop)
            {
                // Flips
                if (inverted == false)
                {
                    inverted = true;
                }
                rect.Location = new Point(rect.Left, displayTop);
            }
            else if (rect.Bottom >= displayBottom)
            {
                rect.Location = new Point(rect.Left, displayBottom - rect.Height);
                if (inverted)
                {
                    inverted = false;
                }
            }

            return rect;
        }

        /// <summary>
        /// Called after the scangraph widget has been moved
        /// </summary>
        private void scangraph_DragNotify()
        {
            // Recalc the y line number.
            if (imageNode.Image != null)
            {
                Rectangle graph = scangraph.Placement;
                // The scan line lies on the graph's top edge when inverted and on its bottom edge
                // otherwise, matching the placement used by RecalcScangraphPosition.
                int refYCoord = scangraph.Inverted?graph.Top:graph.Bottom;
                PointF dragLineInPixels = PhysicalToLogical(graph.Left, refYCoord);
                // Clamps to [0, 1] so the row index passed below stays within 0 to Height - 1.
                dyScan = Macro.bound(dragLineInPixels.Y, 0, 1);
                scangraph.SetScanlineData((Bitmap)imageNode.Image, (int)(dyScan * (Image.Height-1)));
            }
        }

        private void AdvancedPictureControl_SizeChanged(object sender, EventArgs e)
        {
            // The size flag is passed, but the image is not treated as changed, so the panner
            // thumbnail is kept.
            RecalcInternals(false, true);
        }

        #endregion

        #region Constants and subclasses

        private enum Hitcode
        {
            None,
            Widget
        }

        /// <summary>
        /// Chooses which client corner the panner is first placed in, with a 10-pixel inset from
        /// both edges.
        /// </summary>
        public enum Corner
        {
            TopLeft,
            TopRight,
            BottomLeft,
            BottomRight,
        }

        #endregion

    }

    #endregion



}
