/*
 * Sends the library's own RestRequest through a RestSharp client bound to one base URL. The reply
 * is reduced to its status code and body text. The query string is appended to the resource path,
 * and any body object is attached as a JSON parameter.
 */
using System.Threading.Tasks;
using RestSharp;

namespace CalsaVel.Vegas.Bratara
{
    internal class RestAPI : IRestAPI
    {
        readonly RestClient _client;

        public RestAPI(string baseUrl)
        {
            // This sets the process-wide protocol list, so constructing any instance affects every
            // later connection in the process.
            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls13 |
                System.Net.SecurityProtocolType.Tls12;

            _client = new RestClient(baseUrl);
        }

        RestSharp.Method ConvertHttpMethod(RestRequest.Method method)
        {
            switch (method)
            {
                case RestRequest.Method.Get:
                    return RestSharp.Method.GET;
                case RestRequest.Method.Post:
                    return RestSharp.Method.POST;
                case RestRequest.Method.Put:
                    return RestSharp.Method.PUT;
                case RestRequest.Method.Delete:
                    return RestSharp.Method.DELETE;
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(method), method, null);
            }
        }

        public async Task<RestResponse> Request(RestRequest request)
        {
            var resource = request.Resource;
            if (!string.IsNullOrEmpty(request.Query))
            {
                // For example, resource /api/v2/videos/search with query keywords=dog gives
                // /api/v2/videos/search?keywords=dog.
                resource += $"?{request.Query}";
            }

            var restRequest = new RestSharp.RestRequest(resource, ConvertHttpMethod(request.HttpMethod));

            if (request.JsonBody != null)
            {
                restRequest.AddParameter(new RestSharp.JsonParameter("text/plain", request.JsonBody));
            }

            var response = await _client.ExecuteAsync(restRequest);

            // Only the status and content are kept. Headers and RestSharp error details are
            // dropped.
            var result = new RestResponse
            {
                StatusCode = response.StatusCode,
                Content = response.Content
            };

            return result;
        }
    }
}
