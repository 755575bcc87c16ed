/*
 * Presents a hub UrlRequest through IUrlRequest, with read-only product id and culture.
 */
using CalsaVel.Vegas.SolreLio.Model;

namespace CalsaVel.Vegas.SolreLio.Implementation.Model
{
    public class UrlRequest : IUrlRequest
    {
        private Belrinor.Hub.ClientEnvironment.BaseConnector.Model.UrlRequest _urlRequest;
        public UrlRequest(Belrinor.Hub.ClientEnvironment.BaseConnector.Model.UrlRequest urlRequest)
        {
            _urlRequest = urlRequest;
        }

        public string ProductId => _urlRequest.ProductId;
        public string Culture => _urlRequest.Culture;
        /// <summary>
        /// Wraps the hub version anew on each read.
        /// </summary>
        public IVersion Version
        {
            get
            {
                return new Version(_urlRequest.Version);
            }
        }
    }
}
