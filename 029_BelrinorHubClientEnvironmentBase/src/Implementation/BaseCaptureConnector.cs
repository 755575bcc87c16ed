/*
 * Listens on the hub's capture event stream and raises CaptureFinishedEventInvoked with the
 * message text of each capture-finished notification. RegisterEventCallbacks and
 * UnregisterEventCallbacks share one per-instance client id. A flag stops a second registration
 * from opening another stream, and Dispose passes teardown to the inherited Cleanup.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Interface;
using Belrinor.Hub.ClientEnvironment.gRPCInterface;
using Microsoft.Extensions.Logging;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Implementation
{
    public class BaseCaptureConnector : BaseConnector<HubCapture.HubCaptureClient>, IBaseCaptureConnector, IDisposable
    {
        public event EventHandler<CaptureFinishedEventArgs> CaptureFinishedEventInvoked;

        /// <summary>
        /// Sent in "D" form to both register and unregister, so the hub sees a single subscriber.
        /// </summary>
        private readonly Guid clientId = Guid.NewGuid();
        private readonly ILogger logger;
        /// <summary>
        /// Cleared when listening stops, so only a registration call made while a stream is open
        /// does nothing.
        /// </summary>
        private bool alreadyRegistered;

        private AsyncServerStreamingCall<CaptureEventResponse> requestStream;

        public BaseCaptureConnector(ILogger logger)
        {
            this.logger = logger;
        }


        protected virtual void OnCaptureFinishedInvoked(FinishedMessage captureFinishedEvent)
        {
            CaptureFinishedEventInvoked?.Invoke(this,
                new CaptureFinishedEventArgs(captureFinishedEvent));
        }

        /// <summary>
        /// Awaits until the stream ends, cancellation surfaces from MoveNext or an unrecognised
        /// message throws. Handlers run inline between reads.
        /// </summary>
        public async Task RegisterEventCallbacks(CancellationToken cancellationToken)
        {
            EnsureConnected();
            if (!alreadyRegistered)
            {
                try
                {
                using (requestStream =
                       client.RegisterEventCallbacks(new ClientIdRequest { ClientId = clientId.ToString("D") },
                           cancellationToken: cancellationToken))
                {
                    alreadyRegistered = true;

                    while (await requestStream.ResponseStream.MoveNext(cancellationToken))
                        switch (requestStream.ResponseStream.Current.EventCase)
                        {
                            case CaptureEventResponse.EventOneofCase.FinishedEvent:
                                logger?.LogDebug($"{requestStream.ResponseStream.Current.EventCase} event received.");
                                // Only the Message text is carried into the host-facing
                                // FinishedMessage.
                                OnCaptureFinishedInvoked(new FinishedMessage
                                {
                                    Message = requestStream.ResponseStream.Current.FinishedEvent.Message,
                                });
                                break;
                            // Unlike the authentication connector, a message with no event case
                            // also lands here, so it ends listening with an exception rather than
                            // a quiet return.
                            default:
                                logger?.LogError("Unknown transfer event type.");
                                throw new ArgumentException("Unknown transfer event type");
                        }
                }
                }
                finally
                {
                    alreadyRegistered = false;
                }
            }
        }

        public async Task UnregisterEventCallbacks(CancellationToken cancellationToken)
        {
            EnsureConnected();
            await client.UnregisterEventCallbacksAsync(
                new ClientIdRequest { ClientId = clientId.ToString("D") },
                cancellationToken: cancellationToken);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing) Cleanup();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
