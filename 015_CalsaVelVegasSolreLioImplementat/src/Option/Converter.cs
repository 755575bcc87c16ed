/*
 * Turns this integration's Filtering, Paging and Sorting option objects into the hub library's
 * option types by feeding their fields to the library's builders. Enum values go through
 * Implementation.Enum.Converter, so an unlisted enum value throws ArgumentOutOfRangeException. A
 * null source returns null rather than an empty option.
 */
using System.Collections.Generic;
using CalsaVel.Vegas.SolreLio.Enum;
using CalsaVel.Vegas.SolreLio.Option;
using BasicConnectorOption = Belrinor.Hub.ClientEnvironment.BaseConnector.OptionBuilders;

namespace CalsaVel.Vegas.SolreLio.Implementation.Option
{
    public class Converter
    {
        public static Belrinor.Hub.ClientEnvironment.BaseConnector.Options.FilteringOptions Convert(Filtering source)
        {
            if(source == null)
            {
                return null;
            }

            // A null SyncStates list stays null and reaches the builder as null, which is distinct
            // from an empty list; a list of two states yields a new list of two converted states
            // in the same order.
            List<Belrinor.Hub.ClientEnvironment.BaseConnector.Model.SyncState> syncStates = null;
            if (source.SyncStates != null)
            {
                syncStates = new();
                foreach (SyncState syncState in source.SyncStates)
                {
                    syncStates.Add(Implementation.Enum.Converter.Convert(syncState));
                }
            }

            // Container types follow the same rule, and one unlisted entry makes the whole method
            // throw before any builder call.
            List<Belrinor.Hub.ClientEnvironment.BaseConnector.Model.ContainerType> containerTypes = null;
            if (source.ContainerTypes != null)
            {
                containerTypes = new();
                foreach (ContainerType containerType in source.ContainerTypes)
                {
                    containerTypes.Add(Implementation.Enum.Converter.Convert(containerType));
                }
            }

            // Sizes, metadata keys, names, keywords and MIME types reach the builder unchanged by
            // this method; only the two enum lists are rebuilt.
            return new BasicConnectorOption.FilteringOptionsBuilder()
                .WithMinFileSize(source.MinFileSize)
                .WithMaxFileSize(source.MaxFileSize)
                .WithSyncStates(syncStates)
                .WithMetadataKeys(source.MetadataKeys)
                .WithNames(source.Names)
                .WithKeywords(source.Keywords)
                .WithContainerTypes(containerTypes)
                .WithMimeTypes(source.MimeTypes)
                .Build();
        }

        public static Belrinor.Hub.ClientEnvironment.BaseConnector.Options.PagingOptions Convert(Paging source)
        {
            if (source == null)
            {
                return null;
            }

            // Page size and page number are forwarded without a range check here, so a zero or
            // negative value reaches the builder as it is.
            return new BasicConnectorOption.PagingOptionsBuilder()
                .WithPageSize(source.PageSize)
                .WithPageNumber(source.PageNumber)
                .Build();
        }

        public static Belrinor.Hub.ClientEnvironment.BaseConnector.Options.SortingOptions Convert(Sorting source)
        {
            if (source == null)
            {
                return null;
            }

            // Both sort fields are converted, and SortDirection and SortBy each throw on an
            // unlisted value.
            return new BasicConnectorOption.SortingOptionsBuilder()
                .WithSortDirection(CalsaVel.Vegas.SolreLio.Implementation.Enum.Converter.Convert(source.SortDirection))
                .WithSortBy(Implementation.Enum.Converter.Convert(source.SortBy))
                .Build();
        }
    }
}
