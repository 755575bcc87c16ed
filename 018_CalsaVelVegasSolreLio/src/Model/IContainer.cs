/*
 * Gives a read-only view of a container: its identity, name, content entries, where its structure
 * lives, its dates, a dirty flag and its sync state.
 */
using CalsaVel.Vegas.SolreLio.Enum;
using System;
using System.Collections.Generic;

namespace CalsaVel.Vegas.SolreLio.Model
{
    public interface IContainer
    {
        Guid ContainerId { get; }
        string Name { get; }
        IList<IContentInfo> ContentInfo { get; }
        Location StructureLocation { get; }
        DateTime CreateDate { get; }
        DateTime ModifiedDate { get; }
        bool IsDirty { get; }
        SyncState SyncState { get; }
    }

}
