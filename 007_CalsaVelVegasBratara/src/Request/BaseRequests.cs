using System;
using System.Collections.Generic;
using System.Linq;
using RestSharp;
using RestSharp.Serializers;

namespace CalsaVel.Vegas.Bratara.Request
{
    /// <summary>
    /// Content type to filter results to. One of video, \ncommercialmusic, editorialmusic or professionalsfx.\nSee content types for more details.\nReplace spaces with plus signs.\nSee OCR for a higherMusic quality audio option.
    /// </summary>
    public enum AudioContentType
    {
        All,
        Music,
        SoundEffects,
    }

    public class BaseSearch
    {

        /// <summary>
        /// The space delimited, alphanumeric values used to determine
        /// which assets to return in search results.
        /// Replace spaces with plus signs,
        /// e.g. keywords=dog+park.
        /// </summary>
        [SerializeAs(Name = "keywords")]
        public string Keywords { get; set; }

        /// <summary>
        /// The maximum number of results to return per page.
        /// Must be an integer between 1 and 250.
        /// </summary>
        [SerializeAs(Name = "results_per_page")]
        public int? ResultsPerPage { get; set; }

        /// <summary>
        /// The page to return in a paginated set.
        /// The total number of pages is determined by the
        /// total_results / results_per_page.
        /// </summary>
        [SerializeAs(Name = "page")]
        public int? Page { get; set; }

        /// <summary>
        /// Content type to filter results to. One of video, \ncommercialmusic, editorialmusic or professionalsfx.\nSee content types for more details.\nReplace spaces with plus signs.\nSee OCR for a higherMusic quality audio option.
        /// </summary>
        [SerializeAs(Name = "content_type")]
        public string ContentType { get; set; }

        /// <summary>
        /// Categories to filter results to.
        /// Align filters within the same category with pipes and across categories with plus signs,
        /// e.g. categories=aerial|industrial|neighborhood+special_occasion|events|social.
        /// </summary>
        [SerializeAs(Name = "categories")]
        public string Categories { get; set; }

        /// <summary>
        /// Return full extended set of metadata.
        /// </summary>
        [SerializeAs(Name = "extended")]
        public string Extended { get; set; }
    }

    public static class SearchExtends
    {
        /// <summary>
        /// Use to return {format check id} in results.
        /// This requires a separate video download endpoint call to obtain valid urls.
        /// </summary>
        public static string DownloadFormats = "download_formats";
    }

    public class BaseItem
    {
        /// <summary>
        /// The internal Bratara identifier for the stock item.
        /// </summary>
        [SerializeAs(Name = "id")]
        public long? ID { get; set; }

        /// The title of the stock item.
        [SerializeAs(Name = "title")]
        public string Title { get; set; }

        /// <summary>
        /// The type of stock item.\nOne of video for results from video.bratara.com\nor audio for results from audio.bratara.com.
        /// </summary>
        [SerializeAs(Name = "type")]
        public string Type { get; set; }

        /// <summary>
        /// The content class of the stock item.\nOne of premium for results designated as premium content and\nstock for results designated as standard content.
        /// </summary>
        [SerializeAs(Name = "contentClass")]
        public string ContentClass { get; set; }

        /// <summary>
        /// Indicates new stock items to the library,\ngenerally within 90 days.
        /// </summary>
        [SerializeAs(Name = "is_new")]
        public bool? IsNew { get; set; }

        /// <summary>
        /// The URL of the stock item thumbnail.\nVideo thumbnails are JPGs, and\naudio waveforms are PNGs or CSV.
        /// </summary>
        [SerializeAs(Name = "thumbnail_url")] 
        public string ThumbnailUrl { get; set; }


        /// <summary>
        /// Duration of audio file in seconds.
        /// </summary>
        [SerializeAs(Name = "duration")]
        public int? Duration { get; set; }

        /// <summary>
        /// Duration of item in milliseconds.
        /// </summary>
        [SerializeAs(Name = "durationMs")]
        public long? DurationMs { get; set; }

        /// <summary>
        /// The categories associated with the stock item.
        /// </summary>
        [SerializeAs(Name = "categories")]
        public List<string> Categories { get; set; }

        /// <summary>
        /// The keywords associated with the stock item.
        /// </summary>
        [SerializeAs(Name = "keywords")]
        public List<string> Keywords { get; set; }

        /// <summary>
        /// The description of the stock item.
        /// </summary>
        [SerializeAs(Name = "description")]
        public string Description { get; set; }

        /// <summary>
        /// The expiration date of the stock item.\nIf available, legal use of the stock item \nends on this date.\nEnsure you follow Bratara license terms.
        /// </summary>
        [SerializeAs(Name = "expiration_date")]
        public DateTime? ExpirationDate { get; set; }

        /// <summary>
        /// The Bratara content identifier for \nthe stock item's associated content item.
        /// </summary>
        [SerializeAs(Name = "content_id")]
        public string ContentId { get; set; }

        /// <summary>
        /// A computer-readable version of the clip title\nused derive a unique URL for the clip at\nbratara.com, audio.bratara.com,\nas well a master content ID.
        /// </summary>
        [SerializeAs(Name = "url_id")]
        public string UrlId { get; set; }

        /// <summary>
        /// The Bratara content identifier for
        /// the stock item's associated fiefmedia id.
        /// </summary>
        [SerializeAs(Name = "asset_id")]
        public string AssetId { get; set; }
    }

    public class BaseSearchResponse
    {
        /// <summary>
        /// Total results for search given.
        /// </summary>
        [SerializeAs(Name = "total_results")]
        public int TotalResults { get; set;  }

        [SerializeAs(Name = "search_identifiers")]
        public SearchIdentifiers SearchIdentifiers { get; set; }
    }

    public class SearchIdentifiers
    {
        [SerializeAs(Name = "searchId")]
        public string SearchId {get; set; } = string.Empty;

        [SerializeAs(Name = "searchPageId")]
        public string SearchPageId { get; set; } = string.Empty;
    }
}
