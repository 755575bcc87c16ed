/*
 * A text field that shows a placeholder while empty and a clear button while it has text, both
 * driven by HasText. The text box updates Text on every keystroke, and the constructor's handler
 * turns each real change into a HasText notification and a TextChanged call.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CalsaVel.Vegas.VegasControls.TabTreePageContent
{
    public partial class TextBoxContent : UserControl, INotifyPropertyChanged
    {
        private string _text;
        private string _placeholder;

        #region Properties

        public string Text { get => _text; set => SetAndNotifyProperty(ref _text, value); }

        public string Placeholder { get => _placeholder; set => SetAndNotifyProperty(ref _placeholder, value); }

        public bool HasText => !string.IsNullOrEmpty(Text);
        #endregion

        #region Constructor

        public TextBoxContent()
        {
            // HasText is computed and never raised on its own, so this handler raises it for the
            // markup triggers.
            PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == nameof(Text))
                {
                    NotifyPropertyChanged(nameof(HasText));
                    TextChanged?.Invoke(Text);
                }
            };
            InitializeComponent();
        }
        #endregion

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Invoked when the Text changed, with the new text.
        /// </summary>
        public event System.Action<string> TextChanged;

        #endregion

        #region Functions

        private void SetAndNotifyProperty<T>(ref T prop, T value, [CallerMemberName] string propertyName = "")
        {
            // Setting an equal value raises no events, but null to empty still counts as a change.
            if (!EqualityComparer<T>.Default.Equals(prop, value))
            {
                prop = value;
                NotifyPropertyChanged(propertyName);
            }
        }
        private void ResetTextButton_Click(object sender, RoutedEventArgs e)
        {
            // Going through the property fires TextChanged with the empty string.
            Text = string.Empty;
            SearchTextBox.Focus();
        }

        private void SearchTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Tab && (Keyboard.Modifiers & ModifierKeys.Shift) == 0) || e.Key == Key.Down)
            {
                // Marking the key as handled stops the TextBox from also acting on it.
                if (ResetTextButton.Focus())
                    e.Handled = true;
            }
        }

        #endregion
    }
}
