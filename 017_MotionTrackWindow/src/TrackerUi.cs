/*
 * Wraps a tracking algorithm choice so that ToString yields the Utilities.LRZ text for one of
 * three keys, or the literal Not Valid for any other value.
 */
namespace MotionTrackWindow
{
    internal struct TrackerUi
    {
        internal TrackerAlgorithm Algorithm { get; set; }

        /// <summary>
        /// Chaining to this() assigns every field first, as C# struct constructors need.
        /// </summary>
        internal TrackerUi(TrackerAlgorithm algorithm)
            : this()
        {
            this.Algorithm = algorithm;
        }

        public override string ToString()
        {
            switch(Algorithm)
            {
                case TrackerAlgorithm.LK:
                    return Utilities.LRZ("HighPrecision");
                case TrackerAlgorithm.Hybrid:
                    return Utilities.LRZ("Balanced");
                case TrackerAlgorithm.SAD:
                    return Utilities.LRZ("FastProcessing");
                default:
                    return "Not Valid";
            }
        }
    }
}
