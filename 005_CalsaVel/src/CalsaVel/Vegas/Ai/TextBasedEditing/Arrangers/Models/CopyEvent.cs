using CalsaVel.Vegas.Ai.TextBasedEditing.Core;
using System;
using System.Collections.ObjectModel;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers.Models
{
    /// <summary>
    /// Represents a copied event that can contain video and/or audio tracks and associated metadata.
    /// </summary>
    [Serializable]
    public class CopyEvent
    {
        /// <summary>
        /// Indicates whether this event contains video data.
        /// </summary>
        public bool HasVideo { get; set; }

        /// <summary>
        /// Indicates whether this event contains audio data.
        /// </summary>
        public bool HasAudio { get; set; }

        /// <summary>
        /// The video track number containing this event.
        /// </summary>
        public int VideoTrackNumber { get; set; }

        /// <summary>
        /// The audio track number containing this event.
        /// </summary>
        public int AudioTrackNumber { get; set; }

        /// <summary>
        /// The media associated with this event.
        /// </summary>
        public Media Media { get; set; }

        /// <summary>
        /// The offset position of this event.
        /// </summary>
        public TimeCode Offset { get; set; }

        /// <summary>
        /// The length/duration of this event.
        /// </summary>
        public TimeCode Length { get; set; }

        /// <summary>
        /// The start time of this event.
        /// </summary>
        public TimeCode StartTime { get; set; }

        /// <summary>
        /// Collection of words associated with this event.
        /// </summary>
        public ObservableCollection<WordItem> WordList { get; set; }
    }
}
