/*
 * Declares two value types for video timing: one pairs a frame rate with a field order, the other
 * adds pixel width and height.
 */
using CalsaVel.Vegas;

namespace VegasScripts
{
    public struct FcpXFrameRate
    {
        public float frameRate;
        public VideoFieldOrder fieldOrder;

        public FcpXFrameRate(float frameRate, VideoFieldOrder fieldOrder)
        {
            this.frameRate = frameRate;
            this.fieldOrder = fieldOrder;
        }
    }

    public struct FcpXFormat
    {
        int width;
        int height;
        float frameRate;
        VideoFieldOrder fieldOrder;

        /// <summary>
        /// The constructor assigns every field, since a C# struct constructor must set all of them
        /// before returning.
        /// </summary>
        public FcpXFormat(int width, int height, float frameRate, VideoFieldOrder fieldOrder)
        {
            this.width = width;
            this.height = height;
            this.frameRate = frameRate;
            this.fieldOrder = fieldOrder;
        }
    }
}
