using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using log4net;
using CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers;
using CalsaVel.Vegas.Ai.TextBasedEditing.Core;
using CalsaVel.Vegas.Ai.TextBasedEditing.Models;
using CalsaVel.Vegas.Ai.TextBasedEditing.Utilities;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Services
{
    /// <summary>
    /// Service class for managing transcription data persistence in Vegas Pro.
    /// Supports both timeline event level and media-specific storage using Vegas Pro's CustomData API.
    /// Provides unified interface for CRUD operations on transcription data.
    /// </summary>
    public class TranscriptionDataService
    {
        private readonly ErrorNotificationService _notificationService;

        public TranscriptionDataService()
        {
            _notificationService = ErrorNotificationService.Instance;
        }
        private static readonly ILog Logger = LogManager.GetLogger(typeof(TranscriptionDataService));

        // Unique identifier for transcription data storage
        private static readonly Guid TranscriptionDataGuid = new Guid("bfb92e97-1998-426c-9978-83927bf1212a");

        /// <summary>
        /// Saves transcription data to the appropriate location based on the transcription level.
        /// Event-level transcriptions are stored on TrackEvent.CustomData, 
        /// media-level transcriptions are stored on Media.CustomData.
        /// This decision is based on TranscriptionEvent.SourceType property.
        /// </summary>
        /// <param name="trackEvent">The Vegas Pro track event to save data to</param>
        /// <param name="transcriptionEvent">Transcription event containing words and metadata</param>
        /// <exception cref="ArgumentNullException">Thrown when trackEvent or transcriptionEvent is null</exception>
        /// <exception cref="InvalidOperationException">Thrown when saving fails</exception>
        public void SaveTranscription(TrackEvent trackEvent, TranscriptionEvent transcriptionEvent)
        {
            try
            {
                // Validate parameters
                if (trackEvent == null)
                    throw new ArgumentNullException(nameof(trackEvent), "Track event cannot be null");

                if (transcriptionEvent == null)
                    throw new ArgumentNullException(nameof(transcriptionEvent), "Transcription event cannot be null");

                if (trackEvent.ActiveTake == null)
                {
                    string msg = "ActiveTake is null, cannot save transcription";
                    Logger.Warn(msg);
                    _notificationService.LogWarning("Cannot save transcription", "Active take is missing");
                    throw new InvalidOperationException(msg);
                }

                // Determine save location based on transcription level
                switch (transcriptionEvent.SourceType)
                {
                    case MediaSourceType.MediaTotal:
                        SaveToMedia(trackEvent.ActiveTake.Media, transcriptionEvent.Words);
                        _notificationService.LogInfo("Transcription saved to media file", null);
                        break;

                    case MediaSourceType.TimelineEvent:
                        SaveToTrackEvent(trackEvent, transcriptionEvent.Words);
                        _notificationService.LogInfo("Transcription saved to timeline event", null);
                        break;

                    default:
                        string errorMsg = $"Unknown source type: {transcriptionEvent.SourceType}";
                        Logger.Error(errorMsg);
                        _notificationService.LogError("Invalid source type", null, errorMsg);
                        throw new InvalidOperationException(errorMsg);
                }
            }
            catch (ArgumentNullException ex)
            {
                Logger.Error("Argument null in SaveTranscription: " + ex.Message, ex);
                _notificationService.LogError("Failed to save transcription", ex);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Error("Error saving transcription: " + ex.Message, ex);
                _notificationService.LogError("Failed to save transcription", ex);
                throw new InvalidOperationException("Failed to save transcription data", ex);
            }
        }

        /// <summary>
        /// Loads transcription data from the appropriate location.
        /// First checks media-level transcription, then falls back to event-level transcription.
        /// Returns null if no transcription data is found.
        /// </summary>
        /// <param name="trackEvent">The Vegas Pro track event to load data from</param>
        /// <returns>List of words with transcription data, or null if none found</returns>
        /// <exception cref="InvalidOperationException">Thrown when loading fails</exception>
        public ObservableCollection<Word> LoadTranscription(TrackEvent trackEvent)
        {
            bool isEventLevel;
            return LoadTranscription(trackEvent, out isEventLevel);
        }

        /// <summary>
        /// Loads transcription data from the appropriate location and determines its level.
        /// First checks media-level transcription, then falls back to event-level transcription.
        /// Returns null if no transcription data is found.
        /// </summary>
        /// <param name="trackEvent">The Vegas Pro track event to load data from</param>
        /// <param name="isEventLevel">True if the loaded transcription is at event level, false if media level</param>
        /// <returns>List of words with transcription data, or null if none found</returns>
        /// <exception cref="InvalidOperationException">Thrown when loading fails</exception>
        public ObservableCollection<Word> LoadTranscription(TrackEvent trackEvent, out bool isEventLevel)
        {
            isEventLevel = false;

            try
            {
                if (trackEvent?.ActiveTake == null)
                {
                    Logger.Debug("LoadTranscription: TrackEvent or ActiveTake is null");
                    return null;
                }

                // First try to load from media (embedded media transcription)
                ObservableCollection<Word> result = LoadFromMedia(trackEvent.ActiveTake.Media);

                // If no media transcription found, try event-level
                if (result == null || result.Count == 0)
                {
                    result = LoadFromTrackEvent(trackEvent);
                    isEventLevel = result != null && result.Count > 0;
                }

                if (result != null && result.Count > 0)
                {
                    Logger.Info($"Loaded {result.Count} words from {(isEventLevel ? "event" : "media")}");
                }

                return result;
            }
            catch (Exception ex)
            {
                Logger.Error("Error loading transcription: " + ex.Message, ex);
                _notificationService.LogError("Failed to load transcription", ex);
                throw new InvalidOperationException("Failed to load transcription data", ex);
            }
        }

        /// <summary>
        /// Checks if the provided transcription is event-level analysis.
        /// This determines where transcription belongs logically (timeline event vs media file).
        /// </summary>
        /// <param name="trackEvent">The track event containing the transcription</param>
        /// <returns>True if event-level, false if media-level or no transcription</returns>
        public bool IsEventLevelAnalysis(TrackEvent trackEvent)
        {
            try
            {
                bool isEventLevel;
                // Use the existing method that already returns the level
                LoadTranscription(trackEvent, out isEventLevel);
                return isEventLevel;
            }
            catch (Exception ex)
            {
                Logger.Error("Error checking event level analysis: " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Deletes transcription data from both track event and media levels.
        /// Useful for clearing transcription data when needed.
        /// </summary>
        /// <param name="trackEvent">The Vegas Pro track event to clear transcription from</param>
        /// <exception cref="InvalidOperationException">Thrown when deletion fails</exception>
        public void DeleteTranscription(TrackEvent trackEvent)
        {
            try
            {
                if (trackEvent == null)
                {
                    Logger.Warn("DeleteTranscription: TrackEvent is null");
                    return;
                }

                using (TbeUndo.Begin(TbeUndo.ProjectOf(trackEvent), ArrangersUserControl.LRZ("Undo.Message.Reset")))
                {
                    trackEvent?.CustomData?.DeleteData(TranscriptionDataGuid);
                    trackEvent?.ActiveTake?.Media?.CustomData?.DeleteData(TranscriptionDataGuid);
                }

                _notificationService.LogInfo("Transcription data deleted successfully", null);
            }
            catch (Exception ex)
            {
                Logger.Error("Error deleting transcription: " + ex.Message, ex);
                _notificationService.LogError("Failed to delete transcription", ex);
                throw new InvalidOperationException("Failed to delete transcription data", ex);
            }
        }

        #region Private Helper Methods

        /// <summary>
        /// Saves words to the track event's CustomData
        /// </summary>
        private void SaveToTrackEvent(TrackEvent trackEvent, ObservableCollection<Word> words)
        {
            try
            {
                if (trackEvent == null || words == null)
                {
                    Logger.Warn("SaveToTrackEvent: TrackEvent or words is null");
                    return;
                }

                using (TbeUndo.Begin(TbeUndo.ProjectOf(trackEvent), ArrangersUserControl.LRZ("Undo.Message.Set")))
                {
                    // Convert Word objects to serializable format
                    var serializableWords = ConvertToSerializable(words);
                    trackEvent.CustomData.SetObject(TranscriptionDataGuid, serializableWords);

                    Logger.Info($"Saved {words.Count} words to track event");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error saving to track event: " + ex.Message, ex);
                throw new InvalidOperationException("Failed to save data to track event", ex);
            }
        }

        /// <summary>
        /// Saves words to the media's CustomData
        /// </summary>
        private void SaveToMedia(Media media, ObservableCollection<Word> words)
        {
            try
            {
                if (media == null || words == null)
                {
                    Logger.Warn("SaveToMedia: Media or words is null");
                    return;
                }

                using (TbeUndo.Begin(TbeUndo.ProjectOf(media), ArrangersUserControl.LRZ("Undo.Message.Set")))
                {
                    // Convert Word objects to serializable format
                    var serializableWords = ConvertToSerializable(words);
                    media.CustomData.SetObject(TranscriptionDataGuid, serializableWords);

                    Logger.Info($"Saved {words.Count} words to media");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error saving to media: " + ex.Message, ex);
                throw new InvalidOperationException("Failed to save data to media", ex);
            }
        }

        /// <summary>
        /// Loads words from the track event's CustomData
        /// </summary>
        private ObservableCollection<Word> LoadFromTrackEvent(TrackEvent trackEvent)
        {
            try
            {
                if (trackEvent == null)
                    return null;

                var serializableWords = trackEvent.CustomData.GetObject(TranscriptionDataGuid) as ObservableCollection<SerializableWord>;
                return ConvertFromSerializable(serializableWords);
            }
            catch (Exception ex)
            {
                Logger.Error("Error loading from track event: " + ex.Message, ex);
                return null;
            }
        }

        /// <summary>
        /// Loads words from the media's CustomData
        /// </summary>
        private ObservableCollection<Word> LoadFromMedia(Media media)
        {
            try
            {
                if (media == null)
                    return null;

                var serializableWords = media.CustomData.GetObject(TranscriptionDataGuid) as ObservableCollection<SerializableWord>;
                return ConvertFromSerializable(serializableWords);
            }
            catch (Exception ex)
            {
                Logger.Error("Error loading from media: " + ex.Message, ex);
                return null;
            }
        }

        /// <summary>
        /// Converts Word objects to serializable format for storage
        /// </summary>
        private ObservableCollection<SerializableWord> ConvertToSerializable(ObservableCollection<Word> words)
        {
            try
            {
                if (words == null)
                    return null;

                var serializableWords = new ObservableCollection<SerializableWord>();

                foreach (var word in words)
                {
                    serializableWords.Add(new SerializableWord
                    {
                        Text = word.Text,
                        IsPause = word.IsPause,
                        StartTime = word.StartTime,
                        Length = word.Length,
                        EndTime = word.EndTime
                    });
                }

                return serializableWords;
            }
            catch (Exception ex)
            {
                Logger.Error("Error converting to serializable: " + ex.Message, ex);
                throw new InvalidOperationException("Failed to convert words to serializable format", ex);
            }
        }

        /// <summary>
        /// Converts serialized data back to Word objects
        /// </summary>
        private ObservableCollection<Word> ConvertFromSerializable(ObservableCollection<SerializableWord> data)
        {
            try
            {
                if (data == null)
                    return null;

                var words = new ObservableCollection<Word>();

                foreach (var serializableWord in data)
                {
                    words.Add(new Word(serializableWord.Text, serializableWord.IsPause,
                                     serializableWord.StartTime, serializableWord.Length)
                    {
                        EndTime = serializableWord.EndTime
                    });
                }

                return words;
            }
            catch (Exception ex)
            {
                Logger.Error("Error converting from serializable: " + ex.Message, ex);
                throw new InvalidOperationException("Failed to convert from serializable format", ex);
            }
        }

        /// <summary>
        /// Serializable version of Word for CustomData storage
        /// </summary>
        [Serializable]
        private class SerializableWord
        {
            public string Text { get; set; }
            public bool IsPause { get; set; }
            public TimeCode StartTime { get; set; }
            public TimeCode Length { get; set; }
            public TimeCode EndTime { get; set; }
        }

        #endregion
    }
}
