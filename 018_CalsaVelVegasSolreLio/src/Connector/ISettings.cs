/*
 * Reads and writes hub configuration as string values addressed by section and property name,
 * fetches all settings at once, and resets one property or all of them.
 */
using System.Threading.Tasks;
using CalsaVel.Vegas.SolreLio.Model;

namespace CalsaVel.Vegas.SolreLio.Connector
{
    public interface ISettings
    {
        Task<IHubSettings> GetHubSettingsAsync();
        Task<IConfigurationElement> GetConfigurationPropertyAsync(string configurationSection, string propertyName);
        Task<bool> SetConfigurationPropertyAsync(string configurationSection, string propertyName, string propertyValue);
        Task<bool> ResetConfigurationPropertyAsync(string configurationSection, string propertyName);
        Task<bool> ResetAllConfigurationsAsync();
    }
}
