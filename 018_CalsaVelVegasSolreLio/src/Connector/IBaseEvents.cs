/*
 * Groups the transfer events (cancel, error, finish, progress) with the mirroring event. Each
 * transfer argument carries a container Guid and a direction, while the mirroring argument carries
 * only whether mirroring is running.
 */
using System;
using CalsaVel.Vegas.SolreLio.HubEventArgs;

namespace CalsaVel.Vegas.SolreLio.Connector
{
    public interface IBaseEvents
    {
        event EventHandler<ITransferCancelEventArgs> TransferCancelEventInvoked;
        event EventHandler<ITransferErrorEventArgs> TransferErrorEventInvoked;
        event EventHandler<ITransferFinishEventArgs> TransferFinishEventInvoked;
        event EventHandler<ITransferProgressEventArgs> TransferProgressEventInvoked;
        event EventHandler<IMirroringEventArgs> MirroringEventInvoked;
    }
}
