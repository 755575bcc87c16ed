/*
 * Holds the List criteria as nullable values and lists; FilterOptionsMapper copies each non-null
 * one into the ContainerFilter message and skips the rest.
 */
using System.Collections.Generic;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Model;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Options
{
    /// <summary>Which containers List returns; a null criterion does not filter. Made by FilteringOptionsBuilder.</summary>
    public class FilteringOptions
    {
        /// <summary>
        /// Size bounds; a null one leaves that end of the range open.
        /// </summary>
        public long? MinFileSize { get; internal set; }
        public long? MaxFileSize { get; internal set; }
        /// <summary>
        /// Model sync states, converted by name to wire values when mapped.
        /// </summary>
        public IList<SyncState> SyncStates { get; internal set; }
        public IList<string> MimeTypes { get; internal set; }
        public IList<string> Keywords { get; internal set; }
        public IList<string> MetadataKeys { get; internal set; }
        public IList<string> Names { get; internal set; }
        public IList<ContainerType> ContainerTypes { get; internal set; }
    }
}
