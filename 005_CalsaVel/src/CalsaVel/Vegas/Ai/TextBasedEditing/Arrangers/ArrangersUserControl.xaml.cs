/*
 * Keeps the script, speech and subtitle views in step with the Vegas project. Edit, event-count,
 * media-pool and project-property events all go to UpdateFullUserControlsFromEvent, which re-arms
 * a one-shot thread-pool timer, so a burst of changes ends in a single refresh. When that timer
 * fires, the callback moves to the dispatcher, and UpdateFullUserControls rebuilds each visible
 * list from every analyzed audio event. It skips this work during playback, while an inline editor
 * has focus, or while a project operation runs. Playhead moves use a second, shorter timer that
 * only updates the cursor display. Handlers reach the child controls through the static
 * ArrangersUserControlInstance set in the constructor.
 */
using Google.Protobuf;
using log4net;
using CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers.Models;
using CalsaVel.Vegas.Ai.TextBasedEditing.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using CalsaVel.Vegas.Ai.TextBasedEditing.Utilities;
using Timer = System.Timers.Timer;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers;

public partial class ArrangersUserControl : System.Windows.Controls.UserControl, IDisposable
{
    /// <summary>
    /// Assigned in every constructor, so _logger returns null until the first panel has been
    /// created.
    /// </summary>
    private static ILog m_log = null;

    /// <summary>
    /// Volatile because the thread-pool timer callbacks read it off the UI thread; once true, every
    /// handler and every queued dispatcher action returns early.
    /// </summary>
    private volatile bool _isDisposed;
    /// <summary>
    /// One-shot debounce timer for full refreshes; it starts disarmed and only
    /// UpdateFullUserControlsFromEvent gives it a due time.
    /// </summary>
    private System.Threading.Timer eventTimeChangedTimer;
    /// <summary>
    /// Separate one-shot timer for playhead moves, so cursor updates never wait for the longer
    /// refresh delay.
    /// </summary>
    private System.Threading.Timer cursorPositionTimer;
    /// <summary>
    /// Lower bound for the refresh delay: a smaller Vegas preference value is raised to 200 ms.
    /// </summary>
    private const int MinimumRefreshDelayMs = 200;
    private const int CURSOR_DEBOUNCE_MS = 50;
    private const int CURSOR_DEBOUNCE_PLAYBACK_MS = 100;
    /// <summary>
    /// When true, the script view lists only selected events, and event-state changes (selection)
    /// trigger a refresh.
    /// </summary>
    public bool ShowOnlySelectedTrackEvents { get; set; }
    /// <summary>
    /// Read once from the Vegas preference; the refresh delay is the larger of this and
    /// MinimumRefreshDelayMs, so 150 gives 200 and 500 stays 500.
    /// </summary>
    private int eventTimerDuration { get; set; }

    /// <summary>
    /// Overwritten by each new panel, so the handlers of every panel reach the child controls of
    /// the most recently constructed one.
    /// </summary>
    public static  ArrangersUserControl ArrangersUserControlInstance { get; private set; }

    public Vegas vegas { get; set; }
    public static ILog _logger
    {
        get { return m_log; }
    }

    /// <summary>
    /// Sets the flag before anything else so already queued callbacks bail out. Vegas events are
    /// unhooked before the timers are disposed, so no handler can arm a disposed timer. A second
    /// call returns at once.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
            return;

        _isDisposed = true;
        TbeUndo.Run(nameof(ArrangersUserControl) + '.' + nameof(Dispose) + '.' + nameof(RemoveEventHandler), RemoveEventHandler);
        TbeUndo.Run(nameof(ArrangersUserControl) + '.' + nameof(Dispose) + '.' + "Timers", () =>
        {
            eventTimeChangedTimer?.Dispose();
            cursorPositionTimer?.Dispose();
        });
    }

    /// <summary>
    /// Serialises the three list rebuilds queued by UpdateFullUserControls.
    /// </summary>
    private readonly object updateFullUserControlsLock = new object();
    /// <summary>
    /// Order matters: the static instance is set first because the slider setup below reads through
    /// it, vegas must be loaded before the preference reads and AddEventHandler, and the timers
    /// exist before any Vegas event is subscribed.
    /// </summary>
    public ArrangersUserControl()
    {
        ArrangersUserControlInstance = this;

        InitializeComponent();

        this.NotificationPanel.Visibility = Visibility.Collapsed;

        vegas = DomainManager.VegasDomainManager.GetVegas();

        eventTimerDuration = vegas.GetPreference(TPreferenceIntType.TimersMinimumRefreshTreshold);
        SetAutoRippleFromVegas();

        // Due time and period are both Timeout.Infinite, so neither timer fires until an event
        // handler arms it.
        eventTimeChangedTimer = new System.Threading.Timer(TrackEventTimeChangedCallback, null, Timeout.Infinite, Timeout.Infinite);
        cursorPositionTimer = new System.Threading.Timer(CursorPositionChangedCallback, null, Timeout.Infinite, Timeout.Infinite);
        m_log = LogManager.GetLogger(GetType());

        // The slider defaults to one second's worth of frames, with a maximum of four seconds,
        // both taken from the frame rate of a one-second Timecode; at 29.97 fps that rounds to 30
        // and 120 (119.88).
        var timecodeValue = Timecode.FromSeconds(1);
        ArrangersUserControlInstance.ShowPausesMenuSlider.Value = Math.Round(timecodeValue.FrameRate, 0, MidpointRounding.AwayFromZero);
        ArrangersUserControlInstance.ShowPausesMenuSlider.Maximum = Math.Round(timecodeValue.FrameRate * 4, 0, MidpointRounding.AwayFromZero);
        AddEventHandler();
    }

    /// <summary>
    /// These values are written to and read from the ToolbarAutoRippleMode preference unchanged;
    /// SetAutoRippleFromVegas treats a stored value outside this list as AffectedTracks.
    /// </summary>
    public enum AutoRippleMode
    {
        AffectedTracks = 33578,
        AffectedTracksBusMarker = 33579,
        AllTracksBusMarker = 33582
    }

    /// <summary>
    /// Copies the Vegas auto-ripple toggle and mode into this panel's toolbar; it runs at
    /// construction and on every ToolbarChanged, so a change made in Vegas itself shows up here.
    /// </summary>
    private void SetAutoRippleFromVegas()
    {
        if (vegas != null)
        {
            var autoRipp = vegas.GetPreference(TPreferenceBOOLType.ToolbarAutoRipple);
            Button_AutoRipple.IsChecked = autoRipp;
            MenuItem_AutoRipple_AffectedTracks.IsChecked = false;
            MenuItem_AutoRipple_AffectedTracksBusMarkers.IsChecked = false;
            MenuItem_AutoRipple_AllTracksBusMarkers.IsChecked = false;

            // An unknown preference value falls to default, which shares the AffectedTracks
            // branch.
            switch ((AutoRippleMode)vegas.GetPreference(TPreferenceUnsignedIntType.ToolbarAutoRippleMode))
            {
                case AutoRippleMode.AffectedTracks:
                default:
                    MenuItem_AutoRipple_AffectedTracks.IsChecked = true;
                    break;
                case AutoRippleMode.AffectedTracksBusMarker:
                    MenuItem_AutoRipple_AffectedTracksBusMarkers.IsChecked = true;
                    break;
                case AutoRippleMode.AllTracksBusMarker:
                    MenuItem_AutoRipple_AllTracksBusMarkers.IsChecked = true;
                    break;
            }
        }
    }

    /// <summary>
    /// Calls RemoveEventHandler first because a handler added twice with += is invoked twice;
    /// calling this method repeatedly therefore leaves exactly one subscription per event.
    /// </summary>
    public void AddEventHandler()
    {
        Arrangers.vegas = vegas;
        RemoveEventHandler();
        vegas.TimeCursorPositionChanged += Vegas_TimeCursorPositionChanged;
        vegas.TrackEventTimeChanged += Vegas_TrackEventTimeChanged;
        vegas.TrackEventCountChanged += VegasTimelineEventHandler;
        vegas.ProjectClosed += VegasProjectClosedEventHandler;
        vegas.RulerFormatChanged += VegasRulerFormatChangedEventHandler;
        vegas.TrackEventStateChanged += VegasTrackEventStateChangedEventHandler;
        vegas.ToolbarChanged += VegasToolbarChangedEventHandler;
        // Project properties and the media pool share one handler, since both only schedule a
        // debounced refresh.
        vegas.ProjectPropsChanged += VegasProjectDataChangedEventHandler;
        vegas.MediaPoolChanged += VegasProjectDataChangedEventHandler;

        SubtitleEventControl.SetPresets(vegas);
    }

    /// <summary>
    /// For standard .NET events, removing a handler that was never added has no effect, so this
    /// works before the first AddEventHandler as well as inside Dispose.
    /// </summary>
    public void RemoveEventHandler()
    {
        if (vegas == null)
            return;
        
        vegas.TimeCursorPositionChanged -= Vegas_TimeCursorPositionChanged;
        vegas.TrackEventTimeChanged -= Vegas_TrackEventTimeChanged;
        vegas.TrackEventCountChanged -= VegasTimelineEventHandler;
        vegas.ProjectClosed -= VegasProjectClosedEventHandler;
        vegas.RulerFormatChanged -= VegasRulerFormatChangedEventHandler;
        vegas.TrackEventStateChanged -= VegasTrackEventStateChangedEventHandler;
        vegas.ToolbarChanged -= VegasToolbarChangedEventHandler;
        vegas.ProjectPropsChanged -= VegasProjectDataChangedEventHandler;
        vegas.MediaPoolChanged -= VegasProjectDataChangedEventHandler;
    }

    /// <summary>
    /// While true, no refresh is scheduled or run and undo and redo are refused, so the subtitle
    /// events being created do not trigger rebuilds part-way through.
    /// </summary>
    internal bool IsGeneratingSubtitleEvents { get; set; }

    /// <summary>
    /// Cancels any refresh that was already pending when generation starts.
    /// </summary>
    internal void BeginGeneratingSubtitleEvents()
    {
        IsGeneratingSubtitleEvents = true;
        StopTimer(eventTimeChangedTimer);
    }

    /// <summary>
    /// The flag is cleared only at ContextIdle priority, after queued dispatcher work has run, so
    /// Vegas events still queued from the generation find it set and are ignored; the timer is
    /// stopped again there as well.
    /// </summary>
    internal void EndGeneratingSubtitleEvents()
    {
        StopTimer(eventTimeChangedTimer);
        Dispatcher.InvokeAsync(() =>
        {
            StopTimer(eventTimeChangedTimer);
            IsGeneratingSubtitleEvents = false;
        }, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }
    /// <summary>
    /// Disarms the timer without disposing it; the ObjectDisposedException is ignored because a
    /// callback can race Dispose or the timer swap when a project closes.
    /// </summary>
    private static void StopTimer(System.Threading.Timer timer)
    {
        try { timer?.Change(Timeout.Infinite, Timeout.Infinite); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// When true, UpdateFullUserControls drops the refresh entirely instead of deferring it.
    /// </summary>
    internal bool IsProjectOperationInProgress => IsGeneratingSubtitleEvents || SpeechEventControl?.IsBusy == true || ScriptEventControl?.IsAnalyzing == true;

    /// <summary>
    /// Unlike IsProjectOperationInProgress, this checks temporary audio rendering instead of
    /// analysis, so undo and redo still work while the script view analyzes.
    /// </summary>
    internal bool IsUndoRedoBlocked => IsGeneratingSubtitleEvents || SpeechEventControl?.IsBusy == true || ScriptEventControl?.IsRenderingTemporaryAudio == true;

    /// <summary>
    /// Uses the same debounce as a Vegas event, so several requests within the delay produce one
    /// refresh.
    /// </summary>
    internal void RequestDeferredRefresh()
    {
        UpdateFullUserControlsFromEvent();
    }

    /// <summary>
    /// Each call restarts the one-shot countdown, so only the last event of a burst counts: with a
    /// 200 ms delay, events at 0, 100 and 250 ms lead to one refresh at about 450 ms.
    /// </summary>
    private void UpdateFullUserControlsFromEvent()
    {
        if (_isDisposed || IsGeneratingSubtitleEvents)
            return;

        try { eventTimeChangedTimer?.Change(Math.Max(eventTimerDuration, MinimumRefreshDelayMs), Timeout.Infinite); }
        catch (ObjectDisposedException) { }
    }

    private void Vegas_TrackEventTimeChanged(object sender, EventArgs evt)
    {
        TbeUndo.Run(nameof(Vegas_TrackEventTimeChanged), UpdateFullUserControlsFromEvent);
    }

    /// <summary>
    /// Runs on a thread-pool thread, so the UI work is posted at Background priority, below input
    /// and rendering; disposal is checked on both threads because it can happen between posting and
    /// running.
    /// </summary>
    private void TrackEventTimeChangedCallback(object state)
    {
        try
        {
            if (_isDisposed)
                return;

            Dispatcher.InvokeAsync(() => TbeUndo.Run(nameof(TrackEventTimeChangedCallback), () =>
            {
                if (_isDisposed)
                    return;

                // Cancels a countdown re-armed while this work waited in the queue, because the
                // refresh about to run already covers it.
                StopTimer(eventTimeChangedTimer);
                if (IsGeneratingSubtitleEvents)
                    return;

                UpdateFullUserControls();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            TbeUndo.Log(nameof(TrackEventTimeChangedCallback), ex);
        }
    }

    /// <summary>
    /// Nothing is armed while no view is visible, so playhead moves cost almost nothing while the
    /// panel is hidden.
    /// </summary>
    private void Vegas_TimeCursorPositionChanged(object sender, EventArgs e)
    {
        TbeUndo.Run(nameof(Vegas_TimeCursorPositionChanged), () =>
        {
            if (_isDisposed)
                return;

            if (!HasVisibleRelevantControls())
                return;

            // Balanciertes Debouncing: Schnell genug für flüssiges Scrollen/Editieren, daher geringe Latenz (50ms bzw. 100ms bei Play).
            // Verhindert gleichzeitig, dass das UI bei massiven Cursor-Spam-Events (z.B. beim Scrollen) überlastet wird.
            int delay = vegas.Transport.IsPlaying ? CURSOR_DEBOUNCE_PLAYBACK_MS : CURSOR_DEBOUNCE_MS;
            // Re-arming resets the countdown, so only the last move of a quick burst reaches
            // CursorPositionChangedCallback.
            try { cursorPositionTimer?.Change(delay, Timeout.Infinite); }
            catch (ObjectDisposedException) { }
        });
    }

    /// <summary>
    /// Runs on a thread-pool thread. It disarms its own timer and posts the cursor update to the
    /// dispatcher, where the update is skipped during subtitle generation, analysis or a busy
    /// speech view.
    /// </summary>
    private void CursorPositionChangedCallback(object state)
    {
        try
        {
            if (_isDisposed)
                return;

            StopTimer(cursorPositionTimer);
            Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    if (_isDisposed || IsProjectOperationInProgress)
                        return;

                    Arrangers.TimeCursorPositionChanged(vegas, SpeechEventControl.SpeechEventList);
                    SpeechEventControl.TimeCursorPositionChanged();
                }
                catch (Exception) { }
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            TbeUndo.Log(nameof(CursorPositionChangedCallback), ex);
        }
    }

    private void VegasTimelineEventHandler(object sender, EventArgs args)
    {
        TbeUndo.Run(nameof(VegasTimelineEventHandler), UpdateFullUserControlsFromEvent);
    }

    private void VegasProjectClosedEventHandler(object sender, EventArgs args)
    {
        TbeUndo.Run(nameof(VegasProjectClosedEventHandler), () =>
        {
            // The word-list cache is cleared before the guard, so it is cleared even while
            // temporary audio renders; everything below is skipped in that case.
            ScriptEvent.ClearWordListCache();

            if (_isDisposed || ScriptEventControl?.IsRenderingTemporaryAudio == true)
                return;

            // Clears the static copied-events list so nothing copied from the closed project
            // carries over.
            SpeechEvent.copiedEvents = null;

            // Sprechern beim Projektwechsel ebenfalls alte ThreadPool-Timer abklemmen.
            var oldEventTimer = eventTimeChangedTimer;
            var oldCursorTimer = cursorPositionTimer;
            // The new timers are stored in the fields before the old ones are disposed, so the
            // fields never hold a disposed timer; a callback still running on an old timer gets
            // ObjectDisposedException in StopTimer, which is ignored.
            eventTimeChangedTimer = new System.Threading.Timer(TrackEventTimeChangedCallback, null, Timeout.Infinite, Timeout.Infinite);
            cursorPositionTimer = new System.Threading.Timer(CursorPositionChangedCallback, null, Timeout.Infinite, Timeout.Infinite);
            oldEventTimer?.Dispose();
            oldCursorTimer?.Dispose();
            RequestDeferredRefresh();
        });
    }

    private void VegasRulerFormatChangedEventHandler(object sender, EventArgs args)
    {
        TbeUndo.Run(nameof(VegasRulerFormatChangedEventHandler), () =>
        {
            if (_isDisposed)
                return;

            // Only the speech view is refreshed here, directly and without going through the
            // debounce timer.
            ArrangersUserControlInstance?.SpeechEventControl?.Refresh();
        });
    }

    private void VegasProjectDataChangedEventHandler(object sender, EventArgs args)
    {
        TbeUndo.Run(nameof(VegasProjectDataChangedEventHandler), UpdateFullUserControlsFromEvent);
    }

    private void VegasToolbarChangedEventHandler(object obj, EventArgs evt)
    {
        TbeUndo.Run(nameof(VegasToolbarChangedEventHandler), () =>
        {
            if (_isDisposed)
                return;

            // Keeps the toggle and the mode menu matched to Vegas after its toolbar changes.
            SetAutoRippleFromVegas();
        });
    }

    private void VegasTrackEventStateChangedEventHandler(object obj, EventArgs evt)
    {
        TbeUndo.Run(nameof(VegasTrackEventStateChangedEventHandler), HandleTrackEventStateChanged);
    }

    /// <summary>
    /// Selection changes matter only in selected-only mode, and only when a view is visible and at
    /// least one audio event carries word data; otherwise the rebuilt lists would be the same.
    /// </summary>
    private void HandleTrackEventStateChanged()
    {
        if (!ShowOnlySelectedTrackEvents)
            return;

        if (!HasVisibleRelevantControls() || !HasAnalyzedAudioEvents())
            return;

        UpdateFullUserControlsFromEvent();
    }

    /// <summary>
    /// Goes through the static instance, so it reports on the most recently constructed panel.
    /// </summary>
    private bool HasVisibleRelevantControls()
    {
        return ArrangersUserControlInstance?.ScriptEventControl?.IsVisible == true
               || ArrangersUserControlInstance?.SpeechEventControl?.IsVisible == true
               || ArrangersUserControlInstance?.SubtitleEventControl?.IsVisible == true;
    }

    /// <summary>
    /// Scans every event on every audio track and stops at the first one with an active take and
    /// word data; a null project or track collection gives false.
    /// </summary>
    private bool HasAnalyzedAudioEvents()
    {
        return vegas?.Project?.Tracks?.Cast<Track>()
            .Where(track => track.IsAudio())
            .SelectMany(track => track.Events)
            .Any(trackEvent => trackEvent.ActiveTake != null && ScriptEvent.GetCustomData(trackEvent) != null) == true;
    }

    /// <summary>
    /// Clears the speech list and adds every audio event that has an active take and a non-empty
    /// word list, with its timeline start, end and take offset. It is skipped while busy, during
    /// playback, or when neither the speech view nor the subtitle view is visible.
    /// </summary>
    private void UpdateSpeechEventControl()
    {
        if(SpeechEventControl.IsBusy)
            return;

        if (!ArrangersUserControlInstance.SpeechEventControl.IsVisible
            && !ArrangersUserControlInstance.SubtitleEventControl.IsVisible)
            return;

        if (vegas.Transport.IsPlaying)
            return;

        ArrangersUserControlInstance.SpeechEventControl.SpeechEventList.Clear();
        var audioEvents = Arrangers.GetAllAudioEvents();
        foreach (var trackEvent in audioEvents)
        {
            try
            {
                var take = trackEvent.ActiveTake;
                if (take == null)
                    continue;

                var wordList = ScriptEvent.GetCustomData(trackEvent);
                if (wordList != null && wordList.Count > 0)
                {
                    var trackColor = ScriptEventControl.GetTrackColor(trackEvent.Track.Index);
                    var start = Core.TimeCode.FromTimecode(trackEvent.Start);
                    var end = Core.TimeCode.FromTimecode(trackEvent.End);
                    var take_offset = Core.TimeCode.FromTimecode(take.Offset);
                    SpeechEventControl.AddSpeechEvent(take.Name, trackEvent.EventID.ToString(), trackEvent.Track.Index, trackColor, start, end, take_offset, wordList);
                }
            }
            catch (Exception ex)
            {
                // The catch is per event, so one failing event is logged and the remaining events
                // are still listed.
                TbeUndo.Log(nameof(UpdateSpeechEventControl) + " (event)", ex);
            }
        }
        SpeechEventControl.HandlePerformAction();
    }

    /// <summary>
    /// Unlike the speech list, this list honours selected-only mode and also lists events without
    /// words, marked Unanalyzed.
    /// </summary>
    private void UpdateScriptEventControl()
    {
        try
        {
            if (SpeechEventControl.IsBusy)
                return;

            if (!ArrangersUserControlInstance.ScriptEventControl.IsVisible)
                return;

            if (vegas.Transport.IsPlaying)
                return;

            ArrangersUserControlInstance.ScriptEventControl.ScriptEventList.Clear();
            var audioEvents = Arrangers.GetAllAudioEvents();
            foreach (var trackEvent in audioEvents)
            {
                try
                {
                    var take = trackEvent.ActiveTake;
                    if (take == null)
                        continue;
                    if (!Arrangers.IsTrackEventSelected(trackEvent) &&
                        ArrangersUserControlInstance.ShowOnlySelectedTrackEvents)
                        continue;
                    var wordList = ScriptEvent.GetCustomData(trackEvent);
                    // For event-level analysis, End is the event length and coverage is checked;
                    // for take-level analysis, End is the full take length and IsFullAnalyzed
                    // stays true. Start is always zero.
                    var isAnalyzedOnEventLevel = ScriptEvent.IsAnalyzedOnEventLevel(trackEvent);
                    var isFullAnalyzed = true;
                    if (isAnalyzedOnEventLevel)
                        isFullAnalyzed = CheckFullAnalyzed(wordList, trackEvent);

                    var item = new ScriptEventItem
                    {
                        AnalyzationState = wordList != null && wordList.Count > 0 ? AnalyzationState.Full : AnalyzationState.Unanalyzed,
                        IsFullAnalyzed = isFullAnalyzed,
                        End = isAnalyzedOnEventLevel ? TimeCode.FromTimecode(trackEvent.Length) : TimeCode.FromTimecode(take.Length),
                        EventID = trackEvent.EventID,
                        FileName = take.Name + $" [Stream {trackEvent.ActiveTake.MediaStream.Index}]",
                        Start = new(),
                        TrackIndex = trackEvent.Index,
                        WordList = wordList,
                        CurrentEventType = isAnalyzedOnEventLevel ? ScriptEventType.Event : ScriptEventType.Take,
                        SortableStart = trackEvent.Start.Nanos,
                        IsOpen = true
                    };
                    ArrangersUserControlInstance.ScriptEventControl.ScriptEventList.Add(item);
                    ArrangersUserControlInstance.ScriptEventControl.FilterPause(item);
                }
                catch (Exception ex)
                {
                    TbeUndo.Log(nameof(UpdateScriptEventControl) + " (event)", ex);
                }
            }
        }
        catch (Exception ex) { TbeUndo.Log(nameof(UpdateScriptEventControl), ex); }
    }

    /// <summary>
    /// True when the words span from the take offset to the offset plus the event length, with one
    /// frame of slack at each end. At 25 fps, with offset 10 s and length 5 s, a first word at
    /// 10.03 s and a last word ending at 14.97 s give true; a first word at 10.05 s gives false. An
    /// empty list gives false.
    /// </summary>
    private bool CheckFullAnalyzed(ObservableCollection<WordItem> wordList, TrackEvent trackEvent)
    {
        if (trackEvent.ActiveTake == null || wordList.Count == 0)
            return false;

        var firstWordStart = wordList[0].WordStartTime;
        var lastWordEnd = wordList[wordList.Count - 1].WordStartTime + wordList[wordList.Count - 1].WordLength;

        var eventStart = TimeCode.FromTimecode(trackEvent.ActiveTake.Offset);
        var eventEnd = eventStart + TimeCode.FromTimecode(trackEvent.Length);
        // One frame at the project's current frame rate, used as the tolerance on both ends.
        var frameDuration = TimeCode.FromTimecode(Timecode.FromFrames(1));

        var coversStart = firstWordStart <= eventStart + frameDuration;
        var coversEnd = lastWordEnd + frameDuration >= eventEnd;
        return coversStart && coversEnd;
    }

    /// <summary>
    /// Collects one range per audio event that has words, reads the ranges back into subtitle
    /// items, and then calls FillSubtitleWordList once for the whole list. It is skipped during
    /// generation, while busy, when hidden, or during playback.
    /// </summary>
    private void UpdateSubtitelEventControl()
    {
        if (IsGeneratingSubtitleEvents)
            return;

        if (SpeechEventControl.IsBusy)
            return;

        if (!ArrangersUserControlInstance.SubtitleEventControl.IsVisible)
            return;

        if (vegas.Transport.IsPlaying)
            return;

        ArrangersUserControlInstance.SubtitleEventControl.subtitleEventList.Clear();

        var rangeList = new RangeList();

        var audioEvents = Arrangers.GetAllAudioEvents();
        foreach (var trackEvent in audioEvents)
        {
            try
            {
                if (trackEvent.ActiveTake == null)
                    continue;

                var wordList = ScriptEvent.GetCustomData(trackEvent);

                if (wordList != null && wordList.Any())
                    rangeList.Add(new Core.Range(
                        TimeCode.FromTimecode(trackEvent.Start),
                        TimeCode.FromTimecode(trackEvent.End),
                        trackEvent.EventID.ToString(),
                        trackEvent));
            }
            catch (Exception ex)
            {
                TbeUndo.Log(nameof(UpdateSubtitelEventControl) + " (event)", ex);
            }
        }

        foreach (Core.Range range in rangeList)
        {
            // Ranges without a track event are skipped, since the item needs its ID, track and
            // colour.
            if (range.TrackEvent == null) // wenn Event nicht gefunden wurde
                continue;

            try
            {
                TimeCode start = range.Start;
                TimeCode end = range.End;
                // SubtitleWordList is left null here; FillSubtitleWordList runs only after every
                // item has been added.
                ArrangersUserControlInstance.SubtitleEventControl.subtitleEventList.Add(
                    new SubtitleEventItem()
                    {
                        Start = range.Start,
                        End = range.End,
                        StartWord = start,
                        EndWord = end,
                        EventID = range.TrackEvent.EventID.ToString(),
                        TrackColor = ScriptEventControl.GetTrackColor(range.TrackEvent.Track.Index),
                        TrackNr = range.TrackEvent.Track.Index,
                        SubtitleWordList = null,
                        SortableStart = range.Start.Nanos
                    });
            }
            catch (Exception ex)
            {
                TbeUndo.Log(nameof(UpdateSubtitelEventControl) + " (range)", ex);
            }
        }

        ArrangersUserControlInstance.SubtitleEventControl.FillSubtitleWordList();
    }

    /// <summary>
    /// True only when keyboard focus is a visible TextBox named NameEditor or TextEditor inside
    /// this panel; callers then defer the refresh, because a rebuild clears the lists.
    /// </summary>
    bool IsInlineEditorActive()
    {
        var textBox = System.Windows.Input.Keyboard.FocusedElement as System.Windows.Controls.TextBox;
        if (textBox != null && textBox.IsVisible && (textBox.Name == "NameEditor" || textBox.Name == "TextEditor"))
            return IsAncestorOf(textBox);

        return false;
    }

    /// <summary>
    /// Set when a rebuild is queued and cleared at ContextIdle; requests that arrive in between are
    /// dropped.
    /// </summary>
    public bool IsBusy { get; private set; }

    /// <summary>
    /// Aktualisiert alle UserControls
    /// </summary>
    internal void UpdateFullUserControls()
    {
        if (_isDisposed)
            return;

        // Checked now and again when the queued work runs, because state can change in between.
        if (IsProjectOperationInProgress)
        {
            return;
        }

        if (IsInlineEditorActive())
        {
            // The refresh is deferred rather than dropped: the debounce timer is re-armed, and
            // this repeats after each delay until editing ends.
            RequestDeferredRefresh();
            return;
        }

        if (IsBusy)
            return;
        IsBusy = true;
        // Queued at ContextIdle, below the Normal priority of the rebuild posted next, so the flag
        // drops only after that rebuild has run.
        Dispatcher.InvokeAsync(() => { IsBusy = false; }, System.Windows.Threading.DispatcherPriority.ContextIdle);
            
        Dispatcher.InvokeAsync(() =>
        {
            lock (updateFullUserControlsLock)
            {
                if (_isDisposed)
                    return;

                if (IsProjectOperationInProgress)
                {
                    return;
                }

                if (IsInlineEditorActive())
                {
                    RequestDeferredRefresh();
                    return;
                }

                // The rebuilds run in the order script, speech, subtitles, each wrapped separately
                // in TbeUndo.Run.
                TbeUndo.Run(nameof(UpdateScriptEventControl), UpdateScriptEventControl);
                TbeUndo.Run(nameof(UpdateSpeechEventControl), UpdateSpeechEventControl);
                TbeUndo.Run(nameof(UpdateSubtitelEventControl), UpdateSubtitelEventControl);
            }
        });
    }

    /// <summary>
    /// When the properties panel is shown, the list takes one grid column next to the divider and
    /// the panel; when it is hidden, the list spans all three columns.
    /// </summary>
    private void ShowSubtitleProperties_Click(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Primitives.ToggleButton toggleButton)
        {
            bool isChecked = toggleButton.IsChecked.Value;

            var ucInstance = ArrangersUserControlInstance.SubtitleEventControl;

            Grid.SetColumnSpan(ucInstance.SubtitleEventPanel, isChecked ? 1 : 3);
            ucInstance.SubtitlePropertiesPanel.Visibility = isChecked ? Visibility.Visible : Visibility.Collapsed;
            ucInstance.SubTitleDivider.Visibility = ucInstance.SubtitlePropertiesPanel.Visibility;
        }
    }

    private void ShowPauses_Checked(object sender, RoutedEventArgs e)
    {
        this.SpeechEventControl.RefreshPauseFilter();
    }

    private void ShowPauses_Unchecked(object sender, RoutedEventArgs e)
    {
        this.SpeechEventControl.RefreshPauseFilter();
    }
    /// <summary>
    /// While the thumb is dragged, ValueChanged skips the filter refresh; DragCompleted applies the
    /// final value once.
    /// </summary>
    bool dragStarted = false;
    private void ShowPauses_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
    {
        dragStarted = true;
    }

    private void ShowPauses_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        this.SpeechEventControl?.RefreshPauseFilter();
        dragStarted = false;
    }

    private void ShowPauses_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        var slider = sender as System.Windows.Controls.Slider;
        if (slider == null)
            return;

        // The slider counts frames, and its value is shown as a timecode in the menu's accelerator
        // text; at 30 fps, a value of 45 shows one and a half seconds.
        this.ShowPausesMenuItem.SetValue(AutomationProperties.AcceleratorKeyProperty, TimeCode.FromTimecode(Timecode.FromFrames((long)(int)slider.Value)).ToString());

        // Während das Slider-Drag-Event läuft, findet keine Updaten statt. Das machen wird am Ende beim Drag-Complete Event
        if (dragStarted == false)
            this.SpeechEventControl?.RefreshPauseFilter();
    }

    private void ShowNames_Click(object sender, RoutedEventArgs e)
    {
        this.SpeechEventControl.ShowNames();
    }

    private void ShowTimecodes_Click(object sender, RoutedEventArgs e)
    {
        this.SpeechEventControl.ShowTimeCodes();
    }

    /// <summary>
    /// Writes the toggle into the Vegas preference and then calls UpdateUI_Ex.
    /// </summary>
    private void Button_AutoRipple_OnClick(object sender, RoutedEventArgs e)
    {
        bool isChecked = Button_AutoRipple.IsChecked.Value;
        vegas.SetPreference(TPreferenceBOOLType.ToolbarAutoRipple, isChecked);
        vegas.UpdateUI_Ex();
    }

    private void MenuItem_AutoRipple_AffectedTracks_OnClick(object sender, RoutedEventArgs e)
    {
        MenuItem_AutoRipple_AffectedTracks.IsChecked = true;
        // The enum is cast to uint because the mode preference is unsigned.
        vegas.SetPreference(TPreferenceUnsignedIntType.ToolbarAutoRippleMode, (uint)AutoRippleMode.AffectedTracks);
        SetAutoRippleFromVegas();
        vegas.UpdateUI_Ex();
    }    
    
    private void MenuItem_AutoRipple_AffectedTracksBusMarkers_OnClick(object sender, RoutedEventArgs e)
    {
        MenuItem_AutoRipple_AffectedTracksBusMarkers.IsChecked = true;
        vegas.SetPreference(TPreferenceUnsignedIntType.ToolbarAutoRippleMode, (uint)AutoRippleMode.AffectedTracksBusMarker);
        SetAutoRippleFromVegas();
        vegas.UpdateUI_Ex();
    }    
    
    private void MenuItem_AutoRipple_AllTracksBusMarkers_OnClick(object sender, RoutedEventArgs e)
    {
        MenuItem_AutoRipple_AllTracksBusMarkers.IsChecked = true;
        vegas.SetPreference(TPreferenceUnsignedIntType.ToolbarAutoRippleMode, (uint)AutoRippleMode.AllTracksBusMarker);
        SetAutoRippleFromVegas();
        vegas.UpdateUI_Ex();
    }

    /// <summary>
    /// Adds the TextbasedEditing. prefix before the lookup, so Title is looked up as
    /// TextbasedEditing.Title.
    /// </summary>
    public static string LRZ(string title)
    {
        return Vegas.LRZ("TextbasedEditing." + title);
    }
    
    private void ArrangersUserControl_OnPreviewKeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F1)
        {
            // Marking the key handled keeps F1 from going on to other handlers after the context
            // help opens.
            e.Handled = true;
            ArrangersUserControlInstance.vegas.ShowContextHelp(37562);
        }
    }
    
    private void Command_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // Matches on the command's Text; any command other than Undo or Redo is left unhandled and
        // keeps routing.
        string command = (e.Command as RoutedUICommand)?.Text;
        switch (command)
        {
            case "Undo":
                e.Handled = true;
                TbeUndo.Run($"{nameof(Command_Executed)} {command}", () => PerformProjectUndoRedo(true));
                break;
            case "Redo":
                e.Handled = true;
                TbeUndo.Run($"{nameof(Command_Executed)} {command}", () => PerformProjectUndoRedo(false));
                break;
        }
    }

    /// <summary>
    /// Undo and redo act on the Vegas project, not on the focused text box. Nothing happens without
    /// a project or while IsUndoRedoBlocked holds; afterwards a debounced refresh is scheduled.
    /// </summary>
    private void PerformProjectUndoRedo(bool undo)
    {
        if (_isDisposed || vegas?.Project == null)
            return;

        if (IsUndoRedoBlocked)
            return;

        if (undo)
            vegas.Project.Undo();
        else
            vegas.Project.Redo();

        RequestDeferredRefresh();
    }
    
    /// <summary>Nur ausgewählte Events einblenden.</summary>
    private void Button_ShowSelectedEvents_OnChecked(object sender, RoutedEventArgs e)
    {
        ShowOnlySelectedTrackEvents = true;
        // Toggling the filter refreshes at once instead of through the debounce timer.
        UpdateFullUserControls();
    }

    /// <summary>Alle Events einblenden.</summary>
    private void Button_ShowSelectedEvents_OnUnchecked(object sender, RoutedEventArgs e)
    {
        ShowOnlySelectedTrackEvents = false;
        UpdateFullUserControls();
    }
    
    private void ShowFindAndReplace_Click(object sender, RoutedEventArgs e)
    {
        // Find and Replace
        if ((sender as System.Windows.Controls.Primitives.ToggleButton).IsChecked.GetValueOrDefault())
        {
            // Open: the script list takes one column beside the divider and the properties panel.
            // Closed: find and replace is reset first and the list spans all three columns.
            // GetValueOrDefault counts an indeterminate state as closed.
            Grid.SetColumnSpan(this.ScriptEventControl.ScriptEventPanel, 1);
            this.ScriptEventControl.ScriptPropertiesPanel.Visibility = Visibility.Visible;
            this.ScriptEventControl.ScriptDivider.Visibility = Visibility.Visible;
        }
        else
        {
            this.ScriptEventControl.FindAndReplaceControl.ResetAll();
            
            Grid.SetColumnSpan(this.ScriptEventControl.ScriptEventPanel, 3);
            this.ScriptEventControl.ScriptPropertiesPanel.Visibility = Visibility.Collapsed;
            this.ScriptEventControl.ScriptDivider.Visibility = Visibility.Collapsed;
        }
    }
}
