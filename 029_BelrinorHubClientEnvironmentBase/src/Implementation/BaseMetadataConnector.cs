/*
 * Reads and writes the metadata key/value pairs of a container on the hub, either as plain strings
 * or as typed objects. For typed use, a type named MetadataTypes.X, where nested types are written
 * with +, becomes the wire key X with + turned into a dot, and its Value property carries the
 * value as text. SerializeKeys and Set(Guid, object) go from object to key.
 * DeserializeKeyvaluePair goes back by scanning the types of an assembly loaded by name and
 * building an instance whose Value is parsed from the string. The string overloads skip reflection
 * and send keys and values as given.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Grpc.Core;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Interface;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Model;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Model.Mappers;
using Belrinor.Hub.ClientEnvironment.gRPCInterface.HubMetadata;
using Metadata = Belrinor.Hub.ClientEnvironment.BaseConnector.Model.Metadata;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Implementation
{
    /// <summary>
    ///     Represents a hub metadata connector.
    /// </summary>
    public class BaseMetadataConnector : BaseConnector<HubMetadataClient>, IBaseMetadataConnector
    {
        #region Methods
        /// <summary>
        /// Turns one wire pair back into an instance of the matching metadata type, or returns null
        /// when no type matches. For example, a nested type MetadataTypes.Document+Title splits on
        /// '.' into two parts and gives the key Document.Title. For the pair (document.title, "42")
        /// with an int property, the string is parsed to 42, and a Document+Title instance is
        /// created through its parameterless constructor with Value set to 42.
        /// </summary>
        private static async Task<object> DeserializeKeyvaluePair(KeyValuePair<string, string> keyvaluePair)
        {
            object elementData = null;
            // The reflection scan runs on a thread-pool thread through Task.Run and is repeated
            // for every pair, including the assembly load.
            await Task.Run(() =>
            {
                var documentMetaDataTypes = Assembly.Load("MetadataTypes");

                var domainTypes = documentMetaDataTypes.GetTypes();

                var found = false;
                

                foreach (var mdType in domainTypes)
                {
                    // Stops the outer scan after the first matching type, so when two types
                    // produce the same key, the one that comes first in GetTypes order wins.
                    if (found)
                    {
                        break;
                    }
                    var properties = mdType.GetProperties();
                    // Types without public properties cannot carry a Value and are skipped.
                    if (properties.Length == 0)
                    {
                        continue;
                    }

                    var nearType = mdType.FullName.Split('.');

                    // Only full names with exactly two dot-separated parts are matched; a name
                    // such as MetadataTypes.A.B is never deserialized.
                    if (nearType.Length != 2 || !nearType[0].Equals("metadatatypes", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var key = nearType[1].Replace("+", ".");

                    foreach (var propInt in properties)
                    {
                        // The key test does not involve propInt, so for a matching type the body
                        // runs on its first property, and that property's type picks the
                        // converter.
                        if ((key ?? "").Equals(keyvaluePair.Key, StringComparison.OrdinalIgnoreCase))
                        {
                            var converter = System.ComponentModel.TypeDescriptor.GetConverter(propInt.PropertyType);
                            // ConvertFromString throws when the text does not parse, for example
                            // "abc" for an int, and that exception faults the returned task.
                            var convertedValue = converter.ConvertFromString(keyvaluePair.Value);
                            var md = Activator.CreateInstance(mdType);
                            var prop = md.GetType().GetProperty("Value");
                            // GetProperty returns null when the type has no Value property, and
                            // the call then throws; Convert.ChangeType brings the converted value
                            // to Value's declared type.
                            prop.SetValue(md, Convert.ChangeType(convertedValue, prop.PropertyType));
                            elementData = md;
                            found = true;
                            break;
                        }
                    }
                }
            });

            return elementData;
        }

        /// <summary>
        /// <inheritdoc cref="IBaseMetadataConnector.Get(System.Guid,System.Collections.Generic.List{string})"/>
        /// </summary>
        /// <param name="containerId"></param>
        /// <param name="keys"></param>
        public async Task<List<Metadata>> Get(Guid containerId, List<string> keys)
        {
            EnsureConnected();
            var result = new List<Metadata>();
            var request = new gRPCInterface.GetMetadataRequest
            {
                ContainerGuid = containerId.ToString("D")
            };
            // A null keys list, or a null entry in it, is rejected by the protobuf repeated field
            // before any call is made.
            request.Keys.AddRange(keys);

            using (var call = client.Get(request))
            {
                var responseStream = call.ResponseStream;
                while (await responseStream.MoveNext())
                {
                    // Value stays the raw string from the hub; dates and sync state are converted
                    // the same way as in the keyword connector.
                    result.Add(new Metadata { 
                        Key = responseStream.Current.Key,
                        Value = responseStream.Current.Value,
                        CreateDate = responseStream.Current.LastSyncDate.ToDateTime(),
                        ModifiedDate = responseStream.Current.ModifiedDate.ToDateTime(),
                        SyncState = gRPCModelMapper.MapSyncState(responseStream.Current.SyncState)
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// <inheritdoc cref="IBaseMetadataConnector.List"/>
        /// </summary>
        /// <param name="containerId"></param>
        public async Task<List<string>> List(Guid containerId)
        {
            EnsureConnected();
            var keys = new List<string>();
            var request = new gRPCInterface.ListMetadataRequest
            {
                ContainerGuid = containerId.ToString("D")
            };

            using (var call = client.List(request))
            {
                var responseStream = call.ResponseStream;
                while (await responseStream.MoveNext())
                {
                    // Only keys are collected; the values stay on the hub.
                    keys.Add(responseStream.Current.Key);
                }
            }
            return keys;
        }

        /// <summary>
        /// Maps each typed entry to its wire key and keeps the entry as the dictionary value. Only
        /// types with exactly one public property, named Value in any letter case, and a full name
        /// whose first dot-separated part is MetadataTypes qualify; other entries are skipped
        /// without error. Two entries of the same type give the same key, and Dictionary.Add then
        /// throws ArgumentException.
        /// </summary>
        private static async Task<IDictionary<string, object>> SerializeKeys(List<object> entries)
        {
            if (entries == null)
            {
                throw new ArgumentNullException(nameof(entries));
            }

            var keys = new Dictionary<string, object>();
            await Task.Run(() =>
            {
                foreach (var entry in entries)
                {
                    var key = string.Empty;                    
                    var metaDataType = entry.GetType();
                    var pis = metaDataType.GetProperties();
                    if (pis.Length == 1 && pis[0].Name.Equals("value", System.StringComparison.OrdinalIgnoreCase))
                    {
                        var nameSpace = metaDataType.FullName.Split('.');
                        if (nameSpace.Length > 1 && nameSpace[0].Equals("metadatatypes", System.StringComparison.OrdinalIgnoreCase))
                        {
                            // Only the second part is used, so MetadataTypes.A.B gives the key A,
                            // while DeserializeKeyvaluePair accepts only two-part names.
                            key = (nameSpace[1].Replace("+", ".") ?? "");
                            keys.Add(key, entry);
                        }
                    }
                }
            });

            return keys;
        }

        /// <summary>
        /// <inheritdoc cref="IBaseMetadataConnector.Get(System.Guid,System.Collections.Generic.List{object})"/>
        /// </summary>
        /// <param name="containerId"></param>
        /// <param name="entries"></param>
        public async Task<List<object>> Get(Guid containerId, List<object> entries)
        {
            EnsureConnected();
            var result = new List<object>();
            var request = new gRPCInterface.GetMetadataRequest
            {
                ContainerGuid = containerId.ToString("D")
            };
            // Entries that do not qualify are dropped, so the request can ask for fewer keys than
            // entries were given.
            var keys = await SerializeKeys(entries);
            request.Keys.AddRange(keys.Keys);

            using (var call = client.Get(request))
            {
                var responseStream = call.ResponseStream;
                while (await responseStream.MoveNext())
                {
                    // Each response is rebuilt as a typed object; a key with no matching type adds
                    // null, so the list can contain nulls and its order follows the stream, not
                    // entries.
                    var md = await DeserializeKeyvaluePair(new KeyValuePair<string, string>(responseStream.Current.Key,
                        responseStream.Current.Value));
                    result.Add(md);
                }
            }

            return result;
        }

        /// <summary>
        /// <inheritdoc cref="IBaseMetadataConnector.Delete"/>
        /// </summary>
        /// <param name="containerId"></param>
        /// <param name="key"></param>
        public async Task<bool> Delete(Guid containerId, string key)
        {
            if (string.IsNullOrEmpty(key)) 
            {
                throw new ArgumentException("\"key\" cannot be null or empty.", nameof(key));
            }

            // Guid.Empty is refused; both checks run before EnsureConnected.
            if (Guid.Empty == containerId)
            {
                throw new ArgumentException("root container cannot be deleted.");
            }
            EnsureConnected();
            var request = new gRPCInterface.DeleteMetadataRequest
            {
                ContainerGuid = containerId.ToString("D"),
                Key = key
            };
            var result = await client.DeleteAsync(request);
            return result.Succeeded;
        }

        /// <summary>
        /// <inheritdoc cref="IBaseMetadataConnector.Set(System.Guid,object)"/>
        /// </summary>
        /// <param name="containerId"></param>
        /// <param name="metadata"></param>
        public async Task<bool> Set(Guid containerId, object metadata)
        {
            // metadata must not be null, because GetType would then throw NullReferenceException.
            EnsureConnected();
            string key = null;
            string value = null;
            var metaDataType = metadata.GetType();
            var nameSpace = metaDataType.FullName.Split('.');
            // Same naming rule as SerializeKeys but without the single-property check; any type
            // under MetadataTypes that has a Value property can be written.
            if (nameSpace.Length > 1 && nameSpace[0].Equals("metadatatypes", System.StringComparison.OrdinalIgnoreCase))
            {
                key = nameSpace[1].Replace("+", ".");
                // ToString gives the value's text form, which for numbers and dates depends on the
                // current culture; a missing Value property or a null Value throws
                // NullReferenceException here.
                value = GetPropertyValue(metadata, "Value").ToString();
            }

            // A type outside MetadataTypes leaves key null, and that case is reported as an empty
            // key.
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException($"\"key\" must not be null or empty.");
            }

            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentException($"\"value\" must not be null or empty.");
            }

            var request = new gRPCInterface.SetMetadataRequest
            {
                ContainerGuid = containerId.ToString("D"),
                Key = key,
                Value = value
            };
            var result = await client.SetAsync(request);
            return result.Succeeded;
        }

        /// <summary>
        /// <inheritdoc cref="IBaseMetadataConnector.Set(System.Guid,string,string)"/>
        /// </summary>
        /// <param name="containerId"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public async Task<bool> Set(Guid containerId, string key, string value)
        {
            // The string overload validates both arguments before EnsureConnected and sends them
            // unchanged.
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException($"\"{nameof(key)}\" must not be null or empty.",nameof(key));
            }

            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentException($"\"{nameof(value)}\" must not be null or empty.", nameof(value));
            }
            EnsureConnected();
            var request = new gRPCInterface.SetMetadataRequest
            {
                ContainerGuid = containerId.ToString("D"),
                Key = key,
                Value = value
            };
            var result = await client.SetAsync(request);
            return result.Succeeded;
        }

        /// <summary>
        /// Reads a public instance property by exact, case-sensitive name through reflection; for
        /// an unknown name GetProperty returns null and the call throws NullReferenceException.
        /// </summary>
        public static object GetPropertyValue(object source, string propertyName)
        {
            return source.GetType().GetProperty(propertyName).GetValue(source, null);
        }
        #endregion

        #region Dispose implementation

        /// <summary>
        /// Dispose method.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Cleanup from the base class runs only when disposing is true.
            if (disposing)
            {
                // call method of base object.
                Cleanup();
            }
        }

        /// <summary>
        /// Public dispose method.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
