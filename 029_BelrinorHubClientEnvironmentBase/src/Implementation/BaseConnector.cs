using Grpc.Net.Client;
using Grpc.Net.Client.Web;
using Belrinor.Hub.ClientEnvironment.Common;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Implementation
{
    /// <summary>
    /// Base connector class responsible for live connection of base client and Hub
    /// </summary>
    public abstract class BaseConnector<T> where T : class
    {
        /// <summary>
        /// Baseline gRPC channel to use for transport between base connectors and Hub
        /// </summary>
        private GrpcChannel channel;

        /// <summary>
        /// Instance of specified gRPC service to use and query on Hub
        /// </summary>
        private protected T client;

        /// <summary>
        /// Gets basic whether or not Connector is connected to Hub or not
        /// </summary>
        protected bool IsConnected()
        {
            if (channel == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Connects the connector to the Hub running on localhost using gRPC over HTTP
        /// </summary>
        protected bool Connect()
        {
            RpcSettings.GetRpcPort();
            int port = RpcSettings.GetWebRpcPort();
            var httpHandler = new GrpcWebHandler(new HttpClientHandler()); // gRPC-Web
            channel = GrpcChannel.ForAddress($"http://127.0.0.1:{port}", new GrpcChannelOptions { HttpHandler = httpHandler });

            client = (T)Activator.CreateInstance(typeof(T), new object[] { channel });
            return client != null;
        }

        /// <summary>
        /// Disconnects gRPC channel
        /// </summary>
        protected async Task Disconnect()
        {
            if (channel != null)
            {
                this.client = null;
                await channel.ShutdownAsync();
            }
        }

        /// <summary>
        /// Extend this to conditionally cleanup gRPC client when your base connector no longer needs it
        /// </summary>
        protected virtual void Cleanup()
        {
            if (client != null)
            {
                channel.ShutdownAsync().GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// If not already connected, will ensure base connector to base client is connected to hub
        /// </summary>
        protected void EnsureConnected()
        {
            if (!IsConnected() && !Connect())
            {
                throw new InvalidOperationException("Unable to connect to Hub service!");
            }
        }
    }
}
