/*
 * Acts as the host's custom command module and exposes three login-related commands through
 * GetCustomCommands. InitializeModule hooks assembly resolution, fills the shared HubIntegration
 * slots with connector instances, starts capture import, wires command and login-change handlers,
 * and then reads the cache folder from the hub settings. Login, logout and state queries all block
 * on the authentication tasks and end in UpdateLoginState, which pushes the logged-in flag to the
 * host.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows;
using CalsaVel.Vegas.SolreLio.Connector;
using CalsaVel.Vegas.SolreLio.Implementation.Connector;

namespace CalsaVel.Vegas.SolreLio.Implementation
{
    public class ModuleCommandHandler : ICustomCommandModule
    {
        private readonly AssemblyLoader _assemblyLoader = new AssemblyLoader();
        private readonly CaptureModule _captureModule = new CaptureModule();
        private readonly CustomCommand _VEGASHubLogin = new CustomCommand(CommandCategory.File, "VEGASHubLogin");
        private readonly CustomCommand _VEGASHubLogout = new CustomCommand(CommandCategory.File, "VEGASHubLogout");
        private readonly CustomCommand _VEGASHubIsLoggedIn = new CustomCommand(CommandCategory.File, "VEGASHubIsLoggedIn");

        private Vegas _vegas;
        private string CacheFolder { get; set; }

        public ICollection GetCustomCommands()
        {
            return new[]
            {
                _VEGASHubIsLoggedIn,
                _VEGASHubLogin,
                _VEGASHubLogout
            };
        }

        public void InitializeModule(Vegas vegas)
        {
            // The resolve handler is hooked before any connector is constructed, so that
            // assemblies found in the hub subfolder or beside this assembly can be resolved when
            // they are first loaded.
            _assemblyLoader.Initialize();

            _vegas = vegas;

            // HubIntegration is static state shared with CaptureModule and the handlers below;
            // these assignments come before _captureModule.Initialize and InitializeEventHandler,
            // which subscribe to events on the CaptureConnector and Authentication set here.
            HubIntegration.Authentication = new Authentication();
            HubIntegration.Container = new Container();
            HubIntegration.Settings = new Settings();
            HubIntegration.BaseEvents = new BaseEvents();
            HubIntegration.CaptureConnector = new CaptureConnector();
            HubIntegration.ServicesConnector = new ServicesConnector();
            HubIntegration.PreviewInfoConnector = new PreviewInfoConnector();

            _captureModule.Initialize(vegas);
            InitializeCommands();
            InitializeEventHandler();
            // This is read last, after Settings exists; until it is set, UpdateLoginState sees an
            // empty CacheFolder and skips the folder check.
            CacheFolder = GetCacheFolder();
        }

        private void InitializeCommands()
        {
            _VEGASHubIsLoggedIn.Invoked += HandleVEGASHubIsLoggedIn;
            // The three commands are kept out of menus, toolbars and key bindings and are reached
            // only through their Invoked handlers.
            _VEGASHubIsLoggedIn.CanAddToMenu = false;
            _VEGASHubIsLoggedIn.CanAddToToolbar = false;
            _VEGASHubIsLoggedIn.CanAddToKeybindings = false;

            _VEGASHubLogin.Invoked += HandleVEGASHubLogin;
            _VEGASHubLogin.CanAddToMenu = false;
            _VEGASHubLogin.CanAddToToolbar = false;
            _VEGASHubLogin.CanAddToKeybindings = false;

            _VEGASHubLogout.Invoked += HandleVEGASHubLogout;
            _VEGASHubLogout.CanAddToMenu = false;
            _VEGASHubLogout.CanAddToToolbar = false;
            _VEGASHubLogout.CanAddToKeybindings = false;
        }

        private void InitializeEventHandler()
        {
            HubIntegration.Authentication.LoginStateChangedEventInvoked += (s, e) => HandleLoginStateChangedEvent();
        }

        /// <summary>
        /// Raised by HubIntegration.Authentication; the refresh is handed to RunOnUiThread instead
        /// of running directly on the thread that raised the event.
        /// </summary>
        private void HandleLoginStateChangedEvent()
        {
            // Where WPF cannot load, the state is updated at once, on the event stream's thread.
            CalsaVel.Vegas.VegasUtilities.VEGASCaptureImport.RunOnUiThread(UpdateLoginState);
        }

        private void HandleVEGASHubIsLoggedIn(object sender, EventArgs args)
        {
            UpdateLoginState();
        }

        private void HandleVEGASHubLogin(object sender, EventArgs args)
        {
            // Blocks on the login task, and the state is refreshed only when Login reports true,
            // so a false result leaves the host's flag as it was.
            if (HubIntegration.Authentication.Login().GetAwaiter().GetResult())
            {
                UpdateLoginState();
            }
        }

        private void HandleVEGASHubLogout(object sender, EventArgs args)
        {
            if (HubIntegration.Authentication.Logout().GetAwaiter().GetResult())
            {
                UpdateLoginState();
            }
        }

        private string GetCacheFolder()
        {
            // Settings are fetched synchronously; an unset Settings slot or a null result returns
            // null, which UpdateLoginState treats as no folder to check.
            var settings = HubIntegration.Settings?.GetHubSettingsAsync().GetAwaiter().GetResult();
            if (settings != null)
            {
                string cacheFolder = settings?.GetConfigurationValue("WebViewConfiguration", "CacheFolder");
                // Environment variables are expanded and forward slashes become the platform
                // separator, so on Windows "%TEMP%/cache" turns into the TEMP path followed by
                // "\cache".
                cacheFolder = Environment.ExpandEnvironmentVariables(cacheFolder).Replace('/', Path.DirectorySeparatorChar);
                return cacheFolder;
            }
            return null;
        }

        private void UpdateLoginState()
        {
            bool isLoggedIn = HubIntegration.Authentication.LoggedIn().GetAwaiter().GetResult();
            _vegas.SetVEGASHubIsLoggedIn(isLoggedIn);

            // When logged in but the configured cache folder is missing, a logout is requested
            // without waiting for its task; the host flag set just above still reads true at this
            // point.
            if (isLoggedIn && !String.IsNullOrEmpty(CacheFolder) && !Directory.Exists(CacheFolder))
            {
                HubIntegration.Authentication.Logout();
            }
        }
    }
}
