using System;
using System.ComponentModel;
using CalsaVel.Vegas.Ai.TextBasedEditing.Core;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Models
{
    /// <summary>
    /// Word with timing information and selection state
    /// </summary>
    [Serializable]
    public class Word : INotifyPropertyChanged, IComparable<Word>
    {
        private string _text = string.Empty;
        private bool _isPause;
        private TimeCode _startTime;
        private TimeCode _length;
        private TimeCode _endTime;
        private bool _isSearchResult;
        private bool _isHighlighted;
        private bool _isMarkedForReplacement;

        /// <summary>
        /// Event raised when a property value changes
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets or sets the text of the word
        /// </summary>
        public string Text
        {
            get { return _text; }
            set
            {
                if (_text != value)
                {
                    _text = value;
                    OnPropertyChanged(nameof(Text));
                }
            }
        }

        /// <summary>
        /// Gets or sets whether this is a pause
        /// </summary>
        public bool IsPause
        {
            get { return _isPause; }
            set
            {
                if (_isPause != value)
                {
                    _isPause = value;
                    OnPropertyChanged(nameof(IsPause));
                }
            }
        }

        /// <summary>
        /// Gets or sets the start time
        /// </summary>
        public TimeCode StartTime
        {
            get { return _startTime; }
            set
            {
                if (_startTime != value)
                {
                    _startTime = value;
                    OnPropertyChanged(nameof(StartTime));
                }
            }
        }

        /// <summary>
        /// Gets or sets the length
        /// </summary>
        public TimeCode Length
        {
            get { return _length; }
            set
            {
                if (_length != value)
                {
                    _length = value;
                    OnPropertyChanged(nameof(Length));
                }
            }
        }

        /// <summary>
        /// Gets or sets the end time
        /// </summary>
        public TimeCode EndTime
        {
            get { return _endTime; }
            set
            {
                if (_endTime != value)
                {
                    _endTime = value;
                    OnPropertyChanged(nameof(EndTime));
                }
            }
        }

        /// <summary>
        /// Gets or sets whether this is a search result
        /// </summary>
        public bool IsSearchResult
        {
            get { return _isSearchResult; }
            set
            {
                if (_isSearchResult != value)
                {
                    _isSearchResult = value;
                    OnPropertyChanged(nameof(IsSearchResult));
                }
            }
        }

        /// <summary>
        /// Gets or sets whether this word is highlighted
        /// </summary>
        public bool IsHighlighted
        {
            get { return _isHighlighted; }
            set
            {
                if (_isHighlighted != value)
                {
                    _isHighlighted = value;
                    OnPropertyChanged(nameof(IsHighlighted));
                }
            }
        }

        /// <summary>
        /// Gets or sets whether this word is marked for replacement
        /// </summary>
        public bool IsMarkedForReplacement
        {
            get { return _isMarkedForReplacement; }
            set
            {
                if (_isMarkedForReplacement != value)
                {
                    _isMarkedForReplacement = value;
                    OnPropertyChanged(nameof(IsMarkedForReplacement));
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the Word class
        /// </summary>
        public Word()
        {
            // Default constructor
        }

        /// <summary>
        /// Initializes a new instance of the Word class with specified values
        /// </summary>
        public Word(string text, bool isPause, TimeCode startTime, TimeCode length)
        {
            _text = text;
            _isPause = isPause;
            _startTime = startTime;
            _length = length;
            _endTime = startTime + length;
        }

        /// <summary>
        /// Compares this word to another for sorting
        /// </summary>
        public int CompareTo(Word other)
        {
            if (other == null)
                return 1;
                
            return StartTime.CompareTo(other.StartTime);
        }

        /// <summary>
        /// Raises the PropertyChanged event
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
