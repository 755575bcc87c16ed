/*
 * Presents hub transfer-progress events as ITransferProgressEventArgs. Every value is read from
 * the wrapped hub args on access, and only the sync direction is converted.
 */
using Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs;
using CalsaVel.Vegas.SolreLio.Enum;
using CalsaVel.Vegas.SolreLio.HubEventArgs;
using CalsaVel.Vegas.SolreLio.Implementation.Enum;
using System;

namespace CalsaVel.Vegas.SolreLio.Implementation.HubEventArgs
{
    public class TransferProgressEventArgs : EventArgs, ITransferProgressEventArgs
    {
        private Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs.TransferProgressEventArgs _transferProgressEventArgs;
        /// <summary>
        /// Raw byte counts are passed through unchanged. No ratio is computed here, so a caller
        /// that wants a percentage divides BytesTransferred by TotalBytes itself and must handle a
        /// zero TotalBytes.
        /// </summary>
        public long BytesTransferred { get => _transferProgressEventArgs.BytesTransferred; }
        public Guid ContainerId { get => _transferProgressEventArgs.ContainerId; }
        /// <summary>
        /// Translated through Converter.Convert on each read.
        /// </summary>
        public SolreLio.Enum.SyncDirection SyncDirection { get => Converter.Convert(_transferProgressEventArgs.SyncDirection); }
        public long TotalBytes { get => _transferProgressEventArgs.TotalBytes; }
        public TransferProgressEventArgs(Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs.TransferProgressEventArgs transferProgressEventArgs)
        {
            _transferProgressEventArgs = transferProgressEventArgs;
        }
    }
}
