/*
 * Turns a gRPC transfer progress event into .NET event data with the container, direction and byte
 * counts.
 */
using System;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Model;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs
{
    public class TransferProgressEventArgs : System.EventArgs
    {
        public Guid ContainerId { get; set; }
        public SyncDirection SyncDirection { get; set; }
        public long BytesTransferred { get; set; }
        /// <summary>
        /// Progress is BytesTransferred over TotalBytes, e.g. 250 of 1000 bytes gives 25%; both
        /// values are copied with no range check.
        /// </summary>
        public long TotalBytes { get; set; }

        public TransferProgressEventArgs(gRPCInterface.TransferProgressEvent progressEvent)
        {
            ContainerId = new Guid(progressEvent.ContainerGuid);
            SyncDirection = progressEvent.Direction;
            BytesTransferred = progressEvent.BytesTransferred;
            TotalBytes = progressEvent.TotalBytes;
        }
    }
}
