/*
 * Converts a gRPC container change event into .NET event data; the Guid constructor throws on a
 * malformed identifier.
 */
using System;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs
{
    public class ContainerChangedEventArgs : System.EventArgs
    {
        public Guid ContainerId { get; set; }

        public ContainerChangedEventArgs(gRPCInterface.ContainerChangeEvent containerChangeEvent)
        {
            ContainerId = new Guid(containerChangeEvent.ContainerGuid);
        }
    }
}
