/*
 * Reports the outcome of a login back to the hub. SignalLoginState packs the success flag and
 * redirect URL into one LoginStateResult and awaits the unary call, returning once the hub has
 * answered. The class also declares RequestLoginEventInvoked, keeps a logger and disposes through
 * the base Cleanup.
 */
using System;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Interface;
using Belrinor.Hub.ClientEnvironment.gRPCInterface;
using Belrinor.Hub.ClientEnvironment.gRPCInterface.HubLogin;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Implementation
{
    /// <summary>
    /// Represents a hub login connector.
    /// </summary>
    public class BaseLoginConnector : BaseConnector<HubLoginClient>, IBaseLoginConnector
    {
        /// <summary>
        /// Event fires when login is requested.
        /// </summary>
        public event EventHandler<LoginEventArgs> RequestLoginEventInvoked;
        
        private readonly ILogger logger;

        /// <summary>
        /// Constructs a <see cref="BaseLoginConnector"/> object.
        /// </summary>
        /// <param name="logger"></param>
        public BaseLoginConnector(ILogger logger)
        {
            // The logger is stored as given and may be null.
            this.logger = logger;
        }

        /// <summary>
        /// <inheritdoc cref="IBaseLoginConnector.SignalLoginState"/>
        /// </summary>
        /// <param name="loginSucceeded"></param>
        /// <param name="redirectUrl"></param>
        public async Task SignalLoginState(bool loginSucceeded, string redirectUrl)
        {
            // No argument checks: redirectUrl goes into the request unchanged, and the call takes
            // no cancellation token, so it waits until the hub replies or the call fails.
            EnsureConnected();
            await client.SignalLoginStateAsync(new LoginStateResult
            {
                LoginSucceeded = loginSucceeded,
                RedirectUrl = redirectUrl
            });
        }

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
