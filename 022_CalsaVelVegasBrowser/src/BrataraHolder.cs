/*
 * Registers this module's host commands and routes each one to a handler. The handlers open the
 * docked browser pane, log in, log out, query the login state or cancel a download, all through
 * the shared HubLoginState singleton. InitializeModule must run before GetCustomCommands, because
 * that method reads preferences through MyVegas and the handlers rely on the Dispatcher and login
 * handler captured there. When DisableUIForVEGASHubLogin is set, only three commands are wired and
 * returned. Handlers catch their exceptions and write them to the host log, and the logout and
 * login-query paths report the resulting state back through SetVEGASHubIsLoggedIn.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using CalsaVel.Vegas.Browser;
using VEGASHub;
using CalsaVel.Vegas.ObroRel;
using System.Windows;
using CalsaVel.Vegas.VegasUtilities;
using System.Windows.Threading;
using System.Runtime.CompilerServices;

namespace CalsaVel.Vegas.Browser {
    // Entry point for custom module
    public class BrataraHolder : ICustomCommandModule {
        internal string hubDBName = "VegasDMAM";
        /// <summary>
        /// Resolves to a VEGAS\HubDB folder under the current user's roaming application data,
        /// computed once per instance.
        /// </summary>
        internal string hubDBPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VEGAS\\HubDB");
        /// <summary>
        /// Null until InitializeModule runs; GetCustomCommands and every handler dereference it.
        /// </summary>
        internal Vegas MyVegas = null;
        /// <summary>
        /// Set only when HandleBrataraInvoked builds a new pane. Handlers that call into the pane
        /// first check that it is non-null and not disposed.
        /// </summary>
        internal BrataraView brataraView = null;
        /// <summary>
        /// Set by the host's AppInitialized event and combined with IsLoadingDockview to form the
        /// pane's allowWV2RuntimeInstall argument.
        /// </summary>
        internal bool isVegasAppInitialized = false;

        // This dispatcher is from the UI thread
        private Dispatcher Dispatcher { get; set; }
        private VEGASLoginHandler theVEGASLoginHandler = null;

        public void InitializeModule(Vegas vegas) {
            MyVegas = vegas;

            MyVegas.AppInitialized += MyVegas_AppInitialized;
            MyVegas.VegasHubStatusChanged += HandleVegasHubStatusChanged;

            // Captures the dispatcher of the thread calling InitializeModule. Later callbacks
            // (status changes and the finalizer) marshal pane work back to it. On a thread without
            // a dispatcher, CurrentDispatcher would create a new one for that thread.
            Dispatcher = Dispatcher.CurrentDispatcher;
            // The handler wraps HandleVEGASHubIsLoggedIn and is handed to every pane this module
            // creates.
            theVEGASLoginHandler = new VEGASLoginHandler(HandleVEGASHubIsLoggedIn);
        }

        void MyVegas_AppInitialized(object sender, EventArgs e) {
            isVegasAppInitialized = true;
        }

        /// <summary>
        /// Runs on the finalizer thread, so disposal of the pane is queued to the captured
        /// dispatcher rather than done here. Exceptions are swallowed, since one escaping a
        /// finalizer would terminate the process.
        /// </summary>
        ~BrataraHolder() {
            try {
                if (brataraView != null) {
                    // The field is cleared right after queuing, which is why ViewDisposeOnUiThread
                    // copies the reference before the queued action runs.
                    ViewDisposeOnUiThread();
                    brataraView = null;
                }
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// Each command is created once per instance; GetCustomCommands configures them and returns
        /// them to the host.
        /// </summary>
        readonly CustomCommand _OpenBrataraGuiCommand = new CustomCommand(CommandCategory.Tools, "BrataraGuiCommand");
        readonly CustomCommand _VEGASHubLogin = new CustomCommand(CommandCategory.Tools, "VEGASHubLogin");
        readonly CustomCommand _VEGASHubLogout = new CustomCommand(CommandCategory.Tools, "VEGASHubLogout");
        readonly CustomCommand _VEGASHubIsLoggedIn = new CustomCommand(CommandCategory.Tools, "VEGASHubIsLoggedIn");
        readonly CustomCommand _VEGASHubLogoutNoUI = new CustomCommand(CommandCategory.Tools, "VEGASHubLogoutNoUI");
        readonly CustomCommand _VEGASHubCancelDownload = new CustomCommand(CommandCategory.Tools, "VEGASHubCancelDownload");

        public ICollection GetCustomCommands() {
            // Invoked subscriptions are added on every call, so a handler runs once for each time
            // this method has been called. The open command is hidden from menus and toolbars, but
            // its keybinding flag is left unchanged.
            _OpenBrataraGuiCommand.DisplayName = "BrataraGui";
            _OpenBrataraGuiCommand.Invoked += HandleBrataraInvoked;
            _OpenBrataraGuiCommand.CanAddToMenu = false;
            _OpenBrataraGuiCommand.CanAddToToolbar = false;

            // Login, logout and the login-state query are wired only when the login UI is allowed.
            // The same preference is read again below to pick the returned set, so both reads must
            // agree for every returned command to have a handler.
            if(!MyVegas.GetPreference(TPreferenceBOOLType.DisableUIForVEGASHubLogin)) {
                _VEGASHubLogin.Invoked += HandleVEGASHubLogin;
                _VEGASHubLogin.CanAddToMenu = false;
                _VEGASHubLogin.CanAddToToolbar = false;
                _VEGASHubLogin.CanAddToKeybindings = false;

                _VEGASHubLogout.Invoked += HandleVEGASHubLogout;
                _VEGASHubLogout.CanAddToMenu = false;
                _VEGASHubLogout.CanAddToToolbar = false;
                _VEGASHubLogout.CanAddToKeybindings = false;

                _VEGASHubIsLoggedIn.Invoked += HandleVEGASHubIsLoggedIn;
                _VEGASHubIsLoggedIn.CanAddToMenu = false;
                _VEGASHubIsLoggedIn.CanAddToToolbar = false;
                _VEGASHubIsLoggedIn.CanAddToKeybindings = false;
            }

            // The no-UI logout and the download cancel are wired regardless of the preference.
            _VEGASHubLogoutNoUI.Invoked += HandleVEGASHubLogoutNoUI;
            _VEGASHubLogoutNoUI.CanAddToMenu = false;
            _VEGASHubLogoutNoUI.CanAddToToolbar = false;
            _VEGASHubLogoutNoUI.CanAddToKeybindings = false;

            _VEGASHubCancelDownload.Invoked += HandleVEGASHubCancelDownload;
            _VEGASHubCancelDownload.CanAddToMenu = false;
            _VEGASHubCancelDownload.CanAddToToolbar = false;
            _VEGASHubCancelDownload.CanAddToKeybindings = false;

            if (!MyVegas.GetPreference(TPreferenceBOOLType.DisableUIForVEGASHubLogin)) {
                // Login UI allowed: all six commands are returned.
                return
                    new[]
                    {
                    _OpenBrataraGuiCommand,
                    _VEGASHubLogin,
                    _VEGASHubLogout,
                    _VEGASHubIsLoggedIn,
                    _VEGASHubLogoutNoUI,
                    _VEGASHubCancelDownload
                    };
            }
            else {
                // Login UI disabled: only the open, no-UI logout and cancel commands are returned.
                return
                    new[]
                    {
                    _OpenBrataraGuiCommand,
                    _VEGASHubLogoutNoUI,
                    _VEGASHubCancelDownload
                    };
            }
        }

        /// <summary>
        /// The work is queued at Background priority, so it runs after higher-priority UI work. The
        /// outer catch covers BeginInvoke itself failing. The inner catch covers failures inside
        /// the queued action, which would otherwise surface on the dispatcher thread.
        /// </summary>
        private void HandleVegasHubStatusChanged(object sender, EventArgs args) {
            try {
                Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => {
                    try {
                        HubLoginState.Instance.SetAuthenticationProvider();
                        // If this query throws, control jumps to the log entry and the pane is not
                        // pointed back at the hub page.
                        bool b_loggedIn = IsLoggedIn();

                        if (brataraView != null && !brataraView.IsDisposed) {
                            ViewSetBrowserSourceToHubUri();
                        }
                    }
                    catch (Exception hle) {
                        MyVegas.LogEvent(string.Format("VEGAS Hub Asset Manager Change Failed: {0}", hle));
                    }
                }));
            }
            catch (Exception e) {
                MyVegas.LogEvent("VEGAS Hub \"SetupAssetManagerIfNeeded\" Failed: " + e.Message);
            }
        }

        void HandleBrataraInvoked(object sender, EventArgs args) {
            try {
                // When the host cannot activate an existing pane, a new one is built and loaded;
                // otherwise the existing pane is reused and brataraView is left unchanged.
                if (!MyVegas.ActivateDockView("BrataraGui")) {
                    // Installing the runtime is allowed only after the app has initialized and
                    // while no dock view is loading. For example, a pane opened before
                    // AppInitialized fires gets false.
                    brataraView = new BrataraView(isVegasAppInitialized && !MyVegas.IsLoadingDockview(), theVEGASLoginHandler);
                    MyVegas.LoadDockView(brataraView);
                }
            }
            catch (Exception e) {
                MyVegas.LogEvent("VEGAS Hub \"HandleBrataraInvoked\" exception: " + e.Message);
            }
        }

        void HandleVEGASHubLogin(object sender, EventArgs args) {
            try {
                bool isDevelopment = String.IsNullOrEmpty(HubLoginState.Instance.ProductKey);
                HubLoginState.Instance.SetAuthenticationProvider();

                // Unlike the logout handlers, this one does not report the resulting state through
                // SetVEGASHubIsLoggedIn.
                bool didLogIn = HandleLoginWithNotify();
            }
            catch (Exception e) {
                MyVegas.LogEvent("VEGASHubLogin Failed: " + e.Message);
            }
        }

        /// <summary>
        /// isLoggedIn starts false, so the reported state depends on where a failure happens. If
        /// the first IsLoggedIn call throws, the host is told false. If Logout throws after a true
        /// check, the host is told true.
        /// </summary>
        void HandleVEGASHubLogout(object sender, EventArgs args) {
            bool isLoggedIn = false;
            try {
                bool showWarningDialog = MyVegas.GetPreference(TPreferenceBOOLType.ShowWarningForVEGASHubLogout);
                bool okToLogout = true;
                // The confirmation is shown only while the warning preference is on. Cancelling
                // skips the logout and also skips the SetVEGASHubIsLoggedIn call.
                if(showWarningDialog) {
                    okToLogout = ConfirmLogout();
                }

                if(okToLogout) {
                    HubLoginState.Instance.SetAuthenticationProvider();
                    try {
                        isLoggedIn = IsLoggedIn();
                        if(isLoggedIn) {
                            HubLoginState.Instance.Logout();
                            // The state is re-queried after Logout so the host receives the actual
                            // state, and the pane moves to the logout page only if the logout took
                            // effect.
                            isLoggedIn = IsLoggedIn();
                            if (!isLoggedIn && brataraView != null && !brataraView.IsDisposed) {
                                ViewSetBrowserSourceToHubLogoutUri();
                            }
                        }
                    }
                    catch (Exception hle) {
                        MyVegas.LogEvent("VEGASHubLogout Failed: " + hle.Message);
                    }

                    MyVegas.SetVEGASHubIsLoggedIn(isLoggedIn);
                }
            }
            catch (Exception e) {
                MyVegas.LogEvent("VEGASHubLogout Failed: " + e.Message);
            }
        }

        // The pane's browser and the logout warning are WPF: reached through these, so the handlers load without WPF.
        [MethodImpl(MethodImplOptions.NoInlining)] void ViewSetBrowserSourceToHubUri() { brataraView.mUserControl.SetBrowserSourceToHubUri(); }
        [MethodImpl(MethodImplOptions.NoInlining)] void ViewSetBrowserSourceToHubLogoutUri() { brataraView.mUserControl.SetBrowserSourceToHubLogoutUri(); }
        [MethodImpl(MethodImplOptions.NoInlining)] void ViewCancelDownload() { brataraView.mUserControl.CancelDownload(); }
        [MethodImpl(MethodImplOptions.NoInlining)] void ViewRefreshBrowser() { brataraView.mUserControl.RefreshBrowser(); }
        /// <summary>
        /// Copies the reference so the queued action still disposes the right view after the caller
        /// clears the field. Dispose errors are swallowed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void ViewDisposeOnUiThread() {
            BrataraView view = brataraView;
            Dispatcher.BeginInvoke((Action)(() => {
                try {
                    view.Dispose();
                }
                catch (Exception) {
                }
            }));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        bool ConfirmLogout() {
                    InformationDialog id = new InformationDialog(MyVegas, false, true, true, false, false, "", "", false);
                    id.m_dlgArgs.Title = Vegas.LRZ("HubExplorer.ButtonHubLogout");
                    id.m_dlgArgs.Description = Vegas.LRZ("VEGASHub.LogOutWarning");
                    id.SetupDialogStrings();
                    id.ShowDialog();

                    // Ticking DontAskAgain turns the warning preference off, so later logouts skip
                    // this dialog.
                    MyVegas.SetPreference(TPreferenceBOOLType.ShowWarningForVEGASHubLogout, !id.m_dlgArgs.DontAskAgain);

                    // Returns true unless the dialog was cancelled.
                    return !id.m_dlgArgs.WasCancelled;
        }

        /// <summary>
        /// Does nothing when no live pane exists.
        /// </summary>
        void HandleVEGASHubCancelDownload(object sender, EventArgs args) {
            try {
                if (brataraView != null && !brataraView.IsDisposed) {
                    ViewCancelDownload();
                }
            }
            catch (Exception e) {
                MyVegas.LogEvent("VEGASHubCancelDownload Failed: " + e.Message);
            }
        }

        /// <summary>
        /// Follows the same steps as HandleVEGASHubLogout without a confirmation dialog, and
        /// refreshes the pane's browser instead of navigating to the logout page.
        /// </summary>
        void HandleVEGASHubLogoutNoUI(object sender, EventArgs args) {
            bool isLoggedIn = false;
            try {
                bool okToLogout = true;
                if(okToLogout) {
                    HubLoginState.Instance.SetAuthenticationProvider();
                    try {
                        isLoggedIn = IsLoggedIn();
                        if(isLoggedIn) {
                            HubLoginState.Instance.Logout();
                            isLoggedIn = IsLoggedIn();
                            if (!isLoggedIn && brataraView != null && !brataraView.IsDisposed) {
                                ViewRefreshBrowser();
                            }
                        }
                    }
                    catch (Exception hle) {
                        MyVegas.LogEvent("VEGASHubLogoutNoUI Failed: " + hle.Message);
                    }

                    MyVegas.SetVEGASHubIsLoggedIn(isLoggedIn);
                }
            }
            catch (Exception e) {
                MyVegas.LogEvent("VEGASHubLogoutNoUI Failed: " + e.Message);
            }
        }

        /// <summary>
        /// Also serves as the callback inside the login handler given to panes. If the state query
        /// throws, the token cache is reset and the provider reapplied, and the host is told false.
        /// SetVEGASHubIsLoggedIn sits outside the try, so its own exceptions reach the caller.
        /// </summary>
        void HandleVEGASHubIsLoggedIn(object sender, EventArgs args) {
            bool isLoggedIn = false;
            try {
                HubLoginState.Instance.SetAuthenticationProvider();
                try {
                    isLoggedIn = IsLoggedIn();
                }
                catch (Exception) {
                    HubAuthProvider.ResetBelrinorHubTokenCache();
                    HubLoginState.Instance.SetAuthenticationProvider();
                }
            }
            catch (Exception e) {
                MyVegas.LogEvent("VEGASHubIsLoggedIn Failed: " + e.Message);
            }

            MyVegas.SetVEGASHubIsLoggedIn(isLoggedIn);
        }

        /// <summary>
        /// Exceptions pass to the caller, and each caller decides how a failed query is reported.
        /// </summary>
        private bool IsLoggedIn() {
            try {
                return HubLoginState.Instance.IsLoggedIn();
            }
            catch (Exception) {
                throw;
            }
        }

        /// <summary>
        /// Returns false without showing a dialog when a session already exists; otherwise it
        /// returns the dialog's result.
        /// </summary>
        private bool HandleLoginWithNotify() {
            try {
                bool didLogIn = false;
                if(!HubLoginState.Instance.IsLoggedIn()) {
                    didLogIn = HubLoginState.Instance.ShowLoginDialogWithNotify();
                }
                return didLogIn;
            }
            catch (Exception) {
                throw;
            }
        }
    }
}
