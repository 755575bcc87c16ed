/*
 * Adapts the library's transfer-error event args to ITransferErrorEventArgs; ContainerId and
 * ErrorMessage come straight from the wrapped object at each access.
 */
using System;
using BasicConnectorEventArgs = Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs;
using CalsaVel.Vegas.SolreLio.Enum;
using CalsaVel.Vegas.SolreLio.HubEventArgs;

namespace CalsaVel.Vegas.SolreLio.Implementation.HubEventArgs
{
    public class TransferErrorEventArgs : EventArgs, ITransferErrorEventArgs
    {
        private BasicConnectorEventArgs.TransferErrorEventArgs _transferErrorEventArgs;

        public Guid ContainerId { get { return _transferErrorEventArgs.ContainerId; } }
        /// <summary>
        /// Mapped by name on each access, so the library's Up reads as Up, and an unlisted value
        /// throws here rather than when the args are created.
        /// </summary>
        public SyncDirection SyncDirection { get { return Enum.Converter.Convert(_transferErrorEventArgs.SyncDirection); } }
        public string ErrorMessage { get { return _transferErrorEventArgs.ErrorMessage; } }

        public TransferErrorEventArgs(BasicConnectorEventArgs.TransferErrorEventArgs transferErrorEventArgs)
        {
            _transferErrorEventArgs = transferErrorEventArgs;
        }
    }
}
