/*
 * A container record: its id, name, content items, location, timestamps, a dirty flag and a sync
 * state. ContentInfo starts as an empty list, so it is null only if a caller sets it so.
 */
using System;
using System.Collections.Generic;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Model
{
    public class Container
    {
        public Guid ContainerId { get; set; }
        public string Name { get; set; }
        public List<ContentInfo> ContentInfo { get; set; } = new List<ContentInfo>();
        public Location StructureLocation { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime ModifiedDate { get; set; }
        public bool IsDirty { get; set; }
        public SyncState SyncState { get; set; }
    }
}
