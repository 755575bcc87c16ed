/*
 * Implements IContainerUrlRequest with setters, so callers can fill in the fields that the
 * interface exposes as read-only.
 */
using CalsaVel.Vegas.SolreLio.Model;

namespace CalsaVel.Vegas.SolreLio.Option
{
    public class ContainerUrlRequest : IContainerUrlRequest
    {
        public string ContainerGuid { get; set; }
        public string ProductId { get; set; }
        public string Culture { get; set; }
        public IVersion Version { get; set; }
    }

}
