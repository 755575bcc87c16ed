/*
 * Wraps a hub content entry as IContentInfo. The id, uri, MIME type and dates pass through
 * unchanged, and the content type and location are converted on each read.
 */
using CalsaVel.Vegas.SolreLio.Enum;
using CalsaVel.Vegas.SolreLio.Implementation.Enum;
using CalsaVel.Vegas.SolreLio.Model;
using System;

namespace CalsaVel.Vegas.SolreLio.Implementation.Model
{
    public class ContentInfo : IContentInfo
    {
        private Belrinor.Hub.ClientEnvironment.BaseConnector.Model.ContentInfo _hubContentInfo;
        public ContentInfo(Belrinor.Hub.ClientEnvironment.BaseConnector.Model.ContentInfo contentInfo)
        {
            _hubContentInfo = contentInfo;
        }
        public Guid ContentId => _hubContentInfo.ContentId;
        /// <summary>
        /// Converter.Convert maps the hub ContentType to SolreLio.Enum.ContentType. An overload
        /// with the same name handles Location below.
        /// </summary>
        public SolreLio.Enum.ContentType ContentType => Converter.Convert(_hubContentInfo.ContentType);
        public string Uri => _hubContentInfo.Uri;
        public string MimeType => _hubContentInfo.MimeType;
        public DateTime LastSyncDate => _hubContentInfo.LastSyncDate;
        public DateTime ModifiedDate => _hubContentInfo.ModifiedDate;
        public SolreLio.Enum.Location ContentLocation => Converter.Convert(_hubContentInfo.ContentLocation);
    }
}
