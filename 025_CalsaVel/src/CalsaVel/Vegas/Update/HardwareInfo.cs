/*
 * The adapter reading of the panel, moved out of the WPF control HardwareDetectionUpdate so that it
 * runs without WPF: AdapterInfo and the loop over the host's keyed adapter values.
 */
using System;
using System.Collections.Generic;

namespace CalsaVel.Vegas.Update
{
    /// <summary>
    /// Holds one adapter as read from the host: a display name, a 64-bit id and a 32-bit vendor
    /// id, which UIControl.Update formats for display.
    /// </summary>
    public struct AdapterInfo
    {
        public string uiName;
        public ulong id;
        public uint vendorID;
    }

    public static class HardwareInfo
    {
        // Asks the host for adapter data; one AdapterInfo per adapter, in the host's order.
        public static List<AdapterInfo> ReadAdapters(Vegas myVegas)
        {
            var adapterInfoList = new List<AdapterInfo>();

            try
            {
                IDataExchange dataExchange;
                Vegas.COM.GetAdapterInfo(out dataExchange);

                int adapterCount;
                // AdapterCount bounds the loop, so a count of zero or less adds no adapters and
                // leaves the list empty.
                dataExchange.GetAndRemoveInt("AdapterCount", out adapterCount);

                for (int i = 0; i < adapterCount; ++i)
                {
                    // Keys are built from the zero-based index, so the first adapter is read from
                    // Adapter:0:uiName, Adapter:0:id and Adapter:0:vendorID.
                    AdapterInfo adapterInfo;

                    // UiName
                    dataExchange.GetAndRemoveString(String.Format("Adapter:{0}:uiName", i),
                        out adapterInfo.uiName);

                    // Id
                    dataExchange.GetAndRemoveUInt64(String.Format("Adapter:{0}:id", i),
                        out adapterInfo.id);

                    // VendorId
                    dataExchange.GetAndRemoveUInt(String.Format("Adapter:{0}:vendorID", i),
                        out adapterInfo.vendorID);

                    adapterInfoList.Add(adapterInfo);
                }
            }
            catch (Exception e)
            {
                // A failure partway through stops reading but keeps what was already collected: if
                // reading the third adapter throws, the first two are still shown below.
                myVegas.LogEvent("HardwareDetectionUpdate.UpdateHardwareInfo() failed: " + e.ToString());
            }

            return adapterInfoList;
        }
    }
}
