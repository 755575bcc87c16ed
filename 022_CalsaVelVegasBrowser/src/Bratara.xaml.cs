/*
 * Hosts a WebView2 browser in a WPF user control: it limits where the browser may navigate, acts
 * on JSON web messages about login and stock media, and turns browser downloads into media in the
 * host project. OnLoad checks for the runtime, or installs it, then StartupWebView2 creates the
 * environment, and CoreWebView2InitializationCompleted applies settings and navigates to the hub
 * URL that HubLoginState gives. Each download is caught in CoreWebView2_DownloadStarting and keyed
 * in DlInfoList by an MD5 of its URL. Its progress goes to Project.COM, and when it completes,
 * PerformMediaPoolActions runs on the UI thread. Web messages set one-shot fields that the next
 * started download takes over, and a cancel request from the host is applied on that download's
 * next progress event.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using System.IO;
using Microsoft.WindowsAPICodePack.Shell;
using CalsaVel.Vegas;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using CalsaVel.RaldaVo.Skins;
using System.Reflection;
using CalsaVel.Vegas.VegasUtilities;
using System.Resources;
using CalsaVel.Vegas.ObroRel;
using Newtonsoft.Json;
using CalsaVel.Vegas.DomainManager;
using System.Collections.Generic;
using System.Linq;
using VegasUtilities;

namespace CalsaVel.Vegas.Browser
{
    public partial class Bratara : UserControl
    {
        /// <summary>
        /// Per-download state, looked up by uniqueId (the MD5 hex of the download URL). Entries are
        /// added when a download starts and removed when it completes, is interrupted or is
        /// cancelled.
        /// </summary>
        public List<DownloadInfo> DlInfoList = new List<DownloadInfo>();
        /// <summary>
        /// Id of the download the host asked to cancel. It is reset to "" when a new download
        /// starts and when a download is interrupted.
        /// </summary>
        private string DownloadIdToCancel = "";
        private readonly CalsaVel.Vegas.Vegas _vegas;
        /// <summary>
        /// Decides whether OnLoad may install a missing WebView2 runtime or only check whether one
        /// is present.
        /// </summary>
        private readonly bool allowWV2RuntimeInstall;
        private bool m_inLoginOp;
        /// <summary>
        /// Set by Close so a late WebView2 startup failure doesn't open an error dialog for a
        /// window that is already closed.
        /// </summary>
        private bool closed;
        /// <summary>
        /// Numeric CoreWebView2WebErrorStatus of the last failed navigation, or 0. It is reported
        /// to the local disconnected page once that page loads, then cleared.
        /// </summary>
        private int errorCode;
        private VEGASLoginHandler theLoginHandler;
        /// <summary>
        /// Set by RefreshBrowser when the user is not logged in. The next source change, or a
        /// completed navigation to the login-state URL, clears it and notifies the other web panes.
        /// </summary>
        private bool isLogoutInProgress;
        /// <summary>
        /// Pending description from the last stock message. The next started download takes it into
        /// its DlInfoList entry, and then it is cleared.
        /// </summary>
        private string nextMediaDescriptionText = "";
        /// <summary>
        /// One-shot flag from a stock_insertontimeline message. The next started download takes it
        /// over so its media is placed on the timeline.
        /// </summary>
        private bool insertNextDownloadIntoTimeline;
        /// <summary>
        /// Page shown before a login was requested, so a successful login or logout can return
        /// there once.
        /// </summary>
        private Uri _lastViewedPage;

        /// <summary>
        /// Static, so subscribers get completed-download paths from every instance of this control.
        /// </summary>
        public static event HubDownloadEventHandler HubDownloadEvent;
        /// <summary>
        /// Marks the first entry with this id for timeline insertion; an unknown id is ignored.
        /// </summary>
        public void SetInsertIntoTimelineAfterDownload(string Id)
        {
            DownloadInfo DlInfo = DlInfoList.Find(x => x.uniqueId == Id);
            if (DlInfo != null)
            {
                DlInfo.insertIntoTimeline = true;
            }
        }

        /// <summary>
        /// Returns false when no entry has this id, so media from an untracked download is only
        /// added to the pool.
        /// </summary>
        public bool IsInsertIntoTimelineAfterDownload(string Id)
        {
            DownloadInfo DlInfo = DlInfoList.Find(x => x.uniqueId == Id);
            if (DlInfo == null)
            {
                return false;
            }
            return DlInfo.insertIntoTimeline;
        }
        /// <summary>
        /// Stores text later written to the media Comment. Like the other lookups, it affects only
        /// the first entry that matches the id.
        /// </summary>
        public void SetNextMediaDescriptionText(string Id, string descriptionText)
        {
            DownloadInfo DlInfo = DlInfoList.Find(x => x.uniqueId == Id);
            if (DlInfo != null)
            {
                DlInfo.descriptionText = descriptionText;
            }
        }
        /// <summary>
        /// Returns "" for an unknown id, so the media comment is then set to empty text.
        /// </summary>
        public string GetNextMediaDescriptionText(string Id)
        {
            DownloadInfo DlInfo = DlInfoList.Find(x => x.uniqueId == Id);
            if (DlInfo == null)
            {
                return "";
            }
            return DlInfo.descriptionText;
        }
        /// <summary>
        /// Sets bCancel on every entry whose id equals DownloadIdToCancel, and the OR keeps earlier
        /// cancellations set. ToList is what makes the lazy Select run; the returned list itself is
        /// not used.
        /// </summary>
        public void SetCancelExistingDownloadsFromInfoList()
        {
            List<DownloadInfo> CancelledList = DlInfoList.Select(c => {
                c.bCancel = c.bCancel || c.uniqueId == DownloadIdToCancel;
                return c;
            }).ToList() ;
        }
        /// <summary>
        /// Removes only the first matching entry. Two downloads of the same URL share an id and so
        /// have two entries.
        /// </summary>
        public void RemoveDownloadFromInfoList(string Id)
        {
            DownloadInfo DlInfo = null;
            DlInfo = DlInfoList.Find(x => x.uniqueId == Id);
            if (DlInfo != null)
            {
                DlInfoList.Remove(DlInfo);
            }
        }
        /// <summary>
        /// True only if an entry with this id has bCancel set. It is polled from the progress
        /// handler.
        /// </summary>
        public bool IsThisDownloadCancelled(string Id)
        {
            DownloadInfo DlInfo = null;
            DlInfo = DlInfoList.Find(x => x.bCancel == true && x.uniqueId == Id);
            if (DlInfo != null)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Appends without checking for duplicates. For a repeated URL, Find keeps returning the
        /// earliest entry.
        /// </summary>
        public void AddDownloadToInfoList(string Id)
        {
            DownloadInfo NewInfo = new DownloadInfo(Id);
            NewInfo.uniqueId = Id;
            NewInfo.bCancel = false;
            DlInfoList.Add(NewInfo);
        }

        /// <summary>
        /// Prefixes the resource id before the host lookup, so "WindowTitle" is looked up as
        /// "VEGASHub.WindowTitle".
        /// </summary>
        public static string LRZ(string id)
        {
            return Vegas.LRZ($"VEGASHub.{id}");
        }

        /// <summary>
        /// If initialisation throws, the fields are reset to null/false and the control stays
        /// without a host or login handler. Later calls that use _vegas then fail inside their own
        /// catch blocks.
        /// </summary>
        public Bratara(Vegas vegas, bool ParmAllowWV2RuntimeInstall, VEGASLoginHandler theHandler)
        {
            try
            {
                _vegas = vegas;
                allowWV2RuntimeInstall = ParmAllowWV2RuntimeInstall;

                InitializeComponent();
                this.theLoginHandler = theHandler;
            }
            catch (Exception)
            {
                _vegas = null;
                allowWV2RuntimeInstall = false;
                this.theLoginHandler = null;
            }
        }

        // Occurs after construction, when the view is attached to a parent.
        public void OnLoad(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // The Skins.Colors static properties are initialized with Vegas color values
                // after this is constructed but before this event so let's apply tweaks
                // to default background color now so they take effect.
                this.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(
                    Skins.Colors.WindowBackground.A,
                    Skins.Colors.WindowBackground.R,
                    Skins.Colors.WindowBackground.G,
                    Skins.Colors.WindowBackground.B));

                // Setting the browser's default background to the skin colour avoids a differently
                // coloured flash before the first page paints.
                WebBrowser.DefaultBackgroundColor = Skins.Colors.WindowBackground;

                bool bRuntimeEnsured = false;
                WebView2Runtime WV2Mgr = new WebView2Runtime(_vegas, LRZ("WindowTitle"));
                // With installation allowed, the runtime helper may install WebView2 when it is
                // missing. Otherwise it only checks for it, and a missing runtime leads to the
                // welcome message instead of a browser.
                if (allowWV2RuntimeInstall)
                {
                    bRuntimeEnsured = WV2Mgr.EnsureWebView2RuntimeAvailable(this);
                }
                else
                {
                    bRuntimeEnsured = WV2Mgr.IsWebView2RuntimeAvailable(this);
                }
                if (bRuntimeEnsured)
                {
                    StartupWebView2();
                }
                else
                {
                    ShowWelcomeMessage("WelcomeMessage");
                }
            }
            catch (Exception ex)
            {
                // The fallback text is built here rather than taken from resources, so it can
                // still be shown if the resource lookup itself is what failed.
                WelcomeMessage.TextWrapping = TextWrapping.Wrap;
                WelcomeMessage.Text = "An error has occurred: " + ex.Message + "\r\nPlease close and re-open this window.";
                WelcomeMessage.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Shows a localized text in the overlay TextBlock that sits in place of the browser.
        /// </summary>
        private void ShowWelcomeMessage(string resourceId)
        {
            WelcomeMessage.TextWrapping = TextWrapping.Wrap;
            WelcomeMessage.Text = LRZ(resourceId);
            WelcomeMessage.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// async void, so callers don't wait for it, and its exceptions are handled inside. It can
        /// run again from RefreshBrowser or from recovery after initialization, which is why each
        /// handler is first removed and then added, keeping exactly one subscription per event.
        /// </summary>
        private async void StartupWebView2()
        {
            WebView2Runtime WV2Mgr = new WebView2Runtime(_vegas, LRZ("WindowTitle"));
            if (WV2Mgr.EnsureWebView2RuntimeAvailable(this))
            {
                WebBrowser.CoreWebView2InitializationCompleted -= CoreWebView2InitializationCompleted;
                WebBrowser.NavigationCompleted -= WebBrowser_NavigationCompleted;
                WebBrowser.NavigationStarting -= WebBrowser_NavigationStarting;
                WebBrowser.SourceChanged -= WebBrowser_SourceChanged;
                WebBrowser.CoreWebView2InitializationCompleted += CoreWebView2InitializationCompleted;
                WebBrowser.NavigationCompleted += WebBrowser_NavigationCompleted;
                WebBrowser.NavigationStarting += WebBrowser_NavigationStarting;
                WebBrowser.SourceChanged += WebBrowser_SourceChanged;

                try
                {
                    // The runtime helper supplies the user-data folder. CreateAsync with a null
                    // browser folder uses the installed runtime together with that folder.
                    string localAppDataDirPath = await WV2Mgr.GetCacheFolder();
                    CoreWebView2Environment webViewEnvironment = await CoreWebView2Environment.CreateAsync(null, localAppDataDirPath);
                    await WebBrowser.EnsureCoreWebView2Async(webViewEnvironment);

                    // The welcome/error overlay is hidden only after the CoreWebView2 exists.
                    // Before that point it stays visible.
                    WelcomeMessage.Visibility = Visibility.Collapsed;
                }
                catch (Exception ex)
                {
                    if (!closed)
                    {
                        InformationDialog d = new InformationDialog(_vegas, false, false, false, false, false, "", "");
                        d.m_dlgArgs.Title = LRZ("WindowTitle");
                        d.m_dlgArgs.Description = LRZ("ErrWebView2Init") + ex.Message;
                        d.SetupDialogStrings();
                        d.ShowDialog();
                    }
                }
            }
        }

        /// <summary>
        /// A source ending in authentication/logout means the page has completed a logout, so the
        /// shared login state is cleared to match.
        /// </summary>
        private void WebBrowser_SourceChanged(object sender, CoreWebView2SourceChangedEventArgs e)
        {
            // logout
            if (WebBrowser.Source.AbsoluteUri.EndsWith("authentication/logout"))
            {
                HubLoginState.Instance.Logout();
            }

            // Any source change ends a pending logout started by RefreshBrowser, so the
            // notification below is sent at most once for that attempt.
            if (isLogoutInProgress)
            {
                isLogoutInProgress = false;
                NotifyWebAppsOfLoginStateChange();
            }
        }

        private void WebBrowser_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // prevent non-secure navigation
            string url = e.Uri;
            e.Cancel = (url.Length >= 5) && (url.Substring(0, 5) != "https")
                && !(url.StartsWith("file:", StringComparison.OrdinalIgnoreCase) && url.ToLowerInvariant().EndsWith("hubdisconnected.html"));
        }


        private void WebBrowser_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                if (e.IsSuccess)
                {
                    // Reports the code saved by an earlier failed navigation to the disconnected
                    // page as text such as " (Error code: 7)". Any success then clears the code.
                    if (WebBrowser.Source.ToString().ToLower().Contains("hubdisconnected.html") && errorCode != 0)
                    {
                        string s = $" (Error code: {errorCode})";
                        WebBrowser.CoreWebView2.PostWebMessageAsString(s);
                    }
                    errorCode = 0;
                }
                else
                {
                    // Only aborted, reset or cancelled navigations are ignored while online. Every
                    // other failure, and any failure while offline, shows the local disconnected
                    // page.
                    bool connected = IsConnectedToInternet();
                    if (!connected || !(e.WebErrorStatus == CoreWebView2WebErrorStatus.ConnectionAborted ||
                                        e.WebErrorStatus == CoreWebView2WebErrorStatus.ConnectionReset ||
                                        e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled))
                    {
                        // navigation to the login success/logout redirect URL will always fail, 
                        // and sometimes other URLs fail in a transient and uninteresting way, so
                        // don't add more noise to log in those cases.
                        string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "VegasHub\\HubDisconnected.html");
                        // The error code is stored after the redirect starts. That navigation
                        // finishes as a later event, and the success branch above then reads the
                        // code.
                        SetBrowserSource(new Uri(path));
                        errorCode = (int)e.WebErrorStatus;
                    }
                }

                if (m_inLoginOp)
                {
                    HubLoginState.Instance.GetHubToken();
                    theLoginHandler(null, null);
                }
                m_inLoginOp = false;

                // A pending logout also ends once a navigation completes on a URL that starts with
                // the login-state URL.
                if (isLogoutInProgress &&
                    WebBrowser.Source.AbsoluteUri.StartsWith(HubLoginState.Instance.GetUrlStateString()))
                {
                    isLogoutInProgress = false;
                    NotifyWebAppsOfLoginStateChange();
                }
            }
            catch (Exception _)
            {
                //It is possible that WV2's WebBrowser is not yet instantiated, catching exception stops loop crash.
            }
        }

        /// <summary>
        /// The hub URL comes from the shared login state. An empty or invalid URL throws in the Uri
        /// constructor and is swallowed.
        /// </summary>
        public void SetBrowserSourceToHubUri()
        {
            try
            {
                string HubUrl = HubLoginState.Instance.GetHubUrlString();
                SetBrowserSource(new Uri(HubUrl));
            }
            catch (Exception)
            {
                return;
            }
        }

        public void SetBrowserSourceToHubLogoutUri()
        {
            try
            {
                string HubLogoutUrl = HubLoginState.Instance.GetAbsoluteLogoutUrlString();
                SetBrowserSource(new Uri(HubLogoutUrl));
            }
            catch (Exception)
            {
                return;
            }
        }

        /// <summary>
        /// Every navigation made by this control goes through here, so each target URL is written
        /// to the login-state log before Source is set.
        /// </summary>
        private void SetBrowserSource(Uri srcUri)
        {
            try
            {
                string LogStr = "Hub Window: SOURCE = " + srcUri.ToString();
                HubLoginState.Instance.LogMessage(LogStr);
                WebBrowser.Source = (Uri)srcUri;
            }
            catch (Exception)
            {
                return;
            }
        }

        private async void CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                // Turns off browser UI that would expose browser behaviour inside the host: the
                // status bar, built-in error pages, accelerator keys and context menus. Failed
                // loads are handled by the disconnected page instead.
                WebBrowser.CoreWebView2.Settings.IsStatusBarEnabled = false;
                WebBrowser.CoreWebView2.Settings.IsBuiltInErrorPageEnabled = false;
                WebBrowser.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
                WebBrowser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                WebBrowser.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                // Downloads are taken over by CoreWebView2_DownloadStarting, which picks the
                // target folder and tracks progress.
                WebBrowser.CoreWebView2.DownloadStarting += CoreWebView2_DownloadStarting;

                // Injected into each new document. A capture-phase listener swallows clicks made
                // with Ctrl, Alt or Shift, which would otherwise open links in a new window or
                // tab, or in other ways outside this view.
                var script = new System.Text.StringBuilder("document.addEventListener('click', event => {\n");
                script.Append("    if (event.ctrlKey || event.altKey || event.shiftKey) {\n");
                script.Append("        event.stopPropagation();\n");
                script.Append("        event.preventDefault();\n");
                script.Append("    }\n");
                script.Append("}, true);\n");
                string scriptId = await WebBrowser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(script.ToString());

                WebBrowser.CoreWebView2.Settings.IsScriptEnabled = true;
                WebBrowser.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = true;

                WebBrowser.CoreWebView2.Settings.IsWebMessageEnabled = true;
                // Web messages carry both the "Retry" request from the disconnected page and the
                // JSON login and stock commands.
                WebBrowser.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;

                bool bNeedExceptionRecovery = false;
                try
                {
                    string HubUrl = HubLoginState.Instance.GetHubUrlString();
                    SetBrowserSource(new Uri(HubUrl));
                }
                catch (Exception ex)
                {
                    _vegas.LogEvent("Post initialization, reload, failed. Exception: " + ex.Message);
                    bNeedExceptionRecovery = true;
                }
                // If the first navigation fails, the whole startup is run again. StartupWebView2
                // removes handlers before adding them, so the WebBrowser handlers it attaches
                // don't pile up.
                if (bNeedExceptionRecovery)
                {
                    try
                    {
                        StartupWebView2();
                    }
                    catch (Exception ex)
                    {
                        _vegas.LogEvent("Post initialization, exception recovery failed. Exception: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Lower-cases the URL and hashes its ASCII bytes with MD5. The 16 hash bytes become 32
        /// upper-case hex characters, for example byte 0x0A becomes "0A". URLs that differ only in
        /// case get the same id.
        /// </summary>
        public string PullUniqueIdFromUrlFilePathString(string url)
        {
            MD5 md5 = MD5.Create();
            byte[] hashBytes = md5.ComputeHash(Encoding.ASCII.GetBytes(url.ToLower()));

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hashBytes.Length; i++)
            {
                sb.Append(hashBytes[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads the id the host wants cancelled, then marks the matching entries. The download
        /// stops on its next progress event, when BytesReceivedChanged sees the flag.
        /// </summary>
        public void GetCancelDownloadId()
        {
            string Id = "";
            try
            {
                Project.COM.GetHubDownloadCancelledId(out Id);
                DownloadIdToCancel = Id;
                SetCancelExistingDownloadsFromInfoList();
            }
            catch (Exception ex)
            {
                return;
            }
        }
        /// <summary>
        /// May be called off the UI thread. The work is queued on the dispatcher so that DlInfoList
        /// and DownloadIdToCancel change only on the UI thread.
        /// </summary>
        public void CancelDownload()
        {
            try
            {
                this.Dispatcher.BeginInvoke((Action)(() => 
                { 
                    GetCancelDownloadId();
                }));
            }
            catch (Exception ex)
            {
                _vegas.LogEvent("VEGASHubCancelDownload Failed: " + ex.Message);
                return;
            }
        }

        private void CoreWebView2_DownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs args)
        {
            // Handled = true keeps WebView2 from showing its own download UI.
            args.Handled = true;
            var operation = args.DownloadOperation;

            DownloadIdToCancel = "";

            //pull folder path from prefences, otherwise set to docuemtns folder
            string outputDirectory = Path.Combine(KnownFolders.Documents.Path, @"VEGAS\VEGAS Content");
            // The default is Documents\VEGAS\VEGAS Content. A non-empty documents-path preference
            // replaces that with its own "VEGAS Content" subfolder.
            if (_vegas.GetPreference(TPreferenceStringType.CurrentDocumentsPath) != "")
            {
                string documentsPath = _vegas.GetPreference(CalsaVel.Vegas.TPreferenceStringType.CurrentDocumentsPath);
                outputDirectory = Path.Combine(documentsPath, @"VEGAS Content");
            }

            if (!Directory.Exists(outputDirectory))
                Directory.CreateDirectory(outputDirectory);

            //Serialize Url
            string uniqueId = PullUniqueIdFromUrlFilePathString(operation.Uri);

            //Set FilePath
            string outputFilePath = string.Empty;
            try
            {
                // The builder combines the content folder with the file name WebView2 suggested.
                // If it fails, the method returns and the download keeps WebView2's default path,
                // with no tracking.
                outputFilePath = (new NextClipFilenameBuilder())
                                    .WithMediaFileFolderPath(outputDirectory)
                                    .WithMediaFileSourcePath(args.ResultFilePath)
                                    .Build();
            }
            catch (Exception ex)
            {
                _vegas.LogEvent("Creating filename for next clip failed: " + ex.ToString());
                return;
            }
            try
            {
                HubOpArgs opArgs = new HubOpArgs();
                opArgs.Filename = Path.GetFileNameWithoutExtension(outputFilePath);
                opArgs.UniqueId = uniqueId;
                opArgs.StatusText = "";
                opArgs.PercentComplete = 0;
                opArgs.CancelOp = false;
                // The host is told about the download first, using the same MD5 id that the
                // progress calls pass later.
                CalsaVel.Vegas.HubOpStatus status = DownloadHubMedia(opArgs);
                AddDownloadToInfoList(uniqueId);
                // The pending flag and description set by the last stock message move to this
                // download's entry and are cleared, so each applies to one download only.
                if (insertNextDownloadIntoTimeline)
                {
                    insertNextDownloadIntoTimeline = false;
                    SetInsertIntoTimelineAfterDownload(uniqueId);
                }
                if (nextMediaDescriptionText.Length > 0)
                {
                    SetNextMediaDescriptionText(uniqueId, nextMediaDescriptionText);
                    nextMediaDescriptionText = "";
                }
            }
            catch (Exception ex)
            {
                _vegas.LogEvent("Message script failed: " + ex.ToString());
                return;
            }
            // The handlers are attached and the path is set only after tracking succeeds. A
            // failure above leaves the download untracked at its default location.
            args.DownloadOperation.StateChanged += DownloadOperation_StateChanged;
            args.DownloadOperation.BytesReceivedChanged += DownloadOperation_BytesReceivedChanged;
            args.ResultFilePath = outputFilePath;
        }

        private void DownloadOperation_BytesReceivedChanged(object sender, object e)
        {
            long currentBytes = 0;
            ulong totalBytes = 0;
            try {
                // The cancel check comes before the size check, so a download can still be
                // cancelled when its total size is unknown.
                if (sender.GetType() == typeof(CoreWebView2DownloadOperation))
                {
                    CoreWebView2DownloadOperation operation = (CoreWebView2DownloadOperation)sender;
                    
                    string uniqueId = PullUniqueIdFromUrlFilePathString(operation.Uri);
                    if (IsThisDownloadCancelled(uniqueId))
                    {
                        operation.Cancel();
                        RemoveDownloadFromInfoList(uniqueId);
                    }
                    currentBytes = operation.BytesReceived;
                    totalBytes = operation.TotalBytesToReceive ?? 0;
                    // An unknown total (null) counts as 0, and no progress is reported then, which
                    // also avoids dividing by zero.
                    if (totalBytes == 0)
                        return;
                    string percentDone;
                    // Truncates toward zero, so 512 of 2048 bytes gives 25, and 2047 of 2048 gives
                    // 99 until completion sends 100.
                    double percentComplete = (((double)currentBytes) / ((double)totalBytes) * 100.0);
                    int percent = (int)percentComplete;
                    percentDone = percent.ToString();
                    UpdateDownloadHubMediaProgress(PullUniqueIdFromUrlFilePathString(operation.Uri), percent);
                }
            } catch(Exception ex) {
                _vegas.LogEvent("Download BytesReceivedChanged event handling failed: " + ex.ToString());            
            }
        }
        
        private void DownloadOperation_StateChanged(object sender, object e)
        {
            try
            {
                CoreWebView2DownloadOperation operation = (CoreWebView2DownloadOperation)sender;
                if (operation == null)
                {
                    return;
                }
                string DownloadInfoId = PullUniqueIdFromUrlFilePathString(operation.Uri);
                switch (operation.State)
                {
                    // After completion, the media is passed on only if the file really exists at
                    // ResultFilePath. The entry is removed in any case.
                    case CoreWebView2DownloadState.Completed:
                        // handling the StateChanged event means enabling WebView2's handler to cleanup the temp file.
                        operation.StateChanged -= DownloadOperation_StateChanged;
                        UpdateDownloadHubMediaProgress(DownloadInfoId, 100);
                        if (File.Exists(operation.ResultFilePath))
                        {
                            // Subscribers get the local path before the media is added to the
                            // project.
                            HubDownloadEvent?.Invoke(this, new HubDownloadEventArgs(operation.ResultFilePath));
                            PerformMediaPoolActions(operation.ResultFilePath, DownloadInfoId);
                        }
                        RemoveDownloadFromInfoList(DownloadInfoId);
                        break;

                    case CoreWebView2DownloadState.Interrupted:
                        // Sending 100 closes the host's progress for a download that stopped
                        // early, which includes downloads cancelled through the info list.
                        UpdateDownloadHubMediaProgress(PullUniqueIdFromUrlFilePathString(operation.Uri), 100);
                        DownloadIdToCancel = "";
                        RemoveDownloadFromInfoList(DownloadInfoId);
                        break;
                    case CoreWebView2DownloadState.InProgress:
                        break;
                }
            }
            catch(Exception ex)
            {
                _vegas.LogEvent("Download StateChanged event handling failed: " + ex.ToString());
            }
        }

        /// <summary>
        /// Touches the project, so it must run on the UI thread. When called from elsewhere, it
        /// queues itself on the dispatcher and returns.
        /// </summary>
        private void PerformMediaPoolActions(string localMediaPath, string downloadId)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    PerformMediaPoolActions(localMediaPath, downloadId);
                }));
            }
            else
            {
                try
                {
                    bool bInsertOnTimeline = IsInsertIntoTimelineAfterDownload(downloadId);
                    string descriptionTxtToUse = GetNextMediaDescriptionText(downloadId);
                    if (System.IO.File.Exists(localMediaPath))
                    {
                        // Every pool and timeline change made for this download forms one undo
                        // step.
                        using (new UndoBlock(_vegas.Project, "Add Stock Content"))
                        {
                            // A file already in the media pool is left as it is: no new comment
                            // and no timeline insert.
                            Media media = _vegas.Project.MediaPool.Find(localMediaPath);
                            if (media == null)
                            {
                                media = _vegas.Project.MediaPool.AddMedia(localMediaPath);
                                if (media == null)
                                    throw new Exception("add media failed.");

                                media.Comment = GetNextMediaDescriptionText(downloadId);
                                if (bInsertOnTimeline)
                                {
                                    MediaStream videoStream = media.GetVideoStreamByIndex(0);
                                    MediaStream audioStream = media.GetAudioStreamByIndex(0);
                                    Timecode addPosition = _vegas.Transport.CursorPosition;

                                    bool bHaveVideo = (videoStream != null);
                                    // Video wins: a file with both streams goes down the video
                                    // path, and bHaveAudio is true only for audio-only media.
                                    bool bHaveAudio = ((videoStream == null) && (audioStream != null));

                                    if (bHaveVideo)
                                    {
                                        VideoEvent videoEvent = null;
                                        AudioEvent audioEvent = null;
                                        int trackIdx = -1;

                                        if (videoStream != null)
                                        {
                                            String clipVideoTrackName = Bratara.LRZ("Content.VideoClip.Trackname");
                                            VideoTrack videoTrack;
                                            // The video goes on the first video track with the
                                            // localized clip name; such a track is created at the
                                            // end when none exists.
                                            AddTrackIfNotExists<VideoTrack>(clipVideoTrackName, _vegas.Project.Tracks, out videoTrack);
                                            trackIdx = videoTrack.Index;

                                            videoEvent = AddVideoEvent(
                                                        videoTrack,
                                                        addPosition,
                                                        media.Length,
                                                        Path.GetFileNameWithoutExtension(localMediaPath));

                                            if (videoEvent == null)
                                                throw new Exception("creation of new video event failed.");

                                            Take take = videoEvent.AddTake(videoStream);
                                            if (take == null)
                                                throw new Exception("creation of new video take failed.");
                                        }
                                        if (audioStream != null)
                                        {
                                            String clipAudioTrackName = null;
                                            AudioTrack audioTrack;
                                            // The paired audio gets a new unnamed track right
                                            // after the video track. For example, video on track 2
                                            // puts the audio track at index 3.
                                            AddTrack<AudioTrack>(clipAudioTrackName, _vegas.Project.Tracks, trackIdx + 1, out audioTrack);

                                            audioEvent = AddAudioEvent(
                                                        audioTrack,
                                                        addPosition,
                                                        media.Length,
                                                        Path.GetFileNameWithoutExtension(localMediaPath));

                                            if (audioEvent == null)
                                                throw new Exception("create of new audio event failed.");

                                            Take take = audioEvent.AddTake(audioStream);
                                            if (take == null)
                                                throw new Exception("create of new audio take failed.");
                                        }

                                        // Grouping the two events makes them move and edit
                                        // together on the timeline.
                                        if (videoStream != null && audioStream != null)
                                        {
                                            TrackEventGroup trackEventGroup = new TrackEventGroup();
                                            _vegas.Project.TrackEventGroups.Add(trackEventGroup);
                                            trackEventGroup.Add(videoEvent);
                                            trackEventGroup.Add(audioEvent);
                                        }
                                    }
                                    else if (bHaveAudio)
                                    {
                                        if (audioStream != null)
                                        {
                                            String clipAudioTrackName = Bratara.LRZ("Content.AudioClip.Trackname");
                                            AudioTrack audioTrack;
                                            AddTrackIfNotExists<AudioTrack>(clipAudioTrackName, _vegas.Project.Tracks, out audioTrack);
                                            AudioEvent audioEvent = AddAudioEvent(
                                                        audioTrack,
                                                        addPosition,
                                                        media.Length,
                                                        Path.GetFileNameWithoutExtension(localMediaPath));

                                            if (audioEvent == null)
                                                throw new Exception("create of new audio event failed.");

                                            Take take = audioEvent.AddTake(audioStream);
                                            if (take == null)
                                                throw new Exception("create of new audio take failed.");
                                        }
                                    }
                                    else
                                    {
                                        throw new Exception("unable to find valid stream in media");
                                    }

                                    // The cursor moves to the end of the inserted clip, so the
                                    // next inserted download follows it directly.
                                    _vegas.Transport.CursorPosition = addPosition + media.Length;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _vegas.LogEvent("Eror - exception: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// The event is created with the project, start and length, then added to the track. The
        /// caller adds the take.
        /// </summary>
        private VideoEvent AddVideoEvent(VideoTrack videoTrack, Timecode startTime, Timecode length, string name)
        {
            VideoEvent videoEvent = new VideoEvent(_vegas.Project, startTime, length, name);
            videoTrack.Events.Add(videoEvent);
            return videoEvent;
        }

        private AudioEvent AddAudioEvent(AudioTrack audioTrack, Timecode startTime, Timecode length, string name)
        {
            AudioEvent audioEvent = new AudioEvent(_vegas.Project, startTime, length, name);
            audioTrack.Events.Add(audioEvent);
            return audioEvent;
        }

        // The first track of the kind with the name, or a new one at the end.
        private void AddTrackIfNotExists<T>(string name, Tracks tracks, out T track) where T : Track
        {
            // Only tracks of type T are searched, with an exact name match, so a video track never
            // matches an audio lookup.
            track = tracks.OfType<T>().FirstOrDefault(t => t.Name == name);
            if (track == null)
                AddTrack<T>(name, tracks, tracks.Count, out track);
        }

        private void AddTrack<T>(string name, Tracks tracks, int index, out T track) where T : Track
        {
            // T must have a constructor taking (int index, string name). Tracks.Add then places
            // the new track in the project.
            track = (T)Activator.CreateInstance(typeof(T), index, name);
            tracks.Add(track);
        }
        private void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // the strings can be convert to JSON directly
                string messageStr = e.TryGetWebMessageAsString();
                // "Retry" is the one plain-text message; it reloads the page. Every other message
                // must be a JSON object of string pairs with a MessageID key.
                if (messageStr == "Retry")
                {
                    RefreshBrowser();
                    return;
                }

                try
                {
                    string pageMessage = "";
                    string actionVal = "";
                    Dictionary<string, string> values =
                        JsonConvert.DeserializeObject<Dictionary<string, string>>(messageStr);
                    if (values.TryGetValue("MessageID", out pageMessage))
                    {
                        values.TryGetValue("SourceText", out actionVal);
                        // MessageID is compared without regard to case. Login and logout are acted
                        // on only when SourceText is "succeeded", in any case.
                        if (pageMessage.ToLowerInvariant() == "hub_authlogin")
                        {
                            // check login state on behalf of web-client
                            if (!String.IsNullOrEmpty(actionVal) && actionVal.ToLowerInvariant() == "succeeded")
                            {
                                NotifyWebAppsOfLoginStateChange();

                                // Try to send user back to page they'd been on before login logout
                                // attempt was initiated. Can loop if redirect URL itself initiates login
                                // or logout. So we only redirect once per attempt.
                                if (_lastViewedPage != null)
                                {
                                    SetBrowserSource(_lastViewedPage);
                                    _lastViewedPage = null;
                                }
                            }
                        }
                        else if (pageMessage.ToLowerInvariant() == "hub_authlogout")
                        {
                            // onOnLogout(): notify web-client
                            if (!String.IsNullOrEmpty(actionVal) && actionVal.ToLowerInvariant() == "succeeded")
                            {
                                NotifyWebAppsOfLoginStateChange();
                                // Try to send user back to page they'd been on before login logout
                                // attempt was initiated. Can loop if redirect URL itself initiates login
                                // or logout. So we only redirect once per attempt.
                                if (_lastViewedPage != null)
                                {
                                    SetBrowserSource(_lastViewedPage);
                                    _lastViewedPage = null;
                                }
                            }
                        }
                        else if (pageMessage.ToLowerInvariant() == "hub_requestlogin") // check login state on behalf of web-client
                        {
                            // An empty URL from LoginRequested means the login happens elsewhere.
                            // The current page is then remembered so a successful login can return
                            // to it.
                            string url = HubLoginState.Instance.LoginRequested();
                            if (url.Length > 0)
                            {
                                SetBrowserSource(new Uri(url));
                            }
                            else
                            {
                                // Login/logout redirects are modifying history in
                                // the popup window which results in browser not sending users back then they
                                // hit browser's "Back" button. So just remember where user was before logging
                                // in and be ready to send them back when we get notice the attempt succeeded.
                                _lastViewedPage = WebBrowser.Source;
                            }
                        }
                        else if (pageMessage.ToLowerInvariant() == "stock_addmedia")
                        {
                            // Stock messages only set what the next download will do: add it to
                            // the pool, or also place it on the timeline. SourceText becomes its
                            // media comment.
                            insertNextDownloadIntoTimeline = false;
                            nextMediaDescriptionText = actionVal;
                        }
                        else if (pageMessage.ToLowerInvariant() == "stock_insertontimeline")
                        {
                            insertNextDownloadIntoTimeline = true;
                            nextMediaDescriptionText = actionVal;
                        }
                    }
                    else
                    {
                        _vegas.LogEvent("WebMessageReceived, unrecognized JSON web message");
                    }
                }
                catch (Exception ex)
                {
                    _vegas.LogEvent("WebMessageReceived, JSON message parse failed: " + ex.ToString());
                }
            }
            catch (ArgumentException ex)
            {
                _vegas.LogEvent("WebMessageReceived failed: " + ex.ToString());
                // message wasn't a string
            }
        }

        /// <summary>
        /// The named custom command is queued on the UI thread so another pane can update its login
        /// state.
        /// </summary>
        private void NotifyWebAppsOfLoginStateChange()
        {
            try
            {
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    // tell T2S pane to ask its browser to ask to ask us for
                    // token.
                    VegasDomainManager.InvokeCustomCmdByName("View.Text2SpeechPaneUpdate");
                }));
            }
            catch (Exception ex)
            {
                // doesn't matter, windows gone
            }

        }

        /// <summary>
        /// wininet's connection check. The out flags are not used, only the boolean result.
        /// </summary>
        [DllImport("wininet.dll")]
        private extern static bool InternetGetConnectedState(out int Description, int ReservedValue);

        /// <summary>
        /// Returns false if the native call throws, so a failure of the check is handled like being
        /// offline.
        /// </summary>
        private bool IsConnectedToInternet()
        {
            // a bug in Win RDP prevents loss of connection from being reported.
            try
            {
                int description;
                bool retVal = InternetGetConnectedState(out description, 0);
                return retVal;
            }
            catch (Exception ex)
            {
                // doesn't matter
            }
            return false;
        }

        /// <summary>
        /// A browser that has never navigated is started from scratch. Otherwise it goes back to
        /// the hub URL; when not logged in, a pending logout is marked first so the following
        /// navigation notifies the other panes.
        /// </summary>
        public void RefreshBrowser()
        {
            try
            {
                if (WebBrowser.Source == null)
                {
                    StartupWebView2();
                    return;
                }

                if (!IsLoggedIn())
                {
                    var extraParams = System.Uri.EscapeUriString(HubLoginState.Instance.GetHubUrlString());
                    isLogoutInProgress = true;
                    SetBrowserSourceToHubUri();
                    
                }
                
                else
                {
                    SetBrowserSourceToHubUri();
                }
                
            }
            catch (Exception ex)
            {
                // user closed window, doesn't matter
            }
        }

        /// <summary>
        /// Disposes the browser and sets closed, which keeps a StartupWebView2 call still in flight
        /// from showing its error dialog.
        /// </summary>
        public void Close()
        {
            try
            {
                if(WebBrowser != null)
                    WebBrowser.Dispose();
            }
            catch (Exception ex)
            {
                // user closed window, doesn't matter
            }
            closed = true;
        }


        /// <summary>
        /// Any exception from the host query counts as not logged in.
        /// </summary>
        private bool IsLoggedIn()
        {
            try
            {
                bool retVal = _vegas.VEGASHubIsLoggedIn();
                return retVal;
            }
            catch (Exception ex)
            { }
            return false;
        }

        /// <summary>
        /// The host fills in a numeric status, which is cast to HubOpStatus. If the host leaves it
        /// unset, the cast -1 is returned.
        /// </summary>
        public CalsaVel.Vegas.HubOpStatus DownloadHubMedia(
                                             CalsaVel.Vegas.HubOpArgs args)
        {
            int enumOpStatus = -1;
            Project.COM.DownloadHubMedia(args, out enumOpStatus);
            return (CalsaVel.Vegas.HubOpStatus)enumOpStatus;
        }
        /// <summary>
        /// Passes the id and percentage to the host's progress display. The returned status is the
        /// initial -1 cast to HubOpStatus.
        /// </summary>
        public CalsaVel.Vegas.HubOpStatus UpdateDownloadHubMediaProgress(
                                             string uniqueId, int percentComplete)
        {
            int enumOpStatus = -1;
            Project.COM.SetProgManPercentComplete(uniqueId, percentComplete);
            return (CalsaVel.Vegas.HubOpStatus)enumOpStatus;
        }
        
        /// <summary>
        /// F1 opens the host's context help for this pane. Marking the key handled stops it from
        /// reaching other handlers.
        /// </summary>
        private void Grid_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F1)
            {
                e.Handled = true;
                _vegas.ShowContextHelp(37560);
            }
        }
    }
}
