/*
 * Fluent builder for SortingOptions; each With call sets one field and returns the builder, and
 * Build hands back that one instance. Fields never set keep their enum's zero value.
 */
using Belrinor.Hub.ClientEnvironment.BaseConnector.Options;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.OptionBuilders
{
    public class SortingOptionsBuilder
    {
        private readonly SortingOptions options = new SortingOptions();

        public SortingOptionsBuilder WithSortBy(SortProperty sortBy) { options.SortBy = sortBy; return this; }
        public SortingOptionsBuilder WithSortDirection(SortDirection sortDirection) { options.SortDirection = sortDirection; return this; }

        public SortingOptions Build() => options;
    }
}
