/*
 * Adapts the library's login-state event args to ILoginStateChangedEventArgs; IsLoggedIn is read
 * from the wrapped object on every access rather than copied at construction.
 */
using System;
using BasicConnectedEventArgs = Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs;
using CalsaVel.Vegas.SolreLio.HubEventArgs;

namespace CalsaVel.Vegas.SolreLio.Implementation.HubEventArgs
{
    public class LoginStateChangedEventArgs : EventArgs, ILoginStateChangedEventArgs
    {
        private BasicConnectedEventArgs.LoginStateChangedEventArgs _loginStateChangedEventArgs;

        public bool IsLoggedIn { get { return _loginStateChangedEventArgs.IsLoggedIn; } }

        public LoginStateChangedEventArgs(BasicConnectedEventArgs.LoginStateChangedEventArgs loginStateChangedEventArgs)
        {
            _loginStateChangedEventArgs = loginStateChangedEventArgs;
        }
    }
}
