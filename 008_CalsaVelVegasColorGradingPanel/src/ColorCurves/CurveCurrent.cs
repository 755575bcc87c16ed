/*
 * Static state that all curve code shares: the dragged object, the line setting, and the axis and
 * grid locks.
 */
namespace CalsaVel.Vegas.ColorGradingPanel.ColorCurves
{
    public class CurveCurrent
    {
        public static DragObject currentDragObject = DragObject.None;
        public static CurveLineSetting currentCurveLineSetting = CurveLineSetting.Smooth;
        public static bool AxisLocked = false;
        public static bool GridLocked = false;
    }
}
