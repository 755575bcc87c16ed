/*
 * Declares one call that reports login success and the redirect URL asynchronously.
 */
using System.Threading.Tasks;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Interface
{
    public interface IBaseLoginConnector
    {
        #region Methods

        Task SignalLoginState(bool loginSucceeded, string redirectUrl);

        #endregion
    }
}
