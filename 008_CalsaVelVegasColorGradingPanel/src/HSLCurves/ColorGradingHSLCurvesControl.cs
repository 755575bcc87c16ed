using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CalsaVel.Vegas.ColorGradingPanel.Controls;
using Validation = CalsaVel.Vegas.ColorGradingPanel.Controls.Validation;

namespace CalsaVel.Vegas.ColorGradingPanel.HSLCurves
{
    /// <summary>The HSL curve editor's bar: the combo box that picks one of the nine curves.</summary>
    public class HSLCurvesToolbar : StackPanel
    {
        public ComboBox ComboBox_ColorSelection = new ComboBox();

        public HSLCurvesToolbar()
        {
            Orientation = Orientation.Horizontal;
            foreach (Mode mode in new[] { Mode.HvH, Mode.HvS, Mode.HvL, Mode.SvH, Mode.SvS, Mode.SvL, Mode.LvH, Mode.LvS, Mode.LvL })
                ComboBox_ColorSelection.Items.Add(new ComboBoxItem { Content = Basics.LRZ("ColorWheel.HSLCurves." + mode), Tag = mode });
            Children.Add(ComboBox_ColorSelection);
        }
    }

    /// <summary>
    /// The HSL curve editor: the curve picker over the stacked layers. The edited curve's points
    /// live in DotsList.Items; each change is written to the grading effect as curve text, one
    /// string parameter per curve named after its Mode (an empty curve is "0", the flat default).
    /// </summary>
    public class ColorGradingHSLCurves : UserControl
    {
        public static ColorGradingHSLCurves Instance;

        internal HSLCurvesToolbar Toolbar_HSL = new HSLCurvesToolbar();
        private readonly BackgroundControl background = new BackgroundControl();
        private readonly MarksControl marks = new MarksControl();
        private readonly LinesControl lines = new LinesControl();
        private readonly TangentLinesControl tangentLines = new TangentLinesControl();
        private readonly TangentControl tangents = new TangentControl();
        private readonly SubDotsControl subDots = new SubDotsControl();
        private readonly DotsControl dots = new DotsControl();
        private readonly ViewFaderControl viewFader = new ViewFaderControl();

        public ColorGradingHSLCurves()
        {
            Instance = this;
            var layers = new Grid { MinHeight = 200 };
            foreach (UIElement layer in new UIElement[] { background, marks, lines, tangentLines, tangents, subDots, dots })
            {
                ((FrameworkElement)layer).Resources.MergedDictionaries.Add(CurveResources.Shared);
                layers.Children.Add(layer);
            }
            var root = new DockPanel();
            DockPanel.SetDock(Toolbar_HSL, Dock.Top);
            DockPanel.SetDock(viewFader, Dock.Bottom);
            root.Children.Add(Toolbar_HSL);
            root.Children.Add(viewFader);
            root.Children.Add(layers);
            Content = root;
            layers.SizeChanged += (s, e) => RePaint(DragObject.None);
            Toolbar_HSL.ComboBox_ColorSelection.SelectionChanged += (s, e) =>
                SelectMode((Mode)((ComboBoxItem)Toolbar_HSL.ComboBox_ColorSelection.SelectedItem).Tag);
            Toolbar_HSL.ComboBox_ColorSelection.SelectedIndex = (int)Modes.currentMode;
        }

        internal static List<Dot> ListOf(Mode mode)
        {
            return new[] { Modes.HueVsHueList, Modes.HueVsSatList, Modes.HueVsLumList, Modes.SatVsHueList, Modes.SatVsSatList,
                Modes.SatVsLumList, Modes.LumVsHueList, Modes.LumVsSatList, Modes.LumVsLumList }[(int)mode];
        }

        public void SelectMode(Mode mode)
        {
            Modes.currentMode = mode;
            DotsList.Items = new List<Dot>(ListOf(mode));
            RePaint(DragObject.None);
        }

        /// <summary>Repaints every layer but the one being dragged, which holds the mouse capture.</summary>
        public void RePaint(DragObject dragObject)
        {
            background.PaintBackgroundFill();
            marks.PaintMarks();
            lines.PaintLines();
            tangentLines.PaintTangentLines();
            if (dragObject != DragObject.Tangent) tangents.PaintTangentDots();
            if (dragObject != DragObject.Subdot) subDots.PaintSubDots();
            if (dragObject != DragObject.Dot) dots.PaintDots();
            if (dragObject != DragObject.ViewFader) viewFader.PaintViewFader();
        }

        /// <summary>Stores the edited points as the curve's list and writes them to the effect.</summary>
        public void HSLcurve_Update(bool edited)
        {
            var list = ListOf(Modes.currentMode);
            list.Clear();
            list.AddRange(DotsList.Items);
            string text = ColorCurves.CurveText.Of(list.Select(d => new[] { d.Left, d.Top, d.BezHIn, d.BezVIn, d.BezHOut, d.BezVOut }));
            var view = ColorGrading_View.Instance;
            Validation.SetCurveParameterValue(Modes.currentMode.ToString(), text, view.Vegas, view.FxLevel);
        }

        public void SelectDot(Dot dot)
        {
            foreach (var d in DotsList.Items) d.IsSelected = d == dot;
        }

        public void StartUndoBlock(string name) => ColorGrading_View.Instance.StartUndoBlock(name, false);

        public void EndUndoBlock() => ColorGrading_View.Instance.EndUndoBlock(false, false);

        /// <summary>
        /// Room left of (maxIn) and right of (maxOut) a point at left, measured to the points at
        /// index - 1 and index of the list the point was taken out of; hue curves wrap around, so
        /// the first and last points measure across the edge to each other.
        /// </summary>
        public void GetmaxInOut(double left, int index, double width, out double maxIn, out double maxOut)
        {
            var items = DotsList.Items;
            if (items.Count == 0) { maxIn = left; maxOut = 1 - left; return; }
            maxIn = index > 0 ? left - items[index - 1].Left : left + 1 - items[items.Count - 1].Left;
            maxOut = index < items.Count ? items[index].Left - left : 1 - left + items[0].Left;
        }
    }
}
