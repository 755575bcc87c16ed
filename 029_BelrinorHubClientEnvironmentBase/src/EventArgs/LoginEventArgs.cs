/*
 * Plain event data carrying a login URL and a redirect URL, both set after construction.
 */
using System;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs
{
    public class LoginEventArgs : System.EventArgs
    {
        public string LoginUrl { get; set; }
        public string RedirectUrl { get; set; }

        public LoginEventArgs()
        {
        }
    }
}
