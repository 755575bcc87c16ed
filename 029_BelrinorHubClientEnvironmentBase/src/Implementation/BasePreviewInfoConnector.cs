/*
 * Gets, sets and deletes the preview information of a container through unary hub calls. Get
 * copies the response into a PreviewInfo model, parsing the preview id string into a Guid and
 * converting protobuf timestamps to UTC DateTime values. Set and Delete return the hub's Succeeded
 * flag. Both of them refuse Guid.Empty as the container id, while Get does not.
 */
using System;
using System.Threading.Tasks;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Interface;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Model;
using Belrinor.Hub.ClientEnvironment.gRPCInterface.HubPreviewInfo;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Implementation
{
    /// <summary>
    ///     Represents a hub preview info connector.
    /// </summary>
    public class BasePreviewInfoConnector : BaseConnector<HubPreviewInfoClient>, IBasePreviewInfoConnector
    {
        /// <summary>
        /// <inheritdoc cref="IBasePreviewInfoConnector.Get"/>
        /// </summary>
        /// <param name="containerId"></param>
        public async Task<PreviewInfo> Get(Guid containerId)
        {
            EnsureConnected();
            var request = new gRPCInterface.GetPreviewInfoRequest
            {
                ContainerGuid = containerId.ToString("D")
            };
            var result = await client.GetAsync(request);
            // new Guid throws FormatException when PreviewGuid is not a GUID string, and that
            // exception faults the returned task.
            return new PreviewInfo
            {
                ContentId = new Guid(result.PreviewGuid),
                MimeType = result.MimeType,
                Uri = result.Uri,
                LastSyncDate = result.LastSyncDate.ToDateTime(),
                ModifiedDate = result.ModifiedDate.ToDateTime()
            };
        }

        /// <summary>
        /// <inheritdoc cref="IBasePreviewInfoConnector.Delete"/>
        /// </summary>
        /// <param name="containerId"></param>
        public async Task<bool> Delete(Guid containerId)
        {
            EnsureConnected();
            // Here EnsureConnected runs before the Guid.Empty check, while Set checks its
            // arguments first.
            if (Guid.Empty == containerId)
            {
                throw new ArgumentException($"\"{nameof(containerId)}\" must not be Guid.Empty.", nameof(containerId));
            }
            var request = new gRPCInterface.DeletePreviewInfoRequest
            {
                ContainerGuid = containerId.ToString("D")
            };
            var result = await client.DeleteAsync(request);
            return result.Succeeded;
        }

        /// <summary>
        /// <inheritdoc cref="IBasePreviewInfoConnector.Set"/>
        /// </summary>
        /// <param name="containerId"></param>
        /// <param name="previewPath"></param>
        public async Task<bool> Set(Guid containerId, string previewPath)
        {
            if (Guid.Empty == containerId)
            {
                throw new ArgumentException($"\"{nameof(containerId)}\" must not be Guid.Empty.", nameof(containerId));
            }
            // IsNullOrWhiteSpace already covers null and empty, so whitespace-only paths such as "
            // " are refused too; the path is sent as given and is not checked for existence here.
            if (string.IsNullOrEmpty(previewPath) || string.IsNullOrWhiteSpace(previewPath))
            {
                throw new ArgumentException("\"previewPath\" must not be null or empty.", nameof(previewPath));
            }
            EnsureConnected();
            var request = new gRPCInterface.SetPreviewInfoRequest
            {
                ContainerGuid = containerId.ToString("D"),
                PreviewPath = previewPath
            };
            // The hub's answer is reduced to its Succeeded flag; errors raised by the call itself
            // propagate to the caller.
            var result = await client.SetAsync(request);
            return result.Succeeded;
        }
        #region Dispose implementation

        /// <summary>
        /// Dispose method.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Cleanup from the base class runs only when disposing is true.
            if (disposing)
            {
                // call method of base object.
                Cleanup();
            }
        }

        /// <summary>
        /// Public dispose method.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
