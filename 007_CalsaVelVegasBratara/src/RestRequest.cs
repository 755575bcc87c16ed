/*
 * Transport-neutral request and response records. Outgoing: method, path, preformatted query
 * string and an optional body object. Incoming: status code and raw text.
 */
namespace CalsaVel.Vegas.Bratara
{
    public class RestRequest
    {
        public enum Method
        {
            Get,
            Post,
            Put,
            Delete
        }

        public string Resource { get; set; }
        public string Query { get; set; }
        public Method HttpMethod { get; set; }
        public object JsonBody { get; set; }
    }

    public class RestResponse
    {
        public System.Net.HttpStatusCode StatusCode {get; set;}
        public string Content {get; set;}
    }
}
