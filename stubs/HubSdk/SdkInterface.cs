// Stand-in for the maker's hub sign-in library Belrinor.Hub.Sdk (not here): the signed-in user
// and the asset manager's change notification. The user is signed in when the provider holds a token.
using System;
using System.Threading.Tasks;
using Belrinor.Hub.Sdk.Api.InterfaceTypes;
using Belrinor.Hub.Sdk.OpenIdConnectAuth;

namespace Belrinor.Hub.Sdk.SdkInterface
{
    public class MxHubUser
    {
        public static MxHubUser Instance { get; } = new MxHubUser();
        BelrinorHubOpenIdConnectAuthenticationProvider provider;

        public void SetAuthenticationProvider(BelrinorHubOpenIdConnectAuthenticationProvider authenticationProvider) { provider = authenticationProvider; }

        public Task<string> GetToken() => provider != null ? provider.GetToken() : Task.FromResult<string>(null);

        public bool IsLoggedIn() => GetToken().Result != null;

        public void Logout() => provider?.Logout();

        /// <summary>The signed-in user's plan: the stand-in's plan is unpaid.</summary>
        public Task<Limitation> GetLimitations() => Task.FromResult(IsLoggedIn() ? new Limitation() : null);
    }

    public class MxAssetManager
    {
        /// <summary>Raised for every participant when the hub's assets may have changed (e.g. after a sign-in).</summary>
        public static event EventHandler ChangeNotification;
        public MxAssetManager(string dbName, string dbPath, bool startSync) { }
        public Task TriggerChangeNotification()
        {
            ChangeNotification?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }
    }
}
