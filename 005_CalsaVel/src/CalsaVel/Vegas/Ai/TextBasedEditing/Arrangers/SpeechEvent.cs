// The editing rows' shared calls under their older name: word selection on a row, and the
// timeline edits through the transcript, handed on to SpeechEventService on the running host.
using System.Collections.ObjectModel;
using System.Linq;
using CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers.Models;
using CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers.Services;
using CalsaVel.Vegas.Ai.TextBasedEditing.Core;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers
{
    public static class SpeechEvent
    {
        /// <summary>What the last copy or cut took; a paste inserts it.</summary>
        public static CopyEvent copiedEvents;

        public static TrackEvent GetTrackEventByID(string eventId) => SpeechEventService.GetTrackEventByID(eventId, Arrangers.vegas);

        public static void AddWordsToEventWordList(SpeechEventItem speechEventItem, ObservableCollection<WordItem> wordList) =>
            SpeechEventService.AddWordsToEventWordList(speechEventItem, wordList);

        public static SpeechEventItem GetSpeechEventByEventWordItem(ObservableCollection<SpeechEventItem> speechEventList, EventWordItem word) =>
            speechEventList.FirstOrDefault(item => item.EventWordList.Contains(word));

        public static void SelectAllWords(SpeechEventItem speechEventItem)
        {
            foreach (var word in speechEventItem.EventWordList)
                word.IsSelected = word.IsPauseVisible;
        }

        public static void DeselectAllWords(SpeechEventItem speechEventItem)
        {
            foreach (var word in speechEventItem.EventWordList)
                word.IsSelected = word.IsFirstSelectedItem = word.IsLastSelectedItem = false;
        }

        /// <summary>Keeps the selection on one row only and puts the host's cursor and time selection on the selected words.</summary>
        public static void HandleWordItemChanged(SpeechEventItem speechEventItem, ObservableCollection<SpeechEventItem> speechEventList)
        {
            foreach (var other in speechEventList.Where(item => item != speechEventItem))
                DeselectAllWords(other);
            var first = FirstSelected(speechEventItem);
            if (first == null || Arrangers.vegas == null)
                return;
            var last = LastSelected(speechEventItem);
            Arrangers.vegas.Transport.CursorPosition = Timecode.FromNanos(first.WordStartTime.Nanos);
            Arrangers.vegas.Transport.SelectionStart = Timecode.FromNanos(first.WordStartTime.Nanos);
            Arrangers.vegas.Transport.SelectionLength = Timecode.FromNanos((last.WordEndTime - first.WordStartTime).Nanos);
        }

        public static EventWordItem GetEventWordItemAfterTheLastSelectedItem(SpeechEventItem speechEventItem)
        {
            var last = LastSelected(speechEventItem);
            int index = last == null ? -1 : speechEventItem.EventWordList.IndexOf(last);
            return index >= 0 && index + 1 < speechEventItem.EventWordList.Count ? speechEventItem.EventWordList[index + 1] : null;
        }

        /// <summary>Splits the row's event at the start of the first selected word.</summary>
        public static void PerformSplit(SpeechEventItem speechEventItem)
        {
            var first = FirstSelected(speechEventItem);
            var trackEvent = GetTrackEventByID(speechEventItem.EventID);
            if (first != null && trackEvent != null)
                SpeechEventService.SplitTrackEvent(trackEvent, first.WordStartTime - TimeCode.FromTimecode(trackEvent.Start), Arrangers.vegas);
        }

        /// <summary>Removes the selected words' time from the row's event; a cut keeps it for pasting.</summary>
        public static void PerformCutOrDelete(SpeechEventItem speechEventItem, bool isCut, string undoMessage)
        {
            var first = FirstSelected(speechEventItem);
            var trackEvent = GetTrackEventByID(speechEventItem.EventID);
            if (first == null || trackEvent == null)
                return;
            var copied = SpeechEventService.PerformCutOrDelete(trackEvent, first.WordStartTime, LastSelected(speechEventItem).WordEndTime, isCut, Arrangers.vegas, undoMessage);
            if (isCut && copied != null)
                copiedEvents = copied;
        }

        /// <summary>Keeps the selected words' media time for pasting.</summary>
        public static void PerformCopy(SpeechEventItem speechEventItem)
        {
            var first = FirstSelected(speechEventItem);
            var trackEvent = GetTrackEventByID(speechEventItem.EventID);
            if (first == null || trackEvent == null)
                return;
            var last = LastSelected(speechEventItem);
            copiedEvents = SpeechEventService.CreateCopyEvent(trackEvent, first.Word.WordStartTime, last.Word.WordStartTime + last.Word.WordLength, Arrangers.vegas);
        }

        /// <summary>Inserts the copied piece into the row's event at the host's cursor.</summary>
        public static void PerformPaste(SpeechEventItem speechEventItem)
        {
            var trackEvent = GetTrackEventByID(speechEventItem.EventID);
            SpeechEventService.PerformPaste(copiedEvents, trackEvent, TimeCode.FromTimecode(Arrangers.vegas.Transport.CursorPosition), Arrangers.vegas, Vegas.LRZ("TextbasedEditing.Undo.Message.Paste"));
        }

        public static void PerformPlay() => Arrangers.vegas?.Transport.Play();

        static EventWordItem FirstSelected(SpeechEventItem item) => item?.EventWordList.FirstOrDefault(word => word.IsSelected && word.IsPauseVisible);

        static EventWordItem LastSelected(SpeechEventItem item) => item?.EventWordList.LastOrDefault(word => word.IsSelected && word.IsPauseVisible);
    }
}
