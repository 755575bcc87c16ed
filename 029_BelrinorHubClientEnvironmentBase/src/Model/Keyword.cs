/*
 * Holds a keyword's name, its creation and last-modified times and its sync state, with no logic
 * of its own.
 */
using System;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Model
{
    public class Keyword
    {
        public string Name { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime ModifiedDate { get; set; }
        public SyncState SyncState { get; set; }
    }
}
