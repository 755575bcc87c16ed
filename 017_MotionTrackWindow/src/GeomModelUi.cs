/*
 * Wraps a geometric model choice so that ToString yields its display text: each of the five
 * handled values is looked up through Utilities.LRZ with a fixed key, and any other value gives
 * the literal Not Valid.
 */
namespace MotionTrackWindow
{
    internal struct GeomModelUi
    {
        internal GtModelAlgorithm Algorithm { get; set; }

        /// <summary>
        /// Chaining to this() assigns every field first, as C# struct rules demand before an
        /// auto-property setter runs in a struct constructor.
        /// </summary>
        internal GeomModelUi(GtModelAlgorithm algorithm)
            : this()
        {
            this.Algorithm = algorithm;
        }

        public override string ToString()
        {
            switch (Algorithm)
            {
                case GtModelAlgorithm.Translation:
                    return Utilities.LRZ("Location");
                case GtModelAlgorithm.RigidMotion:
                    return Utilities.LRZ("Rigid");
                case GtModelAlgorithm.Similarity:
                    return Utilities.LRZ("Similarity");
                case GtModelAlgorithm.Affine:
                    return Utilities.LRZ("Affine");
                case GtModelAlgorithm.Homography:
                    return Utilities.LRZ("Homography");
                default:
                    return "Not Valid";
            }
        }
    }
}
