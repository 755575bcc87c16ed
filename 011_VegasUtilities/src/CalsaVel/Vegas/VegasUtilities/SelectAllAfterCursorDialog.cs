/*
 * Asks the user how to select everything after the cursor: across all tracks or only selected
 * ones, whether to split, and which grouping mode to use. The constructor builds the controls,
 * colors and localized text, then sets the starting choices. Results are exposed through read-only
 * properties that the caller reads after the window closes. Only the OK handler copies the choices
 * into the backing fields, so after Cancel or closing the window every property stays false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CalsaVel.RaldaVo.Skins;

namespace CalsaVel.Vegas.VegasUtilities
{
    public partial class SelectAllAfterCursorDialog : Window
    {
        #region UIColors
        public Brush NormalColor { get; set; }
        public Brush HoverColor { get; set; }
        public Brush PressColor { get; set; }
        public Brush TextColor { get; set; }
        public Brush SelectedColor { get; set; }
        public Brush HighlightTextColor { get; set; }
        public Brush GrayTextColor { get; set; }
        public Brush BorderLineColor { get; set; }
        public Brush BackgroundColor { get; set; }
        #endregion UIColors

        Vegas m_Vegas;
        private bool m_split;
        private bool m_allTracks;
        private bool m_oldGrouping;
        /// <summary>
        /// Set only by OK; it stays false after Cancel or closing the window, which tells the
        /// caller to ignore the other values.
        /// </summary>
        private bool m_okay;

        public bool Split { get { return m_split; } }
        public bool AllTracks { get { return m_allTracks; } }
        public bool OldGrouping { get { return m_oldGrouping; } }
        public bool Okay { get { return m_okay; } }

        public SelectAllAfterCursorDialog(Vegas vegas)
        {
            try
            {
                m_Vegas = vegas;

                InitializeComponent();

                SetupSkins();

                SetupStrings();

                // Starting choices are all tracks and the old grouping option.
                m_allTracksButton.IsChecked = true;
                m_oldGroup.IsChecked = true;
            }
            catch (Exception ex)
            {
                // Failures are logged but not rethrown, so construction still completes and the
                // dialog is returned to the caller.
                m_Vegas.LogEvent("SelectAllAfterCursorDialog Init Failed: " + ex.Message);
            }
        }

        Color GetWPFColor(System.Drawing.Color c)
        {
            return Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        private void SetupSkins()
        {
            BackgroundColor = new SolidColorBrush(GetWPFColor(Skins.Colors.ControlLightLight));
            NormalColor = new SolidColorBrush(GetWPFColor(Skins.Colors.ControlLight));
            HoverColor = new SolidColorBrush(GetWPFColor(Skins.Colors.ControlDark));
            PressColor = new SolidColorBrush(GetWPFColor(Skins.Colors.ControlDarkDark));
            TextColor = new SolidColorBrush(GetWPFColor(Skins.Colors.WindowText));
            SelectedColor = new SolidColorBrush(GetWPFColor(Skins.Colors.Highlight));
            HighlightTextColor = new SolidColorBrush(GetWPFColor(Skins.Colors.HighlightText));
            GrayTextColor = new SolidColorBrush(GetWPFColor(Skins.Colors.GrayText));
            BorderLineColor = new SolidColorBrush(GetWPFColor(Skins.Colors.Background));
            Background = HoverColor;

            // Sections alternate colors: the first, intermediate and third use HoverColor, the
            // second uses the lighter BackgroundColor, and each dividing line matches its section.
            m_firstPanel.Background = m_thirdPanel.Background = m_intermediatePanel.Background = HoverColor;
            m_firstLine.Fill = m_thirdLine.Fill = HoverColor;

            m_secondPanel.Background = BackgroundColor;
            m_secondLine.Fill = BackgroundColor;
        }

        public static string LRZ(string id) { return Vegas.LRZ(string.Format("VegasUtilities.{0}", id)); }
        private void SetupStrings()
        {
            Title = LRZ("SAAC.Title");
            m_forWhatLabel.Content = LRZ("SAAC.ForWhat");
            m_allTracksButton.Content = LRZ("SAAC.AllTrack");
            m_selectedTracksButton.Content = LRZ("SAAC.SelectedTracks");

            m_groupingOptionsLabel.Content = LRZ("SAAC.Split");
            m_oldGroup.Content = LRZ("SAAC.VEGASGrouping");
            m_newGroup.Content = LRZ("SAAC.NewGrouping");

            m_okButton.Content = LRZ("Button.ok");
            m_cancelButton.Content = LRZ("Button.cancel");
            m_splitCheckBox.Content = LRZ("SAAC.Split");
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            m_okay = true;
            // IsChecked is nullable, so an indeterminate (null) state counts as false.
            m_split = m_splitCheckBox.IsChecked ?? false;
            m_allTracks = m_allTracksButton.IsChecked ?? false;
            m_oldGrouping = m_oldGroup.IsChecked ?? false;

            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
