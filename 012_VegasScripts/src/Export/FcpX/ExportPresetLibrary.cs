/*
 * Defines a fixed set of named FCPXML export presets, each tied to a compatibility mode, target
 * hosts and usage advice, and looks them up by mode or by name. The list is built on the first
 * read of AvailablePresets, and every lookup goes through that property, so callers never see it
 * uninitialized. Name lookups are case-insensitive and accept an older Resolve preset name as an
 * alias. Mode lookups with no match fall back to the Final Cut Pro Modern default.
 */
using System;
using VegasScripts.FcpX;

namespace VegasScripts.Export.FcpX
{
    public static class ExportPresetLibrary
    {
        public const string ResolveSafePresetName = "ResolveSafe";
        /// <summary>
        /// This is not the name of any preset in the list; GetPresetByName maps it to the
        /// ResolveSafe preset so the older name still resolves.
        /// </summary>
        public const string ResolveHandoffLegacyPresetName = "DaVinci Resolve Handoff";
        public const string FinalCutModernPresetName = "Final Cut Pro Modern";
        public const string MaximumCompatibilityPresetName = "Maximum Compatibility";
        public const string VegasModePresetName = "VegasMode";
        public const string BalancedPresetName = "Balanced Interchange";
        public const string MaximumFidelityPresetName = "Maximum Fidelity";

        /// <summary>
        /// Null until the first read of AvailablePresets; after that it holds six presets in
        /// declaration order, which matters for mode lookups and for the index fallback in
        /// GetDefaultPreset.
        /// </summary>
        private static System.Collections.Generic.List<ExportPreset> presets;

        public static System.Collections.Generic.IReadOnlyList<ExportPreset> AvailablePresets
        {
            get
            {
                if (presets == null)
                {
                    InitializePresets();
                }
                // Each read returns a new read-only wrapper around the same list, so callers
                // cannot add or remove presets.
                return presets.AsReadOnly();
            }
        }

        private static void InitializePresets()
        {
            // Order is significant: Final Cut Pro Modern and Balanced Interchange share the
            // Balanced mode, and the earlier entry wins in GetPresetByMode.
            presets = new System.Collections.Generic.List<ExportPreset>
            {
                new ExportPreset(
                    ResolveSafePresetName,
                    "Conservative DaVinci Resolve and cross-host handoff",
                    VegasScripts.FcpX.FcpXmlCompatibilityMode.ResolveSafe,
                    "DaVinci Resolve, Final Cut Pro",
                    "Use when sending timeline to Resolve or another host for color grading or finishing. Render generators/effects first when picture fidelity matters."
                ),
                new ExportPreset(
                    FinalCutModernPresetName,
                    "Modern Final Cut Pro interchange using current timeline features",
                    VegasScripts.FcpX.FcpXmlCompatibilityMode.Balanced,
                    "Final Cut Pro",
                    "Use for modern Final Cut Pro collaboration. Targets FCPXML 1.9 by default and keeps common roles, markers, metadata, blend/conform information, and timing."
                ),
                new ExportPreset(
                    MaximumCompatibilityPresetName,
                    "Conservative interchange structure for older hosts",
                    VegasScripts.FcpX.FcpXmlCompatibilityMode.MaximumCompatibility,
                    "Older Final Cut Pro / legacy FCPXML consumers",
                    "Use when the receiving application needs conservative FCPXML. Targets FCPXML 1.8 by default; choose version 1.6 explicitly only when a legacy host requires it."
                ),
                new ExportPreset(
                    VegasModePresetName,
                    "Preserves selected VEGAS-specific data for re-import",
                    VegasScripts.FcpX.FcpXmlCompatibilityMode.VegasMode,
                    "VEGAS Pro (roundtrip)",
                    "Use for roundtrip workflow: export from VEGAS for external work and re-import back to VEGAS. Preserves project structure, effects, and custom properties when the target VEGAS setup matches."
                ),
                new ExportPreset(
                    BalancedPresetName,
                    "Good balance between compatibility and feature preservation",
                    VegasScripts.FcpX.FcpXmlCompatibilityMode.Balanced,
                    "Multiple applications",
                    "Use when you need reasonable feature preservation without extreme compatibility restrictions. Preserves most features while maintaining good cross-application compatibility."
                ),
                new ExportPreset(
                    MaximumFidelityPresetName,
                    "Preserves more detail, experimental with other hosts",
                    VegasScripts.FcpX.FcpXmlCompatibilityMode.MaximumFidelity,
                    "Advanced workflows",
                    "Use when you need complete feature preservation and are certain the target application supports advanced FCPXML features. Risk of import issues in some applications."
                )
            };
        }

        /// <summary>
        /// Returns the first preset in list order with the given mode, so Balanced yields Final Cut
        /// Pro Modern and never Balanced Interchange; a mode with no preset falls back to the
        /// default preset.
        /// </summary>
        public static ExportPreset GetPresetByMode(VegasScripts.FcpX.FcpXmlCompatibilityMode mode)
        {
            foreach (var preset in AvailablePresets)
            {
                if (preset.Mode == mode)
                    return preset;
            }
            return GetDefaultPreset();
        }

        /// <summary>
        /// Null, empty or whitespace names return null. Other names compare case-insensitively, so
        /// "vegasmode" finds the VegasMode preset. The legacy Resolve name is tried only after no
        /// listed name matched, and any other unknown name returns null.
        /// </summary>
        public static ExportPreset GetPresetByName(string presetName)
        {
            if (string.IsNullOrWhiteSpace(presetName))
                return null;

            foreach (var preset in AvailablePresets)
            {
                if (string.Equals(preset.Name, presetName, StringComparison.OrdinalIgnoreCase))
                    return preset;
            }

            if (string.Equals(presetName, ResolveHandoffLegacyPresetName, StringComparison.OrdinalIgnoreCase))
                return GetPresetByName(ResolveSafePresetName);
            return null;
        }

        public static ExportPreset GetDefaultPreset()
        {
            // In the current list order index 1 is the Final Cut Pro Modern entry, so the fallback
            // returns the same preset if the name lookup fails.
            return GetPresetByName(FinalCutModernPresetName) ?? AvailablePresets[1];
        }
    }
}
