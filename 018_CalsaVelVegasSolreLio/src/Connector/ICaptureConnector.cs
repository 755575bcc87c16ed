/*
 * Exposes one event, raised with a message when a capture finishes.
 */
using System;
using CalsaVel.Vegas.SolreLio.HubEventArgs;

namespace CalsaVel.Vegas.SolreLio.Connector
{
    public interface ICaptureConnector
    {
        event EventHandler<ICaptureFinishedEventArgs> CaptureFinishedEventInvoked;
    }
}
