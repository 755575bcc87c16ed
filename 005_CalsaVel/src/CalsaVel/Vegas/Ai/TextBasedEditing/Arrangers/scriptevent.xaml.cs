using log4net;
using CalsaVel.Vegas.Ai.TextBasedEditing.Core;
using CalsaVel.Vegas.Ai.TextBasedEditing.Models;
using CalsaVel.Vegas.Ai.TextBasedEditing.Services;
using CalsaVel.Vegas.Ai.TextBasedEditing.Utilities;
using STTClient.Model;
using CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers
{
    /// <summary>
    ///     Interaction logic for ScriptEvent.xaml
    /// </summary>
    [Serializable]
    public partial class ScriptEventControl : UserControl, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Shared log4net logger for every instance; render, connection and server-marker problems
        /// are written here as well as being shown through the notification service.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ScriptEventControl));

        /// <summary>
        /// Eight fixed brushes that GetTrackColor picks from by track index, so track colors repeat
        /// every eight tracks.
        /// </summary>
        private static SolidColorBrush[] trackColor =
        {
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#706295")),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#c28493")),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ff857a")),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ffab7a")),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ffd17a")),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#72c889")),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8cb7ca")),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#467d96"))
        };
        /// <summary>
        /// Singleton notification service; AnalyzeAudioFileAsync reports user-facing errors,
        /// warnings and the final word count through it.
        /// </summary>
        private readonly ErrorNotificationService _notificationService;

        /// <summary>
        /// Status text shown above the progress bar while an item is analyzing; the session-start
        /// handler, server progress markers and the success, failure, cancel and connection
        /// outcomes all overwrite it.
        /// </summary>
        private string _analyzingLabel = ArrangersUserControl.LRZ("Label.AnalyzingSpeech");
        private double _analyzingProgressValue;
        /// <summary>
        /// Filled once by SetLanguageIds from a localized list; the language ComboBox in each item
        /// template binds to it.
        /// </summary>
        private ObservableCollection<Language> _analyzingLanguages = new ObservableCollection<Language>();
        private Language _selectedLanguage;

        // Whisper specific model configuration
        private string _selectedModelType = "GgmlType.Tiny";

        /// <summary>
        /// Bound two-way to the Wav2Vec2 alignment checkbox and copied to the recognizer's
        /// WordAlignment when a run starts; choosing a language can change it through that
        /// checkbox.
        /// </summary>
        private bool _wordAlignmentEnabled = false;
        /// <summary>
        /// Mirrors a host preference: it is read in the constructor, written back by the property
        /// setter, and used only for timeline-event renders.
        /// </summary>
        private bool _renderTimelineOutput = false;
        /// <summary>
        /// Progress bar inside the template of the item being analyzed; PerformAnalyzeAsync looks
        /// it up from the row's template when the row's container is found, and the send loop
        /// updates it on the dispatcher beside AnalyzingProgressValue.
        /// </summary>
        public ProgressBar _progressBar;
        /// <summary>
        /// Created anew by every AnalyzeItem call and read by the send loop and the final checks;
        /// CancelAnalyzing cancels whichever one is current.
        /// </summary>
        private CancellationTokenSource _tokenSource;
        /// <summary>
        /// Non-null only while AnalyzeAudioFileAsync runs; its finally block disposes the
        /// recognizer and sets this back to null, and CancelAnalyzing uses it to stop the stream.
        /// </summary>
        private TextbasedEditing.Speech.GrpcSpeechRecognizer _currentRecognizer = null;
        /// <summary>
        /// One slot, so analyses run one after another; the token source, recognizer and progress
        /// bar fields above hold the state of a single run.
        /// </summary>
        private readonly SemaphoreSlim _analysisSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Host application object; it may be null, in which case the null-conditional preference
        /// reads and writes skip it.
        /// </summary>
        internal Vegas vegas;

        /// <summary>
        /// Sets up bindings, the language list, sorting and the render option, then hooks
        /// visibility so the panel refreshes whenever it is shown.
        /// </summary>
        public ScriptEventControl()
        { 
            // DataContext is set to this control before InitializeComponent, so the bindings
            // created while the XAML loads, such as ScriptEventList and the checkbox properties,
            // resolve against this instance.
            DataContext = this;
            
            _notificationService = ErrorNotificationService.Instance;
            
            InitializeComponent();
            // Runs after InitializeComponent and fills AnalyzingLanguages; the first parsed
            // language becomes the selection.
            SetLanguageIds();

            // The sort is attached to the default view once, and later additions to
            // ScriptEventList are placed by the same sort.
            AddFilter();

            // Initialize render settings
            vegas = DomainManager.VegasDomainManager.GetVegas();
            // vegas is assigned first so the setter has a host to write to. With no host or no
            // stored value the option stays false, and when the stored value is true the setter
            // writes that same value back.
            RenderTimelineOutput = vegas?.GetPreference(TPreferenceBoolType.classicAuxInAudioInputMode) ?? false;

            // Add IsVisibleChanged handler to refresh data when the panel becomes visible
            IsVisibleChanged += ScriptEvent_IsVisibleChanged;
        }

        /// <summary>
        /// Sorts the default view of ScriptEventList, which the ScriptEventPanel ItemsControl
        /// displays, by track index and then by start, while the collection keeps its insertion
        /// order. Example: items on tracks 2, 0 and 0 with starts 5, 9 and 1 display as track 0
        /// start 1, track 0 start 9, track 2 start 5.
        /// </summary>
        private void AddFilter()
        {
            var defaultView = (CollectionView)CollectionViewSource.GetDefaultView(ScriptEventList);
            defaultView.SortDescriptions.Add(new SortDescription(nameof(ScriptEventItem.TrackIndex),
                ListSortDirection.Ascending));
            defaultView.SortDescriptions.Add(new SortDescription(nameof(ScriptEventItem.SortableStart),
                ListSortDirection.Ascending));
        }

        private void ScriptEvent_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only the change to visible triggers a refresh; hiding the panel does nothing.
            if (IsVisible)
            {
                // When the control becomes visible, refresh all data from Vegas timeline
                ArrangersUserControl.ArrangersUserControlInstance.UpdateFullUserControls();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the XAML bindings; each setter below calls it only when the
        /// stored value actually changes, so assigning the same value raises nothing.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Progress from 0 to 100: the send loop covers 0 to 50 and server progress markers cover
        /// 50 to 100.
        /// </summary>
        public double AnalyzingProgressValue
        {
            get => _analyzingProgressValue;
            set
            {
                if (_analyzingProgressValue != value)
                {
                    _analyzingProgressValue = value;
                    OnPropertyChanged(nameof(AnalyzingProgressValue));
                }
            }
        }

        public string AnalyzingLabel
        {
            get => _analyzingLabel;
            set
            {
                if (_analyzingLabel != value)
                {
                    _analyzingLabel = value;
                    OnPropertyChanged(nameof(AnalyzingLabel));
                }
            }
        }

        /// <summary>
        /// These labels are localized once at construction and, being get-only, never raise
        /// PropertyChanged.
        /// </summary>
        public string AnalyzingButtonLabel { get; } = ArrangersUserControl.LRZ("Button.Analyze");
        public string CancelButtonLabel { get; } = ArrangersUserControl.LRZ("Button.Cancel");
        public string LabelSourceMedia { get; } = ArrangersUserControl.LRZ("Label.SourceMedia");
        public string LabelTimelineEvent { get; } = ArrangersUserControl.LRZ("Label.TimelineEvent");

        public ObservableCollection<Language> AnalyzingLanguages
        {
            get => _analyzingLanguages;
            set
            {
                if (_analyzingLanguages != value)
                {
                    _analyzingLanguages = value;
                    OnPropertyChanged(nameof(AnalyzingLanguages));
                }
            }
        }

        /// <summary>
        /// This control sorts the view of this collection and toggles IsEnabled on its items during
        /// an analysis; each item is rendered with ScriptEventItemTemplate.
        /// </summary>
        public ObservableCollection<ScriptEventItem> ScriptEventList { get; set; } =
            new ObservableCollection<ScriptEventItem>();

        /// <summary>
        /// Bound two-way to each item's language ComboBox; its Short code goes to the recognizer
        /// when a run starts.
        /// </summary>
        public Language SelectedLanguage
        {
            get => _selectedLanguage;
            set
            {
                if (_selectedLanguage != value)
                {
                    _selectedLanguage = value;
                    OnPropertyChanged(nameof(SelectedLanguage));
                }
            }
        }

        public string SelectedModelType
        {
            get => _selectedModelType;
            set
            {
                if (_selectedModelType != value)
                {
                    _selectedModelType = value;
                    OnPropertyChanged(nameof(SelectedModelType));
                }
            }
        }

        /// <summary>
        /// Sets the selected language based on a language short code
        /// </summary>
        /// <param name="shortCode">The short language code (e.g., "auto", "en", "es", "de", "fr", "ja")</param>
        public void SetSelectedLanguageByShort(string shortCode)
        {
            if (string.IsNullOrEmpty(shortCode))
            {
                return;
            }
            
            // Matches Short case-insensitively, so "EN" finds an "en" entry; when nothing matches,
            // the current selection is kept.
            var matchingLanguage = AnalyzingLanguages.FirstOrDefault(l => string.Equals(l.Short, shortCode, StringComparison.OrdinalIgnoreCase));
            if (matchingLanguage != null)
            {
                SelectedLanguage = matchingLanguage;
            }
        }


        public bool WordAlignmentEnabled
        {
            get => _wordAlignmentEnabled;
            set
            {
                if (_wordAlignmentEnabled != value)
                {
                    _wordAlignmentEnabled = value;
                    OnPropertyChanged(nameof(WordAlignmentEnabled));
                }
            }
        }

        /// <summary>
        /// Setting it writes the host preference at once so the choice persists;
        /// CreateTemporalAudioFile passes the value to the timeline-event render.
        /// </summary>
        public bool RenderTimelineOutput
        {
            get => _renderTimelineOutput;
            set
            {
                if (_renderTimelineOutput != value)
                {
                    _renderTimelineOutput = value;
                    OnPropertyChanged(nameof(RenderTimelineOutput));
                    vegas?.SetPreference(TPreferenceBoolType.classicAuxInAudioInputMode, value);
                }
            }
        }

        /// <summary>
        /// Counts PerformAnalyzeAsync calls that have started and not finished, including ones
        /// still waiting on the semaphore, so it is true while a run is queued as well as while it
        /// runs.
        /// </summary>
        public bool IsAnalyzing => _analysisCount > 0;
        /// <summary>
        /// True only while CreateTemporalAudioFile calls the render service; the finally block
        /// there always clears it.
        /// </summary>
        public bool IsRenderingTemporaryAudio { get; private set; }

        private void ScriptEvent_OnPreviewKeyUp(object sender, KeyEventArgs e)
        {
            // F1 is marked handled so the key-up goes no further, and the host's context help
            // opens with the fixed topic id given here.
            if (e.Key == Key.F1)
            {
                e.Handled = true;
                ArrangersUserControl.ArrangersUserControlInstance.vegas.ShowContextHelp(37562);
            }
        }

        // If someone need link to this event
        [field: NonSerialized] public event EventHandler CancelAnalyzingEvent;

        /// <summary>
        /// Cancels the token first so the send loop stops at its next chunk, then asks the
        /// recognizer to stop on a thread-pool task without awaiting it, so the caller, usually the
        /// UI thread, isn't blocked. All errors are swallowed, and CancelAnalyzingEvent listeners
        /// are told afterwards.
        /// </summary>
        private void CancelAnalyzing()
        {
            try
            {
                // When no analysis has ever run, the token source is null and nothing is
                // cancelled.
                _tokenSource?.Cancel();
                
                // Cancel any ongoing speech recognition
                if (_currentRecognizer != null)
                {
                    try
                    {
                        // Stop recognition without waiting for response
                        Task.Run(async () => 
                        {
                            try
                            {
                                await _currentRecognizer.StopContinuousRecognitionAsync(default(CancellationToken));
                            }
                            catch (Exception)
                            {
                                // Ignore errors during cancellation - we're just trying to stop recognition
                            }
                        });
                    }
                    catch (Exception)
                    {
                        // Ignore errors during cancellation - we're just trying to stop recognition
                    }
                }
                
                // Raised on every call, whether or not an analysis was running.
                CancelAnalyzingEvent?.Invoke(this, EventArgs.Empty);
            }
            catch
            {
                /* ignored */
            }
        }
        
        /// <summary>
        /// Disposing only cancels a running analysis; the semaphore and other fields are left as
        /// they are.
        /// </summary>
        public void Dispose()
        {
            Quit();
        }

        private void Quit()
        {
            CancelAnalyzing();
        }

        private void SetLanguageIds()
        {
            // Expects entries separated by "|", each holding a name and a short code separated by
            // ";". Example: "English;en|Deutsch;de" yields two languages with Short "en" and "de";
            // an entry with one part or three parts is skipped.
            string[] availableLanguages = ArrangersUserControl.LRZ("Checkbox.Languages").Trim()
                .Split(new[] { "|" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string language in availableLanguages)
            {
                string[] nameId = language.Trim().Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);

                if (nameId.Length == 2)
                {
                    AnalyzingLanguages.Add(new Language(nameId.First().Trim(), nameId.Last().Trim()));
                }
            }

            // With no valid entries the selection becomes null, and AnalyzeAudioFileAsync then
            // leaves the recognizer's language unset.
            SelectedLanguage = AnalyzingLanguages.FirstOrDefault();
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            CancelAnalyzing();
        }

        /// <summary>
        /// Clears the item both in memory and on the timeline event found by its ID; a null item
        /// does nothing.
        /// </summary>
        private void ResetScriptEventItem(ScriptEventItem scriptEvent)
        {
            if (scriptEvent != null)
            {
                // Reset in-memory data directly (on background thread)
                ResetScriptEventItemInMemory(scriptEvent);
                
                // Apply to Vegas timeline via AudioEvent custom data
                TrackEvent trackEvent = ScriptEvent.GetAudioEventFromID(scriptEvent.EventID);
                ScriptEvent.ResetTranscription(trackEvent);
            }
        }
        
        private static void ResetScriptEventItemInMemory(ScriptEventItem scriptEvent)
        {
            if (scriptEvent == null) return;
            
            // A fresh collection rather than Clear: the default view belongs to the collection
            // instance, so a filter set by FilterPause on the old list doesn't carry over, and the
            // next run starts from an empty list.
            scriptEvent.WordList = new ObservableCollection<WordItem>();
            scriptEvent.AnalyzationState = AnalyzationState.NotAnalyzed;
        }

        /// <summary>
        /// Keeps only the item under analysis interactive. Each item's IsEnabled is bound to its
        /// template's Border, so the other rows' Analyze, Reset and menu controls stay disabled
        /// until PerformAnalyzeAsync re-enables them.
        /// </summary>
        private void EnableOrDisableAllOtherScriptEvents(ScriptEventItem scriptEvent, bool enable)
        {
            // Enable or disable all the other Script event options on the grid
            foreach (var item in ScriptEventList)
            {
                if (item != scriptEvent)
                {
                    item.IsEnabled = enable;
                }
            }
        }

        /// <summary>
        /// Wrapped in TbeUndo.Run like the other handlers that touch the timeline; a running
        /// analysis is cancelled before the item is cleared.
        /// </summary>
        private void ResetClick(object sender, RoutedEventArgs e)
        {
            TbeUndo.Run("ScriptEventControl.ResetClick", () =>
            {
                CancelAnalyzing();

                // The button sits in the item template, so its TemplatedParent is the row's
                // ContentPresenter, whose DataContext is the ScriptEventItem; if any step comes up
                // null, nothing is reset.
                FrameworkElement fe = sender as FrameworkElement;
                FrameworkElement parent = fe?.TemplatedParent as FrameworkElement;
                ScriptEventItem scriptEvent = parent?.DataContext as ScriptEventItem;

                if (scriptEvent != null)
                {
                    ResetScriptEventItem(scriptEvent);
                    ArrangersUserControl.ArrangersUserControlInstance?.RequestDeferredRefresh();
                }
            });
        }

        /// <summary>
        /// Re-runs the analysis for the row whose "!" button was pressed.
        /// </summary>
        private void WarningClick(object sender, RoutedEventArgs e)
        {
            TbeUndo.Run("ScriptEventControl.WarningClick", () =>
            {
                if (sender is FrameworkElement fe)
                {
                    FrameworkElement parent = fe.TemplatedParent as FrameworkElement;
                    ScriptEventItem scriptEvent = parent?.DataContext as ScriptEventItem;
                    // AnalyzeClick reads the item from the sender's DataContext, so the item found
                    // through the TemplatedParent is put there first.
                    fe.DataContext = scriptEvent;
                    AnalyzeClick(fe, e);
                }
            });
        }


        /// <summary>
        /// Reads the media-type choice from the row's MenuItem_MediaType: its Tag string is parsed
        /// as an integer and cast to the enum, so Tag "0" gives value 0 and "1" gives 1. With no
        /// presenter or no menu, the default TrackEvent is returned.
        /// </summary>
        private ScriptEventType GetEventType(ContentPresenter contentPresenter)
        {
            var mediaType = ScriptEventType.TrackEvent;
            if (contentPresenter != null)
            {
                // The template has to be applied before FindName can find its named parts.
                contentPresenter.ApplyTemplate();

                if (contentPresenter.ContentTemplate.FindName("MenuItem_MediaType", contentPresenter) is MenuItem
                    menuItem)
                {
                    mediaType = (ScriptEventType)int.Parse((string)menuItem.Tag);
                }
            }

            return mediaType;
        }

        /// <summary>
        /// Shifts every word by the active take's offset. Example: a word at 1.5 s in the rendered
        /// audio with a take offset of 2 s moves to 3.5 s.
        /// </summary>
        private void AdjustWords(TrackEvent trackEvent, ScriptEventItem scriptEvent)
        {
            TimeCode offset = TimeCode.FromTimecode(trackEvent.ActiveTake.Offset);
            foreach (var wordItem in scriptEvent.WordList)
            {
                wordItem.WordStartTime = wordItem.WordStartTime + offset;
            }
        }

        /// <summary>
        /// async void because it is a click handler; every exception is caught and logged here,
        /// since nothing awaits this method.
        /// </summary>
        public async void AnalyzeClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var fe = sender as FrameworkElement;
                var scriptEvent = fe?.DataContext as ScriptEventItem;

                await PerformAnalyzeAsync(scriptEvent);
            }
            catch (System.Exception ex)
            {
                TbeUndo.Log("ScriptEventControl.AnalyzeClick", ex);
            }
        }

        /// <summary>
        /// Serializes analyses through the semaphore, marks the item Analyzing and disables the
        /// other rows, then runs AnalyzeItem. Afterwards it keeps the non-blank words, sets start
        /// and end, calls AddPause, saves the words to the timeline event and sets the final state.
        /// A failure, a cancel or a vanished event ends in NotAnalyzed, and the finally block
        /// always re-enables the rows, frees the semaphore and lowers the count.
        /// </summary>
        public async Task PerformAnalyzeAsync(ScriptEventItem scriptEvent)
        {
            if (scriptEvent == null)
            {
                return;
            }

            // Incremented before waiting, so IsAnalyzing is already true while this call is queued
            // behind another.
            _analysisCount++;
            bool semaphoreAcquired = false;
            bool otherScriptEventsDisabled = false;

            try
            {
                // Only one analysis proceeds at a time; a second click waits here until the first
                // call's finally releases the slot.
                await _analysisSemaphore.WaitAsync();
                semaphoreAcquired = true;

                // Waits up to five seconds for the row's container; when it is null, the progress
                // bar lookup is skipped and the media type falls back to TrackEvent.
                ContentPresenter contentPresenter = await GetContentPresenterForItem(scriptEvent);

                if (contentPresenter != null)
                {
                    contentPresenter.ApplyTemplate();
                    _progressBar = contentPresenter.ContentTemplate.FindName("AnalyzingProgress", contentPresenter) 
                        as ProgressBar;
                }

                // Cleared before the run so recognized words are appended to an empty list.
                ResetScriptEventItemInMemory(scriptEvent);
                // The media-type menu choice decides whether the timeline event or its source
                // media is rendered.
                scriptEvent.CurrentEventType = GetEventType(contentPresenter);
                scriptEvent.AnalyzationState = AnalyzationState.Analyzing;

                if (_progressBar != null)
                {
                    _progressBar.Value = 0;
                }

                EnableOrDisableAllOtherScriptEvents(scriptEvent, false);
                // Set only after the rows are disabled, so the finally block re-enables them only
                // when they were actually disabled.
                otherScriptEventsDisabled = true;

                // Remember which media is being analyzed so the result can be discarded
                // if a selected event is removed while analysis is still in progress.
                string analyzedMediaFilePath = GetMediaFilePath(
                    ScriptEvent.GetAudioEventFromID(scriptEvent.EventID));

                // Any false result, whether from a render, connection, server or cancel outcome,
                // leaves the item NotAnalyzed and saves nothing.
                bool success = await AnalyzeItem(scriptEvent);

                if (success)
                {
                    // Counted only for successful runs.
                    Analytics.TrackAnalyze();
                }
                else
                {
                    scriptEvent.AnalyzationState = AnalyzationState.NotAnalyzed;
                    return;
                }

                // Null entries and blank or whitespace-only words are dropped; the remaining words
                // keep their order.
                ObservableCollection<WordItem> filteredWords =
                    new ObservableCollection<WordItem>();

                foreach (var wordItem in scriptEvent.WordList)
                {
                    if (!string.IsNullOrWhiteSpace(wordItem?.Word))
                    {
                        filteredWords.Add(wordItem);
                    }
                }

                scriptEvent.WordList = filteredWords;

                // Looked up again after the await, because the event may have been removed or its
                // media changed while the recognizer was running.
                TrackEvent trackEvent = ScriptEvent.GetAudioEventFromID(scriptEvent.EventID);

                // The two path reads are compared ignoring case; if both reads return null they
                // compare equal and the check passes.
                if (trackEvent == null
                    || trackEvent.ActiveTake == null
                    || !string.Equals(GetMediaFilePath(trackEvent), analyzedMediaFilePath,
                        StringComparison.OrdinalIgnoreCase))
                {
                    _logger.Warn("Speech analysis result discarded: the analyzed event no longer exists on the timeline.");
                    scriptEvent.AnalyzationState = AnalyzationState.NotAnalyzed;
                    return;
                }

                // For a timeline event, the words move onto take time and the item spans the take
                // offset plus the event length; for source media, the item spans the whole take
                // from zero and the words keep their times. Example: an offset of 2 s and a length
                // of 10 s give Start 2 s and End 12 s.
                if (scriptEvent.CurrentEventType == ScriptEventType.TrackEvent)
                {
                    AdjustWords(trackEvent, scriptEvent);
                    TimeCode trackEventStartTime = TimeCode.FromTimecode(trackEvent.ActiveTake.Offset);

                    scriptEvent.Start = trackEventStartTime;
                    scriptEvent.End =
                        trackEventStartTime + TimeCode.FromTimecode(trackEvent.Length);
                }
                else
                {
                    scriptEvent.Start = new TimeCode();
                    scriptEvent.End = TimeCode.FromTimecode(trackEvent.ActiveTake.Length);
                }

                // Called after the start, end and word times are final and before the list is
                // saved to the event.
                ScriptEvent.AddPause(scriptEvent);

                // Save to AudioEvent custom data instead of .TBE file
                ScriptEvent.ReplaceWordListAsCustomData(
                    trackEvent,
                    scriptEvent,
                    ArrangersUserControl.LRZ("Undo.Message.Set"));

                // The filter only hides IsPause items in the displayed view; the Count check below
                // still counts them.
                FilterPause(scriptEvent);
                // An empty result leaves NotAnalyzed, so the Analyze controls show again instead
                // of an empty word panel.
                scriptEvent.AnalyzationState = scriptEvent.WordList.Count > 0
                    ? AnalyzationState.IsAnalyzed
                    : AnalyzationState.NotAnalyzed;
            }
            catch (System.Exception ex)
            {
                TbeUndo.Log("ScriptEventControl.PerformAnalyzeAsync", ex);
                scriptEvent.AnalyzationState = AnalyzationState.NotAnalyzed;
            }
            finally
            {
                // Re-enabling goes through TbeUndo.Run like the other timeline-touching steps, and
                // it happens whether the run succeeded, failed or was discarded.
                if (otherScriptEventsDisabled)
                {
                    TbeUndo.Run("PerformAnalyzeAsync.EnableOtherScriptEvents", () =>
                    {
                        EnableOrDisableAllOtherScriptEvents(scriptEvent, true);
                    });
                }

                if (semaphoreAcquired)
                {
                    _analysisSemaphore.Release();
                }
                
                _analysisCount--;

                // A refresh is requested only when the last pending analysis finishes, so queued
                // runs don't trigger one refresh each.
                if (!IsAnalyzing)
                {
                    ArrangersUserControl.ArrangersUserControlInstance?.RequestDeferredRefresh();
                }
            }
        }

        /// <summary>
        /// Returns null for a null event, a missing take or media, or a read that throws;
        /// exceptions are logged instead of raised, so the stale-event check can't fail the run.
        /// </summary>
        private static string GetMediaFilePath(TrackEvent trackEvent)
        {
            try
            {
                return trackEvent?.ActiveTake?.Media?.FilePath;
            }
            catch (System.Exception ex)
            {
                TbeUndo.Log("ScriptEventControl.GetMediaFilePath", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns the row's ContentPresenter. When no container exists yet, it forces a layout
        /// pass and waits for the generator to report ContainersGenerated, for at most five
        /// seconds, then returns null.
        /// </summary>
        private async Task<ContentPresenter> GetContentPresenterForItem(ScriptEventItem item)
        {
            ContentPresenter presenter = null;

            // Attempt to find the ContentPresenter directly
            presenter = ScriptEventPanel.ItemContainerGenerator.ContainerFromItem(item) as ContentPresenter;

            // If the ContentPresenter is found, return it
            if (presenter != null)
            {
                return presenter;
            }

            // If not found, subscribe to ItemContainerGenerator.StatusChanged and await its completion
            TaskCompletionSource<ContentPresenter> tcs = new TaskCompletionSource<ContentPresenter>();

            EventHandler statusChangedHandler = null;
            // Unsubscribes itself on the first ContainersGenerated status; TrySetResult ignores
            // any later attempt to complete the task.
            statusChangedHandler = (s, e) =>
            {
                if (ScriptEventPanel.ItemContainerGenerator.Status ==
                    System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
                {
                    ScriptEventPanel.ItemContainerGenerator.StatusChanged -= statusChangedHandler;
                    presenter = ScriptEventPanel.ItemContainerGenerator.ContainerFromItem(item) as ContentPresenter;
                    // The result can still be null when the item isn't in ScriptEventList.
                    tcs.TrySetResult(presenter);
                }
            };

            ScriptEventPanel.ItemContainerGenerator.StatusChanged += statusChangedHandler;

            // Force layout update
            ScriptEventPanel.UpdateLayout();

            // Add a maximum timeout to prevent deadlock
            var delayTask = Task.Delay(5000); // 5 seconds timeout
            var completedTask = await Task.WhenAny(tcs.Task, delayTask);
            // If the generator has already finished and the item simply has no container, no
            // status change follows, so the call returns null only after the full five seconds.
            if (completedTask == delayTask)
            {
                // Timeout occurred - unsubscribe the event handler to prevent it from being called later
                ScriptEventPanel.ItemContainerGenerator.StatusChanged -= statusChangedHandler;
                return null;
            }

            // Wait until the ContentPresenter is generated
            return await tcs.Task;
        }

        /// <summary>
        /// Filter predicate: hides items whose IsPause is true, while non-pause words and items
        /// that aren't WordItem stay visible.
        /// </summary>
        private bool PauseFilter(object item)
        {
            if ((item as WordItem)?.IsPause ?? false)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sets the filter on the default view of the item's current WordList, which the
        /// ItemsControl bound to WordList displays; a new WordList collection gets its own view and
        /// needs the filter set again.
        /// </summary>
        public void FilterPause(ScriptEventItem scriptEventItem)
        {
            CollectionView itemCollectionView =
                (CollectionView)CollectionViewSource.GetDefaultView(scriptEventItem.WordList);
            itemCollectionView.Filter = PauseFilter;
        }

        public static SolidColorBrush GetTrackColor(int trackIndex)
        {
            // Negative indexes map to the first brush and larger ones wrap around: -3 gives 0, 5
            // gives 5 and 10 gives 2.
            var ci = Math.Max(trackIndex, 0) % 8;
            return trackColor[ci];
        }

        /// <summary>
        /// Creates the cancellation source for this run, renders audio to a uniquely named WAV in
        /// the temp folder and analyzes it. The finally block always deletes the file, whether the
        /// render fails, the analysis fails or an exception escapes.
        /// </summary>
        private async Task<bool> AnalyzeItem(ScriptEventItem scriptEvent)
        {
            if (scriptEvent == null)
            {
                return false;
            }

            // Replaces the shared source, so from now on CancelAnalyzing targets this run.
            _tokenSource = new CancellationTokenSource();
            // The "N" format writes the GUID as 32 hex digits without hyphens, giving each run its
            // own file name.
            string temporaryAudioFilePath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.wav");

            string message = $@"TBE: CreateAudioFile, ""{temporaryAudioFilePath}""";
            _logger.Info(message);

            try
            {
                // Create the temporal audio file
                if (!CreateTemporalAudioFile(scriptEvent.EventID, temporaryAudioFilePath, scriptEvent.CurrentEventType))
                {
                    return false;
                }

                // Calculate audio file length from start/end times
                TimeCode audioLength = scriptEvent.End - scriptEvent.Start;

                // Analyze the audio file
                bool result = await AnalyzeAudioFileAsync(scriptEvent, temporaryAudioFilePath, audioLength);

                return result;
            }
            finally
            {
                // Always clean up temporary audio file
                RemoveTemporalAudioFile(temporaryAudioFilePath);
            }
        }

        /// <summary>
        /// Deletion errors are logged and swallowed, so they can't override the result returned
        /// from AnalyzeItem's try block.
        /// </summary>
        private void RemoveTemporalAudioFile(string temporaryAudioFilePath)
        {
            try
            {
                if (File.Exists(temporaryAudioFilePath))
                {
                    File.Delete(temporaryAudioFilePath);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// Renders the event's source media or the timeline event through the render service, then
        /// checks that the file exists and inspects its WAV header. Format mismatches are only
        /// logged; a failed render, a missing file or an exception returns false. Every return path
        /// puts the previous cursor back.
        /// </summary>
        private bool CreateTemporalAudioFile(long eventId, string temporaryAudioFilePath,
            ScriptEventType mediaType = ScriptEventType.TrackEvent)
        {
            var oldCursor = Cursor;
            // Wait cursor for the render, which runs synchronously on the calling thread.
            Cursor = Cursors.Wait;

            TrackEvent @event = ScriptEvent.GetAudioEventFromID(eventId);
            // An unknown ID fails before any render starts.
            if (@event == null)
            {
                Cursor = oldCursor;
                return false;
            }

            Media sourceMedia = @event?.ActiveTake?.Media;

            try
            {
                IsRenderingTemporaryAudio = true;

                // Use AudioRenderService for proper audio file rendering
                switch (mediaType)
                {
                    // Source-media renders pass no effects option; RenderTimelineOutput applies
                    // only to timeline events.
                    case ScriptEventType.Media:
                        var mediaRenderSuccess = new AudioRenderService().RenderAudioToFile(
                            eventId,
                            MediaSourceType.MediaFile,
                            temporaryAudioFilePath);
                        
                        if (!mediaRenderSuccess)
                        {
                            Cursor = oldCursor;
                            return false;
                        }

                        break;

                    case ScriptEventType.TrackEvent:
                    // The default branch also catches any enum value other than Media, so an
                    // unexpected Tag number still renders the timeline event.
                    default:
                        // For timeline events, use the user's preference for including effects
                        var timelineRenderSuccess = new AudioRenderService().RenderAudioToFile(
                            eventId,
                            MediaSourceType.TimelineEvent,
                            temporaryAudioFilePath,
                            RenderTimelineOutput);
                        
                        if (!timelineRenderSuccess)
                        {
                            Cursor = oldCursor;
                            return false;
                        }

                        break;
                }

                // Check if file exists
                IsRenderingTemporaryAudio = false;

                if (!File.Exists(temporaryAudioFilePath))
                {
                    _logger.Error($"Failed to create PCM file at {temporaryAudioFilePath}");
                    Cursor = oldCursor;
                    return false;
                }

                // Verify the audio file was properly created
                if (File.Exists(temporaryAudioFilePath))
                {
                    // Basic validation of WAV file properties
                    try
                    {
                        using (FileStream fs =
                               new FileStream(temporaryAudioFilePath, FileMode.Open, FileAccess.Read))
                        {
                            // Check WAV header (44 bytes)
                            byte[] header = new byte[44];
                            // Fields are read at the offsets of the canonical 44-byte PCM WAV
                            // header: "RIFF" at 0, "WAVE" at 8, channel count at 22, sample rate
                            // at 24 and bits per sample at 34.
                            fs.Read(header, 0, 44);

                            // Verify this is a valid WAV file
                            string riffHeader = Encoding.ASCII.GetString(header, 0, 4);
                            string waveHeader = Encoding.ASCII.GetString(header, 8, 4);

                            if (riffHeader == "RIFF" && waveHeader == "WAVE")
                            {
                                // Extract basic WAV format info
                                int sampleRate = BitConverter.ToInt32(header, 24);
                                short channelCount = BitConverter.ToInt16(header, 22);
                                short bitsPerSample = BitConverter.ToInt16(header, 34);

                                // Verify critical format values
                                if (sampleRate != 16000)
                                    _logger.Warn(
                                        $"Audio file has sample rate {sampleRate} Hz, expected 16000 Hz");

                                if (channelCount != 1)
                                    _logger.Warn($"Audio file has {channelCount} channel(s), expected 1 (mono)");

                                if (bitsPerSample != 16)
                                    _logger.Warn($"Audio file has {bitsPerSample} bits per sample, expected 16");
                            }
                            else
                            {
                                // An unrecognized header is logged, but the method still returns
                                // true.
                                _logger.Error("Created audio file is not a valid WAV file");
                            }
                        }
                    }
                    catch (Exception)
                    { /* ignored */
                    }
                }
                else
                {
                    _logger.Error($"Failed to create WAV file at {temporaryAudioFilePath}");
                    Cursor = oldCursor;
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any render exception ends with false; the finally block below still clears the
                // busy flag.
                _logger.Error($"Exception while creating temporary audio file: {ex.Message}");
                Cursor = oldCursor;
                return false;
            }
            finally
            {
                // Make sure to always reset the busy flag
                IsRenderingTemporaryAudio = false;
            }

            Cursor = oldCursor;

            return true;
        }

        /// <summary>
        /// Builds a recognizer from the host's server settings, applies language, model and
        /// alignment, and wires handlers that collect words and errors. It then connects, streams
        /// the file in 4096-byte chunks, finalizes the stream and waits for the remaining
        /// responses. It returns true only when no Canceled event arrived and the token wasn't
        /// cancelled; every other outcome sets a failure or cancel label, notifies the user and
        /// returns false, and the recognizer is always unsubscribed and disposed.
        /// </summary>
        private async Task<bool> AnalyzeAudioFileAsync(ScriptEventItem scriptEvent, string audioFilePath,
            TimeCode duration)
        {
            if (scriptEvent == null)
            {
                _logger.Error("AnalyzeAudioFileAsync: scriptEvent is null");
                _notificationService.LogError("Analysis failed", null, "Script event is null");
                return false;
            }

            // Validate audio file exists
            if (string.IsNullOrEmpty(audioFilePath) || !File.Exists(audioFilePath))
            {
                _logger.Error($"AnalyzeAudioFileAsync: Audio file not found: {audioFilePath}");
                _notificationService.LogError("Audio file not found", null, audioFilePath);
                return false;
            }
            
            try
            {
                // Create gRPC speech recognizer
                var config = new GrpcSpeechRecognizerConfig(vegas);
                // One recognizer per run, stored in the field so CancelAnalyzing can reach it.
                _currentRecognizer = new TextbasedEditing.Speech.GrpcSpeechRecognizer(config.ServerHost, config.ServerPort);
                
                // Configure language if selected
                if (SelectedLanguage != null)
                {
                    // The short code of the selected language, for example "en" or "auto".
                    _currentRecognizer.SelectedLanguage = SelectedLanguage.Short;
                }

                // Configure Whisper model type if selected
                if (!string.IsNullOrEmpty(SelectedModelType))
                {
                    _currentRecognizer.SelectedModelType = SelectedModelType;
                }

                // Configure word alignment
                _currentRecognizer.WordAlignment = WordAlignmentEnabled;

                // Create a completion flag for event handlers
                bool completed = false;
                // Locals captured by the handlers below: the Canceled handler sets them, and the
                // checks after the stream read them.
                bool hasError = false;
                string errorMessage = null;

                // Set up event handlers
                Action sessionStartedHandler = () =>
                {
                    AnalyzingLabel = ArrangersUserControl.LRZ("Label.AnalyzingSpeech");
                };

                Action sessionStoppedHandler = () =>
                {
                    // Recognition session completed
                };

                // Turns each result's words into WordItems: times come from the nanosecond offset
                // and duration through TimeCode.FromNanos with 30d, and the text is trimmed.
                // Server markers and command tags are consumed here, and only the remaining words
                // reach WordList, appended through the dispatcher because WordList is bound to the
                // UI.
                Action<SpeechRecognitionResult> recognizedHandler = (SpeechRecognitionResult result) =>
                {
                    foreach (var wordItem in ScriptEvent.ReadRecognizedWords(result, _notificationService, (progress, label) =>
                    {
                        AnalyzingProgressValue = progress;
                        AnalyzingLabel = label;
                    }))
                    {
                        // Add valid words to the result
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            scriptEvent.WordList.Add(wordItem);
                        });
                    }
                };

                // Any Canceled event marks the run as failed, even if words arrived; the error
                // code and details go into the message shown after the stream.
                Action<SpeechRecognitionCanceledResult> canceledHandler = (SpeechRecognitionCanceledResult canceledResult) =>
                {
                    hasError = true;
                    errorMessage = "Recognition canceled: " + canceledResult?.ErrorCode + " - " + canceledResult?.ErrorDetails;
                    _logger.Error(errorMessage);
                    _notificationService.LogError("Speech recognition canceled", null, errorMessage);
                };

                // Register event handlers
                _currentRecognizer.SessionStarted += sessionStartedHandler;
                _currentRecognizer.SessionStopped += sessionStoppedHandler;
                _currentRecognizer.Recognized += recognizedHandler;
                _currentRecognizer.Canceled += canceledHandler;

                try
                {
                    // Connect to gRPC server
                    ConnectionState connectionState;
                    try
                    {
                        // Connection uses the run's token; a state other than Connected, or a
                        // thrown exception, ends the run with the ConnectionFailed label, and both
                        // finally blocks still run.
                        connectionState = await _currentRecognizer.Connect(_tokenSource.Token);
                        
                        if (connectionState != ConnectionState.Connected)
                        {
                            string errorMsg = $"Failed to connect to gRPC server. State: {connectionState}";
                            _logger.Error(errorMsg);
                            _notificationService.LogError("Failed to connect to speech recognition service", null, $"Server: {config.ServerHost}:{config.ServerPort}\nState: {connectionState}\n\nPlease ensure VEGAS_TrayApp is running.");
                            AnalyzingLabel = ArrangersUserControl.LRZ("Label.ConnectionFailed");
                            return false;
                        }
                    }
                    catch (Exception connectEx)
                    {
                        string errorMsg = $"Error connecting to gRPC server: {connectEx.Message}";
                        _logger.Error(errorMsg, connectEx);
                        _notificationService.LogError("Could not connect to speech recognition service", connectEx, "Please ensure VEGAS_TrayApp is running.");
                        AnalyzingLabel = ArrangersUserControl.LRZ("Label.ConnectionFailed");
                        return false;
                    }

                    // Configure audio for the recognizer
                    STTAudioConfig audioConfig = new STTAudioConfig()
                    {
                        Format = new STTClient.Model.AudioStreamFormat()
                        {
                            SamplesPerSecond = 16000,
                            Channels = 1,
                            BitsPerSample = 16
                        }
                    };

                    // Start continuous recognition
                    await _currentRecognizer.StartContinuousRecognitionAsync(audioConfig);

                    // Process audio data in chunks
                    try
                    {
                        // Read the audio file as bytes
                        byte[] audioData = File.ReadAllBytes(audioFilePath);
                        // The whole file, header included, is read into memory and sent as raw
                        // bytes.
                        int totalBytes = audioData.Length;

                        // Chunk size for sending (same as before)
                        const int chunkSize = 4096;
                        int bytesSent = 0;
                        int offset = 0;

                        // Send audio in chunks
                        while (offset < totalBytes)
                        {
                            // Check for cancellation
                            if (_tokenSource.Token.IsCancellationRequested)
                            {
                                // Cancellation is checked once per chunk; after the break the
                                // steps below still run, and completed then comes out false.
                                _notificationService.LogWarning("Speech recognition was canceled");
                                break;
                            }

                            // Calculate remaining bytes in this chunk
                            int currentChunkSize = Math.Min(chunkSize, totalBytes - offset);

                            // Create a buffer for this chunk
                            byte[] chunk = new byte[currentChunkSize];

                            // Copy this chunk from the audio file data
                            Array.Copy(audioData, offset, chunk, 0, currentChunkSize);

                            // Send the chunk
                            await _currentRecognizer.SendAudio(chunk, _tokenSource.Token);

                            bytesSent += currentChunkSize;

                            // Update progress (50% for sending audio, 50% for recognition)
                            double progress = ((double)bytesSent / totalBytes) * 50;
                            // Example: a 10,000-byte file is sent as 4096, 4096 and 1808 bytes,
                            // giving progress 20.48, 40.96 and then 50.
                            AnalyzingProgressValue = progress;
                            
                            if (_progressBar != null)
                            {
                                // Invoke marshals the update onto the UI dispatcher, since the
                                // progress bar can only be touched on its own thread.
                                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                {
                                    _progressBar.Value = progress;
                                });
                            }

                            // Small delay to allow other operations
                            await Task.Delay(10);

                            // Move to next chunk
                            offset += chunkSize;
                        }

                        // Complete the recognition by finalizing audio stream but don't wait for responses
                        
                        await _currentRecognizer.StopContinuousRecognitionAsync(_tokenSource.Token);

                        // Update progress to show we've finished sending and finalizing audio
                        AnalyzingProgressValue = 50;
                        if (_progressBar != null)
                        {
                            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                            {
                                _progressBar.Value = 50;
                            });
                        }
                        
                        // Shown while WaitForResponsesAsync runs; server progress markers that
                        // arrive meanwhile replace this label.
                        AnalyzingLabel = ArrangersUserControl.LRZ("Label.ProcessingAudio");
                        
                        // Wait for all responses asynchronously
                        await _currentRecognizer.WaitForResponsesAsync(_tokenSource.Token);

                        // Final progress update
                        AnalyzingProgressValue = 100;
                        if (_progressBar != null)
                        {
                            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                            {
                                _progressBar.Value = 100;
                            });
                        }
                        
                        // Successful completion if no errors and not cancelled
                        completed = !hasError && !_tokenSource.Token.IsCancellationRequested;
                    }
                    catch (Exception ex)
                    {
                        // This catch also receives OperationCanceledException thrown by the sends
                        // or waits inside the try, so such a cancel is reported as a send error
                        // and never reaches the outer cancel handler.
                        string errorMsg = $"Error sending audio data: {ex.Message}";
                        _logger.Error(errorMsg, ex);
                        _notificationService.LogError("Error sending audio data", ex);
                        AnalyzingLabel = ArrangersUserControl.LRZ("Label.AnalysisFailed");
                        return false;
                    }
                    
                    // Check if there was an error
                    if (hasError)
                    {
                        // Checked before cancellation, so when both happened, the failure label
                        // and message win.
                        AnalyzingLabel = ArrangersUserControl.LRZ("Label.AnalysisFailed");
                        _notificationService.LogError("Speech recognition failed", null, errorMessage);
                        return false;
                    }
                    
                    // Check if operation was cancelled
                    if (_tokenSource.Token.IsCancellationRequested)
                    {
                        AnalyzingLabel = ArrangersUserControl.LRZ("Label.AnalysisCanceled");
                        _notificationService.LogWarning("Speech recognition was canceled");
                        return false;
                    }

                    // Success!
                    AnalyzingLabel = ArrangersUserControl.LRZ("Label.AnalysisComplete");
                    
                    // The count includes every word added, including blank ones that
                    // PerformAnalyzeAsync drops afterwards.
                    _notificationService.LogInfo($"Speech recognition completed: {scriptEvent.WordList.Count} words recognized");
                    // completed is true here, because both failure checks above have passed.
                    return completed;
                }
                finally
                {
                    // Unregister event handlers
                    if (_currentRecognizer != null)
                    {
                        // Handlers come off before the outer finally disposes the recognizer, so
                        // results raised after this point no longer reach WordList.
                        _currentRecognizer.SessionStarted -= sessionStartedHandler;
                        _currentRecognizer.SessionStopped -= sessionStoppedHandler;
                        _currentRecognizer.Recognized -= recognizedHandler;
                        _currentRecognizer.Canceled -= canceledHandler;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Reached only by cancellations thrown outside the inner catch blocks, for example
                // from StartContinuousRecognitionAsync, since connection and streaming have their
                // own handlers.
                string message = "Speech recognition was cancelled by user";
                _logger.Info(message);
                _notificationService.LogWarning(message);
                AnalyzingLabel = ArrangersUserControl.LRZ("Label.AnalysisCanceled");
                return false;
            }
            catch (Exception ex)
            {
                string message = $"Unexpected error in AnalyzeAudioFileAsync: {ex.Message}\n{ex.StackTrace}";
                _logger.Error(message, ex);
                _notificationService.LogError("Speech recognition failed unexpectedly", ex);
                AnalyzingLabel = ArrangersUserControl.LRZ("Label.AnalysisFailed");
                return false;
            }
            finally
            {
                // Always clean up the recognizer resources
                if (_currentRecognizer != null)
                {
                    try
                    {
                        // Nulling the field after disposal lets a later CancelAnalyzing see that
                        // no recognizer is active.
                        _currentRecognizer.Dispose();
                        _currentRecognizer = null;
                    }
                    catch (Exception ex)
                    {
                        _logger.Error($"Error disposing recognizer: {ex.Message}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Counter behind IsAnalyzing; it changes only in PerformAnalyzeAsync, and IsAnalyzing
        /// raises no PropertyChanged when it does.
        /// </summary>
        private int _analysisCount = 0;

        /// <summary>
        /// Copies the chosen item's header, header template and Tag onto its parent menu, the
        /// MenuItem_MediaType that GetEventType reads; an item without a MenuItem parent does
        /// nothing.
        /// </summary>
        private void MenuItem_MediaType_OnClick(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            var parent = menuItem?.Parent;

            switch (parent)
            {
                case MenuItem parentMenuItem:
                    parentMenuItem.HeaderTemplate = menuItem?.HeaderTemplate;
                    parentMenuItem.Header = menuItem?.Header;
                    parentMenuItem.Tag = menuItem?.Tag;
                    break;
            }
        }

        public enum Analyzation
        {
            NotAnalyzed,
            Analyzing,
            IsAnalyzed
        }

        /// <summary>
        /// Display name and short code of one analysis language; ToString returns the name, which
        /// the language ComboBox shows because it has no item template.
        /// </summary>
        public class Language
        {
            public Language(string Name, string Short)
            {
                this.Name = Name;
                this.Short = Short;
            }

            public string Name { get; set; }
            public string Short { get; set; }

            public override string ToString()
            {
                return this.Name;
            }
        }

        // Selection handler for Whisper model ComboBox
        private void ModelComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only ComboBoxItems with a non-empty Tag change the model; the Tag, for example
            // "Small", becomes SelectedModelType, and its description is shown under the list.
            var comboBox = sender as ComboBox;
            if (comboBox != null)
            {
                var selectedItem = comboBox.SelectedItem as ComboBoxItem;
                if (selectedItem != null)
                {
                    var modelTag = selectedItem.Tag as string;
                    if (!string.IsNullOrEmpty(modelTag))
                    {
                        // Call existing logic directly
                        SelectedModelType = modelTag;
                        
                        // Get model description and display it
                        var description = GetModelDescription(modelTag);
                        DescriptionText.Text = description;
                    }
                }
            }
        }

        /// <summary>
        /// Maps a model tag to a localized description, with English fallback text when the key has
        /// no translation; an unknown tag, including the field's initial value, gets the default
        /// prompt.
        /// </summary>
        private string GetModelDescription(string modelTag)
        {
            switch (modelTag)
            {
                case "Tiny":
                    return Local("Whisper.ModelDesc_Tiny",
                        "Tiny is an efficient local AI model for fast speech recognition. Best for quick processing with basic accuracy.");
                case "Base":
                    return Local("Whisper.ModelDesc_Base",
                        "Base offers balanced performance between speed and accuracy. Good general-purpose model for most use cases.");
                case "Small":
                    return Local("Whisper.ModelDesc_Small",
                        "Small provides improved accuracy with moderate processing speed. Suitable for higher quality transcription.");
                case "Medium":
                    return Local("Whisper.ModelDesc_Medium",
                        "Medium delivers high accuracy transcription with good performance. Recommended for professional use.");
                case "LargeV1":
                    return Local("Whisper.ModelDesc_LargeV1",
                        "Large v1 offers the best accuracy available with slower processing speed. Ideal for highest quality results.");
                case "LargeV2":
                    return Local("Whisper.ModelDesc_LargeV2",
                        "Large v2 provides enhanced accuracy and language support compared to v1. Professional quality transcription.");
                case "LargeV3":
                    return Local("Whisper.ModelDesc_LargeV3",
                        "Large v3 is the latest and most advanced model with superior accuracy and language detection. State-of-the-art performance.");
                default:
                    return Local("Whisper.ModelDesc_Default", "Select a model to see its description.");
            }
        }

        // Localized text with a fallback when the key is not translated
        private string Local(string key, string fallback)
        {
            string value = ArrangersUserControl.LRZ(key);
            // A lookup counts as untranslated when LRZ returns the key itself.
            return value != key ? value : fallback;
        }

        private void ModelComboBox_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Selecting index 2 raises SelectionChanged, which sets SelectedModelType to "Small"
            // and fills the description, so a model is set before any analysis.
            var comboBox = sender as ComboBox;
            if (comboBox != null)
            {
                // Set index to 2 (Small model) as default
                comboBox.SelectedIndex = 2;
            }
        }

        /// <summary>
        /// Short codes for which word alignment can be turned on; lookups use the set's default
        /// comparer, which is case-sensitive, unlike SetSelectedLanguageByShort.
        /// </summary>
        public static readonly HashSet<string> Wav2Vec2_SupportedLanguage = new HashSet<string>
        {
            "auto",
            "ar", "de", "el", "en", "es",
            "fr", "hi", "it", "ja", "ko",
            "nl", "pl", "pt", "ru", "th",
            "zh"
        };

        /// <summary>
        /// Ties the alignment checkbox to the language: a supported code enables and checks it, and
        /// any other code disables and clears it, which also sets WordAlignmentEnabled through the
        /// two-way binding. Choosing a supported language always re-checks the box, even if it was
        /// unchecked before.
        /// </summary>
        private void AnalyzingLanguage_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                if (comboBox.SelectedItem is Language language)
                {
                    if (Wav2Vec2_SupportedLanguage.Contains(language.Short))
                    {
                        CheckBox_Wav2Vec2_Alignment.IsEnabled = true;
                        CheckBox_Wav2Vec2_Alignment.IsChecked = true;
                    }
                    else
                    {
                        CheckBox_Wav2Vec2_Alignment.IsEnabled = false;
                        CheckBox_Wav2Vec2_Alignment.IsChecked = false;
                    }
                }
            }
        }

        private void FrameworkElement_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Applies the language rule once when the ComboBox loads, so the checkbox matches the
            // initial selection; the handler uses only the sender, so the null event args are
            // fine.
            AnalyzingLanguage_OnSelectionChanged(sender, null);
        }
    }
}
