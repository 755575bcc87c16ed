/*
 * Reports the progress of one container's transfer in one direction as a byte count against a
 * total.
 */
using System;
using CalsaVel.Vegas.SolreLio.Enum;

namespace CalsaVel.Vegas.SolreLio.HubEventArgs
{
    public interface ITransferProgressEventArgs
    {
        Guid ContainerId { get; }
        SyncDirection SyncDirection { get; }
        long BytesTransferred { get; }
        long TotalBytes { get; }
    }
}
