/*
 * Holds the stock item id that is placed into the download path.
 */
using RestSharp;
using RestSharp.Serializers;

namespace CalsaVel.Vegas.Bratara.Request
{
    public class VideoDownload
    {
        public long ItemId { get; set; }
    }
}
