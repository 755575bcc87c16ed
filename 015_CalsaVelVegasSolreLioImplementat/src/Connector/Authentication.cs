/*
 * Exposes hub authentication through the IAuthentication interface by wrapping a
 * BaseAuthenticationConnector and caching whether the user is logged in. The cache is set by
 * login-state events from the connector, by the first LoggedIn query, and by successful Login or
 * Logout calls. Each public call catches exceptions from the connector and returns false or null
 * instead of throwing. Connector events are forwarded as this library's
 * LoginStateChangedEventArgs, with this object as the sender.
 */
using Belrinor.Hub.ClientEnvironment.BaseConnector;
using Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Implementation;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Interface;
using Microsoft.Extensions.Logging;
using CalsaVel.Vegas.SolreLio.Connector;
using CalsaVel.Vegas.SolreLio.HubEventArgs;
using CalsaVel.Vegas.SolreLio.Implementation.HubEventArgs;
using CalsaVel.Vegas.SolreLio.Implementation.Model;
using CalsaVel.Vegas.SolreLio.Model;
using System;
using System.Threading.Tasks;

namespace CalsaVel.Vegas.SolreLio.Implementation.Connector
{
    public class Authentication : IAuthentication
    {
        public event EventHandler<ILoginStateChangedEventArgs> LoginStateChangedEventInvoked;
        private IBaseAuthenticationConnector _authenticationObject;
        /// <summary>
        /// Cached login state. Null means the connector has not been asked yet and no login-state
        /// event has arrived.
        /// </summary>
        private bool? _loggedIn = null;

        public Authentication()
        {
            _authenticationObject = new BaseAuthenticationConnector(new LoggerFactory().CreateLogger<BaseAuthenticationConnector>());
            // The handler is attached before RegisterEventCallbacks is called, so it is already in
            // place once callbacks are registered.
            _authenticationObject.LoginStateChangedEventInvoked += EventsConnector_LoginStateChangedEventInvoked;
            _authenticationObject.RegisterEventCallbacks();
        }

        /// <summary>
        /// Updates the cache before forwarding the event, so a subscriber that calls LoggedIn from
        /// its handler sees the new state.
        /// </summary>
        private void EventsConnector_LoginStateChangedEventInvoked(object sender, Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs.LoginStateChangedEventArgs e)
        {
            _loggedIn = e.IsLoggedIn;
            // With no subscribers the event field is null, and calling Invoke on it would throw.
            if (LoginStateChangedEventInvoked != null)
            {
                LoginStateChangedEventInvoked.Invoke(this, new HubEventArgs.LoginStateChangedEventArgs(e));
            }
        }

        /// <summary>
        /// Asks the connector only while the cache is null. If the query throws, false is cached,
        /// so later calls also return false without asking again until an event, Login or Logout
        /// sets the cache.
        /// </summary>
        public async Task<bool> LoggedIn()
        {
            if (!_loggedIn.HasValue)
            {
                try
                {
                    var loggedIn =  await _authenticationObject.LoggedIn();
                    _loggedIn = loggedIn;
                }
                catch (Exception)
                {
                    _loggedIn = false;
                }
            }
            return _loggedIn.Value;
        }

        /// <summary>
        /// A true result caches the logged-in state. A false result leaves the cache as it was. An
        /// exception is swallowed and reported as false.
        /// </summary>
        public async Task<bool> Login()
        {
            try
            {
                var retVal = await _authenticationObject.Login();
                if (retVal)
                {
                    _loggedIn = true;

                }
                return retVal;
            }
            catch (Exception) 
            {
            }
            return false;
        }

        /// <summary>
        /// A successful logout caches false. A failed one leaves the cache unchanged, and an
        /// exception gives false.
        /// </summary>
        public async Task<bool> Logout()
        {
            try
            {
                var retVal = await _authenticationObject.Logout();
                if (retVal)
                {
                    _loggedIn = false;
                }
                return retVal;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Copies the product id, culture and version parts into a hub UrlRequest. If request or
        /// request.Version is null, the resulting NullReferenceException is caught, so the method
        /// returns null just as it does when the connector returns no result.
        /// </summary>
        public async Task<IGetUrlResponse> GetAutoLoginUrl(IUrlRequest request)
        {
            try
            {
                var hubRequest = new Belrinor.Hub.ClientEnvironment.BaseConnector.Model.UrlRequest()
                {
                    ProductId = request.ProductId,
                    Culture = request.Culture,
                    Version = new Belrinor.Hub.ClientEnvironment.BaseConnector.Model.Version()
                    {
                         Major = request.Version.Major,
                         Minor = request.Version.Minor,
                         Patch = request.Version.Patch
                    }
                };
                var result = await _authenticationObject.GetHubAutoLoginUrl(hubRequest);
                if(result != null)
                {
                    return new Model.GetUrlResponse(result);
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Returns null when the connector gives no token response or throws, so callers must check
        /// for null.
        /// </summary>
        public async Task<IGetTokenResponse> GetToken()
        {
            try
            {
                var tokenResponse = await _authenticationObject.GetToken();
                if(tokenResponse!= null)
                {
                    return new Model.GetTokenResponse(tokenResponse);
                }
            }
            catch (Exception)
            {
            }
            return null;
        }
    }
}
