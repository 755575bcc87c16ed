/*
 * Video counterpart of the details types. The request adds nothing to BaseDetails, and the
 * response holds VideoItem entries.
 */
using RestSharp;
using RestSharp.Serializers;

namespace CalsaVel.Vegas.Bratara.Request
{
    public class VideoDetails : BaseDetails
    {
    }

    public class VideoDetailsResponse : BaseDetailsResponse<VideoItem>
    {
        public static VideoDetailsResponse FromJson(string json) => SerializeAsJson.Parse<VideoDetailsResponse>(json);
    }
}
