/*
 * Hosts a WebView2 browser that runs the hub SDK's interactive OpenID Connect login and then
 * closes. OnLoad checks for the runtime, creates a browser environment with a cache folder and
 * calls the provider's Login with UserLogin as the browser callback. UserLogin navigates to the
 * authorization page and returns a task that Browser_NavigationStarting completes when navigation
 * reaches the redirect URI, so tcs and redirectUri are shared between those two. After a
 * successful login it may fetch the auto-login URL and notifies the asset manager.
 * fDidDlgCloseNormally tells OnClose whether to raise the login-cancelled event.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Belrinor.Hub.Sdk.Common.Helpers;
using Belrinor.Hub.Sdk.OpenIdConnectAuth.ExternalWebLogin;
using ST = System.Threading;
using CalsaVel.Vegas;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using CalsaVel.Vegas.VegasUtilities;
using CalsaVel.Vegas.ObroRel;
using Belrinor.Hub.Sdk.SdkInterface;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;


namespace CalsaVel.Vegas.Browser
{
    /// <summary>
    /// Used for logging in, calls various events upon success, for either auth, hubWebUrl, AutoLoginUrl
    /// </summary>
    public partial class HubLoginDialog : Window
    {
        /// <summary>
        /// Passed on to WebView2Runtime and to the error dialogs.
        /// </summary>
        private CalsaVel.Vegas.Vegas _vegas = null;
        /// <summary>
        /// Prefixes every id with "VEGASHub.", so LRZ("ErrWebView2Init") looks up
        /// "VEGASHub.ErrWebView2Init".
        /// </summary>
        public static string LRZ(string id) => Vegas.LRZ($"VEGASHub.{id}");
        /// <summary>
        /// Supplies the window title and carries WasCancelled back to the caller after the dialog
        /// closes.
        /// </summary>
        public IInfoDialogArgs m_dlgArgs = new InfoDialogArgs();
        /// <summary>
        /// Replaced on each UserLogin call and completed with the redirect URL by
        /// Browser_NavigationStarting.
        /// </summary>
        TaskCompletionSource<Uri> tcs;
        /// <summary>
        /// Null until UserLogin runs, so Browser_NavigationStarting ignores every navigation before
        /// then.
        /// </summary>
        Uri redirectUri;
        /// <summary>
        /// Database name and folder (roaming AppData plus "VEGAS\HubDB") used to build the
        /// MxAssetManager that is notified after login.
        /// </summary>
        internal string hubDBName = "VegasDMAM";
        internal string hubDBPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VEGAS\\HubDB");
        MxAssetManager assetManager;
        /// <summary>
        /// In silent mode the constructor skips title and skins, and OnLoad returns at once without
        /// starting the browser or closing.
        /// </summary>
        bool silentlyGetAutoLoginUrl = false;
        /// <summary>
        /// Starts false, is false while Login runs and becomes true only once Login returns, so
        /// OnClose treats any other close as a cancelled login.
        /// </summary>
        bool fDidDlgCloseNormally = false;
        bool fTriggerNotify = true;

        /// <summary>
        /// Constructor sets up dialog strings and all dialog event callbacks.
        /// </summary>
        public HubLoginDialog(CalsaVel.Vegas.Vegas vegas, bool silentlyGetAutoLogin = false, bool fTriggerNotify = true)
        {
            // Failures are passed to LogErrorEvent and not rethrown, so the window is still
            // created.
            try
            {
                this._vegas = vegas;
                this.silentlyGetAutoLoginUrl = silentlyGetAutoLogin;
                this.fTriggerNotify = fTriggerNotify;

                InitializeComponent();
                if (!silentlyGetAutoLoginUrl)
                {
                    SetupDialogStrings();
                    SetupSkins();
                }
            }
            catch (Exception ex)
            {
                LogErrorEvent("HubLoginDialog Init Failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets up all dialog strings
        /// </summary>
        public void SetupDialogStrings()
        {
            // Callers that set m_dlgArgs.Title later must call this again, as OnLoad does for its
            // error dialogs.
            this.Title = m_dlgArgs.Title;
        }

        /// <summary>
        /// Converts Vegas color to WPF color
        /// </summary>
        Color GetWPFColor(System.Drawing.Color c)
        {
            // Copies each channel, alpha included, so (A 255, R 30, G 30, B 30) maps to the same
            // opaque dark gray.
            return Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        /// <summary>
        /// Color for normal
        /// </summary>
        public Brush NormalColor { get; set; }

        /// <summary>
        /// Color for hover
        /// </summary>
        public Brush HoverColor { get; set; }

        /// <summary>
        /// Color for press
        /// </summary>
        public Brush PressColor { get; set; }

        /// <summary>
        /// Color for text
        /// </summary>
        public Brush TextColor { get; set; }

        /// <summary>
        /// Color for selected text
        /// </summary>
        public Brush SelectedColor { get; set; }

        /// <summary>
        /// for highlighted text
        /// </summary>
        public Brush HighlightTextColor { get; set; }

        /// <summary>
        /// for grayed out text
        /// </summary>
        public Brush GrayTextColor { get; set; }

        /// <summary>
        /// for border color
        /// </summary>
        public Brush BorderLineColor { get; set; }

        /// <summary>
        /// for background color
        /// </summary>
        public Brush BackgroundColor { get; set; }

        /// <summary>
        /// Sets up the WPF colors from Vegas skins
        /// </summary>
        void SetupSkins()
        {
            BackgroundColor = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.ControlLightLight));

            NormalColor = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.ControlLight));
            HoverColor = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.ControlDark));
            PressColor = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.ControlDarkDark));

            TextColor = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.WindowText));
            SelectedColor = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.Highlight));
            HighlightTextColor = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.HighlightText));
            GrayTextColor = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.GrayText));

            BorderLineColor = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.Background));

            // The window background uses the ControlDark brush, not BackgroundColor.
            Background = HoverColor;
        }

        /// <summary>
        /// On initial load starts browser logic for doing login/license check-outs.
        /// </summary>
        private async void OnLoad(object sender, RoutedEventArgs e)
        {
            if (silentlyGetAutoLoginUrl)
            {
                return;
            }
            WebView2Runtime runtime = new WebView2Runtime(_vegas, m_dlgArgs.Title);
            // If the runtime is not available, control goes straight to the Close below with
            // fDidDlgCloseNormally still false, so the cancelled event fires.
            if (runtime.EnsureWebView2RuntimeAvailable(this))
            {
                // Subscribed before EnsureCoreWebView2Async so the handler can attach
                // NavigationStarting before Login navigates.
                WebBrowser.CoreWebView2InitializationCompleted
                    += CoreWebView2InitializationCompleted;

                try
                {
                    string cacheFolder = await runtime.GetCacheFolder();

                    // A null browser folder uses the installed runtime; cacheFolder becomes the
                    // user data folder.
                    CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, cacheFolder, null);

                    await WebBrowser.EnsureCoreWebView2Async(environment);
                }
                catch (Exception ex)
                {
                    InformationDialog sentryDlg = new InformationDialog(_vegas, false, false, false, false, false);
                    sentryDlg.m_dlgArgs.Title = m_dlgArgs.Title;
                    sentryDlg.m_dlgArgs.Description = LRZ("ErrWebView2Init") + ex.Message;
                    sentryDlg.SetupDialogStrings();
                    sentryDlg.ShowDialog();
                    m_dlgArgs.WasCancelled = true;
                    // Closes and returns here so the Close at the end of the method is not reached
                    // as well.
                    Close();
                    return;
                }

                try
                {

                    var authenticationProvider = HubAuthProvider.GetMxAuthProvider();
                    fDidDlgCloseNormally = false;
                    // The SDK calls UserLogin with the authorization and redirect URIs and awaits
                    // the URL it returns.
                    var didLogin = await authenticationProvider.Login(UserLogin, default(CancellationToken));
                    fDidDlgCloseNormally = true;
                    if (didLogin)
                    {
                        HubLoginState.Instance.LogMessage("LOGGED IN");
                        // The auto-login URL is fetched only when no hub URL is stored yet;
                        // DoAutoLoginWork is not awaited, so it can still be running after the
                        // dialog closes.
                        if (string.IsNullOrEmpty(HubLoginState.Instance.GetHubUrlString()))
                        {
                            DoAutoLoginWork(); // only call automatically during user login.
                        }
                    }

                    // A false result from Login is reported to the caller as a cancel.
                    m_dlgArgs.WasCancelled = !didLogin;
                    NotifyHubSdkParticipants(didLogin);
                }
                catch (Exception ex)
                {
                    // If Login throws, fDidDlgCloseNormally stays false, so OnClose also fires the
                    // cancelled event.
                    InformationDialog sentryDlg = new InformationDialog(_vegas, false, false, false, false, false);
                    sentryDlg.m_dlgArgs.Title = m_dlgArgs.Title;
                    sentryDlg.m_dlgArgs.Description = LRZ("ErrVEGASHubLogin") + ex.Message;
                    sentryDlg.SetupDialogStrings();
                    sentryDlg.ShowDialog();
                    m_dlgArgs.WasCancelled = true;
                }
            }
            Close();
        }

        private async void NotifyHubSdkParticipants(bool login)
        {
            // Runs only after a successful login with notification enabled, and builds a new
            // MxAssetManager each time.
            if (login && fTriggerNotify)
            {
                assetManager = new MxAssetManager(hubDBName, hubDBPath, false);
                await assetManager.TriggerChangeNotification();
            }
        }

        /// <summary>
        /// execute work to get Auto login url.
        /// </summary>
        public async void DoAutoLoginWork()
        {
            DateTime lastCheckinTimeStamp = DateTime.Now;
            // With no product key, no request is made at all.
            if (string.IsNullOrEmpty(HubLoginState.Instance.ProductKey))
            {
                LogErrorEvent("HubLoginDialog: Product Key is empty.");
                return;
            }

            // The do-while runs with retryCount 20, 19, …, 1, giving at most 20 back-to-back
            // attempts with no delay; a null URI counts as a failed attempt.
            int retryCount = 20;
            bool processComplete = false;

            do
            {
                try
                {
                    var authenticationProvider = HubAuthProvider.GetMxAuthProvider();
                    Uri autoLoginUri = await authenticationProvider.GetAutoLoginUrl(HubLoginState.Instance.ProductKey, default(CancellationToken));
                    if (autoLoginUri != null)
                    {
                        processComplete = true;
                        HubLoginState.Instance.AutoLoginUrlString = autoLoginUri.AbsoluteUri;
                        HubLoginState.Instance.LogMessage("Retrieved AutoLoginUrl");
                    }

                    System.TimeSpan diff = DateTime.Now - lastCheckinTimeStamp;
                }
                catch (Exception ex)
                {
                    // The count logged is the value before the decrement, so the first failure
                    // reports 20.
                    LogErrorEvent($@"HubLoginDialog: authenticationProvider.GetAutoLoginUrl failed, remaining retires: {retryCount},""{ex.Message}"" ");
                }

                if (processComplete)
                {
                    break;
                }
            }
            while (--retryCount > 0);
        }

        /// <summary>
        /// execute work to get Auto login url, syncronously.
        /// </summary>
        public void SynchrDoAutoLoginWork()
        {
            try
            {
                var authenticationProvider = HubAuthProvider.GetMxAuthProvider();
                // Runs the async call on a thread-pool thread and blocks the caller on Result;
                // failures surface as an AggregateException, whose message is what gets logged.
                Uri autoLoginUri = System.Threading.Tasks.Task.Run(() => authenticationProvider.GetAutoLoginUrl(HubLoginState.Instance.ProductKey, default(CancellationToken))).Result;
                if (autoLoginUri != null)
                {
                    HubLoginState.Instance.AutoLoginUrlString = autoLoginUri.AbsoluteUri;
                    HubLoginState.Instance.LogMessage("Retrieved AutoLoginUrl");
                }
            }
            catch (Exception ex)
            {
                LogErrorEvent("HubLoginDialog authenticationProvider.GetAutoLoginUrl Failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Its body is empty, so messages passed in are discarded.
        /// </summary>
        private static void LogErrorEvent(string msg)
        {
        }

        private void CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                // Hides the status bar and turns off default context menus and browser shortcut
                // keys inside the login page.
                WebBrowser.CoreWebView2.Settings.IsStatusBarEnabled = false;
                WebBrowser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                WebBrowser.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
                WebBrowser.CoreWebView2.NavigationStarting += Browser_NavigationStarting;
            }
        }
        /// <summary>
        /// Disposes the WebView2 control, then raises the cancelled event unless Login returned
        /// normally.
        /// </summary>
        private void OnClose(object sender, EventArgs e)
        {
            if (WebBrowser != null)
                ((IDisposable)WebBrowser).Dispose();
            if (!fDidDlgCloseNormally)
            {
                HubLoginState.Instance.FireLoginCancelledEvent();
            }
        }

        private Task<Uri> UserLogin(Uri authorizationUri, Uri redirectUri, CancellationToken cancellationToken)
        {
            tcs = new TaskCompletionSource<Uri>();

            // If the SDK cancels its token, the awaited login task ends as cancelled.
            cancellationToken.Register(() => tcs.SetCanceled());

            this.redirectUri = redirectUri;

            // The result arrives only through Browser_NavigationStarting, not from this navigation
            // call.
            WebBrowser.CoreWebView2.Navigate(authorizationUri.ToString());

            return tcs.Task;
        }

        private void Browser_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Only navigations whose URL starts with the redirect URI are handled; all others load
            // normally.
            if (string.IsNullOrWhiteSpace(redirectUri?.ToString()) || !e.Uri.StartsWith(redirectUri.ToString()))
            {
                return;
            }

            Uri result = new Uri(e.Uri);

            // If the task is already completed or cancelled, the method returns and this
            // navigation is allowed to load.
            if (!tcs.TrySetResult(result))
            {
                if (tcs.Task.IsCompleted)
                {
                    return;
                }

                if (tcs.Task.IsCanceled)
                {
                    return;
                }
            }

            // Blocks the redirect page from loading; its full URL has already been handed to the
            // SDK through tcs.
            e.Cancel = true;
        }
    }
}
