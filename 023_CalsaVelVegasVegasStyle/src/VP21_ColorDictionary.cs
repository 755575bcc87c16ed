/*
 * Turns the skin's control, highlight and text colors into WPF SolidColorBrush resources stored
 * under string keys, in the same way as the VP18 dictionary. Its key set differs: it adds
 * ActiveColor and DisabledColor, and it has no ColorEdge, FocusColor, ScrollArrowColor or icon
 * entries.
 */
using CalsaVel.RaldaVo.Skins;
using System.Windows;
using System.Windows.Media;

namespace CalsaVel.Vegas.VegasStyle
{
    public partial class VP21_ColorDictionary : ResourceDictionary
    {
        /// <summary>
        /// Maps each ARGB byte straight across, so alpha is kept.
        /// </summary>
        System.Windows.Media.Color GetWPFColor(System.Drawing.Color c)
        {
            return System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B);
        }
        public VP21_ColorDictionary()
        {
            InitializeComponent();

            SolidColorBrush CD = new SolidColorBrush(GetWPFColor(Skins.Colors.ControlDarkDark));
            SolidColorBrush D = new SolidColorBrush(GetWPFColor(Skins.Colors.ControlDark));
            SolidColorBrush M = new SolidColorBrush(GetWPFColor(Skins.Colors.ControlLight));
            SolidColorBrush L = new SolidColorBrush(GetWPFColor(Skins.Colors.ControlLightLight));
            SolidColorBrush BG = new SolidColorBrush(GetWPFColor(Skins.Colors.ControlLightLight));
            SolidColorBrush M2 = new SolidColorBrush(GetWPFColor(Skins.Colors.ControlLight));
            SolidColorBrush FC = new SolidColorBrush(GetWPFColor(Skins.Colors.HighlightText));
            SolidColorBrush HC = new SolidColorBrush(GetWPFColor(Skins.Colors.Highlight));
            SolidColorBrush D_Color = new SolidColorBrush(GetWPFColor(Skins.Colors.GrayText));
            SolidColorBrush TextColor = new SolidColorBrush(GetWPFColor(Skins.Colors.ButtonText));
            SolidColorBrush TextColorGray = new SolidColorBrush(GetWPFColor(Skins.Colors.GrayText));


            // ColorBG uses the darkest control color, and HoverColor shares the ColorL brush
            // instead of having its own.
            this["ColorBG"] = CD;
            this["ColorD"] = D;
            this["ColorM"] = M;
            this["ColorL"] = L;
            this["HoverColor"] = L;
            this["ActiveColor"] = HC;
            // DisabledColor and TextColorGrey both come from GrayText, but each has its own brush
            // object.
            this["DisabledColor"] = D_Color;
            this["TextColor"] = TextColor;
            this["TextColorGrey"] = TextColorGray;

            this["ScrollbarColor"] = L;
            this["ScrollbarHoverColor"] = M2;
            // Here the scrollbar background uses the darkest shade, and ScrollbarHoverColor uses a
            // second ControlLight brush that is separate from ColorM.
            this["ScrollbarBackgroundColor"] = CD;
            this["ScrollbarForegroundColor"] = D;
        }
    }
}
