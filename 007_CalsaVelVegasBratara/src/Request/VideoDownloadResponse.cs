/*
 * Defines video search filters, the search response and item shapes, and download-format records.
 * Response types are built from JSON text through static FromJson helpers that pass the text to
 * SerializeAsJson.Parse. RestSharp's SerializeAs attributes pair each property with its snake_case
 * key.
 */
using System.Collections.Generic;

namespace CalsaVel.Vegas.Bratara.Request
{
    /// <summary>
    /// Two-level string map from an outer key to inner key-value pairs; the constructors mirror
    /// Dictionary's own.
    /// </summary>
    public class VideoDownloadResponse : Dictionary<string, Dictionary<string, string>>
    {
        public static VideoDownloadResponse FromJson(string json) => SerializeAsJson.Parse<VideoDownloadResponse>(json);

        public VideoDownloadResponse() : base() { }

        /// <summary>
        /// Copies the outer entries, but each inner dictionary is the same object in both maps, so
        /// edits to one show through the other.
        /// </summary>
        public VideoDownloadResponse(IDictionary<string, Dictionary<string, string>> dictionary) : base(dictionary) { }
    }

    public class VideoDownloadEntry
    {
        public string Format { get; set; }
        public int Resolution { get; set; }
        public string Url { get; set; }
        public VideoDownloadEntry() { }
    }

    /// <summary>
    /// Adds video filters to BaseSearch; nullable flags let a filter stay unset instead of being
    /// forced to false.
    /// </summary>
    public class VideoSearch : BaseSearch
    {
        /// <summary>
        /// HasModelReleased is bound to the has_talent_released key, the same key that
        /// VideoItem.HasTalentReleased uses.
        /// </summary>
        [RestSharp.Serializers.SerializeAs(Name = "has_talent_released")]
        public bool? HasModelReleased { get; set; }
        [RestSharp.Serializers.SerializeAs(Name = "has_property_released")]
        public bool? HasPropertyReleased { get; set; }
        [RestSharp.Serializers.SerializeAs(Name = "is_editorial")]
        public bool? IsEditorial { get; set; }
        [RestSharp.Serializers.SerializeAs(Name = "quality")]
        public string Quality { get; set; }
    }

    public class VideoSearchResponse : BaseSearchResponse
    {
        public static VideoSearchResponse FromJson(string json) => SerializeAsJson.Parse<VideoSearchResponse>(json);

        [RestSharp.Serializers.SerializeAs(Name = "results")]
        public List<VideoItem> Results { get; set; }
    }

    public class VideoItem : BaseItem
    {
        [RestSharp.Serializers.SerializeAs(Name = "preview_urls")]
        public Dictionary<string, string> PreviewUrls { get; set; }
        [RestSharp.Serializers.SerializeAs(Name = "orientation")]
        public string Orientation { get; set; }
        [RestSharp.Serializers.SerializeAs(Name = "download_formats")]
        public Dictionary<string, Dictionary<string, VideoDownloadFormat>> DownloadFormats { get; set; }
        [RestSharp.Serializers.SerializeAs(Name = "has_alpha")]
        public bool? HasAlpha { get; set; }
        [RestSharp.Serializers.SerializeAs(Name = "contributor")]
        public Dictionary<string, string> Contributor { get; set; }
        [RestSharp.Serializers.SerializeAs(Name = "is_editorial")]
        public bool? IsEditorial { get; set; }
        [RestSharp.Serializers.SerializeAs(Name = "has_talent_released")]
        public bool? HasTalentReleased { get; set; }
        [RestSharp.Serializers.SerializeAs(Name = "has_property_released")]
        public bool? HasPropertyReleased { get; set; }
    }

    /// <summary>
    /// Every numeric field is nullable, so a value that is not set stays null rather than reading
    /// as zero.
    /// </summary>
    public class VideoDownloadFormat
    {
        [RestSharp.Serializers.SerializeAs(Name = "format_name")]
        public string FormatName { get; set; }
        /// <summary>
        /// A long holds sizes above int's 2,147,483,647-byte limit (about 2 GB).
        /// </summary>
        [RestSharp.Serializers.SerializeAs(Name = "file_size_bytes")]
        public long? FileSizeBytes { get; set; }
        [RestSharp.Serializers.SerializeAs(Name = "height")]
        public int? Height { get; set; }
        [RestSharp.Serializers.SerializeAs(Name = "width")]
        public int? Width { get; set; }
        [RestSharp.Serializers.SerializeAs(Name = "bitrate_kbps")]
        public long? BitrateKbps { get; set; }
        [RestSharp.Serializers.SerializeAs(Name = "frame_rate")]
        public double? FrameRate { get; set; }
        [RestSharp.Serializers.SerializeAs(Name = "video_codec")]
        public string VideoCodec { get; set; }
        [RestSharp.Serializers.SerializeAs(Name = "resolution")]
        public int? Resolution { get; set; }
    }
}
