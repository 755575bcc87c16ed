/*
 * Holds a shared set of WPF brushes built from the host skin colours, so UI code can read them
 * from one static place. SetupSkins must run before any brush is read: until then every property
 * is null, and each later call replaces all twelve brushes with new instances taken from the
 * current skin.
 */
using CalsaVel.Vegas;
using System.Windows.Media;
using WinForms = System.Windows.Forms;
using SysDrawing = System.Drawing;
using CalsaVel.RaldaVo.Skins;

namespace MotionTrackWindow
{
    public static class AppColors
    {


        public static SolidColorBrush ColorLight { get; set; }

        public static SolidColorBrush ColorDark { get; set; }

        public static SolidColorBrush ColorMedium { get; set; }

        public static SolidColorBrush ColorText { get; set; }

        public static SolidColorBrush ColorHover { get; set; }

        public static SolidColorBrush ColorFocus { get; set; }

        public static SolidColorBrush ColorTextGrey { get; set; }

        public static SolidColorBrush ColorEdge { get; set; }

        public static SolidColorBrush ColorBackground { get; set; }

        public static SolidColorBrush ColorIconOutline { get; set; }

        public static SolidColorBrush ColorIconBase { get; set; }


        public static SolidColorBrush ColorIconGray { get; set; }

        /// <summary>
        /// Copies alpha, red, green and blue one-for-one, so a skin colour with ARGB (255, 40, 40,
        /// 40) becomes a WPF colour with exactly the same four values.
        /// </summary>
        private static Color GetWPFColor(SysDrawing.Color c)
        {
            return Color.FromArgb(c.A, c.R, c.G, c.B);
        }


        public static void SetupSkins()
        {
            ColorBackground = new SolidColorBrush(GetWPFColor(Skins.Colors.ControlDarkDark));

            ColorDark = new SolidColorBrush(GetWPFColor(Skins.Colors.ControlDark));

            ColorMedium = new SolidColorBrush(GetWPFColor(Skins.Colors.ControlLight));

            ColorLight = new SolidColorBrush(GetWPFColor(Skins.Colors.ControlLightLight));

            // The mapping does not follow the names: the edge brush takes the skin Background
            // colour, while ColorBackground above takes ControlDarkDark.
            ColorEdge = new SolidColorBrush(GetWPFColor(Skins.Colors.Background));

            ColorHover = new SolidColorBrush(GetWPFColor(Skins.Colors.ButtonHighlight));

            ColorFocus = new SolidColorBrush(GetWPFColor(Skins.Colors.HighlightText));

            ColorText = new SolidColorBrush(GetWPFColor(Skins.Colors.ButtonText));

            ColorTextGrey = new SolidColorBrush(GetWPFColor(Skins.Colors.GrayText));

            ColorIconOutline = new SolidColorBrush(GetWPFColor(Skins.Colors.IconOutline));

            ColorIconBase = new SolidColorBrush(GetWPFColor(Skins.Colors.IconBase));

            ColorIconGray = new SolidColorBrush(GetWPFColor(Skins.Colors.IconGray));

        }
    }
}
