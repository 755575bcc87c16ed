/*
 * One setting as a section, property name and string value, as HubSettings stores it.
 */
namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Model
{
    public class ConfigurationElement
    {
        public string ConfigurationSection { get; set; }
        public string PropertyName { get; set; }
        public string Value { get; set; }
    }
}
