/*
 * Holds one service entry from the list endpoint, filled from JSON by field name.
 */
namespace Belrinor.Hub.Sdk.CognitiveServices
{
    public class GetServicesResponse
    {
        public string id;
        public string name;
        public bool active;
    }
}
