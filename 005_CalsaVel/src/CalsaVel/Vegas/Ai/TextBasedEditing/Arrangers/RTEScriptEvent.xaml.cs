/*
 * Shows an event's words as a wrapping paragraph in a RichTextBox and lets the user retype one
 * word in place. Setting ItemsSource rebuilds the paragraph. A mouse-down binds the overlay
 * TextBox to the clicked word and, on a double-click, places it over that word. Key and focus
 * handlers then close the editor, and CommitWordEdit writes a changed word to the stored event.
 * _currentWord and _editedWord carry the pre-edit text and the target word from opening the editor
 * to committing it.
 */
using CalsaVel.Vegas.Ai.TextBasedEditing.Utilities;
using Google.Protobuf;
using Grpc.Core;
using CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers.Models;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Eventing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers
{
    /// <summary>
    /// Interaction logic for RTEScriptEvent.xaml
    /// </summary>
    public partial class RTEScriptEvent
    {
        public static readonly DependencyProperty ItemsSourceProperty =
                   DependencyProperty.Register("ItemsSource", typeof(IEnumerable),
                   typeof(RTEScriptEvent), new PropertyMetadata(OnItemsSourcePropertyChanged));

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        private static void OnItemsSourcePropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is RTEScriptEvent timelineScriptEvent)
                timelineScriptEvent.OnItemsSourceChanged((IEnumerable)e.OldValue, (IEnumerable)e.NewValue);
        }

        /// <summary>
        /// Only a non-null source rebuilds the paragraph; null leaves the current words shown.
        /// Every element must be a WordItem or the foreach cast throws. Pauses are
        /// skipped. Each word Run gets its item as DataContext and the RunStyle binding, then a
        /// separate space Run with no word behind it.
        /// </summary>
        private void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            if (newValue != null)
            {
                WordWrapParagraph.Inlines.Clear();
                foreach (WordItem item in newValue)
                {
                    if (!item.IsPause)
                    {
                        var run = new Run();
                        run.DataContext = item;
                        run.Style = this.Resources["RunStyle"] as Style;

                        WordWrapParagraph.Inlines.Add(run);

                        var space = new Run();
                        space.Text = " ";
                        WordWrapParagraph.Inlines.Add(space);
                    }
                }
            }
        }

        public RTEScriptEvent()
        {
            InitializeComponent();
        }

        private void RichBox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var richBox = sender as RichTextBox;
            var editGrid = TextEditGrid;
            var textEdit = TextEditor;

            // An editor still open from an earlier word is committed before it is rebound below,
            // so that edit goes to its own word.
            if (textEdit is { Visibility: Visibility.Visible })
            {
                TbeUndo.Run("RTEScriptEvent.RichBox_MouseDown (commit)", () => CommitWordEdit(textEdit));
            }

            if (richBox?.Selection.Start.Parent is not Run run || textEdit is null ||
                editGrid is null) { return; }

            // Any click on a word rebinds the editor two-way to that word. A click on a space Run
            // keeps the previous binding.
            if (run.DataContext is WordItem word)
            {
                textEdit.DataContext = word;
                var textBinding = new Binding("Word") { Source = textEdit.DataContext, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.Explicit };
                BindingOperations.SetBinding(textEdit, TextBox.TextProperty, textBinding);
            }
            
            if (e.ClickCount == 2 && run.DataContext is WordItem)
            {
                var start = run.ContentStart.GetCharacterRect(LogicalDirection.Forward); //start of selection
                var end = run.ContentEnd.GetCharacterRect(LogicalDirection.Forward); //end of selection

                // The pre-edit text is restored on Escape or blank input, and the commit compares
                // against it to detect no change.
                _currentWord = textEdit.Text;
                _editedWord = textEdit.DataContext as WordItem;
                textEdit.Visibility = Visibility.Visible;
                
                // The editor sits 10 left of and 6 above the word's start and is 16 wider than the
                // word. A word from X 100 to 140 gives Left 90 and MinWidth 56.
                Canvas.SetLeft(editGrid, start.X - 10);
                Canvas.SetTop(editGrid, start.Y - 6);
                textEdit.MinWidth = (end.X - start.X) + 16;
                textEdit.Focus();
                textEdit.SelectAll();
                // Marking the double-click handled stops the RichTextBox from processing it
                // further.
                e.Handled = true;
            }
        }

        private string _currentWord;
        private WordItem _editedWord;

        private void TextEditor_KeyDown(object sender, KeyEventArgs e)
        {
            // Return keeps the typed text unless it is blank, while Escape always restores the
            // pre-edit text. Both only hide the editor and do not touch the stored word.
            if (e.Key == Key.Return)
            {
                if (string.IsNullOrWhiteSpace((sender as TextBox)!.Text))
                {
                    (sender as TextBox)!.Text = _currentWord;
                }
                (sender as TextBox)!.Visibility = Visibility.Collapsed;
            }

            if (e.Key == Key.Escape)
            {
                (sender as TextBox)!.Text = _currentWord;
                (sender as TextBox)!.Visibility = Visibility.Collapsed;
            }
        }

        private void TextEditor_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox textBox)
            {
                return;
            }

            // Blank input falls back to the pre-edit text, which the commit then treats as
            // unchanged.
            if (string.IsNullOrWhiteSpace(textBox.Text))
            {
                textBox.Text = _currentWord;
            }
            textBox.Visibility = Visibility.Collapsed;

            TbeUndo.Run("RTEScriptEvent.TextEditor_LostFocus", () => CommitWordEdit(textBox));
        }

        private void CommitWordEdit(TextBox textBox)
        {
            // Clearing _editedWord first lets only the first of repeated commits for one edit
            // proceed. It stops if the editor is now bound to another word, if the text is blank
            // or unchanged, or if no event matches the ScriptEventItem ID. item.Word changes only
            // when UpdateStoredWord succeeds.
            var item = _editedWord;
            var oldWord = _currentWord;
            _editedWord = null;

            if (textBox is null || item is null || !ReferenceEquals(textBox.DataContext, item))
                return;

            var text = textBox.Text;
            if (string.IsNullOrWhiteSpace(text) || text == oldWord) return;

            if (RichTextBox.DataContext is not ScriptEventItem data
                || ScriptEvent.GetAudioEventFromID(data.EventID) is not { } ev) return;

            if (ScriptEvent.UpdateStoredWord(ev, item, text, ArrangersUserControl.LRZ("Undo.Message.EditWord")))
                item.Word = text;
        }
    }
}
