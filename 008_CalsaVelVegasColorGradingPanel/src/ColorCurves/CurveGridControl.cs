/*
 * Sets the tile sizes of the four grid-line brushes from CurveCurrent.GridLocked. Locked uses fine
 * 0.01 and 0.1 steps, matching the two-decimal snapping of dragged dots; unlocked uses coarse 0.05
 * and 0.5 steps. It runs on construction and again whenever the lock-grid menu item is clicked.
 */
using System.Windows.Controls;

namespace CalsaVel.Vegas.ColorGradingPanel.ColorCurves;

public partial class CurveGridControl : UserControl
{

    public CurveGridControl()
    {
        InitializeComponent();

        PaintGridLines();

    }

    /// <summary>
    /// Horizontal brushes tile along the width and vertical brushes along the height, each keeping
    /// the other dimension at 1.
    /// </summary>
    public void PaintGridLines()
    {
        if (CurveCurrent.GridLocked)
        {
            SubGridHorizontal.Viewport = new System.Windows.Rect(0, 0, 0.01, 1);
            MainGridHorizontal.Viewport = new System.Windows.Rect(0, 0, 0.1, 1);

            SubGridVertical.Viewport = new System.Windows.Rect(0, 0, 1, 0.01);
            MainGridVertical.Viewport = new System.Windows.Rect(0, 0, 1, 0.1);

        }
        else
        {
            SubGridHorizontal.Viewport = new System.Windows.Rect(0, 0, 0.05, 1);
            MainGridHorizontal.Viewport = new System.Windows.Rect(0, 0, 0.5, 1);

            SubGridVertical.Viewport = new System.Windows.Rect(0, 0, 1, 0.05);
            MainGridVertical.Viewport = new System.Windows.Rect(0, 0, 1, 0.5);
        }

    }
}
