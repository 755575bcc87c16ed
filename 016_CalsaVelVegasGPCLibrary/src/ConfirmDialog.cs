/*
 * Shows a yes/no confirmation window whose button, checkbox, description and title text come from
 * the host's LRZ string lookup and whose colors come from the current skin. The constructor fills
 * in the strings and brushes after InitializeComponent, because the named controls exist only once
 * it has run. Yes can store a preference that turns off the multi-version warning when the
 * checkbox is ticked. The caller reads the outcome with GetResult after the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CalsaVel.RaldaVo.Skins;

namespace CalsaVel.Vegas.GPCLibrary
{
    /// <summary>
    /// Interaction logic for ConfirmDialog.xaml
    /// </summary>
    public partial class ConfirmDialog : System.Windows.Window
    {
        /// <summary>
        /// Starts true. Window_Close sets it to false, and YesClick sets it back to true after
        /// closing.
        /// </summary>
        private bool result = true;
        private Vegas m_Vegas;
        public ConfirmDialog(Vegas vegas)
        {
            m_Vegas = vegas;
            InitializeComponent();
            SetupDialogStrings();
            SetupSkins();
        }

        /// <summary>
        /// Prefixes the id with "VegasUtilities.", so "Button.yes" is looked up as
        /// "VegasUtilities.Button.yes".
        /// </summary>
        public static String LRZ(String id)
        {
            return Vegas.LRZ(String.Format("VegasUtilities.{0}", id));
        }

        public void SetupDialogStrings()
        {
            // Button text    
            m_yesButton.Content = LRZ("Button.yes");
            m_noButton.Content = LRZ("Button.no");
            m_dontShowAgainCheckbox.Content = LRZ("InfoDlg.DontShowAgain");
            // Calls Vegas.LRZ directly, so this key gets no "VegasUtilities." prefix.
            m_descriptionLabel.Text = Vegas.LRZ("GuidedVideoCreator.AlertDescription");
            this.Title = LRZ("AutoSave.RealTimeWarningTitle");
        }

        System.Windows.Media.Color GetWPFColor(System.Drawing.Color c)
        {
            // Copies the alpha, red, green and blue values unchanged from the GDI+ color into a
            // WPF color.
            return System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B);
        }


        public System.Windows.Media.Brush NormalColor { get; set; }
        public System.Windows.Media.Brush HoverColor { get; set; }

        public System.Windows.Media.Brush PressColor { get; set; }

        public System.Windows.Media.Brush TextColor { get; set; }

        public System.Windows.Media.Brush SelectedColor { get; set; }
        public System.Windows.Media.Brush HighlightTextColor { get; set; }
        public System.Windows.Media.Brush GrayTextColor { get; set; }
        public System.Windows.Media.Brush BorderLineColor { get; set; }
        public System.Windows.Media.Brush BackgroundColor { get; set; }


        private void SetupSkins()
        {
            BackgroundColor = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Colors.ControlLightLight));
            NormalColor = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Colors.ControlLight));
            HoverColor = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Colors.ControlDark));
            PressColor = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Colors.ControlDarkDark));
            TextColor = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Colors.WindowText));
            SelectedColor = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Colors.Highlight));
            HighlightTextColor = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Colors.HighlightText));
            GrayTextColor = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Colors.GrayText));
            BorderLineColor = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Colors.Background));
            // The window background uses the hover brush, which is built from the skin's
            // ControlDark color.
            this.Background = HoverColor;
        }

        public bool GetResult()
        {
            return this.result;
        }
        private void YesClick(object sender, RoutedEventArgs e)
        {
            if (m_dontShowAgainCheckbox.IsChecked == true)
            {
                m_Vegas.SetPreference(TPreferenceBOOLType.ShowMultiVersionWarning, false);
            }
            Close();
            // Because result is assigned after Close(), a false written by Window_Close during
            // closing is overwritten, so Yes reports true.
            this.result = true;
        }
        private void NoClick(object sender, RoutedEventArgs e)
        {
            // Does not set result itself and leaves it to Window_Close.
            Close();
        }

        private void Window_Close(object sender, EventArgs e)
        {
            this.result = false;
        }
    }
}
