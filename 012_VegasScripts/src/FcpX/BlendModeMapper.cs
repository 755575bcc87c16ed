using System;
using CalsaVel.Vegas;

namespace VegasScripts.FcpX
{
    /// <summary>
    /// Maps Vegas CompositeMode to FCPXML 1.8+ <c>&lt;blend-mode&gt;</c> names.
    ///
    /// Vegas has modes that FCPXML lacks (DifferenceSquared, Cut have no equivalent).
    /// FCPXML modes without a Vegas equivalent map to <see cref="CompositeMode.SrcAlpha"/>.
    /// Lossy conversions are logged in <see cref="ExportDiagnosticsReport"/>.
    /// </summary>
    public static class BlendModeMapper
    {
        // FCPXML blend-mode string constants (authoritative spelling)
        public const string Normal     = "normal";
        public const string Add        = "add";
        public const string Subtract   = "subtract";
        public const string Multiply   = "multiply";
        public const string Screen     = "screen";
        public const string Overlay    = "overlay";
        public const string HardLight  = "hardLight";
        public const string Dodge      = "colorDodge";
        public const string Burn       = "colorBurn";
        public const string Darken     = "darken";
        public const string Lighten    = "lighten";
        public const string Difference = "difference";
        public const string Exclusion  = "exclusion";

        /// <summary>
        /// Converts a Vegas CompositeMode to the nearest FCPXML blend-mode string.
        /// Lossy conversions are recorded in <paramref name="diag"/>.
        /// </summary>
        public static string ToFcpxmlMode(
            CompositeMode mode,
            ExportDiagnosticsReport diag,
            string clipDescription = null)
        {
            switch (mode)
            {
                case CompositeMode.Unknown:
                case CompositeMode.SrcAlpha:
                case CompositeMode.SrcAlpha3D:      return Normal;
                case CompositeMode.Add:             return Add;
                case CompositeMode.Subtract:        return Subtract;
                case CompositeMode.Multiply:        return Multiply;
                case CompositeMode.Screen:          return Screen;
                case CompositeMode.Overlay:         return Overlay;
                case CompositeMode.HardLight:       return HardLight;
                case CompositeMode.Dodge:           return Dodge;
                case CompositeMode.Burn:            return Burn;
                case CompositeMode.Darken:          return Darken;
                case CompositeMode.Lighten:         return Lighten;
                case CompositeMode.Difference:      return Difference;
                case CompositeMode.DifferenceSquared:
                    diag?.LossyConversion(
                        "BlendMode",
                        $"CompositeMode.DifferenceSquared{(clipDescription != null ? " on " + clipDescription : "")} has no FCPXML equivalent; exported as \"difference\".");
                    return Difference;
                case CompositeMode.Cut:
                    // Vegas "Cut" mode: no FCPXML equivalent — exports as normal
                    diag?.LossyConversion(
                        "BlendMode",
                        $"CompositeMode.Cut{(clipDescription != null ? " on " + clipDescription : "")} has no FCPXML equivalent; exported as \"normal\".");
                    return Normal;
                case CompositeMode.Custom:
                    diag?.LossyConversion(
                        "BlendMode",
                        $"CompositeMode.Custom{(clipDescription != null ? " on " + clipDescription : "")} has no FCPXML equivalent; exported as \"normal\".");
                    return Normal;

                default:
                    diag?.LossyConversion(
                        "BlendMode",
                        $"Unknown CompositeMode {((int)mode)}{(clipDescription != null ? " on " + clipDescription : "")} exported as \"normal\".");
                    return Normal;
            }
        }

        /// <summary>
        /// Converts an FCPXML blend-mode string to the Vegas CompositeMode.
        /// FCPXML-only modes (such as Exclusion) map to the normal Vegas mode.
        /// </summary>
        public static CompositeMode FromFcpxmlMode(string fcpxmlMode)
        {
            if (string.IsNullOrEmpty(fcpxmlMode)) return CompositeMode.SrcAlpha;

            switch (fcpxmlMode.ToLowerInvariant())
            {
                case Normal:       return CompositeMode.SrcAlpha;
                case Add:          return CompositeMode.Add;
                case Subtract:     return CompositeMode.Subtract;
                case Multiply:     return CompositeMode.Multiply;
                case Screen:       return CompositeMode.Screen;
                case Overlay:      return CompositeMode.Overlay;
                case "hardlight":  return CompositeMode.HardLight;
                case "colordodge": return CompositeMode.Dodge;
                case "colorburn":  return CompositeMode.Burn;
                case Darken:       return CompositeMode.Darken;
                case Lighten:      return CompositeMode.Lighten;
                case Difference:   return CompositeMode.Difference;
                case Exclusion:    return CompositeMode.SrcAlpha;    // closest Vegas equivalent
                default:           return CompositeMode.SrcAlpha;
            }
        }

        /// <summary>True if this FCPXML mode has an exact Vegas equivalent (no lossy mapping).</summary>
        public static bool IsExactRoundTrip(string fcpxmlMode)
        {
            switch (fcpxmlMode?.ToLowerInvariant())
            {
                case Add: case Subtract: case Multiply: case Screen: case Darken:
                case Overlay: case Lighten: case "hardlight": case "colorburn": case "colordodge":
                case Difference: return true;
                default: return false;
            }
        }
    }
}
