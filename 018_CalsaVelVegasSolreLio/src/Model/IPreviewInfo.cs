/*
 * Holds a settable preview record with content id, MIME type, URI, and sync and modification
 * dates.
 */
using System;

namespace CalsaVel.Vegas.SolreLio.Model
{
    public interface IPreviewInfo
    {
        Guid ContentId { get; set; }
        string MimeType { get; set; }
        string Uri { get; set; }
        DateTime LastSyncDate { get; set; }
        DateTime ModifiedDate { get; set; }
    }
}
