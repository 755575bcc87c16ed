// Stand-in for the host's native layers (effects layer, device plug-ins): one small exe that plays
// their part for 003, 004 and 009. Usage: NativeHost.exe devices | textgen [FILTER ...]
using System;
using System.Linq;
using CalsaVel.RaldaVo.ExternalVideoDevice;

namespace NativeHost
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            string what = args.Length > 0 ? args[0] : "devices";
            if (what == "devices")
            {
                foreach (string device in new[] { "decklink", "aja" })
                    foreach (DeviceMode mode in new[] { DeviceMode.PREVIEW, DeviceMode.PRINT })
                        Devices.Run(device, mode);
                return 0;
            }
            if (what == "textgen")
            {
                foreach (string filter in args.Length > 1 ? args.Skip(1) : new[] { "Softlight", "Titler" })
                    TextGen.Run(filter);
                return 0;
            }
            Console.Error.WriteLine("usage: NativeHost.exe devices | textgen [FILTER ...]");
            return 1;
        }
    }
}
