/*
 * Reports a failed transfer with its container, direction and error message.
 */
using System;
using CalsaVel.Vegas.SolreLio.Enum;

namespace CalsaVel.Vegas.SolreLio.HubEventArgs
{
    public interface ITransferErrorEventArgs
    {
        Guid ContainerId { get; }
        SyncDirection SyncDirection { get; }
        string ErrorMessage { get; }
    }
}
