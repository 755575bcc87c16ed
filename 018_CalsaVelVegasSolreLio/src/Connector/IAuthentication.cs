/*
 * Declares the sign-in contract: log in, log out, ask whether logged in, fetch an auto-login URL
 * or a token, and raise an event when the login state changes.
 */
using System;
using System.Threading.Tasks;
using CalsaVel.Vegas.SolreLio.HubEventArgs;
using CalsaVel.Vegas.SolreLio.Model;

namespace CalsaVel.Vegas.SolreLio.Connector
{
    public interface IAuthentication
    {
        Task<bool> Login();
        Task<bool> Logout();
        Task<bool> LoggedIn();
        Task<IGetUrlResponse> GetAutoLoginUrl(IUrlRequest request);
        Task<IGetTokenResponse> GetToken();
        event EventHandler<ILoginStateChangedEventArgs> LoginStateChangedEventInvoked;
    }
}
