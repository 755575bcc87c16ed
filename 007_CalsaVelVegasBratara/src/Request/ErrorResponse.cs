/*
 * Error body with a single errors string. It is parsed from non-OK responses and also built
 * locally when parsing fails.
 */
using RestSharp.Deserializers;
using RestSharp.Serializers;

namespace CalsaVel.Vegas.Bratara.Request
{
    public class ErrorResponse
    {
        public static ErrorResponse FromJson(string json) => SerializeAsJson.Parse<ErrorResponse>(json);

        [SerializeAs(Name = "errors")]
        public string Errors { get; set; }
    }
}
