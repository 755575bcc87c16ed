/*
 * Declares a connector that raises a capture-finished event, with methods to register and
 * unregister its callbacks, each taking a cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Interface
{
    public interface IBaseCaptureConnector
    {
        event EventHandler<CaptureFinishedEventArgs> CaptureFinishedEventInvoked;

        Task RegisterEventCallbacks(CancellationToken cancellationToken = default);
        Task UnregisterEventCallbacks(CancellationToken cancellationToken);
    }
}
