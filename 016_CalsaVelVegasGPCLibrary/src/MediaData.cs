/*
 * Plain data holder pairing a media item's title and full file path with a WPF thumbnail image;
 * each property reads and writes its backing field directly, without validation or change
 * notification.
 */
using System.Xml.Serialization;
using System.Windows.Media.Imaging;

namespace CalsaVel.Vegas.GPCLibrary
{
    public class MediaData
    {
        private string _Title;
        private string _FullPath;
        private BitmapImage _Thumbnail;

        public string Title
        {
            get { return _Title; }
            set { _Title = value; }
        }

        public string FullPath
        {
            get { return _FullPath; }
            set { _FullPath = value; }
        }

        public BitmapImage Thumbnail
        {
            get { return _Thumbnail; }
            set { _Thumbnail = value; }
        }

    }
}
