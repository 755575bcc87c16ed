/*
 * Serves as the argument of the login-state event and tells whether the user is now logged in.
 */
namespace CalsaVel.Vegas.SolreLio.HubEventArgs
{
    public interface ILoginStateChangedEventArgs
    {
        bool IsLoggedIn { get; }
    }
}
