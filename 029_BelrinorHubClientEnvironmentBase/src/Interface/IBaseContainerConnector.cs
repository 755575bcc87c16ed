using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Model;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Options;

using ContainerEntity = Belrinor.Hub.ClientEnvironment.BaseConnector.Model.Container;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Interface
{
    public interface IBaseContainerConnector
    {
        event EventHandler<ContainerChangedEventArgs> DatabaseChangedEventInvoked;

        Task RegisterEventCallbacks(CancellationToken cancellationToken = default);
        Task UnregisterEventCallbacks(CancellationToken cancellationToken);

        /// <summary>
        /// Create container with given name and given unique identifier in given parent container
        /// </summary>
        /// <param name="name">Name of the container to create</param>
        /// <param name="containerId">Unique identifier of the container</param>
        /// <param name="parentContainerId">Unique identifier of the parent container</param>
        /// <param name="contentFilePath">Path of the content file</param>
        Task<ContainerEntity> Create(string name, Guid containerId, Guid parentContainerId = default(Guid), string contentFilePath = null);

        /// <summary>
        /// Rename container with given unique identifier to given name
        /// </summary>
        /// <param name="containerId">Unique identifier of the container</param>
        /// <param name="newName">New name for the container</param>
        Task<ContainerEntity> Rename(Guid containerId, string newName);

        /// <summary>
        /// Delete container with given unique identifier in given parent container
        /// </summary>
        /// <param name="containerId">Unique identifier of the container to remove</param>
        /// <param name="parentId">Unique identifier of the parent container</param>
        /// <param name="recursive">Delete recursively</param>
        Task<bool> Delete(Guid containerId, Guid parentId, bool recursive);

        Task<List<Guid>> List(Guid containerId = default(Guid), FilteringOptions filteringOptions = null,
            SortingOptions sortingOptions = null, PagingOptions pagingOptions = null);

        /// <summary>
        /// Adds a link of the given container to the given parent container
        /// </summary>
        /// <param name="addContainerId">Unique identifier of the container to link</param>
        /// <param name="destinationContainerId">Unique identifier of the destination container</param>
        Task<bool> AddLinkTo(Guid addContainerId, Guid destinationContainerId);

        /// <summary>
        /// Remove link of the given container from given parent container
        /// </summary>
        /// <param name="removeContainerId">Unique identifier of the container to remove</param>
        /// <param name="parentContainerId">Unique identifier of the parent container</param>
        Task<bool> RemoveLinkFrom(Guid removeContainerId, Guid parentContainerId);

        /// <summary>
        /// Remove given container from source container adds it to destination container
        /// </summary>
        /// <param name="movingContainerId">Unique identifier of the container to move</param>
        /// <param name="sourceContainerId">Source container</param>
        /// <param name="destinationContainerId">Destination container</param>
        Task<bool> MoveTo(Guid movingContainerId, Guid sourceContainerId, Guid destinationContainerId);

        /// <summary>
        /// Gets the given container
        /// </summary>
        /// <param name="containerIds">The given container(s)</param>
        Task<List<ContainerEntity>> Get(List<Guid> containerIds);

        /// <summary>
        /// Synchronize
        /// </summary>
        /// <param name="containerId">Unique identifier of the container</param>
        /// <param name="depth">Depth(self, shallow, deep)</param>
        /// <param name="direction">Sync direction</param>
        Task<bool> Synchronize(Guid containerId, SyncDirection direction, SyncDepth depth);

        Task<GetUrlResponse> GetShareAdminUrl(ContainerUrlRequest request);

        Task<GetUrlResponse> GetQuickUploadUrl(ContainerUrlRequest request);

        /// <summary>
        /// Resolve
        /// </summary>
        /// <param name="resolveContainerId">Unique identifier of the Container</param>
        /// <param name="direction">Resolve Direction</param>
        Task<bool> Resolve(Guid resolveContainerId, SyncDirection direction, CancellationToken cancellationToken);

        Task<List<GetLocalAndOnlineInfoResult>> GetLocalAndOnlineInfo(List<Guid> containerIds, CancellationToken cancellationToken);
    }
}
