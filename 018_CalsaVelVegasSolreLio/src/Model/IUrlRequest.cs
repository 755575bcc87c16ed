/*
 * Identifies the requesting product, culture and version for an auto-login URL request.
 */
namespace CalsaVel.Vegas.SolreLio.Model
{
    public interface IUrlRequest
    {
        string ProductId { get; }
        string Culture { get; }
        IVersion Version { get; }
    }
}
