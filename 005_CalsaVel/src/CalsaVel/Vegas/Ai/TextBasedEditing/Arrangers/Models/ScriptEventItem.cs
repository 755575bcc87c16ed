/*
 * Holds the state of one script element: its analysis state, word list, timeline position, track
 * index, source file name, and flags for enabled and expanded display. AnalyzationState, WordList,
 * IsEnabled and IsOpen raise PropertyChanged, and only when the new value differs from the stored
 * one. All other properties are plain auto-properties, so bindings on them are not told of
 * changes.
 */
using CalsaVel.Vegas.Ai.TextBasedEditing.Core;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers.Models
{
    /// <summary>
    /// Script event item class defines the structure for the  script data format to hold the data for one script element.
    /// Structure: Every script has a filepath to detect if several script elements exist. 
    /// The analytic state gives us information about the script element analytic state.
    /// </summary>
    public class ScriptEventItem : INotifyPropertyChanged
    {
        private AnalyzationState _analyzationState;

        public event PropertyChangedEventHandler PropertyChanged;

        public AnalyzationState AnalyzationState 
        {
            get 
            { 
                return _analyzationState; 
            }
            set 
            { 
                if(_analyzationState != value)
                {
                    _analyzationState = value;
                    OnPropertyChanged("AnalyzationState");
                } 
            }
        }

        /// <summary>
        /// Starts as an empty collection, so WordList is not null unless a caller assigns null.
        /// </summary>
        private ObservableCollection<WordItem> _wordList = new ObservableCollection<WordItem>();
        public ObservableCollection<WordItem> WordList 
        { 
            get
            {
                return _wordList;
            }
            set
            {
                // Compared by reference: assigning a new collection notifies, while adding or
                // removing words in the existing one raises only the collection's own
                // CollectionChanged, not this event.
                if(_wordList != value)
                {
                    _wordList = value;
                    OnPropertyChanged("WordList");
                }
            }
        }
        public long EventID { get; set; }
        public TimeCode End { get; set; }
        public TimeCode Start { get; set; }
        public int TrackIndex { get; set; }
        /// <summary>
        /// A new item is enabled and open by default.
        /// </summary>
        private bool _isEnabled = true;
        public bool IsEnabled
        {
            get
            {
                return _isEnabled;
            }
            set 
            {
                if (_isEnabled != value)
                {
                    _isEnabled = value;
                    OnPropertyChanged("IsEnabled");
                }
            }
        }
        public string FileName { get; set; }
        public bool IsFullAnalyzed { get; set; }
        public ScriptEventType CurrentEventType { get; set; }
        public long SortableStart { get; set; }

        private bool _isOpen = true;
        public bool IsOpen
        {
            get => _isOpen;
            set
            {
                if (value != _isOpen)
                {
                    _isOpen = value;
                    OnPropertyChanged("IsOpen");
                }
            }
        }

        /// <summary>
        /// Virtual so derived types can extend it; the null-conditional call does nothing when no
        /// handler is attached.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
