/*
 * Turns a gRPC transfer cancel event into .NET event data carrying the container, the sync
 * direction and the cancel message.
 */
using System;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Model;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs
{
    public class TransferCancelEventArgs : System.EventArgs
    {
        public Guid ContainerId { get; set; }
        public SyncDirection SyncDirection { get; set; }
        public string CancelMessage { get; set; }

        public TransferCancelEventArgs(gRPCInterface.TransferCancelEvent cancelEvent)
        {
            // A malformed container identifier makes the Guid constructor, and so this
            // constructor, throw.
            ContainerId = new Guid(cancelEvent.ContainerGuid);
            SyncDirection = cancelEvent.Direction;
            CancelMessage = cancelEvent.CancelMessage;
        }
    }
}
