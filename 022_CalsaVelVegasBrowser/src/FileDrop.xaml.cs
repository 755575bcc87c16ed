/*
 * Shows a WPF window whose WebView2 browser displays a given file-drop page. On load it checks the
 * WebView2 runtime, or ensures it when installation is allowed, then either starts the browser or
 * shows a localized welcome message. Startup creates a WebView2 environment in a cache folder.
 * When initialization completes, settings are restricted, a modifier-click blocking script is
 * injected and RefreshBrowser navigates to the page. Failed navigations are redirected to a local
 * disconnected page, except connection interruptions while online; the stored error code is then
 * posted to that page once it loads.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using CalsaVel.RaldaVo.Skins;
using CalsaVel.Vegas.VegasUtilities;
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CalsaVel.Vegas.Browser {
    /// <summary>
    /// Interaction logic for FileDrop.xaml
    /// </summary>
    public partial class FileDrop : Window {
        private readonly Vegas _vegas;
        private readonly bool allowWV2RuntimeInstall;
        /// <summary>
        /// Compared against the browser's Source in RefreshBrowser to choose between navigating and
        /// reloading.
        /// </summary>
        private Uri fileDropUri = null;
        private bool closed = false;
        /// <summary>
        /// Holds the WebErrorStatus of the last redirected failure. It is posted to the
        /// disconnected page and cleared on the next successful navigation.
        /// </summary>
        private int errorCode = 0;

        // InternetGetConnectedState is actually in Wininet.dll, but there is a different,
        // unrelated function with the same name in Urlmon.dll. This can result in the wrong
        // function being called, so we must specify which dll to use.
        [DllImport("wininet.dll")]
        private extern static bool InternetGetConnectedState(out int Description, int ReservedValue);

        /// <summary>
        /// Prefixes the id with "VEGASHub." before lookup, so LRZ("WindowTitle") reads the
        /// "VEGASHub.WindowTitle" resource.
        /// </summary>
        public static string LRZ(string id) {
            return Vegas.LRZ(string.Format("VEGASHub.{0}", id));
        }

        public FileDrop(Vegas vegas, bool allowWV2RuntimeInstall, Uri fileDropUri) {
            _vegas = vegas;
            this.allowWV2RuntimeInstall = allowWV2RuntimeInstall;
            this.fileDropUri = fileDropUri;

            InitializeComponent();
        }

        public void OnLoad(object sender, RoutedEventArgs e) {
            WebBrowser.DefaultBackgroundColor = Skins.Colors.WindowBackground;

            bool runtimeIsAvailable = false;

            WebView2Runtime theWebView2Runtime = new WebView2Runtime(_vegas, LRZ("WindowTitle"));
            // The ensure call is used only when installation is allowed; otherwise availability is
            // merely checked.
            if (allowWV2RuntimeInstall) // allowNonSilentWV2RuntimeInstall
            {
                runtimeIsAvailable = theWebView2Runtime.EnsureWebView2RuntimeAvailable(this);
            }
            else // It was determined that a WebView2 Runtime will not/can not be installed
            {
                runtimeIsAvailable = theWebView2Runtime.IsWebView2RuntimeAvailable(this);
            }

            if (runtimeIsAvailable)
            {
                StartupWebView2();
            }
            else
            {
                ShowWelcomeMessage("WelcomeMessage");
            }

            // The title is set whichever branch ran.
            this.Title = LRZ("FileDropWindowTitle");
        }

        private void ShowWelcomeMessage(string resourceId) {
            WelcomeMessage.TextWrapping = TextWrapping.Wrap;
            WelcomeMessage.Text = LRZ(resourceId);
            WelcomeMessage.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Repeats the ensure check because it is also reached from RefreshBrowser. As an async
        /// void method, it reports only failures raised inside the try, through the dialog.
        /// </summary>
        private async void StartupWebView2()
        {
            WebView2Runtime theWebView2Runtime = new WebView2Runtime(_vegas, LRZ("WindowTitle"));
            if (theWebView2Runtime.EnsureWebView2RuntimeAvailable(this))
            {
                // Subscribed before EnsureCoreWebView2Async so the completion event cannot be
                // missed. Each call that passes the runtime check adds another subscription.
                WebBrowser.CoreWebView2InitializationCompleted += CoreWebView2InitializationCompleted;
                WebBrowser.NavigationCompleted += WebBrowser_NavigationCompleted;

                try
                {
                    string theUserDataFolder = await theWebView2Runtime.GetCacheFolder();
                    // Passing null as the browser folder makes WebView2 use the installed runtime,
                    // with the cache folder as user data.
                    var theEnv = await CoreWebView2Environment.CreateAsync(null, theUserDataFolder);
                    await WebBrowser.EnsureCoreWebView2Async(theEnv);

                    // The welcome message is hidden only after initialization succeeds.
                    WelcomeMessage.Visibility = System.Windows.Visibility.Collapsed;
                }
                catch (Exception e)
                {
                    // Skips the dialog when the window closed while the awaits were pending.
                    if (!closed)
                    {
                        InformationDialog id = new InformationDialog(_vegas, false, false, false, false, false, "", "", false);
                        id.m_dlgArgs.Title = LRZ("WindowTitle");
                        id.m_dlgArgs.Description = LRZ("ErrWebView2Init") + e.Message;
                        id.SetupDialogStrings();
                        id.ShowDialog();
                    }
                }
            }
        }

        private void WebBrowser_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e) {
            if(e.IsSuccess) {
                // For example, after a failure the local disconnected page loads successfully,
                // this test passes, and " (Error code: N)" is posted with N taken from the stored
                // status.
                if(WebBrowser.Source.ToString().ToLower().Contains("hubdisconnected.html") && errorCode != 0) {
                    string error = string.Format(" (Error code: {0})", errorCode);
                    WebBrowser.CoreWebView2.PostWebMessageAsString(error);    // Updates error code on the page.
                }
                errorCode = 0;
            }
            else {
                bool isConnectedToInternet = IsConnectedToInternet();
                bool isNetworkError = (e.WebErrorStatus == CoreWebView2WebErrorStatus.ConnectionAborted) ||
                                      (e.WebErrorStatus == CoreWebView2WebErrorStatus.ConnectionReset) ||
                                      (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled);

                // Offline, any failure redirects. Online, ConnectionAborted, ConnectionReset and
                // OperationCanceled leave the page as is, while other statuses redirect.
                if(!isConnectedToInternet || !isNetworkError) {
                    // The disconnected page is resolved relative to this assembly's folder.
                    string filePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "VegasHub\\HubDisconnected.html");
                    WebBrowser.Source = new Uri(filePath);

                    errorCode = (int)e.WebErrorStatus;
                }
            }
        }

        private async void CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e) {
            if (e.IsSuccess) {
                WebBrowser.CoreWebView2.Settings.IsStatusBarEnabled = false;
                WebBrowser.CoreWebView2.Settings.IsBuiltInErrorPageEnabled = false;
                WebBrowser.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
                WebBrowser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;

                WebBrowser.CoreWebView2.WebResourceRequested += (object senderWRR, CoreWebView2WebResourceRequestedEventArgs args) => { /* NOOP - This allows the use of NavigationStarting/Completed events (without this it will fail silently)! */ };
                // The "*" filter routes every request of every context through the no-op handler
                // above.
                WebBrowser.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);

                // The capture-phase listener cancels any click made with Ctrl, Alt or Shift held
                // before page handlers or the default link action see it. It is registered for
                // every document created later.
                StringBuilder sb = new StringBuilder(@"document.addEventListener('click', event => {
");
                sb.Append(@"    if (event.ctrlKey || event.altKey || event.shiftKey) {
");
                sb.Append(@"        event.stopPropagation();
");
                sb.Append(@"        event.preventDefault();
");
                sb.Append(@"    }
");
                sb.Append(@"}, true);
");
                string disableNewBrowserWindowCode = await WebBrowser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(sb.ToString());

                WebBrowser.CoreWebView2.Settings.IsScriptEnabled = true;
                WebBrowser.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = true;
                // Web messages must be enabled for PostWebMessageAsString to reach the
                // disconnected page.
                WebBrowser.CoreWebView2.Settings.IsWebMessageEnabled = true;          // For error code notification (see WebBrowser_NavigationCompleted())

                // CoreWebView2 is now non-null, so this call navigates rather than restarting
                // startup.
                RefreshBrowser();
            }
        }

        private bool IsConnectedToInternet() {
            try {
                int outVal;
                return InternetGetConnectedState(out outVal, 0);
            }
            catch {
                return true; // assume we are connected instead of false so that we do not take away functionality
            }
        }

        public void RefreshBrowser() {
            // Before initialization this only starts WebView2 and returns; navigation then happens
            // when initialization completes.
            if (WebBrowser.CoreWebView2 == null) { // start up WebView2 if this is the first Layout time Refresh
                StartupWebView2();
                return;
            }

            // Uri's != operator compares values, so an unchanged page is reloaded instead of
            // navigated again.
            if (WebBrowser.Source != fileDropUri) {
                WebBrowser.Source = fileDropUri;
            }
            else {
                WebBrowser.Reload();
            }
        }

        public void OnClosed(object sender, EventArgs e) {
            if(WebBrowser != null) {
                WebBrowser.Dispose();
            }
            // Read by StartupWebView2's catch to skip the error dialog after closing.
            closed = true;
        }

        private void Grid_KeyUp(object sender, KeyEventArgs e) {
            // F1 is marked handled so it goes no further, and context help opens with a fixed id.
            if (e.Key == Key.F1) {
                e.Handled = true;
                _vegas.ShowContextHelp(37564);
            }
        }
    }
}
