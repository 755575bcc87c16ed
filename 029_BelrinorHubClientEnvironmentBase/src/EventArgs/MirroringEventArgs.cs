/*
 * Turns a gRPC mirroring event into .NET event data that holds only its running flag.
 */
using System;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs
{
    public class MirroringEventArgs : System.EventArgs
    {
        public bool Running { get; set; }

        public MirroringEventArgs(gRPCInterface.MirroringEvent mirroringEvent)
        {
            Running = mirroringEvent.Running;
        }
    }
}
