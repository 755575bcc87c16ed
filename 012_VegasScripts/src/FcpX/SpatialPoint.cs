/*
 * Mutable pair of X and Y double coordinates, stored as a value type.
 */
namespace VegasScripts.FcpX
{
    public struct SpatialPoint
    {
        public double X;
        public double Y;

        public SpatialPoint(double x, double y)
        {
            X = x;
            Y = y;
        }
    }
}
