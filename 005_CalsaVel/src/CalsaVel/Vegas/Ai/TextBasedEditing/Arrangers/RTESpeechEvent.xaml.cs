/*
 * Shows the word items of one speech clip as Runs in a read-only RichTextBox: each word gets a
 * text Run plus a one-space Run with the same item, and each pause gets an ellipsis Run plus a
 * space Run. Mouse and arrow-key events read the text selection into the IsSelected,
 * IsFirstSelectedItem and IsLastSelectedItem flags of the SpeechEventItem that is the box's
 * DataContext. SetCutMarker then places the two triangle paths from those flags, and
 * TimeCursorPositionChanged goes the other way, from flags to text selection. Shortcut keys and
 * menu clicks meet in the same handlers, each wrapped in TbeUndo.Run. Those handlers act on the
 * shared SpeechEventControl of ArrangersUserControl.ArrangersUserControlInstance.
 */
using CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CalsaVel.Vegas.Ai.TextBasedEditing.Utilities;
using Run = System.Windows.Documents.Run;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers
{
    public partial class RTESpeechEvent
    {
        /// <summary>
        /// Find a <see cref="Run"/> object inside the <see cref="RichTextBox"/>
        /// </summary>
        /// <param name="word"><see cref="EventWordItem"/> to find the <see cref="Run"/> object for</param>
        /// <returns>Found <see cref="Run"/> object or <c>null</c></returns>
        private Run FindRun(EventWordItem word)
        {
            // Steps through every context position from the document start. A position inside a
            // Run's text has that Run as Parent, so the first Run carrying the item wins: the word
            // or ellipsis Run, never its trailing space Run. The scan is linear in document size.
            // It returns null when no Run carries the item, and SetCutMarker treats null as "no
            // marker".
            for (TextPointer position = RichTextBox.Document.ContentStart; position != null; position = position.GetNextContextPosition(LogicalDirection.Forward))
            {
                if (position.Parent is Run run &&
                    run.DataContext is EventWordItem eventWordItem &&
                    eventWordItem == word)
                {
                    return run;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the next whole <see cref="Run"/> object and skips the following empty run with the same <see cref="EventWordItem"/>, if any
        /// </summary>
        /// <param name="currentRun"><see cref="Run"/> object to start searching from</param>
        /// <returns>Following <see cref="Run"/> or the <paramref name="currentRun"/> object itself</returns>
        private Run GetNextWholeRun(Run currentRun)
        {
            // GetNextRun already skips space Runs, so this lands on a word or pause Run and then
            // moves to its trailing space Run, so the result covers the word and its space.
            // Example with "Hello"," ","world"," ": starting from "Hello" returns the space after
            // "world".
            Run run = GetNextRun(currentRun);

            if (run != null && !string.IsNullOrWhiteSpace(run.Text) && run.NextInline != null && run.NextInline is Run nextEmptyRun && string.IsNullOrWhiteSpace(nextEmptyRun.Text))
            {
                run = nextEmptyRun;
            }

            return run;
        }

        /// <summary>
        /// Gets the previous whole <see cref="Run"/> object and skips the following empty run with the same <see cref="EventWordItem"/>, if any
        /// </summary>
        /// <param name="currentRun"><see cref="Run"/> object to start searching from</param>
        /// <returns>Preceding <see cref="Run"/> or the <paramref name="currentRun"/> object itself</returns>
        private Run GetPreviousWholeRun(Run currentRun)
        {
            // Works like GetNextWholeRun but backwards. GetPreviousRun skips space Runs to reach a
            // word Run, then this steps forward onto that word's own space Run. Example: from
            // "world" it returns the space after "Hello".
            Run run = GetPreviousRun(currentRun);

            if (run != null && !string.IsNullOrWhiteSpace(run.Text) && run.NextInline != null && run.NextInline is Run nextEmptyRun && string.IsNullOrWhiteSpace(nextEmptyRun.Text))
            {
                run = nextEmptyRun;
            }

            return run;
        }

        /// <summary>
        /// Gets the whole <see cref="Run"/> object from a given run, so it will skip all whitespaces
        /// </summary>
        /// <param name="currentRun">Current <see cref="Run"/> to start</param>
        /// <returns>Same or next whole <see cref="Run"/> object</returns>
        private Run GetWholeRun(Run currentRun)
        {
            // Does not move. It only maps a word Run to its trailing space Run when one exists. A
            // word followed directly by a punctuation Run has no space Run, so it stays on the
            // word. Null passes through unchanged, which SetCutMarker relies on.
            Run run = currentRun;

            if (run != null && !string.IsNullOrWhiteSpace(run.Text) && run.NextInline != null && run.NextInline is Run nextEmptyRun && string.IsNullOrWhiteSpace(nextEmptyRun.Text))
            {
                run = nextEmptyRun;
            }

            return run;
        }

        /// <summary>
        /// Gets the next <see cref="Run"/> object, including empty runs
        /// </summary>
        /// <param name="currentRun"><see cref="Run"/> object to start searching from</param>
        /// <returns>Following <see cref="Run"/> or the <paramref name="currentRun"/> object itself</returns>
        private Run GetNextRun(Run currentRun)
        {
            // Steps one inline forward and recurses while the Run reached is blank. If a blank Run
            // is the last inline, that blank Run is returned. With no following Run the input
            // itself is returned, so a non-null input never yields null. A null input throws.
            Run run = currentRun;

            if (currentRun.NextInline != null && currentRun.NextInline is Run nextRun)
            {
                run = nextRun;

                if (string.IsNullOrWhiteSpace(nextRun.Text))
                {
                    return GetNextRun(run);
                }
            }

            return run;
        }

        /// <summary>
        /// Gets the previous <see cref="Run"/> object, including empty runs
        /// </summary>
        /// <param name="currentRun"><see cref="Run"/> object to start searching from</param>
        /// <returns>Preceding <see cref="Run"/> or the <paramref name="currentRun"/> object itself</returns>
        private Run GetPreviousRun(Run currentRun)
        {
            // Mirror of GetNextRun. If the paragraph starts with blank Runs, the first of them is
            // returned. With no preceding Run the input itself comes back.
            Run run = currentRun;

            if (currentRun.PreviousInline != null && currentRun.PreviousInline is Run previousRun)
            {
                run = previousRun;

                if (string.IsNullOrWhiteSpace(previousRun.Text))
                {
                    return GetPreviousRun(run);
                }
            }

            return run;
        }

        /// <summary>
        /// Get first <see cref="Run"/> element in the <see cref="WordWrapParagraph"/>
        /// </summary>
        /// <returns>Fist <see cref="Run"/> element</returns>
        private Run GetFirstRun()
        {
            // Needs at least one Run in the paragraph, because a null run would throw on run.Text.
            // The first Run is normally a visible word, and since it has no previous inline,
            // GetPreviousRun returns it unchanged.
            Run run = WordWrapParagraph.Inlines.FirstOrDefault(inline => inline is Run) as Run;

            if (!string.IsNullOrWhiteSpace(run.Text))
            {
                run = GetPreviousRun(run);
            }

            return run;
        }

        /// <summary>
        /// Get last <see cref="Run"/> element in the <see cref="WordWrapParagraph"/>
        /// </summary>
        /// <returns>Last <see cref="Run"/> element</returns>
        private Run GetLastRun()
        {
            // A rebuild always ends with a space Run, because the last item never sees a following
            // punctuation word. So the branch only runs for a visible last Run, and GetNextRun
            // then returns that same Run.
            Run run = WordWrapParagraph.Inlines.LastOrDefault(inline => inline is Run) as Run;

            if (!string.IsNullOrWhiteSpace(run.Text))
            {
                run = GetNextRun(run);
            }

            return run;
        }

    }

    /// <summary>
    /// User interface RTESpeechEvent View
    /// </summary>
    public partial class RTESpeechEvent : UserControl
    {
        /// <summary>
        /// Setting ItemsSource goes through OnItemsSourcePropertyChanged and rebuilds the whole
        /// paragraph.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(RTESpeechEvent), new PropertyMetadata(OnItemsSourcePropertyChanged));

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        private static void OnItemsSourcePropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            RTESpeechEvent rteSpeechEvent = sender as RTESpeechEvent;
            rteSpeechEvent?.OnItemsSourceChanged((IEnumerable)e.OldValue, (IEnumerable)e.NewValue);
        }

        /// <summary>
        /// A null new value leaves the old Runs in place. Cast throws InvalidCastException if any
        /// element is not an EventWordItem. BeginChange/EndChange groups the rebuild into one
        /// change block, and the finally makes sure EndChange runs even when building fails.
        /// </summary>
        private void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            if (newValue != null)
            {
                List<EventWordItem> eventWordList = newValue.Cast<EventWordItem>().ToList();
                RichTextBox.BeginChange();
                try
                {
                    // The paragraph is cleared first, so each new source replaces the old Runs
                    // instead of adding to them.
                    WordWrapParagraph.Inlines.Clear();
                    for (int i = 0; i < eventWordList.Count; i++)
                    {
                        EventWordItem eventWordItem = eventWordList[i];
                        if (eventWordItem.Word.IsPause)
                        {
                            // A pause becomes an ellipsis Run plus a space Run that share one
                            // item. The Get*WholeRun helpers treat such a pair as one unit.
                            Run pauseRun = new Run { DataContext = eventWordItem, Style = Resources["PauseRunStyle"] as Style };
                            WordWrapParagraph.Inlines.Add(pauseRun);

                            // create a second element with the same EventWordItem
                            Run pauseRunEmpty = new Run { DataContext = eventWordItem, Style = Resources["PauseEmptyStyle"] as Style };
                            WordWrapParagraph.Inlines.Add(pauseRunEmpty);
                        }
                        else if (!eventWordItem.Word.IsPause)
                        {
                            // RunStyle binds Text one-way to Word.Word, so a change to the word
                            // text updates the Run without a rebuild.
                            Run wordRun = new Run { DataContext = eventWordItem, Style = Resources["RunStyle"] as Style };
                            WordWrapParagraph.Inlines.Add(wordRun);

                            // Check for punctuation-only following word
                            bool punctFollows = false;
                            // Looks one item ahead. When the next item is a non-pause word made
                            // only of punctuation or whitespace, the space Run is left out. For
                            // example "Hello" followed by "," shows as "Hello," and not "Hello ,".
                            // When a pause follows, the space is kept.
                            if (i + 1 < eventWordList.Count)
                            {
                                EventWordItem nextItem = eventWordList[i + 1];
                                if (!nextItem.Word.IsPause && !string.IsNullOrEmpty(nextItem.Word.Word))
                                {
                                    punctFollows = IsPunctuationOnly(nextItem.Word.Word);
                                }
                            }

                            if (!punctFollows)
                            {
                                Run wordRunEmpty = new Run { DataContext = eventWordItem, Style = Resources["RunEmptyStyle"] as Style };
                                WordWrapParagraph.Inlines.Add(wordRunEmpty);
                            }
                        }
                    }
                }
                finally
                {
                    RichTextBox.EndChange();
                }
            }
        }

        /// <summary>
        /// Returns true only for a non-empty string whose every char is punctuation or whitespace.
        /// For example "," and "?!" give true, "a," gives false and "$" gives false, since currency
        /// signs are symbols and not punctuation.
        /// </summary>
        private static bool IsPunctuationOnly(string word)
        {
            if (string.IsNullOrEmpty(word))
            {
                return false;
            }

            foreach (char c in word)
            {
                if (!char.IsPunctuation(c) && !char.IsWhiteSpace(c))
                {
                    return false;
                }
            }

            return true;
        }

        public RTESpeechEvent()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs as a Preview handler, so flags and markers are cleared before the RichTextBox
        /// starts its own new selection for the click.
        /// </summary>
        private void RichTextBox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed)
            {
                ResetSelection();
            }
        }

        /// <summary>
        /// On left-button release the final text selection is turned into word flags and markers.
        /// </summary>
        private void RichTextBox_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Released)
            {
                UpdateSelection();
            }
        }

        /// <summary>
        /// Keys listed in IsContextMenuAction never reach SetSelection. This includes a bare left
        /// Control, so pressing Ctrl before a shortcut does not reset the current selection.
        /// </summary>
        private void RichTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (IsContextMenuAction(sender, e)) // Don't handle shortcuts as they are captured by context menu item.
            {
                HandleContextMenu(sender, e);
            }
            else
            {
                SetSelection(e.Key);
            }
        }

        /// <summary>
        /// Key.Capital is Caps Lock. On release of arrow or Shift keys, the selection the caret
        /// produced is read back into flags. This is the only path that records Shift-extended
        /// selections, since SetSelection ignores them.
        /// </summary>
        private void RichTextBox_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Capital:
                case Key.Left:
                case Key.Up:
                case Key.Right:
                case Key.Down:
                case Key.LeftShift:
                case Key.RightShift:
                    UpdateSelection();
                    break;
            }
        }

        /// <summary>
        /// Word flags and markers only live while the box has focus, so leaving the box deselects
        /// every word.
        /// </summary>
        private void RichTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            ResetSelection();
        }

        /// <summary>
        /// A resize can reflow the text, so marker positions are recomputed. If the UserControl
        /// itself holds keyboard focus, focus is handed to the inner box.
        /// </summary>
        private void CutCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (Keyboard.FocusedElement is RTESpeechEvent speechEvent)
            {
                speechEvent.RichTextBox.Focus();
            }

            SetCutMarker();
        }

        /// <summary>
        /// SetCutMarker calls this first, so a marker whose new position cannot be measured stays
        /// hidden and is not left at a stale place.
        /// </summary>
        private void ResetCutMarker()
        {
            CutCanvas.Visibility = Visibility.Hidden;
            CutMarkerIn.Visibility = Visibility.Collapsed;
            CutMarkerOut.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Positions come from the item flags, not from the text selection. The in marker sits at
        /// the first character of the first-selected word, 6 px higher, which matches the 6 px tall
        /// triangle. The out marker sits at the end of the last-selected word's space Run, moved 6
        /// px left so its right edge meets that point. An empty character rect, as before layout,
        /// leaves that marker collapsed.
        /// </summary>
        private void SetCutMarker()
        {
            ResetCutMarker();

            EventWordItem firstSelectedItem = null;
            EventWordItem lastSelectedItem = null;

            if (RichTextBox.DataContext is SpeechEventItem speechEventItem)
            {
                firstSelectedItem = speechEventItem.EventWordList.FirstOrDefault(word => word.IsFirstSelectedItem);
                lastSelectedItem = speechEventItem.EventWordList.LastOrDefault(word => word.IsLastSelectedItem);
            }

            Run firstSelectedRun = FindRun(firstSelectedItem);
            // GetWholeRun extends the last word to its trailing space Run, so the out marker falls
            // after the space.
            Run lastSelectedRun = GetWholeRun(FindRun(lastSelectedItem));
            
            CutCanvas.Visibility = Visibility.Visible;

            if (firstSelectedRun != null)
            {
                TextPointer textPointer = firstSelectedRun.ContentStart;
                Rect characterRect = textPointer.GetCharacterRect(LogicalDirection.Forward);

                if (!characterRect.IsEmpty)
                {
                    CutMarkerIn.Visibility = Visibility.Visible;
                    Canvas.SetLeft(CutMarkerIn, characterRect.Location.X);
                    Canvas.SetTop(CutMarkerIn, characterRect.Location.Y - 6);
                }
            }
            else
            {
                CutMarkerIn.Visibility = Visibility.Collapsed;
            }

            if (lastSelectedRun != null)
            {
                TextPointer textPointer = lastSelectedRun.ContentEnd;
                Rect characterRect = textPointer.GetCharacterRect(LogicalDirection.Forward);

                if (!characterRect.IsEmpty)
                {
                    CutMarkerOut.Visibility = Visibility.Visible;
                    Canvas.SetLeft(CutMarkerOut, characterRect.Location.X - 6);
                    Canvas.SetTop(CutMarkerOut, characterRect.Location.Y - 4);
                }
            }
            else
            {
                CutMarkerOut.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// One pass that turns selection on at firstWord and off after lastWord is marked, so the
        /// range is inclusive. Example with A B C D, first B and last C: B and C are selected, B is
        /// flagged first and C last. A single word gets only the first flag. A null firstWord
        /// selects nothing, and a null lastWord or one before firstWord selects through to the end
        /// of the list.
        /// </summary>
        private void SelectAllInBetweenInOut(SpeechEventItem speechEventItem, EventWordItem firstWord, EventWordItem lastWord)
        {
            // Iterate through the EventWordItem list and mark the items between the start and end items as selected.
            bool selection = false;
            foreach (EventWordItem word in speechEventItem.EventWordList)
            {
                word.IsFirstSelectedItem = firstWord == word && word.IsPauseVisible;
                word.IsLastSelectedItem = lastWord == word && lastWord != firstWord && word.IsPauseVisible;

                if (firstWord == word)
                {
                    selection = true;
                }

                word.IsSelected = selection;

                if (lastWord == word)
                {
                    selection = false;
                }
            }

            // Update the speechEvent view
            SpeechEvent.HandleWordItemChanged(speechEventItem, ArrangersUserControl.ArrangersUserControlInstance.SpeechEventControl.SpeechEventList);
        }

        /// <summary>
        /// An endpoint inside a Run gives that Run's item. An endpoint at a paragraph boundary has
        /// a Paragraph parent and gives null. An end inside a word's space Run gives that word,
        /// because both Runs share the item.
        /// </summary>
        private void UpdateSelection()
        {
            TextSelection selection = RichTextBox.Selection;
            TextPointer start = selection.Start;
            TextPointer end = selection.End;

            EventWordItem firstSelectedItem = null;
            EventWordItem lastSelectedItem = null;

            Run firstWordRun = selection.Start.Parent as Run;
            if (firstWordRun != null)
            {
                firstSelectedItem = firstWordRun.DataContext as EventWordItem;
            }

            Run lastWordRun = selection.End.Parent as Run;
            if (lastWordRun != null)
            {
                lastSelectedItem = lastWordRun.DataContext as EventWordItem;
            }

            if (RichTextBox.DataContext is SpeechEventItem speechEventItem)
            {
                // Flags are set before SetCutMarker, since the markers are placed from the flags.
                SelectAllInBetweenInOut(speechEventItem, firstSelectedItem, lastSelectedItem);
            }

            // Move the cut marker in sync.
            SetCutMarker();

            // Always remove the text selection.
            RichTextBox.SelectionOpacity = 0;
        }

        /// <summary>
        /// Called before the RichTextBox handles the key. It always clears first. Without Shift, it
        /// snaps the selection to whole Runs around the caret, and Left or Right moves it by one
        /// word or pause. Example: with the caret in "Hello", Right skips the space Run and selects
        /// "world" as both first and last item. With Shift held, it only clears, and key-up records
        /// the extended range.
        /// </summary>
        private void SetSelection(Key key)
        {
            ResetSelection();

            TextSelection selection = RichTextBox.Selection;
            TextPointer start = selection.Start;
            TextPointer end = selection.End;

            EventWordItem firstSelectedItem = null;
            EventWordItem lastSelectedItem = null;

            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                Run firstWordRun = selection.Start.Parent as Run;
                if (firstWordRun != null)
                {
                    firstSelectedItem = firstWordRun.DataContext as EventWordItem;
                    // The end is first set to the first Run's end, so it still has a value when
                    // selection.End has no Run parent.
                    start = firstWordRun.ContentStart;
                    end = firstWordRun.ContentEnd;
                }

                Run lastWordRun = selection.End.Parent as Run;
                if (lastWordRun != null)
                {
                    lastSelectedItem = lastWordRun.DataContext as EventWordItem;
                    end = lastWordRun.ContentEnd;
                }

                if (firstWordRun != null)
                {
                    switch (key)
                    {
                        case Key.Left:
                            Run previousRun = GetPreviousRun(firstWordRun);
                            if (previousRun != null)
                            {
                                firstSelectedItem = previousRun.DataContext as EventWordItem;
                                lastSelectedItem = firstSelectedItem;
                                start = previousRun.ContentStart;
                                end = previousRun.ContentEnd;
                            }

                            break;

                        case Key.Right:
                            Run nextRun = GetNextRun(firstWordRun);
                            if (nextRun != null)
                            {
                                firstSelectedItem = nextRun.DataContext as EventWordItem;
                                lastSelectedItem = firstSelectedItem;
                                start = nextRun.ContentStart;
                                end = nextRun.ContentEnd;
                            }

                            break;
                    }
                }

                // The text selection is set before the flags, and the flags before the markers.
                // SetCutMarker reads only the flags.
                selection.Select(start, end);

                if (RichTextBox.DataContext is SpeechEventItem speechEventItem)
                {
                    SelectAllInBetweenInOut(speechEventItem, firstSelectedItem, lastSelectedItem);
                }

                // Move the cut marker in sync.
                SetCutMarker();
            }
        }

        /// <summary>
        /// SelectionOpacity goes back to 0.5 here, undoing the 0 that UpdateSelection sets.
        /// </summary>
        private void ResetSelection()
        {
            // Set selection color to semi-transparent so the marker is still visible.
            RichTextBox.SelectionOpacity = 0.5;

            if (RichTextBox.DataContext is SpeechEventItem speechEventItem)
            {
                // Deselect all words.
                SpeechEvent.DeselectAllWords(speechEventItem);
            }

            ResetCutMarker();
        }

        /// <summary>
        /// Builds a text selection from two items. The start is the first non-blank Run of
        /// firstWord. When both items are the same, the end is that Run's end and the space is left
        /// out. Otherwise the scan goes on to lastWord's space Run, so the end falls after that
        /// space. If lastWord has no space Run, the end falls after its word Run. If lastWord comes
        /// before firstWord, no end is found and the selection does not change. Each Run is visited
        /// at two positions, so the start may be set
        /// twice to the same value.
        /// </summary>
        private void SetSelection(EventWordItem firstWord, EventWordItem lastWord)
        {
            TextPointer selectionStart = null;
            TextPointer selectionEnd = null;
            for (TextPointer position = RichTextBox.Document.ContentStart; position != null; position = position.GetNextContextPosition(LogicalDirection.Forward))
            {
                if (position.Parent is Run run && run.DataContext is EventWordItem eventWordItem)
                {
                    if (eventWordItem == firstWord) // This and next run should be selected.
                    {
                        // Dont select empty runs.
                        if (string.IsNullOrWhiteSpace(run.Text))
                        {
                            continue;
                        }

                        selectionStart = run.ContentStart;
                        if (firstWord != lastWord)
                        {
                            continue;
                        }

                        selectionEnd = run.ContentEnd;
                        break;
                    }

                    if (eventWordItem == lastWord && selectionStart != null)
                    {
                        selectionEnd = run.ContentEnd;
                        if (string.IsNullOrWhiteSpace(run.Text))
                        {
                            break;
                        }
                    }
                }
            }

            if (selectionStart != null && selectionEnd != null)
            {
                RichTextBox.Focusable = true;
                RichTextBox.Selection.Select(selectionStart, selectionEnd);

                // Move the cut marker in sync.
                SetCutMarker();
            }
        }

        /// <summary>
        /// Does nothing while the box has keyboard focus, so it never overrides a selection the
        /// user is making. Both searches use the same predicate, so they find items together or not
        /// at all. Finding none hides the markers.
        /// </summary>
        public void TimeCursorPositionChanged()
        {
            EventWordItem firstSelectedItem = null;
            EventWordItem lastSelectedItem = null;

            if (RichTextBox.IsKeyboardFocused)
            {
                return;
            }

            if (RichTextBox.DataContext is SpeechEventItem speechEventItem)
            {
                firstSelectedItem = speechEventItem.EventWordList.FirstOrDefault(word => word.IsSelected && word.IsPauseVisible);
                lastSelectedItem = speechEventItem.EventWordList.LastOrDefault(word => word.IsSelected && word.IsPauseVisible);
            }

            if (firstSelectedItem == null && lastSelectedItem == null)
            {
                ResetCutMarker();
                return;
            }

            SetSelection(firstSelectedItem, lastSelectedItem);
        }

        /// <summary>
        /// Reads and writes the busy state of the shared SpeechEventControl, not of this control.
        /// </summary>
        public bool IsBusy
        {
            get => ArrangersUserControl.ArrangersUserControlInstance.SpeechEventControl.IsBusy;
            private set => ArrangersUserControl.ArrangersUserControlInstance.SpeechEventControl.IsBusy = value;
        }

        /// <summary>
        /// A shortcut reaches the handlers with the ContextMenu as sender. Its DataContext was
        /// copied from the box by HandleContextMenu when it was null. Any other sender yields null,
        /// and the handler then does nothing.
        /// </summary>
        private SpeechEventItem GetSpeechEvent(object sender)
        {
            if (sender is MenuItem menuItem)
            {
                return menuItem.DataContext as SpeechEventItem;
            }

            if (sender is ContextMenu contextMenu)
            {
                return contextMenu.DataContext as SpeechEventItem;
            }

            return null;
        }

        /// <summary>
        /// CurrentWord is set to the first-selected item before PerformSplit runs, and both happen
        /// inside the TbeUndo.Run lambda.
        /// </summary>
        private void MenuItemSplit_OnClick(object sender, RoutedEventArgs e)
        {
            SpeechEventItem speechEvent = GetSpeechEvent(sender);

            if (speechEvent != null)
            {
                TbeUndo.Run(nameof(RTESpeechEvent) + "." + nameof(MenuItemSplit_OnClick), () => 
                {
                    ArrangersUserControl.ArrangersUserControlInstance.SpeechEventControl.CurrentWord = speechEvent.EventWordList.FirstOrDefault(word => word.IsFirstSelectedItem);
                    SpeechEvent.PerformSplit(speechEvent);
                });
            }
        }

        /// <summary>
        /// Walks visual parents until one has the requested type, and returns null at the root. The
        /// type parameter named Type hides System.Type inside this method.
        /// </summary>
        private Type FindParent<Type>(DependencyObject child) where Type : DependencyObject
        {
            while (child != null && !(child is Type))
            {
                child = VisualTreeHelper.GetParent(child);
            }

            return child as Type;
        }

        /// <summary>
        /// CurrentWord is taken from the item after the last selected one before the delete removes
        /// the selection. The call passes true and the text that ArrangersUserControl.LRZ gives for
        /// the key Undo.Message.Delete.
        /// </summary>
        private void MenuItemDelete_OnClick(object sender, RoutedEventArgs e)
        {
            SpeechEventItem speechEvent = GetSpeechEvent(sender);

            if (speechEvent != null)
            {
                TbeUndo.Run(nameof(RTESpeechEvent) + "." + nameof(MenuItemDelete_OnClick), () => 
                {
                    ArrangersUserControl.ArrangersUserControlInstance.SpeechEventControl.CurrentWord = SpeechEvent.GetEventWordItemAfterTheLastSelectedItem(speechEvent);
                    SpeechEvent.PerformCutOrDelete(speechEvent, true, ArrangersUserControl.LRZ(@"Undo.Message.Delete"));
                });
            }
        }

        /// <summary>
        /// The flags are set first, then the markers are placed from them, then the shared list
        /// view is refreshed.
        /// </summary>
        private void MenuItemSelectAll_OnClick(object sender, RoutedEventArgs e)
        {
            SpeechEventItem speechEvent = GetSpeechEvent(sender);

            if (speechEvent != null)
            {
                TbeUndo.Run(nameof(RTESpeechEvent) + "." + nameof(MenuItemSelectAll_OnClick), () => 
                {
                    SpeechEvent.SelectAllWords(speechEvent);
                    SetCutMarker();
                    SpeechEvent.HandleWordItemChanged(speechEvent, ArrangersUserControl.ArrangersUserControlInstance.SpeechEventControl.SpeechEventList);
                });
            }
        }

        /// <summary>
        /// Same steps as Delete, but PerformCutOrDelete gets null instead of a message text.
        /// </summary>
        private void MenuItemCut_OnClick(object sender, RoutedEventArgs e)
        {
            SpeechEventItem speechEvent = GetSpeechEvent(sender);

            if (speechEvent != null)
            {
                TbeUndo.Run(nameof(RTESpeechEvent) + "." + nameof(MenuItemCut_OnClick), () => 
                {
                    ArrangersUserControl.ArrangersUserControlInstance.SpeechEventControl.CurrentWord = SpeechEvent.GetEventWordItemAfterTheLastSelectedItem(speechEvent);
                    SpeechEvent.PerformCutOrDelete(speechEvent, true, null);
                });
            }
        }

        /// <summary>
        /// CurrentWord is the first-selected item, captured before PerformPaste runs.
        /// </summary>
        private void MenuItemPaste_OnClick(object sender, RoutedEventArgs e)
        {
            SpeechEventItem speechEvent = GetSpeechEvent(sender);

            if (speechEvent != null)
            {
                TbeUndo.Run(nameof(RTESpeechEvent) + "." + nameof(MenuItemPaste_OnClick), () => 
                {
                    ArrangersUserControl.ArrangersUserControlInstance.SpeechEventControl.CurrentWord = speechEvent.EventWordList.FirstOrDefault(word => word.IsFirstSelectedItem);
                    SpeechEvent.PerformPaste(speechEvent);
                });
            }
        }

        private void MenuItemCopy_OnClick(object sender, RoutedEventArgs e)
        {
            SpeechEventItem speechEvent = GetSpeechEvent(sender);

            if (speechEvent != null)
            {
                TbeUndo.Run(nameof(RTESpeechEvent) + "." + nameof(MenuItemCopy_OnClick), () => 
                {
                    SpeechEvent.PerformCopy(speechEvent);
                });
            }
        }

        /// <summary>
        /// No menu item uses this handler. Only Space reaches it, through HandleContextMenu, and
        /// unlike the others it is not wrapped in TbeUndo.Run.
        /// </summary>
        private void MenuItemPlay_OnClick(object sender, RoutedEventArgs e)
        {
            SpeechEvent.PerformPlay();
        }

        /// <summary>
        /// Receives keys from the box's PreviewKeyDown and from the context menu's PreviewKeyUp.
        /// TrackEditing runs for every key, matched or not. The control test is a bit mask, so
        /// Ctrl+Shift+A still counts as Ctrl+A. Delete, Return and Space ignore modifiers. Handled
        /// = true stops the RichTextBox's own handling of these keys.
        /// </summary>
        private void HandleContextMenu(object sender, KeyEventArgs e)
        {
            Analytics.TrackEditing();

            ContextMenu contextMenu = sender as ContextMenu;

            if (contextMenu == null)
            {
                RichTextBox richTextBox = sender as RichTextBox;

                if (richTextBox != null)
                {
                    contextMenu = richTextBox.ContextMenu;

                    // Copies the box's DataContext to the menu when the menu has none, so
                    // GetSpeechEvent can find the item.
                    if (contextMenu != null && richTextBox.ContextMenu.DataContext == null)
                    {
                        richTextBox.ContextMenu.DataContext = richTextBox.DataContext;
                    }
                }
            }

            if (contextMenu == null)
            {
                return;
            }

            if (e.Key == Key.Delete)
            {
                MenuItemDelete_OnClick(contextMenu, e);
                e.Handled = true;
            }
            else if (e.Key == Key.Return)
            {
                MenuItemSplit_OnClick(contextMenu, e);
                e.Handled = true;
            }
            else if ((e.Key == Key.A) && ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control))
            {
                MenuItemSelectAll_OnClick(contextMenu, e);
                e.Handled = true;
            }
            else if ((e.Key == Key.X) && ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control))
            {
                MenuItemCut_OnClick(contextMenu, e);
                e.Handled = true;
            }
            else if ((e.Key == Key.C) && ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control))
            {
                MenuItemCopy_OnClick(contextMenu, e);
                e.Handled = true;
            }
            else if ((e.Key == Key.V) && ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control))
            {
                MenuItemPaste_OnClick(contextMenu, e);
                e.Handled = true;
            }
            else if (e.Key == Key.Space)
            {
                MenuItemPlay_OnClick(contextMenu, e);
                e.Handled = true;
            }
            else
            {
                e.Handled = false;
            }
        }

        /// <summary>
        /// Decides which keys skip SetSelection. The key list must match HandleContextMenu: a key
        /// handled there but missing here never reaches it from the box.
        /// </summary>
        private bool IsContextMenuAction(object sender, KeyEventArgs e)
        {
            ContextMenu contextMenu = sender as ContextMenu;

            if (contextMenu == null)
            {
                RichTextBox richTextBox = sender as RichTextBox;

                if (richTextBox != null)
                {
                    contextMenu = richTextBox.ContextMenu;

                    if (contextMenu != null && richTextBox.ContextMenu.DataContext == null)
                    {
                        richTextBox.ContextMenu.DataContext = richTextBox.DataContext;
                    }
                }
            }

            if (contextMenu == null)
            {
                return false;
            }

            // A bare left Control is routed to HandleContextMenu, which marks it unhandled. This
            // keeps it from calling SetSelection and clearing the selection before a shortcut.
            // RightCtrl is not listed and goes to SetSelection like any other key.
            if (e.Key == Key.LeftCtrl)
            {
                return true;
            }
            else if (e.Key == Key.Delete)
            {
                return true;
            }
            else if (e.Key == Key.Return)
            {
                return true;
            }
            else if ((e.Key == Key.A) && ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control))
            {
                return true;
            }
            else if ((e.Key == Key.X) && ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control))
            {
                return true;
            }
            else if ((e.Key == Key.C) && ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control))
            {
                return true;
            }
            else if ((e.Key == Key.V) && ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control))
            {
                return true;
            }
            else if (e.Key == Key.Space)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
