/*
 * Wraps hub settings as IHubSettings. Single-value reads and writes are forwarded directly to the
 * hub object, while section and element lists are rebuilt as ConfigurationElement wrappers on each
 * call.
 */
using System.Collections.Generic;
using CalsaVel.Vegas.SolreLio.Model;

namespace CalsaVel.Vegas.SolreLio.Implementation.Model
{
    public class HubSettings : IHubSettings
    {
        private Belrinor.Hub.ClientEnvironment.BaseConnector.Model.HubSettings _hubSettings;
        public HubSettings(Belrinor.Hub.ClientEnvironment.BaseConnector.Model.HubSettings hubSettings)
        {
            _hubSettings = hubSettings;
        }

        /// <summary>
        /// Forwards to the hub object unchanged, so behaviour for a missing section or property is
        /// whatever the hub object does.
        /// </summary>
        public string GetConfigurationValue(string configurationSection, string propertyName)
        {
            return _hubSettings.GetConfigurationValue(configurationSection, propertyName);
        }

        public void SetConfigurationValue(string configurationSection, string propertyName, string value)
        {
            _hubSettings.SetConfigurationValue(configurationSection, propertyName, value);
        }

        /// <summary>
        /// Fills the whole list before returning, not lazily. A null result from the hub's
        /// GetSection makes the foreach throw.
        /// </summary>
        public IEnumerable<IConfigurationElement> GetSection(string configurationSection)
        {
            var configurationElements = new List<IConfigurationElement>();
            var config = _hubSettings.GetSection(configurationSection);
            foreach (var configElement in config)
            {
                configurationElements.Add(new ConfigurationElement(configElement));
            }
            return configurationElements;
        }

        /// <summary>
        /// A new list is built on every read, so changes to the list do not reach the hub settings.
        /// Changes made through an element's setters do reach the hub settings, because each
        /// element writes into its hub object.
        /// </summary>
        public IList<IConfigurationElement> Elements
        {
            get
            {
                var elements = new List<IConfigurationElement>();
                foreach(var element in _hubSettings.Elements)
                {
                    elements.Add(new ConfigurationElement(element));
                }
                return elements;
            }
        }
    }
}
