/*
 * Converts the caller-side filter, paging and sorting options into gRPC request messages; each
 * mapper returns null for null options. Enum values cross by name, ToString then Enum.Parse on the
 * wire type, so a Model member with no same-named wire member throws ArgumentException.
 */
using System.Linq;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Options;
using Belrinor.Hub.ClientEnvironment.gRPCInterface;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Model.Mappers
{
    /// <summary>Turns the List filter into its request message; no options give no message.</summary>
    public static class FilterOptionsMapper
    {
        public static ContainerFilter Map(FilteringOptions options)
        {
            if (options == null)
            {
                return null;
            }

            var filter = new ContainerFilter();
            // Only bounds that were set are copied; an unset one leaves the message field at its
            // default.
            if (options.MinFileSize.HasValue) filter.MinFileSize = options.MinFileSize.Value;
            if (options.MaxFileSize.HasValue) filter.MaxFileSize = options.MaxFileSize.Value;
            // Each list is copied only when non-null; an empty list adds nothing, so the message
            // looks the same as for null.
            if (options.SyncStates != null) filter.SyncStates.AddRange(options.SyncStates.Select(gRPCModelMapper.MapSyncState));
            if (options.MimeTypes != null) filter.MimeTypes.AddRange(options.MimeTypes);
            if (options.Keywords != null) filter.Keywords.AddRange(options.Keywords);
            if (options.MetadataKeys != null) filter.MetadataKeys.AddRange(options.MetadataKeys);
            if (options.Names != null) filter.Names.AddRange(options.Names);
            // Container types go by name, one Enum.Parse per item, like the sort fields below.
            if (options.ContainerTypes != null)
                filter.ContainerTypes.AddRange(options.ContainerTypes.Select(t => (gRPCInterface.ContainerType)System.Enum.Parse(typeof(gRPCInterface.ContainerType), t.ToString())));
            return filter;
        }
    }

    public static class PagingOptionsMapper
    {
        /// <summary>
        /// Copies page size and number as given, with no range check.
        /// </summary>
        public static ContainerPaging Map(PagingOptions options)
        {
            return options == null ? null : new ContainerPaging { PageSize = options.PageSize, PageNumber = options.PageNumber };
        }
    }

    public static class SortingOptionsMapper
    {
        /// <summary>
        /// Both sort fields are mapped by name, so each Model enum member needs a wire member of
        /// the same name.
        /// </summary>
        public static ContainerSorting Map(SortingOptions options)
        {
            return options == null ? null : new ContainerSorting
            {
                SortBy = (gRPCInterface.SortProperty)System.Enum.Parse(typeof(gRPCInterface.SortProperty), options.SortBy.ToString()),
                SortDirection = (gRPCInterface.SortDirection)System.Enum.Parse(typeof(gRPCInterface.SortDirection), options.SortDirection.ToString()),
            };
        }
    }
}
