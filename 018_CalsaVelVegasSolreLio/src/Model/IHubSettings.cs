/*
 * Holds all configuration elements as a list. It offers lookups and updates by section and
 * property name, and a call that returns the elements of one section.
 */
using System.Collections.Generic;

namespace CalsaVel.Vegas.SolreLio.Model
{
    public interface IHubSettings
    {
        IList<IConfigurationElement> Elements { get; }
        string GetConfigurationValue(string configurationSection, string propertyName);
        void SetConfigurationValue(string configurationSection, string propertyName, string value);
        IEnumerable<IConfigurationElement> GetSection(string configurationSection);
    }
}
