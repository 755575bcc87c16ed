using RestSharp;
using RestSharp.Serializers;

namespace CalsaVel.Vegas.Bratara.Request
{
    public class AudioDetails : BaseDetails
    {
    }

    public class AudioDetailsResponse : BaseDetailsResponse<AudioItem>
    {
    }
}
