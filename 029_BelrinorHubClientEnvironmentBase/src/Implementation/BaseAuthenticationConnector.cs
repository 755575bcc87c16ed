/*
 * Wraps the hub's authentication gRPC service for the host application. Each query method calls
 * EnsureConnected, makes one unary call on the inherited client and returns the result, mapped
 * into Model types for the URL and token calls. RegisterEventCallbacks opens a server stream keyed
 * by a per-instance client id and raises LoginStateChangedEventInvoked for each login-state
 * message. UnregisterEventCallbacks sends the same id, and Dispose passes teardown to the
 * inherited Cleanup.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Interface;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Model;
using Belrinor.Hub.ClientEnvironment.gRPCInterface;
using Microsoft.Extensions.Logging;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Implementation
{
    public class BaseAuthenticationConnector : BaseConnector<HubAuthentication.HubAuthenticationClient>, IBaseAuthenticationConnector,
        IDisposable
    {
        /// <summary>
        /// Generated once per instance and sent in "D" form (hyphenated hex groups) to both
        /// register and unregister, so both calls name the same subscriber.
        /// </summary>
        private readonly Guid clientId = Guid.NewGuid();
        private readonly ILogger logger;
        /// <summary>
        /// Set once the stream is opened and cleared when listening stops, so a
        /// RegisterEventCallbacks call made while a stream is open returns at once.
        /// </summary>
        private bool alreadyRegistered;
        /// <summary>
        /// The using block disposes this call when listening stops, but the field still refers to
        /// the disposed call afterwards.
        /// </summary>
        private AsyncServerStreamingCall<AuthEventResponse> requestStream;

        public BaseAuthenticationConnector(ILogger logger)
        {
            this.logger = logger;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public event EventHandler<LoginStateChangedEventArgs> LoginStateChangedEventInvoked;

        protected virtual void OnLoginStateChangedEventInvoked(LoginStateChangedEvent loginStateChangedEvent)
        {
            LoginStateChangedEventInvoked?.Invoke(this, new LoginStateChangedEventArgs(loginStateChangedEvent));
        }

        /// <summary>
        /// The returned task completes only when listening stops: the server ends the stream, a
        /// message with no event arrives, cancellation surfaces from MoveNext, or an unknown case
        /// throws. Handlers run inline on this loop, so a slow subscriber delays the next read.
        /// </summary>
        public async Task RegisterEventCallbacks(CancellationToken cancellationToken)
        {
            EnsureConnected();
            if (!alreadyRegistered)
            {
                try
                {
                using (requestStream =
                       client.RegisterAuthEventCallbacks(new ClientIdRequest { ClientId = clientId.ToString("D") },
                           cancellationToken: cancellationToken))
                {
                    alreadyRegistered = true;

                    while (await requestStream.ResponseStream.MoveNext(cancellationToken))
                        switch (requestStream.ResponseStream.Current.EventCase)
                        {
                            case AuthEventResponse.EventOneofCase.LoginStateChanged:
                                logger?.LogDebug($"{requestStream.ResponseStream.Current.EventCase} event received. Is logged in: {requestStream.ResponseStream.Current.LoginStateChanged.IsLoggedIn}");
                                OnLoginStateChangedEventInvoked(requestStream.ResponseStream.Current
                                    .LoginStateChanged);
                                break;
                            // A message with no event set ends the subscription without an error,
                            // and the using block then disposes the call.
                            case AuthEventResponse.EventOneofCase.None:
                                logger?.LogWarning("Authentication event type none occurred.");
                                return;
                            default:
                                logger?.LogError("Unknown authentication event type.");
                                throw new ArgumentException("Unknown authentication event type");
                        }
                }
                }
                finally
                {
                    alreadyRegistered = false;
                }
            }
        }


        public async Task UnregisterEventCallbacks(CancellationToken cancellationToken)
        {
            EnsureConnected();
            await client.UnregisterAuthEventCallbacksAsync(
                new ClientIdRequest { ClientId = clientId.ToString("D") },
                cancellationToken: cancellationToken);
        }

        /// <summary>
        /// This and the unary calls below pass no cancellation token or deadline, so they wait
        /// until the hub answers or the channel fails.
        /// </summary>
        public async Task<bool> Login()
        {
            EnsureConnected();
            var response = await client.LoginAsync(new Empty());
            logger?.LogInformation($"Login response: {response.Succeeded}");
            return response.Succeeded;
        }
        public async Task<bool> Logout()
        {
            EnsureConnected();
            var response = await client.LogoutAsync(new Empty());
            logger?.LogInformation($"Logout response: {response.Succeeded}");
            return response.Succeeded;
        }

        public async Task<bool> LoggedIn()
        {
            EnsureConnected();
            var response = await client.LoggedInAsync(new Empty());
            return response.Succeeded;
        }

        /// <summary>
        /// Returns the gRPC message itself rather than a Model type, and a null productId makes the
        /// generated protobuf setter throw ArgumentNullException before any call is made.
        /// </summary>
        public async Task<GetUserDetailResponse> GetUserDetail(string productId)
        {
            EnsureConnected();
            return await client.GetUserDetailAsync(new GetUserDetailRequest { ProductId = productId });
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing) Cleanup();
        }

        /// <summary>
        /// urlRequest and its Version must be non-null because their members are read directly. The
        /// hub's error code and message are copied through unchanged, so failures show up in the
        /// result rather than as exceptions.
        /// </summary>
        public async Task<Model.GetUrlResponse> GetHubAutoLoginUrl(UrlRequest urlRequest)
        {
            EnsureConnected();
            gRPCInterface.GetHubAutoLoginUrlRequest request = new GetHubAutoLoginUrlRequest
            {
                ProductId = urlRequest.ProductId,
                Culture = urlRequest.Culture,
                Version = new gRPCInterface.Version
                {
                    Major = urlRequest.Version.Major,
                    Minor = urlRequest.Version.Minor,
                    Patch = urlRequest.Version.Patch,
                }
            };
            var response = await client.GetHubAutoLoginUrlAsync(request);
            Model.GetUrlResponse result = new Model.GetUrlResponse
            {
                Url = response.Url,
                ErrorCode = response.ErrorCode,
                ErrorMessage = response.ErrorMessage,
            };

            return result;
        }

        public async Task<Model.GetTokenResponse> GetToken()
        {
            EnsureConnected();
            var response = await client.GetTokenAsync(new Empty());
            // Both a null response and a null token yield an empty string, so Token is never null.
            return new Model.GetTokenResponse
            {
                Token = response?.Token ?? string.Empty
            };
        }
    }
}
