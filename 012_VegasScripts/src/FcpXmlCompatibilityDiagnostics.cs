/*
 * Turns compatibility-analyzer findings into entries on the shared diagnostics collector. For each
 * issue it chooses a severity, maps the issue type to a diagnostic code, and builds the message
 * and details text. FcpXExporter's preflight calls it once per reported issue.
 */
using System;
using VegasScripts;
using VegasScripts.Export.FcpX;
using VegasScripts.FcpX;

namespace VegasScripts
{
    /// <summary>
    /// Maps compatibility-analysis findings (<see cref="CompatibilityIssue"/>) onto the central export diagnostic
    /// collector (<see cref="DiagnosticCollector"/>).
    /// </summary>
    internal static class FcpXmlCompatibilityDiagnostics
    {
        /// <summary>
        /// Adds an (appropriately leveled) diagnostic for a single compatibility issue.
        /// MediaOffline / MediaNotFound always surface as Errors. Other blocking issues are Errors only
        /// in strict mode. PerformanceConcern is Info; everything else non-blocking is Warning.
        /// </summary>
        public static void AddCompatibilityIssueDiagnostic(
            DiagnosticCollector diagnostics,
            CompatibilityIssue issue,
            FcpXmlCompatibilityMode mode,
            bool strictMode)
        {
            // A null collector or issue is ignored without adding anything.
            if (diagnostics == null || issue == null) return;

            string message = BuildCompatibilityIssueDiagnosticMessage(issue);
            // The mode appears under its enum name. For example, Balanced with location "Track 2"
            // gives "Export preflight (Balanced) - Track 2".
            string details = string.IsNullOrEmpty(issue.ItemLocation)
                ? $"Export preflight ({mode})"
                : $"Export preflight ({mode}) - {issue.ItemLocation}";
            string suggestion = issue.Recommendation;
            DiagnosticCode code = GetDiagnosticCode(issue.Type);

            // Media problems are leveled before the blocking check, so they are errors in every
            // mode. Like strict blocking errors, they drop the recommendation and pass null as the
            // suggestion.
            if (issue.Type == CompatibilityIssueType.MediaOffline || issue.Type == CompatibilityIssueType.MediaNotFound)
            {
                diagnostics.AddError(message, details, null, code);
                return;
            }
            // When strictMode is false, a blocking issue falls through to the info/warning rules
            // below.
            if (issue.BlocksExport && strictMode)
            {
                diagnostics.AddError(message, details, null, code);
                return;
            }
            if (issue.Type == CompatibilityIssueType.PerformanceConcern)
            {
                diagnostics.AddInfo(message, details, suggestion, code);
                return;
            }
            diagnostics.AddWarning(message, details, suggestion, code);
        }

        /// <summary>
        /// Builds the one-line, human-readable message for a compatibility issue, including its location
        /// when available. Returns string.Empty for null.
        /// </summary>
        public static string BuildCompatibilityIssueDiagnosticMessage(CompatibilityIssue issue)
        {
            if (issue == null) return string.Empty;

            // For example, a null ItemName with Description "Unsupported" and location "V1" gives
            // "Unknown item: Unsupported Location: V1.".
            string itemName = string.IsNullOrEmpty(issue.ItemName) ? "Unknown item" : issue.ItemName;
            string description = issue.Description ?? string.Empty;
            var message = $"{itemName}: {description}";
            if (!string.IsNullOrEmpty(issue.ItemLocation))
            {
                message += $" Location: {issue.ItemLocation}.";
            }
            return message;
        }

        /// <summary>
        /// Several issue types share SimplificationApplied. Any type not listed, including ones
        /// added to the enum later, maps to FeatureNotSupported.
        /// </summary>
        private static DiagnosticCode GetDiagnosticCode(CompatibilityIssueType issueType)
        {
            switch (issueType)
            {
                case CompatibilityIssueType.MediaOffline:
                    return DiagnosticCode.MediaOffline;
                case CompatibilityIssueType.MediaNotFound:
                    return DiagnosticCode.MediaNotFound;
                case CompatibilityIssueType.EffectNotSupported:
                    return DiagnosticCode.EffectSkipped;
                case CompatibilityIssueType.EffectWillBeSimplified:
                    return DiagnosticCode.EffectSimplified;
                case CompatibilityIssueType.TransitionNotSupported:
                case CompatibilityIssueType.TransitionWillBeSimplified:
                case CompatibilityIssueType.UnsupportedProjectProperty:
                case CompatibilityIssueType.UnsupportedTrackProperty:
                case CompatibilityIssueType.FeatureWillBeLost:
                    return DiagnosticCode.SimplificationApplied;
                case CompatibilityIssueType.NestingTooDeep:
                    return DiagnosticCode.NestingTooDeep;
                case CompatibilityIssueType.NestingWillBeFlattenened:
                    return DiagnosticCode.NestingFlattened;
                case CompatibilityIssueType.PerformanceConcern:
                    return DiagnosticCode.LargeProject;
                default:
                    return DiagnosticCode.FeatureNotSupported;
            }
        }
    }
}
