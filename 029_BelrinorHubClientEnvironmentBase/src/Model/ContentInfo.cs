/*
 * One content item of a container: id, type, URI, MIME type, sync and modification times, and
 * location. Container.ContentInfo holds a list of these.
 */
using System;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Model
{
    public class ContentInfo
    {
        public Guid ContentId { get; set; }
        public ContentType ContentType { get; set; }
        public string Uri { get; set; }
        public string MimeType { get; set; }
        public DateTime LastSyncDate { get; set; }
        public DateTime ModifiedDate { get; set; }
        public Location ContentLocation { get; set; }
    }
}
