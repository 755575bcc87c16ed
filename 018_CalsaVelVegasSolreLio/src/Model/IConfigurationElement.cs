/*
 * Holds one configuration value as strings, addressed by section and property name.
 */
namespace CalsaVel.Vegas.SolreLio.Model
{
    public interface IConfigurationElement
    {
        string ConfigurationSection { get; set; }
        string PropertyName { get; set; }
        string Value { get; set; }
    }
}
