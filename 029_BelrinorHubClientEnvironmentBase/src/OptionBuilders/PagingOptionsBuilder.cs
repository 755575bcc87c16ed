/*
 * Fluent builder for PagingOptions; each With call sets one value and returns the builder, and
 * Build hands back that one instance.
 */
using Belrinor.Hub.ClientEnvironment.BaseConnector.Options;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.OptionBuilders
{
    public class PagingOptionsBuilder
    {
        /// <summary>
        /// Defaults ask for page 1 with page size int.MaxValue, so without With calls the request
        /// is effectively unpaged.
        /// </summary>
        private readonly PagingOptions options = new PagingOptions { PageSize = int.MaxValue, PageNumber = 1 };

        public PagingOptionsBuilder WithPageSize(int pageSize) { options.PageSize = pageSize; return this; }
        public PagingOptionsBuilder WithPageNumber(int pageNumber) { options.PageNumber = pageNumber; return this; }

        public PagingOptions Build() => options;
    }
}
