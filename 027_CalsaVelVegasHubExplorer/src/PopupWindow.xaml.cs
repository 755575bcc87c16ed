/*
 * Code-behind for a small modal popup that asks for a line of text or asks the user to confirm.
 * The constructor loads the XAML, puts localized OK and Cancel captions on the buttons and paints
 * the window from the host skin colors. Callers then set LabelText and InputText before showing it
 * and read the result once it closes.
 */
using System.Windows;
using System.Drawing;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using Brush = System.Windows.Media.Brush;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using Skins = CalsaVel.RaldaVo.Skins;

namespace CalsaVel.Vegas.HubExplorer
{
    public partial class PopupWindow : Window
    {
        #region Attributes

        private Vegas m_Vegas;

        #endregion

        public PopupWindow(Vegas vegas)
        {
            m_Vegas = vegas;
            // InitializeComponent must run first, because it creates the named controls that the
            // next two calls write to.
            InitializeComponent();
            SetupDialogStrings();
            SetupSkins();
        }

        /// <summary>
        /// Prefixes the id before the host lookup, so "Button.ok" is looked up as
        /// "VegasUtilities.Button.ok".
        /// </summary>
        public static string LRZ(string id)
        {
            return Vegas.LRZ(string.Format(@"VegasUtilities.{0}", id));
        }

        public void SetupDialogStrings()
        {
            m_yesButton.Content = LRZ("Button.ok");
            m_noButton.Content = LRZ("Button.cancel");
        }

        #region Skinning

        /// <summary>
        /// Copies the alpha, red, green and blue channels of a GDI+ skin color into a WPF color.
        /// </summary>
        private Color GetWPFColor(System.Drawing.Color c) { return Color.FromArgb(c.A, c.R, c.G, c.B); }

        public System.Windows.Media.Brush NormalColor { get; set; }

        public System.Windows.Media.Brush HoverColor { get; set; }

        public System.Windows.Media.Brush TextColor { get; set; }

        public System.Windows.Media.Brush GrayTextColor { get; set; }

        /// <summary>
        /// Builds brushes from the host skin palette, then paints the window background and the
        /// description text.
        /// </summary>
        private void SetupSkins()
        {
            NormalColor = new SolidColorBrush(GetWPFColor(Skins.Skins.Colors.ControlDark));
            HoverColor = new SolidColorBrush(GetWPFColor(Skins.Skins.Colors.ControlLight));
            TextColor = new SolidColorBrush(GetWPFColor(Skins.Skins.Colors.WindowText));
            GrayTextColor = new SolidColorBrush(GetWPFColor(Skins.Skins.Colors.GrayText));

            // add skins to window elements...
            this.Background = NormalColor;
            m_descriptionLabel.Foreground = TextColor;
        }

        #endregion

        /// <summary>
        /// Reads and writes the text box directly. Setting it before the window is shown prefills
        /// the entry.
        /// </summary>
        public string InputText
        {
            get { return ResponseTextBox.Text; }
            set { ResponseTextBox.Text = value; }
        }

        public string LabelText
        {
            get { return m_descriptionLabel.Text; }
            set { m_descriptionLabel.Text = value; }
        }

        #region For YES /NO type pop ups.

        private bool _confirmed;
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
            // Gives the ShowDialog caller true for OK. NoClick gives false for Cancel.
            this.DialogResult = true;
            this.Confirmed = true;
            this.Close();

        }

        private void NoClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Confirmed = false;
            this.Close();
        }

        private void Window_Close(object sender, System.EventArgs e)
        {
            this.Confirmed = false;

        }
        #endregion




    }
}
