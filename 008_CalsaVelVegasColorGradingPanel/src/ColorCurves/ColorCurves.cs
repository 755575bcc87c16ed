/*
 * Enumerations naming the curve shown, which curve lines are drawn and what a drag grabs;
 * CurveLineSetting.None is an alias of All.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;



namespace CalsaVel.Vegas.ColorGradingPanel.ColorCurves
{
    public enum CurveMode
    {
        Wcurve,
        Rcurve,
        Gcurve,
        Bcurve,
    }

    public enum CurveLineSetting
    {
        All,
        Selected,
        Smooth,
        None = All,
    }

    public enum DragObject
    {
        None,
        Dot,
        Subdot,
        Tangent,
    }
}
