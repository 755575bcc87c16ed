using System;
using System.Security;
using Microsoft.Win32;

namespace Belrinor.Hub.ClientEnvironment.Common
{
    public static class RpcSettings
    {
        private static readonly string RegistryKeyPath = @"SOFTWARE\Belrinor Software GmbH\HubServiceEnvironment";
        private static readonly string RpcPortValueName = "RpcPort";
        private static readonly string WebRpcPortValueName = "WebRpcPort";

        /// <summary>
        /// Gets the port to be used for RPC connections to the Belrinor service.
        /// The settings are stored in the registry key CurrentUser/Software/Belrinor Software GmbH/HubServiceEnvironment.
        /// </summary>
        /// <returns>The port to use or 0 if not defined.</returns>
        public static int GetRpcPort()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
                {
                    if (key != null)
                    {
                        object value = key.GetValue(RpcPortValueName);
                        if (value != null)
                        {
                            return (int) value;
                        }
                    }
                }
            }
            catch (SecurityException e)
            {
                // It is no problem if reading the registry fails. Usually we do this for debugging only.
            }
            catch (Exception e)
            {
                // It is no problem if reading the registry fails. Usually we do this for debugging only.
            }

            return 0;
        }

        /// <summary>
        /// Sets the port to be used for RPC connections to the Belrinor service.
        /// The settings are stored in the registry key CurrentUser/Software/Belrinor Software GmbH/HubServiceEnvironment.
        /// </summary>
        /// <param name="port"></param>
        public static void SetRpcPort(int port)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath))
                {
                    if (key != null)
                    {
                        key.SetValue(RpcPortValueName, port, RegistryValueKind.DWord);
                    }
                }
            }
            catch (SecurityException e)
            {
                // It is no problem if writing the registry fails. Usually we do this for debugging only.
            }
            catch (Exception e)
            {
                // It is no problem if writing the registry fails. Usually we do this for debugging only.
            }
        }

        /// <summary>
        /// Gets the port to be used for web RPC connections to the Belrinor service.
        /// The settings are stored in the registry key CurrentUser/Software/Belrinor Software GmbH/HubServiceEnvironment.
        /// </summary>
        /// <returns>The port to use or 0 if not defined.</returns>
        public static int GetWebRpcPort()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
                {
                    if (key != null)
                    {
                        object value = key.GetValue(WebRpcPortValueName);
                        if (value != null)
                        {
                            return (int) value;
                        }
                    }
                }
            }
            catch (SecurityException e)
            {
                // It is no problem if reading the registry fails. Usually we do this for debugging only.
            }
            catch (Exception e)
            {
                // It is no problem if reading the registry fails. Usually we do this for debugging only.
            }

            return 0;
        }

        /// <summary>
        /// Sets the port to be used for web RPC connections to the Belrinor service.
        /// The settings are stored in the registry key CurrentUser/Software/Belrinor Software GmbH/HubServiceEnvironment.
        /// </summary>
        /// <param name="port"></param>
        public static void SetWebRpcPort(int port)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath))
                {
                    if (key != null)
                    {
                        key.SetValue(WebRpcPortValueName, port, RegistryValueKind.DWord);
                    }
                }
            }
            catch (SecurityException e)
            {
                // It is no problem if writing the registry fails. Usually we do this for debugging only.
            }
            catch (Exception e)
            {
                // It is no problem if writing the registry fails. Usually we do this for debugging only.
            }
        }

        /// <summary>
        /// Deletes the stored RPC port form the windows registry.
        /// </summary>
        public static void DeleteRpcPort()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true))
                {
                    if (key != null)
                    {
                        key.DeleteValue(RpcPortValueName, false);
                    }
                }
            }
            catch (SecurityException e)
            {
                // It is no problem if deleting the registry fails. Usually we do this for debugging only.
            }
            catch (Exception e)
            {
                // It is no problem if deleting the registry fails. Usually we do this for debugging only.
            }
        }

        /// <summary>
        /// Deletes the stored web RPC port form the windows registry.
        /// </summary>
        public static void DeleteWebRpcPort()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true))
                {
                    if (key != null)
                    {
                        key.DeleteValue(WebRpcPortValueName, false);
                    }
                }
            }
            catch (SecurityException e)
            {
                // It is no problem if deleting the registry fails. Usually we do this for debugging only.
            }
            catch (Exception e)
            {
                // It is no problem if deleting the registry fails. Usually we do this for debugging only.
            }
        }
    }
}
