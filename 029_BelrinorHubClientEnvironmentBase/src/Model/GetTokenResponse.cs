/*
 * Wraps the token string a token request returns; null until set.
 */
namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Model
{
    public class GetTokenResponse
    {
        public string Token { get; set; }
    }
}
