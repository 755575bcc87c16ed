/*
 * Shows a name-entry confirmation dialog whose text box keeps only characters that
 * VegasUtilities.UtilityMethods.IsValidFileName accepts. The preview handler checks typed
 * characters and rejects them before they reach the box. The text-changed handler checks the whole
 * text and replaces it with the result of FixInvalidFileName. Both handlers share one warning
 * popup and one auto-close timer through m_PopupAutoCloseTimer and m_PopupAutoCloseStartTime, and
 * CloseFilenamePopup hides the popup and stops that timer. Colors and the close icon come from the
 * skin colors and m_Vegas's interface settings, read when the window is built.
 */
using CalsaVel.Vegas;
using System;
using System.Windows;

namespace CalsaVel.Vegas.HubExplorer
{
    using Skins = CalsaVel.RaldaVo.Skins;

    /// <summary>
    /// a simple 2-button Yes/No popup that also supports editing a filename as text input
    /// </summary>
    public partial class HubCollectionWindow : Window
    {
        /// <summary>
        /// Read by the close-icon getters for interface style and scale factor.
        /// </summary>
        private Vegas m_Vegas;
        private bool _confirmed = false;
        /// <summary>
        /// Created on the first warning and set back to null by CloseFilenamePopup, so null means
        /// no auto-close countdown is running.
        /// </summary>
        System.Windows.Threading.DispatcherTimer m_PopupAutoCloseTimer = null;
        /// <summary>
        /// Ten seconds; the popup closes once more than this has passed since the last warning.
        /// </summary>
        private TimeSpan m_PopupAutoCloseTimeSpan = new TimeSpan(0, 0, 10);
        /// <summary>
        /// Reset to the current time on every warning, so repeated invalid input keeps the popup
        /// open longer.
        /// </summary>
        private DateTime m_PopupAutoCloseStartTime = DateTime.MinValue;

        // color properties
        public System.Windows.Media.Brush NormalColor { get; set; }
        public System.Windows.Media.Brush HoverColor { get; set; }
        public System.Windows.Media.Brush TextColor { get; set; }
        public System.Windows.Media.Brush GrayTextColor { get; set; }
        public System.Windows.Media.Brush ColorBG { get; set; }
        public System.Windows.Media.Brush ColorD { get; set; }
        public System.Windows.Media.Brush ColorM { get; set; }
        public System.Windows.Media.Brush ColorL { get; set; }
        public System.Windows.Media.Brush SelectedColor { get; set; }
        public System.Windows.Media.Brush DisabledColor { get; set; }

        /// <summary>
        /// m_Vegas is assigned first because the markup binds the popup image to ClosePopupOffIcon,
        /// which reads it; InitializeComponent must run before the setup calls, since they write to
        /// controls it creates.
        /// </summary>
        public HubCollectionWindow(Vegas vegas)
        {
            m_Vegas = vegas;
            InitializeComponent();
            SetupDialogStrings();
            SetupSkins();
        }

        /// <summary>
        /// Prefixes the id and returns what Vegas.LRZ gives for that key, so "Button.ok" becomes
        /// "VegasUtilities.Button.ok".
        /// </summary>
        public static string LRZ_VU(string id)
        {
            return Vegas.LRZ(string.Format("VegasUtilities.{0}", id));
        }

        /// <summary>
        /// Same as LRZ_VU but with the "HubExplorer." prefix.
        /// </summary>
        public static string LRZ(string id)
        {
            return Vegas.LRZ(string.Format("HubExplorer.{0}", id));
        }

        public void SetupDialogStrings()
        {
            m_yesButton.Content = LRZ_VU("Button.ok");
            m_noButton.Content = LRZ_VU("Button.cancel");
        }

        /// <summary>
        /// Copies the alpha, red, green and blue channels one to one from the System.Drawing color
        /// into a WPF color.
        /// </summary>
        System.Windows.Media.Color GetWPFColor(System.Drawing.Color c)
        {
            return System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        #region icon resolutions
        // Popup close icons
        public string ClosePopupOnIcon
        {
            // Picks the icon by interface style and scale factor: above 2.0 gives the 4x file,
            // above 1.0 up to 2.0 gives the 2x file, and anything else gives the plain one. A lite
            // interface at 1.5 gives ClosePopupOn_2x_lite.png; every branch overwrites the initial
            // value.
            get
            {
                string icon = "Thumbs/ClosePopupOn_4x_dark.png";
                if (m_Vegas.UIIsLiteInterface())
                {
                    if (m_Vegas.UIScaleFactor() > 2.0) icon = "Thumbs/ClosePopupOn_4x_lite.png";
                    else if (m_Vegas.UIScaleFactor() > 1.0) icon = "Thumbs/ClosePopupOn_2x_lite.png";
                    else icon = "Thumbs/ClosePopupOn_lite.png";
                }
                else
                {
                    if (m_Vegas.UIScaleFactor() > 2.0) icon = "Thumbs/ClosePopupOn_4x_dark.png";
                    else if (m_Vegas.UIScaleFactor() > 1.0) icon = "Thumbs/ClosePopupOn_2x_dark.png";
                    else icon = "Thumbs/ClosePopupOn_dark.png";
                }
                return icon;
            }
        }

        public string ClosePopupOffIcon
        {
            // Same selection as ClosePopupOnIcon, for the image the markup binds into the popup; a
            // dark interface at exactly 1.0 gives ClosePopupOff_dark.png, since 1.0 is not above
            // 1.0.
            get
            {
                string icon = "Thumbs/ClosePopupOff_4x_dark.png";
                if (m_Vegas.UIIsLiteInterface())
                {
                    if (m_Vegas.UIScaleFactor() > 2.0) icon = "Thumbs/ClosePopupOff_4x_lite.png";
                    else if (m_Vegas.UIScaleFactor() > 1.0) icon = "Thumbs/ClosePopupOff_2x_lite.png";
                    else icon = "Thumbs/ClosePopupOff_lite.png";
                }
                else
                {
                    if (m_Vegas.UIScaleFactor() > 2.0) icon = "Thumbs/ClosePopupOff_4x_dark.png";
                    else if (m_Vegas.UIScaleFactor() > 1.0) icon = "Thumbs/ClosePopupOff_2x_dark.png";
                    else icon = "Thumbs/ClosePopupOff_dark.png";
                }
                return icon;
            }
        }

        #endregion icon resolutions
        /// <summary>
        /// Builds brushes from the shared skin colors; the window background is assigned twice and
        /// ends up as ColorBG, the ControlDarkDark color, because the later assignment wins.
        /// </summary>
        private void SetupSkins()
        {
            NormalColor = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Skins.Colors.ControlDark));
            HoverColor = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Skins.Colors.ControlLight));
            TextColor = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Skins.Colors.WindowText));
            GrayTextColor = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Skins.Colors.GrayText));

            Background = NormalColor;

            m_descriptionLabel.Foreground = TextColor;

            ColorL = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Skins.Colors.ControlLightLight));
            ColorM = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Skins.Colors.ControlLight));
            ColorD = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Skins.Colors.ControlDark));
            ColorBG = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Skins.Colors.ControlDarkDark));
            SelectedColor = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Skins.Colors.Highlight));
            DisabledColor = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Skins.Colors.ButtonShadow));
            Background = ColorBG;
        }

        /// <summary>
        /// Reads and writes the text box directly, so the value returned is whatever the filename
        /// handlers left after filtering, and setting it runs the text-changed check.
        /// </summary>
        public string InputText
        {
            get
            {
                return ResponseTextBox.Text;
            }
            set
            {
                ResponseTextBox.Text = value;
            }
        }

        public string LabelText
        {
            get
            {
                return m_descriptionLabel.Text;
            }
            set
            {
                m_descriptionLabel.Text = value;
            }
        }

        public bool Confirmed
        {
            get
            {
                return _confirmed;
            }
            set
            {
                _confirmed = value;
            }
        }

        private void YesClick(object sender, RoutedEventArgs e)
        {
            // make sure we close, even if the XAML-style behavior doesn't work
            DialogResult = true;
            Confirmed = true;
            Close();
        }

        private void NoClick(object sender, RoutedEventArgs e)
        {
            // make sure we close, even if the XAML-style behavior doesn't work
            DialogResult = false;
            Confirmed = false;
            Close();
        }

        private void Window_Close(object sender, System.EventArgs e)
        {
            // if we get closed we want to have the "cancel" behavior
            Confirmed = false;
        }

        /// <summary>
        /// Also serves as the popup image's MouseUp handler and is called with nulls from the text
        /// handlers; it ignores its arguments. Because it stops and clears the timer, the next
        /// warning creates a fresh countdown.
        /// </summary>
        private void CloseFilenamePopup(object sender, RoutedEventArgs e)
        {
            FilenameWarningPopup.IsOpen = false;
            if (m_PopupAutoCloseTimer != null)
            {
                m_PopupAutoCloseTimer.Stop();
                m_PopupAutoCloseTimer = null;
            }
        }

        private void m_responseTextBox_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Skips input that another handler already consumed.
            if (e.Handled)
            {
                return;
            }

            // Enter arrives as a carriage return or line feed; it selects all text and returns
            // before the filename check, so it never raises the warning.
            if (e.Text == "\r" || e.Text == "\n")
            {
                // select all text upon pressing enter/return key
                ResponseTextBox.SelectAll();
                return;
            }

            // live check when typing a filename
            if (!string.IsNullOrEmpty(e.Text))
            {
                // Checks only the newly typed characters, not the whole text; a valid character
                // closes any open warning at once.
                if (global::VegasUtilities.UtilityMethods.IsValidFileName(e.Text))
                {
                    CloseFilenamePopup(null, null);
                }
                else
                {
                    // Offsets the popup from the text box's measured width; a box measured at 250
                    // wide places it 196 to the right.
                    FilenameWarningPopup.HorizontalOffset = ResponseTextBox.DesiredSize.Width - 54;
                    FilenameWarningPopup.IsOpen = true;
                    // need to reset the auto close timer every time we open this "warning popup"
                    m_PopupAutoCloseStartTime = DateTime.Now;
                    // Only one timer exists at a time; later warnings just move the start time
                    // forward while it runs.
                    if (m_PopupAutoCloseTimer == null)
                    {
                        m_PopupAutoCloseTimer = new System.Windows.Threading.DispatcherTimer();
                        // With 500 ms ticks, the popup closes between 10 and 10.5 seconds after
                        // the last warning.
                        m_PopupAutoCloseTimer.Interval = System.TimeSpan.FromMilliseconds(500);
                        m_PopupAutoCloseTimer.Tick += (o,a) =>
                        {
                            // if 10s is passed since the popup was open/updated -> close it
                            if (DateTime.Now - m_PopupAutoCloseStartTime > m_PopupAutoCloseTimeSpan)
                                CloseFilenamePopup(null, null);
                        };
                        m_PopupAutoCloseTimer.Start();
                    }

                    // Marking the input handled keeps the rejected characters out of the text box.
                    e.Handled= true;
                }
            }
        }
        private void m_responseTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (e.Handled)
            {
                return;
            }

            // live check when typing a filename
            var traget = sender as System.Windows.Controls.TextBox;

            // Empty text is never checked, so clearing the box leaves any open popup to the timer
            // or a click.
            if (!string.IsNullOrEmpty(traget.Text))
            {
                // Checks the whole text, catching text that did not pass through the preview
                // handler, such as pasted text or text set through InputText.
                if (global::VegasUtilities.UtilityMethods.IsValidFileName(traget.Text))
                {
                    CloseFilenamePopup(null, null);
                }
                else
                {
                    // some invalid characters were inserted
                    // remove all invalid characters and try again
                    traget.Text = global::VegasUtilities.UtilityMethods.FixInvalidFileName(traget.Text);

                    // Setting Text above raises TextChanged again for the fixed text, and if that
                    // text is valid, the nested call closes the popup; opening the popup only
                    // after the fix keeps the warning visible.
                    FilenameWarningPopup.HorizontalOffset = ResponseTextBox.DesiredSize.Width - 54;
                    FilenameWarningPopup.IsOpen = true;
                    // need to reset the auto close timer every time we open this "warning popup"
                    m_PopupAutoCloseStartTime = DateTime.Now;
                    if (m_PopupAutoCloseTimer == null)
                    {
                        m_PopupAutoCloseTimer = new System.Windows.Threading.DispatcherTimer();
                        m_PopupAutoCloseTimer.Interval = System.TimeSpan.FromMilliseconds(500); // timer ticks twice per seconds
                        m_PopupAutoCloseTimer.Tick += (o, a) =>
                        {
                            // if 10s is passed since the popup was open/updated -> close it
                            if (DateTime.Now - m_PopupAutoCloseStartTime > m_PopupAutoCloseTimeSpan)
                                CloseFilenamePopup(null, null);
                        };
                        m_PopupAutoCloseTimer.Start();
                    }

                    // Stops this TextChanged event from being handled further up the element tree.
                    e.Handled = true;
                }
            }
        }
    }
}
