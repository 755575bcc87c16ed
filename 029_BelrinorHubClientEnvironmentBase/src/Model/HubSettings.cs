/*
 * Keeps settings as a flat list of elements keyed by section and property name. Every lookup scans
 * the list and compares both keys with ordinal string equality, so keys are case-sensitive and a
 * list of n elements costs up to n checks.
 */
using System.Collections.Generic;
using System.Linq;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Model
{
    /// <summary>The hub's configuration as (section, property, value) elements.</summary>
    public class HubSettings
    {
        /// <summary>
        /// Public and mutable: elements added here directly are not checked for duplicates, and
        /// Find then only ever sees the first of a pair.
        /// </summary>
        public IList<ConfigurationElement> Elements { get; } = new List<ConfigurationElement>();

        /// <summary>The value of the property in the section, or null when the hub has no such element.</summary>
        public string GetConfigurationValue(string configurationSection, string propertyName)
        {
            return Find(configurationSection, propertyName)?.Value;
        }

        /// <summary>
        /// Goes through Find, so it never adds a second element for a pair already present; e.g.
        /// setting ("A","x","1") then ("A","x","2") leaves one element whose value is "2".
        /// </summary>
        public void SetConfigurationValue(string configurationSection, string propertyName, string value)
        {
            var element = Find(configurationSection, propertyName);
            if (element == null)
            {
                Elements.Add(new ConfigurationElement { ConfigurationSection = configurationSection, PropertyName = propertyName, Value = value });
            }
            else
            {
                element.Value = value;
            }
        }

        /// <summary>
        /// ToList copies the matches now, so later changes to Elements do not show in the result;
        /// an unknown section gives an empty list.
        /// </summary>
        public IEnumerable<ConfigurationElement> GetSection(string configurationSection)
        {
            return Elements.Where(e => e.ConfigurationSection == configurationSection).ToList();
        }

        /// <summary>
        /// Returns the first element matching both keys, or null when none does.
        /// </summary>
        private ConfigurationElement Find(string configurationSection, string propertyName)
        {
            return Elements.FirstOrDefault(e => e.ConfigurationSection == configurationSection && e.PropertyName == propertyName);
        }
    }
}
