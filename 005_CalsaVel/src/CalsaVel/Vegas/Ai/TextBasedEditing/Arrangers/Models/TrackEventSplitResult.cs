namespace CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers.Models
{
    /// <summary>
    /// Represents the result of splitting a track event into its original portion and a split part.
    /// </summary>
    public class TrackEventSplitResult
    {
        /// <summary>
        /// Initializes a new instance of the TrackEventSplitResult class.
        /// </summary>
        /// <param name="originalEvent">The original track event after splitting</param>
        /// <param name="splitPart">The split part created, or null if no split occurred</param>
        public TrackEventSplitResult(TrackEvent originalEvent, TrackEvent splitPart = null)
        {
            OriginalEvent = originalEvent;
            SplitPart = splitPart;
        }

        /// <summary>
        /// Gets the original track event after the split operation.
        /// </summary>
        public TrackEvent OriginalEvent { get; }

        /// <summary>
        /// Gets the split part track event.
        /// </summary>
        public TrackEvent SplitPart { get; }
    }
}
