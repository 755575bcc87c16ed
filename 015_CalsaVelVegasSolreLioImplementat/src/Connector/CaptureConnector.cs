/*
 * Forwards the capture-finished notification from a hub base capture connector as this program's
 * own event. The constructor attaches the handler before registering callbacks, and the handler
 * wraps the base arguments and raises the event with this object as sender.
 */
using System;
using Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Implementation;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Interface;
using Microsoft.Extensions.Logging;
using CalsaVel.Vegas.SolreLio.Connector;

namespace CalsaVel.Vegas.SolreLio.Implementation.Connector
{
    public class CaptureConnector : CalsaVel.Vegas.SolreLio.Connector.ICaptureConnector
    {
        public IBaseCaptureConnector _baseCaptureConnector;

        public event EventHandler<SolreLio.HubEventArgs.ICaptureFinishedEventArgs>
            CaptureFinishedEventInvoked;

        public CaptureConnector()
        {
            _baseCaptureConnector =
                new BaseCaptureConnector(new Microsoft.Extensions.Logging.LoggerFactory().CreateLogger<BaseCaptureConnector>());


            _baseCaptureConnector.CaptureFinishedEventInvoked += EventsConnector_CaptureFinishedEventInvoked;

            _baseCaptureConnector.RegisterEventCallbacks();
        }

        public void EventsConnector_CaptureFinishedEventInvoked(object sender, CaptureFinishedEventArgs e)
        {
            // When nobody subscribes, the null-conditional call skips evaluating its arguments, so
            // the wrapper is never constructed.
            CaptureFinishedEventInvoked?.Invoke(this,
                new SolreLio.Implementation.HubEventArgs.CaptureFinishedEventArgs(e));
        }
    }
}
