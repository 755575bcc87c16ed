/*
 * Shows a WPF dialog with up to four radio buttons and OK/Cancel (or Yes/No) buttons, set up
 * entirely from an IInfoDialogArgs object. Both constructors lead into Init, which builds the
 * controls, then fills their text and visibility from the arguments and then builds the skin
 * brushes. When the user clicks a button, its handler writes the outcome (cancel flag, checked
 * radio number, return code) back into that same arguments object and closes the window. The
 * caller therefore reads the result from m_dlgArgs after the dialog closes.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using CalsaVel.RaldaVo.Skins;
using CalsaVel.Vegas;
using System.Windows.Documents;
using System.Diagnostics;

namespace CalsaVel.Vegas.VegasUtilities
{
    public partial class RadioDialog : Window
    {
        private Vegas m_Vegas;
        public IInfoDialogArgs m_dlgArgs;    // got to be public so can get at it from parent

        public RadioDialog(Vegas vegas, IInfoDialogArgs dlgArgs)
        {
            Init( vegas, dlgArgs );
        }

        /// <summary>
        /// Convenience overload that packs the loose options into a new InfoDialogArgs; Radio4Text,
        /// OkText, Title and Description keep whatever values a new InfoDialogArgs holds.
        /// </summary>
        public RadioDialog(Vegas vegas, bool showCancel = false, bool yesOrNo = false,
            string radio1Text = "", string radio2Text = "", string radio3Text = "")
        {
            IInfoDialogArgs dlgArgs = new InfoDialogArgs();

            dlgArgs.ShowCancelNo = showCancel;
            dlgArgs.IsYesOrNo = yesOrNo;
            dlgArgs.Radio1Text = radio1Text;
            dlgArgs.Radio2Text = radio2Text;
            dlgArgs.Radio3Text = radio3Text;

            Init( vegas, dlgArgs );
        }


        private void Init(Vegas vegas, IInfoDialogArgs dlgArgs)
        {
            try
            {
                m_Vegas = vegas;
                m_dlgArgs = dlgArgs != null ? dlgArgs : new InfoDialogArgs();     // in case a null was passed in


                // InitializeComponent has to run first, because SetupDialogStrings writes to the
                // controls it creates.
                InitializeComponent();

                SetupDialogStrings();
                SetupSkins();

            }
            catch (Exception ex)
            {
                // Logs the failure through the host and rethrows, so the caller still receives the
                // exception.
                m_Vegas.LogEvent("RadioDialog Init Failed: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Prefixes the id before lookup, so "Button.ok" becomes "VegasUtilities.Button.ok".
        /// </summary>
        public static string LRZ(string id) { return Vegas.LRZ(string.Format("VegasUtilities.{0}", id)); }
        public void SetupDialogStrings()
        {
            // Yes/No mode takes priority over any custom OK text; otherwise an empty OkText falls
            // back to the localized OK label.
            m_okButton.Content = m_dlgArgs.IsYesOrNo   ? LRZ("Button.yes") :
                                 m_dlgArgs.OkText == "" ? LRZ("Button.ok") :
                                                          m_dlgArgs.OkText;

            m_cancelButton.Content = m_dlgArgs.IsYesOrNo ? LRZ("Button.no") : LRZ("Button.cancel");
            
            m_cancelButton.Visibility = m_dlgArgs.ShowCancelNo ? Visibility.Visible : Visibility.Collapsed;

            m_radio1.Content = m_dlgArgs.Radio1Text;
            m_radio2.Content = m_dlgArgs.Radio2Text;

            // Radios 3 and 4 are collapsed when their text is empty, so a two-choice dialog shows
            // only two options, while radios 1 and 2 are always shown.
            if (m_dlgArgs.Radio3Text.Length > 0)
                m_radio3.Content = m_dlgArgs.Radio3Text;
            else
                m_radio3.Visibility = System.Windows.Visibility.Collapsed;

            if (m_dlgArgs.Radio4Text.Length > 0)
                m_radio4.Content = m_dlgArgs.Radio4Text;
            else
                m_radio4.Visibility = System.Windows.Visibility.Collapsed;

            // Radio 1 starts checked, so OK reports 1 unless the user picks another option.
            m_radio1.IsChecked = true;

            m_descriptionLabel.Text = m_dlgArgs.Description;

            Title = m_dlgArgs.Title;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // this is required, and it has to be set in code here.
            // In xaml, this works (executes), but Tab has no effect
            m_okButton.Focus();
        }

        private void Handle_LinkClick(object sender, RoutedEventArgs e)
        {
            Hyperlink hl = (Hyperlink)sender;
            char[] chars = { ',', '.', '。' };
            // Strips trailing commas, periods and ideographic full stops that sentence punctuation
            // can leave on the link, so ".../page.," becomes ".../page".
            string navigateUri = hl.NavigateUri.ToString().TrimEnd(chars);

            Process.Start(new ProcessStartInfo(navigateUri));

            // Marking the event handled stops it from routing further up the element tree.
            e.Handled = true;
        }

        Color GetWPFColor(System.Drawing.Color c)
        {
            // Copies the alpha, red, green and blue channels one to one from the System.Drawing
            // color.
            return Color.FromArgb(c.A, c.R, c.G, c.B);
        }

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

        /// <summary>
        /// Maps the shared skin palette onto WPF brushes; the window background uses HoverColor,
        /// which is the skin's ControlDark.
        /// </summary>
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
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            m_dlgArgs.WasCancelled    = false;
            // Reports success as not cancelled, the 1 to 4 number of the checked radio, and Yes in
            // both enum and integer form.
            m_dlgArgs.SelectionInt    = FindCheckedRadio();
            m_dlgArgs.ReturnCode      = DialogReturnType.Yes;
            m_dlgArgs.ReturnCodeInt   = (int)DialogReturnType.Yes;
            
            Close();
        }

        private int FindCheckedRadio()
        {
            if ( m_radio1.IsChecked == true) return 1;
            if ( m_radio2.IsChecked == true) return 2;
            if (m_radio3.IsChecked  == true) return 3;
            if (m_radio4.IsChecked  == true) return 4;

            // Zero means no radio button is checked.
            return 0;
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            // Cancel always reports selection 0 and No, whichever radio is checked.
            m_dlgArgs.WasCancelled    = true;
            m_dlgArgs.SelectionInt    = 0;
            m_dlgArgs.ReturnCode      = DialogReturnType.No;
            m_dlgArgs.ReturnCodeInt   = (int)DialogReturnType.No;
            Close();
        }
    }
}
