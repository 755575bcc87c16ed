/*
 * Wraps a gRPC login state change as .NET event data, copying only whether the user is now logged
 * in.
 */
using Belrinor.Hub.ClientEnvironment.gRPCInterface;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs
{
    public class LoginStateChangedEventArgs : System.EventArgs
    {
        public bool IsLoggedIn { get; set; }

        public LoginStateChangedEventArgs(gRPCInterface.LoginStateChangedEvent loginStateChangedEvent)
        {
            IsLoggedIn = loginStateChangedEvent.IsLoggedIn;
        }
    }
}
