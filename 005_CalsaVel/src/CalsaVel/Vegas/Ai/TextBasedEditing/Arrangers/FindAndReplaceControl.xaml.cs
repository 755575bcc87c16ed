/*
 * Drives the find-and-replace panel. Typing in the find box clears all match marks on the shared
 * script event list and searches again with the current whole-word and case options, and changing
 * either option repeats that search. The previous and next buttons move the current-match mark.
 * The replace buttons first check that no project operation is running, then change the text
 * inside an undo scope and write each affected event back. Match state lives in the static
 * FoundWordList of FindAndReplace, which FindAllWords only appends to, so every search must start
 * with ResetAllFoundWords.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using CalsaVel.Vegas.Ai.TextBasedEditing.Utilities;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers
{
    public partial class FindAndReplaceControl : System.Windows.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for WholeWords, false by default; writing it directly skips the change
        /// notification and the new search that the property setter performs.
        /// </summary>
        public bool wholeWords;

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Backing field for CaseSensitive, so a new control matches case until the option is
        /// turned off.
        /// </summary>
        public bool caseSensitive = true;

        public FindAndReplaceControl()
        {
            // The control is its own data context so bindings resolve against its own properties,
            // and it is set before InitializeComponent so the loaded elements already see it.
            DataContext = this;

            InitializeComponent();
        }

        public void ResetAll()
        {
            FindTextBox.Clear();
            ReplaceTextBox.Clear();
            // Clearing FindTextBox raises TextChanged, which already resets the marks; this final
            // call clears them regardless of which branch that handler took.
            FindAndReplace.ResetAllFoundWords(ScriptEventControl.ScriptEventList);
        }

        /// <summary>
        /// Read through the shared arranger instance on every access rather than cached, so it
        /// follows whatever script event list that instance holds at the time.
        /// </summary>
        private ScriptEventControl ScriptEventControl => ArrangersUserControl.ArrangersUserControlInstance.ScriptEventControl;

        private void TextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Example: if the reset button empties the find box while focus is on that button,
            // this branch shows the placeholder again; if the user deletes the last character
            // while typing, the box stays focused, the else branch runs, and FindAllWords returns
            // at once on empty text, leaving all marks cleared.
            if ((sender as System.Windows.Controls.TextBox).Text.Length <= 0 && !(sender as System.Windows.Controls.TextBox).IsKeyboardFocused)
            {
                FindTextDefault.Visibility = System.Windows.Visibility.Visible;
                ResetFindTextButton.Visibility = System.Windows.Visibility.Hidden;
                FindIcon.Visibility = System.Windows.Visibility.Visible;
                FindAndReplace.ResetAllFoundWords(ScriptEventControl.ScriptEventList);
            }
            else
            {
                // Clearing first is needed because FindAllWords adds to FoundWordList without
                // emptying it, so skipping this would keep matches from the earlier text.
                FindAndReplace.ResetAllFoundWords(ScriptEventControl.ScriptEventList);
                FindAndReplace.FindAllWords((sender as System.Windows.Controls.TextBox).Text, ScriptEventControl.ScriptEventList, WholeWords, CaseSensitive);
            }
        }

        public bool CaseSensitive
        {
            get { return caseSensitive; }
            set
            {
                // Only a real change triggers notification and a new search, so setting the same
                // value again does nothing.
                if (caseSensitive != value)
                {
                    caseSensitive = value;
                    OnPropertyChanged(nameof(CaseSensitive));
                    FindAndReplace.ResetAllFoundWords(ScriptEventControl.ScriptEventList);
                    FindAndReplace.FindAllWords(FindTextBox.Text, ScriptEventControl.ScriptEventList, WholeWords, CaseSensitive);
                }
            }
        }

        public bool WholeWords
        {
            get { return wholeWords; }
            set
            {
                if (wholeWords != value)
                {
                    wholeWords = value;
                    OnPropertyChanged(nameof(WholeWords));
                    FindAndReplace.ResetAllFoundWords(ScriptEventControl.ScriptEventList);
                    FindAndReplace.FindAllWords(FindTextBox.Text, ScriptEventControl.ScriptEventList, WholeWords, CaseSensitive);
                }
            }
        }

        private void SelectPrev_Clicked(object sender, System.Windows.RoutedEventArgs e) => FindAndReplace.SelectPrevFound();

        private void SelectNext_Clicked(object sender, System.Windows.RoutedEventArgs e) => FindAndReplace.SelectNextFound();

        /// <summary>
        /// Reports false when no arranger instance exists, so only a running project operation
        /// blocks replacing.
        /// </summary>
        private static bool IsBlockedByActiveProjectOperation()
        {
            return ArrangersUserControl.ArrangersUserControlInstance?.IsProjectOperationInProgress ?? false;
        }

        private void ReplaceOne_Clicked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (IsBlockedByActiveProjectOperation())
            {
                return;
            }

            TbeUndo.Run("FindAndReplaceControl.ReplaceOne_Clicked", () =>
            {
                using (var undo = TbeUndo.Begin(TbeUndo.CurrentProject(), ArrangersUserControl.LRZ("Undo.ReplaceOne")))
                {
                    try
                    {
                        // The current match and its event are resolved before ReplaceOne runs,
                        // because deleting the word on an empty or whitespace replacement removes
                        // it from the event's WordList and a later lookup would return null.
                        var foundword = FindAndReplace.FoundWordList.FirstOrDefault(word => word.ToReplace);

                        var scriptEvent = FindAndReplace.FindScriptEventItemFromWord(foundword, ScriptEventControl.ScriptEventList);

                        FindAndReplace.ReplaceOne(ReplaceTextBox.Text);
                        // SaveScriptEventItem ignores null, so with no current match nothing is
                        // written.
                        FindAndReplace.SaveScriptEventItem(scriptEvent);
                    }
                    catch (Exception ex)
                    {
                        TbeUndo.Log("FindAndReplaceControl.ReplaceOne_Clicked", ex);
                        // An exception inside the undo scope is logged and the scope is handed to
                        // TbeUndo.Cancel instead of ending normally.
                        TbeUndo.Cancel(undo);
                    }
                }
            });
        }

        private void ReplaceAll_Clicked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (IsBlockedByActiveProjectOperation())
            {
                return;
            }

            TbeUndo.Run("FindAndReplaceControl.ReplaceAll_Clicked", () =>
            {
                using (var undo = TbeUndo.Begin(TbeUndo.CurrentProject(), ArrangersUserControl.LRZ("Undo.ReplaceAll")))
                {
                    try
                    {
                        // Owning events are collected before ReplaceAll, since deletion takes
                        // words out of their WordList; null drops words held by no event, and
                        // Distinct saves an event with several matches once, e.g. three matches
                        // across two events give two saves.
                        var scriptEventsToSave = FindAndReplace.FoundWordList
                            .Select(word => FindAndReplace.FindScriptEventItemFromWord(word, ScriptEventControl.ScriptEventList))
                            .Where(item => item != null)
                            .Distinct()
                            .ToList();

                        FindAndReplace.ReplaceAll(ReplaceTextBox.Text);

                        foreach (var item in scriptEventsToSave)
                        {
                            FindAndReplace.SaveScriptEventItem(item);
                        }
                    }
                    catch (Exception ex)
                    {
                        TbeUndo.Log("FindAndReplaceControl.ReplaceAll_Clicked", ex);
                        TbeUndo.Cancel(undo);
                    }
                }
            });
        }

        private void FindTextBox_GotFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            // While the find box has focus, the placeholder label and search icon are hidden and
            // the clear button is shown.
            FindTextDefault.Visibility = System.Windows.Visibility.Hidden;
            ResetFindTextButton.Visibility = System.Windows.Visibility.Visible;
            FindIcon.Visibility = System.Windows.Visibility.Hidden;
        }

        private void FindTextBox_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            // Placeholder and icon return on leaving focus only when the box is empty; text left
            // in the box keeps the clear button visible.
            if ((sender as System.Windows.Controls.TextBox).Text.Length <= 0)
            {
                FindTextDefault.Visibility = System.Windows.Visibility.Visible;
                ResetFindTextButton.Visibility = System.Windows.Visibility.Hidden;
                FindIcon.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void ReplaceTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Unlike the find box, changes here start no search; the text is only read when a
            // replace button is clicked.
            if ((sender as System.Windows.Controls.TextBox).Text.Length <= 0 && !(sender as System.Windows.Controls.TextBox).IsKeyboardFocused)
            {
                ReplaceTextDefault.Visibility = System.Windows.Visibility.Visible;
                ResetReplaceTextButton.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        private void ReplaceTextBox_GotFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            ReplaceTextDefault.Visibility = System.Windows.Visibility.Hidden;
            ResetReplaceTextButton.Visibility = System.Windows.Visibility.Visible;
        }

        private void ReplaceTextBox_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            if ((sender as System.Windows.Controls.TextBox).Text.Length <= 0)
            {
                ReplaceTextDefault.Visibility = System.Windows.Visibility.Visible;
                ResetReplaceTextButton.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>
        /// Clear raises TextChanged, which empties the match marks through the handler above.
        /// </summary>
        private void ResetFindTextButton_Clicked(object sender, System.Windows.RoutedEventArgs e) => FindTextBox.Clear();

        private void ResetReplaceTextButton_Clicked(object sender, System.Windows.RoutedEventArgs e) => ReplaceTextBox.Clear();
    }
}
