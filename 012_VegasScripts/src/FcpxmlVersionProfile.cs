/*
 * Describes which FCPXML features each supported version offers, and turns a chosen compatibility
 * mode into a set of export settings. FcpxmlVersionProfile keeps one shared, immutable profile per
 * version in a fixed registry keyed by version string, with a separate oldest-to-newest array used
 * for ordering checks. ResolveSafeProfile is a single-instance preset whose CreateOptions fills an
 * ExportOptions from its fixed values. ExportOptions.FromCompatibilityMode delegates to that
 * preset for the Resolve-safe mode and builds the other modes inline, while
 * CompatibilityModeFromOptions maps options back to a mode. ExportDiagnosticEntry holds one export
 * message and renders it through localized formats.
 */
using System;
using System.Collections.Generic;
using VegasScripts.FcpX;

namespace VegasScripts
{
    /// <summary>
    /// An immutable capability record. The constructor is private, so instances exist only in the
    /// registry, and every lookup of the same version returns the same object.
    /// </summary>
    public sealed class FcpxmlVersionProfile
    {
        /// <summary>
        /// These strings serve as registry keys, as the order in _orderedVersions, and as the
        /// values switched on in CompatibilityModeFromOptions.
        /// </summary>
        public const string V1_6 = "1.6";
        public const string V1_8 = "1.8";
        public const string V1_9 = "1.9";
        public const string V1_10 = "1.10";

        public string Version { get; }
        public bool HasAudioRoleSource { get; }
        public bool HasAdjustBlendModes { get; }
        public bool HasNoteElement { get; }
        public bool HasChapterMarkers { get; }
        public bool HasBundleSupport { get; }
        public bool HasConformRate { get; }

        private FcpxmlVersionProfile(string version, bool hasAudioRoleSource, bool hasAdjustBlendModes, bool hasNoteElement, bool hasChapterMarkers, bool hasBundleSupport, bool hasConformRate)
        {
            Version = version;
            HasAudioRoleSource = hasAudioRoleSource;
            HasAdjustBlendModes = hasAdjustBlendModes;
            HasNoteElement = hasNoteElement;
            HasChapterMarkers = hasChapterMarkers;
            HasBundleSupport = hasBundleSupport;
            HasConformRate = hasConformRate;
        }

        /// <summary>
        /// Returns the profile for the given FCPXML version, or
        /// throws ArgumentException if the version isn't registered.
        /// </summary>
        public static FcpxmlVersionProfile Get(string version)
        {
            // Lookup is exact string matching, so 1.9 is found but 1.90 or v1.9 is not. A null
            // version is rejected by the dictionary itself with ArgumentNullException.
            FcpxmlVersionProfile profile;
            if (_registry.TryGetValue(version, out profile))
                return profile;
            throw new ArgumentException(
                "Unknown FCPXML version '" + version + "'. Add a new FcpxmlVersionProfile entry to support it.",
                "version");
        }

        /// <summary>
        /// All registered version strings (newest-first).
        /// </summary>
        public static IEnumerable<string> RegisteredVersions()
        {
            // Returns a new hand-written array on each call, kept apart from both the registry and
            // _orderedVersions; a new version has to be added to all three.
            return new[] { V1_10, V1_9, V1_8, V1_6 };
        }

        /// <summary>
        /// True if the given version supports at least the given capability level.
        /// Example: IsAtLeast("1.9", "1.8") == true.
        /// </summary>
        public static bool IsAtLeast(string version, string minimumVersion)
        {
            // Ordering comes from array position, not string comparison, which would put 1.10
            // before 1.9. For example, IsAtLeast("1.10", "1.9") compares indices 3 and 2 and
            // returns true. An unregistered version on either side gives false.
            int a = Array.IndexOf(_orderedVersions, version);
            int b = Array.IndexOf(_orderedVersions, minimumVersion);
            if (a < 0 || b < 0)
                return false;
            return a >= b;
        }

        /// <summary>
        /// Profile preset: the current default for new exports.
        /// </summary>
        public static FcpxmlVersionProfile Default { get { return Get(V1_9); } }

        /// <summary>
        /// Profile preset used by the Resolve-safe export mode.
        /// </summary>
        public static FcpxmlVersionProfile ResolveSafe { get { return Get(V1_9); } }

        /// <summary>
        /// Profile preset: legacy 1.6 output without notes, chapter markers, bundles, or conformRate.
        /// </summary>
        public static FcpxmlVersionProfile Legacy { get { return Get(V1_6); } }

        /// <summary>
        /// Feature flags per version. Each later version keeps every flag of the earlier ones: 1.8
        /// adds notes and chapter markers, 1.9 adds audio role sources, adjust blend modes and
        /// conformRate, and 1.10 adds bundles.
        /// </summary>
        private static readonly Dictionary<string, FcpxmlVersionProfile> _registry = new Dictionary<string, FcpxmlVersionProfile>
        {
            { V1_6,  new FcpxmlVersionProfile(V1_6,  hasAudioRoleSource: false, hasAdjustBlendModes: false, hasNoteElement: false, hasChapterMarkers: false, hasBundleSupport: false, hasConformRate: false) },
            { V1_8,  new FcpxmlVersionProfile(V1_8,  hasAudioRoleSource: false, hasAdjustBlendModes: false, hasNoteElement: true,  hasChapterMarkers: true,  hasBundleSupport: false, hasConformRate: false) },
            { V1_9,  new FcpxmlVersionProfile(V1_9,  hasAudioRoleSource: true,  hasAdjustBlendModes: true,  hasNoteElement: true,  hasChapterMarkers: true,  hasBundleSupport: false, hasConformRate: true)  },
            { V1_10, new FcpxmlVersionProfile(V1_10, hasAudioRoleSource: true,  hasAdjustBlendModes: true,  hasNoteElement: true,  hasChapterMarkers: true,  hasBundleSupport: true,  hasConformRate: true)  }
        };
        /// <summary>
        /// Oldest first, the reverse of RegisteredVersions; IsAtLeast depends on this order.
        /// </summary>
        private static readonly string[] _orderedVersions = new[] { V1_6, V1_8, V1_9, V1_10 };
    }

    /// <summary>
    /// A fixed Resolve-safe preset reached through Instance; the private constructor limits it to
    /// that single object.
    /// </summary>
    public sealed class ResolveSafeProfile
    {
        private ResolveSafeProfile()
        {
        }

        public FcpxmlVersionProfile Version => FcpxmlVersionProfile.ResolveSafe;
        /// <summary>
        /// Connected spines are kept, gaps are written explicitly, and every transition is mapped
        /// to a cross dissolve; CreateOptions copies these values.
        /// </summary>
        public bool FlattenConnectedSpines => false;
        public bool ForceExplicitGaps => true;
        public bool MapAllTransitionsToCrossDissolve => true;
        public bool ExportAudioRoles => true;
        public bool ExportMarkers => true;
        public bool ExportRegions => true;
        public bool ExportProjectMetadata => true;
        public bool EmbedDiagnosticsComment => true;
        public bool UseAbsoluteUrls => true;

        /// <summary>
        /// Copies the preset's properties into new options, and sets effect parameters and the
        /// cancel-on-loss switch to false directly. ResolveTargetVersion and the two preflight
        /// callbacks are left unset, so they keep the ExportOptions defaults of Resolve18 and null.
        /// </summary>
        public ExportOptions CreateOptions()
        {
            return new ExportOptions
            {
                CompatibilityMode = FcpXmlCompatibilityMode.ResolveSafe,
                Version = Version,
                FlattenConnectedSpines = FlattenConnectedSpines,
                ForceExplicitGaps = ForceExplicitGaps,
                MapAllTransitionsToCrossDissolve = MapAllTransitionsToCrossDissolve,
                ExportAudioRoles = ExportAudioRoles,
                ExportEffectParameters = false,
                ExportMarkers = ExportMarkers,
                ExportRegions = ExportRegions,
                ExportProjectMetadata = ExportProjectMetadata,
                EmbedDiagnosticsComment = EmbedDiagnosticsComment,
                UseAbsoluteUrls = UseAbsoluteUrls,
                CancelBeforeWriteOnPreflightLoss = false
            };
        }

        /// <summary>
        /// Returns a single message when the summary is null or reports no loss. Otherwise it
        /// writes a heading, a blank line, one line for each loss count above zero with that count
        /// as the format argument, another blank line, and a closing text appended without a
        /// trailing newline.
        /// </summary>
        public static string BuildResolveSafeLossSummaryMessage(PreExportLossSummary summary)
        {
            if (summary == null || !summary.HasAnyLoss)
                return FcpXmlLocalizedText.Export("Diagnostic_Export_99EFF5E836FA");

            var text = new System.Text.StringBuilder();
            text.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_E3699A1599EE"));
            text.AppendLine();
            if (summary.GeneratorsBecomingGaps > 0) text.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_4E6FE27DED18", summary.GeneratorsBecomingGaps));
            if (summary.EventEffectsDropped > 0) text.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_282F8D136BA9", summary.EventEffectsDropped));
            if (summary.TrackEffectsLost > 0) text.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_4B3388E53B13", summary.TrackEffectsLost));
            if (summary.TransitionsFallingBackToCrossDissolve > 0) text.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_524CA53FB22E", summary.TransitionsFallingBackToCrossDissolve));
            if (summary.PanCropTransformsNotExported > 0) text.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_1014B20D90B1", summary.PanCropTransformsNotExported));
            if (summary.NestedStructuresFlattened > 0) text.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_AF54E9F4AD88", summary.NestedStructuresFlattened));
            text.AppendLine();
            text.Append(FcpXmlLocalizedText.Export("Diagnostic_Export_FE4CB965DC7A"));
            return text.ToString();
        }

        /// <summary>
        /// Created when the class is statically initialized; FromCompatibilityMode reaches the
        /// preset through this field.
        /// </summary>
        public static readonly ResolveSafeProfile Instance = new ResolveSafeProfile();
    }

    /// <summary>
    /// A mutable settings bag. A plain new instance uses the property defaults shown here, which
    /// differ from every mode preset by leaving CompatibilityMode null.
    /// </summary>
    public sealed class ExportOptions
    {
        /// <summary>
        /// Null means no mode was chosen, and CompatibilityModeFromOptions then falls back to the
        /// version.
        /// </summary>
        public VegasScripts.FcpX.FcpXmlCompatibilityMode? CompatibilityMode { get; set; }
        public FcpxmlVersionProfile Version { get; set; } = FcpxmlVersionProfile.Default;
        public bool FlattenConnectedSpines { get; set; }
        public bool ForceExplicitGaps { get; set; } = true;
        public bool CancelBeforeWriteOnPreflightLoss { get; set; }
        /// <summary>
        /// Both callbacks receive the loss summary and the mode, and the Confirm callback returns a
        /// bool; FromCompatibilityMode sets neither.
        /// </summary>
        public Action<PreExportLossSummary, VegasScripts.FcpX.FcpXmlCompatibilityMode> PreflightLossSummaryAvailable { get; set; }
        public Func<PreExportLossSummary, VegasScripts.FcpX.FcpXmlCompatibilityMode, bool> ConfirmBeforeWriteOnPreflightLoss { get; set; }
        public bool MapAllTransitionsToCrossDissolve { get; set; } = true;
        public VegasScripts.FcpX.ResolveTargetVersion ResolveTargetVersion { get; set; } = VegasScripts.FcpX.ResolveTargetVersion.Resolve18;
        public bool ExportAudioRoles { get; set; } = true;
        public bool ExportEffectParameters { get; set; } = true;
        public bool ExportMarkers { get; set; } = true;
        public bool ExportRegions { get; set; } = true;
        public bool ExportProjectMetadata { get; set; } = true;
        public bool EmbedDiagnosticsComment { get; set; } = true;
        public bool UseAbsoluteUrls { get; set; } = true;

        /// <summary>
        /// Each call returns a new instance, so callers may change it freely. MaximumCompatibility
        /// is the one preset that flattens connected spines and cancels before writing on preflight
        /// loss; it also uses version 1.8 and turns off audio roles, effect parameters, project
        /// metadata and the diagnostics comment.
        /// </summary>
        public static ExportOptions FromCompatibilityMode(VegasScripts.FcpX.FcpXmlCompatibilityMode mode)
        {
            switch (mode)
            {
                case VegasScripts.FcpX.FcpXmlCompatibilityMode.ResolveSafe:
                    return VegasScripts.ResolveSafeProfile.Instance.CreateOptions();

                // VegasMode, Strict and the Balanced default carry the same settings apart from
                // their mode value; MaximumFidelity differs from them only in using version 1.10.
                case VegasScripts.FcpX.FcpXmlCompatibilityMode.VegasMode:
                    return new ExportOptions
                    {
                        CompatibilityMode = mode,
                        Version = FcpxmlVersionProfile.Get(FcpxmlVersionProfile.V1_9),
                        FlattenConnectedSpines = false,
                        ForceExplicitGaps = true,
                        MapAllTransitionsToCrossDissolve = false,
                        ExportAudioRoles = true,
                        ExportEffectParameters = true,
                        ExportMarkers = true,
                        ExportRegions = true,
                        ExportProjectMetadata = true,
                        EmbedDiagnosticsComment = true,
                        UseAbsoluteUrls = true
                    };

                case VegasScripts.FcpX.FcpXmlCompatibilityMode.MaximumCompatibility:
                    return new ExportOptions
                    {
                        CompatibilityMode = mode,
                        Version = FcpxmlVersionProfile.Get(FcpxmlVersionProfile.V1_8),
                        FlattenConnectedSpines = true,
                        ForceExplicitGaps = true,
                        MapAllTransitionsToCrossDissolve = true,
                        ExportAudioRoles = false,
                        ExportEffectParameters = false,
                        ExportMarkers = true,
                        ExportRegions = true,
                        ExportProjectMetadata = false,
                        EmbedDiagnosticsComment = false,
                        UseAbsoluteUrls = true,
                        CancelBeforeWriteOnPreflightLoss = true
                    };

                case VegasScripts.FcpX.FcpXmlCompatibilityMode.Strict:
                    return new ExportOptions
                    {
                        CompatibilityMode = mode,
                        Version = FcpxmlVersionProfile.Get(FcpxmlVersionProfile.V1_9),
                        FlattenConnectedSpines = false,
                        ForceExplicitGaps = true,
                        MapAllTransitionsToCrossDissolve = false,
                        ExportAudioRoles = true,
                        ExportEffectParameters = true,
                        ExportMarkers = true,
                        ExportRegions = true,
                        ExportProjectMetadata = true,
                        EmbedDiagnosticsComment = true,
                        UseAbsoluteUrls = true
                    };

                case VegasScripts.FcpX.FcpXmlCompatibilityMode.MaximumFidelity:
                    return new ExportOptions
                    {
                        CompatibilityMode = mode,
                        Version = FcpxmlVersionProfile.Get(FcpxmlVersionProfile.V1_10),
                        FlattenConnectedSpines = false,
                        ForceExplicitGaps = true,
                        MapAllTransitionsToCrossDissolve = false,
                        ExportAudioRoles = true,
                        ExportEffectParameters = true,
                        ExportMarkers = true,
                        ExportRegions = true,
                        ExportProjectMetadata = true,
                        EmbedDiagnosticsComment = true,
                        UseAbsoluteUrls = true
                    };

                // Any other mode value, Balanced included, ends up here and is recorded as
                // Balanced.
                default:
                    return new ExportOptions
                    {
                        CompatibilityMode = FcpXmlCompatibilityMode.Balanced,
                        Version = FcpxmlVersionProfile.Default,
                        FlattenConnectedSpines = false,
                        ForceExplicitGaps = true,
                        MapAllTransitionsToCrossDissolve = false,
                        ExportAudioRoles = true,
                        ExportEffectParameters = true,
                        ExportMarkers = true,
                        ExportRegions = true,
                        ExportProjectMetadata = true,
                        EmbedDiagnosticsComment = true,
                        UseAbsoluteUrls = true
                    };
            }
        }


        /// <summary>
        /// Derives the FCPXML compatibility mode selector from ExportOptions.
        /// </summary>
        internal static FcpXmlCompatibilityMode CompatibilityModeFromOptions(ExportOptions opts)
        {
            // An explicit mode always wins; the version fallback applies only to options whose
            // mode was left null, such as a plain new ExportOptions.
            if (opts != null && opts.CompatibilityMode.HasValue)
            {
                return opts.CompatibilityMode.Value;
            }

            // Fallback: derive from version.
            if (opts?.Version == null) return FcpXmlCompatibilityMode.Balanced;
            // Only 1.6 and 1.10 map to a special mode, so 1.8, 1.9 and any unlisted version give
            // Balanced. A default-constructed ExportOptions, whose version is 1.9, therefore
            // reports Balanced.
            switch (opts.Version.Version)
            {
                case FcpxmlVersionProfile.V1_6:  return FcpXmlCompatibilityMode.MaximumCompatibility;
                case FcpxmlVersionProfile.V1_10: return FcpXmlCompatibilityMode.MaximumFidelity;
                default: return FcpXmlCompatibilityMode.Balanced;
            }
        }
    }

    /// <summary>
    /// An immutable diagnostic line. The constructor replaces null text with empty strings, so
    /// ToString can choose its format purely from which fields are empty.
    /// </summary>
    public sealed class ExportDiagnosticEntry
    {
        public ExportDiagnosticSeverity Severity { get; }
        public string Category { get; }
        public string Message { get; }
        public string SuggestedAction { get; }

        public ExportDiagnosticEntry(ExportDiagnosticSeverity severity, string category, string message, string suggestedAction = null)
        {
            Severity = severity;
            Category = category ?? string.Empty;
            Message = message ?? string.Empty;
            SuggestedAction = suggestedAction ?? string.Empty;
        }

        public override string ToString()
        {
            // The severity name selects a Severity key, so each enum value needs one. Four formats
            // cover the combinations; for example, a warning with a category but no suggested
            // action uses DiagnosticDisplayCategory with the severity text, category and message.
            string severityText = FcpXmlLocalizedText.Export("Severity" + Severity.ToString());
            if (!string.IsNullOrEmpty(Category) && !string.IsNullOrEmpty(SuggestedAction))
                return FcpXmlLocalizedText.Export("DiagnosticDisplayCategorySuggestion", severityText, Category, Message, SuggestedAction);
            if (!string.IsNullOrEmpty(Category))
                return FcpXmlLocalizedText.Export("DiagnosticDisplayCategory", severityText, Category, Message);
            if (!string.IsNullOrEmpty(SuggestedAction))
                return FcpXmlLocalizedText.Export("DiagnosticDisplaySuggestion", severityText, Message, SuggestedAction);
            return FcpXmlLocalizedText.Export("DiagnosticDisplay", severityText, Message);
        }
    }
}
