/*
 * Keeps a script event's word list: it inserts pause items between the words and persists the list
 * in custom data under one key, on either the track event or its active take's media. Saving
 * copies each word into a `WordItemBase`, and loading rebuilds `WordItem`s from those copies.
 * `SaveScriptEventToCustomData` chooses the storage level from the event type. `LoadCustomData`
 * reads the media first and falls back to the track event, reporting which level supplied the
 * words. Saves to the track event or media and the reset run inside undo blocks.
 */
using CalsaVel.Vegas;
using CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers.Models;
using CalsaVel.Vegas.Ai.TextBasedEditing.Core;
using CalsaVel.Vegas.Ai.TextBasedEditing.Utilities;
using System;
using System.Linq;
using System.Collections.ObjectModel;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers.Services
{
    public static class ScriptEventService
    {
        /// <summary>
        /// The same key is used on track events and on media, so a reset clears both levels and a
        /// save to one level leaves the other untouched.
        /// </summary>
        public static readonly Guid CustomDataWordListGuid = new
            Guid("bfb92e97-1998-426c-9978-83927bf1212a");

        /// <summary>
        /// The result alternates pause, word, pause, so n words give 2n+1 items. Example: start 0s,
        /// words at 1s (0.5s long) and 2s (1s long), end 4s gives a 1s pause at 0s, the first word,
        /// a 0.5s pause at 1.5s, the second word, then a 1s pause at 3s.
        /// </summary>
        public static void AddPauses(ScriptEventItem scriptEvent)
        {
            if (scriptEvent?.WordList == null || scriptEvent.WordList.Count == 0)
                return;

            // Integrity guard: Start/End must form a valid range. A span where End
            // precedes Start produces nothing useful — bail rather than emit garbage pauses.
            if (scriptEvent.End < scriptEvent.Start)
                return;

            foreach (var word in scriptEvent.WordList)
            {
                // Negative lengths are zeroed on the caller's own word items before any word end
                // is computed from them.
                if (word.WordLength.Nanos < 0)
                    word.WordLength = new TimeCode();
            }

            var wordListWithPauses = new ObservableCollection<WordItem>();

            // Pause before the first word (from segment start to first word)
            var firstWordStart = scriptEvent.WordList.First().WordStartTime;
            var pauseFromStart = firstWordStart - scriptEvent.Start;
            // A first word starting before the segment start yields a zero-length pause, still
            // placed at Start.
            if (pauseFromStart.Nanos < 0) pauseFromStart = new TimeCode();
            wordListWithPauses.Add(new WordItem(null, true, pauseFromStart, scriptEvent.Start));

            // Add words and inter-word pauses
            for (int i = 1; i < scriptEvent.WordList.Count; i++)
            {
                // Each pass adds word i-1 and the gap after it, and the last word is added after
                // the loop. With a single word the loop is skipped, leaving only the leading
                // pause, the word and the trailing pause.
                wordListWithPauses.Add(scriptEvent.WordList[i - 1]);

                var wordEnd = scriptEvent.WordList[i - 1].WordStartTime
                             + scriptEvent.WordList[i - 1].WordLength;
                var nextWordStart = scriptEvent.WordList[i].WordStartTime;

                var pauseBetween = nextWordStart - wordEnd;
                // Overlapping words produce a zero-length pause rather than a negative one.
                if (pauseBetween.Nanos < 0) pauseBetween = new TimeCode();

                wordListWithPauses.Add(new WordItem(null, true, pauseBetween, wordEnd));
            }

            // Add last word
            wordListWithPauses.Add(scriptEvent.WordList.Last());

            // Pause after the last word (till segment end)
            var lastWordEnd = scriptEvent.WordList.Last().WordStartTime
                             + scriptEvent.WordList.Last().WordLength;
            var pauseToEnd = scriptEvent.End - lastWordEnd;
            // When the last word runs past End, the trailing pause is zero length and is anchored
            // at End instead of at the word's end.
            if (lastWordEnd > scriptEvent.End)
            {
                lastWordEnd = scriptEvent.End;
                pauseToEnd = new TimeCode();
            }
            wordListWithPauses.Add(new WordItem(null, true, pauseToEnd, lastWordEnd));

            // A new collection replaces the old one, so handlers attached to the previous
            // collection see no change.
            scriptEvent.WordList = wordListWithPauses;
        }
        public static TrackEvent GetAudioEventByID(long eventId, Vegas vegas)
        {
            // Returns the first match in track order among audio tracks, or null when vegas, the
            // project or its tracks are null, or when no event has the ID.
            return vegas?.Project?.Tracks?
                .Where(track =>
                    track.IsAudio() &&
                    track.Events.Count > 0)
                .SelectMany(track => track.Events)
                .FirstOrDefault(trackEvent => trackEvent.EventID == eventId);
        }
        public static void ResetCustomData(TrackEvent trackEvent, string undoMessage)
        {
            if (trackEvent is null) return;

            // Both deletions share one undo block, so a single undo restores data on the event and
            // on its media.
            using (TbeUndo.Begin(TbeUndo.ProjectOf(trackEvent), undoMessage))
            {
                trackEvent?.CustomData?.DeleteData(CustomDataWordListGuid);
                trackEvent?.ActiveTake?.Media?.CustomData?.DeleteData(CustomDataWordListGuid);
            }
        }
        public static void SaveWordListToTrackEvent(
            ObservableCollection<WordItem> wordList,
            TrackEvent trackEvent,
            string undoMessage)
        {
            if (wordList is null || trackEvent is null)
                return;

            // Null entries are dropped. The rest are copied into `WordItemBase`, the form the Load
            // methods cast back to and rebuild `WordItem`s from.
            var storageList = new ObservableCollection<WordItemBase>();
            foreach (var word in wordList)
            {
                if (word is not null)
                {
                    storageList.Add(new WordItemBase(
                        word.Word,
                        word.IsPause,
                        word.WordLength,
                        word.WordStartTime
                    ));
                }
            }

            // The catch only rethrows, so undo or custom-data failures reach the caller.
            try
            {
                using (TbeUndo.Begin(TbeUndo.ProjectOf(trackEvent), undoMessage))
                {
                    // Overwrites any list previously stored under the key on this event.
                    trackEvent.CustomData.SetObject(CustomDataWordListGuid, storageList);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        public static void SaveWordListToMedia(
            ObservableCollection<WordItem> wordList,
            Media media,
            string undoMessage)
        {
            if (wordList is null || media is null)
                return;

            var storageList = new ObservableCollection<WordItemBase>();
            foreach (var word in wordList)
            {
                if (word is not null)
                {
                    storageList.Add(new WordItemBase(
                        word.Word,
                        word.IsPause,
                        word.WordLength,
                        word.WordStartTime
                    ));
                }
            }

            try
            {
                using (TbeUndo.Begin(TbeUndo.ProjectOf(media), undoMessage))
                {
                    media.CustomData.SetObject(CustomDataWordListGuid, storageList);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Dereferences media without a check, so a null media throws; `LoadCustomData` catches
        /// that and moves on to the event level.
        /// </summary>
        public static ObservableCollection<WordItem> LoadWordListFromMedia(Media media)
        {
            var loadedList = new ObservableCollection<WordItem>();
            // The `as` cast yields null when the stored object is missing or of another type, and
            // the method then returns an empty list.
            var storageList = media.CustomData.GetObject(CustomDataWordListGuid)
                as ObservableCollection<WordItemBase>;

            if (storageList != null)
            {
                foreach (var wordBase in storageList)
                {
                    loadedList.Add(new WordItem(wordBase));
                }
            }

            return loadedList;
        }

        /// <summary>
        /// Loads word list from TrackEvent CustomData. Used when transcription
        /// was done on TrackEvent level.
        /// </summary>
        public static ObservableCollection<WordItem> LoadWordListFromTrackEvent(TrackEvent trackEvent)
        {
            var loadedList = new ObservableCollection<WordItem>();
            // Same cast and rebuild as the media loader, reading from the event's own custom data.
            var storageList = trackEvent.CustomData.GetObject(CustomDataWordListGuid)
                as ObservableCollection<WordItemBase>;

            if (storageList != null)
            {
                foreach (var wordBase in storageList)
                {
                    loadedList.Add(new WordItem(wordBase));
                }
            }

            return loadedList;
        }

        public static void SaveScriptEventToCustomData(
            TrackEvent trackEvent,
            ScriptEventItem scriptEvent,
            string undoMessage)
        {
            // An active take is required even for the TrackEvent type, which does not use the
            // take.
            if (scriptEvent is null || trackEvent?.ActiveTake is null)
                return;

            // Take-type events store on the active take's media and TrackEvent-type events on the
            // event itself.
            switch (scriptEvent.CurrentEventType)
            {
                case ScriptEventType.Take:
                    SaveWordListToMedia(
                        scriptEvent.WordList,
                        trackEvent.ActiveTake.Media,
                        undoMessage);
                    break;

                case ScriptEventType.TrackEvent:
                    SaveWordListToTrackEvent(
                        scriptEvent.WordList,
                        trackEvent,
                        undoMessage);
                    break;

                default:
                    // Any other event type throws instead of silently skipping the save.
                    throw new NotImplementedException("Unknown script event type.");
            }
        }

        /// <summary>
        /// Loads word list from CustomData. Tries Media first, then falls back
        /// to TrackEvent.
        /// </summary>
        /// <param name="trackEvent">The TrackEvent to load from.</param>
        /// <param name="isEventLevel">True if the word list is stored on the TrackEvent level.</param>
        /// <returns>The loaded word list, or empty if no analysis exists.</returns>
        public static ObservableCollection<WordItem> LoadCustomData(
            TrackEvent trackEvent,
            out bool isEventLevel)
        {
            // The flag stays false unless the event-level read returns at least one word.
            isEventLevel = false;
            if (trackEvent is null)
                return new ObservableCollection<WordItem>();

            // Try Media CustomData first
            ObservableCollection<WordItem>? wordList = null;
            var take = trackEvent.ActiveTake;
            if (take is not null)
            {
                try
                {
                    // A failure reading media is treated as no data, so the event level is tried
                    // next.
                    wordList = LoadWordListFromMedia(take.Media);
                }
                catch (Exception)
                {
                    wordList = null;
                }
            }

            // Fallback: TrackEvent CustomData
            if (wordList is null || wordList.Count == 0)
            {
                try
                {
                    wordList = LoadWordListFromTrackEvent(trackEvent);
                    // If both levels are empty, the empty event-level list is returned with the
                    // flag false.
                    isEventLevel = wordList is not null && wordList.Count > 0;
                }
                catch (Exception)
                {
                    // An exception at the event level gives an empty list with the flag left
                    // false.
                    wordList = new ObservableCollection<WordItem>();
                }
            }

            return wordList ?? new ObservableCollection<WordItem>();
        }

        /// <summary>
        /// Overload for callers that don't need event-level information.
        /// </summary>
        public static ObservableCollection<WordItem> LoadCustomData(TrackEvent trackEvent)
        {
            return LoadCustomData(trackEvent, out _);
        }

        /// <summary>
        /// Returns true if the given TrackEvent has an analysis stored on the
        /// TrackEvent level.
        /// </summary>
        public static bool IsAnalyzedOnEventLevel(TrackEvent trackEvent)
        {
            // A full load runs only to obtain the flag, and the loaded words are discarded.
            LoadCustomData(trackEvent, out var isEventLevel);
            return isEventLevel;
        }
    }
}
