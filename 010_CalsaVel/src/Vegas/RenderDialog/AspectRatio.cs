/*
 * Reduced integer aspect ratio, built either from a plain ratio or from a frame size corrected by
 * its pixel aspect ratio. Equality compares the reduced terms, so 32:18 equals 16:9.
 */
using System;

namespace CalsaVel.Vegas.RenderDialog
{
    public struct AspectRatio : IComparable
    {
        // Attributes
        public readonly int Numerator;
        public readonly int Denominator;

        /// <summary>
        /// Distance to the nearest whole number: 2.3 gives 0.3, and 2.8 gives 0.2.
        /// </summary>
        private static double RoundingError(double value)
        {
            var remainder = value % 1;
            return Math.Min(remainder, 1 - remainder);
        }

        public AspectRatio(int numerator, int denominator)
        {
            var gcd = GCD(numerator, denominator);
            Numerator = numerator / gcd;
            Denominator = denominator / gcd;
        }

        /// <summary>
        /// Applies the pixel aspect to one axis, choosing whichever result is closer to a whole
        /// number. Example: 720×480 at 0.9 gives width 648 exactly against height 533.33, so width
        /// becomes 648, and 648:480 reduces to 27:20. A pixel aspect of 0 is treated as 1.
        /// </summary>
        public AspectRatio(int width, int height, double pixelAspectRatio)
        {
            if (pixelAspectRatio == 0)
            {
                pixelAspectRatio = 1;
            }
            var sample_height = height / pixelAspectRatio;
            var sample_width = width * pixelAspectRatio;
            if (RoundingError(sample_width) < RoundingError(sample_height))
            {
                width = (int)Math.Round(sample_width);
            }
            else
            {
                height = (int)Math.Round(sample_height);
            }

            var gcd = GCD(width, height);
            Numerator = width / gcd;
            Denominator = height / gcd;
        }

        /// <summary>
        /// Euclid's algorithm by remainders. Once one side is 0, a|b is the other side. When both
        /// are 0 it returns 1, so callers never divide by zero.
        /// </summary>
        private static int GCD(int a, int b)
        {
            while (a != 0 && b != 0)
            {
                if (a > b) { a %= b; }
                else { b %= a; }
            }
            return Math.Max(a | b, 1);
        }

        // Comparison
        public int CompareTo(object other)
        {
            // Rounds the difference of the two ratios away from zero, so any unequal pair gives at
            // least ±1. For example, 16:9 against 4:3 differs by 0.44 and returns 1.
            if (other is AspectRatio)
            {
                var aspectRatio = (AspectRatio)other;
                double rest = (double)Numerator / (double)Denominator - (double)aspectRatio.Numerator / (double)aspectRatio.Denominator;
                double diff = Math.Sign(rest) * Math.Ceiling(Math.Abs(rest)); // smallest surrounding integer with the same sign as the original
                return (int)diff;
            }
            return -1;
        }

        // Equality and hash
        public override bool Equals(object obj)
        {
            if (obj is AspectRatio)
            {
                var aspectRatio = (AspectRatio)obj;
                return Numerator == aspectRatio.Numerator
                    && Denominator == aspectRatio.Denominator;
            }
            return false;
        }
        public override int GetHashCode() => Numerator << (16 + Denominator);

        public static bool operator ==(AspectRatio a, AspectRatio b) =>
             a.Denominator == b.Denominator && a.Numerator == b.Numerator;

        public static bool operator !=(AspectRatio a, AspectRatio b) => !(a == b);
    }
}
