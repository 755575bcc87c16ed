/*
 * Hosts the chat page in a WebView2 control and turns its messages into timeline work. The
 * constructor reads ChatEDT.ini beside the assembly, opens a per-run log file, builds the page
 * address once, picks a download folder and creates the ActionQueue. WebView2 startup waits for
 * the first layout pass. Once the core is ready, the page is configured and loaded, and any saved
 * instruction sets are replayed. Each EDT_Action message becomes an ExportModel whose actions are
 * queued between a cursor-record and a cursor-set action, and import progress goes back to the
 * page through injected script.
 */
using log4net;
using log4net.Repository.Hierarchy;
using Belrinor.Hub.UI;
using Microsoft.Web.WebView2.Core;
using Microsoft.WindowsAPICodePack.Shell;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using CalsaVel.Vegas;
using CalsaVel.Vegas.Browser;
using CalsaVel.Vegas.ChatEDT;
using CalsaVel.Vegas.ObroRel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using static CalsaVel.Vegas.ChatEDT.MainWindow;

namespace CalsaVel.Vegas.ChatEDT
{
    /// <summary>
    /// The declaration order fixes the underlying values, from 0 for Titles to 4 for StockAudio.
    /// </summary>
    public enum TrackType
    {
        Titles,
        TTS,
        StockVideo,
        AudioForStockVideo,
        StockAudio
    }

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : UserControl, IDisposable
    {
        //
        // Browser State variables
        //
        private readonly Vegas _vegas;
        /// <summary>
        /// Created in the constructor and assigned as this control's Content, so it replaces the
        /// Grid loaded from XAML; Dispose(true) releases it.
        /// </summary>
        private readonly Microsoft.Web.WebView2.Wpf.WebView2 webView;
        /// <summary>
        /// Guards the LayoutUpdated handler so the expensive WebView2 startup runs only on the
        /// first layout pass.
        /// </summary>
        private bool _webViewStarted = false;
        private bool _disposed;
        /// <summary>
        /// Resolved once in the constructor, created on disk if missing, and handed to the
        /// ActionQueue.
        /// </summary>
        private string _downloadFolder = "";
        private Config _config;
        /// <summary>
        /// Read only in the HUB_AuthLogin branch, where a non-null page is reloaded and then
        /// cleared.
        /// </summary>
        private Uri _lastViewedPage;
        /// <summary>
        /// Assigned once in the constructor; it stays empty if building the address throws, and
        /// then new Uri fails in CoreWebView2InitializationCompleted, which sends control to the
        /// retry path.
        /// </summary>
        private readonly string _sourceURI = "";

        //
        // Logging
        //
        private static ILog _logger = null;

        //
        // Replay
        //
        private List<ExportModel> _replayActions;

        //
        // Action Queue
        //
        private ActionQueue _actionQueue;

        /// <summary>
        /// Gives other internal types the control's UI dispatcher, so they can marshal work onto
        /// the thread that owns the WebView2.
        /// </summary>
        internal Dispatcher GetDispatcher()
        {
            return this.Dispatcher;
        }

        /// <summary>
        /// Maps the logLevel string from the config to a log4net level without regard to case; any
        /// unrecognised string falls back to Info.
        /// </summary>
        public class LogLevelConverter
        {
            public static log4net.Core.Level ConvertLogLevel(string logLevelString)
            {
                switch (logLevelString.ToLower())
                {
                    case "debug":
                        return log4net.Core.Level.Debug;
                    case "info":
                        return log4net.Core.Level.Info;
                    case "warn":
                        return log4net.Core.Level.Warn;
                    case "error":
                        return log4net.Core.Level.Error;
                    case "fatal":
                        return log4net.Core.Level.Fatal;
                    // log4net's predefined levels are used here, and "trace" is treated as Debug.
                    case "trace":
                        return log4net.Core.Level.Debug;
                    default:
                        return log4net.Core.Level.Info; // Default to Info level
                }
            }
        }

        /// <summary>
        /// The order of steps matters: the config comes first because the logger, the URL, replay
        /// and the download folder all read it; the logger is set up before anything else logs; the
        /// ActionQueue is created last because it needs the logger, the config and the folder. Any
        /// exception leaves _vegas null and is logged as fatal.
        /// </summary>
        public MainWindow(Vegas vegas)
        {
            try
            {
                string iniFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ChatEDT.ini");

                IniFile iniFile = new IniFile(iniFilePath);
                this._config = new Config(iniFile);
                this._vegas = vegas;

                // Start file logging as early as you can...
                // log4net is mucking up the timestamps on the log file
                // stuff so we add our own...
                // log file (filename ordering)...
                //
                string logTs = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                // The sortable timestamp gives each run its own file, and file names sort by start
                // time; a base path "chat" becomes "chat.yyyyMMdd-HHmmss.log". The record file
                // gets the same suffix, so both files from one run share a stamp.
                string logFilePath = _config.logFilePath + "." + logTs + ".log";
                if (_config.recordActions)
                {
                    _config.recordActionsFilePath = _config.recordActionsFilePath + "." + logTs + ".log";
                }
                // RollingMode.Once with AppendToFile false and no backups starts a fresh file at
                // activation; earlier runs survive only because each name carries a timestamp.
                var fileAppender = new log4net.Appender.RollingFileAppender();
                fileAppender.File = logFilePath;  // Set the log file name.
                fileAppender.AppendToFile = false; // false = create new log file each run...
                fileAppender.Layout =  new log4net.Layout.PatternLayout("%date | [%3thread] | %-5level | %message%newline");
                fileAppender.RollingStyle = log4net.Appender.RollingFileAppender.RollingMode.Once;
                fileAppender.StaticLogFileName = true;
                fileAppender.MaxSizeRollBackups = 0;

                // Activate the appender
                fileAppender.ActivateOptions();
                // The root logger is configured in code rather than from a config file; setting
                // Configured marks the repository as set up, so the levels and appender take
                // effect.
                Hierarchy hierarchy = (Hierarchy)log4net.LogManager.GetRepository();
                hierarchy.Root.AddAppender(fileAppender);

                hierarchy.Root.Level = LogLevelConverter.ConvertLogLevel(_config.logLevel);
                hierarchy.Configured = true;
                // The logger is static, so every instance shares it; it is fetched only after the
                // appender is attached.
                _logger = LogManager.GetLogger(GetType());

                //
                // Just compute the source URI once in the ctor...
                //
                try
                {
                    // The page address is built from host preferences, the UI culture and the host
                    // version; if anything here throws, _sourceURI stays empty and the error is
                    // only logged.
                    string baseURL = _vegas.GetPreference(TPreferenceStringType.WORKBENCHEDGEMODEDITOR_URLBASEPATH);

                    BelrinorId2 belrinorId = new BelrinorId2();
                    belrinorId.ProductKey = _vegas.GetPreference(TPreferenceStringType.WORKBENCHEDGEMODEDITOR_PRODUCTKEY);
                    belrinorId.Language = _vegas.AppCultureInfo.Name;

                    CalsaVel.Vegas.ObroRel.HubUrlBuilder hubUrlBuilder = new CalsaVel.Vegas.ObroRel.HubUrlBuilder();
                    // These starting values are always overwritten by the out parameters of
                    // GetVersionInfo.
                    uint major = 1, minor = 0, patch = 0;
                    _vegas.GetVersionInfo(out major, out minor, out patch);
                    belrinorId.Major = Convert.ToString(major);    
                    belrinorId.Minor = Convert.ToString(minor);
                    belrinorId.Build = Convert.ToString(patch);

                    hubUrlBuilder
                    .WithBaseUrl(baseURL)
                    .WithProductKey(belrinorId.ProductKey)
                    .WithCulture(belrinorId.Language)
                    .WithMajor(belrinorId.Major)
                    .WithMinor(belrinorId.Minor)
                    .WithPatch(belrinorId.Build);

                    _sourceURI = hubUrlBuilder.Build(CalsaVel.Vegas.ObroRel.HubUrlBuilder.eUrlType.EDIT);
                }
                catch(Exception e)
                {
                    _logger.Error($"Error building ChatEDT URL. Exception: {e.Message}");
                }

                _logger.Info($"Source URI set to: {_sourceURI}");

                // InitializeComponent loads the XAML grid first; it is then replaced by the
                // WebView2 as Content, so WelcomeMessage still exists as a field but is no longer
                // shown.
                InitializeComponent();

                webView = new Microsoft.Web.WebView2.Wpf.WebView2();
                this.Content = webView;

                // Hook LayoutUpdated to ensure the 3 stage startup gets
                // rolling...
                //
                this.LayoutUpdated += (o, e) =>
                {
                    // This handler is going to get called multiple times
                    // as the layout changes. We only want to 
                    // do the expensive startup on the first one...
                    //
                    if (!_webViewStarted)
                    {
                        // The flag is set before the call because StartupWebView2 is async void
                        // and returns at its first await; later layout passes during
                        // initialisation must not start it again.
                        _webViewStarted = true;
                        StartupWebView2();
                    }
                };

                // Saved instruction sets are loaded only when replay is enabled and the file
                // exists; they are queued after the core finishes initialising.
                _replayActions = new List<ExportModel>();
                if (_config.replayActions && File.Exists(_config.replayActionsFilePath))
                {
                    ActionSerializer.ReadActionsFromFile(_config.replayActionsFilePath, _replayActions, _logger);
                }

                // Folder choice: the configured alternate folder, otherwise "VEGAS\VEGAS Content"
                // under Documents. If the last-media-path preference names an existing directory,
                // a "VEGAS Content" subfolder inside it is used instead; a last media path of
                // D:\Media gives D:\Media\VEGAS Content.
                if (_config.useAlternateDownloadFolder)
                {
                    _downloadFolder = _config.alternateDownloadFolder;
                }
                else
                {
                    _downloadFolder = Path.Combine(KnownFolders.Documents.Path, "VEGAS\\VEGAS Content");
                    if (_vegas.GetPreference(TPreferenceStringType.LASTMEDIAPATH) != "")
                    {
                        var lastMediaPath = _vegas.GetPreference(TPreferenceStringType.LASTMEDIAPATH);
                        if (Directory.Exists(lastMediaPath))
                        {
                            _downloadFolder = Path.Combine(lastMediaPath, "VEGAS Content");
                        }
                    }
                }

                // Directory.CreateDirectory also creates any missing parent directories.
                if (!Directory.Exists(_downloadFolder))
                {
                    Directory.CreateDirectory(_downloadFolder);
                }

                // The queue keeps references to this control, the config, the folder, the host and
                // the logger; every message and replay action goes through it.
                _actionQueue = new ActionQueue(this, _config, _downloadFolder, _vegas, _logger);

            }
            catch(Exception e)
            {
                // If setup fails, the control keeps no host reference, and the fatal log entry
                // holds only the exception message.
                _vegas = null;
                _logger.Fatal($"Unhandled Exception in MainWindow ctor. Exception: {e.Message}");
            }
        }

        /// <summary>
        /// The finalizer passes false, so only the disposed flag is set and the WebView2 is left
        /// alone.
        /// </summary>
        ~MainWindow()
        {
            Dispose(false);
        }

        /// <summary>
        /// If EnsureWebView2RuntimeAvailable reports no runtime, nothing more happens. Otherwise
        /// the completion handler is attached before EnsureCoreWebView2Async, so the event is seen.
        /// Exceptions from the awaited calls are caught and logged here, because an async void
        /// method cannot pass them to a caller.
        /// </summary>
        async void StartupWebView2()
        {
            _logger.Debug("ChatEDT: StartupWebView2 ... this should only happen once!");
            WebView2Runtime webView2Runtime = new WebView2Runtime(_vegas, "");
            if (webView2Runtime.EnsureWebView2RuntimeAvailable(this))
            {
                webView.CoreWebView2InitializationCompleted += CoreWebView2InitializationCompleted;

                try
                {
                    var cacheFolder = await webView2Runtime.GetCacheFolder();
                    // A null browser folder selects the installed runtime; the cache folder
                    // becomes the user-data folder.
                    var env = await CoreWebView2Environment.CreateAsync(null, cacheFolder);
                    await webView.EnsureCoreWebView2Async(env);
                    WelcomeMessage.Visibility = Visibility.Collapsed;
                }
                catch (Exception e)
                {
                    _logger.Error($@"Unhandled Exception in StartupWebView2. Exception: {e.Message}");
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread once the core is created. On success it applies the settings,
        /// injects the script, wires the message and permission handlers, sets the zoom and
        /// navigates. Replay of saved actions runs afterwards whether or not initialisation
        /// succeeded.
        /// </summary>
        async void CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                _logger.Debug($"ChatEDT: CoreWebView2InitializationCompleted, success.");

                // The status bar, the built-in error page, browser shortcut keys and the default
                // context menus are all turned off.
                webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                webView.CoreWebView2.Settings.IsBuiltInErrorPageEnabled = false;
                webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;

                // Register to intercept all WebResourceRequested events
                // Adding a filter with all the leading '*'s means everything should
                // get intercepted!
                webView.CoreWebView2.AddWebResourceRequestedFilter ("*", CoreWebView2WebResourceContext.All);

                // Handle control click (does not intercept the control right click for
                // context menus, so handle those in their own Javascript handler)

                System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
                // The listener runs in the capture phase (the final true), so a click with Ctrl,
                // Alt or Shift is stopped before page handlers or default link handling see it; it
                // is added to every new document.
                stringBuilder.Append("document.addEventListener('click', event => {\n");
                stringBuilder.Append("    if (event.ctrlKey || event.altKey || event.shiftKey) {\n");
                stringBuilder.Append("        event.stopPropagation();\n");
                stringBuilder.Append("        event.preventDefault();\n");
                stringBuilder.Append("    }\n");
                stringBuilder.Append("}, true);\n");

                string Id = await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(stringBuilder.ToString());
                webView.CoreWebView2.Settings.IsScriptEnabled = true;
                webView.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = true;
                // Web messaging must be on for messages posted by the page to raise
                // WebMessageReceived.
                webView.CoreWebView2.Settings.IsWebMessageEnabled = true;
                webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
                webView.CoreWebView2.PermissionRequested += CoreWebView2_PermissionRequested;
                

                // zoomFactor holds a percentage; a value of 125 gives a zoom of 1.25.
                webView.ZoomFactor = ((double)_config.zoomFactor / 100);

                // If setting the Source throws, for example on an empty _sourceURI, the whole
                // startup is run again.
                bool exceptionCaught = false;
                try
                {
                    webView.Source = new Uri(_sourceURI);
                }
                catch(Exception ee)
                {
                    _logger.Error($"Unhandled Exception in CoreWebView2InitializationCompleted, BrowserRefersh, Exception: {ee.Message}");
                    exceptionCaught = true;
                }

                if (exceptionCaught)
                {
                    try
                    {
                        StartupWebView2();
                    }
                    catch (Exception ex)
                    {
                        _logger.Error($"Post initialization, exception recovery failed. Exception: {ex.Message}");
                    }
                }

            }
            else
            {
                _logger.Error($"CoreWebView2InitializationCompleted, fail.");
            }

            // Replay expands each saved ExportModel the same way a live EDT_Action does, but it
            // sends no progress callbacks.
            if (_replayActions.Count() > 0)
            {
                _logger.Info($"Replaying {_replayActions.Count} actions from {_config.replayActionsFilePath}");

                foreach (ExportModel exportModelReplayAction in _replayActions)
                {
                    RecordTimelineCursorPosition recordCursorAction = new RecordTimelineCursorPosition();
                    recordCursorAction.placement = exportModelReplayAction.Placement;
                    _actionQueue.EnqueueAction(recordCursorAction);

                    // Tracks the furthest clip end, preferring ProposedDuration when it is
                    // positive. Clips at 0 lasting 100 and at 50 lasting 200 give 250; a set with
                    // no ImportClip actions leaves 0.
                    int cursorPosition = 0;
                    foreach (var action in exportModelReplayAction.Actions)
                    {
                        if (action.ActionType == ActionType.ImportClip)
                        {
                            ImportClipAction importClipAction = (ImportClipAction)action;
                            var startPos = importClipAction.StartPosition;
                            var clipDur = (importClipAction.ProposedDuration > 0) ? importClipAction.ProposedDuration : importClipAction.ClipDuration;
                            int endPosition = startPos + clipDur;
                            if (endPosition > cursorPosition)
                            {
                                cursorPosition = endPosition;
                            }

                            // DownloadFiles is not recorded: built here as the live path does.
                            importClipAction.BuildDownloadFiles(_config.usePreviewInPlaceholder, _config.useThumbnailInPlaceholder);
                        }

                        _actionQueue.EnqueueAction(action);
                    }

                    // Queued last, after every action in the set, so the cursor moves to the
                    // computed end once the set's work is done.
                    SetTimelineCursorPosition setCursorAction = new SetTimelineCursorPosition();
                    setCursorAction.placement = exportModelReplayAction.Placement;
                    setCursorAction.cursorPosition = cursorPosition;
                    _actionQueue.EnqueueAction(setCursorAction);
                }
            }
        }

        /// <summary>
        /// Only file read/write and multiple automatic downloads are granted; every other kind of
        /// permission is denied.
        /// </summary>
        private void CoreWebView2_PermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            if (e.PermissionKind == CoreWebView2PermissionKind.FileReadWrite || e.PermissionKind == CoreWebView2PermissionKind.MultipleAutomaticDownloads)
            {
                e.State = CoreWebView2PermissionState.Allow;
            }
            else
            {
                e.State = CoreWebView2PermissionState.Deny;
            }
        }

        /// <summary>
        /// Logs the target both to the file log and to HubLoginState before navigating; failures
        /// are only logged.
        /// </summary>
        private void SetBrowserSource(Uri srcUri)
        {
            try
            {
                string msg = ("ChatEDT Window: SOURCE = " + srcUri.ToString());
                _logger.Debug(msg);
                HubLoginState.Instance.LogMessage(msg);
                webView.Source = srcUri;
            }
            catch (Exception e)
            {
                _logger.Error($"Error in SetBrowserSource. Exception: {e.Message}");
            }
        }

        /// <summary>
        /// A message is either the plain string "Retry" or a JSON object of string pairs with a
        /// MessageID key and an optional SourceText. TryGetWebMessageAsString throws
        /// ArgumentException when the message is not a string, and the outer catch handles that.
        /// JSON that does not fit the dictionary is logged by the inner catch.
        /// </summary>
        private void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                string Msg = e.TryGetWebMessageAsString();

                _logger.Debug($"ChatEDT, web message rcv'd: \"{Msg}\"");

                if (Msg == "Retry")
                {
                    RefreshBrowser();
                }
                else
                {
                    // Attempt to parse as a JSON encoded dictionary...
                    try
                    {
                        string messageId = "";
                        string messageText = "";

                        // Every value must be a JSON string; a nested object or a number in any
                        // value makes deserialization throw.
                        Dictionary<string, string> dictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(Msg);

                        if (dictionary.TryGetValue("MessageID", out messageId))
                        {
                            _logger.Info($"WebMessage:'{messageId}'");
                            // If SourceText is absent, messageText becomes null.
                            dictionary.TryGetValue("SourceText", out messageText);

                            if (messageId == "EDT_Action")
                            {
                                string actionStr = messageText;
                                if (!System.String.IsNullOrWhiteSpace(actionStr))
                                {
                                    try
                                    {
                                        // Enums are read as camelCase names or as integers, since
                                        // integer values are allowed; TypeNameHandling.None
                                        // ignores any $type hints, and BaseActionConverter reads
                                        // the action entries.
                                        JsonSerializerSettings settings = new JsonSerializerSettings
                                        {
                                            TypeNameHandling = TypeNameHandling.None,
                                            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                                            Converters = {
                                            new BaseActionConverter(),
                                            new StringEnumConverter(new Newtonsoft.Json.Serialization.CamelCaseNamingStrategy(), true),
                                        }
                                        };
                                        ExportModel exportModel = Newtonsoft.Json.JsonConvert.DeserializeObject<ExportModel>(actionStr, settings);
                                        if (exportModel != null)
                                        {
                                            // Each batch is framed by a cursor-record action first
                                            // and a cursor-set action last, both carrying the
                                            // batch's Placement.
                                            RecordTimelineCursorPosition recordCursorAction = new RecordTimelineCursorPosition();
                                            recordCursorAction.placement = exportModel.Placement;
                                            _actionQueue.EnqueueAction(recordCursorAction);

                                            int cursorPosition = 0;
                                            foreach (var action in exportModel.Actions)
                                            {
                                                string s = "";
                                                if (action.ActionType == ActionType.ImportClip)
                                                {
                                                    ImportClipAction importClipAction = (ImportClipAction)action;
                                                    // The page hears Started for each clip before the
                                                    // clip is queued; the returned task is not awaited.
                                                    InvokeImportProgressCallback(importClipAction.Id, ImportProgress.Started);

                                                    s = $"name='{importClipAction.ClipName}'; id='{importClipAction.Id}'";
                                                    var startPos = importClipAction.StartPosition;
                                                    var clipDur = (importClipAction.ProposedDuration > 0) ? importClipAction.ProposedDuration : importClipAction.ClipDuration;
                                                    int endPosition = startPos + clipDur;
                                                    if (endPosition > cursorPosition)
                                                    {
                                                        cursorPosition = endPosition;
                                                    }


                                                    importClipAction.BuildDownloadFiles(_config.usePreviewInPlaceholder, _config.useThumbnailInPlaceholder);
                                                }

                                                _logger.Info($"action: {action.ActionType} {s}");
                                                _actionQueue.EnqueueAction(action);
                                            }

                                            SetTimelineCursorPosition setCursorAction = new SetTimelineCursorPosition();
                                            setCursorAction.placement = exportModel.Placement;
                                            setCursorAction.cursorPosition = cursorPosition;
                                            _actionQueue.EnqueueAction(setCursorAction);
                                           

                                            // Each batch is appended to the record file as its own
                                            // one-element JSON array.
                                            if (_config.recordActions)
                                            {
                                                List<ExportModel> recordAction = new List<ExportModel>();
                                                recordAction.Add(exportModel);
                                                ActionSerializer.SaveActionsToFile(_config.recordActionsFilePath, recordAction, _logger);
                                            }
                                        }

                                    }
                                    catch(Exception ee)
                                    {
                                        _logger.Error($"WebMessageReceived, error deserializing action object from '{actionStr}'; ex={ee.ToString()}");
                                    }
                                }
                            }

                            else if (messageId == "HUB_AuthLogin")
                            {
                                _logger.Info($"AuthLogin Msg Text: '{messageText}'");

                                // This runs only when the login succeeded and a page was
                                // remembered: it navigates there, then sets the Source back to the
                                // chat page address and forgets the remembered page.
                                if (messageText.ToLowerInvariant() == "succeeded")
                                {
                                    if (_lastViewedPage != null)
                                    { 
                                        SetBrowserSource(_lastViewedPage);
                                        webView.Source = new Uri(_sourceURI);
                                        _lastViewedPage = null;
                                    }
                                }
                            }

                            else
                            {
                                _logger.Error($"ChatEDT, unrecognized JSON web message: {messageId}");
                            }


                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error($@"WebMessageReceived, JSON message parse failed: {ex.ToString()}");
                    }
                }
            }
            catch (ArgumentException ae)
            {
                _logger.Error($"Error building ChatEDT URL. Exception: {ae.Message}");
            }
        }

        /// <summary>
        /// Builds a call into the page's chatHelper with the import id as a quoted string and the
        /// progress as its integer, for example 1 for Done. The script runs through the dispatcher
        /// because the WebView2 must be used on its UI thread; when awaitCallback is false the
        /// script runs without waiting for the page.
        /// </summary>
        public async Task InvokeImportProgressCallback(Guid importId, ImportProgress importProgress, bool awaitCallback = false)
        {
            var script = $"chatHelper.callImportClipProgressFunction(\"{importId}\", {(int)importProgress});";

            await Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    if (awaitCallback)
                    {
                        await webView.ExecuteScriptAsync(script);
                    }
                    else
                    {
                        webView.ExecuteScriptAsync(script);
                    }
                }
                catch (Exception e)
                {
                    _logger.Error($"Error executing script: {e.Message}");
                    // The exception is rethrown, so a caller that awaits sees it as well as the
                    // log entry.
                    throw;
                }
            });
        }

        /// <summary>
        /// Reached from the "Retry" message; startup runs again only if no page has been set, and
        /// otherwise the call does nothing.
        /// </summary>
        public void RefreshBrowser()
        {
            _logger.Debug("ChatEDT: RefreshBrowser()");

            try
            {
                if (webView.Source == null)
                {
                    StartupWebView2();
                }
            }
            catch (Exception e)
            {
                _logger.Error($"Error in RefreshBrowser(). Exception: {e.Message}");
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Repeated calls return at once because of _disposed; only an explicit Dispose releases
        /// the WebView2.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            if (disposing)
            {
                try
                {
                    if (webView != null)
                        webView.Dispose();
                }
                catch(Exception e)
                {
                    _logger.Error($"Error in Dispose(). Exception: {e.Message}");
                }
            }

            _disposed = true;
        }

        private void Grid_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F1)
            {
                // Marking the key handled stops it from routing further before the host shows its
                // context help.
                e.Handled = true;
                _vegas.ShowContextHelp(37560);
            }
        }
    }
}
