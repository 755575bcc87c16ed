/*
 * Adapts the hub library's container-changed event args to IContainerChangedEventArgs by keeping
 * the library object and reading ContainerId from it on each access, rather than storing the id
 * separately.
 */
using BasicConnectedEventArgs = Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs;
using System;
using CalsaVel.Vegas.SolreLio.Connector;

namespace CalsaVel.Vegas.SolreLio.Implementation.HubEventArgs
{
    public class ContainerChangedEventArgs : EventArgs, IContainerChangedEventArgs
    {
        private BasicConnectedEventArgs.ContainerChangedEventArgs _containerChangedEventArgs;

        public Guid ContainerId { get { return _containerChangedEventArgs.ContainerId; } }

        public ContainerChangedEventArgs(BasicConnectedEventArgs.ContainerChangedEventArgs containerChangedEventArgs)
        {
            _containerChangedEventArgs = containerChangedEventArgs;
        }
    }
}
