namespace MotionTrackWindow
{
    /// <summary>
    /// Wraps the algorithm so a list shows a localised name through ToString.
    /// </summary>
    internal struct GeomModelUi
    {
        internal GtModelAlgorithm Algorithm { get; set; }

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
                    return MainWindow.LRZ("Location");
                case GtModelAlgorithm.RigidMotion:
                    return MainWindow.LRZ("Rigid");
                case GtModelAlgorithm.Similarity:
                    return MainWindow.LRZ("Similarity");
                case GtModelAlgorithm.Affine:
                    return MainWindow.LRZ("Affine");
                case GtModelAlgorithm.Homography:
                    return MainWindow.LRZ("Homography");
                default:
                    // Values without a case show an unlocalised placeholder rather than throwing.
                    return "Not Valid";
            }
        }
    }
}
