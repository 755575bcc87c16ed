/*
 * Keeps one static point list and one line setting for each of four curves, plus the selected
 * mode. Every part of the panel reads and writes the same data.
 */
using System.Collections.ObjectModel;

namespace CalsaVel.Vegas.ColorGradingPanel.ColorCurves
{
    public class CurveModes
    {
        static public CurveMode currentMode = CurveMode.Wcurve;
        static public CurveLineSetting WcurveCurveLineSetting = CurveLineSetting.Selected;
        static public CurveLineSetting RcurveCurveLineSetting = CurveLineSetting.Selected;
        static public CurveLineSetting GcurveCurveLineSetting = CurveLineSetting.Selected;
        static public CurveLineSetting BcurveCurveLineSetting = CurveLineSetting.Selected;

        /// <summary>
        /// ObservableCollection reports dots being added, removed or moved, but not changes to a
        /// dot's own values.
        /// </summary>
        static public ObservableCollection<CurveDot> WcurveList = new ObservableCollection<CurveDot>();
        static public ObservableCollection<CurveDot> RcurveList = new ObservableCollection<CurveDot>();
        static public ObservableCollection<CurveDot> GcurveList = new ObservableCollection<CurveDot>();
        static public ObservableCollection<CurveDot> BcurveList = new ObservableCollection<CurveDot>();
    }
}
