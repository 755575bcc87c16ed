/*
 * Turns a gRPC transfer finish event into .NET event data with the container, direction, file size
 * and content identifier.
 */
using System;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Model;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs
{
    public class TransferFinishEventArgs : System.EventArgs
    {
        public Guid ContainerId { get; set; }
        public SyncDirection SyncDirection { get; set; }
        public long FileSize { get; set; }
        public Guid ContentId { get; set; }

        public TransferFinishEventArgs(gRPCInterface.TransferFinishEvent finishEvent)
        {
            ContainerId = new Guid(finishEvent.ContainerGuid);
            SyncDirection = finishEvent.Direction;
            FileSize = finishEvent.FileSize;
            // Both identifiers go through the Guid constructor, so a malformed container or
            // content identifier makes construction throw.
            ContentId = new Guid(finishEvent.ContentGuid);
        }
    }
}
