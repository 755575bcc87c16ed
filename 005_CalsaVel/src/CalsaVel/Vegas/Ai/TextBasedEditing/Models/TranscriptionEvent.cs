/*
 * Holds the transcript of one timeline event: its host event id, file, track, time span and
 * recognized words. AnalysisState, Words, IsEnabled and IsExpanded raise PropertyChanged only when
 * the assigned value differs, so bound views refresh on real changes. The other properties are
 * plain auto-properties that raise nothing. A new instance starts with an empty word list, in the
 * NotAnalyzed state, and enabled.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CalsaVel.Vegas.Ai.TextBasedEditing.Core;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Models
{
    /// <summary>
    /// Transcription event for an audio file
    /// </summary>
    public class TranscriptionEvent : INotifyPropertyChanged
    {
        // Basic properties
        public long EventId { get; set; } // VEGAS Event ID for reliable lookup

        public string FileName { get; set; } // File name
        
        private AnalysisState _analysisState;
        public AnalysisState AnalysisState 
        { 
            get { return _analysisState; } 
            set 
            { 
                // Skipping equal values keeps a repeated assignment from raising a redundant
                // notification.
                if (_analysisState != value) 
                { 
                    _analysisState = value; 
                    OnPropertyChanged(nameof(AnalysisState)); 
                } 
            } 
        } // Analysis state

        private ObservableCollection<Word> _words;
        /// <summary>
        /// Only replacing the whole collection raises Words here; adding or removing items is
        /// reported by the ObservableCollection's own CollectionChanged.
        /// </summary>
        public ObservableCollection<Word> Words 
        { 
            get { return _words; } 
            set 
            { 
                if (_words != value) 
                { 
                    _words = value; 
                    OnPropertyChanged(nameof(Words)); 
                } 
            } 
        }

        /// <summary>
        /// Changing StartTime, EndTime or TrackIndex after binding raises no PropertyChanged, so a
        /// bound view keeps the old value until something else refreshes it.
        /// </summary>
        public TimeCode StartTime { get; set; } // Start time

        public TimeCode EndTime { get; set; } // End time
        
        public int TrackIndex { get; set; } // Track index
        
        private bool _isEnabled;
        public bool IsEnabled 
        { 
            get { return _isEnabled; } 
            set 
            { 
                if (_isEnabled != value) 
                { 
                    _isEnabled = value; 
                    OnPropertyChanged(nameof(IsEnabled)); 
                } 
            } 
        } // Whether included in analysis
        
        /// <summary>
        /// Set independently of AnalysisState; nothing in this class keeps the two in step.
        /// </summary>
        public bool IsFullyAnalyzed { get; set; } // Whether fully analyzed

        /// <summary>
        /// Gets or sets the source media type (Audio or Video)
        /// </summary>
        public MediaSourceType SourceType { get; set; }

        // Properties for preserving sort state
        public long SortablePosition { get; set; }
        
        private bool _isExpanded;
        public bool IsExpanded 
        { 
            get { return _isExpanded; } 
            set 
            { 
                if (_isExpanded != value) 
                { 
                    _isExpanded = value; 
                    OnPropertyChanged(nameof(IsExpanded)); 
                } 
            } 
        }

        /// <summary>
        /// Basic constructor
        /// </summary>
        public TranscriptionEvent()
        {
            // Fields are written directly, so construction raises no PropertyChanged.
            _words = new ObservableCollection<Word>();
            _analysisState = AnalysisState.NotAnalyzed;
            _isEnabled = true;
        }

        // INotifyPropertyChanged implementation
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // With no subscribers, the null-conditional call does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
