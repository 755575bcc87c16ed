/*
 * Opens the FCPXML export dialog and returns the user's choice of mode, version and output path,
 * or null if the dialog is cancelled. The mode list comes from the preset library, with localized
 * labels looked up by keys built from "Mode" plus the enum name. A selection is turned into
 * ExportOptions through the mode's defaults plus an optional version profile. The file also holds
 * small helpers for the .fcpxml/.fxml extension, and the two small immutable types the dialog
 * uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VegasScripts.Export.FcpX;
using VegasScripts.FcpX;

namespace VegasScripts
{
    /// <summary>
    /// Thin factory for the FCPXML export mode dialog.
    /// </summary>
    public static class FcpXmlModeSelector
    {
        /// <summary>
        /// Only reorders the arguments for ShowDialog; the default mode is VegasMode.
        /// </summary>
        public static FcpXmlExportSelection ShowExportDialog(
            string defaultOutputPath,
            string filter,
            string title,
            FcpXmlCompatibilityMode defaultMode = FcpXmlCompatibilityMode.VegasMode)
        {
            return ShowDialog(defaultMode, defaultOutputPath, filter, title);
        }

        /// <summary>
        /// True when the file extension is FCPXML or FXML (case-insensitive).
        /// </summary>
        public static bool ShouldShowFcpXmlOptions(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // The path is trimmed before the extension is read, so "clip.FXML " gives ".FXML",
            // which matches.
            string ext = Path.GetExtension(path.Trim());
            return string.Equals(ext, ".fcpxml", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(ext, ".fxml", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Opens the dialog with no preset path, filter or title; these are passed as null.
        /// </summary>
        public static FcpXmlExportSelection ShowExportSelectionDialog(
            FcpXmlCompatibilityMode defaultMode = FcpXmlCompatibilityMode.VegasMode)
        {
            return ShowDialog(defaultMode, null, null, null);
        }

        public static FcpXmlExportSelection ShowExportSelectionDialog(
            FcpXmlCompatibilityMode defaultMode,
            string defaultOutputPath,
            string fileFilter,
            string dialogTitle)
        {
            return ShowDialog(defaultMode, defaultOutputPath, fileFilter, dialogTitle);
        }

        private static FcpXmlExportSelection ShowDialog(
            FcpXmlCompatibilityMode defaultMode,
            string defaultOutputPath,
            string fileFilter,
            string dialogTitle)
        {
            var dialog = new FcpXmlExportDialog(defaultOutputPath, fileFilter, dialogTitle, defaultMode, BuildModeItems(true));
            // ShowDialog returns a nullable bool. Both false and null count as cancel and give a
            // null selection.
            if (!dialog.ShowDialog().GetValueOrDefault()) return null;
            return dialog.Selection;
        }

        public static FcpXmlCompatibilityMode? ShowModeSelectionDialog(
            FcpXmlCompatibilityMode defaultMode = FcpXmlCompatibilityMode.VegasMode)
        {
            // Keeps only the mode; the chosen version and path are discarded.
            var selection = ShowExportSelectionDialog(defaultMode);
            return selection == null ? (FcpXmlCompatibilityMode?)null : selection.Mode;
        }

        /// <summary>
        /// An empty or null version keeps the mode's default version profile. Otherwise the named
        /// profile replaces it.
        /// </summary>
        public static ExportOptions BuildExportOptions(FcpXmlCompatibilityMode mode, string version)
        {
            var options = ExportOptions.FromCompatibilityMode(mode);
            if (!string.IsNullOrEmpty(version))
            {
                options.Version = FcpxmlVersionProfile.Get(version);
            }
            return options;
        }

        public static IReadOnlyList<ExportPreset> GetSelectableExportPresets()
        {
            return ExportPresetLibrary.AvailablePresets;
        }

        public static string GetDefaultExportVersion(FcpXmlCompatibilityMode mode)
        {
            return ExportOptions.FromCompatibilityMode(mode).Version.Version;
        }

        /// <summary>
        /// A null or empty path is returned unchanged, and a .fcpxml or .fxml path is kept as is.
        /// Any other extension is replaced, and no extension gets one added. The result is always
        /// absolute; for example "out.xml" becomes the full path of "out.fcpxml".
        /// </summary>
        internal static string EnsureFcpXmlExtension(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            if (ShouldShowFcpXmlOptions(path))
            {
                return Path.GetFullPath(path);
            }
            return Path.GetFullPath(Path.ChangeExtension(path, ".fcpxml"));
        }

        internal static string GetLocalizedModeName(FcpXmlCompatibilityMode mode)
        {
            // The key is "Mode" plus the enum name, for example "ModeStrict".
            return FcpXmlLocalizedText.Export("Mode" + mode);
        }

        /// <summary>
        /// Adds one item per preset, using the "Mode…" and "Mode…Description" text keys. Strict is
        /// appended only when includeStrict is set and no preset already supplies it, so it never
        /// appears twice. ShowDialog always passes true.
        /// </summary>
        private static IList<FcpXmlModeItem> BuildModeItems(bool includeStrict)
        {
            var items = new List<FcpXmlModeItem>();
            foreach (var preset in GetSelectableExportPresets())
            {
                items.Add(new FcpXmlModeItem(
                    preset.Mode,
                    FcpXmlLocalizedText.Export("Mode" + preset.Mode),
                    FcpXmlLocalizedText.Export("Mode" + preset.Mode + "Description")));
            }
            if (includeStrict && !items.Exists(item => item.Mode == FcpXmlCompatibilityMode.Strict))
            {
                items.Add(new FcpXmlModeItem(
                    FcpXmlCompatibilityMode.Strict,
                    FcpXmlLocalizedText.Export("ModeStrict"),
                    FcpXmlLocalizedText.Export("ModeStrictDescription")));
            }
            return items;
        }
    }

    /// <summary>
    /// One immutable row of the mode list: the mode, its display label and its description.
    /// </summary>
    internal sealed class FcpXmlModeItem
    {
        internal FcpXmlCompatibilityMode Mode { get; private set; }
        public string Display { get; private set; }
        internal string Description { get; private set; }

        internal FcpXmlModeItem(FcpXmlCompatibilityMode mode, string display, string description)
        {
            Mode = mode;
            Display = display;
            Description = description;
        }
    }

    /// <summary>
    /// The dialog's immutable result. The two-argument constructor leaves OutputPath null.
    /// </summary>
    public sealed class FcpXmlExportSelection
    {
        public FcpXmlCompatibilityMode Mode { get; private set; }
        public string Version { get; private set; }
        public string OutputPath { get; private set; }

        public FcpXmlExportSelection(FcpXmlCompatibilityMode mode, string version)
            : this(mode, version, null)
        {
        }

        public FcpXmlExportSelection(FcpXmlCompatibilityMode mode, string version, string outputPath)
        {
            Mode = mode;
            Version = version;
            OutputPath = outputPath;
        }

        public ExportOptions CreateOptions()
        {
            return FcpXmlModeSelector.BuildExportOptions(Mode, Version);
        }
    }
}
