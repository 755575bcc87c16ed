/*
 * Builds the hub SDK's OpenID Connect authentication provider from the ConfigSettings singleton
 * and deletes the token cache file it is given. Both methods compute the same cache path, so a
 * reset removes the file a new provider would read.
 */
using Belrinor.Hub.Sdk.Common;
using Belrinor.Hub.Sdk.Common.Helpers;
using Belrinor.Hub.Sdk.OpenIdConnectAuth;
using System;
using System.IO;
using System.Reflection;

namespace CalsaVel.Vegas.ObroRel
{
    public class HubAuthProvider
    {
        /// <summary>
        /// Combined with the executing assembly's name in LocalDbFolder, so an assembly named Foo
        /// gets "Foo.msalcache.bin3".
        /// </summary>
        private const string MSAL_CACHE_FILE_EXT = ".msalcache.bin3";
        public static BelrinorHubOpenIdConnectAuthenticationProvider GetMxAuthProvider()
        {
            // Returns a new provider on every call, so callers share only the settings and cache
            // file, not an instance.
            var authenticationProvider = new BelrinorHubOpenIdConnectAuthenticationProvider(
                    new Belrinor.Hub.Sdk.OpenIdConnectAuth.Settings()
                    {
                        ApiHostName = ConfigSettings.Instance.ApiHostName,
                        Authority = ConfigSettings.Instance.Authority,
                        ClientId = ConfigSettings.Instance.ClientId,
                        RedirectUrl = ConfigSettings.Instance.RedirectUrl,
                        Scopes = ConfigSettings.Instance.Scopes,
                        UserTokenCacheFilePath = Path.Combine(ConfigSettings.Instance.LocalDbFolder, Assembly.GetExecutingAssembly().GetName().Name + MSAL_CACHE_FILE_EXT),
                    });

            return authenticationProvider;
        }

        public static void ResetBelrinorHubTokenCache()
        {
            try
            {
                string tokenCacheFilePath = Path.Combine(ConfigSettings.Instance.LocalDbFolder, Assembly.GetExecutingAssembly().GetName().Name + MSAL_CACHE_FILE_EXT);
                if (File.Exists(tokenCacheFilePath))
                    File.Delete(tokenCacheFilePath);
            }
            catch (Exception) { }
        }
    }
}
