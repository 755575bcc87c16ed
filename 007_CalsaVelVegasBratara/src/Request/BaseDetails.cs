/*
 * Shared shapes for details requests and responses. BaseDetails supplies optional paging and
 * status query values. DetailsItemList is the POST body listing item ids. BaseDetailsResponse
 * wraps paged totals, with results split into found items and rejected ids.
 */
using System;
using System.Collections.Generic;
using RestSharp;
using RestSharp.Serializers;

namespace CalsaVel.Vegas.Bratara.Request
{
    public class BaseDetails
    {
        /// <summary>
        /// Specific page to return.
        /// </summary>
        [SerializeAs(Name = "page")]
        public int? Page { get; set; }

        /// <summary>
        /// Number of results per page.
        /// </summary>
        [SerializeAs(Name = "results_per_page")]
        public int? ResultsPerPage { get; set; }

        /// <summary>
        /// ContentStatuses
        /// CONST contentStatuses: Array<Exclude<StockItemStatus, StockItemStatus.ASSET_INCOMPLETE>> =
  /// [StockItemStatus.READY_FOR_DOWNLOAD, StockItemStatus.RETIRED];
        /// </summary>
        [SerializeAs(Name = "content_statuses")]
        public string ContentStatuses {get; set; }
    }

    public class DetailsItemList
    {
        public List<long> stockItemIds { get; set; }
    }

    public class BaseDetailsResponse<ItemType>
    {
        [SerializeAs(Name = "total_results")]
        public int TotalResults { get; set; }

        [SerializeAs(Name = "total_pages")]
        public int TotalPages { get; set; }

        [SerializeAs(Name = "results")]
        public DetailsResults Results { get; set; }

        /// <summary>
        /// This nested class gives each concrete response, such as VideoDetailsResponse, a results
        /// type bound to its own item type.
        /// </summary>
        public class DetailsResults : BaseDetailsResults<ItemType> {}
    }

    /// <summary>
    /// Invalid ids come back as strings, while ids that were not found are integers.
    /// </summary>
    public class BaseDetailsResults<ItemType>
    {
        [SerializeAs(Name = "invalid_stock_ids")]
        public List<string> InvalidStockIds { get; set; }

        [SerializeAs(Name = "stock_ids_not_found")]
        public List<int> StockIdsNotFound { get; set; }

        [SerializeAs(Name = "stock_items")]
        public List<ItemType> StockItems { get; set; }
    }
}
