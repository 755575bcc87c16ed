/*
 * Wraps a gRPC container client so callers work with Guids and model objects instead of protobuf
 * messages. Every public operation first calls EnsureConnected, formats each Guid in "D" form
 * (hyphenated, no braces) for the request, and maps the reply back. Unary calls return a single
 * flag or container, while server-streaming calls (List, Get, GetLocalAndOnlineInfo) are read to
 * the end into lists. RegisterEventCallbacks holds a long-lived stream keyed by this instance's
 * clientId and turns each change event into DatabaseChangedEventInvoked; UnregisterEventCallbacks
 * sends that same id. Disposal goes through the Dispose(bool) pattern to Cleanup.
 */
using Google.Protobuf.WellKnownTypes;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Implementation;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Interface;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Model.Mappers;
using Belrinor.Hub.ClientEnvironment.gRPCInterface;
using Belrinor.Hub.ClientEnvironment.gRPCInterface.HubContainer;
using Microsoft.Extensions.Logging;
using EventArgs;
using Container = Belrinor.Hub.ClientEnvironment.BaseConnector.Model.Container;
using ContentInfo = Belrinor.Hub.ClientEnvironment.BaseConnector.Model.ContentInfo;
using GetUrlResponse = Belrinor.Hub.ClientEnvironment.BaseConnector.Model.GetUrlResponse;
using ContainerUrlRequest = Belrinor.Hub.ClientEnvironment.BaseConnector.Model.ContainerUrlRequest;
using GetLocalAndOnlineInfoResult = Belrinor.Hub.ClientEnvironment.BaseConnector.Model.GetLocalAndOnlineInfoResult;
using Options;
using Model;

public class BaseContainerConnector : BaseConnector<HubContainerClient>, IBaseContainerConnector, IDisposable
{
    /// <summary>
    /// Optional; every use goes through the null-conditional operator, so a null logger silently
    /// disables logging.
    /// </summary>
    private readonly ILogger? logger;

    /// <summary>
    /// Generated once per instance and sent unchanged by both RegisterEventCallbacks and
    /// UnregisterEventCallbacks, so the two requests carry the same id for one connector and
    /// different ids for different connectors.
    /// </summary>
    private readonly Guid clientId = Guid.NewGuid();

    /// <summary>
    /// Raised from inside the RegisterEventCallbacks read loop, so handlers run before the next
    /// stream message is read.
    /// </summary>
    public event EventHandler<ContainerChangedEventArgs>? DatabaseChangedEventInvoked;

    /// <summary>
    /// Holds the event stream call opened by RegisterEventCallbacks; it is disposed when that
    /// method's using block exits.
    /// </summary>
    private AsyncServerStreamingCall<ContainerEventResponse>? requestStream = null;
    /// <summary>
    /// Set to true as soon as the event stream is opened and cleared when listening stops, so a
    /// RegisterEventCallbacks call made while a stream is open opens no second one.
    /// </summary>
    private bool alreadyRegistered = false;

    /// <summary>
    /// Creates a new instance of BaseContainerConnector.
    /// </summary>
    public BaseContainerConnector(ILogger? logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Create container.
    /// </summary>
    public async Task<Container> Create(string name, Guid containerId, Guid parentContainerId = new(), string contentFilePath = "")
    {
        // Checked before connecting, so an invalid name fails with ArgumentException without any
        // call being made.
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("\"name\" cannot be null or empty.", nameof(name));
        }

        EnsureConnected();

        // client is dereferenced with the null-forgiving operator, so the code relies on
        // EnsureConnected having run just before; the same pattern holds in every method below.
        var res = await client!.CreateAsync(new CreateContainerRequest
        {
            Name = name,
            ContainerGuid = containerId.ToString("D"),
            ParentContainerGuid = parentContainerId.ToString("D"),
            ContentPath = string.IsNullOrEmpty(contentFilePath) ? "" : contentFilePath
        });

        var container = res.Container;
        // A reply without a container yields null; otherwise each Guid string is parsed with new
        // Guid, which throws FormatException on unparsable text, and each protobuf Timestamp
        // becomes a UTC DateTime via ToDateTime.
        var result = container != null ? new Container
        {
            ContainerId = new Guid(container.ContainerGuid),
            CreateDate = container.LastSyncDate.ToDateTime(),
            IsDirty = container.Isdirty,
            StructureLocation = container.StructureLocation,
            ModifiedDate = container.ModifiedDate.ToDateTime(),
            Name = container.Name,
            SyncState = gRPCModelMapper.MapSyncState(container.SyncState),
            ContentInfo = container.ContentInfo.Select(
                item => new ContentInfo
                {
                    ContentId = new Guid(item.ContentGuid),
                    ContentType = item.Type,
                    LastSyncDate = item.LastSyncDate.ToDateTime(),
                    ModifiedDate = item.ModifiedDate.ToDateTime(),
                    MimeType = item.MimeType,
                    Uri = item.Uri,
                    ContentLocation = item.ContentLocation,
                }).ToList()
        } : null;

        return result;
    }

    /// <summary>
    /// Rename container.
    /// </summary>
    public async Task<Container> Rename(Guid containerId, string newName)
    {
        // The empty Guid is rejected before the name check, so a call with both an empty id and an
        // empty name reports the id.
        if (Guid.Empty == containerId)
        {
            throw new ArgumentException("\"containerId\" root container cannot be renamed.", nameof(containerId));
        }

        if (string.IsNullOrEmpty(newName))
        {
            throw new ArgumentException("\"newName\" cannot be null or empty.", nameof(newName));
        }

        EnsureConnected();

        var res = await client!.RenameAsync(new()
        {
            ContainerGuid = containerId.ToString("D"),
            Name = newName
        });

        var container = res.Container;
        // Same mapping as in Create: a missing container in the reply gives null, otherwise every
        // content item is copied into a new ContentInfo list.
        var result = container != null ? new Container
        {
            ContainerId = new Guid(container.ContainerGuid),
            CreateDate = container.LastSyncDate.ToDateTime(),
            IsDirty = container.Isdirty,
            StructureLocation = container.StructureLocation,
            ModifiedDate = container.ModifiedDate.ToDateTime(),
            Name = container.Name,
            SyncState = gRPCModelMapper.MapSyncState(container.SyncState),
            ContentInfo = container.ContentInfo.Select(
                item => new ContentInfo
                {
                    ContentId = new Guid(item.ContentGuid),
                    ContentType = item.Type,
                    LastSyncDate = item.LastSyncDate.ToDateTime(),
                    ModifiedDate = item.ModifiedDate.ToDateTime(),
                    MimeType = item.MimeType,
                    Uri = item.Uri,
                    ContentLocation = item.ContentLocation,
                }).ToList()
        } : null;

        return result;
    }

    /// <summary>
    /// Delete container.
    /// </summary>
    /// <param name="recursive">If true, recursively delete remote and local files. Otherwise delete unlink child from parent.</param>
    /// <returns>Return true if succeeded.</returns>
    public async Task<bool> Delete(Guid containerId, Guid parentId, bool recursive)
    {
        // Only containerId is checked; parentId is sent as given, including the empty Guid.
        if (Guid.Empty == containerId)
        {
            throw new ArgumentException("\"containerId\" must not be Guid.Empty.", nameof(containerId));
        }

        EnsureConnected();

        var res = await client!.DeleteAsync(new DeleteContainerRequest()
        {
            ContainerGuid = containerId.ToString("D"),
            ParentContainerGuid = parentId.ToString("D"),
            Recursive = recursive
        });

        // The server's Deleted flag is returned as is; a false reply does not raise an exception
        // here.
        return res.Deleted;
    }

    /// <summary>
    /// Gets containers .. if containerId is Guid.Empty returns children of root container.
    /// </summary>
    public async Task<List<Guid>> List(Guid containerId = default, FilteringOptions? filteringOptions = null, SortingOptions? sortingOptions = null, PagingOptions? pagingOptions = null)
    {
        EnsureConnected();

        var result = new List<Guid>();

        // Server-streaming call: each message carries one child container id, and the mappers turn
        // the optional filter, paging and sorting options into their request fields.
        var call = client!.List(new()
        {
            ParentContainerGuid = containerId.ToString("D"),
            FilteringOptions = FilterOptionsMapper.Map(filteringOptions),
            PagingOptions = PagingOptionsMapper.Map(pagingOptions),
            SortingOptions = SortingOptionsMapper.Map(sortingOptions),
        });

        // Disposing the call releases the stream even if reading stops early with an exception.
        using (call)
        {
            var responseStream = call.ResponseStream;

            // MoveNext returns false at the end of the stream, so the loop collects ids in the
            // order the server sends them; no cancellation token is passed, so only the server or
            // a failure ends it.
            while (await responseStream.MoveNext())
            {
                result.Add(new Guid(responseStream.Current.ContainerGuid));
            }
        }

        return result;
    }

    /// <summary>
    /// Add Link from <paramref name="addContainerId"/> to <paramref name="destinationContainerId"/>.
    /// </summary>
    public async Task<bool> AddLinkTo(Guid addContainerId, Guid destinationContainerId)
    {
        EnsureConnected();

        // The added container is sent as the link child and the destination as the link parent.
        var res = await client!.AddLinkToAsync(new ContainerLinkRequest()
        {
            LinkChildContainerGuid = addContainerId.ToString("D"),
            LinkParentContainerGuid = destinationContainerId.ToString("D")
        });


        return res.Added;
    }

    /// <summary>
    /// Moves link to from <paramref name="sourceContainerId"/> to <paramref name="destinationContainerId"/>.
    /// </summary>
    public async Task<bool> MoveTo(Guid movingContainerId, Guid sourceContainerId, Guid destinationContainerId)
    {
        EnsureConnected();

        // All three ids are forwarded unchecked; the empty Guid is sent like any other id.
        var res = await client!.MoveToAsync(new MoveToContainerRequest()
        {
            MovingContainerGuid = movingContainerId.ToString("D"),
            SourceContainerGuid = sourceContainerId.ToString("D"),
            DestinationContainerGuid = destinationContainerId.ToString("D"),
        });

        return res.Moved;
    }

    /// <summary>
    /// Gets containers from ids.
    /// </summary>
    public async Task<List<Container>> Get(List<Guid> containerIds)
    {
        EnsureConnected();

        var result = new List<Container>();

        // Ids are copied in list order and duplicates are kept; an empty list sends a request with
        // no ids.
        var request = new GetContainerRequest();

        foreach (var id in containerIds)
        {
            request.Guids.Add(id.ToString("D"));
        }

        var call = client!.Get(request);

        using (call)
        {
            var responseStream = call.ResponseStream;

            while (await responseStream.MoveNext())
            {
                // Each streamed message becomes one Container with the same field mapping as
                // Create, so the result has one entry per message received, in stream order.
                Container container = new() { ContainerId = new Guid(responseStream.Current.ContainerGuid), CreateDate = responseStream.Current.LastSyncDate.ToDateTime(), IsDirty = responseStream.Current.Isdirty, StructureLocation = responseStream.Current.StructureLocation, ModifiedDate = responseStream.Current.ModifiedDate.ToDateTime(), Name = responseStream.Current.Name, SyncState = gRPCModelMapper.MapSyncState(responseStream.Current.SyncState), ContentInfo = responseStream.Current.ContentInfo.Select(content => new ContentInfo { ContentId = new Guid(content.ContentGuid), ContentType = content.Type, LastSyncDate = content.LastSyncDate.ToDateTime(), ModifiedDate = content.ModifiedDate.ToDateTime(), MimeType = content.MimeType, Uri = content.Uri, ContentLocation = content.ContentLocation, }).ToList() };
                result.Add(container);
            }
        }

        return result;
    }

    /// <summary>
    /// Synchronize from <paramref name="containerId"/>.
    /// </summary>
    public async Task<bool> Synchronize(Guid containerId, SyncDirection direction, SyncDepth depth)
    {
        EnsureConnected();

        // The reply's Enqueued flag is returned unchanged; this method does not wait for the
        // synchronization itself.
        var res = await client!.SynchronizeAsync(new()
        {
            Direction = direction,
            ContainerGuid = containerId.ToString("D"),
            Depth = depth,
        });

        return res.Enqueued;
    }

    /// <summary>
    /// Removes link to parent container.
    /// </summary>
    public async Task<bool> RemoveLinkFrom(Guid removeContainerId, Guid parentContainerId)
    {
        EnsureConnected();

        // Uses the same ContainerLinkRequest shape as AddLinkTo, with the removed container as
        // child and the given parent as parent.
        var res = await client!.RemoveLinkFromAsync(new ContainerLinkRequest()
        {
            LinkChildContainerGuid = removeContainerId.ToString("D"),
            LinkParentContainerGuid = parentContainerId.ToString("D")
        });

        return res.Succeeded;
    }

    /// <summary>
    /// Get Share Admin URL.
    /// </summary>
    public Task<GetUrlResponse> GetShareAdminUrl(ContainerUrlRequest request)
    {
        EnsureConnected();
        // A blocking unary call: the thread waits for the reply, and the result is wrapped in a
        // completed Task afterwards.
        var result = client!.GetShareAdminUrl(new()
        {
            ContainerGuid = request.ContainerGuid,
            ProductId = request.ProductId,
            Culture = request.Culture,
            Version = new()
            {
                Major = request.Version.Major.ToString(),
                Minor = request.Version.Minor.ToString(),
                Patch = request.Version.Patch.ToString(),
            },
        });

        // Error details are copied through unchanged, so callers must check ErrorCode and
        // ErrorMessage themselves; no exception is raised for them here.
        return Task.FromResult(new GetUrlResponse
        {
            Url = result.Url,
            ErrorCode = result.ErrorCode,
            ErrorMessage = result.ErrorMessage
        });
    }

    /// <summary>
    /// Get quick upload (ticket) URL.
    /// </summary>
    public Task<GetUrlResponse> GetQuickUploadUrl(ContainerUrlRequest request)
    {
        EnsureConnected();
        // Same blocking request shape and version conversion as GetShareAdminUrl, against a
        // different server method.
        var result = client!.GetQuickUploadUrl(new()
        {
            ContainerGuid = request.ContainerGuid,
            ProductId = request.ProductId,
            Culture = request.Culture,
            Version = new()
            {
                Major = request.Version.Major.ToString(),
                Minor = request.Version.Minor.ToString(),
                Patch = request.Version.Patch.ToString(),
            },
        });

        // As in GetShareAdminUrl, the reply's error fields are passed through without being turned
        // into exceptions.
        return Task.FromResult(new GetUrlResponse
        {
            Url = result.Url,
            ErrorCode = result.ErrorCode,
            ErrorMessage = result.ErrorMessage
        });
    }

    /// <summary>
    /// Raises external DatabaseChanged event.
    /// </summary>
    protected virtual void OnContainerChangedInvoked(ContainerChangeEvent containerChangedEvent)
    {
        // The null-conditional invoke means an event with no subscribers is dropped without error.
        DatabaseChangedEventInvoked?.Invoke(this, new ContainerChangedEventArgs(containerChangedEvent));
    }

    /// <summary>
    /// Registers the event callbacks.
    /// </summary>
    public async Task RegisterEventCallbacks(CancellationToken cancellationToken)
    {
        EnsureConnected();

        // A second call while the stream is open skips straight to completion without waiting,
        // because the flag below is set.
        if (!alreadyRegistered)
        {
            var request = new ClientIdRequest
            {
                ClientId = clientId.ToString("D")
            };

            // The token goes both to the call and to each MoveNext, so cancelling it stops the
            // read loop.
            try
            {
            using (requestStream = client!.RegisterEventCallbacks(request, cancellationToken: cancellationToken))
            {
                // The flag is set before the first read; the finally block clears it when the
                // stream ends, is cancelled or throws.
                alreadyRegistered = true;

                // The returned task stays pending while the stream is open; callers that await it
                // block until the server closes the stream, the token is cancelled or a case below
                // ends the loop.
                while (await requestStream.ResponseStream.MoveNext(cancellationToken))
                {
                    var eventType = requestStream.ResponseStream.Current;

                    switch (eventType.EventCase)
                    {
                        // A message with no event set ends listening by returning, which also
                        // disposes the stream through the using block.
                        case ContainerEventResponse.EventOneofCase.None:
                            logger?.LogWarning("Transfer event type none occurred.");
                            return;
                        // Change events are passed to OnContainerChangedInvoked one at a time, in
                        // arrival order.
                        case ContainerEventResponse.EventOneofCase.ContainerChangeEvent:
                            logger?.LogDebug($"{eventType.EventCase} event received.");
                            OnContainerChangedInvoked(eventType.ContainerChangeEvent);
                            break;
                        // Any other event case throws, which disposes the stream and faults the
                        // returned task.
                        default:
                            logger?.LogError("Unknown transfer event type.");
                            throw new ArgumentException("Unknown transfer event type");
                    }
                }
            }
            }
            finally
            {
                alreadyRegistered = false;
            }
        }
    }

    /// <summary>
    /// Unregisters event callbacks.
    /// </summary>
    public async Task UnregisterEventCallbacks(CancellationToken cancellationToken)
    {
        EnsureConnected();

        var request = new ClientIdRequest
        {
            ClientId = clientId.ToString("D")
        };

        // Sends the same clientId used for registration; alreadyRegistered is left to
        // RegisterEventCallbacks, which clears it when its stream ends.
        await client!.UnregisterEventCallbacksAsync(request, cancellationToken: cancellationToken);
    }


    /// <summary>
    /// Get the local container and online containers (specific information) .
    /// </summary>
    /// <param name="containerIds">Container ids. </param>
    /// <returns><see cref="GetLocalAndOnlineInfoResult"/> all the properties are optional. null, if no data is available</returns>
    /// <remarks>This operation is quite fast, no network operations are performed.</remarks>
    public async Task<List<GetLocalAndOnlineInfoResult>> GetLocalAndOnlineInfo(List<Guid> containerIds, CancellationToken cancellationToken)
    {
        EnsureConnected();

        var result = new List<GetLocalAndOnlineInfoResult>();

        // The collection initializer adds every formatted id to the repeated Guids field in list
        // order.
        var call = client!.GetLocalAndOnlineInfo(new()
        {
            Guids = { containerIds.Select(id => id.ToString("D")) }
        }, cancellationToken: cancellationToken);

        using (call)
        {
            var responseStream = call.ResponseStream;

            // The token is passed to the call but not to MoveNext, so cancellation reaches the
            // loop only through the call itself.
            while (await responseStream.MoveNext())
            {
                var containerDetails = responseStream.Current;

                // Local and online sides are mapped independently: a missing side becomes null,
                // and a missing content list becomes an empty list rather than null.
                var container = new GetLocalAndOnlineInfoResult()
                {
                    LocalContainer = containerDetails.LocalContainer is not null ? new Container
                    {
                        ContainerId = new Guid(containerDetails.LocalContainer.ContainerGuid),
                        CreateDate = containerDetails.LocalContainer.LastSyncDate.ToDateTime(),
                        IsDirty = containerDetails.LocalContainer.Isdirty,
                        StructureLocation = containerDetails.LocalContainer.StructureLocation,
                        ModifiedDate = containerDetails.LocalContainer.ModifiedDate.ToDateTime(),
                        Name = containerDetails.LocalContainer.Name,
                        SyncState = gRPCModelMapper.MapSyncState(containerDetails.LocalContainer.SyncState),
                        ContentInfo = containerDetails.LocalContainer.ContentInfo is not null ? containerDetails.LocalContainer.ContentInfo.Select(
                            content => new ContentInfo
                            {
                                ContentId = new Guid(content.ContentGuid),
                                ContentType = content.Type,
                                LastSyncDate = content.LastSyncDate.ToDateTime(),
                                ModifiedDate = content.ModifiedDate.ToDateTime(),
                                MimeType = content.MimeType,
                                Uri = content.Uri,
                                ContentLocation = content.ContentLocation,
                            }).ToList() : [],
                    } : null,

                    OnlineContainer = containerDetails.OnlineContainer is not null ? new Container
                    {
                        ContainerId = new Guid(containerDetails.OnlineContainer.ContainerGuid),
                        CreateDate = containerDetails.OnlineContainer.LastSyncDate.ToDateTime(),
                        IsDirty = containerDetails.OnlineContainer.Isdirty,
                        StructureLocation = containerDetails.OnlineContainer.StructureLocation,
                        ModifiedDate = containerDetails.OnlineContainer.ModifiedDate.ToDateTime(),
                        Name = containerDetails.OnlineContainer.Name,
                        SyncState = gRPCModelMapper.MapSyncState(containerDetails.OnlineContainer.SyncState),
                        ContentInfo = containerDetails.OnlineContainer.ContentInfo is not null ? containerDetails.OnlineContainer.ContentInfo.Select(
                            content => new ContentInfo
                            {
                                ContentId = new Guid(content.ContentGuid),
                                ContentType = content.Type,
                                LastSyncDate = content.LastSyncDate.ToDateTime(),
                                ModifiedDate = content.ModifiedDate.ToDateTime(),
                                MimeType = content.MimeType,
                                Uri = content.Uri,
                                ContentLocation = content.ContentLocation,
                            }).ToList() : [],
                    } : null
                };

                result.Add(container);
            }
        }

        return result;
    }

    #region IDisposable Support
    protected virtual void Dispose(bool disposing)
    {
        // Cleanup runs only on explicit disposal; a call with disposing false does nothing.
        if (disposing)
        {
            Cleanup();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        // Tells the runtime not to run a finalizer for this object once disposal has happened.
        GC.SuppressFinalize(this);
    }
    #endregion

    /// <summary>
    /// Resolves container <paramref name="resolveContainerId"/> in the given direction.
    /// </summary>
    public async Task<bool> Resolve(Guid resolveContainerId, SyncDirection direction, CancellationToken cancellationToken)
    {
        EnsureConnected();

        // The token is passed to the unary call, so cancelling it aborts the wait for the reply.
        var res = await client!.ResolveAsync(new ResolveRequest()
        {
            ContainerGuid = resolveContainerId.ToString("D"),
            Direction = direction
        }, cancellationToken: cancellationToken);

        // The reply's Succeeded flag is returned unchanged.
        return res.Succeeded;
    }
}
