/*
 * Presents a hub transfer-finished event as ITransferFinishEventArgs. The container id and file
 * size are passed through unchanged, and the sync direction is translated to this library's enum.
 */
using Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs;
using CalsaVel.Vegas.SolreLio.Enum;
using CalsaVel.Vegas.SolreLio.HubEventArgs;
using CalsaVel.Vegas.SolreLio.Implementation.Enum;
using System;

namespace CalsaVel.Vegas.SolreLio.Implementation.HubEventArgs
{
    public class TransferFinishEventArgs : EventArgs, ITransferFinishEventArgs
    {
        private Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs.TransferFinishEventArgs _transferFinishEventArgs;
        public Guid ContainerId { get => _transferFinishEventArgs.ContainerId; }
        /// <summary>
        /// Runs Converter.Convert on every read, mapping the hub SyncDirection to
        /// SolreLio.Enum.SyncDirection.
        /// </summary>
        public SolreLio.Enum.SyncDirection SyncDirection { get => Converter.Convert(_transferFinishEventArgs.SyncDirection); }
        public long FileSize { get => _transferFinishEventArgs.FileSize; }
        public TransferFinishEventArgs(Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs.TransferFinishEventArgs transferFinishEventArgs)
        {
            _transferFinishEventArgs = transferFinishEventArgs;
        }
    }
}
