// Host stand-in additions for 027 (Hub Explorer): media preview and the media-info line.
using System.IO;

namespace CalsaVel.Vegas
{
    public partial class Vegas
    {
        /// <summary>The file (or media key) the preview plays; null when no preview runs.</summary>
        public string PreviewingMedia { get; private set; }
        public bool IsPreviewing => PreviewingMedia != null;

        /// <summary>Starts previewing a media file; a file that is not there does not play.</summary>
        public void PreviewStart(string mediaPath)
        {
            PreviewingMedia = File.Exists(mediaPath) ? mediaPath : null;
        }

        public void PreviewStop() { PreviewingMedia = null; }

        /// <summary>A one-line description of a media file (its name and size); null when there is no such file.</summary>
        public string MediaInfo(string mediaPath)
        {
            if (!File.Exists(mediaPath)) return null;
            return $"{Path.GetFileName(mediaPath)}, {new FileInfo(mediaPath).Length} bytes";
        }
    }
}
