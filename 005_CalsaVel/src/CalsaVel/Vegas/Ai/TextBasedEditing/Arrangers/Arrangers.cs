// The pane's shared host access: the running host, its audio events and selection, and its log.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers.Models;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers
{
    public static class Arrangers
    {
        public static Vegas vegas;

        /// <summary>The pane's shared log (the hub checks write to it).</summary>
        public static log4net.ILog Logger { get; } = log4net.LogManager.GetLogger(typeof(Arrangers));

        /// <summary>Every event on the project's audio tracks, in track order.</summary>
        public static List<TrackEvent> GetAllAudioEvents() =>
            vegas?.Project?.Tracks.Where(track => track.IsAudio()).SelectMany(track => track.Events).ToList() ?? new List<TrackEvent>();

        /// <summary>True when the event or any event grouped with it is selected.</summary>
        public static bool IsTrackEventSelected(TrackEvent trackEvent) =>
            trackEvent.Selected || (trackEvent.IsGrouped && trackEvent.Group.Any(e => e.Selected));

        /// <summary>Selects the words that lie inside the host's time selection (none without one), flagging the first and last.</summary>
        public static void TimeCursorPositionChanged(Vegas vegas, ObservableCollection<SpeechEventItem> speechEventList)
        {
            var start = Core.TimeCode.FromTimecode(vegas.Transport.SelectionStart);
            var end = start + Core.TimeCode.FromTimecode(vegas.Transport.SelectionLength);
            foreach (var speechEvent in speechEventList)
            {
                var inside = speechEvent.EventWordList.Where(w => end > start && w.WordStartTime >= start && w.WordEndTime <= end).ToList();
                foreach (var word in speechEvent.EventWordList)
                {
                    word.IsSelected = inside.Contains(word);
                    word.IsFirstSelectedItem = inside.Count > 0 && word == inside[0];
                    word.IsLastSelectedItem = inside.Count > 1 && word == inside[inside.Count - 1];
                }
            }
        }
    }
}
