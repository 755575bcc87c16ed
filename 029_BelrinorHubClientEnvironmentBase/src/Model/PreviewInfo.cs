/*
 * A preview's content id, MIME type and URI, with the times it was last synced and modified.
 */
using System;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Model
{
    public class PreviewInfo
    {
        public Guid ContentId { get; set; }
        public string MimeType { get; set; }
        public string Uri { get; set; }
        public DateTime LastSyncDate { get; set; }
        public DateTime ModifiedDate { get; set; }
    }
}
