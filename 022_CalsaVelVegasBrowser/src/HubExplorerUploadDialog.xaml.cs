/*
 * Hosts a WebView2 browser in a skinned WPF window and points it at a quick-upload page URL
 * obtained from the selected asset collection. The constructor stores its inputs, copies the title
 * from m_dlgArgs and builds the skin brushes. The load handler then checks the WebView2 runtime,
 * creates the browser environment over a cache folder, and waits for the core to be ready. Only
 * after that does it fetch the URL and navigate. m_dlgArgs.WasCancelled is how callers learn the
 * outcome: it is set false only when a navigation is started, and true when either setup step
 * throws.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CalsaVel.Vegas;
using CalsaVel.Vegas.VegasUtilities;
using SysDrAndMedia = System.Drawing;
using System.Globalization;

namespace CalsaVel.Vegas.Browser
{
    /// <summary>
    /// Interaction logic for HubExplorerUploadDialog.xaml
    /// </summary>
    /// 
    public partial class HubExplorerUploadDialog : Window
    {
        /// <summary>
        /// Prefixes the id before lookup, so "ErrWebView2Init" is looked up as
        /// "HubExplorer.ErrWebView2Init".
        /// </summary>
        public static string LRZ(string id) { return Vegas.LRZ(String.Format("HubExplorer.{0}", id)); }

        CalsaVel.Vegas.Vegas _vegas;
        public CalsaVel.Vegas.IInfoDialogArgs m_dlgArgs = new CalsaVel.Vegas.InfoDialogArgs();
        Belrinor.Hub.Sdk.SdkInterface.MxAssetCollection selectedAssetCollection;
        bool fTriggerNotify = true;
        /// <summary>
        /// Stays empty until a non-empty upload URL arrives; RefreshBrowser does nothing while it
        /// is empty.
        /// </summary>
        string uriString = "";
        public HubExplorerUploadDialog(CalsaVel.Vegas.Vegas vegas, Belrinor.Hub.Sdk.SdkInterface.MxAssetCollection selectedCollection, bool fTriggerNotify = true)
        {
            try
            {
                _vegas = vegas;

                selectedAssetCollection = selectedCollection;
                this.fTriggerNotify = fTriggerNotify;
                InitializeComponent();
                SetupDialogStrings();
                SetupSkins();
            }
            catch (System.Exception e)
            {
                _vegas.LogEvent("HubExplorerUploadDialog Init Failed: " + e.Message);
            }
        }

        /// <summary>
        /// The title is copied once, so a caller that changes m_dlgArgs.Title after construction
        /// must call this again for the window to show it.
        /// </summary>
        public void SetupDialogStrings()
        {
            this.Title = m_dlgArgs.Title;
        }

        private System.Windows.Media.Color GetWPFColor(System.Drawing.Color c)
        {
            // Copies alpha and the three colour channels unchanged, so a System.Drawing colour of
            // (255, 10, 20, 30) becomes the same ARGB value in WPF.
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

        /// <summary>
        /// Maps each skin colour to a brush property for bindings to use; the window itself is
        /// painted with the hover brush rather than the background brush.
        /// </summary>
        private void SetupSkins()
        {
            this.BackgroundColor = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.ControlLightLight));
            this.NormalColor = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.ControlLight));
            this.HoverColor = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.ControlDark));
            this.PressColor = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.ControlDarkDark));
            this.TextColor = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.WindowText));
            this.SelectedColor = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.Highlight));
            this.HighlightTextColor = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.HighlightText));
            this.GrayTextColor = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.GrayText));
            this.BorderLineColor = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.Background));
            this.Background = this.HoverColor;
        }

        /// <summary>
        /// If the runtime check fails, nothing else runs and WasCancelled keeps whatever value it
        /// already had.
        /// </summary>
        private async void OnLoad(object sender, RoutedEventArgs e)
        {
            WebView2Runtime browserRuntime = new WebView2Runtime(_vegas, m_dlgArgs.Title);
            bool bStatus = browserRuntime.EnsureWebView2RuntimeAvailable(this);
            if (bStatus)
            {
                // Subscribed before EnsureCoreWebView2Async so the settings and navigation hook
                // are applied when initialisation finishes.
                WebBrowser.CoreWebView2InitializationCompleted += new EventHandler<Microsoft.Web.WebView2.Core.CoreWebView2InitializationCompletedEventArgs>(CoreWebView2InitializationCompleted);
                try
                {
                    string web2CachePath = await browserRuntime.GetCacheFolder();
                    // A null browser folder makes WebView2 use the installed runtime, and the
                    // cache path becomes the user data folder.
                    var coreWebView2Enviroment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, web2CachePath, null);

                    await WebBrowser.EnsureCoreWebView2Async(coreWebView2Enviroment);
                }
                catch (Exception err)
                {
                    var informationDialog = new InformationDialog(_vegas, false, false, false, false, false, "", "", false);
                    informationDialog.m_dlgArgs.Title = this.m_dlgArgs.Title;
                    informationDialog.m_dlgArgs.Description = HubExplorerUploadDialog.LRZ("ErrWebView2Init") + err.Message;
                    informationDialog.SetupDialogStrings();
                    informationDialog.ShowDialog();
                    m_dlgArgs.WasCancelled = true;
                    // The window closes and returns here, so the upload URL is never requested
                    // when the browser could not start.
                    this.Close();
                    return;
                }
                try
                {
                    await GetUploadUrlAndRefresh();
                }
                catch (Exception err)
                {
                    var informationDialog = new InformationDialog(_vegas, false, false, false, false, false, "", "", false);
                    informationDialog.m_dlgArgs.Title = this.m_dlgArgs.Title;
                    informationDialog.m_dlgArgs.Description = HubExplorerUploadDialog.LRZ("ErrHubExplorerUpload") + err.Message;
                    informationDialog.SetupDialogStrings();
                    informationDialog.ShowDialog();
                    // Unlike the failure above, this one leaves the window open with no page
                    // loaded.
                    m_dlgArgs.WasCancelled = true;
                }
            }
        }

        /// <summary>
        /// Runs only on success; a failed initialisation leaves the default settings and no
        /// navigation handler.
        /// </summary>
        private void CoreWebView2InitializationCompleted(object sender, Microsoft.Web.WebView2.Core.CoreWebView2InitializationCompletedEventArgs e)

        {

            if (e.IsSuccess == true)

            {
                // Disable status bar, context menus and browser accelerator keys

                WebBrowser.CoreWebView2.Settings.IsStatusBarEnabled = false;
                WebBrowser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                WebBrowser.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;

                // Register any event handlers we need

                // Intercept Site navigation
                WebBrowser.CoreWebView2.NavigationStarting += Browser_NavigationStarting;

            }
        }
        /// <summary>
        /// The culture name, such as "en-US", is passed as the page language. A null or empty URI
        /// is not an error: uriString keeps its old value and no navigation happens.
        /// </summary>
        private async System.Threading.Tasks.Task GetUploadUrlAndRefresh()
        {
            try
            {
                string lang = System.Globalization.CultureInfo.CurrentCulture.ToString();
                Uri uri = await selectedAssetCollection.GetQuickUploadUrl(Belrinor.Hub.Sdk.SdkInterface.MxHubUser.Instance, lang);

                if (uri != null && uri.ToString().Length > 0)
                {
                    uriString = uri.ToString();
                    RefreshBrowser();
                }

            }
            catch (System.Exception e)
            {
                _vegas.LogEvent("HubExplorerUploadDialog MxAssetCollection::GetQuickUploadUrl Failed: " + e.Message);
                // Rethrown after logging so the caller in OnLoad can show the error dialog and
                // mark the dialog cancelled.
                throw;
            }

        }

        /// <summary>
        /// Disposes the browser control when the window closes, which also releases the WebView2
        /// process it started.
        /// </summary>
        private void OnClose(object sender, System.EventArgs e)
        {
            if (WebBrowser != null)
            {
                WebBrowser.Dispose();
            }
        }

        // Intercept Site navigation
        private void Browser_NavigationStarting(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
        {
        }

        public void RefreshBrowser()
        {
            if (uriString.Length > 0)
            {
                // Setting Source starts the navigation; the page loads asynchronously after this
                // returns.
                WebBrowser.Source = new Uri(uriString);
                m_dlgArgs.WasCancelled = false;
            }
        }

        #region Context help related handlers
        private void Grid_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F1)
            {
                // Marked handled so that F1 is not processed any further once help is shown.
                e.Handled = true;
                _vegas.ShowContextHelp(37565); // WPF does not support anchors unfortunately.
            }
        }
        #endregion

    }
}
