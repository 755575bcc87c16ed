/*
 * Presents a hub capture-finished event as ICaptureFinishedEventArgs by holding the hub args and
 * reading from them.
 */
using Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs;
using CalsaVel.Vegas.SolreLio.HubEventArgs;
using System;

namespace CalsaVel.Vegas.SolreLio.Implementation.HubEventArgs
{
    public class CaptureFinishedEventArgs : EventArgs, ICaptureFinishedEventArgs
    {
        private Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs.CaptureFinishedEventArgs _captureFinishedEventArgs;
        /// <summary>
        /// The message is read from the wrapped args on each access, so a null wrapped object
        /// throws here and not in the constructor.
        /// </summary>
        public string Message { get => _captureFinishedEventArgs.Message; }
        public CaptureFinishedEventArgs(Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs.CaptureFinishedEventArgs captureFinishedEventArgs)
        {
            _captureFinishedEventArgs = captureFinishedEventArgs;
        }
    }
}
