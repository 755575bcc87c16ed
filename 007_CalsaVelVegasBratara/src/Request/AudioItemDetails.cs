/*
 * Holds the detail record for an audio item, extending AudioItem with fields that RestSharp maps
 * to snake_case names through SerializeAs, such as download formats, categories, keywords and
 * artists.
 */
#region

using System;
using System.Collections.Generic;
using RestSharp.Serializers;

#pragma warning disable CS1591
#endregion
namespace CalsaVel.Vegas.Bratara.Request
{
    public class AudioItemDetails : AudioItem
    {
        [SerializeAs(Name = "download_formats")]
        public Dictionary<string, AudioDownloadFormat> DownloadFormats { get; set; }
        [SerializeAs(Name = "categories")]
        public List<string> Categories { get; set; }
        [SerializeAs(Name = "keywords")]
        public List<string> Keywords { get; set; }
        [SerializeAs(Name = "description")]
        public string Description { get; set; }
        /// <summary>
        /// Nullable, so an absent expiration date stays null instead of becoming DateTime.MinValue.
        /// </summary>
        [SerializeAs(Name = "expiration_date")]
        public DateTime? ExpirationDate { get; set; }
        [SerializeAs(Name = "content_id")]
        public string ContentId { get; set; }
        [SerializeAs(Name = "url_id")]
        public string UrlId { get; set; }
        [SerializeAs(Name = "asset_id")]
        public string AssetId { get; set; }
        [SerializeAs(Name = "artists")]
        public List<string> Artists { get; set; }
        /// <summary>
        /// Mapped to the camel-case name topTags, unlike the snake-case names used by the other
        /// fields.
        /// </summary>
        [SerializeAs(Name = "topTags")]
        public List<Tags> TopTags { get; set; }
    }
}
