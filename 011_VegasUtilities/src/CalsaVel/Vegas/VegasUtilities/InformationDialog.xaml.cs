/*
 * Provides a configurable message window with OK/Yes, Cancel/No, an optional third real Cancel
 * button and an optional "don't show again" checkbox, plus static helpers that stand in for
 * MessageBox. All options and results go through one IInfoDialogArgs object: the constructors fill
 * it, SetupDialogStrings and SetButtonVisibility turn it into captions, visibility and description
 * text, and the click handlers write WasCancelled, DontAskAgain and the return codes back into it
 * before closing. Descriptions that contain http or https words become clickable hyperlinks that
 * open through Process.Start. The window can also be shown after a delay through a one-shot
 * DispatcherTimer, or as a button-less message under a wait cursor.
 */
using CalsaVel.Vegas;
using CalsaVel.RaldaVo.Skins;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CalsaVel.Vegas.VegasUtilities
{

    public partial class InformationDialog : System.Windows.Window
    {
        /// <summary>
        /// Host used only to log a failed Init; the static helpers pass null, and then Init errors
        /// are rethrown instead.
        /// </summary>
        private Vegas m_Vegas;

        /// <summary>
        /// Acts as both input and output; it is public so that the static helpers can set Title and
        /// Description after construction and read WasCancelled once the dialog closes.
        /// </summary>
        public IInfoDialogArgs m_dlgArgs;
        /// <summary>
        /// When true it overrides every button and checkbox option in SetButtonVisibility and hides
        /// them all.
        /// </summary>
        private bool m_KillAllButtonsAndCenterMessage;

        /// <summary>
        /// Null until SetDelayTimer runs; the close handlers check for null before stopping it.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer m_delayTimer;

        /// <summary>
        /// Common initializer for constructor
        /// </summary>
        /// <param name="vegas"></param>
        /// <param name="dlgArgs"></param>
        void Init(Vegas vegas, IInfoDialogArgs dlgArgs)
        {
            try
            {
                m_Vegas = vegas;
                // A null argument object is replaced by a fresh InfoDialogArgs, so every later
                // m_dlgArgs access can skip a null check.
                m_dlgArgs = dlgArgs ?? new InfoDialogArgs();

                // Must come before the setup calls, which use the named XAML controls.
                InitializeComponent();
                SetupDialogStrings();
                SetupSkins();
            }
            catch (Exception ex)
            {
                // With no host to log to, the original exception is rethrown with its stack
                // intact.
                if (m_Vegas == null)
                    throw;
                m_Vegas.LogEvent("InformationDialog Init Failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Cursor restored by ClearCursorAndClose; it defaults to the arrow if DoShowWithWaitCursor
        /// never ran.
        /// </summary>
        System.Windows.Input.Cursor m_previousCursor = Cursors.Arrow;

        /// <summary>
        /// Constructor with explicit argument object
        /// </summary>
        /// <param name="vegas"></param>
        /// <param name="dlgArgs"></param>
        public InformationDialog(Vegas vegas, IInfoDialogArgs dlgArgs)
        {
            Init(vegas, dlgArgs);
        }

        /// <summary>
        /// Additional constructor with
        /// differing parameters with default values (Since arguments
        /// must be specified in contiguous order)
        /// </summary>
        /// <param name="vegas"></param>
        /// <param name="showCancel"></param>
        /// <param name="yesOrNo"></param>
        /// <param name="displayDontAskAgain"></param>
        /// <param name="alternateCheckboxText"></param>
        public InformationDialog(Vegas vegas, 
                                 bool showCancel = false, 
                                 bool yesOrNo = false, 
                                 bool showThreeButtons = false, 
                                 bool displayDontAskAgain = false,
                                 string okText="",
                                 string alternateCheckboxText="",
                                 bool alwaysPreserveShowAgainState=false)
        {
            // Copies each optional parameter into a new argument object, so a call such as (vegas,
            // true, true) gives a Yes/No dialog with every other option off.
            IInfoDialogArgs dlgArgs = new InfoDialogArgs();
            dlgArgs.ShowCancelNo = showCancel;
            dlgArgs.IsYesOrNo = yesOrNo;
            dlgArgs.DisplayDontAskAgain = displayDontAskAgain;
            dlgArgs.OkText = okText;
            dlgArgs.AlternateCheckboxText = alternateCheckboxText;
            dlgArgs.ShowThreeButtons = showThreeButtons;
            dlgArgs.AlwaysPreserveShowAgainState = alwaysPreserveShowAgainState;

            Init(vegas, dlgArgs);
        }

        /// <summary>
        /// The form other parts call, with one more leading flag: when set, the dialog shows its
        /// message centred without buttons (see KillAllButtonsAndCenterMessage).
        /// </summary>
        public InformationDialog(Vegas vegas,
                                 bool killAllButtonsAndCenterMessage,
                                 bool showCancel,
                                 bool yesOrNo,
                                 bool showThreeButtons,
                                 bool displayDontAskAgain,
                                 string okText = "",
                                 string alternateCheckboxText = "",
                                 bool alwaysPreserveShowAgainState = false)
            : this(vegas, showCancel, yesOrNo, showThreeButtons, displayDontAskAgain, okText, alternateCheckboxText, alwaysPreserveShowAgainState)
        {
            // The base constructor has already built the dialog; hiding the buttons is applied
            // afterwards.
            if (killAllButtonsAndCenterMessage)
            {
                KillAllButtonsAndCenterMessage(true);
                // Runs the string and visibility setup again now that the kill flag is set.
                SetupDialogStrings();
            }
        }

        public void KillAllButtonsAndCenterMessage(bool bKill)
        {
            // Stored first, because SetButtonVisibility reads it to collapse every button and the
            // checkbox.
            m_KillAllButtonsAndCenterMessage = bKill;

            SetButtonVisibility();

            m_theStackPanel.VerticalAlignment = VerticalAlignment.Center;
            m_theStackPanel.HorizontalAlignment = HorizontalAlignment.Center;
            m_descriptionLabel.VerticalAlignment = VerticalAlignment.Center;
            m_descriptionLabel.HorizontalAlignment = HorizontalAlignment.Center;

            // With the buttons collapsed, the window shrinks to fit the centred message.
            SizeToContent = SizeToContent.WidthAndHeight;

        }

        public void SetDelayTimer(int millisecs)
        {
            // Each call creates and starts a new timer; the Tick handler stops it, so it fires
            // once.
            m_delayTimer = new System.Windows.Threading.DispatcherTimer();
            m_delayTimer.Tick += new EventHandler(delayTimer_Tick);
            // The millisecond argument goes in the last TimeSpan slot, so 1500 gives an interval
            // of 1.5 seconds.
            m_delayTimer.Interval = new TimeSpan(0, 0, 0, 0, millisecs);
            m_delayTimer.Start();
        }

        public void ShowAfterTimeElapsed(int millisecs)
        {
            // Only starts the timer; the window appears when the first Tick calls Show.
            SetDelayTimer(millisecs);
        }

        private void delayTimer_Tick(object sender, System.EventArgs e)
        {
            // Stopped before Show so the window is not shown again on later ticks.
            m_delayTimer.Stop();
            Show();
        }

        #region Strings

        public static string LRZ(string id)
        {
            // Qualifies the key with "VegasUtilities." before passing it to Vegas.LRZ.
            return Vegas.LRZ(string.Format("VegasUtilities.{0}", id));
        }

        /// <summary>Shows the buttons and the checkbox that the arguments ask for; none while they are killed.</summary>
        private void SetButtonVisibility()
        {
            // OK/Yes is visible in every mode except killed; the other controls also need their
            // own argument flag.
            m_okYesButton.Visibility = m_KillAllButtonsAndCenterMessage ? Visibility.Collapsed : Visibility.Visible;
            // ShowThreeButtons on its own also shows this button, so three-button mode needs no
            // separate ShowCancelNo.
            m_cancelNoButton.Visibility = (m_dlgArgs.ShowCancelNo || m_dlgArgs.ShowThreeButtons) && !m_KillAllButtonsAndCenterMessage ?
                                           Visibility.Visible : Visibility.Collapsed;

            m_dontShowAgainCheckbox.Visibility = m_dlgArgs.DisplayDontAskAgain && !m_KillAllButtonsAndCenterMessage ?
                                           Visibility.Visible : Visibility.Collapsed;

            m_realCancelButton.Visibility = m_dlgArgs.ShowThreeButtons && !m_KillAllButtonsAndCenterMessage ?
                                           Visibility.Visible : Visibility.Collapsed;
        }

        public void SetupDialogStrings()
        {
            // IsYesOrNo takes priority over OkText, and an empty OkText falls back to the
            // localized OK caption.
            m_okYesButton.Content = m_dlgArgs.IsYesOrNo ? LRZ("Button.yes") : (m_dlgArgs.OkText=="") ? LRZ("Button.ok") : m_dlgArgs.OkText;
            m_cancelNoButton.Content = m_dlgArgs.IsYesOrNo ? LRZ("Button.no") : LRZ("Button.cancel");

            // The localized text is set first and is replaced below only when alternate text is
            // given.
            m_dontShowAgainCheckbox.Content = LRZ("InfoDlg.DontShowAgain");

            // Called here so that any later rerun of this method, such as from the static helpers,
            // also reapplies visibility.
            SetButtonVisibility();

            // In three-button mode the Escape key goes to the real Cancel button rather than to
            // No, since No does not count as a cancel there.
            if (m_dlgArgs.ShowThreeButtons)
            {
                m_realCancelButton.Content = LRZ("Button.cancel");
                m_cancelNoButton.IsCancel = false;
                m_realCancelButton.IsCancel = true;
            }
            // AlternateCheckboxText must not be null here; the optional-parameter constructor
            // passes an empty string by default.
            if (m_dlgArgs.AlternateCheckboxText.Length > 0)
            {
                m_dontShowAgainCheckbox.Content = m_dlgArgs.AlternateCheckboxText;
            }

            //concert links to hyperlinks
            string description = m_dlgArgs.Description;
            // The description is rebuilt word by word only if it contains a link; otherwise it is
            // assigned as plain text below.
            if (description.Contains("http://") || description.Contains("https://"))
            {
                // Splits on single spaces and drops empty pieces, so runs of spaces become one
                // space and a trailing space follows the last word.
                string[] parts = description.Trim().Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < parts.Length; ++i)
                {
                    if (parts[i].Contains("http://") || parts[i].Contains("https://"))
                    {
                        // Words that contain a scheme but do not form a valid absolute URI stay
                        // plain text.
                        if (Uri.IsWellFormedUriString(parts[i], UriKind.Absolute))
                        {
                            System.Windows.Documents.Hyperlink hyperlink = new System.Windows.Documents.Hyperlink();
                            hyperlink.NavigateUri = new Uri(parts[i]);
                            // The visible link text drops the scheme, while NavigateUri keeps the
                            // full address.
                            hyperlink.Inlines.Add(parts[i].Replace("http://", "").Replace("https://", ""));
                            hyperlink.Click += new RoutedEventHandler(Handle_LinkClick);
                            m_descriptionLabel.Inlines.Add(hyperlink);

                            // Adds back the separating space that the split removed.
                            m_descriptionLabel.Inlines.Add(" ");
                        }
                        else
                        {
                            m_descriptionLabel.Inlines.Add(parts[i] + " ");
                        }
                    }
                    else
                    {
                        m_descriptionLabel.Inlines.Add(parts[i] + " ");
                    }

                }
            }
            else
            {
                m_descriptionLabel.Text = description;
            }

            // Set on both paths, after the description has been built.
            this.Title = m_dlgArgs.Title;
        }

        private void Handle_LinkClick(object sender, RoutedEventArgs e)
        {
            //navigate to link
            System.Windows.Documents.Hyperlink hyperlink = (System.Windows.Documents.Hyperlink)sender;

            // A link at the end of a sentence keeps its punctuation after the split, so a trailing
            // comma, full stop or ideographic full stop is removed before opening.
            char[] trailingPunctuation = new[] { ',', '.', '。' };
            string url = hyperlink.NavigateUri.ToString().TrimEnd(trailingPunctuation);

            // Gives the trimmed address to Process.Start, so the shell decides which application
            // opens it.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url));
            // Stops the click from being routed to other handlers.
            e.Handled = true;
        }

        #endregion

        #region Skinning

        public System.Windows.Media.Brush ColorBG
        {
            get;
            set;
        }
        public System.Windows.Media.Brush ColorD
        {
            get;
            set;
        }
        public System.Windows.Media.Brush ColorM
        {
            get;
            set;
        }
        public System.Windows.Media.Brush ColorL
        {
            get;
            set;
        }
        public System.Windows.Media.Brush ColorEdge
        {
            get;
            set;
        }
        public System.Windows.Media.Brush ColorHover
        {
            get;
            set;
        }
        public System.Windows.Media.Brush ColorFocus
        {
            get;
            set;
        }
        public System.Windows.Media.Brush ColorText
        {
            get;
            set;
        }
        public System.Windows.Media.Brush ColorTextGrey
        {
            get;
            set;
        }
        public System.Windows.Media.Brush ColorIconOutline
        {
            get;
            set;
        }
        public System.Windows.Media.Brush ColorIconBase
        {
            get;
            set;
        }
        public System.Windows.Media.Brush ColorIconGray
        {
            get;
            set;
        }

        System.Windows.Media.Color GetWPFColor(System.Drawing.Color color)
        {
            // Copies alpha, red, green and blue unchanged from a System.Drawing colour into a WPF
            // colour.
            return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        public void SetupSkins()
        {
            // One SolidColorBrush is built for each skin colour when the window is created; a
            // later skin change has no effect on an open dialog.
            ColorBG = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Colors.ControlDarkDark));
            ColorD = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Colors.ControlDark));
            ColorM = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Colors.ControlLight));
            ColorL = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Colors.ControlLightLight));
            ColorEdge = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Colors.Background));
            ColorHover = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Colors.ButtonHighlight));
            ColorFocus = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Colors.HighlightText));
            ColorText = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Colors.ButtonText));
            ColorTextGrey = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Colors.GrayText));
            ColorIconOutline = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Colors.IconOutline));
            ColorIconBase = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Colors.IconBase));
            ColorIconGray = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Colors.IconGray));

            // The scrollbar keys reuse existing brushes, and ScrollbarBackgroundColor and
            // ScrollbarForegroundColor share ColorD.
            Resources["ColorBG"] = ColorBG;
            Resources["ColorD"] = ColorD;
            Resources["ColorM"] = ColorM;
            Resources["ColorL"] = ColorL;
            Resources["ColorEdge"] = ColorEdge;
            Resources["HoverColor"] = ColorHover;
            Resources["FocusColor"] = ColorFocus;
            Resources["TextColor"] = ColorText;
            Resources["TextColorGrey"] = ColorTextGrey;
            Resources["ScrollbarColor"] = ColorL;
            Resources["ScrollbarHoverColor"] = ColorHover;
            Resources["ScrollbarBackgroundColor"] = ColorD;
            Resources["ScrollbarForegroundColor"] = ColorD;
            Resources["ScrollArrowColor"] = ColorText;
            Resources["IconOutline"] = ColorIconOutline;
            Resources["IconBase"] = ColorIconBase;
            Resources["IconGray"] = ColorIconGray;
        }
        #endregion

        #region Click Handling
        public void DoShowWithWaitCursor()
        {
            // doing this in WPF isn't so straightforward because 
            // apparently there's no way to get/set the cursor for the entire
            // host -- we have to do it for each page
            m_previousCursor = Mouse.OverrideCursor;
            // Mouse.OverrideCursor covers the whole application, so the old value, which may be
            // null, is saved for ClearCursorAndClose to restore; the two calls must be used as a
            // pair.
            Mouse.OverrideCursor = Cursors.Wait;
            Show();
        }

        public void ClearCursorAndClose()
        {
            // Restores the saved override before closing; called without DoShowWithWaitCursor it
            // sets the arrow.
            Mouse.OverrideCursor = m_previousCursor;
            Close();
        }

        private void OkYesClick(object sender, System.Windows.RoutedEventArgs e)
        {
            m_dlgArgs.WasCancelled = false;
            // OK/Yes always records the checkbox state, unlike the other two buttons.
            m_dlgArgs.DontAskAgain = m_dontShowAgainCheckbox.IsChecked.GetValueOrDefault(false);
            m_dlgArgs.ReturnCode = DialogReturnType.ReturnCode_OkYes;
            // Integer codes follow the buttons: 1 for OK/Yes, 0 for Cancel/No and 2 for the real
            // Cancel.
            m_dlgArgs.ReturnCodeInt = 1;
			      Close();
        }

        private void CancelNoClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // With three buttons, No is an answer rather than a cancel; with two, Cancel/No counts
            // as cancelled.
            m_dlgArgs.WasCancelled = !m_dlgArgs.ShowThreeButtons; // if showing cancel/no/yes then treat got_no as continue rather than cancel
            // The checkbox is recorded on this path only when AlwaysPreserveShowAgainState is set;
            // otherwise DontAskAgain is cleared.
            m_dlgArgs.DontAskAgain = m_dlgArgs.AlwaysPreserveShowAgainState ? m_dontShowAgainCheckbox.IsChecked.GetValueOrDefault(false) : false;
            m_dlgArgs.ReturnCode = DialogReturnType.ReturnCode_CancelNo;
            m_dlgArgs.ReturnCodeInt = 0;
            Close();
        }

        private void RealCancelClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // reset from yes/no/cancel
            m_dlgArgs.WasCancelled = true;
            m_dlgArgs.DontAskAgain = m_dlgArgs.AlwaysPreserveShowAgainState ? m_dontShowAgainCheckbox.IsChecked.GetValueOrDefault(false) : false;
            m_dlgArgs.ReturnCode = DialogReturnType.ReturnCode_Cancel;
            m_dlgArgs.ReturnCodeInt = 2;
            Close();
        }

        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Stops a pending delayed Show so it cannot reopen a window that is closing.
            if (m_delayTimer != null)
                m_delayTimer.Stop();
        }

        private void OnClosed(object sender, System.EventArgs e)
        {
            // Stops the timer again after closing, in case it was restarted between Closing and
            // Closed.
            if (m_delayTimer != null)
                m_delayTimer.Stop();
        }

        /// <summary>
        /// Bridge method for legacy callers
        /// </summary>
        /// <param name="title"></param>
        /// <param name="description"></param>
        /// <returns>true: "Yes"
        ///          false: "No"</returns>
        public static bool ShowDialogYesNo(string title, string description)
        {
            // Three arguments match the optional-parameter constructor, giving showCancel and
            // yesOrNo true; the nested initializer sets properties on the args object that
            // constructor created, and WasCancelled starts true so closing by the title bar counts
            // as No.
            var dlg = new InformationDialog(null, true, true){m_dlgArgs={WasCancelled = true, Title=title, Description=description}};
            // Rerun because the Title and Description set above did not exist when the constructor
            // first built the strings.
            dlg.SetupDialogStrings();
            dlg.ShowDialog();
            return (dlg.m_dlgArgs.WasCancelled == false); // yes
        }

        public static bool ShowDialogOkCancel(string title, string description)
        {
            // Same as the Yes/No helper, but with yesOrNo false, so the buttons read OK and
            // Cancel, and closing by the title bar counts as Cancel.
            var dlg = new InformationDialog(null, true, false){m_dlgArgs={WasCancelled = true, Title = title, Description=description}};
            dlg.SetupDialogStrings();
            dlg.ShowDialog();
            return (dlg.m_dlgArgs.WasCancelled == false); // true means OK
        }

        public static void ShowDialogOk(string title, string description)
        {
            // No Cancel button is shown and no result is read, so WasCancelled simply starts
            // false.
            var dlg = new InformationDialog(null, false, false) { m_dlgArgs = { WasCancelled = false, Title = title, Description = description } };
            dlg.SetupDialogStrings();
            dlg.ShowDialog();
        }

        #region System.Windows.Forms.MessageBox bridge methods
        /// <summary>
        /// Maps MessageBox button sets onto the helpers, for example YesNo answered with Yes
        /// returns DialogResult.Yes.
        /// </summary>
        public static System.Windows.Forms.DialogResult Show(
            string text,
            string caption,
            System.Windows.Forms.MessageBoxButtons buttons)
        {
            switch (buttons)
            {
                case System.Windows.Forms.MessageBoxButtons.YesNo:
                    return ShowDialogYesNo(caption, text) ? System.Windows.Forms.DialogResult.Yes :
                           System.Windows.Forms.DialogResult.No;
                case System.Windows.Forms.MessageBoxButtons.OK:
                    ShowDialogOk(caption, text);
                    return System.Windows.Forms.DialogResult.OK;
                case System.Windows.Forms.MessageBoxButtons.OKCancel:
                    return ShowDialogOkCancel(caption, text) ? System.Windows.Forms.DialogResult.OK :
                           System.Windows.Forms.DialogResult.Cancel;
                // Any other button set shows nothing and returns DialogResult.None.
                default:
                    return System.Windows.Forms.DialogResult.None;
            }
        }
        #endregion

        #endregion
    }
}
