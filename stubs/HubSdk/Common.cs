// Stand-in for the maker's hub sign-in library Belrinor.Hub.Sdk (not here): its configuration,
// the authentication contract, the endpoint helper, the API exceptions and plan limits. Hosts default to this machine (loopback).
using System;
using System.IO;
using System.Threading.Tasks;

namespace Belrinor.Hub.Sdk.Common.Authentication
{
    public interface IAuthenticationProvider
    {
        Task<string> GetToken();
    }
}

namespace Belrinor.Hub.Sdk.Common.Helpers
{
    /// <summary>The SDK's settings; the values are the stand-in's own, pointing at this machine.</summary>
    public class ConfigSettings
    {
        public static ConfigSettings Instance { get; } = new ConfigSettings();
        public string ApiHostName { get; set; } = "127.0.0.1";
        public string Authority { get; set; } = "https://127.0.0.1/identity";
        public string ClientId { get; set; } = "vegas";
        public string RedirectUrl { get; set; } = "https://127.0.0.1/signin-callback";
        public string Scopes { get; set; } = "openid profile hub";
        public string OcpApimSubscriptionKey { get; set; } = "";
        public string LocalDbFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belrinor", "HubSdk");
    }

    public static class ApiHelpers
    {
        /// <summary>The endpoint under the API host; a host given without a scheme is reached over https.</summary>
        public static Uri GetEndpointBaseUrl(string endpoint, string apiHostName)
        {
            string host = apiHostName.Contains("://") ? apiHostName : "https://" + apiHostName;
            return new Uri(host.TrimEnd('/') + "/" + endpoint.TrimStart('/'));
        }
    }
}

namespace Belrinor.Hub.Sdk.Common.Exceptions
{
    /// <summary>The hub API answered with an error status.</summary>
    public class ElriDorApiException : Exception
    {
        public ElriDorApiException(RestSharp.IRestResponse response) : this(response, "Hub API error " + (int)response.StatusCode + ": " + response.Content) { }
        protected ElriDorApiException(RestSharp.IRestResponse response, string message) : base(message) { Response = response; }
        public RestSharp.IRestResponse Response { get; }
    }

    /// <summary>The hub API could not be reached.</summary>
    public class ElriDorConnectionException : ElriDorApiException
    {
        public ElriDorConnectionException(RestSharp.IRestResponse response, string message) : base(response, message) { }
    }
}

namespace Belrinor.Hub.Sdk.Api.InterfaceTypes
{
    /// <summary>What the user's plan allows; the stand-in's plan allows nothing (unpaid).</summary>
    public class Limitation
    {
        public LimitationItem STT { get; set; } = new LimitationItem();
    }

    public class LimitationItem
    {
        public long MaxSecond { get; set; }
    }
}
