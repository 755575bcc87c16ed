/*
 * Declares an asynchronous contract that sends a RestSharp request and returns its response.
 */
using System.Threading.Tasks;
using RestSharp;

namespace CalsaVel.Vegas.Bratara
{
    public interface IRestAPI
    {
        Task<RestResponse> Request(RestRequest request);
    }
}
