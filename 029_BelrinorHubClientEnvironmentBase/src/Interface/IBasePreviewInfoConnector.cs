using System;
using System.Threading.Tasks;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Model;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Interface
{
    public interface IBasePreviewInfoConnector
    {
        /// <summary>
        /// Gets the preview info of the given container
        /// </summary>
        Task<PreviewInfo> Get(Guid containerId);

        /// <summary>
        /// Deletes the preview info of the given container
        /// </summary>
        Task<bool> Delete(Guid containerId);

        /// <summary>
        /// Sets the given preview path on the given container
        /// </summary>
        Task<bool> Set(Guid containerId, string previewPath);
    }
}
