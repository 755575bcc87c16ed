/*
 * Looks up a product URL from the hub by URL id, culture, product and version. GetUrl rejects null
 * or incomplete requests before calling EnsureConnected, so bad input fails without touching the
 * connection. It then forwards the request through the inherited client and returns the reply
 * unchanged.
 */
namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Implementation
{
    using System;
    using System.Threading.Tasks;
    using Google.Protobuf.WellKnownTypes;
    using Belrinor.Hub.ClientEnvironment.gRPCInterface;
    using Microsoft.Extensions.Logging;

    public class BaseUrlProviderConnector : BaseConnector<HubUrlProvider.HubUrlProviderClient>, IBaseUrlProviderConnector, IDisposable
    {
        private readonly ILogger logger;

        public BaseUrlProviderConnector(ILogger logger)
        {
            this.logger = logger;
        }

        public async Task<GetUrlResponse> GetUrl(GetUrlRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request), "Request cannot be null.");
            }

            // Empty strings count as missing, and Version must be present with non-empty Major,
            // Minor and Patch. For example, a Patch of "" throws even when Major and Minor are
            // set.
            if (string.IsNullOrEmpty(request.UrlId) ||
                string.IsNullOrEmpty(request.Culture) ||
                string.IsNullOrEmpty(request.ProductId) ||
                request.Version == null ||
                string.IsNullOrEmpty(request.Version.Major) ||
                string.IsNullOrEmpty(request.Version.Minor) ||
                string.IsNullOrEmpty(request.Version.Patch))
            {
                throw new ArgumentException("Request must have all fields filled.", nameof(request));
            }

            EnsureConnected();

            return await client.GetUrlAsync(request);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Cleanup runs only when disposing is true; a call with false does nothing.
            if (disposing)
            {
                Cleanup();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
