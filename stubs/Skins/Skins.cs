// Stand-in for the maker's skin library CalsaVel.RaldaVo.Skins (not here): the host's theme
// colours as plain System.Drawing colours of a dark theme, and the skinned combo box.
using System.Drawing;

namespace CalsaVel.RaldaVo.Skins
{
    public static class Skins
    {
        /// <summary>True when the host draws with its own theme colours instead of the system's.</summary>
        public static bool UsingCustomColors { get; set; } = true;

        public static class Colors
        {
            public static Color Background { get; set; } = Color.FromArgb(45, 45, 48);
            public static Color WindowBackground { get; set; } = Color.FromArgb(37, 37, 38);
            public static Color WindowText { get; set; } = Color.FromArgb(230, 230, 230);
            public static Color ControlDarkDark { get; set; } = Color.FromArgb(30, 30, 30);
            public static Color ControlDark { get; set; } = Color.FromArgb(51, 51, 55);
            public static Color ControlLight { get; set; } = Color.FromArgb(70, 70, 74);
            public static Color ControlLightLight { get; set; } = Color.FromArgb(90, 90, 95);
            public static Color ButtonText { get; set; } = Color.FromArgb(230, 230, 230);
            public static Color ButtonHighlight { get; set; } = Color.FromArgb(110, 110, 115);
            public static Color ButtonShadow { get; set; } = Color.FromArgb(20, 20, 20);
            public static Color GrayText { get; set; } = Color.FromArgb(150, 150, 150);
            public static Color Highlight { get; set; } = Color.FromArgb(0, 122, 204);
            public static Color HighlightText { get; set; } = Color.FromArgb(255, 255, 255);
            public static Color IconOutline { get; set; } = Color.FromArgb(200, 200, 200);
            public static Color IconBase { get; set; } = Color.FromArgb(160, 160, 160);
            public static Color IconGray { get; set; } = Color.FromArgb(120, 120, 120);
        }
    }

    /// <summary>The skinned combo box: a plain WinForms combo box in the theme's colours.</summary>
    public class ComboBox : System.Windows.Forms.ComboBox
    {
        public ComboBox()
        {
            BackColor = Skins.Colors.ControlDark;
            ForeColor = Skins.Colors.WindowText;
        }
    }
}
