/*
 * Adapts the library's transfer-cancel event args to ITransferCancelEventArgs, passing ContainerId
 * and CancelMessage through unchanged from the wrapped object.
 */
using BasicConnectorEventArgs = Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs;
using System;
using CalsaVel.Vegas.SolreLio.Enum;
using CalsaVel.Vegas.SolreLio.HubEventArgs;

namespace CalsaVel.Vegas.SolreLio.Implementation.HubEventArgs
{
    public class TransferCancelEventArgs : EventArgs, ITransferCancelEventArgs
    {
        private BasicConnectorEventArgs.TransferCancelEventArgs _transferCancelEventArgs;

        public Guid ContainerId { get { return _transferCancelEventArgs.ContainerId; } }
        /// <summary>
        /// Converted on every read through Enum.Converter, so a direction other than None, Up or
        /// Down throws ArgumentOutOfRangeException at the read, not at construction.
        /// </summary>
        public SyncDirection SyncDirection { get { return Enum.Converter.Convert(_transferCancelEventArgs.SyncDirection); } }
        public string CancelMessage { get { return _transferCancelEventArgs.CancelMessage; } }

        public TransferCancelEventArgs(BasicConnectorEventArgs.TransferCancelEventArgs transferCancelEventArgs)
        {
            _transferCancelEventArgs = transferCancelEventArgs;
        }
    }
}
