/*
 * Wraps a hub configuration element as IConfigurationElement, with read-write section, property
 * name and value that all act on the wrapped hub object.
 */
using CalsaVel.Vegas.SolreLio.Model;

namespace CalsaVel.Vegas.SolreLio.Implementation.Model
{
    /// <summary>
    /// This wrapper stores no values of its own. Every getter reads the hub element and every
    /// setter writes into it, so a null hub element makes every member throw.
    /// </summary>
    public class ConfigurationElement : IConfigurationElement
    {
        private Belrinor.Hub.ClientEnvironment.BaseConnector.Model.ConfigurationElement _configurationElement;
        public ConfigurationElement(Belrinor.Hub.ClientEnvironment.BaseConnector.Model.ConfigurationElement configurationElement)
        {
            _configurationElement = configurationElement;
        }
        public string ConfigurationSection
        {
            get
            {
                return _configurationElement.ConfigurationSection;
            }
            // Writes straight into the wrapped hub element. Nothing is buffered or validated here.
            set
            {
                _configurationElement.ConfigurationSection = value;
            }
        }
        public string PropertyName
        {
            get
            {
                return _configurationElement.PropertyName;
            }
            set
            {
                _configurationElement.PropertyName = value;
            }
        }
        public string Value
        {
            get
            {
                return _configurationElement.Value;
            }
            set
            {
                _configurationElement.Value = value;
            }
        }
    }
}
