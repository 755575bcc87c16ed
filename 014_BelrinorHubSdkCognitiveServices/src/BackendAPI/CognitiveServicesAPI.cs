/*
 * Calls two GET endpoints of the cognitive API through RestSharp and turns each reply into SDK
 * objects or exceptions. Both methods build the full URI from a relative path and the configured
 * host, send the subscription key and the caller's access token as headers, await the reply and
 * switch on its status. A 200 reply has its JSON body deserialized. A zero status raises a
 * connection exception that names the URI, and any other status raises an API exception that
 * carries the response. GetToken also sends a serviceId parameter and returns null on 204.
 */
using Belrinor.Hub.Sdk.Common.Exceptions;
using Belrinor.Hub.Sdk.Common.Helpers;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;

namespace Belrinor.Hub.Sdk.CognitiveServices.BackendAPI
{
    public class CognitiveServicesApi
    {        
        public async Task<List<GetServicesResponse>> GetAvailableServices(string authCode, CancellationToken cancellationToken = default)
        {
            var client = new RestClient();
            Uri completeUri = ApiHelpers.GetEndpointBaseUrl("cognitive/v1/Services", ConfigSettings.Instance.ApiHostName);
            var request = new RestRequest(completeUri) { Method = Method.GET };

            // Both headers are required on every call: the configured subscription key and the
            // caller's token, which is sent as a bearer credential.
            request.AddHeader("Ocp-Apim-Subscription-Key", ConfigSettings.Instance.OcpApimSubscriptionKey)
                .AddHeader("Authorization", "Bearer " + authCode);            
            
            // Passing the token lets the caller cancel the HTTP request while it is in flight.
            var task = client.ExecuteAsync(request, cancellationToken) as Task<IRestResponse>;
            IRestResponse response = (await task) as RestResponse;

            switch (response.StatusCode)
            {
                case System.Net.HttpStatusCode.OK:
                    return JsonConvert.DeserializeObject<List<GetServicesResponse>>(response.Content);
                default:
                    // RestSharp reports status zero when no HTTP reply arrived at all, so this
                    // case is told apart from an error that the server itself returned.
                    if (response.StatusCode == 0)
                    {
                        throw new ElriDorConnectionException(response, $"Could not connect to {completeUri}. Check your internet connection.");
                    }
                    throw new ElriDorApiException(response);
            }
        }        

        public async Task<GetTokenResponse> GetToken(string authCode, string serviceId, CancellationToken cancellationToken = default)
        {
            var client = new RestClient();
            Uri completeUri = ApiHelpers.GetEndpointBaseUrl("cognitive/v1/Token", ConfigSettings.Instance.ApiHostName);
            var request = new RestRequest(completeUri) { Method = Method.GET };

            request.AddHeader("Ocp-Apim-Subscription-Key", ConfigSettings.Instance.OcpApimSubscriptionKey)
                .AddHeader("Authorization", "Bearer " + authCode);
            // On a GET request, RestSharp sends this parameter in the query string.
            request.AddParameter("serviceId", serviceId);

            var task = client.ExecuteAsync(request, cancellationToken) as Task<IRestResponse>;
            IRestResponse response = (await task) as RestResponse;

            switch (response.StatusCode)
            {
                case System.Net.HttpStatusCode.OK:
                    return JsonConvert.DeserializeObject<GetTokenResponse>(response.Content);
                // A 204 reply yields null rather than an exception, so callers must check the
                // result before use.
                case System.Net.HttpStatusCode.NoContent:
                    return null;
                default:
                    if (response.StatusCode == 0)
                    {
                        throw new ElriDorConnectionException(response, $"Could not connect to {completeUri}. Check your internet connection.");
                    }
                    throw new ElriDorApiException(response);
            }
        }
    }
}
