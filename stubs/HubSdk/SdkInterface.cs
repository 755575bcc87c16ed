// Stand-in for the maker's hub sign-in library Belrinor.Hub.Sdk (not here): the signed-in user
// the asset manager's change notification and asset collections. The user is signed in when the provider holds a token.
using System;
using System.Threading.Tasks;
using Belrinor.Hub.Sdk.Api.InterfaceTypes;
using Belrinor.Hub.Sdk.Common.Helpers;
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

        /// <summary>The signed-in user's plan: unpaid (nothing allowed) unless a test gives the user another.</summary>
        public Limitation Plan { get; set; } = new Limitation();

        public Task<Limitation> GetLimitations() => Task.FromResult(IsLoggedIn() ? Plan : null);
    }

    public partial class MxAssetManager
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

    /// <summary>A collection of the user's hub assets.</summary>
    public partial class MxAssetCollection
    {
        public MxAssetCollection(Guid id) { Id = id; }
        public Guid Id { get; }

        /// <summary>The hub's upload page for this collection; only a signed-in user gets one.</summary>
        public Task<Uri> GetQuickUploadUrl(MxHubUser user, string culture)
        {
            if (!user.IsLoggedIn()) return Task.FromResult<Uri>(null);
            return Task.FromResult(ApiHelpers.GetEndpointBaseUrl("upload/" + Id.ToString("D") + "?culture=" + Uri.EscapeDataString(culture), ConfigSettings.Instance.ApiHostName));
        }
    }
}
