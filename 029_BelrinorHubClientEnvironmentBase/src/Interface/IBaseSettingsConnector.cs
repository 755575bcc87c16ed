/*
 * Declares asynchronous access to hub settings and to configuration properties addressed by
 * section and property name with string values; set and reset report success as a bool, and one
 * call resets every configuration.
 */
using System.Threading.Tasks;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Model;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Interface
{
    public interface IBaseSettingsConnector
    {
        Task<HubSettings> GetHubSettingsAsync();

        Task<ConfigurationElement> GetConfigurationPropertyAsync(string configurationSection, string propertyName);

        Task<bool> SetConfigurationPropertyAsync(string configurationSection, string propertyName, string propertyValue);

        Task<bool> ResetConfigurationPropertyAsync(string configurationSection, string propertyName);

        Task<bool> ResetAllConfigurationsAsync();
    }
}
