namespace CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers.Models
{
    /// <summary>
    /// Represents the result of splitting a track event into multiple parts.
    /// </summary>
    public class SplitResult
    {
        /// <summary>
        /// The original track event before splitting.
        /// </summary>
        public TrackEvent BeforeSplit { get; set; }

        /// <summary>
        /// The first part of the split track event.
        /// </summary>
        public TrackEvent FirstPart { get; set; }

        /// <summary>
        /// The second part of the split track event.
        /// </summary>
        public TrackEvent SecondPart { get; set; }
    }
}
