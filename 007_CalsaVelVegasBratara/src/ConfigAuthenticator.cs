using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using RestSharp;
using RestSharp.Deserializers;

namespace CalsaVel.Vegas.Bratara
{
    public class ConfigAuthenticator : IAuthenticator
    {
        static readonly string _configFileName = "CalsaVel.Vegas.Bratara.AuthenticatorConfig.json";

        private AuthenticationConfiguration _config;
        private string _userId;

        public ConfigAuthenticator()
        {
            // Attemp to load authentication configuration, otherwise create new one.
            try
            {
                // If file exists, will read and try to parse it.
                // Otherwise will throw
                string json = File.ReadAllText(_configFileName);
                _config = RestSharp.SimpleJson.DeserializeObject<AuthenticationConfiguration>(json);
            }
            catch (System.Exception)
            {
                // Something went wrong while trying to load the config.
                // Because of this, so we reset config.
                //
                // Note that this will prob only occur on first time use
                // or if file is corrupted.
                //
                // For file only relvant for developers, so config file corruption
                // is not a concern.
            }

            _config = _config ?? new AuthenticationConfiguration();

            // Create a unique user id
            var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            _userId = CreateMD5(Environment.OSVersion.Platform == PlatformID.Win32NT ? identity.User.Value : identity.Name); // Mono has no User SID
        }

        /// <summary>
        /// Checks if provided private tokens are present.
        /// </summary>
        /// <returns>If config file exist, otherwise false.</returns>
        public static bool DoesConfigExist() => File.Exists(_configFileName);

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

        public Task<Authentication> RequestAuthentication(string urlPostfix)
        {
            var expires = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 100;
            var checksumHash = _config.PrivateKey + expires;

            var byteKeyHash = Encoding.UTF8.GetBytes(checksumHash);
            var bytesCollectionUrlPath = Encoding.UTF8.GetBytes(urlPostfix);

            using (var hmac = new HMACSHA256(byteKeyHash))
            {
                var hashmessage = hmac.ComputeHash(bytesCollectionUrlPath);
                var hmacString = BitConverter.ToString(hashmessage).Replace("-", "").ToLower();

                var auth = new Authentication
                {
                    APIKEY = _config.PublicKey,
                    EXPIRES = expires,
                    HMAC = hmacString,
                    user_id = _userId,
                    project_id = "Vegas"
                };

                return Task.FromResult(auth);
            }
        }
    }
}
