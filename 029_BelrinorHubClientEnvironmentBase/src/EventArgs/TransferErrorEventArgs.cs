/*
 * Turns a gRPC transfer error event into .NET event data carrying the container, the sync
 * direction and the error text.
 */
using System;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Model;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs
{
    public class TransferErrorEventArgs : System.EventArgs
    {
        public Guid ContainerId { get; set; }
        public SyncDirection SyncDirection { get; set; }
        public string ErrorMessage { get; set; }

        public TransferErrorEventArgs(gRPCInterface.TransferErrorEvent errorEvent)
        {
            ContainerId = new Guid(errorEvent.ContainerGuid);
            SyncDirection = errorEvent.Direction;
            // The gRPC Exception field is a string and is kept as ErrorMessage; no exception
            // object is rebuilt.
            ErrorMessage = errorEvent.Exception;
        }
    }
}
