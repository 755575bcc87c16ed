/*
 * Fluent builder for FilteringOptions: each With call sets one criterion on a single shared
 * instance and returns the builder for chaining. Passing null clears a criterion, which then does
 * not filter. FilteringOptions has internal setters, so outside this assembly this builder is how
 * its values get set.
 */
using System.Collections.Generic;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Model;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Options;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.OptionBuilders
{
    public class FilteringOptionsBuilder
    {
        /// <summary>
        /// The one instance every With call writes to and Build returns.
        /// </summary>
        private readonly FilteringOptions options = new FilteringOptions();

        public FilteringOptionsBuilder WithMinFileSize(long? minFileSize) { options.MinFileSize = minFileSize; return this; }
        public FilteringOptionsBuilder WithMaxFileSize(long? maxFileSize) { options.MaxFileSize = maxFileSize; return this; }
        /// <summary>
        /// Lists are kept by reference, not copied, so later changes the caller makes to them show
        /// in the options.
        /// </summary>
        public FilteringOptionsBuilder WithSyncStates(IList<SyncState> syncStates) { options.SyncStates = syncStates; return this; }
        public FilteringOptionsBuilder WithMimeTypes(IList<string> mimeTypes) { options.MimeTypes = mimeTypes; return this; }
        public FilteringOptionsBuilder WithKeywords(IList<string> keywords) { options.Keywords = keywords; return this; }
        public FilteringOptionsBuilder WithMetadataKeys(IList<string> metadataKeys) { options.MetadataKeys = metadataKeys; return this; }
        public FilteringOptionsBuilder WithNames(IList<string> names) { options.Names = names; return this; }
        public FilteringOptionsBuilder WithContainerTypes(IList<ContainerType> containerTypes) { options.ContainerTypes = containerTypes; return this; }

        /// <summary>
        /// Returns the same instance on each call, so With calls after Build change options already
        /// handed out.
        /// </summary>
        public FilteringOptions Build() => options;
    }
}
