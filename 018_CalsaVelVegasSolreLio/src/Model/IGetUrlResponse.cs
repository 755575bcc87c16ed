/*
 * Carries a URL result together with an error code and an error message.
 */
namespace CalsaVel.Vegas.SolreLio.Model
{
    public interface IGetUrlResponse
    {
        string Url { get; }
        int ErrorCode { get; }
        string ErrorMessage { get; }
    }
}
