/*
 * Reads and changes the hub's configuration values over gRPC. Each method calls EnsureConnected
 * before using the inherited client, builds a request from its arguments, and maps the protobuf
 * reply into Model types or a success flag. Reads return null when no reply object arrives. Writes
 * and resets fold a missing or unsuccessful reply into false, while failed calls still throw.
 * Disposal hands off to Cleanup in the base connector.
 */
namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Implementation
{
    using System;
    using System.Threading.Tasks;
    using Google.Protobuf.WellKnownTypes;
    using Belrinor.Hub.ClientEnvironment.BaseConnector.Interface;
    using Belrinor.Hub.ClientEnvironment.gRPCInterface;

    public class BaseSettingsConnector : BaseConnector<HubSettings.HubSettingsClient>, IBaseSettingsConnector, IDisposable
    {
        public async Task<Model.HubSettings> GetHubSettingsAsync()
        {
            EnsureConnected();

            var result = await client.GetHubSettingsAsync(new Empty());
            if (result != null)
            {
                // The settings object is built only from a non-null reply; a null reply returns
                // null rather than an empty HubSettings, so callers must check for it.
                var hubSettings = new Model.HubSettings();
                // A reply whose Elements is null gives a HubSettings with no elements added
                // instead of failing in the loop.
                if (result.Elements != null)
                {
                    foreach (var pElem in result.Elements)
                    {
                        // Each protobuf element is copied field by field into a new
                        // ConfigurationElement, so the result keeps no reference to the gRPC
                        // message.
                        hubSettings.Elements.Add(new Model.ConfigurationElement()
                        {
                            ConfigurationSection = pElem.ConfigurationSection,
                            PropertyName = pElem.PropertyName,
                            Value = pElem.Value,
                        });
                    }
                }

                return hubSettings;
            }

            return null;
        }

        public async Task<Model.ConfigurationElement> GetConfigurationPropertyAsync(string configurationSection, string propertyName)
        {
            EnsureConnected();

            var request = new GetConfigurationPropertyRequest { ConfigurationSection = configurationSection, PropertyName = propertyName };
            var result = await client.GetConfigurationPropertyAsync(request);
            if (result != null)
            {
                // Section and name are taken from the reply, not from the arguments, so the caller
                // sees what the server actually returned.
                return new Model.ConfigurationElement
                {
                    ConfigurationSection = result.ConfigurationSection,
                    PropertyName = result.PropertyName,
                    Value = result.Value,
                };
            }

            return null;
        }

        public async Task<bool> SetConfigurationPropertyAsync(string configurationSection, string propertyName, string propertyValue)
        {
            EnsureConnected();

            var request = new SetConfigurationPropertyRequest { ConfigurationSection = configurationSection, PropertyName = propertyName, PropertyValue = propertyValue };
            var result = await client.SetConfigurationPropertyAsync(request);

            // False means either no reply or Succeeded false, and callers cannot tell the two
            // apart; an RpcException from a failed call is not caught here.
            return result != null && result.Succeeded;
        }

        public async Task<bool> ResetConfigurationPropertyAsync(string configurationSection, string propertyName)
        {
            EnsureConnected();

            var request = new ResetConfigurationPropertyRequest { ConfigurationSection = configurationSection, PropertyName = propertyName };
            var result = await client.ResetConfigurationPropertyAsync(request);

            return result != null && result.Succeeded;
        }

        public async Task<bool> ResetAllConfigurationsAsync()
        {
            EnsureConnected();

            // Resetting everything takes no arguments, so the request is the Empty well-known
            // type.
            var request = new Empty();
            var result = await client.ResetAllConfigurationsAsync(request);

            return result != null && result.Succeeded;
        }

        protected virtual void Dispose(bool disposing)
        {
            // Cleanup runs only when disposing is true; a call with false does nothing.
            if (disposing)
            {
                Cleanup();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
