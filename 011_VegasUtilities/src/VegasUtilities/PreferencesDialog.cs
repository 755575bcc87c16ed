/*
 * Shows preference entries from a config object in a WPF data grid, lets the user filter them by
 * name and edit their values, and passes the outcome back through that config. The constructor
 * colors the window from the host skin, sets localized labels, and binds the grid to the config's
 * list; typing in the search box reruns the filter and refreshes the grid. Ending a cell edit
 * enables Apply, which hands the config to the host, while OK and Cancel only set the config's
 * CancelDlg flag and close. Boolean cells are detected when an edit begins so that the end-edit
 * handler can normalize typed text to TRUE or FALSE.
 */
using CalsaVel.Vegas;
using CalsaVel.RaldaVo.Skins;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Diagnostics;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Linq;
                      
namespace VegasUtilities
{
    public partial class PreferencesDialog : Window
    {
        private Vegas m_vegas;
        PreferenceDialogConfig m_config;
        /// <summary>
        /// The same list is the grid's ItemsSource, so Visible flags set by FilterPrefs act
        /// directly on the rows the grid shows.
        /// </summary>
        List<PreferenceEntry> m_data;       // Local data so GUI changes can be detected

        public PreferencesDialog(Vegas vegas, IPreferenceDialogConfig config)
        {
            try
            {
                // This switch is static, so it quiets data binding trace output for the whole
                // process, not only this window.
                PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Critical;
                m_vegas = vegas;
                InitializeComponent();
                SetupSkins();
                SetupStrings();

                // Populate filtered grid
                m_config = (PreferenceDialogConfig)config;
                if (null != m_config)
                {
                    m_data = m_config.GetItems();
                    m_grid.ItemsSource = m_data;
                }

                m_searchField.Focus();      // Set focus for the search box
            }

            catch (Exception exc)
            {
                m_vegas.LogEvent("PreferencesDialog Init Failed: " + exc.Message);
            }
        }

        /// <summary>
        /// Only entries with IsInternal set can become visible; all others are hidden even when the
        /// search text is empty. Example: "gpu" becomes "GPU" and matches an entry whose
        /// upper-cased name contains it.
        /// </summary>
        private void FilterPrefs(string strToFilterOn)       // Updates visibility of preferences based on input using a case insensitive search
        {
            if (m_data == null)
            {
                return;
            }

            string strToCompareTo = strToFilterOn.ToUpper();
                                    
            foreach (PreferenceEntry pf in m_data)
            {
                if(pf.IsInternal)
                {
                    if (strToCompareTo == "" || pf.Name.ToUpper().Contains(strToCompareTo))     // if the search field is empty, we just show all preferences
                    {
                        pf.Visible = true;
                        continue;
                    }
                } 

                pf.Visible = false;
            }
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Dispatcher processing is suspended while the Visible flags change, and Refresh runs
            // only after the block is disposed, so the grid re-reads the list once.
            using (DispatcherProcessingDisabled dispatcher = this.Dispatcher.DisableProcessing())
            {
                FilterPrefs(m_searchField.Text);
            }

            m_grid.Items.Refresh();
        }

        #region Colors

        private Color GetWPFColor(System.Drawing.Color c)
        {
            return Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        public Brush ColorBG { get; set; }
        public Brush ColorD { get; set; }
        public Brush ColorM { get; set; }
        public Brush ColorL { get; set; }
        public Brush TextColor { get; set; }
        public Brush SelectedColor { get; set; }
        public Brush GrayTextColor { get; set; }
        public Brush DisabledColor { get; set; }                // Color used to make disabled buttons appear dimmed

        /// <summary>
        /// With no host object the interface type stays Dark; the scrollbar brushes are stored as
        /// window resources under fixed keys so resource lookups by those names pick up the skin.
        /// </summary>
        private void SetupSkins()
        {
            InterfaceType interfaceType = InterfaceType.Dark;   // assume dark

            if (null != m_vegas)
            {
                m_vegas.GetInterfaceType(out interfaceType);
            }

            ColorL = new SolidColorBrush(GetWPFColor(Skins.Colors.ControlLightLight));
            ColorM = new SolidColorBrush(GetWPFColor(Skins.Colors.ControlLight));
            ColorD = new SolidColorBrush(GetWPFColor(Skins.Colors.ControlDark));
            ColorBG = new SolidColorBrush(GetWPFColor(Skins.Colors.ControlDarkDark));
            TextColor = new SolidColorBrush(GetWPFColor(Skins.Colors.WindowText));
            SelectedColor = new SolidColorBrush(GetWPFColor(Skins.Colors.Highlight));
            // Kept unwrapped because it is shifted by the interface-dependent offset below before
            // becoming GrayTextColor.
            Color g = GetWPFColor(Skins.Colors.GrayText);
            DisabledColor = new SolidColorBrush(GetWPFColor(Skins.Colors.ButtonShadow));

            this.Resources["ScrollbarColor"] = ColorM;
            this.Resources["ScrollbarHoverColor"] = ColorL;
            this.Resources["ScrollbarBackgroundColor"] = ColorD;
            this.Resources["ScrollbarForegroundColor"] = ColorD;
            this.Resources["ScrollArrowColor"] = TextColor;
           
            byte diff = 0;
            switch (interfaceType)
            {
                case InterfaceType.Dark:
                    diff += 15;
                    break;

                case InterfaceType.Extra:
                    diff += 25;
                    break;

                case InterfaceType.Light:
                    diff -= 15;
                    break;

                case InterfaceType.Lighter:
                    diff -= 5;
                    break;
            }
            // diff is a byte, so subtracting wraps: for Light, diff is 241, and a red of 120 gives
            // (byte)361 = 105, a shift of minus 15. All three channels take the shifted red value,
            // giving a gray; a red near 0 or 255 wraps around.
            g.G = g.B = g.R = (byte)(g.R + diff);
            GrayTextColor = new SolidColorBrush(g);
            
            m_mainGrid.Background = ColorD;
            this.Background = ColorBG;
        }

        #endregion

        #region Localization

        /// <summary>
        /// Prefixes the id, so LRZ("Button.ok") looks up "VegasUtilities.Button.ok".
        /// </summary>
        public static string LRZ(string id)
        {
            return Vegas.LRZ(string.Format("VegasUtilities.{0}", id), null);
        }

        private void SetupStrings()
        {
            this.Title = LRZ("Preferences.MainLabel");
            m_searchLabel.Content = LRZ("Preferences.SearchLabel");
            m_mainLabel.Content = LRZ("Preferences.MainLabel") + ":";
            m_okButton.Content = LRZ("Button.ok");
            m_cancelButton.Content = LRZ("Button.cancel");
            m_applyButton.Content = LRZ("Button.apply");
        }

        #endregion

        #region Event handlers
       
        /// <summary>
        /// Neither OK nor Cancel calls ApplyPreferences; they only record the choice in CancelDlg.
        /// </summary>
        private void M_okButton_Click(object sender, RoutedEventArgs e)
        {
            if(m_config != null) { m_config.CancelDlg = false; }
            Close();
        }

        private void M_cancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (m_config != null) { m_config.CancelDlg = true; }
            Close();
        }

        private void M_applyButton_Click(object sender, RoutedEventArgs e)
        {
            Vegas.COM.ApplyPreferences(m_config);
            // Stays disabled until another cell edit ends and re-enables it.
            m_applyButton.IsEnabled = false;
        }


        /// <summary>
        /// Set when each edit begins and read when it ends, tying the two handlers together.
        /// </summary>
        bool isBooleanCell = false;
        bool isBooleanCellTrue = false;

        /// <summary>
        /// Example: on a cell that held TRUE, "false" becomes FALSE, "tomato" becomes TRUE, and
        /// "yes" falls back to the earlier value, TRUE.
        /// </summary>
        private void M_grid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if(isBooleanCell)       // normalize the boolean text if they get blasted
            {
                var tb = e.EditingElement as TextBox;
                string textVal = tb.Text;
                if (textVal.StartsWith("T") || textVal.StartsWith("t"))
                {
                    tb.Text = "TRUE";
                } else if (textVal.StartsWith("F") || textVal.StartsWith("f"))
                {
                    tb.Text = "FALSE";
                } else
                {
                    if (isBooleanCellTrue) {tb.Text = "TRUE";} else { tb.Text =  "FALSE"; }
                }
            }
            m_applyButton.IsEnabled = true;
        }

        private void M_grid_BeginningEditing(object sender, DataGridBeginningEditEventArgs e)
        {
            var item = m_grid.SelectedItem as PreferenceEntry;
            string textVal = item.Value;

            // The match is case-sensitive, so a cell holding "true" is treated as plain text and
            // not normalized.
            if (textVal == "FALSE" || textVal == "TRUE")
            {
                isBooleanCell = true;
                isBooleanCellTrue = (textVal == "TRUE");
            } else
            {
                isBooleanCell = false;
            }
        }

        #endregion
    }
}
