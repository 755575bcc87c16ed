/*
 * Holds the search state and the edits behind the find-and-replace panel. Matches are kept in the
 * static FoundWordList, and each word carries three flags: isSearching while a search is active,
 * isFound for a match, and toReplace for the single current match that the previous, next and
 * replace-one steps work on. FindAllWords fills the list and marks its first entry as current, and
 * the select methods move that mark with wrap-around. ReplaceOne and ReplaceAll overwrite the word
 * text or, for empty or whitespace input, delete the words from their events, and
 * SaveScriptEventItem writes an event's word list back to its audio event.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Collections.ObjectModel;
using CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers.Models;
using System;
using CalsaVel.Vegas.Ai.TextBasedEditing.Utilities;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers
{
    public class FindAndReplace
    {
        /// <summary>
        /// Shared by every caller and only emptied by ResetAllFoundWords, so that must run before
        /// each new search.
        /// </summary>
        public static ObservableCollection<WordItem> FoundWordList = new ObservableCollection<WordItem>();

        /// <summary>
        /// Clears the list and all three flags on every word, pauses included, so no highlight or
        /// current mark survives.
        /// </summary>
        public static void ResetAllFoundWords(ObservableCollection<ScriptEventItem> scriptEventList)
        {
            FoundWordList.Clear();

            foreach (var item in scriptEventList)
            {
                foreach (var word in item.WordList)
                {
                    word.IsSearching = false;
                    word.IsFound = false;
                    word.ToReplace = false;
                }
            }
        }

        /// <summary>
        /// Filters the given string using a search item.
        /// </summary>
        /// <param name="find">The string that searches for a match of.</param>
        /// <param name="item">The string to be filtered using the 'find' string.</param>
        /// <param name="wholeWords">Wether to use only full word matches.</param>
        /// <param name="caseSensitive">Wether to match the work case sensitive or not.</param>
        public static bool FindFilter(string find, string item, bool wholeWords, bool caseSensitive)
        {
            if (string.IsNullOrEmpty(find))
            {
                // An empty search term matches everything.
                return true;
            }

            if (wholeWords)
            {
                // Whole-word mode compares the full word, e.g. find "the" against "The" is true
                // only when case is ignored, and against "there" is always false.
                return string.Compare(item, find, caseSensitive ? System.StringComparison.CurrentCulture : System.StringComparison.CurrentCultureIgnoreCase) == 0;
            }
            else
            {
                // Otherwise a substring is enough: "the" matches "there", and matches "There" only
                // when case is ignored.
                return item.IndexOf(find, caseSensitive ? System.StringComparison.CurrentCulture : System.StringComparison.CurrentCultureIgnoreCase) >= 0;
            }
        }

        /// <summary>
        /// Searches for a string in the ScriptEventList and stores a List of WordItems where it matches.
        /// </summary>
        /// <param name="text">The string that gets searched</param>
        /// <param name="scriptEventList">The item that is beeing searched</param>
        /// <param name="wholeWords">Wether to use only full word matches.</param>
        /// <param name="caseSensitive">Wether to match the work case sensitive or not.</param>
        public static void FindAllWords(string text, ObservableCollection<ScriptEventItem> scriptEventList, bool wholeWords, bool caseSensitive)
        {
            // Empty text returns before any flag is set, so the list stays as the last reset left
            // it.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            foreach (var item in scriptEventList)
            {
                foreach (var word in item.WordList)
                {
                    // Pause entries are never marked or collected.
                    if (!word.IsPause)
                    {
                        word.IsSearching = true;
                        word.IsFound = FindFilter(text, word.Word, wholeWords, caseSensitive);
                        word.ToReplace = false;
                        if (word.IsFound)
                        {
                            FoundWordList.Add(word);
                        }
                    }
                }
            }

            // The first match becomes current, so after a search at most one listed word has
            // toReplace set.
            if (FoundWordList.Any())
            {
                FoundWordList.First().ToReplace = true;
            }
        }

        /// <summary>
        /// The selector to the previous found WordItem.
        /// </summary>
        public static void SelectPrevFound()
        {
            // Select the current WordItem that we wish to replace.
            var currentWord = FoundWordList.FirstOrDefault(word => word.ToReplace);

            // No current match, including an empty list, leaves nothing to move.
            if (currentWord is null)
                return;

            // Set it to false.
            currentWord.ToReplace = false;

            // Get its Index in the List.
            int index = FoundWordList.IndexOf(currentWord);

            // Get the previous index, if we reach the start, restart at the last index.
            if (index > 0)
            {
                int prevIndex = index - 1;
                FoundWordList[prevIndex].ToReplace = true;
            }
            else
            {
                // Wraps from the first entry to the last, e.g. with four matches index 0 moves to
                // index 3.
                FoundWordList[FoundWordList.Count - 1].ToReplace = true;
            }
        }

        /// <summary>
        /// The selector to the next found WordItem.
        /// </summary>
        public static void SelectNextFound()
        {
            // Select the current WordItem that we wish to replace.
            var currentWord = FoundWordList.FirstOrDefault(word => word.ToReplace);

            if (currentWord is null)
                return;

            // Set it to false.
            currentWord.ToReplace = false;

            // With three matches, current index 2 wraps to index 0, and a single match stays
            // current.
            int index = FoundWordList.IndexOf(currentWord);

            // Get the next index, if we reach the end, restart at index 0.
            if (index < FoundWordList.Count - 1)
            {
                int nextIndex = index + 1;
                FoundWordList[nextIndex].ToReplace = true;
            }
            else
            {
                FoundWordList[0].ToReplace = true;
            }
        }

        /// <summary>
        /// Matches by object reference rather than by text, so two words with equal text in
        /// different events resolve to their own event; returns null once the word is in no event.
        /// </summary>
        public static ScriptEventItem FindScriptEventItemFromWord(WordItem searchWord, ObservableCollection<ScriptEventItem> scriptEventList)
        {
            foreach (var scriptEvent in scriptEventList)
            {
                foreach (var word in scriptEvent.WordList)
                {
                    if (ReferenceEquals(searchWord, word))
                    {
                        return scriptEvent;
                    }
                }
            }

            return null;
        }

        public static void ReplaceAll(string text)
        {
            // Empty or whitespace replacement deletes every match instead of writing blank text;
            // matches are grouped by owning event and groups with no event are skipped.
            if (string.IsNullOrWhiteSpace(text))
            {
                var wordsPerScriptEvent = FoundWordList
                    .GroupBy(word => FindScriptEventItemFromWord(word, ArrangersUserControl.ArrangersUserControlInstance.ScriptEventControl.ScriptEventList))
                    .Where(g => g.Key is not null)
                    .ToList();

                foreach (var group in wordsPerScriptEvent)
                {
                    var scriptEvent = group.Key;

                    // The group is copied to a list before words are removed from the event.
                    foreach (var word in group.ToList())
                    {
                        scriptEvent.WordList.Remove(word);
                    }
                }
            }
            else
            {
                // Any other text overwrites every found word with the same value.
                foreach (var item in FoundWordList)
                {
                    item.Word = text;
                }
            }
        }

        /// <summary>
        /// Acts on the current match only and returns it, or null when none is current.
        /// </summary>
        public static WordItem ReplaceOne(string text)
        {
            var currentWord = FoundWordList.FirstOrDefault(word => word.ToReplace);

            if (currentWord is not null)
            {
                if (string.IsNullOrWhiteSpace(text))
                {
                    var scriptEvent = FindScriptEventItemFromWord(currentWord, ArrangersUserControl.ArrangersUserControlInstance.ScriptEventControl.ScriptEventList);

                    if (scriptEvent is not null)
                    {
                        int index = FoundWordList.IndexOf(currentWord);
                        scriptEvent.WordList.Remove(currentWord);
                        // The deleted word also leaves FoundWordList, and the match that takes its index becomes current.
                        FoundWordList.Remove(currentWord);
                        currentWord.ToReplace = false;
                        if (FoundWordList.Any())
                        {
                            FoundWordList[index % FoundWordList.Count].ToReplace = true;
                        }
                        return currentWord;
                    }
                }
                else
                {
                    currentWord.Word = text;
                }
                // Moves the current mark on to the next match after the edit.
                SelectNextFound();
            }

            return currentWord;
        }

        /// <summary>
        /// Saves a ScriptEventItem to its respective TrackEvent.
        /// </summary>
        public static void SaveScriptEventItem(ScriptEventItem scriptEvent)
        {
            // A null event, e.g. from a word no longer held by any event, is ignored.
            if (scriptEvent is null)
                return;

            var trackEvent = ScriptEvent.GetAudioEventFromID(scriptEvent.EventID);

            // The stored word data is cleared before the current list is saved to the same audio
            // event.
            ScriptEvent.Reset_WordListAsCustomData(trackEvent);
            ScriptEvent.SaveToMediaAsCustomData(trackEvent, scriptEvent);
        }
    }
}
