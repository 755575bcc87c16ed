/*
 * Turns export and import compatibility reports into user-facing text and status dialogs that are
 * shown before an FCPXML export or import. The Build…Message methods assemble plain text in a
 * fixed order: a title, the trimmed report summary, a details block capped at maxIssues, and a
 * closing line chosen by whether there are blocking issues or any issues at all. Resolve-safe
 * export reports are sent to their own variant, which also adds an impact list. The Confirm
 * methods instead build capped FcpXmlStatusItem lists for a dialog and return whether the user may
 * go on. All wording comes from FcpXmlLocalizedText, with export and import text looked up through
 * separate Export and Import calls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using VegasScripts.FcpX;

namespace VegasScripts
{
    /// <summary>
    /// Holds no state; every member is static and works only from the report or text it is given.
    /// </summary>
    public static class FcpXmlUserFacingDiagnostics
    {
        /// <summary>
        /// A null report returns the unavailable text. Otherwise the summary is trimmed and
        /// followed by a line break, so the details block, which opens with its own blank line,
        /// starts on a fresh line. The final TrimEnd drops the trailing newline left by the last
        /// AppendLine.
        /// </summary>
        public static string BuildExportPreflightMessage(VegasScripts.Export.FcpX.CompatibilityReport report, int maxIssues = 12)
        {
            if (report == null)
                return FcpXmlLocalizedText.Export("PreflightExportUnavailable");

            // Resolve-safe reports get the variant that includes the Resolve impact list, so the
            // rest of this method only formats the other modes.
            if (report.Mode == VegasScripts.FcpX.FcpXmlCompatibilityMode.ResolveSafe)
                return BuildResolveSafeExportPreflightMessage(report, maxIssues);

            var text = new StringBuilder();
            text.AppendLine(FcpXmlLocalizedText.Export("PreflightExportTitle"));
            text.AppendLine();
            text.Append(report.GenerateSummary().Trim());

            text.AppendLine();
            AppendExportIssues(text, report, maxIssues);

            // A blocking issue takes precedence over the continue question; with zero issues,
            // neither closing line is added.
            if (report.BlockingIssues > 0)
            {
                text.AppendLine();
                text.AppendLine(FcpXmlLocalizedText.Export("PreflightExportBlockedMessage"));
            }
            else if (report.TotalIssues > 0)
            {
                text.AppendLine();
                text.AppendLine(FcpXmlLocalizedText.Export("PreflightExportContinueQuestion"));
            }

            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// Uses the same layout as the general export message, with the Resolve impact list placed
        /// between the summary and the issue details. When this is called directly, the report's
        /// mode is not checked.
        /// </summary>
        public static string BuildResolveSafeExportPreflightMessage(VegasScripts.Export.FcpX.CompatibilityReport report, int maxIssues = 12)
        {
            if (report == null)
                return FcpXmlLocalizedText.Export("PreflightResolveUnavailable");

            var text = new StringBuilder();
            text.AppendLine(FcpXmlLocalizedText.Export("PreflightResolveTitle"));
            text.AppendLine();
            text.Append(report.GenerateSummary().Trim());

            text.AppendLine();
            // The impact list is written before the detailed issues, and it adds nothing when the
            // report has no issues.
            AppendResolveSafeLossSummary(text, report);
            AppendExportIssues(text, report, maxIssues);

            if (report.BlockingIssues > 0)
            {
                text.AppendLine();
                text.AppendLine(FcpXmlLocalizedText.Export("PreflightResolveBlockedMessage"));
            }
            else if (report.TotalIssues > 0)
            {
                text.AppendLine();
                text.AppendLine(FcpXmlLocalizedText.Export("PreflightResolveContinueQuestion"));
            }

            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// Mirrors the export message for an import report, using Import keys and the import issue
        /// list throughout.
        /// </summary>
        public static string BuildImportPreflightMessage(VegasScripts.FcpX.ImportCompatibilityReport report, int maxIssues = 12)
        {
            if (report == null)
                return FcpXmlLocalizedText.Import("PreflightImportUnavailable");

            var text = new StringBuilder();
            text.AppendLine(FcpXmlLocalizedText.Import("PreflightImportTitle"));
            text.AppendLine();
            text.Append(report.GenerateSummary().Trim());

            text.AppendLine();
            AppendImportIssues(text, report, maxIssues);

            if (report.BlockingIssues > 0)
            {
                text.AppendLine();
                text.AppendLine(FcpXmlLocalizedText.Import("PreflightImportBlockedMessage"));
            }
            else if (report.TotalIssues > 0)
            {
                text.AppendLine();
                text.AppendLine(FcpXmlLocalizedText.Import("PreflightImportContinueQuestion"));
            }

            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// Returns true with no dialog when there is no report or no issue. A report with any
        /// blocking issue returns false without showing anything, because showDialog is only
        /// invoked in the non-blocking branch. In every other case the warning dialog is shown, and
        /// only a true result from ShowDialog counts as consent.
        /// </summary>
        public static bool ConfirmExportPreflight(VegasScripts.Export.FcpX.CompatibilityReport report)
        {
            if (report == null || report.TotalIssues == 0)
                return true;

            // These two flags choose among four heading and description key pairs; for example, a
            // Resolve-safe report with no blocking issue uses PreflightResolveWarningHeading and
            // PreflightResolveWarningDescription.
            bool resolveSafe = report.Mode == VegasScripts.FcpX.FcpXmlCompatibilityMode.ResolveSafe;
            bool blocked = report.BlockingIssues > 0;
            // The WPF dialog is made in its own method, so the check above runs where WPF cannot load.
            Func<bool> showDialog = () => new FcpXmlStatusDialog(
                FcpXmlLocalizedText.Export(resolveSafe ? "PreflightResolveTitle" : "PreflightExportTitle"),
                FcpXmlLocalizedText.Export(resolveSafe
                    ? (blocked ? "PreflightResolveBlockedHeading" : "PreflightResolveWarningHeading")
                    : (blocked ? "PreflightExportBlockedHeading" : "PreflightExportWarningHeading")),
                FcpXmlLocalizedText.Export(resolveSafe
                    ? (blocked ? "PreflightResolveBlockedDescription" : "PreflightResolveWarningDescription")
                    : (blocked ? "PreflightExportBlockedDescription" : "PreflightExportWarningDescription")),
                FcpXmlLocalizedText.Export("UiIssues"),
                BuildExportPreflightItems(report),
                blocked ? FcpXmlStatusSeverity.Error : FcpXmlStatusSeverity.Warning,
                allowContinue: !blocked,
                continueText: FcpXmlLocalizedText.Export("UiContinue"),
                cancelText: FcpXmlLocalizedText.Export(blocked ? "UiClose" : "UiCancel"),
                showLog: null).ShowDialog() == true;
            return blocked ? false : showDialog();
        }

        /// <summary>
        /// Unlike the export check, this builds and shows the dialog even when the report has no
        /// issues, using Success severity and the no-issues item; only a null report skips the
        /// dialog.
        /// </summary>
        public static bool ConfirmImportPreflight(VegasScripts.FcpX.ImportCompatibilityReport report)
        {
            if (report == null)
                return true;

            bool ready = report.TotalIssues == 0;
            bool blocked = report.BlockingIssues > 0;
            // The readiness word is spliced into the key names. For example, one warning with no
            // blocking issue gives PreflightImportWarningHeading and
            // PreflightImportWarningDescription, so each of the three words needs both keys in the
            // import text.
            string readinessKey = ready ? "Ready" : (blocked ? "Blocked" : "Warning");
            var dialog = new FcpXmlStatusDialog(
                FcpXmlLocalizedText.Import("PreflightImportTitle"),
                FcpXmlLocalizedText.Import("PreflightImport" + readinessKey + "Heading"),
                FcpXmlLocalizedText.Import("PreflightImport" + readinessKey + "Description"),
                FcpXmlLocalizedText.Import("UiIssues"),
                BuildImportPreflightItems(report),
                ready ? FcpXmlStatusSeverity.Success : (blocked ? FcpXmlStatusSeverity.Error : FcpXmlStatusSeverity.Warning),
                allowContinue: !blocked,
                continueText: FcpXmlLocalizedText.Import("UiContinue"),
                cancelText: FcpXmlLocalizedText.Import(blocked ? "UiClose" : "UiCancel"),
                showLog: null);
            // A blocked report returns false without displaying the dialog that was just built;
            // every other report proceeds only when ShowDialog returns true.
            return blocked ? false : dialog.ShowDialog() == true;
        }

        /// <summary>
        /// Shows a success dialog with no issue list and uses the close text for both button
        /// labels; the showLog callback is passed straight to the dialog.
        /// </summary>
        public static void ShowImportCompleted(Action showLog)
        {
            var dialog = new FcpXmlStatusDialog(
                FcpXmlLocalizedText.Import("ImportCompleteTitle"),
                FcpXmlLocalizedText.Import("ImportCompleteHeading"),
                FcpXmlLocalizedText.Import("ImportCompleteDescription"),
                string.Empty,
                null,
                FcpXmlStatusSeverity.Success,
                true,
                FcpXmlLocalizedText.Import("UiClose"),
                FcpXmlLocalizedText.Import("UiClose"),
                showLog);
            dialog.ShowDialog();
        }


        /// <summary>
        /// Shows an error dialog whose description is the localized failure text formatted with
        /// errorMessage; the caller gets no result back.
        /// </summary>
        public static void ShowExportPreflightFailure(string errorMessage)
        {
            ShowPreflightFailure(
                FcpXmlLocalizedText.Export("PreflightExportTitle"),
                FcpXmlLocalizedText.Export("PreflightFailureHeading"),
                FcpXmlLocalizedText.Export("PreflightExportFailureDescription", errorMessage),
                FcpXmlLocalizedText.Export("UiClose"));
        }

        public static void ShowImportPreflightFailure(string errorMessage)
        {
            ShowPreflightFailure(
                FcpXmlLocalizedText.Import("PreflightImportTitle"),
                FcpXmlLocalizedText.Import("PreflightFailureHeading"),
                FcpXmlLocalizedText.Import("PreflightImportFailureDescription", errorMessage),
                FcpXmlLocalizedText.Import("UiClose"));
        }

        /// <summary>
        /// Shared error dialog with an empty list caption and no items; closeText labels both
        /// buttons.
        /// </summary>
        private static void ShowPreflightFailure(string title, string heading, string description, string closeText)
        {
            var dialog = new FcpXmlStatusDialog(title, heading, description, string.Empty, null, FcpXmlStatusSeverity.Error, true, closeText, closeText, null);
            dialog.ShowDialog();
        }

        /// <summary>
        /// Builds at most maxIssues issue items, plus one information item when more issues remain.
        /// The post-increment test lets the first maxIssues issues through. With the default of 20,
        /// a report of 25 issues yields 20 issue items and the more-issues item, while exactly 20
        /// issues yield no extra item. This default is separate from the 12 used by the text
        /// messages.
        /// </summary>
        private static IList<FcpXmlStatusItem> BuildExportPreflightItems(VegasScripts.Export.FcpX.CompatibilityReport report, int maxIssues = 20)
        {
            var items = new List<FcpXmlStatusItem>();
            int count = 0;
            foreach (var issue in report.Issues)
            {
                if (count++ >= maxIssues)
                {
                    items.Add(new FcpXmlStatusItem
                    {
                        Title = FcpXmlLocalizedText.Export("UiMoreIssues"),
                        Description = FcpXmlLocalizedText.Export("UiMoreExportIssuesDescription"),
                        Recommendation = FcpXmlLocalizedText.Export("UiMoreExportIssuesRecommendation"),
                        Severity = FcpXmlStatusSeverity.Information
                    });
                    break;
                }

                items.Add(new FcpXmlStatusItem
                {
                    Title = FormatIssueTitle(FcpXmlLocalizedText.Export("IssueType" + issue.Type.ToString()), issue.ItemName, false),
                    Location = string.IsNullOrEmpty(issue.ItemLocation) ? FcpXmlLocalizedText.Export("UiTimeline") : issue.ItemLocation,
                    Description = issue.Description,
                    Recommendation = FormatRecommendation(issue.Recommendation, false),
                    Severity = issue.BlocksExport ? FcpXmlStatusSeverity.Error : FcpXmlStatusSeverity.Warning
                });
            }

            return items;
        }

        /// <summary>
        /// Caps the list the same way as the export version, but an empty report yields a single
        /// success item naming the report's mode, so the dialog never shows an empty list.
        /// </summary>
        private static IList<FcpXmlStatusItem> BuildImportPreflightItems(VegasScripts.FcpX.ImportCompatibilityReport report, int maxIssues = 20)
        {
            var items = new List<FcpXmlStatusItem>();
            if (report.Issues.Count == 0)
            {
                items.Add(new FcpXmlStatusItem
                {
                    Title = FcpXmlLocalizedText.Import("UiNoCompatibilityIssues"),
                    Location = FcpXmlModeSelector.GetLocalizedModeName(report.Mode),
                    Description = FcpXmlLocalizedText.Import("UiNoCompatibilityIssuesDescription"),
                    Recommendation = FormatRecommendation(FcpXmlLocalizedText.Import("UiVerifyTimelineRecommendation"), true),
                    Severity = FcpXmlStatusSeverity.Success
                });
                return items;
            }

            int count = 0;
            foreach (var issue in report.Issues)
            {
                if (count++ >= maxIssues)
                {
                    items.Add(new FcpXmlStatusItem
                    {
                        Title = FcpXmlLocalizedText.Import("UiMoreIssues"),
                        Description = FcpXmlLocalizedText.Import("UiMoreImportIssuesDescription"),
                        Recommendation = FcpXmlLocalizedText.Import("UiMoreImportIssuesRecommendation"),
                        Severity = FcpXmlStatusSeverity.Information
                    });
                    break;
                }

                items.Add(new FcpXmlStatusItem
                {
                    Title = FormatIssueTitle(FcpXmlLocalizedText.Import("IssueType" + issue.Type.ToString()), issue.ItemName, true),
                    Location = string.IsNullOrEmpty(issue.ItemLocation) ? FcpXmlLocalizedText.Import("UiTimeline") : issue.ItemLocation,
                    Description = issue.Description,
                    Recommendation = FormatRecommendation(issue.Recommendation, true),
                    Severity = issue.BlocksImport ? FcpXmlStatusSeverity.Error : FcpXmlStatusSeverity.Warning
                });
            }

            return items;
        }


        /// <summary>
        /// Returns the bare type when there is no item name; the import flag only chooses which
        /// localized table supplies the title format.
        /// </summary>
        private static string FormatIssueTitle(string type, string itemName, bool import)
        {
            return string.IsNullOrEmpty(itemName)
                ? type
                : (import ? FcpXmlLocalizedText.Import("UiIssueTitleFormat", type, itemName) : FcpXmlLocalizedText.Export("UiIssueTitleFormat", type, itemName));
        }

        /// <summary>
        /// A null or empty recommendation stays empty instead of being wrapped in the
        /// recommendation format, so items without advice carry a blank recommendation.
        /// </summary>
        private static string FormatRecommendation(string recommendation, bool import)
        {
            return string.IsNullOrEmpty(recommendation)
                ? string.Empty
                : (import ? FcpXmlLocalizedText.Import("UiRecommendationFormat", recommendation) : FcpXmlLocalizedText.Export("UiRecommendationFormat", recommendation));
        }

        /// <summary>
        /// Writes the details heading only once the first issue is seen, so a report without issues
        /// adds nothing. The counter is raised before the cap check: with maxIssues at 12, issues 1
        /// to 12 become bullet lines, and the 13th is replaced by the single more-issues line
        /// before the loop stops.
        /// </summary>
        private static void AppendExportIssues(StringBuilder text, VegasScripts.Export.FcpX.CompatibilityReport report, int maxIssues)
        {
            int count = 0;
            foreach (var issue in report.Issues)
            {
                if (count == 0)
                {
                    text.AppendLine();
                    text.AppendLine(FcpXmlLocalizedText.Export("UiDetails"));
                }

                count++;
                if (count > maxIssues)
                {
                    text.AppendLine(FcpXmlLocalizedText.Export("UiMoreExportIssuesLine"));
                    break;
                }

                // Each bullet is the bullet prefix and the localized type, and AppendIssueText
                // completes the rest of the line.
                text.Append(FcpXmlLocalizedText.Export("UiIssueBullet"));
                text.Append(FcpXmlLocalizedText.Export("IssueType" + issue.Type.ToString()));
                AppendIssueText(text, issue.ItemName, issue.ItemLocation, issue.Description, issue.Recommendation, false);
            }
        }

        /// <summary>
        /// Import counterpart of AppendExportIssues, with the same heading and capping rules and
        /// Import keys.
        /// </summary>
        private static void AppendImportIssues(StringBuilder text, VegasScripts.FcpX.ImportCompatibilityReport report, int maxIssues)
        {
            int count = 0;
            foreach (var issue in report.Issues)
            {
                if (count == 0)
                {
                    text.AppendLine();
                    text.AppendLine(FcpXmlLocalizedText.Import("UiDetails"));
                }

                count++;
                if (count > maxIssues)
                {
                    text.AppendLine(FcpXmlLocalizedText.Import("UiMoreImportIssuesLine"));
                    break;
                }

                text.Append(FcpXmlLocalizedText.Import("UiIssueBullet"));
                text.Append(FcpXmlLocalizedText.Import("IssueType" + issue.Type.ToString()));
                AppendIssueText(text, issue.ItemName, issue.ItemLocation, issue.Description, issue.Recommendation, true);
            }
        }

        /// <summary>
        /// Adds nothing for a report without issues. Otherwise it writes a heading and one line per
        /// affected area. Each area is chosen from the report's counters, except speed changes,
        /// which have no counter and are found by a text search.
        /// </summary>
        private static void AppendResolveSafeLossSummary(StringBuilder text, VegasScripts.Export.FcpX.CompatibilityReport report)
        {
            if (report.TotalIssues == 0)
                return;

            text.AppendLine();
            text.AppendLine(FcpXmlLocalizedText.Export("ResolveImpactHeading"));

            if (report.GeneratedMediaIssues > 0)
                text.AppendLine(FcpXmlLocalizedText.Export("ResolveImpactGenerators"));

            if (report.EffectIssues > 0)
                text.AppendLine(FcpXmlLocalizedText.Export("ResolveImpactEffects"));

            if (report.TransitionIssues > 0)
                text.AppendLine(FcpXmlLocalizedText.Export("ResolveImpactTransitions"));

            // The search is case-insensitive over each issue's text fields, so an issue described
            // as a Speed Ramp is counted once.
            if (CountIssuesContaining(report, "speed", "timeMap", "time map", "ramp") > 0)
                text.AppendLine(FcpXmlLocalizedText.Export("ResolveImpactSpeed"));

            if (report.MediaIssues > 0)
                text.AppendLine(FcpXmlLocalizedText.Export("ResolveImpactMedia"));

            // Generator issues already have their own line, so they are subtracted from the
            // feature-loss count. For example, 5 feature losses with 3 generator issues leave 2
            // and add the other-losses line, while 3 and 3 leave 0 and add nothing.
            int remainingFeatureLosses = report.FeatureLossIssues - report.GeneratedMediaIssues;
            if (remainingFeatureLosses > 0)
                text.AppendLine(FcpXmlLocalizedText.Export("ResolveImpactOther"));
        }

        /// <summary>
        /// Counts issues, not matches. The name, location, description and recommendation are
        /// joined with spaces and lower-cased, and the inner loop stops at the first needle found,
        /// so an issue containing both speed and ramp still adds 1. Needles are lower-cased too, so
        /// timeMap matches in any casing.
        /// </summary>
        private static int CountIssuesContaining(VegasScripts.Export.FcpX.CompatibilityReport report, params string[] needles)
        {
            int count = 0;
            foreach (var issue in report.Issues)
            {
                string haystack = (issue.ItemName + " " + issue.ItemLocation + " " + issue.Description + " " + issue.Recommendation).ToLowerInvariant();
                foreach (string needle in needles)
                {
                    if (haystack.Contains(needle.ToLowerInvariant()))
                    {
                        count++;
                        break;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Null fields become empty strings before formatting, and the result is written as one
        /// complete line.
        /// </summary>
        private static void AppendIssueText(StringBuilder text, string itemName, string itemLocation, string description, string recommendation, bool import)
        {
            text.AppendLine(import
                ? FcpXmlLocalizedText.Import("UiIssueLineFormat", itemName ?? string.Empty, itemLocation ?? string.Empty, description ?? string.Empty, recommendation ?? string.Empty)
                : FcpXmlLocalizedText.Export("UiIssueLineFormat", itemName ?? string.Empty, itemLocation ?? string.Empty, description ?? string.Empty, recommendation ?? string.Empty));
        }
    }
}
