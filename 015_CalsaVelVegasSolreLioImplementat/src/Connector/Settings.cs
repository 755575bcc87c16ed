/*
 * Reads and changes hub settings and configuration properties through a hub base settings
 * connector. Each method awaits the base call and wraps any returned model in this program's model
 * type. On an exception it writes an error line to System.Diagnostics.Trace, prefixed with the
 * method name, then returns null or false. Unlike Container, failures are not raised as events, so
 * the trace output is the only record of them.
 */
using System;
using System.Threading.Tasks;
using Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Implementation;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Interface;
using CalsaVel.Vegas.SolreLio.Connector;
using CalsaVel.Vegas.SolreLio.Enum;
using static CalsaVel.Vegas.VegasUtilities.Logger.Service;

namespace CalsaVel.Vegas.SolreLio.Implementation.Connector
{
    public class Settings : ISettings
    {
        /// <summary>
        /// Created once in the constructor and shared by every method.
        /// </summary>
        private IBaseSettingsConnector _settingsConnector;

        public Settings()
        {
            _settingsConnector = new BaseSettingsConnector();
        }

        public async Task<SolreLio.Model.IHubSettings> GetHubSettingsAsync()
        {
            try
            {
                var hubSettings = await _settingsConnector?.GetHubSettingsAsync();
                // The base settings are wrapped as returned; an exception thrown by either the
                // call or the wrapping is traced, and null is returned.
                return new Model.HubSettings(hubSettings);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("GetHubSettingsAsync: " + ex);
            }

            return null;
        }

        public async Task<SolreLio.Model.IConfigurationElement> GetConfigurationPropertyAsync(string configurationSection,
            string propertyName)
        {
            try
            {
                // The section and property names are passed through without validation.
                var element =
                        await _settingsConnector?.GetConfigurationPropertyAsync(configurationSection, propertyName);
                return new Model.ConfigurationElement(element);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("GetConfigurationPropertyAsync: " + ex);
            }

            return null;
        }

        public async Task<bool> SetConfigurationPropertyAsync(string configurationSection,
            string propertyName, string propertyValue)
        {
            try
            {
                // The value is passed as a string, and any conversion is left to the base
                // connector; false means either the base call returned false or it threw.
                return await _settingsConnector?.SetConfigurationPropertyAsync(configurationSection, propertyName,
                           propertyValue);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("SetConfigurationPropertyAsync: " + ex);
            }

            return false;
        }

        public async Task<bool> ResetConfigurationPropertyAsync(string configurationSection, string propertyName)
        {
            try
            {
                // Same trace-and-return-false handling as the setter, applied to a single named
                // property.
                return await _settingsConnector?.ResetConfigurationPropertyAsync(configurationSection, propertyName);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("ResetConfigurationPropertyAsync: " + ex);
            }

            return false;
        }

        public async Task<bool> ResetAllConfigurationsAsync()
        {
            try
            {
                // All configuration is reset in one base call; if it throws, the exception is
                // traced and false is returned.
                return await _settingsConnector?.ResetAllConfigurationsAsync();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("ResetAllConfigurationsAsync: " + ex);
            }

            return false;
        }
    }
}
