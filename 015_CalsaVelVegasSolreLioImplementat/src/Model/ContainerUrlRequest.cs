/*
 * Presents a hub ContainerUrlRequest through IContainerUrlRequest, with read-only pass-through of
 * the container guid, product id and culture.
 */
using Belrinor.Hub.ClientEnvironment.BaseConnector.Model;
using CalsaVel.Vegas.SolreLio.Model;

namespace CalsaVel.Vegas.SolreLio.Implementation.Model
{
    public class ContainerUrlRequest : IContainerUrlRequest
    {
        private Belrinor.Hub.ClientEnvironment.BaseConnector.Model.ContainerUrlRequest _containerUrlRequest;
        public ContainerUrlRequest(Belrinor.Hub.ClientEnvironment.BaseConnector.Model.ContainerUrlRequest containerUrlRequest)
        {
            _containerUrlRequest = containerUrlRequest;
        }
        public string ContainerGuid => _containerUrlRequest.ContainerGuid;
        public string ProductId => _containerUrlRequest.ProductId;
        public string Culture => _containerUrlRequest.Culture;
        /// <summary>
        /// Returns a new Version wrapper on every read, so two reads are different objects even
        /// though both read the same hub version.
        /// </summary>
        public IVersion Version
        {
            get
            {
                return new Version(_containerUrlRequest.Version);
            }
        }
    }
}
