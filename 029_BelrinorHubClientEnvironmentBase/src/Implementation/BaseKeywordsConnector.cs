/*
 * Maps keyword operations onto unary and server-streaming hub calls. The two read methods stream
 * keyword messages and copy each one into a Keyword model, converting protobuf timestamps and
 * mapping the sync state through gRPCModelMapper. The write methods build one request, await a
 * unary call and return the response's Succeeded flag. Every method calls EnsureConnected before
 * using client. The checks on keyword text run before it in Assign, Unassign and Rename, and after
 * it in Add.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Grpc.Core;
using Google.Protobuf.WellKnownTypes;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Interface;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Model;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Model.Mappers;
using Belrinor.Hub.ClientEnvironment.gRPCInterface.HubKeywords;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Implementation
{
    /// <summary>
    ///     Represents a hub keyword connector.
    /// </summary>
    public class BaseKeywordsConnector : BaseConnector<HubKeywordsClient>, IBaseKeywordsConnector
    {


        #region Methods
        /// <summary>
        /// <inheritdoc cref="IBaseKeywordsConnector.GetAll"/>
        /// </summary>
        public async Task<List<Keyword>> GetAll()
        {
            // Reads the whole server stream into memory before returning; an empty stream gives an
            // empty list, never null.
            EnsureConnected();
            var result = new List<Keyword>();
            // Empty is the protobuf empty message because the call takes no parameters; the using
            // block disposes the call even if a read throws.
            using (var call = client.GetAll(new Empty()))
            {
                var responseStream = call.ResponseStream;
                while (await responseStream.MoveNext())
                {
                    // CreateDate is filled from the message's LastSyncDate; Timestamp.ToDateTime
                    // returns UTC values, so callers comparing with local times must convert.
                    result.Add(new Keyword
                    {
                        Name = responseStream.Current.Name,
                        CreateDate = responseStream.Current.LastSyncDate.ToDateTime(),
                        ModifiedDate = responseStream.Current.ModifiedDate.ToDateTime(),
                        SyncState = gRPCModelMapper.MapSyncState(responseStream.Current.SyncState)
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// <inheritdoc cref="IBaseKeywordsConnector.Get"/>
        /// </summary>
        /// <param name="containerId"></param>
        public async Task<List<Keyword>> Get(Guid containerId)
        {
            EnsureConnected();
            var result = new List<Keyword>();
            // The container id is sent in hyphenated "D" form; Guid.Empty is not rejected here.
            var request = new gRPCInterface.GetKeywordsRequest
            {
                ContainerGuid = containerId.ToString("D")
            };

            using (var call = client.Get(request))
            {
                var responseStream = call.ResponseStream;
                while (await responseStream.MoveNext())
                {
                    result.Add(new Keyword
                    {
                        Name = responseStream.Current.Name,
                        CreateDate = responseStream.Current.LastSyncDate.ToDateTime(),
                        ModifiedDate = responseStream.Current.ModifiedDate.ToDateTime(),
                        SyncState = gRPCModelMapper.MapSyncState(responseStream.Current.SyncState)
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// <inheritdoc cref="IBaseKeywordsConnector.Delete"/>
        /// </summary>
        /// <param name="keyword"></param>
        public async Task<bool> Delete(string keyword)
        {
            EnsureConnected();
            var request = new gRPCInterface.DeleteKeywordRequest
            {
                Keyword = keyword
            };
            // A false Succeeded is returned as false rather than thrown, while errors raised by
            // the call itself still propagate to the caller.
            var result = await client.DeleteAsync(request);
            return result.Succeeded;
        }

        /// <summary>
        /// <inheritdoc cref="IBaseKeywordsConnector.Add"/>
        /// </summary>
        /// <param name="keyword"></param>
        public async Task<bool> Add(string keyword)
        {
            EnsureConnected();
            if (string.IsNullOrEmpty(keyword))
            {
                // Both null and "" are refused; whitespace-only text such as " " passes this check
                // and is sent to the hub.
                throw new ArgumentException($"\"{nameof(keyword)}\" must not be null or empty.", nameof(keyword));
            }
            var request = new gRPCInterface.AddKeywordRequest
            {
                Keyword = keyword
            };
            var result = await client.AddAsync(request);
            return result.Succeeded;
        }

        /// <summary>
        /// <inheritdoc cref="IBaseKeywordsConnector.Assign"/>
        /// </summary>
        /// <param name="containerId"></param>
        /// <param name="keyword"></param>
        public async Task<bool> Assign(Guid containerId, string keyword)
        {
            // Validates before EnsureConnected, so an empty keyword throws ArgumentException
            // without touching the connection.
            if (string.IsNullOrEmpty(keyword))
            {
                throw new ArgumentException($"\"{nameof(keyword)}\" must not be null or empty.", nameof(keyword));
            }
            EnsureConnected();
            var request = new gRPCInterface.AssignKeywordRequest
            {
                ContainerGuid = containerId.ToString("D"),
                Keyword = keyword
            };
            var result = await client.AssignAsync(request);
            return result.Succeeded;
        }

        /// <summary>
        /// <inheritdoc cref="IBaseKeywordsConnector.Unassign"/>
        /// </summary>
        /// <param name="containerId"></param>
        /// <param name="keyword"></param>
        public async Task<bool> Unassign(Guid containerId, string keyword)
        {
            // Same rules and order as Assign; only the request type and the client method differ.
            if (string.IsNullOrEmpty(keyword))
            {
                throw new ArgumentException($"\"{nameof(keyword)}\" must not be null or empty.", nameof(keyword));
            }
            EnsureConnected();
            var request = new gRPCInterface.UnassignKeywordRequest
            {
                ContainerGuid = containerId.ToString("D"),
                Keyword = keyword
            };
            var result = await client.UnassignAsync(request);
            return result.Succeeded;
        }

        /// <summary>
        /// <inheritdoc cref="IBaseKeywordsConnector.Rename"/>
        /// </summary>
        /// <param name="keywordOld"></param>
        /// <param name="keywordNew"></param>
        public async Task<bool> Rename(string keywordOld, string keywordNew)
        {
            // Each name is checked on its own, so the exception's ParamName tells which one was
            // empty; identical old and new names are not rejected here.
            if (string.IsNullOrEmpty(keywordOld))
            {
                throw new ArgumentException($"\"{nameof(keywordOld)}\" must not be null or empty.", nameof(keywordOld));
            }
            if (string.IsNullOrEmpty(keywordNew))
            {
                throw new ArgumentException($"\"{nameof(keywordNew)}\" must not be null or empty.", nameof(keywordNew));
            }
            EnsureConnected();
            var request = new gRPCInterface.RenameKeywordRequest
            {
                KeywordOld = keywordOld,
                KeywordNew = keywordNew
            };
            // The hub does the rename; this method only reports its Succeeded flag.
            var result = await client.RenameAsync(request);
            return result.Succeeded;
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
