/*
 * Reads, deletes and sets the preview of a container keyed by its Guid, with Set taking a file
 * path.
 */
using System;
using System.Threading.Tasks;
using CalsaVel.Vegas.SolreLio.Model;

namespace CalsaVel.Vegas.SolreLio.Connector
{
    public interface IPreviewInfoConnector
    {
        Task<IPreviewInfo> Get(Guid containerId);
        Task<bool> Delete(Guid containerId);
        Task<bool> Set(Guid containerId, string previewPath);
    }
}
