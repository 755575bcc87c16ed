/*
 * Wraps a hub preview entry as IPreviewInfo. Every property is read-write and forwards directly to
 * the wrapped hub object.
 */
using CalsaVel.Vegas.SolreLio.Model;
using System;

namespace CalsaVel.Vegas.SolreLio.Implementation.Model
{
    public class PreviewInfo : IPreviewInfo
    {
        private Belrinor.Hub.ClientEnvironment.BaseConnector.Model.PreviewInfo _hubPreviewInfo;
        public PreviewInfo(Belrinor.Hub.ClientEnvironment.BaseConnector.Model.PreviewInfo previewInfo)
        {
            _hubPreviewInfo = previewInfo;
        }
        /// <summary>
        /// Nothing is stored in this wrapper. Each setter assigns into the hub preview object held
        /// in the field.
        /// </summary>
        public Guid ContentId { get => _hubPreviewInfo.ContentId; set => _hubPreviewInfo.ContentId = value; }
        public string MimeType { get => _hubPreviewInfo.MimeType; set => _hubPreviewInfo.MimeType = value; }
        public string Uri { get => _hubPreviewInfo.Uri; set => _hubPreviewInfo.Uri = value; }
        public DateTime LastSyncDate { get => _hubPreviewInfo.LastSyncDate; set => _hubPreviewInfo.LastSyncDate = value; }
        public DateTime ModifiedDate { get => _hubPreviewInfo.ModifiedDate; set => _hubPreviewInfo.ModifiedDate = value; }
    }
}
