/*
 * Pixel dimensions with value equality, ordered by total pixel count. Invalid (0×0) stands for a
 * missing size.
 */
using System;

namespace CalsaVel.Vegas.RenderDialog
{
    public struct Resolution : IComparable
    {
        // Attributes
        public readonly int Width;
        public readonly int Height;

        public static Resolution Invalid { get; } = new Resolution(0, 0);

        public Resolution(int width, int height)
        {
            Width = width;
            Height = height;
        }

        private int PixelCount => Width * Height;

        // Comparison
        public int CompareTo(object other)
        {
            if (other is Resolution)
            {
                var res = (Resolution)other;
                // Ordered by area: 1920×1080 against 1280×720 returns 2073600 − 921600 = 1152000,
                // which is positive. 1080×1920 compares as equal to 1920×1080 even though Equals
                // is false.
                return this.PixelCount - res.PixelCount;
            }
            return -1;
        }

        /// <summary>
        /// Both sides must be positive, so Invalid and any zero or negative size fail.
        /// </summary>
        public bool IsValid => Width > 0 && Height > 0;

        // Equality and hash
        public override bool Equals(object obj)
        {
            if (obj is Resolution)
            {
                var resolution = (Resolution)obj;
                return Width == resolution.Width
                    && Height == resolution.Height;
            }
            return false;
        }
        public override int GetHashCode() => Width << (16 + Height);

        public static bool operator ==(Resolution a, Resolution b) =>
             a.Width == b.Width && a.Height == b.Height;

        public static bool operator !=(Resolution a, Resolution b) => !(a == b);
    }
}
