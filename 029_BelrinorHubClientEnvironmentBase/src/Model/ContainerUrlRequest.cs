/*
 * Inputs for a container URL request; Version here is the Model's three-string Version, not
 * System.Version.
 */
namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Model
{
    public class ContainerUrlRequest
    {
        public string ContainerGuid { get; set; }
        public string ProductId { get; set; }
        public string Culture { get; set; }
        public Version Version { get; set; }
    }
}
