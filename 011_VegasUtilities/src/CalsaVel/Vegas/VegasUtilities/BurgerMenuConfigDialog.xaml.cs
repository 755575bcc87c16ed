/*
 * Shows the items of a BurgerMenuConfig as a checkable list, with buttons to check or clear all of
 * them, and reports OK or Cancel by setting CancelDlg on that same config. The constructor runs
 * its steps in a fixed order: store the arguments, build the XAML controls, fill the list,
 * description and title from the config, put skin brushes into the window resources, set the
 * localized button captions, and finally make the config the DataContext. Any exception during
 * these steps is logged through Vegas, not thrown. The dialog changes only the Checked flag on the
 * item objects it was given and copies nothing back to the config.
 */
using CalsaVel.Vegas;
using CalsaVel.RaldaVo.Skins;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;

namespace CalsaVel.Vegas.VegasUtilities
{
    public partial class BurgerMenuConfigDialog : System.Windows.Window
    {
        /// <summary>
        /// Host object; in this class it is used only to log a failed setup from the constructor.
        /// </summary>
        private Vegas m_Vegas;

        /// <summary>
        /// Source of the items, description and title, and the object that receives CancelDlg when
        /// OK or Cancel is clicked.
        /// </summary>
        private BurgerMenuConfig m_config;
        /// <summary>
        /// Starts as an empty list, so with a null config the list box stays empty and the select
        /// and clear buttons loop over nothing.
        /// </summary>
        private List<BurgerMenuConfigItem> m_items = new List<BurgerMenuConfigItem>();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="vegas"></param>
        
        public BurgerMenuConfigDialog(Vegas vegas, IBurgerMenuConfig config)
        {
            try
            {
                m_Vegas = vegas;
                // The interface argument must really be a BurgerMenuConfig; any other
                // implementation throws InvalidCastException here, which the catch below logs,
                // leaving the window without its controls set up.
                m_config = (BurgerMenuConfig)config;
                // Must run before the Setup calls, because they use the named controls that
                // InitializeComponent creates.
                InitializeComponent();
                SetupControlsWithCurrentValues();
                SetupSkins();
                SetupStrings();
                // Set last, so bindings in the XAML resolve against the config only after the
                // controls and resources are ready.
                DataContext = m_config;
            }
            catch (Exception ex)
            {
                // Setup errors are logged and swallowed, so the caller still gets a window,
                // possibly half initialized.
                m_Vegas.LogEvent("BurgerMenuConfigDialog Init Failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Setup control strings
        /// </summary>

        void SetupStrings()
        {
            // LRZ adds the "BurgerMenu." prefix, so "Button.ok" is looked up as
            // "BurgerMenu.Button.ok".
            m_okButton.Content = LRZ("Button.ok");
            m_cancelButton.Content = LRZ("Button.cancel");
            m_selectAllButton.Content = LRZ("Button.selectall");
            m_clearAllButton.Content = LRZ("Button.clearall");

        }

        /// <summary>
        /// The setter only swaps the field; it does not rebind the list box, so a new list stays
        /// hidden until ItemsSource is assigned again.
        /// </summary>
        public List<BurgerMenuConfigItem> MyItems
        {
            get
            {
                return m_items;
            }
            set
            {
                m_items = value;
            }
        }

        /// <summary>
        /// Start with current values in control
        /// </summary>

        void SetupControlsWithCurrentValues()
        {
            //load the list box and then have it notify the buttons via binding
            if (m_config != null)
            {
                // The list box shows the same List instance that the buttons loop over, so their
                // Checked changes act on the displayed items.
                MyItems = m_config.GetItems();
                m_theList.ItemsSource = MyItems;

                m_descriptionBox.Text = m_config.Description;
                this.Title = m_config.Title;
            }
        }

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

        /// <summary>
        /// Copies alpha, red, green and blue unchanged from a System.Drawing colour into a WPF
        /// colour.
        /// </summary>
        System.Windows.Media.Color GetWPFColor(System.Drawing.Color color)
        {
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

            // Keys the XAML can look up; several of them differ from the property names, for
            // example ColorHover is stored as "HoverColor".
            Resources["ColorBG"] = ColorBG;
            Resources["ColorD"] = ColorD;
            Resources["ColorM"] = ColorM;
            Resources["ColorL"] = ColorL;
            Resources["ColorEdge"] = ColorEdge;
            Resources["HoverColor"] = ColorHover;
            Resources["FocusColor"] = ColorFocus;
            Resources["TextColor"] = ColorText;
            Resources["TextColorGrey"] = ColorTextGrey;
            // The scrollbar keys reuse existing brushes instead of having their own, and
            // background and foreground share ColorD.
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

        #region Click Events

        /// <summary>
        /// OK
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // The flag is written before Close, so it is already set when the caller reads the
            // config; closing by the title bar skips both handlers and leaves CancelDlg unchanged.
            m_config.CancelDlg = false;
            this.Close();
        }

        /// <summary>
        /// Cancel
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            m_config.CancelDlg = true;
            this.Close();
        }

        private void ClearAll_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Unchecks every item in MyItems, including any scrolled out of view.
            foreach (BurgerMenuConfigItem item in MyItems)

                item.Checked = false;

        }

        private void SelectAll_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Checks every item in MyItems, including any scrolled out of view.
            foreach (BurgerMenuConfigItem item in MyItems)

                item.Checked = true;

        }

        #endregion

        #region Strings

        public static string LRZ(string id)
        {
            // Qualifies the key with "BurgerMenu." before passing it to Vegas.LRZ.
            return Vegas.LRZ(string.Format("BurgerMenu.{0}", id));
        }

        #endregion

    }
}
