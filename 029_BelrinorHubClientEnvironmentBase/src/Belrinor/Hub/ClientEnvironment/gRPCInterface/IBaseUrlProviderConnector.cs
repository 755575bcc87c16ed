/*
 * Asynchronous contract that answers one URL request with a URL response.
 */
using System.Threading.Tasks;

namespace Belrinor.Hub.ClientEnvironment.gRPCInterface
{
    public interface IBaseUrlProviderConnector
    {
        Task<GetUrlResponse> GetUrl(GetUrlRequest request);
    }
}
