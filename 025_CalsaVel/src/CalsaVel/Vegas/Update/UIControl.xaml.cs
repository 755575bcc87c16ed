/*
 * One row of the adapter list: a number column next to a wrapping text block. The constructor
 * loads the XAML and stores skin brushes in this control's own resources. The owning list then
 * calls Update once to fill in the text.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using CalsaVel.RaldaVo.Skins;

namespace CalsaVel.Vegas.Update
{
    public partial class UIControl : UserControl
    {
        public UIControl()
        {
            // SetupSkins runs after InitializeComponent, but the ColorBG and TextColor lookups in
            // the XAML are dynamic, so they resolve once the brushes are added.
            InitializeComponent();
            SetupStrings();
            SetupSkins();
        }

        // Setup language strings for UI elements.
        private void SetupStrings()
        {
        }

		// Update the text to be displayed
		public void Update(int nIndex, AdapterInfo item)
		{
			m_Number.Text = String.Format("{0}", nIndex);
            // Name, id and vendor id go on separate lines. X8 pads to at least eight uppercase hex
            // digits, so a vendor id of 255 shows as 0x000000FF, while an id wider than eight
            // digits prints in full.
            m_Factory.Text = item.uiName + String.Format("\nId: 0x{0:X8}", item.id) + String.Format("\nVendorId: 0x{0:X8}", item.vendorID);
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
            // Alpha and channels are copied as they are, so a translucent skin color stays
            // translucent.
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
            // HoverColor, FocusColor and TextColor are the keys for ColorHover, ColorFocus and
            // ColorText, and the XAML reads TextColor.
            this.Resources["HoverColor"] = ColorHover;
            this.Resources["FocusColor"] = ColorFocus;
            this.Resources["TextColor"] = ColorText;
            this.Resources["TextColorGrey"] = ColorTextGrey;

            // The scrollbar keys are aliases for brushes already made above.
            this.Resources["ScrollbarColor"] = ColorL;
            this.Resources["ScrollbarHoverColor"] = ColorHover;
            this.Resources["ScrollbarBackgroundColor"] = ColorD;
            this.Resources["ScrollbarForegroundColor"] = ColorD;
            this.Resources["ScrollArrowColor"] = ColorText;
        }
    }
}
