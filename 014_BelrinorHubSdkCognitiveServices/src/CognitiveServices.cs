/*
 * Obtains a user access token from an authentication provider and hands it to
 * CognitiveServicesApi. Each method either uses the caller's provider or builds a default OpenID
 * Connect provider from ConfigSettings. That default provider keeps its token cache in a file
 * inside the local database folder. The chosen provider is stored in _authenticationProvider, its
 * token is awaited, and then the backend call is forwarded with the caller's cancellation token.
 */
using Belrinor.Hub.Sdk.Common.Authentication;
using Belrinor.Hub.Sdk.Common.Helpers;
using Belrinor.Hub.Sdk.CognitiveServices.BackendAPI;
using Belrinor.Hub.Sdk.OpenIdConnectAuth;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Belrinor.Hub.Sdk.CognitiveServices
{
    public class CognitiveServices
    {
        /// <summary>
        /// Overwritten at the start of every call, so it only holds the provider chosen by the most
        /// recent call.
        /// </summary>
        private IAuthenticationProvider _authenticationProvider;

        /// <summary>
        /// Returns the backend's token for serviceId, or null when the backend answers 204;
        /// connection and API errors from the backend propagate unchanged.
        /// </summary>
        public async Task<GetTokenResponse> GetToken(string serviceId, IAuthenticationProvider customAuthenticationProvider = null, CancellationToken cancellationToken = default)
        {
            // get token using default auth provider with custom settings based on ConfigSetting
            _authenticationProvider =
                customAuthenticationProvider ?? new BelrinorHubOpenIdConnectAuthenticationProvider(new Settings()
                {
                    ApiHostName = ConfigSettings.Instance.ApiHostName,
                    Authority = ConfigSettings.Instance.Authority,
                    ClientId = ConfigSettings.Instance.ClientId,
                    RedirectUrl = ConfigSettings.Instance.RedirectUrl,
                    Scopes = ConfigSettings.Instance.Scopes,
                    UserTokenCacheFilePath = Path.Combine(ConfigSettings.Instance.LocalDbFolder, "msalcache.bin3")
                });

            var api = new CognitiveServicesApi();
            // The provider's token is awaited first, so a sign-in failure surfaces before any
            // request is sent to the cognitive API.
            return await api.GetToken(await _authenticationProvider.GetToken(), serviceId, cancellationToken);
        }

        /// <summary>
        /// Passing null for the provider makes this method sign in with the settings from
        /// ConfigSettings; the result is the deserialized service list from a 200 reply.
        /// </summary>
        public async Task<List<GetServicesResponse>> GetAvailableServices(IAuthenticationProvider customAuthenticationProvider = null, CancellationToken cancellationToken = default)
        {
            // get token using default auth provider with custom settings based on ConfigSetting
            _authenticationProvider =
                customAuthenticationProvider ?? new BelrinorHubOpenIdConnectAuthenticationProvider(new Settings()
                {
                    ApiHostName = ConfigSettings.Instance.ApiHostName,
                    Authority = ConfigSettings.Instance.Authority,
                    ClientId = ConfigSettings.Instance.ClientId,
                    RedirectUrl = ConfigSettings.Instance.RedirectUrl,
                    Scopes = ConfigSettings.Instance.Scopes,
                    UserTokenCacheFilePath = Path.Combine(ConfigSettings.Instance.LocalDbFolder, "msalcache.bin3")
                });

            var api = new CognitiveServicesApi();
            return await api.GetAvailableServices(await _authenticationProvider.GetToken(), cancellationToken);
        }
    }
}
