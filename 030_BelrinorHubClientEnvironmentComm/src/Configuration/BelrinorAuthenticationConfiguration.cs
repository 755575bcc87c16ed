using System.Collections.Generic;

namespace Belrinor.Hub.ClientEnvironment.Common.Configuration
{
    /// <summary>
    /// Configuration class to control Entra ID authentication within the ClientEnvironment.Common
    /// </summary>
    public class BelrinorAuthenticationConfiguration
    {
        /// <summary>
        /// A prefix of scopes to use for authentication with Entra ID
        /// </summary>
        public string ScopePrefix { get; set; }

        /// <summary>
        /// Client-ID of the Belrinor service application to use
        /// </summary>
        public string ClientId { get; set; }

        /// <summary>
        /// Tenant-ID to use as the authority to request a token from Entra-ID
        /// </summary>
        public string Authority { get; set; }

        /// <summary>
        /// Redirect URL used to get a authorization token
        /// </summary>
        public string RedirectUrl { get; set; }
        
        /// <summary>
        /// Cache file path for the the user token cache
        /// </summary>
        public string UserTokenCacheFilePath { get; set; }

        /// <summary>
        /// Path to the cache folder to use for the application
        /// Used to determine a new RedirectUri
        /// </summary>
        public string CacheFolder { get; set; }

        /// <summary>
        /// A list of user-defined scopes to use
        /// </summary>
        public IList<string> ScopeSuffixes { get; set; }

        /// <summary>
        /// Nessessary to set the correct roles in the AccessToken
        /// </summary>
        public string ApiHostName { get; set; }

        /// <summary>
        /// Determines the PRODUCT_KEY for the app-referrer request
        /// </summary>
        public string ProductKey { get; set; }
    }
}
