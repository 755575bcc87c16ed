/*
 * Builds WPF brushes from the colors of the current skin in Skins.Colors and stores them under
 * string keys in this resource dictionary, so that XAML which looks these keys up draws with the
 * skin's colors. Each System.Drawing color goes through GetWPFColor and is wrapped in a new
 * SolidColorBrush. Some keys share one brush instance, so those entries always show the same
 * color.
 */
using CalsaVel.RaldaVo.Skins;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CalsaVel.Vegas.VegasStyle
{
    public partial class VP18_ColorDictionary : ResourceDictionary
    {
        /// <summary>
        /// Copies the alpha, red, green and blue bytes across unchanged, so a translucent skin
        /// color keeps its transparency in WPF.
        /// </summary>
        System.Windows.Media.Color GetWPFColor(System.Drawing.Color c)
        {
            return System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B);
        }
        public VP18_ColorDictionary()
        {
            // Loads the XAML part first, so the indexer assignments below replace any entries of
            // the same name defined in the markup instead of being replaced by them.
            InitializeComponent();

            SolidColorBrush CD = new SolidColorBrush(GetWPFColor(Skins.Colors.ControlDarkDark));
            SolidColorBrush D = new SolidColorBrush(GetWPFColor(Skins.Colors.ControlDark));
            SolidColorBrush M = new SolidColorBrush(GetWPFColor(Skins.Colors.ControlLight));
            SolidColorBrush L = new SolidColorBrush(GetWPFColor(Skins.Colors.ControlLightLight));
            SolidColorBrush BG = new SolidColorBrush(GetWPFColor(Skins.Colors.Background));
            SolidColorBrush HC = new SolidColorBrush(GetWPFColor(Skins.Colors.ButtonHighlight));
            SolidColorBrush FC = new SolidColorBrush(GetWPFColor(Skins.Colors.HighlightText));
            SolidColorBrush SB = new SolidColorBrush(GetWPFColor(Skins.Colors.ButtonShadow));
            SolidColorBrush TextColor = new SolidColorBrush(GetWPFColor(Skins.Colors.ButtonText));
            SolidColorBrush TextColorGray = new SolidColorBrush(GetWPFColor(Skins.Colors.GrayText));

            SolidColorBrush IOutline = new SolidColorBrush(GetWPFColor(Skins.Colors.IconOutline));
            SolidColorBrush Icon = new SolidColorBrush(GetWPFColor(Skins.Colors.IconBase));
            SolidColorBrush MI = new SolidColorBrush(GetWPFColor(Skins.Colors.IconGray));

            // ColorBG takes the darkest control color, while ColorEdge takes the skin's
            // Background; HoverColor reuses the same brush as ColorM.
            this["ColorBG"] = CD;
            this["ColorD"] = D;
            this["ColorM"] = M;
            this["ColorL"] = L;
            this["ColorEdge"] = BG;
            this["HoverColor"] = M;
            this["FocusColor"] = FC;
            this["TextColor"] = TextColor;
            this["TextColorGrey"] = TextColorGray;

            // The scrollbar background and foreground share the ControlDark brush, so both parts
            // are drawn in the same color.
            this["ScrollbarColor"] = L;
            this["ScrollbarHoverColor"] = M;
            this["ScrollbarBackgroundColor"] = D;
            this["ScrollbarForegroundColor"] = D;
            this["ScrollArrowColor"] = TextColor;

            this["IconOutline"] = IOutline;
            this["IconBase"] = Icon;
            this["IconGray"] = MI;
        }
    }
}
