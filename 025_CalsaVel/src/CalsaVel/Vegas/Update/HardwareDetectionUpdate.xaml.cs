/*
 * Builds the adapter list shown in the panel. The constructor loads the XAML, publishes the skin
 * brushes as resources, then asks the host for adapter data and adds one UIControl row per adapter
 * to m_Layout. Adapter fields arrive as keyed values indexed by position. The mouse-wheel handler
 * lets the same wheel also scroll sideways.
 */
using CalsaVel.RaldaVo.Skins;
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CalsaVel.Vegas.Update
{
    public partial class HardwareDetectionUpdate : UserControl
    {
        private Vegas myVegas;

        // Constructor for HardwareDetectionUpdate user control.
        public HardwareDetectionUpdate(Vegas vegas)
        {
            myVegas = vegas;

            // The XAML uses DynamicResource lookups, so brushes added by SetupSkins after
            // InitializeComponent still reach the controls.
            InitializeComponent();
            SetupSkins();
            SetupStrings();
            UpdateHardwareInfo();
        }

        // Setup language strings for UI elements.
        private void SetupStrings()
        {
        }

        // Function to populate uiName plus Id and VendorId info
        private void UpdateHardwareInfo()
        {
            // Clearing first means a repeat call replaces the rows rather than appending to them.
            m_Layout.Children.Clear();

            var adapterInfoList = HardwareInfo.ReadAdapters(myVegas);

            // Rows are numbered from one, so adapterInfoList[0] appears as 1.
            for (int i = 0; i < adapterInfoList.Count; ++i)
            {
                UIControl ct = new UIControl();
                m_Layout.Children.Add(ct);
                ct.Update(i + 1, adapterInfoList[i]);
            }
        }

        public Brush ColorBG { get; set; }      // background
        public Brush ColorD { get; set; }       // Dark
        public Brush ColorM { get; set; }       // Medium
        public Brush ColorL { get; set; }       // Light
        public Brush ColorEdge { get; set; }    // Edge
        public Brush ColorHover { get; set; }   // Hover
        public Brush ColorFocus { get; set; }   // Selection
        public Brush ColorText { get; set; }    // Normal Text
        public Brush ColorTextGrey { get; set; }    // Dark Text

        // Helper function to convert System.Drawing.Color to System.Windows.Media.Color
        private System.Windows.Media.Color GetWPFColor(System.Drawing.Color color)
        {
            // Alpha and each channel are copied unchanged, so skin transparency carries over.
            return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        // Function to read colors from the current skin.
        private void SetupSkins()
        {
            // get colors from skins
            ColorBG = new SolidColorBrush(GetWPFColor(Skins.Colors.ControlDarkDark));
            ColorD = new SolidColorBrush(GetWPFColor(Skins.Colors.ControlDark));
            ColorM = new SolidColorBrush(GetWPFColor(Skins.Colors.ControlLight));
            ColorL = new SolidColorBrush(GetWPFColor(Skins.Colors.ControlLightLight));
            ColorEdge = new SolidColorBrush(GetWPFColor(Skins.Colors.Background));
            ColorHover = new SolidColorBrush(GetWPFColor(Skins.Colors.ButtonHighlight));
            ColorFocus = new SolidColorBrush(GetWPFColor(Skins.Colors.HighlightText));
            ColorText = new SolidColorBrush(GetWPFColor(Skins.Colors.ButtonText));
            ColorTextGrey = new SolidColorBrush(GetWPFColor(Skins.Colors.GrayText));

            // set as resources
            this.Resources["ColorBG"] = ColorBG;
            this.Resources["ColorD"] = ColorD;
            this.Resources["ColorM"] = ColorM;
            this.Resources["ColorL"] = ColorL;
            this.Resources["ColorEdge"] = ColorEdge;
            // These keys differ from the property names: ColorHover is stored as HoverColor,
            // ColorFocus as FocusColor and ColorText as TextColor, the key the XAML foreground
            // looks up.
            this.Resources["HoverColor"] = ColorHover;
            this.Resources["FocusColor"] = ColorFocus;
            this.Resources["TextColor"] = ColorText;
            this.Resources["TextColorGrey"] = ColorTextGrey;

            // The scrollbar keys reuse brushes made above, and nothing new is read from the skin.
            this.Resources["ScrollbarColor"] = ColorL;
            this.Resources["ScrollbarHoverColor"] = ColorHover;
            this.Resources["ScrollbarBackgroundColor"] = ColorD;
            this.Resources["ScrollbarForegroundColor"] = ColorD;
            this.Resources["ScrollArrowColor"] = ColorText;
        }

        // Function to handle mouse wheel scrolling within the ScrollViewer.
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scrollViewer = sender as ScrollViewer;

            // Holding either Shift key, or having no visible vertical scroll bar, turns the wheel
            // into horizontal scrolling.
            if (Keyboard.IsKeyDown(Key.LeftShift) ||
                Keyboard.IsKeyDown(Key.RightShift) ||
                scrollViewer.ComputedVerticalScrollBarVisibility == System.Windows.Visibility.Collapsed)
            {
                // Subtracting Delta moves left when the wheel turns up: a Delta of 120 lowers the
                // offset by 120. Marking the event handled stops the ScrollViewer from also
                // scrolling vertically, and in every other case its default vertical scroll runs.
                scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset - e.Delta);
                e.Handled = true;
            }        }
    }
}
