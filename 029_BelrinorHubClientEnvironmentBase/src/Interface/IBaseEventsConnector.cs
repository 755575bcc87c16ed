/*
 * Declares a connector that raises transfer events for cancel, error, finish and progress, plus a
 * mirroring state event. Callback registration is explicit: RegisterEventCallbacks lets its token
 * default, while UnregisterEventCallbacks needs one passed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Interface
{
    public interface IBaseEventsConnector
    {
        event EventHandler<TransferCancelEventArgs> TransferCancelEventInvoked;
        event EventHandler<TransferErrorEventArgs> TransferErrorEventInvoked;
        event EventHandler<TransferFinishEventArgs> TransferFinishEventInvoked;
        event EventHandler<TransferProgressEventArgs> TransferProgressEventInvoked;


        event EventHandler<MirroringEventArgs> MirroringEventInvoked;

        Task RegisterEventCallbacks(CancellationToken cancellationToken = default);
        Task UnregisterEventCallbacks(CancellationToken cancellationToken);
    }
}
