/*
 * Exposes VegasCommon.IsMediaGenerated as an extension method on Media.
 */
using CalsaVel.Vegas;

namespace VegasScripts
{
    public static class MediaExtensions
    {
        public static bool IsGenerated(this Media media)
        {
            return VegasCommon.IsMediaGenerated(media);
        }
    }
}
