/*
 * Reports a cancelled transfer: which container, in which direction, and the cancel message.
 */
using System;
using CalsaVel.Vegas.SolreLio.Enum;

namespace CalsaVel.Vegas.SolreLio.HubEventArgs
{
    public interface ITransferCancelEventArgs
    {
        Guid ContainerId { get; }
        SyncDirection SyncDirection { get; }
        string CancelMessage { get; }
    }
}
