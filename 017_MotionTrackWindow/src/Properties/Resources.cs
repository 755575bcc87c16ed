// The panel's resources: drag_4x is the drag cursor (a blank placeholder .cur; the image is not in the repository).
using System.IO;

namespace MotionTrackWindow.Properties
{
    internal static class Resources
    {
        internal static byte[] drag_4x
        {
            get
            {
                using (Stream s = typeof(Resources).Assembly.GetManifestResourceStream("MotionTrackWindow.Properties.drag_4x.cur"))
                using (MemoryStream m = new MemoryStream())
                {
                    s.CopyTo(m);
                    return m.ToArray();
                }
            }
        }
    }
}
