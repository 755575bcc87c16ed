using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CalsaVel.Vegas.ColorGradingPanel.Controls;
using Validation = CalsaVel.Vegas.ColorGradingPanel.Controls.Validation;

namespace CalsaVel.Vegas.ColorGradingPanel.ColorCurves
{
    /// <summary>
    /// The RGB curve editor: a channel bar (W, R, G, B and the toggles that show the other channels
    /// behind the edited one) over the stacked curve layers. The edited channel's points live in
    /// CurveDotsList.Items; each change is written to the grading effect as curve text, one string
    /// parameter per channel named after its CurveMode.
    /// </summary>
    public class ColorGradingColorCurves : UserControl
    {
        public static ColorGradingColorCurves Instance;

        internal Label Curves_RGB_Label = new Label();
        internal ToggleButton RChecked = new ToggleButton { Content = "R" };
        internal ToggleButton GChecked = new ToggleButton { Content = "G" };
        internal ToggleButton BChecked = new ToggleButton { Content = "B" };
        internal CurveGridControl GridLines = new CurveGridControl();
        private readonly CurveSubLinesControl subLines = new CurveSubLinesControl();
        private readonly CurveLinesControl lines = new CurveLinesControl();
        private readonly CurveTangentLinesControl tangentLines = new CurveTangentLinesControl();
        private readonly CurveTangentControl tangents = new CurveTangentControl();
        private readonly CurveSubDotsControl subDots = new CurveSubDotsControl();
        private readonly CurveDotsControl dots = new CurveDotsControl();

        public ColorGradingColorCurves()
        {
            Instance = this;
            var bar = new StackPanel { Orientation = Orientation.Horizontal };
            bar.Children.Add(Curves_RGB_Label);
            foreach (CurveMode mode in Enum.GetValues(typeof(CurveMode)))
            {
                var button = new RadioButton { Content = mode.ToString().Substring(0, 1), GroupName = "CurveMode", IsChecked = mode == CurveModes.currentMode };
                button.Checked += (s, e) => SelectMode(mode);
                bar.Children.Add(button);
            }
            foreach (var toggle in new[] { RChecked, GChecked, BChecked })
            {
                toggle.Click += (s, e) => RePaint(DragObject.None);
                bar.Children.Add(toggle);
            }
            var layers = new Grid { MinHeight = 200 };
            foreach (UIElement layer in new UIElement[] { GridLines, subLines, lines, tangentLines, tangents, subDots, dots })
            {
                ((FrameworkElement)layer).Resources.MergedDictionaries.Add(CurveResources.Shared);
                layers.Children.Add(layer);
            }
            var root = new DockPanel();
            DockPanel.SetDock(bar, Dock.Top);
            root.Children.Add(bar);
            root.Children.Add(layers);
            Content = root;
            layers.SizeChanged += (s, e) => RePaint(DragObject.None);
            SelectMode(CurveModes.currentMode);
        }

        internal static ObservableCollection<CurveDot> ListOf(CurveMode mode)
        {
            switch (mode)
            {
                case CurveMode.Rcurve: return CurveModes.RcurveList;
                case CurveMode.Gcurve: return CurveModes.GcurveList;
                case CurveMode.Bcurve: return CurveModes.BcurveList;
                default: return CurveModes.WcurveList;
            }
        }

        /// <summary>Makes another channel the edited one; a channel never edited starts as the identity line.</summary>
        public void SelectMode(CurveMode mode)
        {
            CurveModes.currentMode = mode;
            var list = ListOf(mode);
            if (list.Count == 0)
                foreach (var dot in CurveText.Identity()) list.Add(dot);
            CurveDotsList.Items.Clear();
            foreach (var dot in list) CurveDotsList.Items.Add(dot);
            Curves_RGB_Label.Content = Basics.LRZ("ColorWheel.ColorCurves") + " " + mode;
            RePaint(DragObject.None);
        }

        /// <summary>Repaints every layer but the one being dragged, which holds the mouse capture.</summary>
        public void RePaint(DragObject dragObject)
        {
            GridLines.PaintGridLines();
            subLines.PaintLines();
            lines.PaintLines();
            tangentLines.PaintTangentLines();
            if (dragObject != DragObject.Tangent) tangents.PaintTangentDots();
            if (dragObject != DragObject.Subdot) subDots.PaintSubDots();
            if (dragObject != DragObject.Dot) dots.PaintDots();
        }

        /// <summary>
        /// Stores the edited points as the channel's list and writes them to the effect. An edit
        /// (true) also shows the channel behind the others once it is no longer the identity.
        /// </summary>
        public void Curve_Update(bool edited)
        {
            var list = ListOf(CurveModes.currentMode);
            list.Clear();
            foreach (var dot in CurveDotsList.Items) list.Add(dot);
            var view = ColorGrading_View.Instance;
            var result = Validation.SetCurveParameterValue(CurveModes.currentMode.ToString(), CurveText.Of(list), view.Vegas, view.FxLevel);
            if (edited && result.Success)
            {
                var toggle = CurveModes.currentMode == CurveMode.Rcurve ? RChecked : CurveModes.currentMode == CurveMode.Gcurve ? GChecked : CurveModes.currentMode == CurveMode.Bcurve ? BChecked : null;
                if (toggle != null) toggle.IsChecked = true;
            }
        }

        public void SelectDot(CurveDot dot)
        {
            foreach (var d in CurveDotsList.Items) d.IsSelected = d == dot;
        }

        /// <summary>
        /// Room left of (maxIn) and right of (maxOut) a point at left, measured to the points at
        /// index - 1 and index of the list the point was taken out of, or to the edges.
        /// </summary>
        public void GetmaxInOut(double left, int index, double width, out double maxIn, out double maxOut)
        {
            var items = CurveDotsList.Items;
            maxIn = index > 0 && index - 1 < items.Count ? left - items[index - 1].Left : left;
            maxOut = index < items.Count ? items[index].Left - left : 1 - left;
        }
    }
}

namespace CalsaVel.Vegas.ColorGradingPanel
{
    /// <summary>The brushes of CurveResources.xaml, loaded once for both curve editors.</summary>
    internal static class CurveResources
    {
        private static ResourceDictionary shared;

        public static ResourceDictionary Shared => shared ?? (shared = new ResourceDictionary
        {
            Source = new Uri("/CalsaVel.Vegas.ColorGradingPanel;component/CurveResources.xaml", UriKind.Relative)
        });
    }
}
