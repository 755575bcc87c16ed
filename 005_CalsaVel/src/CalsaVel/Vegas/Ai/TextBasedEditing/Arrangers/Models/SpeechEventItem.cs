using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using CalsaVel.Vegas.Ai.TextBasedEditing.Core;
using CalsaVel.Vegas.Ai.TextBasedEditing.Models;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers.Models
{
    /// <summary>
    /// Represents a speech recognition event containing words, timing, and track information.
    /// Implements INotifyPropertyChanged for data binding in the UI.
    /// </summary>
    [Serializable]
    public class SpeechEventItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Controls whether to show word names in the UI.
        /// </summary>
        private bool _showNames = true;

        /// <summary>
        /// Controls whether to show timecodes in the UI.
        /// </summary>
        private bool _showTimecodes = true;

        /// <summary>
        /// The file name of the speech recording.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Unique identifier for this speech event.
        /// </summary>
        public string EventID { get; set; }

        /// <summary>
        /// The track number containing this event.
        /// </summary>
        public int TrackNr { get; set; }

        /// <summary>
        /// The color associated with this event's track.
        /// </summary>
        public System.Windows.Media.SolidColorBrush TrackColor { get; set; }

        /// <summary>
        /// In point of the event within the source media.
        /// </summary>
        public TimeCode InPoint { get; set; }

        /// <summary>
        /// Out point of the event within the source media.
        /// </summary>
        public TimeCode OutPoint { get; set; }

        /// <summary>
        /// Offset position of the event on the timeline.
        /// </summary>
        public TimeCode Offset { get; set; }

        /// <summary>
        /// Collection of words in this speech event with their individual timing and properties.
        /// </summary>
        public ObservableCollection<EventWordItem> EventWordList { get; set; }

        /// <summary>
        /// Gets or sets whether to show word names in the UI.
        /// </summary>
        public bool ShowNames
        {
            get => _showNames;
            set
            {
                if (_showNames != value)
                {
                    _showNames = value;
                    OnPropertyChanged(nameof(ShowNames));
                }
            }
        }

        /// <summary>
        /// Gets or sets whether to show timecodes in the UI.
        /// </summary>
        public bool ShowTimecodes
        {
            get => _showTimecodes;
            set
            {
                if (value != _showTimecodes)
                {
                    _showTimecodes = value;
                    OnPropertyChanged(nameof(ShowTimecodes));
                }
            }
        }

        /// <summary>
        /// Event raised when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the PropertyChanged event.
        /// </summary>
        /// <param name="propertyName">Name of the property that changed</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
