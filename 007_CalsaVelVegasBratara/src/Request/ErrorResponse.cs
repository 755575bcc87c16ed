using RestSharp.Deserializers;
using RestSharp.Serializers;

namespace CalsaVel.Vegas.Bratara.Request
{
    public class ErrorResponse
    {
        [SerializeAs(Name = "errors")]
        public string Errors { get; set; }
    }
}
