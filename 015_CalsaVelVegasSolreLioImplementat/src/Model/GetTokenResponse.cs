/*
 * Exposes the token string of a hub GetTokenResponse, read on each access from the wrapped object.
 */
using CalsaVel.Vegas.SolreLio.Model;

namespace CalsaVel.Vegas.SolreLio.Implementation.Model
{
    public class GetTokenResponse : IGetTokenResponse
    {
        private Belrinor.Hub.ClientEnvironment.BaseConnector.Model.GetTokenResponse _tokenResponse;
        public GetTokenResponse(Belrinor.Hub.ClientEnvironment.BaseConnector.Model.GetTokenResponse tokenResponse)
        {
            _tokenResponse = tokenResponse;
        }
        public string Token => _tokenResponse.Token;
    }
}
