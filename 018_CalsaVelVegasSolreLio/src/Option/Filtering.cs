/*
 * Collects filter options passed to container listing. File size bounds are nullable longs, the
 * other criteria are lists, and every property starts as null until set.
 */
using System.Collections.Generic;
using CalsaVel.Vegas.SolreLio.Enum;

namespace CalsaVel.Vegas.SolreLio.Option
{
    public class Filtering
    {
        public long? MinFileSize { get; set; }
        public long? MaxFileSize { get; set; }
        public IList<SyncState> SyncStates { get; set; }
        public IList<string> MimeTypes { get; set; }
        public IList<string> Keywords { get; set; }
        public IList<string> MetadataKeys { get; set; }
        public IList<string> Names { get; set; }
        public IList<ContainerType> ContainerTypes { get; set; }
    }
}
