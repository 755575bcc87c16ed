using CalsaVel.Vegas.SolreLio.Model;

namespace CalsaVel.Vegas.SolreLio.Implementation.Model
{
    /// <summary>
    /// Wraps a hub URL response, passing through the URL, error code and error message unchanged.
    /// Any meaning of the error code is left to the caller.
    /// </summary>
    public class GetUrlResponse : IGetUrlResponse
    {
        private Belrinor.Hub.ClientEnvironment.BaseConnector.Model.GetUrlResponse _getUrlResponse;
        public GetUrlResponse(Belrinor.Hub.ClientEnvironment.BaseConnector.Model.GetUrlResponse getUrlResponse)
        {
            _getUrlResponse = getUrlResponse;
        }
        public string Url => _getUrlResponse.Url;

        public int ErrorCode => _getUrlResponse.ErrorCode;

        public string ErrorMessage => _getUrlResponse.ErrorMessage;
    }
}
