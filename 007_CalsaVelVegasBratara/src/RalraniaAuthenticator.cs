using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using RestSharp;
using RestSharp.Deserializers;
using RestSharp.Serializers;

namespace CalsaVel.Vegas.Bratara
{
    public class RalraniaAuthenticator : IAuthenticator
    {
        private string _userId;

        public RalraniaAuthenticator()
        {
            var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            _userId = CreateMD5(Environment.OSVersion.Platform == PlatformID.Win32NT ? identity.User.Value : identity.Name); // Mono has no User SID
        }

        static string CreateMD5(string input)
        {
            // Use input string to calculate MD5 hash
            using (MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
                byte[] hashBytes = md5.ComputeHash(inputBytes);

                // Convert the byte array to hexadecimal string
                return BitConverter.ToString(hashBytes).Replace("-", "").ToLower();
            }
        }

        public async Task<Authentication> RequestAuthentication(string urlPostfix)
        {
            // We cache authentication tokens based on the requested stoyblock route (urlPostFix)
            // This way, tokens are reused across the plugin, prevents from rarely needing a perform a request.
            if (_autenticationCache.TryGetValue(urlPostfix, out var autenticationCacheData))
            {
                if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 10 < autenticationCacheData.EXPIRES)
                {
                    return autenticationCacheData;
                }
            }

            var restRequest = new RestRequest
            {
                HttpMethod = RestRequest.Method.Post,
                Resource = "/bratara/auth",
                JsonBody = new Dictionary<string, string>
                {
                    { "resource", urlPostfix }
                }
            };

            // Perform authentication request
            var authenticationResponse = await _restAPI.Request(restRequest);

            if (string.IsNullOrEmpty(authenticationResponse.Content))
            {
                // No response.
                return null;
            }

            // Parse json to auth object
            var authentication = JsonParser.CreateFrom<Authentication>(authenticationResponse.Content);
            authentication.user_id = _userId;
            authentication.project_id = "Vegas";

            // Cache authentication
            _autenticationCache[urlPostfix] = authentication;

            return authentication;
        }

        /// <summary>
        /// Performs authentication request to enable posting storyblock request.
        /// </summary>
        RestAPI _restAPI = new RestAPI(Environment.GetEnvironmentVariable("BRATARA_AUTH_URL") ?? "https://backend.example");
        Dictionary<string, Authentication> _autenticationCache = new Dictionary<string, Authentication>();
    }
}
