/*
 * Adapts a hub base container connector to this program's container interface, converting models,
 * option objects and enums between the two sides. Every operation awaits the base call inside a
 * try block. Any exception is turned into an ErrorArgs and raised through ErrorEvent, and the
 * method then returns false or null instead of throwing. A caller that does not subscribe to
 * ErrorEvent therefore cannot tell a failure from an ordinary false or null result. Database
 * change notifications from the base connector are re-raised as DatabaseChangedEventInvoked, with
 * the handler attached in the constructor before callbacks are registered.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Implementation;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Interface;
using Microsoft.Extensions.Logging;
using CalsaVel.Vegas.SolreLio.Connector;
using CalsaVel.Vegas.SolreLio.Enum;
using CalsaVel.Vegas.SolreLio.Option;
using static CalsaVel.Vegas.VegasUtilities.Logger.Service;

namespace CalsaVel.Vegas.SolreLio.Implementation.Connector
{
    public class Container : IContainer
    {
        /// <summary>
        /// Built once in the constructor and used by every operation and by the change event.
        /// </summary>
        private IBaseContainerConnector _containerObject;
        /// <summary>
        /// Raised by HandleException for each failing operation; with no subscriber, a failure
        /// shows only as the false or null return.
        /// </summary>
        public event ErrorEventHandler ErrorEvent;

        public event EventHandler<IContainerChangedEventArgs> DatabaseChangedEventInvoked;

        public Container()
        {
            _containerObject = new BaseContainerConnector(new Microsoft.Extensions.Logging.LoggerFactory().CreateLogger<BaseContainerConnector>());

            _containerObject.DatabaseChangedEventInvoked += EventsConnector_DatabaseChangedEventInvoked;

            // The change handler is attached before this call, so it is already in place when
            // callbacks are registered.
            _containerObject.RegisterEventCallbacks();
        }

        private void EventsConnector_DatabaseChangedEventInvoked(object sender, ContainerChangedEventArgs e)
        {
            // The base arguments are wrapped in the implementation's container-changed type, and
            // this object is the sender.
            DatabaseChangedEventInvoked?.Invoke(this, new HubEventArgs.ContainerChangedEventArgs(e));
        }

        /// <summary>
        /// Shared failure path for every operation: it wraps the exception and raises ErrorEvent
        /// with this object as sender, and it does not rethrow.
        /// </summary>
        private void HandleException(Exception e)
        {
            var errorArgs = new HubEventArgs.ErrorArgs(e);
            ErrorEvent?.Invoke(this, errorArgs);
        }

        public async Task<bool> AddLinkTo(Guid addContainerId, Guid destinationContainerId)
        {
            try
            {
                return await _containerObject.AddLinkTo(addContainerId, destinationContainerId);
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            // Reached only when the base call threw, after ErrorEvent has been raised.
            return false;
        }

        public async Task<SolreLio.Model.IContainer> Create(string name, Guid contianerId,
            Guid parentContainerId = new Guid(), string contentFilePath = null)
        {
            try
            {
                // The optional parent id and content path are forwarded with their defaults
                // unchanged.
                var container = await _containerObject.Create(name, contianerId, parentContainerId, contentFilePath);
                // A null base result stays null; otherwise it is wrapped in the model container
                // type.
                return container == null ? null : new Model.Container(container);
            }
            catch (Exception e)
            {
                
                HandleException(e);
            }

            return null;
        }

        public async Task<bool> Delete(Guid containerId, Guid parentId, bool recursive)
        {
            try
            {
                return await _containerObject.Delete(containerId, parentId, recursive);
            }
            catch (Exception e)
            {
                
                HandleException(e);
            }

            return false;
        }

        public async Task<List<SolreLio.Model.IContainer>> Get(List<Guid> containerIds)
        {
            try
            {
                // A null id list returns null without calling the base connector or raising
                // ErrorEvent; an empty list is passed through to the base call.
                if (containerIds == null)
                {
                    return null;
                }

                // ConvertAll wraps each base container in a model container, keeping the order; if
                // the base call returns null, the null-conditional operator yields null.
                return (await _containerObject.Get(containerIds))?.ConvertAll<SolreLio.Model.IContainer>((input =>
                    new Model.Container(input)));
            }
            catch (Exception e)
            {
                
                HandleException(e);
            }

            return null;
        }

        public async Task<List<Guid>> List(Guid containerId = new Guid(), Filtering filteringOptions = null,
            Sorting sortingOptions = null, Paging pagingOptions = null)
        {
            try
            {
                // Each of the three option objects, all null by default, goes through
                // Option.Converter before the call, so the result for a null option depends on
                // that converter.
                return await _containerObject.List(containerId, 
                    Option.Converter.Convert(filteringOptions), 
                    Option.Converter.Convert(sortingOptions),
                    Option.Converter.Convert(pagingOptions));
            }
            catch (Exception e)
            {
                
                HandleException(e);
            }

            return null;
        }

        public async Task<bool> MoveTo(Guid movingContainerId, Guid sourceContainerId,
            Guid destinationContainerId)
        {
            try
            {
                return await _containerObject.MoveTo(movingContainerId, sourceContainerId, destinationContainerId);
            }
            catch (Exception e)
            {
                
                HandleException(e);
            }

            return false;
        }

        public async Task<bool> RemoveLinkFrom(Guid removeContainerId, Guid parentContainerId)
        {
            try
            {
                // This returns the base connector's own result unchanged, so a false return means
                // either a refusal from the base connector or a caught exception.
                return await _containerObject.RemoveLinkFrom(removeContainerId, parentContainerId);
            }
            catch (Exception e)
            {
                
                HandleException(e);
            }

            return false;
        }

        public async Task<SolreLio.Model.IContainer> Rename(Guid containerId, string newName)
        {
            try
            {
                var container = await _containerObject.Rename(containerId, newName);

                return new Model.Container(container);
            }
            catch (Exception e)
            {
                
                HandleException(e);
            }

            return null;
        }

        public async Task<bool> Synchronize(Guid containerId, SyncDirection direction, SyncDepth depth)
        {
            try
            {
                // Direction and depth are mapped to the base connector's enums by the
                // implementation converter before the call.
                return await _containerObject.Synchronize(containerId, Implementation.Enum.Converter.Convert(direction), Implementation.Enum.Converter.Convert(depth));
            }
            catch (Exception e)
            {
                
                HandleException(e);
            }

            return false;
        }

        public async Task<SolreLio.Model.IGetUrlResponse> GetShareAdminUrl(SolreLio.Model.IContainerUrlRequest request)
        {
            try
            {
                // The request is copied field by field into the base request model, including a
                // new Version object; a null request or null request.Version throws here and goes
                // through HandleException.
                var input = new Belrinor.Hub.ClientEnvironment.BaseConnector.Model.ContainerUrlRequest
                {
                    ContainerGuid = request.ContainerGuid,
                    ProductId = request.ProductId,
                    Culture = request.Culture,
                    Version = new Belrinor.Hub.ClientEnvironment.BaseConnector.Model.Version
                    {
                        Major = request.Version.Major,
                        Minor = request.Version.Minor,
                        Patch = request.Version.Patch
                    }
                };

                var result = await _containerObject.GetShareAdminUrl(input);

                // A null result from the base connector falls through to the final return null
                // without raising ErrorEvent.
                if (result != null)
                {
                    return new Model.GetUrlResponse(result);
                }
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            return null;
        }

        public async Task<SolreLio.Model.IGetUrlResponse> GetQuickUploadUrl(SolreLio.Model.IContainerUrlRequest request)
        {
            try
            {
                // Uses the same field-by-field mapping as GetShareAdminUrl, including the new
                // Version object.
                var input = new Belrinor.Hub.ClientEnvironment.BaseConnector.Model.ContainerUrlRequest
                {
                    ContainerGuid = request.ContainerGuid,
                    ProductId = request.ProductId,
                    Culture = request.Culture,
                    Version = new Belrinor.Hub.ClientEnvironment.BaseConnector.Model.Version
                    {
                        Major = request.Version.Major, Minor = request.Version.Minor, Patch = request.Version.Patch
                    }
                };

                var result = await _containerObject.GetQuickUploadUrl(input);

                if (result != null)
                {
                    return new Model.GetUrlResponse(result);
                }
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            return null;
        }

        public async Task<bool> Resolve(Guid resolveContainerId, SyncDirection direction, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                // The token is passed straight to the base call; if that call throws on
                // cancellation, the exception is caught like any other, reported through
                // ErrorEvent, and false is returned.
                return await _containerObject.Resolve(resolveContainerId,
                    Implementation.Enum.Converter.Convert(direction), cancellationToken);
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            return false;
        }

        public async Task<System.Collections.Generic.List<SolreLio.Model.IGetLocalAndOnlineInfoResult>>
            GetLocalAndOnlineInfo(System.Collections.Generic.List<Guid> containerIds,
                System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                // Each base result is converted into the model type in order; a null list from the
                // base connector yields null.
                return (await _containerObject.GetLocalAndOnlineInfo(containerIds, cancellationToken))?.ConvertAll<SolreLio.Model.IGetLocalAndOnlineInfoResult>(
                    input => new Model.GetLocalAndOnlineInfoResult(input));
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            return null;
        }
    }
}
