using System;
using System.ComponentModel;
using CalsaVel.Vegas.Ai.TextBasedEditing.Core;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers.Models
{
    /// <summary>
    /// Represents a single word within a speech event, including its position and selection status.
    /// Implements INotifyPropertyChanged for data binding in the UI.
    /// </summary>
    [Serializable]
    public class EventWordItem : INotifyPropertyChanged, IComparable<EventWordItem>
    {
        private bool _isSelected;
        private bool _isFirstSelectedItem;
        private bool _isLastSelectedItem;

        /// <summary>
        /// The underlying Word object.
        /// </summary>
        public WordItem Word { get; set; }

        /// <summary>
        /// Duration of the word as a timecode.
        /// </summary>
        public TimeCode WordLength { get; set; }

        /// <summary>
        /// Start time of the word as a timecode.
        /// </summary>
        public TimeCode WordStartTime { get; set; }

        /// <summary>
        /// End time of the word as a timecode.
        /// </summary>
        public TimeCode WordEndTime { get; set; }

        /// <summary>
        /// Indicates whether this word is a half-word.
        /// </summary>
        public bool IsHalfWord { get; set; }

        /// <summary>
        /// Visibility control for pause indicators.
        /// </summary>
        private bool _isPauseVisible = true;

        /// <summary>
        /// Indicates whether this word is currently selected in the UI.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        /// <summary>
        /// Controls whether pause indicators are visible for this word.
        /// </summary>
        public bool IsPauseVisible
        {
            get => _isPauseVisible;
            set
            {
                if (value != _isPauseVisible)
                {
                    _isPauseVisible = value;
                    OnPropertyChanged(nameof(IsPauseVisible));
                }
            }
        }

        /// <summary>
        /// Indicates whether this word is the first in a selection range.
        /// </summary>
        public bool IsFirstSelectedItem
        {
            get => _isFirstSelectedItem;
            set
            {
                if (value != _isFirstSelectedItem)
                {
                    _isFirstSelectedItem = value;
                    OnPropertyChanged(nameof(IsFirstSelectedItem));
                }
            }
        }

        /// <summary>
        /// Indicates whether this word is the last in a selection range.
        /// </summary>
        public bool IsLastSelectedItem
        {
            get => _isLastSelectedItem;
            set
            {
                if (value != _isLastSelectedItem)
                {
                    _isLastSelectedItem = value;
                    OnPropertyChanged(nameof(IsLastSelectedItem));
                }
            }
        }

        /// <summary>
        /// Compares this word with another (used for sorting).
        /// Words with the same text are ordered by start time; otherwise words are ordered by text.
        /// </summary>
        public int CompareTo(EventWordItem other)
        {
            if (other == null)
                return 1;

            if (Word.Word == other.Word.Word)
                return WordStartTime.CompareTo(other.WordStartTime);

            return string.CompareOrdinal(Word.Word, other.Word.Word);
        }

        /// <summary>
        /// Event raised when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the PropertyChanged event.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
