/*
 * Opens one long-lived server stream to the hub for this instance's client id and turns each
 * message on it into a .NET event. RegisterEventCallbacks reads the stream in a loop and switches
 * on which event a message carries. It hands that event to the matching protected On... method,
 * which wraps it in an event-args object and raises the public event. UnregisterEventCallbacks
 * sends the same client id in a separate unary call. Handlers run inside the read loop, so a slow
 * handler delays the next message, and an exception from a handler ends the loop and surfaces from
 * RegisterEventCallbacks.
 */
using System;
using System.Threading.Tasks;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Interface;
using Belrinor.Hub.ClientEnvironment.gRPCInterface;
using Belrinor.Hub.ClientEnvironment.gRPCInterface.HubEvents;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Implementation
{
    /// <summary>
    /// Represents a hub event connector.
    /// </summary>
    public class BaseEventsConnector : BaseConnector<HubEventsClient>, IBaseEventsConnector
    {
        #region Properties
        /// <summary>
        /// Event fires when a file transfer begins and whenever data is sent/received.
        /// </summary>
        public event EventHandler<TransferProgressEventArgs> TransferProgressEventInvoked;

        /// <summary>
        /// Event fires when a file transfer is cancelled by remote.
        /// </summary>
        public event EventHandler<TransferCancelEventArgs> TransferCancelEventInvoked;

        /// <summary>
        /// Event fires when a file transfer has failed.
        /// </summary>
        public event EventHandler<TransferErrorEventArgs> TransferErrorEventInvoked;

        /// <summary>
        /// Event fires when a file transfer has finished.
        /// </summary>
        public event EventHandler<TransferFinishEventArgs> TransferFinishEventInvoked;

        /// <summary>
        /// Event fires for mirroring events like mirroring start or finish.
        /// </summary>
        public event EventHandler<MirroringEventArgs> MirroringEventInvoked;
        /// <summary>
        /// Created once per instance and sent in "D" format (hyphenated, no braces) by both
        /// RegisterEventCallbacks and UnregisterEventCallbacks, so both calls name the same client.
        /// </summary>
        private readonly Guid clientId = Guid.NewGuid();

        #region Private properties
        /// <summary>
        /// Holds the active streaming call while RegisterEventCallbacks reads it; the using block
        /// disposes it when the loop ends, returns or throws, and the field keeps the disposed
        /// reference afterwards.
        /// </summary>
        private AsyncServerStreamingCall<EventResponse> requestStream;

        private readonly ILogger logger;

        /// <summary>
        /// Set to true as soon as the stream is opened and cleared when listening stops, so a
        /// RegisterEventCallbacks call made while a stream is open returns at once without opening
        /// another.
        /// </summary>
        private bool alreadyRegistered;
        #endregion
        #endregion

        #region Constructors
        /// <summary>
        /// Constructs a <see cref="BaseEventsConnector"/> object.
        /// </summary>
        /// <param name="logger"></param>
        public BaseEventsConnector(ILogger logger)
        {
            // The logger may be null; every use goes through ?. so logging is then skipped.
            this.logger = logger;
        }
        #endregion

        #region Methods

        #region Event raising

        /// <summary>
        /// Will be called when a <see cref="TransferProgressEvent"/> occurred.
        /// </summary>
        /// <param name="transferProgressEvent"></param>
        protected virtual void OnHubTransferProgressInvoked(TransferProgressEvent transferProgressEvent)
        {
            // The null-conditional invoke skips raising when no handler is attached; each raise
            // builds a fresh args object around the received protobuf message, and the same
            // pattern holds for the other On... methods below.
            TransferProgressEventInvoked?.Invoke(this, new TransferProgressEventArgs(transferProgressEvent));
        }

        /// <summary>
        /// Will be called when a <see cref="TransferCancelEvent"/> occurred.
        /// </summary>
        /// <param name="transferCancelEvent"></param>
        protected virtual void OnHubTransferCancelInvoked(TransferCancelEvent transferCancelEvent)
        {
            TransferCancelEventInvoked?.Invoke(this, new TransferCancelEventArgs(transferCancelEvent));
        }

        /// <summary>
        /// Will be called when a <see cref="TransferErrorEvent"/> occurred.
        /// </summary>
        /// <param name="transferErrorEvent"></param>
        protected virtual void OnHubTransferErrorInvoked(TransferErrorEvent transferErrorEvent)
        {
            TransferErrorEventInvoked?.Invoke(this, new TransferErrorEventArgs(transferErrorEvent));
        }

        /// <summary>
        /// Will be called when a <see cref="TransferFinishEvent"/> occurred.
        /// </summary>
        /// <param name="transferFinishEvent"></param>
        protected virtual void OnHubTransferFinishedInvoked(TransferFinishEvent transferFinishEvent)
        {
            TransferFinishEventInvoked?.Invoke(this, new TransferFinishEventArgs(transferFinishEvent));
        }

        /// <summary>
        /// Will be called when a <see cref="MirroringEvent"/> occurred.
        /// </summary>
        /// <param name="mirroringEvent"></param>
        protected virtual void OnMirroringInvoked(MirroringEvent mirroringEvent)
        {
            MirroringEventInvoked?.Invoke(this, new MirroringEventArgs(mirroringEvent));
        }
        #endregion

        /// <summary>
        /// <inheritdoc cref="IBaseEventsConnector.RegisterEventCallbacks"/>
        /// </summary>
        /// <param name="cancellationToken"></param>
        public async Task RegisterEventCallbacks(System.Threading.CancellationToken cancellationToken)
        {
            // Runs before the registration check, so it is also called when the method then
            // returns without doing anything.
            EnsureConnected();
            if (!alreadyRegistered)
            {
                // The cancellation token goes both to the call and to every MoveNext, so
                // cancelling stops the call and also a pending read.
                try
                {
                using (requestStream = client.RegisterEventCallbacks(new ClientIdRequest { ClientId = clientId.ToString("D") }, cancellationToken: cancellationToken))
                {
                    alreadyRegistered = true;
                    // Awaits each message in turn; the returned task stays pending for as long as
                    // the hub keeps the stream open and completes normally when the hub ends it.
                    while (await requestStream.ResponseStream.MoveNext(cancellationToken))
                    {
                        // The @ prefix is needed because event is a C# keyword.
                        var @event = requestStream.ResponseStream.Current;
                        switch (@event.EventCase)
                        {
                            case EventResponse.EventOneofCase.TransferProgressEvent:
                                logger?.LogDebug($"{@event.EventCase} event received.");
                                OnHubTransferProgressInvoked(@event.TransferProgressEvent);
                                break;
                            case EventResponse.EventOneofCase.TransferErrorEvent:
                                logger?.LogDebug($"{@event.EventCase} event received.");
                                OnHubTransferErrorInvoked(@event.TransferErrorEvent);
                                break;
                            case EventResponse.EventOneofCase.TransferCancelEvent:
                                logger?.LogDebug($"{@event.EventCase} event received.");
                                OnHubTransferCancelInvoked(@event.TransferCancelEvent);
                                break;
                            case EventResponse.EventOneofCase.TransferFinishEvent:
                                logger?.LogDebug($"{@event.EventCase} event received.");
                                OnHubTransferFinishedInvoked(@event.TransferFinishEvent);
                                break;
                            // A message with no event set ends reading: the method returns and
                            // the using block disposes the call.
                            case EventResponse.EventOneofCase.None:
                                logger?.LogWarning("Transfer event type none occurred.");
                                return;
                            case EventResponse.EventOneofCase.MirroringEvent:
                                // The mirroring log line also records the Running flag, so start
                                // and finish can be told apart in the log.
                                logger?.LogDebug($"{@event.EventCase} event received. Mirroring running: {@event.MirroringEvent.Running}");
                                OnMirroringInvoked(@event.MirroringEvent);
                                break;
                            // Reached for a oneof case that this switch does not handle; the
                            // exception leaves the loop, disposes the call and faults the returned
                            // task.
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
        /// <inheritdoc cref="IBaseEventsConnector.UnregisterEventCallbacks"/>
        /// </summary>
        /// <param name="cancellationToken"></param>
        public async Task UnregisterEventCallbacks(System.Threading.CancellationToken cancellationToken)
        {
            EnsureConnected();
            // Sends the same client id as RegisterEventCallbacks; it touches neither requestStream
            // nor alreadyRegistered, which RegisterEventCallbacks clears when its stream ends.
            await client.UnregisterEventCallbacksAsync(new ClientIdRequest { ClientId = clientId.ToString("D") }, cancellationToken: cancellationToken);
        }
        #endregion

        #region Dispose implementation

        /// <summary>
        /// Dispose method.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Cleanup from the base class runs only on explicit disposal; with disposing false
            // nothing happens.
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
