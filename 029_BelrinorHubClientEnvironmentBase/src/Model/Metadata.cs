/*
 * One metadata entry: a string key and value, with creation and change times and a sync state.
 */
using System;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Model
{
    public class Metadata
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime ModifiedDate { get; set; }
        public SyncState SyncState { get; set; }
    }
}
