/*
 * Keeps one process-wide object that tracks the user's hub sign-in and produces the URLs the host
 * opens for hub pages, online help and text-to-speech. Most operations branch on the host
 * preference PREF_bUseBelrinorIntegrationSDK and go either through
 * SolreLio.HubIntegration.Authentication or through MxHubUser and the OpenID provider from
 * HubAuthProvider. The constructor, reached through Instance, truncates hub.log, copies host
 * culture, version and preference URLs into vegasProductInformation, and configures the shared
 * hubUrlBuilder. Each URL method then sets a new base URL on that builder before building.
 * GetHubToken writes the token or a status word into hubToken and UserHubtoken, and HubUseToken
 * reads them back.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using Belrinor.Hub.Sdk.SdkInterface;

namespace CalsaVel.Vegas.ObroRel
{
    public sealed class HubLoginState
    {
        public event LoginStateChangeEventHandler ChangeEvent;

        // Subscribe to changes
        public void SubscribeToLoginCancelledEvent(LoginStateChangeEventHandler theHandler)
        {
            ChangeEvent += theHandler;
        }

        // Unsubscribe from changes
        public void UnsubscribeToLoginCancelledEvent(LoginStateChangeEventHandler theHandler)
        {
            ChangeEvent -= theHandler;
        }

        // Invoke the Change event
        public void FireLoginCancelledEvent()
        {
            // A new args object is made on every call and kept in the public loginEventArgs field,
            // so it still holds the last cancellation after the handlers return.
            loginEventArgs = new LoginEventArgs();
            loginEventArgs.bCancelled = true;
            // With no subscribers the event field is null, so raising is skipped rather than
            // throwing.
            if (ChangeEvent != null)
            {
                ChangeEvent(this, loginEventArgs);
            }
        }

        /// <summary>
        /// Builds the URL for the hub app page. When logged in, it fetches a one-time auto-login
        /// URL from whichever SDK the preference selects. It blocks on that task and stores the
        /// result in AutoLoginUrlString. The result is then rebuilt through hubUrlBuilder with '#'
        /// parameters. When logged out, it returns the logout URL instead. It returns an empty
        /// string if any step throws or if no URI was obtained.
        /// </summary>
        public string GetHubUrlString()
        {
            string urlString = string.Empty;
            try
            {
                bool loggedIn = IsLoggedIn();
                if (loggedIn == true)
                {
                    Uri autoLoginUri = null;

                    if (_vegas.GetPreference(TPreferenceBOOLType.PREF_bUseBelrinorIntegrationSDK))
                    {
                        if (SolreLio.HubIntegration.Authentication != null)
                        {
                            // The version is read again here for the request object;
                            // SetProductInformation keeps its own copy for the builder.
                            _vegas.GetVersionInfo(out uint major, out uint minor, out uint patch);
                            SolreLio.Option.UrlRequest param =
                                new SolreLio.Option.UrlRequest()
                                {
                                    Culture = _vegas.AppCultureInfo.ToString(),
                                    ProductId = _vegas.GetPreference((TPreferenceStringType)TPreferenceStringType.k_Vegas13_PREF_HubProductId),
                                    Version = new SolreLio.Option.Version()
                                    {
                                        Major = Convert.ToString(major),
                                        Minor = Convert.ToString(minor),
                                        Patch = Convert.ToString(patch),
                                    }
                                };

                            // Task.Run moves the SDK call onto the thread pool, and .Result blocks
                            // the calling thread until the URL arrives.
                            SolreLio.Model.IGetUrlResponse GetUrlResponse = Task.Run(() =>
                                SolreLio.HubIntegration.Authentication.GetAutoLoginUrl(param)).Result;
                            // A null response or a null Url makes the Uri constructor throw, which
                            // ends in the catch below with an empty result.
                            autoLoginUri = new Uri(GetUrlResponse?.Url);
                        }
                    }
                    else
                    {
                        Belrinor.Hub.Sdk.OpenIdConnectAuth.BelrinorHubOpenIdConnectAuthenticationProvider authenticationProvider =
                            HubAuthProvider.GetMxAuthProvider();
                        autoLoginUri = Task.Run(() =>
                            authenticationProvider.GetAutoLoginUrl(Instance.ProductKey)).Result;
                    }
                    if (autoLoginUri != null)
                    {
                        Instance.AutoLoginUrlString = autoLoginUri.AbsoluteUri;
                        // GetLeftPart(UriPartial.Path) drops the query and fragment, so only
                        // scheme, host and path reach the log.
                        Instance.LogMessage("Retrieved AutoLoginUrl = " + autoLoginUri.GetLeftPart(UriPartial.Path));
                        // Replaces the base URL of the shared builder; the product key, culture
                        // and version set in SetProductInformation stay as they were.
                        hubUrlBuilder.WithBaseUrl(autoLoginUri.AbsoluteUri);
                        urlString = hubUrlBuilder.Build(HubUrlBuilder.eUrlType.App);
                    }
                }
                else
                {
                    urlString = GetAbsoluteLogoutUrlString();
                }
            }
            catch (Exception ex)
            {
                Instance.LogMessage("HubLoginDialog authenticationProvider.GetAutoLoginUrl Failed: " + ex.Message);
            }

            return urlString;
        }
        /// <summary>
        /// Asks the URL provider for the text-to-speech page link and rebuilds it as an App URL. An
        /// empty link makes WithBaseUrl throw, and any failure is logged and returns an empty
        /// string.
        /// </summary>
        public string GetTtsUrlString()
        {
            string urlString = string.Empty;
            try
            {
                // This call itself builds the provider query through hubUrlBuilder, so the
                // builder's base URL is set twice within this method.
                string urlFromUrlProvider = HubUtilities.GetText2SpeechUrlFromUrlProvider();
                hubUrlBuilder.WithBaseUrl(urlFromUrlProvider);
                urlString = hubUrlBuilder.Build(HubUrlBuilder.eUrlType.App);
            }
            catch (Exception ex)
            {
                Instance.LogMessage("GetTtsUrlString Failed: " + ex.Message);
            }
            return urlString;
        }

        /// <summary>
        /// Only this class can read the value; SyncWebLogin uses an empty one to decide whether to
        /// run the synchronous auto-login first.
        /// </summary>
        public string AutoLoginUrlString { private get { return vegasProductInformation.AutoLoginUrlString; } set { vegasProductInformation.AutoLoginUrlString = (value == null) ? null : value.ToString(); } }

        /// <summary>
        /// Returns the stored token only when it is a real token. Null, an empty string, or any
        /// value whose case-insensitive prefix is UNKNOWN, ERROR, TRIAL or LOG (which covers
        /// "LOGGED OUT") gives null. These are the status words GetHubToken stores in place of a
        /// token.
        /// </summary>
        public string HubUseToken
        {
            get
            {
                if (string.IsNullOrEmpty(vegasProductInformation.UserHubtoken))
                    return null;
                if (vegasProductInformation.UserHubtoken.StartsWith("UNKNOWN", StringComparison.InvariantCultureIgnoreCase))
                    return null;
                if (vegasProductInformation.UserHubtoken.StartsWith("ERROR", StringComparison.InvariantCultureIgnoreCase))
                    return null;
                if (vegasProductInformation.UserHubtoken.StartsWith("TRIAL", StringComparison.InvariantCultureIgnoreCase))
                    return null;
                if (vegasProductInformation.UserHubtoken.StartsWith("LOG", StringComparison.InvariantCultureIgnoreCase))
                    return null;
                return vegasProductInformation.UserHubtoken;
            }
        }
        /// <summary>
        /// Starts as a bare file name; InitHubLog replaces it with the full path under the local
        /// application data folder.
        /// </summary>
        private string hubLog = ("hub.log");
        private readonly Vegas _vegas;

        private readonly object lockLogMessage = new object();
        private readonly HubUrlBuilder hubUrlBuilder = new HubUrlBuilder();

        /// <summary>
        /// Holds either the last token or a status word from GetHubToken; SetProductInformation
        /// copies it into UserHubtoken.
        /// </summary>
        private string hubToken = "";
        private readonly BelrinorId2 vegasProductInformation = new BelrinorId2();

        /// <summary>
        /// Private, so instances only come from Instance. The log is set up first because
        /// SetProductInformation may write to it through LogException.
        /// </summary>
        private HubLoginState()
        {
            _vegas = DomainManager.VegasDomainManager.GetVegas();
            InitHubLog();
            SetProductInformation();
            // This is a process-wide setting, not limited to this class, and it replaces whatever
            // protocol set was active before.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Double-checked creation under MyLock: the outer test avoids locking once the instance
        /// exists, and the inner test stops two threads that both saw null from each building one.
        /// An exception in the constructor reaches the caller, and a later access tries again.
        /// </summary>
        public static HubLoginState Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (MyLock)
                    {
                        if (instance == null)
                        {
                            instance = new HubLoginState();
                        }
                    }
                }

                return instance;
            }
        }

        public string ProductKey { get { return vegasProductInformation.ProductKey; } }
        /// <summary>
        /// Copies host data into vegasProductInformation and feeds the builder. For example,
        /// version 21.0.187 becomes the strings "21", "0" and "187". If a preference is empty or
        /// the culture is not in the xx-XX form, the builder throws partway through the chain. In
        /// that case only the earlier With calls have taken effect, and every later Build throws
        /// InvalidOperationException.
        /// </summary>
        private void SetProductInformation()
        {
            vegasProductInformation.TwoLetterLanguage = _vegas.AppCultureInfo.TwoLetterISOLanguageName;
            vegasProductInformation.Language = _vegas.AppCultureInfo.Name;
            vegasProductInformation.Product = _vegas.ShortAppName;
            vegasProductInformation.Serialnumber = _vegas.AppSerialNumber;
            vegasProductInformation.UserHubtoken = hubToken;
            vegasProductInformation.ProductKey = _vegas.GetPreference((TPreferenceStringType)TPreferenceStringType.k_Vegas13_PREF_HubProductId);
            vegasProductInformation.VegasHubWebURL = _vegas.GetPreference((TPreferenceStringType)TPreferenceStringType.k_Vegas13_PREF_HubWebURL);
            vegasProductInformation.VegasUrlProviderUrl = _vegas.GetPreference((TPreferenceStringType)TPreferenceStringType.k_Vegas22_PREF_UrlProvider);

            // These starting values are replaced by GetVersionInfo through its out parameters.
            uint major = 1;
            uint minor = 0;
            uint build = 0;
            _vegas.GetVersionInfo(out major, out minor, out build);
            vegasProductInformation.Major = Convert.ToString(major);
            vegasProductInformation.Minor = Convert.ToString(minor);
            vegasProductInformation.Build = Convert.ToString(build);

            try
            {
                hubUrlBuilder.WithProductKey(vegasProductInformation.ProductKey)
               .WithCulture(vegasProductInformation.Language)
               .WithMajor(vegasProductInformation.Major)
               .WithMinor(vegasProductInformation.Minor)
               .WithPatch(vegasProductInformation.Build);
            }
            catch (Exception ex)
            {
                LogException(ex, "Error setting up URL builder");
            }
        }

        /// <summary>
        /// Writes each derived URL to hub.log. There is no try here, so a throw from the first
        /// builder call stops the remaining lines.
        /// </summary>
        public void TestAllUrls()
        {
            LogMessage(string.Format("AbsoluteLogoutUrl = {0}", GetAbsoluteLogoutUrlString()));
            LogMessage(string.Format("UrlState = {0}", GetUrlStateString()));
            LogMessage(string.Format("OnlineHelpUrl = {0}", GetOnlineHelpUrlProviderString()));
            LogMessage(string.Format("Text2SpeechQueryUrl = {0}", GetText2SpeechQueryUrlProviderString()));
            LogMessage(string.Format("Text2SpeechAuthenticationCallbackUrl = {0}", GetText2SpeechAuthenticationCallbackUrlString()));
        }

        /// <summary>
        /// These four switch host preferences that Logout and the login dialogs set after they act.
        /// </summary>
        public void ClearAutoLoginUrlString() { _vegas.SetPreference(TPreferenceBOOLType.PREF_bUseAutoLoginUrlString, false); }
        public void SetUseAutoLoginUrlString() { _vegas.SetPreference(TPreferenceBOOLType.PREF_bUseAutoLoginUrlString, true); }
        public void ClearLogoutUrlString() { _vegas.SetPreference(TPreferenceBOOLType.PREF_bUseLogoutUrlString, false); }
        public void SetUseLogoutUrlString() { _vegas.SetPreference(TPreferenceBOOLType.PREF_bUseLogoutUrlString, true); }

        public string GetAbsoluteLogoutUrlString()
        {
            // Trailing slashes are trimmed so exactly one '/' separates the hub web URL from
            // "logout". The result gets '#' parameters and throws if the builder cannot build.
            string url = vegasProductInformation.VegasHubWebURL.TrimEnd(new char[] { '/' }) + "/logout";
            return hubUrlBuilder.WithBaseUrl(url).Build(HubUrlBuilder.eUrlType.App);
        }
        public string GetUrlStateString()
        {
            // Returns a plain string and does not go through the builder, so it gets no product
            // parameters.
            return vegasProductInformation.VegasHubWebURL.TrimEnd(new char[] { '/' }) + "/?state=";
        }
        public string GetOnlineHelpUrlProviderString()
        {
            // For a German culture the query is the provider URL + "/?detail=help_de". Build
            // splits at '?', keeps the provider URL with one trailing '/', and emits
            // "?detail=help_de&productkey=...&major=...", because Backend uses '?'.
            string vegasVersionQueryString = vegasProductInformation.VegasUrlProviderUrl.TrimEnd(new char[] { '/' })
                            + "/?detail=help_" + vegasProductInformation.TwoLetterLanguage;
            return hubUrlBuilder.WithBaseUrl(vegasVersionQueryString).Build(HubUrlBuilder.eUrlType.Backend);
        }
        public string GetText2SpeechQueryUrlProviderString()
        {
            string vegasVersionQueryString = vegasProductInformation.VegasUrlProviderUrl.TrimEnd(new char[] { '/' })
                            + "/?detail=hub_tts_ui";
            return hubUrlBuilder.WithBaseUrl(vegasVersionQueryString).Build(HubUrlBuilder.eUrlType.Backend);
        }
        public string GetText2SpeechAuthenticationCallbackUrlString()
        {
            // Like GetUrlStateString, this is plain concatenation, with no builder parameters and
            // no validation.
            return vegasProductInformation.VegasHubWebURL.TrimEnd(new char[] { '/' })
                            + "/authentication/login";
        }

        public void SetAuthenticationProvider()
        {
            var authenticationProvider = HubAuthProvider.GetMxAuthProvider();
            MxHubUser.Instance.SetAuthenticationProvider(authenticationProvider);
        }

        public Belrinor.Hub.Sdk.OpenIdConnectAuth.BelrinorHubOpenIdConnectAuthenticationProvider GetAuthenticationProvider()
        {
            return HubAuthProvider.GetMxAuthProvider();
        }
        /// <summary>
        /// async void, so callers cannot await it, and UserHubtoken changes only after the token
        /// request finishes. The status words it stores (TRIAL: n, LOGGED OUT, UNKNOWN, ERROR) are
        /// the ones HubUseToken filters out. This path always uses the OpenID provider, whatever
        /// the integration preference says.
        /// </summary>
        public async void GetHubToken()
        {
            Belrinor.Hub.Sdk.OpenIdConnectAuth.BelrinorHubOpenIdConnectAuthenticationProvider authenticationProvider = null;
            try
            {
                authenticationProvider = HubAuthProvider.GetMxAuthProvider();
                Belrinor.Hub.Sdk.SdkInterface.MxHubUser.Instance.SetAuthenticationProvider(authenticationProvider);
                bool loggedIn = IsLoggedIn();
                if (loggedIn == false)
                {
                    if (_vegas.IsTrialMode)
                        hubToken = string.Format("TRIAL: {0}", _vegas.TrialDaysRemaining);
                    else
                        hubToken = "LOGGED OUT";
                }
                else
                {
                    // The provider's scope is narrowed to OpenId only for this token request; the
                    // finally block puts AutoSelect back.
                    authenticationProvider.SetOverrideScope(Belrinor.Hub.Sdk.OpenIdConnectAuth.BelrinorHubOpenIdConnectAuthenticationProvider.eScope.OpenId);
                    string token = await authenticationProvider.GetToken();
                    hubToken = token;
                    if (hubToken == null || hubToken == "")
                    {
                        hubToken = "UNKNOWN";
                        _vegas.LogEvent("Hub token query returned null or empty string");
                    }
                }
                vegasProductInformation.UserHubtoken = hubToken;
            }
            catch (Exception ex)
            {
                hubToken = "ERROR";
                vegasProductInformation.UserHubtoken = hubToken;
                _vegas.LogEvent("Hub token query failed: " + ex.ToString());
            }
            finally
            {
                // Runs on success and on failure. The null check covers a throw from
                // GetMxAuthProvider before the provider was assigned.
                authenticationProvider?.SetOverrideScope(Belrinor.Hub.Sdk.OpenIdConnectAuth.BelrinorHubOpenIdConnectAuthenticationProvider.eScope.AutoSelect);
            }
        }
        /// <summary>
        /// Asks whichever SDK the preference selects and blocks on the integration SDK's task. It
        /// returns false when that SDK's Authentication is null or when any call throws.
        /// </summary>
        public bool IsLoggedIn()
        {
            try
            {
                if (_vegas.GetPreference(TPreferenceBOOLType.PREF_bUseBelrinorIntegrationSDK))
                {
                    return SolreLio.HubIntegration.Authentication != null ? SolreLio.HubIntegration.Authentication.LoggedIn().Result : false;
                }
                else
                {
                    return Belrinor.Hub.Sdk.SdkInterface.MxHubUser.Instance.IsLoggedIn();
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// The integration path only calls that SDK's Logout. The other path also switches the
        /// auto-login and logout preferences and writes to hub.log. Both paths then push a fresh
        /// IsLoggedIn result to the host.
        /// </summary>
        public void Logout()
        {
            try
            {
                if (_vegas.GetPreference(TPreferenceBOOLType.PREF_bUseBelrinorIntegrationSDK))
                {
                    if (SolreLio.HubIntegration.Authentication != null)
                    {
                        SolreLio.HubIntegration.Authentication.Logout();
                    }
                }
                else
                {
                    Belrinor.Hub.Sdk.SdkInterface.MxHubUser.Instance.Logout();
                    ClearAutoLoginUrlString();
                    LogMessage("LOGGED OUT");
                    SetUseLogoutUrlString();
                }
                _vegas.SetVEGASHubIsLoggedIn(IsLoggedIn());

            }
            catch (Exception ex)
            {
                LogMessage("LOGGED OUT ... " + ex.Message);
            }
        }
        /// <summary>
        /// Shows the login dialog modally and always sets the auto-login preference afterwards,
        /// even when the user cancels. It returns false only when the dialog reports a cancel. An
        /// exception returns true.
        /// </summary>
        public bool ShowLoginDialog()
        {
            try
            {
                Browser.HubLoginDialog hubLoginDialog = new Browser.HubLoginDialog(_vegas, false, false);
                hubLoginDialog.m_dlgArgs.Title = Vegas.LRZ("VEGASHub.LoginDialogTitle");
                hubLoginDialog.SetupDialogStrings();
                hubLoginDialog.ShowDialog();
                SetUseAutoLoginUrlString();
                return !hubLoginDialog.m_dlgArgs.WasCancelled;
            }
            catch (Exception)
            {
                return true;
            }
        }
        /// <summary>
        /// With the integration preference off, this matches ShowLoginDialog except for the third
        /// dialog argument. With it on, the result depends on LoginRequested. On that path
        /// LoginRequested returns an empty string, so the result is false.
        /// </summary>
        public bool ShowLoginDialogWithNotify()
        {
            bool loginSuccessful;
            if (!_vegas.GetPreference(TPreferenceBOOLType.PREF_bUseBelrinorIntegrationSDK))
            {
                try
                {
                    Browser.HubLoginDialog hubLoginDialog = new Browser.HubLoginDialog(_vegas, false, true);
                    hubLoginDialog.m_dlgArgs.Title = Vegas.LRZ("VEGASHub.LoginDialogTitle");
                    hubLoginDialog.SetupDialogStrings();
                    hubLoginDialog.ShowDialog();
                    SetUseAutoLoginUrlString();
                    loginSuccessful = !hubLoginDialog.m_dlgArgs.WasCancelled;
                }
                catch (Exception)
                {
                    loginSuccessful = true;
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(LoginRequested()))
                {
                    loginSuccessful = true;
                }
                else
                {
                    loginSuccessful = false;
                }
            }
            return loginSuccessful;
        }
        /// <summary>
        /// Starts a login when needed. Under the integration SDK it calls Login without waiting and
        /// returns an empty string. Otherwise, a logged-in user gets the escaped hub URL from
        /// SyncWebLogin. A logged-out user gets an empty string after a login command is queued on
        /// the UI thread.
        /// </summary>
        public string LoginRequested()
        {
            if (_vegas.GetPreference(TPreferenceBOOLType.PREF_bUseBelrinorIntegrationSDK))
            {
                if (!IsLoggedIn())
                {
                    if(SolreLio.HubIntegration.Authentication != null)
                    {
                        SolreLio.HubIntegration.Authentication.Login();
                    }
                    // login requested is true;
                    // so we have to wait to show results
                }
                return "";
            }

            if (IsLoggedIn())
            {
                return SyncWebLogin();
            }
            else
            {
                PerformSdkLogin();
                // login requested is true;
                // so we have to wait to show results
            }
            return "";
        }
        /// <summary>
        /// Refreshes product information, including copying hubToken back into UserHubtoken. If no
        /// auto-login URL is cached yet, the dialog's synchronous auto-login work runs first. Any
        /// exception returns an empty string.
        /// </summary>
        public string SyncWebLogin()
        {
            try
            {
                SetProductInformation();
                if (string.IsNullOrEmpty(AutoLoginUrlString))
                {
                    Browser.HubLoginDialog hubLoginDialog = new Browser.HubLoginDialog(_vegas, true, false);
                    hubLoginDialog.SynchrDoAutoLoginWork();
                }
                return Uri.EscapeUriString(GetHubUrlString());
            }
            catch (Exception)
            {
                return "";
            }
        }
        private void PerformSdkLogin()
        {
            try
            {
                // BeginInvoke only queues the command on the WPF dispatcher, so this returns
                // before the login view opens. Failures while queuing are swallowed.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    DomainManager.VegasDomainManager.InvokeCustomCmdByName("View.VEGASHubLogin");
                }));
            }
            catch (Exception)
            {
            }
        }
        private void InitHubLog()
        {
            // Runs once from the constructor. File.CreateText overwrites an existing hub.log, so
            // each new instance starts a fresh log headed by the Windows ReleaseId. A registry or
            // file error here is not caught and escapes from the constructor.
            hubLog = Path.Combine(_vegas.GetApplicationDataPath(Environment.SpecialFolder.LocalApplicationData), hubLog);
            string value = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ReleaseId", "")?.ToString();
            using (StreamWriter sw = File.CreateText(hubLog))
            {
                string content = DateTime.Now.ToString() + " Windows Release Id: " + value;
                sw.WriteLine(content);
            }
        }

        /// <summary>
        /// The lock keeps appends from different threads from interleaving. Each line is prefixed
        /// with the local time, and write failures are dropped.
        /// </summary>
        public void LogMessage(string message)
        {
            lock (lockLogMessage)
            {
                try
                {
                    using (StreamWriter sw = File.AppendText(hubLog))
                    {
                        message = string.Format("{0}: {1}", DateTime.Now.ToString(), message);
                        sw.WriteLine(message);
                    }
                }
                catch
                {
                    //nothing to do, except silently ignore
                }
            }
        }
        /// <summary>
        /// Same locking and timestamp as LogMessage. The exception's Message is added after ".
        /// Exception message:" unless includeExceptionMessage is false.
        /// </summary>
        public void LogException(Exception ex, string message, string title = "", bool includeExceptionMessage = true)
        {
            lock (lockLogMessage)
            {
                try
                {
                    using (StreamWriter sw = File.AppendText(hubLog))
                    {
                        message = string.Format("{0}: {1}", DateTime.Now.ToString(), message);
                        if (includeExceptionMessage)
                        {
                            sw.WriteLine(string.Format("{0}. Exception message: {1}", message, ex.Message));
                        }
                        else
                        {
                            sw.WriteLine(message);
                        }
                    }
                }
                catch
                {
                    //nothing to do, except silently ignore
                }
            }
        }
        /// <summary>
        /// Returns the current token from the SDK chosen by the preference. A null response, a null
        /// Authentication (which throws inside the try) or any other exception gives null.
        /// </summary>
        public async Task<string> GetLoginTokenAsync()
        {
            try
            {
                if (_vegas.GetPreference(TPreferenceBOOLType.PREF_bUseBelrinorIntegrationSDK))
                {
                    var getTokenResponse = await SolreLio.HubIntegration.Authentication.GetToken();
                    return getTokenResponse?.Token;
                }
                else
                {
                    return await Belrinor.Hub.Sdk.SdkInterface.MxHubUser.Instance.GetToken();
                }
            }
            catch
            {
                // Nothing special
            }
            return null;
        }
        private static readonly object MyLock = new object();
        private static HubLoginState instance = null;

        /// <summary>
        /// Overwritten by every FireLoginCancelledEvent.
        /// </summary>
        public LoginEventArgs loginEventArgs;

        public delegate void LoginStateChangeEventHandler(object sender, LoginEventArgs eventArgs);

    }
}
