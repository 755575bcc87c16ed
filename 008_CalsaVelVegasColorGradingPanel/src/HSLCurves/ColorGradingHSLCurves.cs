/*
 * Holds the shared state of the HSL curves editor in static fields, so every control reads and
 * writes the same values. Current describes the curve being edited now, and Modes keeps the active
 * mode plus a line setting, view offset and dot list for each of nine mode combinations. Dot is a
 * curve point with position, colors, bezier handle values and selection and lock flags. DotsList
 * holds a static list of dots. The constructors of Current, Modes and DotsList do nothing, since
 * all their state is static.
 */
using System.Windows.Media;
using System.Collections.Generic;

namespace CalsaVel.Vegas.ColorGradingPanel.HSLCurves
{
  public class Current
  {
    public Current()
    {
    }

    /// <summary>
    /// The drag object, line style, axis lock and horizontal view offset for the curve on screen;
    /// BackgroundControl uses ViewOffset to shift the hue fill.
    /// </summary>
    public static DragObject currentDragObject = DragObject.None;
    public static LineSetting currentLineSetting = LineSetting.Smooth;
        public static bool AxisLocked = false;
        public static double ViewOffset = 0;
    }

    public class Modes
    {
        public Modes()
        {
        }

        /// <summary>
        /// The active mode, which BackgroundControl reads to choose its gradient. Each of the nine
        /// per-mode settings below starts as Smooth, each offset as 0 and each list as empty.
        /// </summary>
        public static Mode currentMode = Mode.HvH;
        public static LineSetting HvHLineSetting = LineSetting.Smooth;
        public static LineSetting HvSLineSetting = LineSetting.Smooth;
        public static LineSetting HvLLineSetting = LineSetting.Smooth;
        public static LineSetting SvHLineSetting = LineSetting.Smooth;
        public static LineSetting SvSLineSetting = LineSetting.Smooth;
        public static LineSetting SvLLineSetting = LineSetting.Smooth;
        public static LineSetting LvHLineSetting = LineSetting.Smooth;
        public static LineSetting LvSLineSetting = LineSetting.Smooth;
        public static LineSetting LvLLineSetting = LineSetting.Smooth;

        public static double HvHViewOffset = 0;
        public static double HvSViewOffset = 0;
        public static double HvLViewOffset = 0;
        public static double SvHViewOffset = 0;
        public static double SvSViewOffset = 0;
        public static double SvLViewOffset = 0;
        public static double LvHViewOffset = 0;
        public static double LvSViewOffset = 0;
        public static double LvLViewOffset = 0;

    public static List<Dot> HueVsHueList = new List<Dot>();
    public static List<Dot> HueVsSatList = new List<Dot>();
    public static List<Dot> HueVsLumList = new List<Dot>();

    public static List<Dot> SatVsHueList = new List<Dot>();
    public static List<Dot> SatVsSatList = new List<Dot>();
    public static List<Dot> SatVsLumList = new List<Dot>();

    public static List<Dot> LumVsHueList = new List<Dot>();
    public static List<Dot> LumVsSatList = new List<Dot>();
    public static List<Dot> LumVsLumList = new List<Dot>();
    }

  /// <summary>
  /// One curve point: its position, start and end colors, the horizontal and vertical parts of its
  /// out and in bezier handles, and its selection and lock flags.
  /// </summary>
  public class Dot
  {
    public double Left
    {
      get;
      set;
    }

    public double Top
    {
      get;
      set;
    }

    public Color StartColor
    {
      get;
      set;
    }

    public Color EndColor
    {
      get;
      set;
    }

    public double BezHOut
    {
      get;
      set;
    }

    public double BezVOut
    {
      get;
      set;
    }

    public double BezHIn
    {
      get;
      set;
    }

    public double BezVIn
    {
      get;
      set;
    }

    public bool IsSelected
    {
      get;
      set;
    }

    public bool IsLocked
    {
      get;
      set;
    }

    public Dot()
    {
    }

    /// <summary>
    /// Copies all ten properties. All of them are value types, Color being a struct, so later edits
    /// to either dot leave the other unchanged.
    /// </summary>
    public Dot(Dot x)
    {
      this.Left = x.Left;
      this.Top = x.Top;
      this.StartColor = x.StartColor;
      this.EndColor = x.EndColor;
      this.BezHOut = x.BezHOut;
      this.BezVOut = x.BezVOut;
      this.BezHIn = x.BezHIn;
      this.BezVIn = x.BezVIn;
      this.IsSelected = x.IsSelected;
      this.IsLocked = x.IsLocked;
    }
    }

  public class DotsList
  {
    public DotsList()
    {
    }

    /// <summary>
    /// Static, shared by every user. BackgroundControl walks this list to deselect each dot on
    /// mouse-up.
    /// </summary>
    public static List<Dot> Items = new List<Dot>();
  }
}
