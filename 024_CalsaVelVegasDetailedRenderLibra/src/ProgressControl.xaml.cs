/*
 * Sets up a WPF progress panel whose labels, buttons and checkboxes get localized text and whose
 * colors come from the host skin palette. The constructor loads the XAML, then fills in text
 * through LRZ, then builds brushes from the skin colors. SetupSkins keeps each brush in a property
 * and also stores it in the control's resource dictionary under a string key. SetupStrings depends
 * on InitializeComponent having run first, because it writes to elements that the XAML creates.
 */
using CalsaVel.RaldaVo.Skins;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CalsaVel.Vegas.DetailedRenderLibrary
{
    /// <summary>
    /// Interaction logic for ProgressControl.xaml
    /// </summary>
    public partial class ProgressControl : UserControl
    {
        public ProgressControl()
        {
            // This must run before SetupStrings, which writes to m_title and the other named
            // elements that are only assigned here; otherwise those fields are still null and the
            // writes throw a NullReferenceException.
            InitializeComponent();
            SetupStrings();
            SetupSkins();
        }

        /// <summary>
        /// These are plain auto-properties: setting one later does not update the brush already
        /// stored in Resources by SetupSkins.
        /// </summary>
        public Brush ColorBG { get; set; }
        public Brush ColorD { get; set; }
        public Brush ColorM { get; set; }
        public Brush ColorL { get; set; }
        public Brush ColorEdge { get; set; }
        public Brush ColorHover { get; set; }
        public Brush ColorFocus { get; set; }
        public Brush ColorText { get; set; }
        public Brush ColorTextGrey { get; set; }
        public Brush ColorIconOutline { get; set; }
        public Brush ColorIconBase { get; set; }
        public Brush ColorIconGray { get; set; }

        /// <summary>
        /// Copies the alpha, red, green and blue channels unchanged, so an opaque skin color with
        /// A=255 stays opaque in WPF.
        /// </summary>
        private System.Windows.Media.Color GetWPFColor(System.Drawing.Color c)
        {
            return System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        private void SetupSkins()
        {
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

            // Several keys differ from the property names, such as ColorHover stored as
            // "HoverColor" and ColorText as "TextColor". Any lookup by key must use these exact
            // strings.
            this.Resources["ColorBG"] = ColorBG;
            this.Resources["ColorD"] = ColorD;
            this.Resources["ColorM"] = ColorM;
            this.Resources["ColorL"] = ColorL;
            this.Resources["ColorEdge"] = ColorEdge;
            this.Resources["HoverColor"] = ColorHover;
            this.Resources["FocusColor"] = ColorFocus;
            this.Resources["TextColor"] = ColorText;
            this.Resources["TextColorGrey"] = ColorTextGrey;
            this.Resources["IconOutline"] = ColorIconOutline;
            this.Resources["IconBase"] = ColorIconBase;
            this.Resources["IconGray"] = ColorIconGray;
        }

        private void SetupStrings()
        {
            // Trim removes leading and trailing whitespace from the localized text before it is
            // shown.
            m_title.Text = LRZ("Title").Trim();
            m_diskSpaceText.Text = LRZ("Msg.DiskAvailable").Trim();
            m_averageSpeedText.Text = LRZ("AverageSpeed").Trim();
            m_curSpeedText.Text = LRZ("CurrentSpeed").Trim();
            m_cpuUsageText.Text = LRZ("CPUUsage").Trim();
            m_memoryUsageText.Text = LRZ("MemoryUsage").Trim();
            m_estLocalTimeCompleteText.Text = LRZ("FinishTime").Trim();
            m_estRenderingDurationText.Text = LRZ("RenderingDuration").Trim();

            // Buttons and checkboxes take the string as Content instead of Text.
            m_propertiesButton.Content = LRZ("Button.Properties").Trim();
            m_performanceButton.Content = LRZ("Button.Performance").Trim();
            m_optionsButton.Content = LRZ("Button.Options").Trim();

            m_checkboxOpenFile.Content = LRZ("Checkbox.OpenFile").Trim();
            m_checkboxCloseDialog.Content = LRZ("Checkbox.CloseDialog").Trim();
            m_checkboxShowPreview.Content = LRZ("Checkbox.ShowPreview").Trim();
            m_checkboxShutDown.Content = LRZ("Checkbox.ShutDown").Trim();
        }

        private static string LRZ(string id)
        {
            // Prefixes the id before the host lookup, so "Title" is looked up as
            // "DetailedRenderDlg.Title".
            return Vegas.LRZ(string.Format("DetailedRenderDlg.{0}", id));
        }
    }
}
