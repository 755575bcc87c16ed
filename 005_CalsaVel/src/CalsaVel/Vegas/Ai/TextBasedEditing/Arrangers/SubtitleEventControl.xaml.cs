// Subtitles tab: one row per analyzed audio event, its stored words cut into titles
// by SubtitleEventService (the event's manual title cuts when it has them).
using System.Collections.ObjectModel;
using System.Windows.Controls;
using CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers.Models;
using CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers.Services;
using CalsaVel.Vegas.Ai.TextBasedEditing.Core;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers
{
    public partial class SubtitleEventControl : UserControl
    {
        public ObservableCollection<SubtitleEventItem> subtitleEventList { get; } = new ObservableCollection<SubtitleEventItem>();
        public int SliderMinimum { get; set; } = 1;
        public int SliderMaximum { get; set; } = 80;
        public int MaxCharsPerLine { get; set; } = 42;
        Vegas vegas;

        public SubtitleEventControl()
        {
            InitializeComponent();
            DataContext = this;
            SubtitleEventPanel.ItemsSource = subtitleEventList;
        }

        /// <summary>Line length from the project's frame size with the default subtitle font.</summary>
        public void SetPresets(Vegas vegas)
        {
            this.vegas = vegas;
            var video = vegas?.Project?.Video;
            if (video != null && video.Width > 0 && video.Height > 0)
                MaxCharsPerLine = (int)System.Math.Min(SliderMaximum, System.Math.Max(SliderMinimum,
                    SubtitleEventService.GetMaxCharsPerLine(FontFamily, FontSize, video.Width, video.Height)));
        }

        public void FillSubtitleWordList()
        {
            foreach (var item in subtitleEventList)
            {
                var trackEvent = SpeechEvent.GetTrackEventByID(item.EventID);
                if (trackEvent?.ActiveTake == null)
                    continue;
                TimeCode offset = TimeCode.FromTimecode(trackEvent.ActiveTake.Offset);
                item.SubtitleWordList = new ObservableCollection<SubtitleWordItem>();
                item.ManualTitleSegments = SubtitleEventService.LoadManualSegments(trackEvent);
                SubtitleEventService.AddWords(ScriptEvent.GetCustomData(trackEvent), offset, offset + TimeCode.FromTimecode(trackEvent.Length), item.SubtitleWordList);
                SubtitleEventService.AddTitleDivider(item.SubtitleWordList, offset, offset, item.Start, MaxCharsPerLine, SliderMinimum, SliderMaximum);
            }
            SubtitleEventPanel.Items.Refresh();
        }
    }
}
