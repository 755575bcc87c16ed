/*
 * Declares asynchronous authentication operations: login, logout, login check, auto-login URL,
 * token and user detail lookup. Login state changes arrive through an event, paired with methods
 * to register and unregister its callbacks.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Model;
using Belrinor.Hub.ClientEnvironment.gRPCInterface;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Interface
{
    public interface IBaseAuthenticationConnector
    {
        #region Methods

        /// <summary>
        /// Starts the login process
        /// </summary>
        Task<bool> Login();

        Task<bool> Logout();
        Task<bool> LoggedIn();
        /// <summary>
        /// The Model prefix picks the Model response type, because gRPCInterface, also imported,
        /// declares its own GetUrlResponse.
        /// </summary>
        Task<Model.GetUrlResponse> GetHubAutoLoginUrl(Model.UrlRequest urlRequest);
        Task<Model.GetTokenResponse> GetToken();
        Task<gRPCInterface.GetUserDetailResponse> GetUserDetail(string productId);

        #endregion

        #region Events

        event EventHandler<LoginStateChangedEventArgs> LoginStateChangedEventInvoked;

        /// <summary>
        /// Only registration lets the cancellation token default; unregistering needs one passed
        /// explicitly.
        /// </summary>
        Task RegisterEventCallbacks(CancellationToken cancellationToken = default);
        Task UnregisterEventCallbacks(CancellationToken cancellationToken);

        #endregion
    }
}
