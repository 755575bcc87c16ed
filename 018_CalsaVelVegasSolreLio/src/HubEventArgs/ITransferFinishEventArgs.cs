/*
 * Reports a finished transfer with its container, direction and file size.
 */
using System;
using CalsaVel.Vegas.SolreLio.Enum;

namespace CalsaVel.Vegas.SolreLio.HubEventArgs
{
    public interface ITransferFinishEventArgs
    {
        Guid ContainerId { get; }
        SyncDirection SyncDirection { get; }
        long FileSize { get; }
    }
}
