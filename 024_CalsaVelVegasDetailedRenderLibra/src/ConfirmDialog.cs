/*
 * Shows a localized yes/no confirmation window, styled with the host's skin colors, and reports
 * which button was chosen. The constructor loads the XAML, then fills the button and label text
 * from the "DetailedRenderDlg" string table and copies the skin colors into the window's
 * resources. Choosing Yes closes the window, calls CancelProgMan on the host and makes GetResult
 * return true. Any other way out leaves the result false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CalsaVel.Vegas.DetailedRenderLibrary
{
	/// <summary>
	/// Interaction logic for ConfirmDialog.xaml
	/// </summary>
	public partial class ConfirmDialog : Window
	{
		/// <summary>
		/// Prefixes the id before the lookup, so LRZ("Button.Yes") asks Vegas.LRZ for
		/// "DetailedRenderDlg.Button.Yes".
		/// </summary>
		public static string LRZ(string id)
		{
			return Vegas.LRZ(string.Format("DetailedRenderDlg.{0}", id));
		}

		#region Members

		private Vegas m_Vegas;
		private Window m_homeWin;
		/// <summary>
		/// Starts false and becomes true only in YesClick; callers read it through GetResult after
		/// the window closes.
		/// </summary>
		private bool result = false;
		#endregion

		#region Constructor

		public ConfirmDialog(Vegas vegas, Window homeWin)
		{
			m_Vegas = vegas;
			m_homeWin = homeWin;
            // InitializeComponent must run first because it creates m_yesButton, m_noButton and
            // m_descriptionLabel, which SetupDialogStrings writes to.
            InitializeComponent();

            SetupDialogStrings();
            SetupSkins();
		}
		#endregion

		#region Localization / Skinning / Setup

		public void SetupDialogStrings()
        {
            m_yesButton.Content = LRZ("Button.Yes");
			m_noButton.Content = LRZ("Button.No");


			m_descriptionLabel.Text = LRZ("ConfirmDialog.Alert");
			this.Title = LRZ("ConfirmDialog.Title");
		}

        /// <summary>
        /// SetupSkins builds these brushes from the shared skin palette and also stores each one in
        /// Resources under a key that markup can look up.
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
        /// Copies alpha, red, green and blue unchanged, so ARGB (255, 30, 30, 30) from
        /// System.Drawing becomes the same WPF color.
        /// </summary>
        private Color GetWPFColor(System.Drawing.Color c)
        {
            return Color.FromArgb(c.A, c.R, c.G, c.B);
        }
        private void SetupSkins()
        {
            ColorBG           = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.ControlDarkDark));
            ColorD            = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.ControlDark));
            ColorM            = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.ControlLight));
            ColorL            = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.ControlLightLight));
            ColorEdge         = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.Background));
            ColorHover        = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.ButtonHighlight));
            ColorFocus        = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.HighlightText));
            ColorText         = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.ButtonText));
            ColorTextGrey     = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.GrayText));
            ColorIconOutline  = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.IconOutline));
            ColorIconBase     = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.IconBase));
            ColorIconGray     = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.IconGray));
            
            // Some resource keys differ from the property names, for example ColorHover is stored
            // as "HoverColor" and ColorText as "TextColor", so markup must use these key strings.
            this.Resources["ColorBG"]            = ColorBG;
            this.Resources["ColorD"]             = ColorD;
            this.Resources["ColorM"]             = ColorM;
            this.Resources["ColorL"]             = ColorL;
            this.Resources["ColorEdge"]          = ColorEdge;
            this.Resources["HoverColor"]         = ColorHover;
            this.Resources["FocusColor"]         = ColorFocus;
            this.Resources["TextColor"]          = ColorText;
            this.Resources["TextColorGrey"]      = ColorTextGrey;
            this.Resources["IconOutline"]        = ColorIconOutline;
            this.Resources["IconBase"]           = ColorIconBase;
            this.Resources["IconGray"]           = ColorIconGray;
		}
		#endregion

		#region Event Listeners

		/// <summary>
		/// True only when Yes was clicked; read it after the window has closed.
		/// </summary>
		public bool GetResult()
		{
			return result;
		}

		/// <summary>
		/// result is set after Close returns, so if Window_Close runs while the window shuts, its
		/// reset to false is overwritten here.
		/// </summary>
		void YesClick(object sender, RoutedEventArgs e)
		{
            Close();
			Vegas.COM.CancelProgMan();

            result = true;

			
		}
		/// <summary>
		/// Does not touch result, so a No answer reads as false.
		/// </summary>
		void NoClick(object sender, RoutedEventArgs e)
		{
            Close();
			
		}

		void Window_Close(object sender, EventArgs e)
        {
            result = false;
        }
		#endregion
	}
}
