// The script rows' shared calls under their older name: each hands on to ScriptEventService
// on the running host's project; stored word lists read through GetCustomData are cached until
// ClearWordListCache or a write through here.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using CalsaVel.Vegas.Ai.TextBasedEditing.Core;
using CalsaVel.Vegas.Ai.TextBasedEditing.Services;
using log4net;
using STTClient.Model;
using System.Collections.ObjectModel;
using System.Linq;
using CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers.Models;
using CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers.Services;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers
{
    public static class ScriptEvent
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ScriptEvent));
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

        /// <summary>
        /// Turns each result's words into WordItems: times come from the nanosecond offset and
        /// duration through TimeCode.FromNanos with 30d, and the text is trimmed. Server markers
        /// and command tags are consumed here (progress reported, problems logged and notified),
        /// and only the remaining words are returned.
        /// </summary>
        public static List<WordItem> ReadRecognizedWords(SpeechRecognitionResult result, ErrorNotificationService _notificationService, Action<double, string> progress)
        {
            var words = new List<WordItem>();
            if (result?.Words != null)
            {
                foreach (var word in result.Words)
                {
                    var wordItem = new WordItem()
                    {
                        Word = word.Word.Trim(),
                        WordStartTime = TimeCode.FromNanos(word.Offset, 30d),
                        WordLength = TimeCode.FromNanos(word.Duration, 30d),
                        IsPause = false
                    };

                    if (wordItem.Word == "__PROGRESS__")
                    {
                        // ignore progrss update since it is handled inside the progress update
                        _logger.Debug($"Skipping progress update: {wordItem.WordStartTime} - {wordItem.WordEndTime}");
                        continue;
                    }
                    if (wordItem.Word == "[_BEG_]")
                    {
                        // Server session started marker
                        _logger.Debug($"Audio processing started on server");
                        continue;
                    }
                    if (wordItem.Word == "[_END_]")
                    {
                        // Server session completed marker
                        _logger.Debug($"Audio processing completed on server: {wordItem.WordEndTime}");
                        continue;
                    }
                    
                    // Handle progress markers like [_PROGRESS|20_TRANSCRIBING_]
                    if (wordItem.Word.StartsWith("[_PROGRESS|"))
                    {
                        // Extract percentage and label from progress marker
                        string[] parts = wordItem.Word.Split(new[] { '[', ']', '|' }, StringSplitOptions.RemoveEmptyEntries);
                        // Only a marker that splits on '[', ']' and '|' into exactly three
                        // parts sets progress and label. Example:
                        // "[_PROGRESS|20|TRANSCRIBING_]" gives "_PROGRESS", "20" and
                        // "TRANSCRIBING_", so progress becomes 50 + 20 / 2 = 60 and the
                        // label becomes TRANSCRIBING; any other shape leaves both
                        // unchanged.
                        if (parts.Length == 3 && int.TryParse(parts[1], out int percentage))
                        {
                            // Server progress from 0 to 100 maps onto the upper half of
                            // the bar, after the 0 to 50 used while sending.
                            progress(50 + (percentage / 2.0), parts[2].Trim('_'));
                            _logger.Debug($"Audio processing progress: {percentage}% in {parts[2]}");
                        }
                    }
                    
                    // Handle gRPC server markers (e.g., [_NO_AUDIO_], [_ERROR_XXX_])
                    if (wordItem.Word.StartsWith("[_") && wordItem.Word.EndsWith("_]"))
                    {
                        // Every word starting "[_" and ending "_]" is consumed here,
                        // progress markers included, which fall to the default case and
                        // are logged; the known ids also notify the user, and none is
                        // added to WordList. The detail is the marker's WordEndTime as
                        // text, or empty.
                        string markerId = wordItem.Word;
                        string detail = wordItem.WordEndTime?.ToString() ?? "";
                        
                        switch (markerId)
                        {
                            case "[_NO_AUDIO_]":
                                _logger.Warn($"Server found no audio content to process: {detail}");
                                _notificationService.LogWarning("No audio content found in file");
                                break;
                                
                            case "[_ERROR_]":
                            case "[_CRITICAL_ERROR_]":
                            case "[_PROCESSING_ERROR_]":
                                _logger.Error($"Server reported processing error ({markerId}): {detail}");
                                _notificationService.LogError($"Server processing error: {markerId}");
                                break;

                            case "[_CANCELLED_]":
                                _logger.Info($"Server session was cancelled: {detail}");
                                break;

                            case "[_W2V2_MODEL_ERROR_]":
                                _logger.Error($"Server reported Wav2Vev2 model error: {detail}");
                                _notificationService.LogWarning($"Model missing: {detail}");
                                break;
                                
                            default:
                                _logger.Info($"Server marker: {markerId} - {detail}");
                                break;
                        }
                        continue; // Don't process server markers further
                    }

                    // Filter out Whisper command tags (e.g., [_TT_10500], [_TT_10501])
                    if (Regex.IsMatch(wordItem.Word, @"\[\s*_TT_\d+\s*\]"))
                    {
                        // The pattern allows spaces inside the brackets and matches
                        // anywhere in the word, so a word that merely contains such a tag
                        // is dropped as well.
                        _logger.Debug($"Whisper command skipped: {wordItem.Word}");
                        continue;
                    }

                    // Add valid words to the result
                    words.Add(wordItem);
                }
            }
            return words;
        }
    }
}
