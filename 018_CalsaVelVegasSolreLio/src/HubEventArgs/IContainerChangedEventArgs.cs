/*
 * Identifies, by Guid, the container whose change an event reports.
 */
using System;

namespace CalsaVel.Vegas.SolreLio.HubEventArgs
{
    public interface IContainerChangedEventArgs
    {
        Guid ContainerId { get; }
    } 
}
