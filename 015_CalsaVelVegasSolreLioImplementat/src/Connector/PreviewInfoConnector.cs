/*
 * Passes preview-info requests for a container directly to a hub base preview connector, and wraps
 * the fetched base model in this program's preview model. No exception is caught here, so failures
 * from the base connector reach the caller.
 */
using System;
using System.Threading.Tasks;
using Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Implementation;
using Belrinor.Hub.ClientEnvironment.gRPCInterface;
using CalsaVel.Vegas.SolreLio.Connector;
using CalsaVel.Vegas.SolreLio.Implementation.HubEventArgs;

namespace CalsaVel.Vegas.SolreLio.Implementation.Connector
{
    public class PreviewInfoConnector : CalsaVel.Vegas.SolreLio.Connector.IPreviewInfoConnector
    {
        public BasePreviewInfoConnector _basePreviewInfoConnector;


        public PreviewInfoConnector()
        {
            _basePreviewInfoConnector = new BasePreviewInfoConnector();
        }
        public async Task<SolreLio.Model.IPreviewInfo> Get(Guid containerId)
        {
            Belrinor.Hub.ClientEnvironment.BaseConnector.Model.PreviewInfo result = await _basePreviewInfoConnector.Get(containerId);
            // Whatever the base connector returns, including null, is passed to the model
            // constructor.
            return new Model.PreviewInfo(result);
        }
        public async Task<bool> Delete(Guid containerId)
        {
            return await _basePreviewInfoConnector.Delete(containerId);
        }
        public async Task<bool> Set(Guid containerId, string previewPath)
        {
            // The preview path is forwarded unchanged, and the base connector's result is returned
            // as is.
            return await _basePreviewInfoConnector.Set(containerId, previewPath);
        }

    }
}
