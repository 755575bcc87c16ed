/*
 * Presents a hub mirroring event as IMirroringEventArgs. Running is read straight from the wrapped
 * hub args each time it is accessed.
 */
using Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs;
using CalsaVel.Vegas.SolreLio.HubEventArgs;
using System;

namespace CalsaVel.Vegas.SolreLio.Implementation.HubEventArgs
{
    public class MirroringEventArgs : EventArgs, IMirroringEventArgs
    {
        private Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs.MirroringEventArgs _mirroringEventArgs;
        public bool Running { get => _mirroringEventArgs.Running; }
        public MirroringEventArgs(Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs.MirroringEventArgs mirroringEventArgs)
        {
            _mirroringEventArgs = mirroringEventArgs;
        }
    }
}
