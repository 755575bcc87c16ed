/*
 * Drives which parts of the color-grading view are shown and how they are arranged, based on the
 * item selected in a navigation tree and on a few toggle buttons. On each selection, ShowPanels
 * collapses every page and sub-group held by the shared ColorGrading_View.Instance. It then makes
 * visible only what the selected item maps to and stores that item's number in
 * Preferences.SelectedViewIndex. PinnedPages and the Distribute methods then move the visible
 * elements between grid rows and columns, using the current ActualWidth and ActualHeight of the
 * scroll viewer, curves page or root grid. Group toggle handlers switch each wheel between a wheel
 * view and a slider view, and keep a master toggle in the tree item's template in step with them.
 * SelectItemByIndex turns a stored number back into a tree selection, so
 * ColorGrading_View.Instance must already exist before any of this runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace CalsaVel.Vegas.ColorGradingPanel
{
    public partial class ColorGradingNavigation : UserControl
    {
        /// <summary>
        /// Points at the most recently constructed navigation control; each constructor overwrites
        /// it, so when there is more than one instance only the last is reachable here.
        /// </summary>
        public static ColorGradingNavigation Instance { get; private set; }

        public ColorGradingNavigation()
        {
            // Assigned before InitializeComponent, so any handler that runs while the markup is
            // being built and reads Instance already gets this object.
            Instance = this;
            InitializeComponent();
        }

        // Event handler for TreeView selection change
        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Call ShowPanels when the selection changes
            if (IsLoaded)
            {
                // Selections made before the control is loaded, such as an item marked selected in
                // markup, are ignored here. ShowPanels sizes things from ActualWidth and
                // ActualHeight, which WPF leaves at 0 until the first layout pass.
                ShowPanels();
            }
        }

        // Method to show/hide color wheels
        private void ShowColorWheels(
            Visibility ColorWheels,
            Visibility LiftWheel,
            Visibility GammaWheel,
            Visibility GainWheel,
            Visibility OffsetWheel)
        {
            // The first argument controls the whole wheels page and the others the grid hosting
            // each wheel. A wheel grid set Visible still shows nothing while the page is
            // Collapsed, because a collapsed parent hides its children.
            ColorGrading_View.Instance.ColorWheelsPage.Visibility = ColorWheels;
            ColorGrading_View.Instance.Grid_LiftWheel.Visibility = LiftWheel;
            ColorGrading_View.Instance.Grid_GammaWheel.Visibility = GammaWheel;
            ColorGrading_View.Instance.Grid_GainWheel.Visibility = GainWheel;
            ColorGrading_View.Instance.Grid_OffsetWheel.Visibility = OffsetWheel;
        }

        // Method to show/hide Log color wheels
        private void ShowRLColorWheels(
            Visibility Threshold,
            Visibility RLColorWheels,
            Visibility LogColorWheel_Shadows,
            Visibility LogColorWheel_Midtones,
            Visibility LogColorWheel_Highlights,
            Visibility LogColorWheel_Offset)
        {
            // Grid_Threshold is switched together with the log-wheel page, so it appears for the
            // RL items (indices 8 to 12) and is hidden for every other selection by the reset at
            // the start of ShowPanels.
            ColorGrading_View.Instance.Grid_Threshold.Visibility = Threshold;
            ColorGrading_View.Instance.RLColorWheelsPage.Visibility = RLColorWheels;
            ColorGrading_View.Instance.Grid_LogColorWheel_Shadows.Visibility = LogColorWheel_Shadows;
            ColorGrading_View.Instance.Grid_LogColorWheel_Midtones.Visibility = LogColorWheel_Midtones;
            ColorGrading_View.Instance.Grid_LogColorWheel_Highlights.Visibility = LogColorWheel_Highlights;
            ColorGrading_View.Instance.Grid_LogColorWheel_Log_Offset.Visibility = LogColorWheel_Offset;
        }

        // Method to show Luts
        private void ShowLuts(
            Visibility Luts,
            Visibility CameraLUT,
            Visibility LookLUT)
        {
            // Page first, then the camera and look LUT panels; ShowPanels passes Visible for the
            // page whenever either panel is to be seen.
            ColorGrading_View.Instance.LutsPage.Visibility = Luts;
            ColorGrading_View.Instance.cameraLUT.Visibility = CameraLUT;
            ColorGrading_View.Instance.lookLUT.Visibility = LookLUT;
        }

        // Method to show/hide utilities
        private void ShowUtilities(
            Visibility Utilities,
            Visibility LevelsGroup,
            Visibility ToneGroup,
            Visibility WhiteBalanceGroup,
            Visibility HSLGroup)
        {
            // Sets the page and its four groups. The layout step for these items in ShowPanels
            // rearranges Levels_Tone_Panel and WhiteBalance_Panel rather than these four group
            // elements.
            ColorGrading_View.Instance.UtilitiesPage.Visibility = Utilities;
            ColorGrading_View.Instance.LevelsGroup.Visibility = LevelsGroup;
            ColorGrading_View.Instance.ToneGroup.Visibility = ToneGroup;
            ColorGrading_View.Instance.WhiteBalanceGroup.Visibility = WhiteBalanceGroup;
            ColorGrading_View.Instance.HSLGroup.Visibility = HSLGroup;
        }

        // Method to show curves
        private void ShowCurvews(
            Visibility Curves,
            Visibility Color_Curves,
            Visibility HSL_Curves)
        {
            // Writes the same three elements, in the same argument order, as ShowCurves.
            ColorGrading_View.Instance.CurvesPage.Visibility = Curves;
            ColorGrading_View.Instance.Grid_Color_Curves.Visibility = Color_Curves;
            ColorGrading_View.Instance.Grid_HSL_Curves.Visibility = HSL_Curves;
        }

        // Method to show curves
        private void ShowCurves(
            Visibility Curves,
            Visibility Color_Curves,
            Visibility HSL_Curves)
        {
            // CurvesPage is placed as a sibling of RootScrollViewer by DistributePinnedPages, so
            // it can stay visible when the scroll viewer is collapsed for the curves items.
            ColorGrading_View.Instance.CurvesPage.Visibility = Curves;
            ColorGrading_View.Instance.Grid_Color_Curves.Visibility = Color_Curves;
            ColorGrading_View.Instance.Grid_HSL_Curves.Visibility = HSL_Curves;
        }

        // Method to show panels based on selected item on ColorGradingNavigation
        public void ShowPanels()
        {
            // Every call starts from a blank state: the scroll viewer is shown and every page and
            // sub-group is collapsed, so only the branch below decides what appears. Without this
            // reset, a group shown for an earlier selection would stay visible next to the new
            // one.
            ColorGrading_View.Instance.RootScrollViewer.Visibility = Visibility.Visible;
            ShowColorWheels(
                Visibility.Collapsed,
                Visibility.Collapsed,
                Visibility.Collapsed,
                Visibility.Collapsed,
                Visibility.Collapsed);
            ShowRLColorWheels(
                Visibility.Collapsed,
                Visibility.Collapsed,
                Visibility.Collapsed,
                Visibility.Collapsed,
                Visibility.Collapsed,
                Visibility.Collapsed);
            ShowLuts(
                Visibility.Collapsed,
                Visibility.Collapsed,
                Visibility.Collapsed);
            ShowUtilities(
                Visibility.Collapsed,
                Visibility.Collapsed,
                Visibility.Collapsed,
                Visibility.Collapsed,
                Visibility.Collapsed);
            ShowCurves(
                Visibility.Collapsed,
                Visibility.Collapsed,
                Visibility.Collapsed);

            // Items are tested in this fixed order and only the first selected one is handled. If
            // none matches, only the empty scroll viewer stays visible. Each branch writes the
            // same number that SelectItemByIndex maps back to that item.
            if (LUTsItem.IsSelected)
            {
                // Parent LUT item: both LUT panels are shown and multiPage is true, so
                // DistributeControlPages puts them side by side when the scroll viewer is wider
                // than 960 and stacks them otherwise.
                Preferences.SelectedViewIndex = 0;
                ShowLuts(
                    Visibility.Visible,
                    Visibility.Visible,
                    Visibility.Visible);
                // PinnedPages runs after the reset, so it can make CurvesPage visible again
                // according to the two curve toggles. The grid spans it changes take effect on the
                // next layout pass, so the widths read by the Distribute call below are still
                // those of the last completed layout.
                PinnedPages();
                DistributeControlPages(
                    true,
                    ColorGrading_View.Instance.cameraLUT,
                    ColorGrading_View.Instance.lookLUT);
            }
            else if (InputLUTItem.IsSelected)
            {
                // Only the camera LUT is shown, so multiPage is false. DistributeControlPages then
                // changes only column and span and leaves the second panel's row as the last
                // layout set it.
                Preferences.SelectedViewIndex = 1;
                ShowLuts(
                    Visibility.Visible,
                    Visibility.Visible,
                    Visibility.Collapsed);
                PinnedPages();
                DistributeControlPages(
                    false,
                    ColorGrading_View.Instance.cameraLUT,
                    ColorGrading_View.Instance.lookLUT);
            }
            else if (OutputLUTItem.IsSelected)
            {
                // Only the look LUT is shown; the layout call is the same as for the input item,
                // so only the visibility flags differ.
                Preferences.SelectedViewIndex = 2;
                ShowLuts(
                    Visibility.Visible,
                    Visibility.Collapsed,
                    Visibility.Visible);
                PinnedPages();
                DistributeControlPages(
                    false,
                    ColorGrading_View.Instance.cameraLUT,
                    ColorGrading_View.Instance.lookLUT);
            }
            else if (ColorWheelsItem.IsSelected)
            {
                // Parent wheel item: all four wheel grids are shown and multiPage is true, so
                // DistributeWheels picks a 4×1, 2×2 or 1×4 arrangement from the scroll viewer
                // width.
                Preferences.SelectedViewIndex = 3;
                ShowColorWheels(
                Visibility.Visible,
                Visibility.Visible,
                Visibility.Visible,
                Visibility.Visible,
                Visibility.Visible);
                PinnedPages();
                DistributeWheels(
                    true,
                    ColorGrading_View.Instance.Grid_LiftWheel,
                    ColorGrading_View.Instance.Grid_GammaWheel,
                    ColorGrading_View.Instance.Grid_GainWheel,
                    ColorGrading_View.Instance.Grid_OffsetWheel);
            }
            else if (LiftItem.IsSelected)
            {
                // A single wheel is shown, so DistributeWheels uses its single-wheel layout and
                // gives the wheel the full scroll viewer height. For example, a height of 600.4
                // becomes 600.
                Preferences.SelectedViewIndex = 4;
                ShowColorWheels(
                Visibility.Visible,
                Visibility.Visible,
                Visibility.Collapsed,
                Visibility.Collapsed,
                Visibility.Collapsed);
                PinnedPages();
                DistributeWheels(
                    false,
                    ColorGrading_View.Instance.Grid_LiftWheel,
                    ColorGrading_View.Instance.Grid_GammaWheel,
                    ColorGrading_View.Instance.Grid_GainWheel,
                    ColorGrading_View.Instance.Grid_OffsetWheel);
            }
            else if (GammaItem.IsSelected)
            {
                Preferences.SelectedViewIndex = 5;
                ShowColorWheels(
                Visibility.Visible,
                Visibility.Collapsed,
                Visibility.Visible,
                Visibility.Collapsed,
                Visibility.Collapsed);
                PinnedPages();
                DistributeWheels(
                    false,
                    ColorGrading_View.Instance.Grid_LiftWheel,
                    ColorGrading_View.Instance.Grid_GammaWheel,
                    ColorGrading_View.Instance.Grid_GainWheel,
                    ColorGrading_View.Instance.Grid_OffsetWheel);
            }
            else if (GainItem.IsSelected)
            {
                Preferences.SelectedViewIndex = 6;
                ShowColorWheels(
                Visibility.Visible,
                Visibility.Collapsed,
                Visibility.Collapsed,
                Visibility.Visible,
                Visibility.Collapsed);
                PinnedPages();
                DistributeWheels(
                    false,
                    ColorGrading_View.Instance.Grid_LiftWheel,
                    ColorGrading_View.Instance.Grid_GammaWheel,
                    ColorGrading_View.Instance.Grid_GainWheel,
                    ColorGrading_View.Instance.Grid_OffsetWheel);
            }
            else if (OffsetItem.IsSelected)
            {
                Preferences.SelectedViewIndex = 7;
                ShowColorWheels(
                Visibility.Visible,
                Visibility.Collapsed,
                Visibility.Collapsed,
                Visibility.Collapsed,
                Visibility.Visible);
                PinnedPages();
                DistributeWheels(
                    false,
                    ColorGrading_View.Instance.Grid_LiftWheel,
                    ColorGrading_View.Instance.Grid_GammaWheel,
                    ColorGrading_View.Instance.Grid_GainWheel,
                    ColorGrading_View.Instance.Grid_OffsetWheel);
            }
            else if (RLColorWheelsItem.IsSelected)
            {
                // Same pattern as the standard wheels, but with the four log wheel grids passed to
                // DistributeWheels in the order shadows, midtones, highlights, offset.
                Preferences.SelectedViewIndex = 8;
                ShowRLColorWheels(
                Visibility.Visible,
                Visibility.Visible,
                Visibility.Visible,
                Visibility.Visible,
                Visibility.Visible,
                Visibility.Visible);
                PinnedPages();
                DistributeWheels(
                    true,
                    ColorGrading_View.Instance.Grid_LogColorWheel_Shadows,
                    ColorGrading_View.Instance.Grid_LogColorWheel_Midtones,
                    ColorGrading_View.Instance.Grid_LogColorWheel_Highlights,
                    ColorGrading_View.Instance.Grid_LogColorWheel_Log_Offset);
            }
            else if (RLShadowsItem.IsSelected)
            {
                // The threshold grid and the log page stay visible with a single log wheel, and
                // the other three log wheel grids are collapsed.
                Preferences.SelectedViewIndex = 9;
                ShowRLColorWheels(
                Visibility.Visible,
                Visibility.Visible,
                Visibility.Visible,
                Visibility.Collapsed,
                Visibility.Collapsed,
                Visibility.Collapsed);
                PinnedPages();
                DistributeWheels(
                    false,
                    ColorGrading_View.Instance.Grid_LogColorWheel_Shadows,
                    ColorGrading_View.Instance.Grid_LogColorWheel_Midtones,
                    ColorGrading_View.Instance.Grid_LogColorWheel_Highlights,
                    ColorGrading_View.Instance.Grid_LogColorWheel_Log_Offset);
            }
            else if (RLMidtonesItem.IsSelected)
            {
                Preferences.SelectedViewIndex = 10;
                ShowRLColorWheels(
                Visibility.Visible,
                Visibility.Visible,
                Visibility.Collapsed,
                Visibility.Visible,
                Visibility.Collapsed,
                Visibility.Collapsed);
                PinnedPages();
                DistributeWheels(
                    false,
                    ColorGrading_View.Instance.Grid_LogColorWheel_Shadows,
                    ColorGrading_View.Instance.Grid_LogColorWheel_Midtones,
                    ColorGrading_View.Instance.Grid_LogColorWheel_Highlights,
                    ColorGrading_View.Instance.Grid_LogColorWheel_Log_Offset);
            }
            else if (RLHighlightsItem.IsSelected)
            {
                Preferences.SelectedViewIndex = 11;
                ShowRLColorWheels(
                Visibility.Visible,
                Visibility.Visible,
                Visibility.Collapsed,
                Visibility.Collapsed,
                Visibility.Visible,
                Visibility.Collapsed);
                PinnedPages();
                DistributeWheels(
                    false,
                    ColorGrading_View.Instance.Grid_LogColorWheel_Shadows,
                    ColorGrading_View.Instance.Grid_LogColorWheel_Midtones,
                    ColorGrading_View.Instance.Grid_LogColorWheel_Highlights,
                    ColorGrading_View.Instance.Grid_LogColorWheel_Log_Offset);
            }
            else if (RLOffsetItem.IsSelected)
            {
                Preferences.SelectedViewIndex = 12;
                ShowRLColorWheels(
                Visibility.Visible,
                Visibility.Visible,
                Visibility.Collapsed,
                Visibility.Collapsed,
                Visibility.Collapsed,
                Visibility.Visible);
                PinnedPages();
                DistributeWheels(
                    false,
                    ColorGrading_View.Instance.Grid_LogColorWheel_Shadows,
                    ColorGrading_View.Instance.Grid_LogColorWheel_Midtones,
                    ColorGrading_View.Instance.Grid_LogColorWheel_Highlights,
                    ColorGrading_View.Instance.Grid_LogColorWheel_Log_Offset);
            }
            else if (UtilitiesItem.IsSelected)
            {
                // All four utility groups are shown. The two panels handed to
                // DistributeControlPages are arranged side by side above 960 width and stacked
                // below it.
                Preferences.SelectedViewIndex = 13;
                ShowUtilities(
                Visibility.Visible,
                Visibility.Visible,
                Visibility.Visible,
                Visibility.Visible,
                Visibility.Visible);
                PinnedPages();
                DistributeControlPages(
                    true,
                    ColorGrading_View.Instance.Levels_Tone_Panel,
                    ColorGrading_View.Instance.WhiteBalance_Panel);
            }
            else if (LevelsItem.IsSelected)
            {
                Preferences.SelectedViewIndex = 14;
                ShowUtilities(
                Visibility.Visible,
                Visibility.Visible,
                Visibility.Collapsed,
                Visibility.Collapsed,
                Visibility.Collapsed);
                PinnedPages();
                DistributeControlPages(
                    false,
                    ColorGrading_View.Instance.Levels_Tone_Panel,
                    ColorGrading_View.Instance.WhiteBalance_Panel);
            }
            else if (ToneItem.IsSelected)
            {
                Preferences.SelectedViewIndex = 15;
                ShowUtilities(
                Visibility.Visible,
                Visibility.Collapsed,
                Visibility.Visible,
                Visibility.Collapsed,
                Visibility.Collapsed);
                PinnedPages();
                DistributeControlPages(
                    false,
                    ColorGrading_View.Instance.Levels_Tone_Panel,
                    ColorGrading_View.Instance.WhiteBalance_Panel);
            }
            else if (WhiteBalanceItem.IsSelected)
            {
                Preferences.SelectedViewIndex = 16;
                ShowUtilities(
                Visibility.Visible,
                Visibility.Collapsed,
                Visibility.Collapsed,
                Visibility.Visible,
                Visibility.Collapsed);
                PinnedPages();
                DistributeControlPages(
                    false,
                    ColorGrading_View.Instance.Levels_Tone_Panel,
                    ColorGrading_View.Instance.WhiteBalance_Panel);
            }
            else if (HSLItem.IsSelected)
            {
                Preferences.SelectedViewIndex = 17;
                ShowUtilities(
                Visibility.Visible,
                Visibility.Collapsed,
                Visibility.Collapsed,
                Visibility.Collapsed,
                Visibility.Visible);
                PinnedPages();
                DistributeControlPages(
                    false,
                    ColorGrading_View.Instance.Levels_Tone_Panel,
                    ColorGrading_View.Instance.WhiteBalance_Panel);
            }
            else if (CurvesItem.IsSelected)
            {
                // The curves items do not call PinnedPages. Instead they collapse the scroll
                // viewer and use the Default distribution, which makes CurvesPage cover rows 0 to
                // 2 and columns 0 to 3, so the curve toggles have no effect on these three views.
                Preferences.SelectedViewIndex = 18;
                ColorGrading_View.Instance.RootScrollViewer.Visibility = Visibility.Collapsed;
                DistributePinnedPages(
                    PinnedPageDistribution.Default
                );
                ShowCurves(
                Visibility.Visible,
                Visibility.Visible,
                Visibility.Visible
                );
                // Both curve grids are shown. DistributeCurves compares the curves page's own
                // size: a 1200×700 page gives 1200 > 1050, so side by side; a 900×700 page gives
                // 900 < 1050, so stacked.
                DistributeCurves(
                    true,
                    ColorGrading_View.Instance.Grid_Color_Curves,
                    ColorGrading_View.Instance.Grid_HSL_Curves
                );

            }
            else if (ColorCurvesItem.IsSelected)
            {
                // Only the color curve grid is shown; with multiPage false it spans the whole 2×2
                // curves grid.
                Preferences.SelectedViewIndex = 19;
                ColorGrading_View.Instance.RootScrollViewer.Visibility = Visibility.Collapsed;
                DistributePinnedPages(
                    PinnedPageDistribution.Default
                );
                ShowCurves(
                Visibility.Visible,
                Visibility.Visible,
                Visibility.Collapsed
                );
                DistributeCurves(
                    false,
                    ColorGrading_View.Instance.Grid_Color_Curves,
                    ColorGrading_View.Instance.Grid_HSL_Curves
                );

            }
            else if (HSLCurvesItem.IsSelected)
            {
                // Only the HSL curve grid is shown, laid out the same way as the color-curves
                // item.
                Preferences.SelectedViewIndex = 20;
                ColorGrading_View.Instance.RootScrollViewer.Visibility = Visibility.Collapsed;
                DistributePinnedPages(
                    PinnedPageDistribution.Default
                );
                ShowCurves(
                Visibility.Visible,
                Visibility.Collapsed,
                Visibility.Visible
                );
                DistributeCurves(
                    false,
                    ColorGrading_View.Instance.Grid_Color_Curves,
                    ColorGrading_View.Instance.Grid_HSL_Curves
                );

            }
        }

        /// <summary>
        /// Places two panels in a grid of at least two columns and two rows, using the scroll
        /// viewer's last measured width. In multi-page mode both the row and the column of panel2
        /// are set. In single mode only columns and spans change.
        /// </summary>
        void DistributeControlPages(bool multiPage, FrameworkElement panel1, FrameworkElement panel2)
        {
            double scrollViewerWidth = ColorGrading_View.Instance.RootScrollViewer.ActualWidth;

            if (multiPage)
            {
                // Strictly greater than: a width of exactly 960 still stacks. With a width of 1000
                // the panels sit in columns 0 and 1 of row 0; with 800 they fill both columns,
                // panel1 on top and panel2 in row 1.
                if (scrollViewerWidth > 960)
                {
                    Grid.SetColumnSpan(panel1, 1);
                    Grid.SetColumn(panel2, 1);
                    Grid.SetColumnSpan(panel2, 1);
                    Grid.SetRow(panel2, 0);
                }
                else
                {
                    Grid.SetColumnSpan(panel1, 2);
                    Grid.SetColumn(panel2, 0);
                    Grid.SetColumnSpan(panel2, 2);
                    Grid.SetRow(panel2, 1);
                }
            }
            else
            {
                // With one panel visible, above 960 each panel spans a single column, so it takes
                // half the width. Otherwise it spans both columns. panel2 keeps whatever row a
                // previous multi-page layout gave it.
                if (scrollViewerWidth > 960)
                {
                    Grid.SetColumnSpan(panel1, 1);
                    Grid.SetColumn(panel2, 0);
                    Grid.SetColumnSpan(panel2, 1);
                }
                else
                {
                    Grid.SetColumnSpan(panel1, 2);
                    Grid.SetColumn(panel2, 0);
                    Grid.SetColumnSpan(panel2, 2);
                }
            }
        }

        /// <summary>
        /// Arranges four wheel grids in a grid of four columns and at least four rows, and sets
        /// each wheel's Height explicitly from the scroll viewer height. Math.Floor keeps heights
        /// on whole units so that two or four stacked wheels never add up to more than the viewer
        /// height.
        /// </summary>
        void DistributeWheels(bool multiPage, FrameworkElement wheel1, FrameworkElement wheel2, FrameworkElement wheel3, FrameworkElement wheel4)
        {
            double scrollViewerWidth = ColorGrading_View.Instance.RootScrollViewer.ActualWidth;
            double scrollViewerHeight = ColorGrading_View.Instance.RootScrollViewer.ActualHeight;

            if (multiPage)
            {
                // Wide layout: the four wheels sit in one row, one column each, each as tall as
                // the viewer. For example, 1200×500 gives four wheels 500 tall.
                if (scrollViewerWidth > 960)
                {
                    Grid.SetColumn(wheel1, 0);
                    Grid.SetColumnSpan(wheel1, 1);
                    Grid.SetColumn(wheel2, 1);
                    Grid.SetColumnSpan(wheel2, 1);
                    Grid.SetColumn(wheel3, 2);
                    Grid.SetColumnSpan(wheel3, 1);
                    Grid.SetColumn(wheel4, 3);
                    Grid.SetColumnSpan(wheel4, 1);
                    Grid.SetRow(wheel1, 0);
                    Grid.SetRow(wheel2, 0);
                    Grid.SetRow(wheel3, 0);
                    Grid.SetRow(wheel4, 0);
                    wheel1.Height = Math.Floor(scrollViewerHeight);
                    wheel2.Height = Math.Floor(scrollViewerHeight);
                    wheel3.Height = Math.Floor(scrollViewerHeight);
                    wheel4.Height = Math.Floor(scrollViewerHeight);
                }
                else if (scrollViewerWidth > 480)
                {
                    // Between 481 and 960 wide: a 2×2 arrangement, each wheel spanning two columns
                    // and half the height. A height of 701 gives Math.Floor(350.5) = 350 per
                    // wheel.
                    Grid.SetColumn(wheel1, 0);
                    Grid.SetColumnSpan(wheel1, 2);
                    Grid.SetColumn(wheel2, 2);
                    Grid.SetColumnSpan(wheel2, 2);
                    Grid.SetColumn(wheel3, 0);
                    Grid.SetColumnSpan(wheel3, 2);
                    Grid.SetColumn(wheel4, 2);
                    Grid.SetColumnSpan(wheel4, 2);
                    Grid.SetRow(wheel1, 0);
                    Grid.SetRow(wheel2, 0);
                    Grid.SetRow(wheel3, 1);
                    Grid.SetRow(wheel4, 1);
                    wheel1.Height = Math.Floor(scrollViewerHeight / 2);
                    wheel2.Height = Math.Floor(scrollViewerHeight / 2);
                    wheel3.Height = Math.Floor(scrollViewerHeight / 2);
                    wheel4.Height = Math.Floor(scrollViewerHeight / 2);
                }
                else
                {
                    // 480 or narrower: one column of four rows, each wheel spanning all four
                    // columns and a quarter of the height. A height of 600 gives 150 each.
                    Grid.SetColumn(wheel1, 0);
                    Grid.SetColumnSpan(wheel1, 4);
                    Grid.SetColumn(wheel2, 0);
                    Grid.SetColumnSpan(wheel2, 4);
                    Grid.SetColumn(wheel3, 0);
                    Grid.SetColumnSpan(wheel3, 4);
                    Grid.SetColumn(wheel4, 0);
                    Grid.SetColumnSpan(wheel4, 4);
                    Grid.SetRow(wheel1, 0);
                    Grid.SetRow(wheel2, 1);
                    Grid.SetRow(wheel3, 2);
                    Grid.SetRow(wheel4, 3);
                    wheel1.Height = Math.Floor(scrollViewerHeight / 4);
                    wheel2.Height = Math.Floor(scrollViewerHeight / 4);
                    wheel3.Height = Math.Floor(scrollViewerHeight / 4);
                    wheel4.Height = Math.Floor(scrollViewerHeight / 4);
                }
            }
            // A second if rather than else; since multiPage is a bool, exactly one of the two
            // blocks runs on each call.
            if (!multiPage)
            {
                if (scrollViewerWidth > 960)
                {
                    // Single-wheel mode above 960 wide: every wheel spans two of the four columns,
                    // so the visible one takes half the width. wheel2 to wheel4 move to row 0 so
                    // whichever wheel is visible sits at the top; wheel1 is already in row 0 in
                    // every multi-page layout above.
                    Grid.SetColumn(wheel1, 0);
                    Grid.SetColumnSpan(wheel1, 2);
                    Grid.SetColumn(wheel2, 0);
                    Grid.SetColumnSpan(wheel2, 2);
                    Grid.SetColumn(wheel3, 0);
                    Grid.SetColumnSpan(wheel3, 2);
                    Grid.SetColumn(wheel4, 0);
                    Grid.SetColumnSpan(wheel4, 2);
                    Grid.SetRow(wheel2, 0);
                    Grid.SetRow(wheel3, 0);
                    Grid.SetRow(wheel4, 0);
                }
                else
                {
                    // Narrower views give the single wheel all four columns.
                    Grid.SetColumn(wheel1, 0);
                    Grid.SetColumnSpan(wheel1, 4);
                    Grid.SetColumn(wheel2, 0);
                    Grid.SetColumnSpan(wheel2, 4);
                    Grid.SetColumn(wheel3, 0);
                    Grid.SetColumnSpan(wheel3, 4);
                    Grid.SetColumn(wheel4, 0);
                    Grid.SetColumnSpan(wheel4, 4);
                    Grid.SetRow(wheel2, 0);
                    Grid.SetRow(wheel3, 0);
                    Grid.SetRow(wheel4, 0);
                }
                // In single-wheel mode the height is the full viewer height regardless of which
                // width branch ran.
                wheel1.Height = Math.Floor(scrollViewerHeight);
                wheel2.Height = Math.Floor(scrollViewerHeight);
                wheel3.Height = Math.Floor(scrollViewerHeight);
                wheel4.Height = Math.Floor(scrollViewerHeight);
            }
        }

        /// <summary>
        /// Lays out the two curve grids inside a 2×2 grid. It uses CurvesPage's own size, not the
        /// scroll viewer's, because the scroll viewer is collapsed or shrunk whenever curves are
        /// shown.
        /// </summary>
        void DistributeCurves(bool multiPage, FrameworkElement curve1, FrameworkElement curve2)
        {
            double CurvesPageWidth = ColorGrading_View.Instance.CurvesPage.ActualWidth;
            double CurvesPageHeight = ColorGrading_View.Instance.CurvesPage.ActualHeight;

            if (multiPage)
            {
                // Side by side only when the page is more than 1.5 times as wide as it is tall.
                // Each curve then gets one column and both rows; otherwise each gets both columns
                // and one row.
                if (CurvesPageWidth > CurvesPageHeight * 1.5)
                {
                    Grid.SetColumn(curve1, 0);
                    Grid.SetColumnSpan(curve1, 1);
                    Grid.SetRow(curve1, 0);
                    Grid.SetRowSpan(curve1, 2);
                    Grid.SetColumn(curve2, 1);
                    Grid.SetColumnSpan(curve2, 1);
                    Grid.SetRow(curve2, 0);
                    Grid.SetRowSpan(curve2, 2);
                }
                else
                {
                    Grid.SetColumn(curve1, 0);
                    Grid.SetColumnSpan(curve1, 2);
                    Grid.SetRow(curve1, 0);
                    Grid.SetRowSpan(curve1, 1);
                    Grid.SetColumn(curve2, 0);
                    Grid.SetColumnSpan(curve2, 2);
                    Grid.SetRow(curve2, 1);
                    Grid.SetRowSpan(curve2, 1);
                }
            }
            // Single mode gives both grids the entire 2×2 area. Whichever one is visible fills the
            // page, and a collapsed one takes no space.
            if (!multiPage)
            {
                Grid.SetColumn(curve1, 0);
                Grid.SetColumnSpan(curve1, 2);
                Grid.SetRow(curve1, 0);
                Grid.SetRowSpan(curve1, 2);
                Grid.SetColumn(curve2, 0);
                Grid.SetColumnSpan(curve2, 2);
                Grid.SetRow(curve2, 0);
                Grid.SetRowSpan(curve2, 2);
            }
        }

        // Toggle button click handler for Lift group
        internal void m_LiftGroupToggle_Click(object sender, RoutedEventArgs e)
        {
            // GetValueOrDefault treats an unset (null) state like unchecked. Unchecked shows the
            // wheel and hides its sliders; checked shows the sliders instead.
            if (!m_LiftGroupToggle.IsChecked.GetValueOrDefault())
            {
                ColorGrading_View.Instance.ColorWheel_Lift.Visibility = Visibility.Visible;
                ColorGrading_View.Instance.ColorWheel_Lift_Sliders.Visibility = Visibility.Collapsed;
            }
            else
            {
                ColorGrading_View.Instance.ColorWheel_Lift.Visibility = Visibility.Collapsed;
                ColorGrading_View.Instance.ColorWheel_Lift_Sliders.Visibility = Visibility.Visible;
            }

            // After any group changes, the master toggle on the tree item is recomputed from all
            // four groups.
            SwitchMasterSlider_ColorWheels();
        }

        // Toggle button click handler for Gamma group
        internal void m_GammaGroupToggle_Click(object sender, RoutedEventArgs e)
        {
            if (!m_GammaGroupToggle.IsChecked.GetValueOrDefault())
            {
                ColorGrading_View.Instance.ColorWheel_Gamma.Visibility = Visibility.Visible;
                ColorGrading_View.Instance.ColorWheel_Gamma_Sliders.Visibility = Visibility.Collapsed;
            }
            else
            {
                ColorGrading_View.Instance.ColorWheel_Gamma.Visibility = Visibility.Collapsed;
                ColorGrading_View.Instance.ColorWheel_Gamma_Sliders.Visibility = Visibility.Visible;
            }

            SwitchMasterSlider_ColorWheels();
        }

        // Toggle button click handler for Gain group
        internal void m_GainGroupToggle_Click(object sender, RoutedEventArgs e)
        {
            if (!m_GainGroupToggle.IsChecked.GetValueOrDefault())
            {
                ColorGrading_View.Instance.ColorWheel_Gain.Visibility = Visibility.Visible;
                ColorGrading_View.Instance.ColorWheel_Gain_Sliders.Visibility = Visibility.Collapsed;
            }
            else
            {
                ColorGrading_View.Instance.ColorWheel_Gain.Visibility = Visibility.Collapsed;
                ColorGrading_View.Instance.ColorWheel_Gain_Sliders.Visibility = Visibility.Visible;
            }

            SwitchMasterSlider_ColorWheels();
        }

        // Toggle button click handler for Offset group
        internal void m_OffsetGroupToggle_Click(object sender, RoutedEventArgs e)
        {
            if (!m_OffsetGroupToggle.IsChecked.GetValueOrDefault())
            {
                ColorGrading_View.Instance.ColorWheel_Offset.Visibility = Visibility.Visible;
                ColorGrading_View.Instance.ColorWheel_Offset_Sliders.Visibility = Visibility.Collapsed;
            }
            else
            {
                ColorGrading_View.Instance.ColorWheel_Offset.Visibility = Visibility.Collapsed;
                ColorGrading_View.Instance.ColorWheel_Offset_Sliders.Visibility = Visibility.Visible;
            }

            SwitchMasterSlider_ColorWheels();
        }

        /// <summary>
        /// Pushes the master toggle's new state to the four group toggles. The flag on the view
        /// stops this from running while the view is still initializing, when the group toggles and
        /// template parts may not be in their final state.
        /// </summary>
        private void ColorWheelsItemToggle_Click(object sender, RoutedEventArgs e)
        {
            // Check if the initialization is complete before executing the logic
            if (ColorGrading_View.Instance.blockEventsBeforeInitialization)
            {
                return;
            }

            // isChecked is read once, before the loop. Each group handler rewrites the master
            // toggle, for example to unchecked after only two of four groups are turned on, but
            // that cannot change the target here.
            if (sender is ToggleButton toggleButton)
            {
                // Check individual toggle buttons against the state of ColorWheelsItemToggle
                bool isChecked = toggleButton.IsChecked.Value;

                // Check and set Lift toggle button
                if (m_LiftGroupToggle.IsChecked != isChecked)
                {
                    // Setting IsChecked in code raises Checked or Unchecked but not Click, so the
                    // group's click handler is called directly to swap wheel and sliders. A group
                    // already in the target state is skipped, so its views are not reassigned.
                    m_LiftGroupToggle.IsChecked = isChecked;
                    m_LiftGroupToggle_Click(m_LiftGroupToggle, null);
                }

                // Check and set Gamma toggle button
                if (m_GammaGroupToggle.IsChecked != isChecked)
                {
                    m_GammaGroupToggle.IsChecked = isChecked;
                    m_GammaGroupToggle_Click(m_GammaGroupToggle, null);
                }

                // Check and set Gain toggle button
                if (m_GainGroupToggle.IsChecked != isChecked)
                {
                    m_GainGroupToggle.IsChecked = isChecked;
                    m_GainGroupToggle_Click(m_GainGroupToggle, null);
                }

                // Check and set Offset toggle button
                if (m_OffsetGroupToggle.IsChecked != isChecked)
                {
                    m_OffsetGroupToggle.IsChecked = isChecked;
                    m_OffsetGroupToggle_Click(m_OffsetGroupToggle, null);
                }
            }
        }

        /// <summary>
        /// Recomputes the wheel-group master toggle from the four group toggles; the same
        /// initialization guard applies.
        /// </summary>
        public void SwitchMasterSlider_ColorWheels()
        {
            // Check if the initialization is complete before executing the logic
            if (ColorGrading_View.Instance.blockEventsBeforeInitialization)
            {
                return;
            }

            // Retrieve the checked states of individual toggle buttons
            bool isLiftChecked = m_LiftGroupToggle.IsChecked.Value;
            bool isGammaChecked = m_GammaGroupToggle.IsChecked.Value;
            bool isGainChecked = m_GainGroupToggle.IsChecked.Value;
            bool isOffsetChecked = m_OffsetGroupToggle.IsChecked.Value;

            // Count of toggled slider groups
            int checkedGroupsCount = new[] { isLiftChecked, isGammaChecked, isGainChecked, isOffsetChecked }.Count(b => b);

            // Update the main ColorWheelsItemToggle state based on the count
            bool isColorWheelsItemChecked = checkedGroupsCount >= 3;
            // Three or more of four groups checked marks the master as checked. For example, lift,
            // gamma and gain on with offset off gives 3, so checked; any two give 2, so unchecked.
            // Setting the master in code does not raise its Click, so this cannot loop back into
            // ColorWheelsItemToggle_Click.
            SetColorWheelsItemToggleChecked(isColorWheelsItemChecked, "ColorWheelsItem", "ColorWheelsItemToggle");
        }
        /// <summary>
        /// The master toggle is a part of the tree item's control template, not a named field of
        /// this control, so it has to be looked up by name at run time. Every failed lookup ends
        /// the call silently without changing anything.
        /// </summary>
        private void SetColorWheelsItemToggleChecked(bool isChecked, string colorWheelItemName, string toggleButtonName)
        {
            // An empty or null name would make either lookup meaningless, so the method exits
            // early.
            if (string.IsNullOrEmpty(colorWheelItemName) || string.IsNullOrEmpty(toggleButtonName))
            {
                // Return if the item name is not set
                return;
            }

            // Get the TreeViewItem by name
            var colorWheelItem = TreeView.FindName(colorWheelItemName) as TreeViewItem;

            if (colorWheelItem != null)
            {
                // An item that has never been shown, for example under a collapsed parent, may not
                // have built its template yet. ApplyTemplate builds it so the template lookup
                // below can find the toggle.
                colorWheelItem.ApplyTemplate(); // Ensure the template has been applied

                // Find the ToggleButton using the name passed as parameter
                var colorWheelItemToggle = colorWheelItem.Template.FindName(toggleButtonName, colorWheelItem) as ToggleButton;
                // A template without a ToggleButton of that name leaves the state unchanged.
                if (colorWheelItemToggle != null)
                {
                    colorWheelItemToggle.IsChecked = isChecked;
                }
            }
        }

        // Log Wheel Group Items
        // -------------------------------------------------

        // Toggle button click handler for Shadows group
        internal void m_ShadowsGroupToggle_Click(object sender, RoutedEventArgs e)
        {
            // Same wheel-or-sliders swap as the standard groups: unchecked or null shows the log
            // wheel, checked shows its sliders.
            if (!m_ShadowsGroupToggle.IsChecked.GetValueOrDefault())
            {
                ColorGrading_View.Instance.ColorWheel_Shadows.Visibility = Visibility.Visible;
                ColorGrading_View.Instance.ColorWheel_Shadows_Sliders.Visibility = Visibility.Collapsed;
            }
            else
            {
                ColorGrading_View.Instance.ColorWheel_Shadows.Visibility = Visibility.Collapsed;
                ColorGrading_View.Instance.ColorWheel_Shadows_Sliders.Visibility = Visibility.Visible;
            }
            
            // Recomputes the log-wheel master toggle rather than the standard one, so the two sets
            // of groups are tracked separately.
            SwitchMasterSlider_RLColorWheels();
        }

        // Toggle button click handler for Midtones group
        internal void m_MidtonesGroupToggle_Click(object sender, RoutedEventArgs e)
        {
            if (!m_MidtonesGroupToggle.IsChecked.GetValueOrDefault())
            {
                ColorGrading_View.Instance.ColorWheel_Midtones.Visibility = Visibility.Visible;
                ColorGrading_View.Instance.ColorWheel_Midtones_Sliders.Visibility = Visibility.Collapsed;
            }
            else
            {
                ColorGrading_View.Instance.ColorWheel_Midtones.Visibility = Visibility.Collapsed;
                ColorGrading_View.Instance.ColorWheel_Midtones_Sliders.Visibility = Visibility.Visible;
            }

            SwitchMasterSlider_RLColorWheels();
        }

        // Toggle button click handler for Highlights group
        internal void m_HighlightsGroupToggle_Click(object sender, RoutedEventArgs e)
        {
            if (!m_HighlightsGroupToggle.IsChecked.GetValueOrDefault())
            {
                ColorGrading_View.Instance.ColorWheel_Highlights.Visibility = Visibility.Visible;
                ColorGrading_View.Instance.ColorWheel_Highlights_Sliders.Visibility = Visibility.Collapsed;
            }
            else
            {
                ColorGrading_View.Instance.ColorWheel_Highlights.Visibility = Visibility.Collapsed;
                ColorGrading_View.Instance.ColorWheel_Highlights_Sliders.Visibility = Visibility.Visible;
            }

            SwitchMasterSlider_RLColorWheels();
        }

        // Toggle button click handler for Log_Offset group
        internal void m_Log_OffsetGroupToggle_Click(object sender, RoutedEventArgs e)
        {
            if (!m_Log_OffsetGroupToggle.IsChecked.GetValueOrDefault())
            {
                ColorGrading_View.Instance.ColorWheel_Log_Offset.Visibility = Visibility.Visible;
                ColorGrading_View.Instance.ColorWheel_Log_Offset_Sliders.Visibility = Visibility.Collapsed;
            }
            else
            {
                ColorGrading_View.Instance.ColorWheel_Log_Offset.Visibility = Visibility.Collapsed;
                ColorGrading_View.Instance.ColorWheel_Log_Offset_Sliders.Visibility = Visibility.Visible;
            }

            SwitchMasterSlider_RLColorWheels();
        }

        // Logic
        // -------------------------------------------------

        // Toggle Button click event handler for TreeViewItem
        private void RLColorWheelsItemToggle_Click(object sender, RoutedEventArgs e)
        {
            // Check if the initialization is complete before executing the logic
            if (ColorGrading_View.Instance.blockEventsBeforeInitialization)
            {
                return;
            }

            // Mirrors ColorWheelsItemToggle_Click for the log-wheel groups. The target state is
            // captured once and each group handler is called directly because a change made in
            // code does not raise Click.
            if (sender is ToggleButton toggleButton)
            {
                // Check individual toggle buttons against the state of RLColorWheelsItemToggle
                bool isChecked = toggleButton.IsChecked.Value;

                // Check and set Shadows toggle button
                if (m_ShadowsGroupToggle.IsChecked != isChecked)
                {
                    m_ShadowsGroupToggle.IsChecked = isChecked;
                    m_ShadowsGroupToggle_Click(m_ShadowsGroupToggle, null);
                }

                // Check and set Midtones toggle button
                if (m_MidtonesGroupToggle.IsChecked != isChecked)
                {
                    m_MidtonesGroupToggle.IsChecked = isChecked;
                    m_MidtonesGroupToggle_Click(m_MidtonesGroupToggle, null);
                }

                // Check and set Highlights toggle button
                if (m_HighlightsGroupToggle.IsChecked != isChecked)
                {
                    m_HighlightsGroupToggle.IsChecked = isChecked;
                    m_HighlightsGroupToggle_Click(m_HighlightsGroupToggle, null);
                }

                // Check and set Log_Offset toggle button
                if (m_Log_OffsetGroupToggle.IsChecked != isChecked)
                {
                    m_Log_OffsetGroupToggle.IsChecked = isChecked;
                    m_Log_OffsetGroupToggle_Click(m_Log_OffsetGroupToggle, null);
                }
            }
        }

        /// <summary>
        /// Same three-of-four rule as SwitchMasterSlider_ColorWheels, applied to the shadows,
        /// midtones, highlights and log offset toggles and written to the RL tree item's template
        /// toggle.
        /// </summary>
        public void SwitchMasterSlider_RLColorWheels()
        {
            // Check if the initialization is complete before executing the logic
            if (ColorGrading_View.Instance.blockEventsBeforeInitialization)
            {
                return;
            }

            // Retrieve the checked states of individual toggle buttons
            bool isShadowsChecked = m_ShadowsGroupToggle.IsChecked.Value;
            bool isMidtonesChecked = m_MidtonesGroupToggle.IsChecked.Value;
            bool isHighlightsChecked = m_HighlightsGroupToggle.IsChecked.Value;
            bool isLog_OffsetChecked = m_Log_OffsetGroupToggle.IsChecked.Value;

            // Count of toggled slider groups
            int checkedGroupsCount = new[] { isShadowsChecked, isMidtonesChecked, isHighlightsChecked, isLog_OffsetChecked }.Count(b => b);

            // Update the main RLColorWheelsItemToggle state based on the count
            bool isColorWheelsItemChecked = checkedGroupsCount >= 3;
            SetColorWheelsItemToggleChecked(isColorWheelsItemChecked, "RLColorWheelsItem", "RLColorWheelsItemToggle");
        }


        /// <summary>
        /// Reruns the whole selection logic so PinnedPages sees the new toggle state and rebuilds
        /// the pinned curves area for the current view.
        /// </summary>
        private void m_ColorCurvesItemToggle_Click(object sender, RoutedEventArgs e)
        {
            ShowPanels();
        }

        /// <summary>
        /// Same as the color-curves toggle: the full rebuild picks the layout from both toggles
        /// together.
        /// </summary>
        private void m_HSLCurvesItemToggle_Click(object sender, RoutedEventArgs e)
        {
            ShowPanels();
        }

        private void PinnedPages()
        {
            // Uses the root grid's size, not the scroll viewer's, to decide where the pinned
            // curves go.
            double RootGridWidth = ColorGrading_View.Instance.RootGrid.ActualWidth;
            double RootGridHeight = ColorGrading_View.Instance.RootGrid.ActualHeight;
            // Vertical unless the root grid is more than twice as wide as it is tall. For example,
            // 1600×700 gives 1600 > 1400, so Horizontal, while 1200×700 stays Vertical.
            var distribution = PinnedPageDistribution.Vertical;

            // Check conditions using ActualWidth and ActualHeight
            if (RootGridWidth > RootGridHeight * 2)
            {
                distribution = PinnedPageDistribution.Horizontal;
            }

            // Show Curves Panels if Toggle is Checked
            //--------------------------------------------
            if (m_ColorCurvesItemToggle.IsChecked == true && m_HSLCurvesItemToggle.IsChecked == false)
            {
                // Only color curves toggled: the curves page is pinned beside or below the scroll
                // viewer, and the single grid spans the whole curves area.
                DistributePinnedPages(
                    distribution
                );
                ShowCurves(
                Visibility.Visible,
                Visibility.Visible,
                Visibility.Collapsed
                );

                DistributeCurves(
                    false,
                    ColorGrading_View.Instance.Grid_Color_Curves,
                    ColorGrading_View.Instance.Grid_HSL_Curves
                );
            }
            else if (m_ColorCurvesItemToggle.IsChecked == false && m_HSLCurvesItemToggle.IsChecked == true)
            {
                DistributePinnedPages(
                    distribution
                );
                ShowCurves(
                Visibility.Visible,
                Visibility.Collapsed,
                Visibility.Visible
                );

                DistributeCurves(
                    false,
                    ColorGrading_View.Instance.Grid_Color_Curves,
                    ColorGrading_View.Instance.Grid_HSL_Curves
                );
            }
            else if (m_ColorCurvesItemToggle.IsChecked == true && m_HSLCurvesItemToggle.IsChecked == true)
            {
                // Both toggles on: both grids are shown and multiPage lets DistributeCurves choose
                // side-by-side or stacked from CurvesPage's aspect ratio.
                DistributePinnedPages(
                    distribution
                );
                ShowCurves(
                Visibility.Visible,
                Visibility.Visible,
                Visibility.Visible
                );

                DistributeCurves(
                    true,
                    ColorGrading_View.Instance.Grid_Color_Curves,
                    ColorGrading_View.Instance.Grid_HSL_Curves
                );
            }
            else if (m_ColorCurvesItemToggle.IsChecked == false && m_HSLCurvesItemToggle.IsChecked == false)
            {
                // Both toggles off: Default gives the scroll viewer its full area again and the
                // curves page stays hidden. The comparisons use == true and == false, so a null
                // toggle state matches none of the four branches and leaves the reset from
                // ShowPanels in place.
                DistributePinnedPages(
                    PinnedPageDistribution.Default
                );
                ShowCurves(
                Visibility.Collapsed,
                Visibility.Collapsed,
                Visibility.Collapsed
                );

                DistributeCurves(
                    true,
                    ColorGrading_View.Instance.Grid_Color_Curves,
                    ColorGrading_View.Instance.Grid_HSL_Curves
                );
            }
        }

        // Distribute to multiple pages layout
        private void DistributePinnedPages(PinnedPageDistribution Distribution)
        {
            // Horizontal configuration
            if (Distribution == PinnedPageDistribution.Horizontal)
            {
                // Horizontal: the scroll viewer takes one column across all three rows, and the
                // curves page sits in column 3 across the same rows. Grid_Threshold gets the same
                // row span as the scroll viewer so the two stay aligned.
                ColorGrading_View.Instance.PinnedSplitterPageH.Visibility = Visibility.Visible;
                ColorGrading_View.Instance.PinnedSplitterPageV.Visibility = Visibility.Collapsed;
                Grid.SetColumnSpan(ColorGrading_View.Instance.RootScrollViewer, 1);
                Grid.SetColumn(ColorGrading_View.Instance.CurvesPage, 3);
                Grid.SetColumnSpan(ColorGrading_View.Instance.CurvesPage, 1);
                Grid.SetRowSpan(ColorGrading_View.Instance.Grid_Threshold, 3);
                Grid.SetRowSpan(ColorGrading_View.Instance.RootScrollViewer, 3);
                Grid.SetRow(ColorGrading_View.Instance.CurvesPage, 0);
                Grid.SetRowSpan(ColorGrading_View.Instance.CurvesPage, 3);
            }
            // Vertical configuration
            if (Distribution == PinnedPageDistribution.Vertical)
            {
                // Vertical: the scroll viewer spans three columns in a single row, and the curves
                // page moves to row 2 across all four columns, below the vertical splitter.
                ColorGrading_View.Instance.PinnedSplitterPageH.Visibility = Visibility.Collapsed;
                ColorGrading_View.Instance.PinnedSplitterPageV.Visibility = Visibility.Visible;
                Grid.SetColumnSpan(ColorGrading_View.Instance.RootScrollViewer, 3);
                Grid.SetColumn(ColorGrading_View.Instance.CurvesPage, 0);
                Grid.SetColumnSpan(ColorGrading_View.Instance.CurvesPage, 4);
                Grid.SetRowSpan(ColorGrading_View.Instance.Grid_Threshold, 1);
                Grid.SetRowSpan(ColorGrading_View.Instance.RootScrollViewer, 1);
                Grid.SetRow(ColorGrading_View.Instance.CurvesPage, 2);
                Grid.SetRowSpan(ColorGrading_View.Instance.CurvesPage, 1);
            }
            // Collapsed and Default configuration
            if (Distribution == PinnedPageDistribution.Default)
            {
                // Default: both splitters hidden, the scroll viewer back to three columns and
                // three rows, and the curves page covering every cell. The two overlap, which is
                // why the curves-only views collapse the scroll viewer before using this mode.
                ColorGrading_View.Instance.PinnedSplitterPageH.Visibility = Visibility.Collapsed;
                ColorGrading_View.Instance.PinnedSplitterPageV.Visibility = Visibility.Collapsed;
                Grid.SetColumnSpan(ColorGrading_View.Instance.RootScrollViewer, 3);
                Grid.SetColumn(ColorGrading_View.Instance.CurvesPage, 0);
                Grid.SetColumnSpan(ColorGrading_View.Instance.CurvesPage, 4);
                Grid.SetRowSpan(ColorGrading_View.Instance.Grid_Threshold, 3);
                Grid.SetRowSpan(ColorGrading_View.Instance.RootScrollViewer, 3);
                Grid.SetRow(ColorGrading_View.Instance.CurvesPage, 0);
                Grid.SetRowSpan(ColorGrading_View.Instance.CurvesPage, 3);
            }
        }

        /// <summary>
        /// Layout modes for the pinned curves page. Each mode is handled by its own if block in
        /// DistributePinnedPages, so a value outside these three changes nothing there.
        /// </summary>
        public enum PinnedPageDistribution
        {
            /// <summary>
            /// First member, so it is also the enum's default value.
            /// </summary>
            Default,
            Vertical,
            Horizontal
        }

        /// <summary>
        /// Selects the tree item stored under a view number, for example to restore a saved
        /// Preferences.SelectedViewIndex. Numbers 21 to 255 have no entry and leave the selection
        /// and layout untouched.
        /// </summary>
        public void SelectItemByIndex(byte selectedViewIndex)
        {
            // Keys must match the numbers ShowPanels writes for each item; a change on one side
            // without the other would restore the wrong view. The table is rebuilt on every call.
            var actions = new Dictionary<byte, Action>
            {
                { 0, () => LUTsItem.IsSelected = true },
                { 1, () => InputLUTItem.IsSelected = true },
                { 2, () => OutputLUTItem.IsSelected = true },
                { 3, () => ColorWheelsItem.IsSelected = true },
                { 4, () => LiftItem.IsSelected = true },
                { 5, () => GammaItem.IsSelected = true },
                { 6, () => GainItem.IsSelected = true },
                { 7, () => OffsetItem.IsSelected = true },
                { 8, () => RLColorWheelsItem.IsSelected = true },
                { 9, () => RLShadowsItem.IsSelected = true },
                { 10, () => RLMidtonesItem.IsSelected = true },
                { 11, () => RLHighlightsItem.IsSelected = true },
                { 12, () => RLOffsetItem.IsSelected = true },
                { 13, () => UtilitiesItem.IsSelected = true },
                { 14, () => LevelsItem.IsSelected = true },
                { 15, () => ToneItem.IsSelected = true },
                { 16, () => WhiteBalanceItem.IsSelected = true },
                { 17, () => HSLItem.IsSelected = true },
                { 18, () => CurvesItem.IsSelected = true },
                { 19, () => ColorCurvesItem.IsSelected = true },
                { 20, () => HSLCurvesItem.IsSelected = true }
            };

            if (actions.TryGetValue(selectedViewIndex, out var action))
            {
                action();
                // Setting IsSelected raises the tree's selection event only when the selection
                // actually changes, and that handler does nothing before the control is loaded.
                // This explicit call makes the layout run in both of those cases. When the event
                // does fire, the layout runs twice.
                ShowPanels();
            }
        }
    }
}
