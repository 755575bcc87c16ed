/*
 * Reads the host's version numbers once, at construction, through GetVersionInfo. It stores them
 * as read-only decimal strings, which start as empty.
 */
using System;
using CalsaVel.Vegas;

namespace STTClient.Model
{
    public class ProductConfig
    {
        public string MajorVersion { get; private set; } = string.Empty;
        public string MinorVersion { get; private set; } = string.Empty;
        public string PatchVersion { get; private set; } = string.Empty;

        public ProductConfig(Vegas vegas)
        {
            uint major = 1;
            uint minor = 2;
            uint patch = 3;
            vegas.GetVersionInfo(out major, out minor, out patch);
            // The values are converted to invariant decimal text, so version 21.0.315 becomes
            // "21", "0" and "315".
            MajorVersion = Convert.ToString(major);
            MinorVersion = Convert.ToString(minor);
            PatchVersion = Convert.ToString(patch);

        }
    }
}
