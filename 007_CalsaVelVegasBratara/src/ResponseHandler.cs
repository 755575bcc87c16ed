/*
 * Wraps a pending HTTP call and, when Evaluate is awaited, raises one of the OnSuccess or OnError
 * events. Subscribers must be attached before Evaluate runs, because each event fires only during
 * that call. An OK status is parsed as the success type, and any other status is parsed as
 * ErrorResponse. Parse failures become an ErrorResponse with a fixed message.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using RestSharp;
using RestSharp.Deserializers;
using RestSharp.Serializers;
using CalsaVel.Vegas.Bratara.Request;

namespace CalsaVel.Vegas.Bratara
{
    public class ResponseHandler<SuccessResponse> where SuccessResponse : class
    {
        readonly Task<RestResponse> _response;
        public event Action<SuccessResponse> OnSuccess;
        public event Action<ErrorResponse> OnError;

        public ResponseHandler(Task<RestResponse> response)
        {
            _response = response;
        }

        public async Task Evaluate()
        {
            var response = await _response;
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                SuccessResponse success = null;
                try
                {
                    // A null result, a thrown exception or an unregistered type all end up in the
                    // OnError branch below.
                    success = JsonParser.CreateFrom<SuccessResponse>(response.Content);
                }
                catch (Exception )
                {
                }

                if (success != null)
                {
                    OnSuccess?.Invoke(success);
                }
                else
                {
                    // Failed to parse success response.
                    var errorResponse = new ErrorResponse
                    {
                        Errors = "Failed to deserialize success response."
                    };
                    OnError?.Invoke(errorResponse);
                }
            }
            else
            {
                // Error, try to parse as ErrorResponse
                ErrorResponse error = null;
                try
                {
                    var errorResp = JsonParser.CreateFrom<ErrorResponse>(response.Content);
                    error = errorResp;
                }
                catch (Exception )
                {
                   
                }
                
                // OnError always receives a non-null object here, even when the body is empty or
                // not JSON.
                OnError?.Invoke(error ?? new ErrorResponse
                {
                    Errors = "Failed to deserialize error response."
                });
            }
        }
    }
}
