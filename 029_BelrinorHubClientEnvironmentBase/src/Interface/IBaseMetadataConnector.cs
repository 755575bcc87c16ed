using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Model;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Interface
{
    public interface IBaseMetadataConnector
    {
        /// <summary>
        /// Gets metadata with provided keys. If keys is empty list, all metadata is returned.
        /// </summary>
        Task<List<Metadata>> Get(Guid containerId, List<string> keys);

        /// <summary>
        /// Deletes metadata that is related with provided key
        /// </summary>
        Task<bool> Delete(Guid containerId, string key);

        /// <summary>
        /// Lists all keys of metadata
        /// </summary>
        Task<List<String>> List(Guid containerId);

        /// <summary>
        /// Adds the given key-value-pair to the given container
        /// </summary>
        Task<bool> Set(Guid containerId, string key, string value);
    }
}
