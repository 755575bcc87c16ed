/*
 * Models one transcribed word or pause with its start, length and end. WordItemBase is a plain
 * serializable record, and WordItem copies it through a constructor. WordItem adds PropertyChanged
 * notification for the text and for the IsSearching, IsFound and ToReplace flags, each raised only
 * on an actual change. WordItem orders by WordStartTime, so a list of words sorts into timeline
 * order.
 */
using CalsaVel.Vegas.Ai.TextBasedEditing.Core;
using System;
using System.ComponentModel;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers.Models
{
    [Serializable]
    public class WordItemBase
    {
        public WordItemBase()
        { }

        public WordItemBase(string word, bool isPause, TimeCode wordLength, TimeCode wordStartTime)
        {
            Word = word;
            IsPause = isPause;
            WordLength = wordLength;
            WordStartTime = wordStartTime;
            // The end is derived once from start and length, e.g. start 1.2s plus length 0.3s
            // gives 1.5s; later changes to either value do not update it.
            WordEndTime = wordStartTime + WordLength;
        }

        public string Word { get; set; }
        public bool IsPause { get; set; }
        public TimeCode WordLength { get; set; }
        public TimeCode WordStartTime { get; set; }
        public TimeCode WordEndTime { get; set; }
    }

    /// <summary>
    /// WordItem class is defined for saving the number of words. 
    /// Structure: For each word we need the word itself and if it's a word or a pause and their lenghts and start time.
    /// </summary>
    public class WordItem : IComparable<WordItem>, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Initialized to empty so Word is not null after the parameterless constructor.
        /// </summary>
        private string _word = string.Empty;
        private bool _isSearching;
        private bool _isFound;
        private bool _toReplace;
        
        public WordItem()
        { }

        /// <summary>
        /// Copies every field, including the stored end time, which is not recomputed; a null
        /// argument throws NullReferenceException.
        /// </summary>
        public WordItem(WordItemBase word)
        {
            Word = word.Word;
            IsPause = word.IsPause;
            WordLength = word.WordLength;
            WordStartTime = word.WordStartTime;
            WordEndTime = word.WordEndTime;
        }

        public WordItem(string word, bool isPause, TimeCode wordLength, TimeCode wordStartTime)
        {
            Word = word;
            IsPause = isPause;
            WordLength = wordLength;
            WordStartTime = wordStartTime;
            WordEndTime = wordStartTime + WordLength;
        }

        /// <summary>
        /// Sets only the text; all times keep their default values.
        /// </summary>
        public WordItem(string word)
        {
            Word = word;
        }

        public string Word { 
            get
            {
                return _word;
            }
            set
            {
                if (value != _word)
                {
                    _word = value;
                    OnPropertyChanged("Word");
                }
            }
        } 
        /// <summary>
        /// These timing fields raise no change notification.
        /// </summary>
        public bool IsPause { get; set; }
        public TimeCode WordLength { get; set; }
        public TimeCode WordStartTime { get; set; }
        public TimeCode WordEndTime { get; set; }
        public bool IsSearching { get 
            { 
                return _isSearching;
            }
            set
            {
                if(value != _isSearching)
                {
                    _isSearching = value;
                    OnPropertyChanged("IsSearching");
                }
            }
        }

        public bool IsFound
        {
            get
            {
                return _isFound;
            }
            set
            {
                if (value != _isFound)
                {
                    _isFound = value;
                    OnPropertyChanged("IsFound");
                }
            }
        }

        public bool ToReplace
        {
            get
            {
                return _toReplace;
            }
            set
            {
                if (value != _toReplace)
                {
                    _toReplace = value;
                    OnPropertyChanged("ToReplace");
                }
            }
        }

        /// <summary>
        /// Any instance sorts after null. Otherwise the result is the start-time comparison, so two
        /// words with equal starts compare as equal regardless of their text or length.
        /// </summary>
        public int CompareTo(WordItem other)
        {
            if (other == null)
                return 1;

            return this.WordStartTime.CompareTo(other.WordStartTime);
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
