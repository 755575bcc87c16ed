/*
 * A single static collection of curve dots that all code reading Items shares.
 */
using System.Collections.ObjectModel;

namespace CalsaVel.Vegas.ColorGradingPanel.ColorCurves
{
    public class CurveDotsList
    {
        public static ObservableCollection<CurveDot> Items = new ObservableCollection<CurveDot>();
    }
}
