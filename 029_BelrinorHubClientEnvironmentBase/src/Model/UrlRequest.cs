/*
 * Product, culture and version for a URL request; Version is the Model's string-based type.
 */
namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Model
{
    public class UrlRequest
    {
        public string ProductId { get; set; }
        public string Culture { get; set; }
        public Version Version { get; set; }
    }
}
