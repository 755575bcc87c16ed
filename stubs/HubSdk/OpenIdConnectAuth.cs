// Stand-in for the maker's hub sign-in library Belrinor.Hub.Sdk (not here): the OpenID Connect
// provider. Sign-in is not rebuilt: Login hands the authorization address to the caller's browser
// callback and, when the browser comes back to the redirect address with a code, keeps that code
// as the user's token in the token cache file. No cache file: not signed in.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Belrinor.Hub.Sdk.Common.Authentication;
using Belrinor.Hub.Sdk.OpenIdConnectAuth.ExternalWebLogin;

namespace Belrinor.Hub.Sdk.OpenIdConnectAuth.ExternalWebLogin
{
    /// <summary>The caller's browser: shows the authorization page, returns the address it was redirected to.</summary>
    public delegate Task<Uri> UserLoginCallback(Uri authorizationUri, Uri redirectUri, CancellationToken cancellationToken);
}

namespace Belrinor.Hub.Sdk.OpenIdConnectAuth
{
    public class Settings
    {
        public string ApiHostName { get; set; }
        public string Authority { get; set; }
        public string ClientId { get; set; }
        public string RedirectUrl { get; set; }
        public string Scopes { get; set; }
        public string UserTokenCacheFilePath { get; set; }
    }

    public class BelrinorHubOpenIdConnectAuthenticationProvider : IAuthenticationProvider
    {
        public enum eScope { AutoSelect, OpenId }

        readonly Settings settings;
        /// <summary>The token scope the next GetToken asks for.</summary>
        public eScope Scope { get; private set; } = eScope.AutoSelect;

        public BelrinorHubOpenIdConnectAuthenticationProvider(Settings settings) { this.settings = settings; }

        public void SetOverrideScope(eScope scope) { Scope = scope; }

        public async Task<bool> Login(UserLoginCallback userLogin, CancellationToken cancellationToken = default)
        {
            var redirect = new Uri(settings.RedirectUrl);
            var authorization = new Uri(settings.Authority.TrimEnd('/') + "/connect/authorize?client_id=" + Uri.EscapeDataString(settings.ClientId)
                + "&redirect_uri=" + Uri.EscapeDataString(settings.RedirectUrl) + "&scope=" + Uri.EscapeDataString(settings.Scopes) + "&response_type=code");
            Uri result = await userLogin(authorization, redirect, cancellationToken);
            string code = QueryValue(result, "code");
            if (string.IsNullOrEmpty(code))
                return false;
            Directory.CreateDirectory(Path.GetDirectoryName(settings.UserTokenCacheFilePath));
            File.WriteAllText(settings.UserTokenCacheFilePath, code);
            return true;
        }

        public Task<string> GetToken()
        {
            string token = File.Exists(settings.UserTokenCacheFilePath) ? File.ReadAllText(settings.UserTokenCacheFilePath) : null;
            return Task.FromResult(string.IsNullOrEmpty(token) ? null : token);
        }

        /// <summary>The hub page that signs the user in by itself; none when nobody is signed in.</summary>
        public async Task<Uri> GetAutoLoginUrl(string productKey, CancellationToken cancellationToken = default)
        {
            string token = await GetToken();
            if (token == null)
                return null;
            return new Uri(Common.Helpers.ApiHelpers.GetEndpointBaseUrl("autologin", settings.ApiHostName)
                + "?productkey=" + Uri.EscapeDataString(productKey ?? "") + "&token=" + Uri.EscapeDataString(token));
        }

        public void Logout()
        {
            if (File.Exists(settings.UserTokenCacheFilePath))
                File.Delete(settings.UserTokenCacheFilePath);
        }

        static string QueryValue(Uri uri, string name)
        {
            foreach (string part in (uri?.Query ?? "").TrimStart('?').Split('&'))
            {
                string[] kv = part.Split(new[] { '=' }, 2);
                if (kv.Length == 2 && kv[0] == name)
                    return Uri.UnescapeDataString(kv[1]);
            }
            return null;
        }
    }
}
