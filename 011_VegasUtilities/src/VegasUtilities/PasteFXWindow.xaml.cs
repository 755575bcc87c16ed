/*
 * A dialog that edits a SelPastAttrConfig. It shows one checkbox per video FX item in the config,
 * a paste-all or choose option, and a delete-existing option. The last two are stored as
 * sub-preference items 0 and 1. OK writes each checkbox state back by position and sets
 * DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using CalsaVel.Vegas;


namespace VegasUtilities
{
    /// <summary>
    /// Interaction logic for PasteFXWindow.xaml
    /// </summary>
    public partial class PasteFXWindow : Window
    {
        /// <summary>
        /// Running count of added checkboxes; each checkbox receives the value after incrementing,
        /// so numbering starts at 1.
        /// </summary>
        private int m_NumFXs = 0;
        private SelPastAttrConfig m_config = null;

        /// <summary>
        /// The config is stored before InitUI, which reads from it immediately.
        /// </summary>
        public PasteFXWindow(SelPastAttrConfig config)
        {
            InitializeComponent();
            m_config = config;
            UpdateResourceStrings();
            InitUI();
        }

        #region Localized Strings
        private void UpdateResourceStrings()
        {
            PasteAll.Content = Vegas.LRZ("SelPaste.PasteAllFX");
            Choose.Content = Vegas.LRZ("SelPaste.ChooseFX");
            DeleteExistingFXCheckbox.Content = Vegas.LRZ("SelPaste.DeleteExistingFX");
            MainText.Text = Vegas.LRZ("SelPaste.MainText");
        }
        #endregion

        private void InitUI()
        {
            int nCount = 0;
            string strFXID = string.Empty;
            string strName = string.Empty;
            bool bOn = false;

            CheckboxPanel.Children.Clear();

            m_config.GetVideoFXCount(out nCount);

            for (int i=0; i<nCount; i++)
            {
                // The FX id string returned by the config is not used; only the name and the on
                // state reach the checkbox.
                m_config.GetVideoFXItem(i, out strFXID, out strName, out bOn);
                AddFXCheckbox(strName, bOn);
            }

            int nEnabled = 0;

            // A sub-preference item 0 value above 0 means paste all and disables the FX
            // checkboxes; 0 or less means choose and enables them.
            m_config.GetSubPrefItemState(0, out nEnabled);
            PasteAll.IsChecked = (nEnabled > 0);
            Choose.IsChecked = (nEnabled <= 0);
            EnableDisableFXItems(nEnabled <= 0);

            m_config.GetSubPrefItemState(1, out nEnabled);
            // A sub-preference item 1 value above 0 checks the delete-existing option.
            DeleteExistingFXCheckbox.IsChecked = (nEnabled > 0);
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {

        }

        private void AddFXCheckbox(string name, bool isOn)
        {
            m_NumFXs++;

            CheckBox cb = new CheckBox();
            cb.Content = name;
            // Both attached properties hold the checkbox's sequence number, not the config's FX
            // id.
            CheckboxExt.SetFXId(cb, m_NumFXs);
            CheckboxExt.SetFXName(cb, m_NumFXs.ToString());
            cb.Margin = new System.Windows.Thickness(2, 2, 2, 2);
            cb.Click += Cb_Click;

            // This also sets the window's own Foreground; FindResource throws if the "TextColor"
            // or "CheckBoxTemplate" resource cannot be found.
            cb.Foreground = this.Foreground = (System.Windows.Media.SolidColorBrush)this.FindResource("TextColor");
            cb.Template = (ControlTemplate)this.FindResource("CheckBoxTemplate");
            cb.Height = 24;
            cb.IsChecked = isOn;

            CheckboxPanel.Children.Add(cb);
        }

        private void Cb_Click(object sender, RoutedEventArgs e)
        {
            string state = (sender) != null ? ((CheckBox)sender).IsChecked == true ? "Checked" : "NOT" : null;
            string fxId = CheckboxExt.GetFXName((CheckBox) sender);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            int nUICount = 0, nCntrlCount = 0;

            m_config.GetVideoFXCount(out nUICount);

            // Collect the Info from the UI and send it back
            UIElementCollection uiElements = CheckboxPanel.Children;
            // The i-th checkbox is written to config item i, which matches because InitUI adds
            // them in config order.
            foreach(var c in uiElements)
            {
                bool bOn = ((CheckBox)c).IsChecked == true;

                m_config.SetVideoFXItemState(nCntrlCount++, bOn);
            }

            // Writes 1 or 0, matching InitUI's check for values above 0.
            m_config.SetSubPrefItemState(0, PasteAll.IsChecked == true ? 1 : 0);
            m_config.SetSubPrefItemState(1, DeleteExistingFXCheckbox.IsChecked == true ? 1 : 0);

            // Setting DialogResult closes a window shown with ShowDialog and reports true to the
            // caller.
            this.DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void OnClickPasteAll(object sender, RoutedEventArgs e)
        {
            EnableDisableFXItems(false);
        }

        private void OnClickChoose(object sender, RoutedEventArgs e)
        {
            EnableDisableFXItems(true);
        }

        private void EnableDisableFXItems(bool bEnable)
        {
            // Casts every child to CheckBox; the panel only holds the checkboxes added by
            // AddFXCheckbox.
            foreach (CheckBox cb in CheckboxPanel.Children)
            {
                cb.IsEnabled = bEnable;
            }
        }
    }
}
