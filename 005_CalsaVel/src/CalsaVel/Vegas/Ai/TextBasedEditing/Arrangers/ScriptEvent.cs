// The script rows' shared calls under their older name: each hands on to ScriptEventService
// on the running host's project; stored word lists read through GetCustomData are cached until
// ClearWordListCache or a write through here.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers.Models;
using CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers.Services;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers
{
    public static class ScriptEvent
    {
        static readonly Dictionary<TrackEvent, ObservableCollection<WordItem>> wordListCache = new Dictionary<TrackEvent, ObservableCollection<WordItem>>();

        public static TrackEvent GetAudioEventFromID(long eventId) => ScriptEventService.GetAudioEventByID(eventId, Arrangers.vegas);

        public static ObservableCollection<WordItem> GetCustomData(TrackEvent trackEvent)
        {
            lock (wordListCache)
            {
                if (!wordListCache.TryGetValue(trackEvent, out var wordList))
                    wordListCache[trackEvent] = wordList = ScriptEventService.LoadCustomData(trackEvent);
                return wordList;
            }
        }

        public static void ClearWordListCache()
        {
            lock (wordListCache)
                wordListCache.Clear();
        }

        public static bool IsAnalyzedOnEventLevel(TrackEvent trackEvent) => ScriptEventService.IsAnalyzedOnEventLevel(trackEvent);

        public static void AddPause(ScriptEventItem scriptEvent) => ScriptEventService.AddPauses(scriptEvent);

        public static void ReplaceWordListAsCustomData(TrackEvent trackEvent, ScriptEventItem scriptEvent, string undoMessage)
        {
            ScriptEventService.ResetCustomData(trackEvent, undoMessage);
            ScriptEventService.SaveScriptEventToCustomData(trackEvent, scriptEvent, undoMessage);
            ClearWordListCache();
        }

        public static void SaveToMediaAsCustomData(TrackEvent trackEvent, ScriptEventItem scriptEvent)
        {
            ScriptEventService.SaveScriptEventToCustomData(trackEvent, scriptEvent, Vegas.LRZ("TextbasedEditing.Undo.Message.Set"));
            ClearWordListCache();
        }

        public static void Reset_WordListAsCustomData(TrackEvent trackEvent)
        {
            ScriptEventService.ResetCustomData(trackEvent, Vegas.LRZ("TextbasedEditing.Undo.Message.Reset"));
            ClearWordListCache();
        }

        public static void ResetTranscription(TrackEvent trackEvent) => Reset_WordListAsCustomData(trackEvent);

        /// <summary>Renames the stored word at the edited word's start (same old text) and stores the list back where it was found.</summary>
        public static bool UpdateStoredWord(TrackEvent trackEvent, WordItem item, string text, string undoMessage)
        {
            var wordList = ScriptEventService.LoadCustomData(trackEvent, out bool isEventLevel);
            var stored = wordList.FirstOrDefault(w => !w.IsPause && w.Word == item.Word && w.WordStartTime == item.WordStartTime);
            if (stored == null)
                return false;
            stored.Word = text;
            if (isEventLevel)
                ScriptEventService.SaveWordListToTrackEvent(wordList, trackEvent, undoMessage);
            else
                ScriptEventService.SaveWordListToMedia(wordList, trackEvent.ActiveTake.Media, undoMessage);
            ClearWordListCache();
            return true;
        }
    }
}
