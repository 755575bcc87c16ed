// Subtitles tab: one row per analyzed audio event, its stored words cut into titles
// by SubtitleEventService (the event's manual title cuts when it has them); it generates
// title events from them, exports them to .srt and moves title cuts.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers.Models;
using CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers.Services;
using CalsaVel.Vegas.Ai.TextBasedEditing.Utilities;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers
{
    public partial class SubtitleEventControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// The rows the panel shows; the constructor binds SubtitleEventPanel to this collection,
        /// and FillSubtitleWordList replaces each row's cuts and title list in place.
        /// </summary>
        public ObservableCollection<SubtitleEventItem> subtitleEventList { get; } = new ObservableCollection<SubtitleEventItem>();
        /// <summary>
        /// Slider bounds, also passed to every service call and used to clamp the line length that
        /// SetPresets computes.
        /// </summary>
        public int SliderMinimum { get; set; } = 1;
        public int SliderMaximum { get; set; } = 80;
        /// <summary>
        /// Set only by SetPresets; generating titles before that call passes null to the service.
        /// </summary>
        Vegas vegas;
        private int _maxCharsPerLine = 42;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>The slider's line length; a new value updates the label and recuts the rows' titles.</summary>
        public int MaxCharsPerLine
        {
            get => _maxCharsPerLine;
            set
            {
                // Setting the same value does nothing, so no recut happens.
                if (_maxCharsPerLine != value)
                {
                    _maxCharsPerLine = value;
                    OnPropertyChanged(nameof(MaxCharsPerLine));
                    // Every row is recut right after the label is notified, so a slider drag
                    // recuts once for each distinct value.
                    FillSubtitleWordList();
                }
            }
        }

        public SubtitleEventControl()
        {
            InitializeComponent();
            // Lets the XAML bind to MaxCharsPerLine and the slider bounds on this control.
            DataContext = this;
            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(SubtitleEvent_IsVisibleChanged);
            SubtitleEventPanel.ItemsSource = subtitleEventList;
        }

        private void SubtitleEvent_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only becoming visible refreshes the shared pane, and nothing happens when no pane
            // instance exists.
            if (IsVisible)
            {
                ArrangersUserControl.ArrangersUserControlInstance?.UpdateFullUserControls();
            }
        }

        /// <summary>Line length from the project's frame size with the default subtitle font.</summary>
        public void SetPresets(Vegas vegas)
        {
            this.vegas = vegas;
            var video = vegas?.Project?.Video;
            // A missing or zero frame size leaves the line length as it is. Otherwise the result
            // is clamped to the slider range: 120 gives min(80, max(1, 120)) = 80, and 0 gives 1.
            // It is assigned through the property, so a change also recuts the rows.
            if (video != null && video.Width > 0 && video.Height > 0)
                MaxCharsPerLine = (int)System.Math.Min(SliderMaximum, System.Math.Max(SliderMinimum,
                    SubtitleEventService.GetMaxCharsPerLine(FontFamily, FontSize, video.Width, video.Height)));
        }

        public void FillSubtitleWordList()
        {
            foreach (var item in subtitleEventList)
            {
                var trackEvent = SpeechEvent.GetTrackEventByID(item.EventID);
                // Rows whose event is no longer found, or has no active take, keep the lists they
                // already had.
                if (trackEvent?.ActiveTake == null)
                    continue;
                // The manual cuts are loaded first because the word list is built from them.
                item.ManualTitleSegments = SubtitleEventService.LoadManualSegments(trackEvent);
                item.SubtitleWordList = SubtitleEventService.GetSubtitleWordList(trackEvent, item.ManualTitleSegments, MaxCharsPerLine, SliderMinimum, SliderMaximum);
            }
            // Redraws the panel after the rows' lists have been replaced.
            SubtitleEventPanel.Items.Refresh();
        }

        /// <summary>
        /// Events that can no longer be found are dropped; ToList resolves the IDs once for each
        /// call.
        /// </summary>
        IEnumerable<TrackEvent> SubtitleTrackEvents() =>
            subtitleEventList.Select(item => SpeechEvent.GetTrackEventByID(item.EventID)).Where(trackEvent => trackEvent != null).ToList();

        /// <summary>Host events raised while the title events are added do not refresh the pane.</summary>
        private void GenerateSubtitles_Click(object sender, RoutedEventArgs e)
        {
            var arrangers = ArrangersUserControl.ArrangersUserControlInstance;
            // Begin and End are paired through try/finally, so the pane leaves generating mode
            // even when generation throws.
            arrangers.BeginGeneratingSubtitleEvents();
            try
            {
                // The lambda gathers the rows' events when TbeUndo.Run runs it, not earlier.
                TbeUndo.Run(nameof(GenerateSubtitles_Click), () =>
                    SubtitleEventService.GenerateSubtitleEvents(vegas, SubtitleTrackEvents(), MaxCharsPerLine, SliderMinimum, SliderMaximum));
            }
            finally
            {
                arrangers.EndGeneratingSubtitleEvents();
            }
        }

        private void ExportSubtitles_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "SubRip Subtitle files (*.srt)|*.srt", DefaultExt = ".srt" };
            // ShowDialog returns a nullable bool, so only a confirmed dialog exports; cancelling
            // returns false.
            if (dialog.ShowDialog() == true)
                TbeUndo.Run(nameof(ExportSubtitles_Click), () =>
                    SubtitleEventService.ExportSubtitles(dialog.FileName, SubtitleTrackEvents(), MaxCharsPerLine, SliderMinimum, SliderMaximum));
        }

        /// <summary>The title mark's buttons move its cut one word (Tag -1 or 1); the rows are rebuilt from the kept cuts.</summary>
        private void MoveTitleCut_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            var title = (SubtitleWordItem)button.DataContext;
            // A title that no row contains leaves everything unchanged.
            var item = subtitleEventList.FirstOrDefault(row => row.SubtitleWordList?.Contains(title) == true);
            if (item != null)
                TbeUndo.Run(nameof(MoveTitleCut_Click), () =>
                {
                    // The Tag string gives the direction, so "-1" moves the cut one word earlier
                    // and "1" one word later. The rows are rebuilt only when the service reports
                    // that the cut moved.
                    if (SubtitleEventService.MoveTitleCut(SpeechEvent.GetTrackEventByID(item.EventID), item.SubtitleWordList, title, int.Parse((string)button.Tag)))
                        FillSubtitleWordList();
                });
        }
    }
}
