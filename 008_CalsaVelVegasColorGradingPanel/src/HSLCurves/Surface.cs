/*
 * Enumerations for the HSL curves: nine curve modes, line-drawing settings and drag targets.
 * AllMode shares HvH's value, and Unselect and Normal share All's, so they compare equal.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace CalsaVel.Vegas.ColorGradingPanel.HSLCurves
{
    public enum Mode
    {
        HvH,
        HvS,
        HvL,
        SvH,
        SvS,
        SvL,
        LvH,
        LvS,
        LvL,
        AllMode = HvH,
    }

    public enum LineSetting
    {
        All,
        Selected,
        Smooth,
        Unselect = All,
        Normal = All,
    }

    public enum DragObject
    {
        None,
        Dot,
        Subdot,
        Tangent,
        ViewFader,
    }
}
