/*
 * Relays transfer and mirroring notifications from a hub base events connector to subscribers of
 * this program's own event types. The constructor builds the base connector, attaches one handler
 * per event and only then calls RegisterEventCallbacks. Each handler wraps the incoming base
 * arguments in the matching implementation argument type and raises the corresponding event with
 * this object as sender. The sender that the base connector passed in is not forwarded.
 */
using System;
using Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Implementation;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Interface;
using Microsoft.Extensions.Logging;


namespace CalsaVel.Vegas.SolreLio.Implementation.Connector
{
    public class BaseEvents : CalsaVel.Vegas.SolreLio.Connector.IBaseEvents
    {
        /// <summary>
        /// Set in the constructor, which attaches this object's handlers to it; if another instance
        /// is assigned later, it has none of those handlers, and the handlers stay on the earlier
        /// instance.
        /// </summary>
        public IBaseEventsConnector _baseEventsConnector;

        public event EventHandler<SolreLio.HubEventArgs.ITransferCancelEventArgs>
            TransferCancelEventInvoked;

        public event EventHandler<SolreLio.HubEventArgs.ITransferErrorEventArgs>
            TransferErrorEventInvoked;

        public event EventHandler<SolreLio.HubEventArgs.ITransferFinishEventArgs>
            TransferFinishEventInvoked;

        public event EventHandler<SolreLio.HubEventArgs.ITransferProgressEventArgs>
            TransferProgressEventInvoked;

        public event EventHandler<SolreLio.HubEventArgs.IMirroringEventArgs>
            MirroringEventInvoked;

        public BaseEvents()
        {
            // A new LoggerFactory is created here with no providers added, and the logger it
            // creates is handed to the base connector.
            _baseEventsConnector =
                new BaseEventsConnector(new Microsoft.Extensions.Logging.LoggerFactory().CreateLogger<BaseAuthenticationConnector>());


            _baseEventsConnector.TransferCancelEventInvoked += EventsConnector_TransferCancelEventInvoked;
            _baseEventsConnector.TransferErrorEventInvoked += EventsConnector_TransferErrorEventInvoked;
            _baseEventsConnector.TransferFinishEventInvoked += EventsConnector_TransferFinishEventInvoked;
            _baseEventsConnector.TransferProgressEventInvoked += EventsConnector_TransferProgressEventInvoked;
            _baseEventsConnector.MirroringEventInvoked += EventsConnector_MirroringEventInvoked;

            // All five handlers are attached before this call, so they are already in place when
            // the base connector registers its callbacks.
            _baseEventsConnector.RegisterEventCallbacks();
        }

        public void EventsConnector_TransferCancelEventInvoked(object sender, TransferCancelEventArgs e)
        {
            // With no subscriber, the null-conditional call also skips evaluating its arguments,
            // so no wrapper argument object is built.
            TransferCancelEventInvoked?.Invoke(this, new SolreLio.Implementation.HubEventArgs.TransferCancelEventArgs(e));
        }

        public void EventsConnector_TransferErrorEventInvoked(object sender, Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs.TransferErrorEventArgs e)
        {
            // Same relay pattern as the cancel handler: the base arguments are wrapped, and this
            // object is the sender.
            TransferErrorEventInvoked?.Invoke(this, new SolreLio.Implementation.HubEventArgs.TransferErrorEventArgs(e));
        }

        public void EventsConnector_TransferFinishEventInvoked(object sender, Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs.TransferFinishEventArgs e)
        {
            TransferFinishEventInvoked?.Invoke(this, new SolreLio.Implementation.HubEventArgs.TransferFinishEventArgs(e));
        }

        public void EventsConnector_TransferProgressEventInvoked(object sender, Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs.TransferProgressEventArgs e)
        {
            TransferProgressEventInvoked?.Invoke(this, new SolreLio.Implementation.HubEventArgs.TransferProgressEventArgs(e));
        }

        public void EventsConnector_MirroringEventInvoked(object sender, Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs.MirroringEventArgs e)
        {
            // Mirroring notifications follow the same wrap-and-raise path as the four transfer
            // events.
            MirroringEventInvoked?.Invoke(this, new SolreLio.Implementation.HubEventArgs.MirroringEventArgs(e));
        }
    }
}
