using System;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Contexts;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
// Type aliases for WPF types to avoid conflicts
using GridThickness = System.Windows.Thickness;
using MediaColor = System.Windows.Media.Color;
using MediaGradientStop = System.Windows.Media.GradientStop;
using MediaPoint = System.Windows.Point;
using MediaRect = System.Windows.Rect; // Explicitly use WPF types for WPF interactions
using SysPoint = System.Drawing.Point; // Keep System.Drawing types as-is

public static class CmykWheelFromStops
{
    private static MediaColor[] GetStopsFromXaml(Grid cmykColorWheel)
    {
        var list = new System.Collections.Generic.List<MediaColor>();

        // Read specific color keys directly from XAML resources
        if (cmykColorWheel?.Resources != null)
        {
            // Only keys WheelColor1 through WheelColor8 are read, in order; missing or non-Color
            // entries are skipped, so fewer than 8 stops may come back.
            for (int i = 1; i <= 8; i++)
            {
                string key = $"WheelColor{i}";
                if (cmykColorWheel.Resources.Contains(key))
                {
                    // Only Color resources are used
                    var res = cmykColorWheel.Resources[key];

                    if (res is MediaColor mc)
                    {
                        list.Add(mc);
                    }
                }
            }
        }

        // Fallback: approximate bright CMYK
        if (list.Count == 0)
        {
            list.AddRange(new[]
            {
                MediaColor.FromArgb(255, 255,   0, 128), // Rose
                MediaColor.FromArgb(255, 255, 192,   0), // Amber
                MediaColor.FromArgb(255, 255, 255,   0), // Yellow
                MediaColor.FromArgb(255,   0, 255, 128), // Green
                MediaColor.FromArgb(255,   0, 255, 255), // Cyan
                MediaColor.FromArgb(255,  64, 192, 255), // Azure
                MediaColor.FromArgb(255, 255,   0, 255), // Magenta
                MediaColor.FromArgb(255, 255,   0, 255), // Magenta
            });
        }

        return list.ToArray();
    }

    /// <summary>
    /// Reproduces a CMYK color wheel from the ColorWheelAdjusterUserControl
    /// 
    /// - point: the input point (often mouse.Position)
    /// - center: usually hitDetectCanvas.Center()
    /// - radius: typically the outer radius of the wheel
    /// - startAngleDeg: usually -90 so that sector boundaries are at 45° angles relative to the content canvas
    /// - inner: color in the wheel's center (ctrlModel.InnerChromaColor or ctrlModel.InnerLogColor)
    /// - innerBlendGamma: optional shaping for center blend (ctrlModel.InnerBlendGamma)
    /// - cmykColorWheel: the WheelColorConverter's Grid of the color wheel UI, containing WheelColorN for n in [1, 8]
    /// </summary>
    public static MediaColor ColorFromPoint(MediaPoint point, MediaPoint center, double radius, double startAngleDeg, MediaColor inner, double innerBlendGamma = 1.0, Grid cmykColorWheel = null)
    {
        // Get stops from the provided Grid parameter
        MediaColor[] stops = GetStopsFromXaml(cmykColorWheel);

        // Radial measure (0..1)
        double dx = point.X - center.X;
        // Y is inverted so the angle grows counterclockwise as in math coordinates, because screen
        // Y points downward.
        double dy = center.Y - point.Y;
        double dist = Math.Sqrt(dx * dx + dy * dy);
        // Points outside the radius are clamped to the ring color, and the center gives the pure
        // inner color.
        double rN = Math.Max(0, Math.Min(1, dist / radius));

        // Angle in degrees [0..360)
        double rad = Math.Atan2(dy, dx);
        double deg = rad * (180.0 / Math.PI);
        if (deg < 0) deg += 360.0;

        // Normalize angle to [0,1) on the wheel, offset by startAngleDeg
        double aN = ((deg - startAngleDeg) % 360.0 + 360.0) % 360.0 / 360.0;

        // Interpolate ring color across 8 stops
        int segs = stops.Length; // 8 segments around the ring, the last wrapping back to the first stop
        double posF = aN * segs;
        int i = (int)Math.Floor(posF);
        double tSeg = posF - i;

        MediaColor ring = LerpSrgb(stops[i], stops[(i + 1) % stops.Length], tSeg);

        // Blend center and ring by radius
        double tCenter = Math.Pow(rN, innerBlendGamma);
        return LerpSrgb(inner, ring, tCenter);
    }

    /// <summary>
    /// Interpolation runs on gamma encoded byte values, not linear light; t must stay in [0,1] so
    /// the results fit in a byte.
    /// </summary>
    private static MediaColor LerpSrgb(MediaColor a, MediaColor b, double t)
    {
        byte aA = (byte)Math.Round(a.A + (b.A - a.A) * t);
        byte aR = (byte)Math.Round(a.R + (b.R - a.R) * t);
        byte aG = (byte)Math.Round(a.G + (b.G - a.G) * t);
        byte aB = (byte)Math.Round(a.B + (b.B - a.B) * t);
        return MediaColor.FromArgb(aA, aR, aG, aB);
    }
}
