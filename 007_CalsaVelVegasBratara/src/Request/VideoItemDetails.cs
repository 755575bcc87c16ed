/*
 * Holds the detail record for a video item, extending VideoItem with fields that RestSharp maps to
 * snake_case names through SerializeAs. Flags for alpha, editorial and release status are nullable
 * booleans, so a missing value stays null and can be told apart from false.
 */
#region

using System;
using System.Collections.Generic;
using RestSharp.Serializers;

#pragma warning disable CS1591
#endregion
namespace CalsaVel.Vegas.Bratara.Request
{
    public class VideoItemDetails : VideoItem
    {
        /// <summary>
        /// Two levels of string keys lead to each VideoDownloadFormat, so a lookup needs both an
        /// outer and an inner key.
        /// </summary>
        [SerializeAs(Name = "download_formats")]
        public Dictionary<string, Dictionary<string, VideoDownloadFormat>> DownloadFormats { get; set; }
        [SerializeAs(Name = "categories")]
        public List<string> Categories { get; set; }
        [SerializeAs(Name = "keywords")]
        public List<string> Keywords { get; set; }
        [SerializeAs(Name = "description")]
        public string Description { get; set; }
        [SerializeAs(Name = "expiration_date")]
        public DateTime? ExpirationDate { get; set; }
        [SerializeAs(Name = "content_id")]
        public string ContentId { get; set; }
        [SerializeAs(Name = "url_id")]
        public string UrlId { get; set; }
        [SerializeAs(Name = "asset_id")]
        public string AssetId { get; set; }
        [SerializeAs(Name = "has_alpha")]
        public bool? HasAlpha { get; set; }
        /// <summary>
        /// Kept as a flat string-to-string map rather than a typed object.
        /// </summary>
        [SerializeAs(Name = "contributor")]
        public Dictionary<string, string> Contributor { get; set; }
        [SerializeAs(Name = "is_editorial")]
        public bool? IsEditorial { get; set; }
        [SerializeAs(Name = "has_talent_released")]
        public bool? HasTalentReleased { get; set; }
        [SerializeAs(Name = "has_property_released")]
        public bool? HasPropertyReleased { get; set; }
    }
}
