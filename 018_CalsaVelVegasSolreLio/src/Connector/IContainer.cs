/*
 * Declares the container operations by Guid: create, rename, delete, list, link, move, fetch,
 * synchronize and resolve, plus share and quick-upload URLs and error and change events. List
 * returns only Guids, so callers pass them to Get to obtain the full Model.IContainer objects.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalsaVel.Vegas.SolreLio.Enum;
using CalsaVel.Vegas.SolreLio.Model;
using CalsaVel.Vegas.SolreLio.Option;

namespace CalsaVel.Vegas.SolreLio.Connector
{
    public interface IContainer
    {
        /// <summary>
        /// Model.IContainer is qualified because, inside this namespace, the bare name IContainer
        /// binds to this connector interface and not to the model one.
        /// </summary>
        Task<Model.IContainer> Create(string name, Guid contianerId, Guid parentContainerId = default, string contentFilePath = null);
        Task<Model.IContainer> Rename(Guid containerId, string newName);
        Task<bool> Delete(Guid containerId, Guid parentId, bool recursive);
        /// <summary>
        /// Every argument is optional: containerId defaults to Guid.Empty and the three option
        /// objects default to null.
        /// </summary>
        Task<List<Guid>> List(Guid containerId = default, Filtering filteringOptions = null, Sorting sortingOptions = null, Paging pagingOptions = null);
        Task<bool> AddLinkTo(Guid addContainerId, Guid destinationContainerId);
        Task<bool> RemoveLinkFrom(Guid removeContainerId, Guid parentContainerId);
        Task<bool> MoveTo(Guid movingContainerId, Guid sourceContainerId, Guid destinationContainerId);
        Task<List<Model.IContainer>> Get(List<Guid> containerIds);
        Task<bool> Synchronize(Guid containerId, SyncDirection direction, SyncDepth depth);
        Task<IGetUrlResponse> GetShareAdminUrl(IContainerUrlRequest request);
        Task<IGetUrlResponse> GetQuickUploadUrl(IContainerUrlRequest request);
        /// <summary>
        /// Resolve and GetLocalAndOnlineInfo are the only calls here that take a CancellationToken.
        /// </summary>
        Task<bool> Resolve(Guid resolveContainerId, SyncDirection direction, CancellationToken cancellationToken);
        Task<List<IGetLocalAndOnlineInfoResult>> GetLocalAndOnlineInfo(List<Guid> containerIds, CancellationToken cancellationToken);
        event ErrorEventHandler ErrorEvent;
        event EventHandler<IContainerChangedEventArgs> DatabaseChangedEventInvoked;
    }

    public delegate void ErrorEventHandler(object sender, IErrorArgs args);

    public interface IErrorArgs
    {
        Exception Exception { get; set; }
    }

    /// <summary>
    /// The event above binds to this declaration, not to the HubEventArgs interface of the same
    /// name.
    /// </summary>
    public interface IContainerChangedEventArgs
    {
        Guid ContainerId { get; }
    }
}
