using CalsaVel.RaldaVo.Skins;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CalsaVel.Vegas.VegasUtilities
{
    /// <summary>
    /// Interaction logic for MxSpinner.xaml
    /// </summary>
    public partial class MxSpinner : UserControl
    {
        private int _numValue;
        private int _minValue;
        private int _maxValue = 100;

        public MxSpinner()
        {
            InitializeComponent();
            SetupSkins();
            txtNum.Text = _numValue.ToString();
        }

        public int NumValue
        {
            get { return _numValue; }
            set
            {
                _numValue = value;
                CheckValue();
                txtNum.Text = value.ToString();
            }
        }

        public int MaxValue
        {
            get { return _maxValue; }
            set
            {
                _maxValue = value;
                CheckValue();
            }
        }

        public int MinValue
        {
            get { return _minValue; }
            set
            {
                _minValue = value;
                CheckValue();
            }
        }
        
        /// <summary>
        /// Makes sure the value doesn't exceed the bounding values
        /// </summary>
        private void CheckValue()
        {
            if (NumValue > MaxValue)
            {
                NumValue = MaxValue;
            }
            else if (NumValue < MinValue)
            {
                NumValue = MinValue;
            }
        }

        /// <summary>
        /// Increments the value by 1 and then checks it
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cmdUp_Click(object sender, RoutedEventArgs e)
        {
            NumValue++;
            CheckValue();
        }

        /// <summary>
        /// Decrements the value by 1 and then checks it
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cmdDown_Click(object sender, RoutedEventArgs e)
        {
            NumValue--;
            CheckValue();
        }

        /// <summary>
        /// Updates the value labeled to the new inputted value
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void txtNum_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txtNum != null)
            {
                int parsed;
                if (!int.TryParse(txtNum.Text, out parsed))
                {
                    txtNum.Text = _numValue.ToString();
                }
                else
                {
                    _numValue = parsed;
                }
                CheckValue();
            }
        }

        #region Skins
        /// <summary>
        /// Obtains the colors for the different skin elements
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        Color GetWPFColor(System.Drawing.Color c)
        {
            return Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        public Brush ColorBG
        {
            get;
            set;
        }
        public Brush ColorD
        {
            get;
            set;
        }
        public Brush ColorM
        {
            get;
            set;
        }
        public Brush ColorL
        {
            get;
            set;
        }
        public Brush TextColor
        {
            get;
            set;
        }
        public Brush SelectedColor
        {
            get;
            set;
        }
        public Brush GrayTextColor
        {
            get;
            set;
        }
        public Brush DisabledColor
        {
            get;
            set;
        }

        /// <summary>
        /// Needed method to set the color of the window elements to match the VEGAS theme
        /// </summary>
        private void SetupSkins()
        {
            ColorL = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.ControlLightLight));
            ColorM = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.ControlLight));
            ColorD = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.ControlDark));
            ColorBG = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.ControlDarkDark));
            TextColor = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.WindowText));
            SelectedColor = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.Highlight));
            GrayTextColor = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.GrayText));
            DisabledColor = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.ButtonShadow));

            this.Background = ColorD;
        }

        #endregion

    }
}
