/*
 * A URL result, carried with an integer error code and an error message.
 */
namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Model
{
    public class GetUrlResponse
    {
        public string Url { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }
}
