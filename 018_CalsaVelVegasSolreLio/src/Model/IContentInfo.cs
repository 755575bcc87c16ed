/*
 * Describes one content entry of a container: its id, whether it is content or preview, URI, MIME
 * type, dates and where it is stored.
 */
using System;
using CalsaVel.Vegas.SolreLio.Enum;

namespace CalsaVel.Vegas.SolreLio.Model
{
    public interface IContentInfo
    {
        Guid ContentId { get; }
        ContentType ContentType { get; }
        string Uri { get; }
        string MimeType { get; }
        DateTime LastSyncDate { get; }
        DateTime ModifiedDate { get; }
        Location ContentLocation { get; }
    }

}
