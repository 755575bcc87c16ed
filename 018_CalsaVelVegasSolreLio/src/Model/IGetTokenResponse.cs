/*
 * Holds the token string that the authentication contract returns.
 */
namespace CalsaVel.Vegas.SolreLio.Model
{
    public interface IGetTokenResponse
    {
        string Token { get; }
    }

}
