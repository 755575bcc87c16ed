using System.Collections.ObjectModel;
using System.Linq;
using CalsaVel.Vegas.Ai.TextBasedEditing.Core;
using CalsaVel.Vegas.Ai.TextBasedEditing.Models;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Utilities
{
    /// <summary>
    /// Utility class for detecting and managing pauses in word sequences.
    /// Provides methods to insert and filter pause gaps between words.
    /// </summary>
    public static class PauseDetectionUtility
    {
        /// <summary>
        /// Insert pause indicators into a word list based on time gaps between consecutive words.
        /// </summary>
        /// <param name="words">The original list of words</param>
        /// <param name="startTime">Start time of the recording (used for initial pause calculation)</param>
        /// <param name="endTime">End time of the recording (used for final pause calculation)</param>
        /// <returns>A new list containing words with pause indicators inserted as needed</returns>
        public static ObservableCollection<Word> InsertPauses(ObservableCollection<Word> words, TimeCode startTime, TimeCode endTime)
        {
            if (words == null || words.Count == 0)
            {
                return new ObservableCollection<Word>();
            }

            var result = new ObservableCollection<Word>();
            var firstWord = words.First();

            // Add initial pause if there's a gap between start time and first word
            AddInitialPause(result, firstWord, startTime);

            // Process gaps between consecutive words
            for (int i = 0; i < words.Count - 1; i++)
            {
                var currentWord = words[i];
                var nextWord = words[i + 1];

                result.Add(currentWord);
                AddPauseBetweenWords(result, currentWord, nextWord);
            }

            // Add the last word
            result.Add(words.Last());

            // Add final pause if there's a gap between last word and end time
            AddFinalPause(result, words.Last(), endTime);

            return result;
        }

        /// <summary>
        /// Filter out pause indicators from a word list, returning only actual words.
        /// </summary>
        /// <param name="words">The list containing words and pause indicators</param>
        /// <returns>A new list containing only non-pause words</returns>
        public static ObservableCollection<Word> FilterPauses(ObservableCollection<Word> words)
        {
            // Return a new collection containing only words where IsPause is false.
            return words == null
                ? new ObservableCollection<Word>()
                : new ObservableCollection<Word>(words.Where(w => !w.IsPause));
        }

        /// <summary>
        /// Removes pauses shorter than the specified minimum duration from a collection of words.
        /// </summary>
        /// <param name="words">The collection of words to filter.</param>
        /// <param name="minimumPauseDuration">The minimum duration threshold for pauses to be included.</param>
        /// <returns>An observable collection of words with short pauses removed.</returns>
        public static ObservableCollection<Word> FilterShortPauses(ObservableCollection<Word> words, TimeCode minimumPauseDuration)
        {
            // Return a filtered collection containing all words that are not short pauses.
            return words == null
                ? new ObservableCollection<Word>()
                : new ObservableCollection<Word>(
                    words.Where(w => !w.IsPause || w.Length >= minimumPauseDuration));
        }

        /// <summary>
        /// Add an initial pause at the beginning if there's a gap between the start time and first word.
        /// </summary>
        private static void AddInitialPause(ObservableCollection<Word> result, Word firstWord, TimeCode startTime)
        {
            TimeCode pauseDuration = firstWord.StartTime - startTime;
            if (pauseDuration > new TimeCode())
            {
                result.Add(CreatePause(startTime, pauseDuration));
            }
        }

        /// <summary>
        /// Add a pause between two consecutive words if there's a gap.
        /// </summary>
        private static void AddPauseBetweenWords(ObservableCollection<Word> result, Word currentWord, Word nextWord)
        {
            TimeCode currentWordEndTime = currentWord.StartTime + currentWord.Length;
            TimeCode nextWordStartTime = nextWord.StartTime;
            TimeCode gapDuration = nextWordStartTime - currentWordEndTime;

            // Skip negative gaps as this is an error state
            if (gapDuration < new TimeCode())
            {
                return;
            }

            // Add pause only if there's a positive gap
            if (gapDuration > new TimeCode())
            {
                result.Add(CreatePause(currentWordEndTime, gapDuration));
            }
        }

        /// <summary>
        /// Add a final pause at the end if there's a gap between the last word and end time.
        /// </summary>
        private static void AddFinalPause(ObservableCollection<Word> result, Word lastWord, TimeCode endTime)
        {
            TimeCode lastWordEndTime = lastWord.StartTime + lastWord.Length;
            TimeCode pauseDuration = endTime - lastWordEndTime;

            // Handle edge case where last word ends after recording end time
            if (lastWordEndTime > endTime)
            {
                lastWordEndTime = endTime;
                pauseDuration = new TimeCode();
            }

            if (pauseDuration > new TimeCode())
            {
                result.Add(CreatePause(lastWordEndTime, pauseDuration));
            }
        }

        /// <summary>
        /// Create a new pause word starting at the specified time with the given length.
        /// </summary>
        private static Word CreatePause(TimeCode startTime, TimeCode length)
        {
            return new Word(null, true, startTime, length)
            {
                EndTime = startTime + length
            };
        }
    }
}
