/*
 * Wraps a gRPC capture-finished message as .NET event data, copying only its message text at
 * construction.
 */
using System;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs
{
    public class CaptureFinishedEventArgs : System.EventArgs
    {
        public string Message { get; set; }

        public CaptureFinishedEventArgs(gRPCInterface.FinishedMessage captureFinishedMessage)
        {
            Message = captureFinishedMessage.Message;
        }
    }
}
