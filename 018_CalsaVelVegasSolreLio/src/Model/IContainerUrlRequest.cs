/*
 * Describes a URL request for one container; the container Guid is passed as a string here.
 */
namespace CalsaVel.Vegas.SolreLio.Model
{
    public interface IContainerUrlRequest
    {
        string ContainerGuid { get; }
        string ProductId { get; }
        string Culture { get; }
        IVersion Version { get; }
    }
}
