/*
 * Request and response types for audio item details. The response holds AudioItem entries and is
 * parsed through SerializeAsJson.
 */
using RestSharp;
using RestSharp.Serializers;

namespace CalsaVel.Vegas.Bratara.Request
{
    public class AudioDetails : BaseDetails
    {
    }

    public class AudioDetailsResponse : BaseDetailsResponse<AudioItem>
    {
        public static AudioDetailsResponse FromJson(string json) => SerializeAsJson.Parse<AudioDetailsResponse>(json);
    }
}
