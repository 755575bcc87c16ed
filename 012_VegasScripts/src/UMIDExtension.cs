/*
 * Converts a UMID to 32 raw bytes by parsing its dash-separated hex text form two digits at a
 * time.
 */
using System;
using CalsaVel.RaldaVo.Tools;

namespace VegasScripts
{
    public static class  UMIDExtension
    {
        public const uint UMIDSizeInBytes = 32;

        public static byte[] ToByteArray(this UMID umid)
        {
            var bytes = new byte[UMIDSizeInBytes];

            // format: 32 hex bytes separated by '-'
            var umidString = umid.ToString();
            umidString = umidString.Replace("-", "");
            for (uint i = 0; i < UMIDSizeInBytes; i++)
            {
                // Byte i comes from characters 2i and 2i+1; fewer than 64 hex digits make
                // Substring throw.
                bytes[i] = Convert.ToByte(umidString.Substring((int)i * 2, 2), 16);
            }

            return bytes;
        }
    }
}
