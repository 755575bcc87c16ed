/*
 * Turns diagnostics into plain text for display, using only each Diagnostic's fields and the
 * DiagnosticCodeHelper lookups. FormatForUser lists a whole set grouped by severity,
 * FormatForTroubleshooting expands one diagnostic with help steps for its code, and GetSummaryLine
 * reduces a set to one status line. All methods are static and keep no state, so any enumerable of
 * diagnostics, such as one from DiagnosticCollector, can be passed in directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using VegasScripts.FcpX;

namespace VegasScripts.FcpX
{
    public class DiagnosticFormatter
    {
        public static string FormatForUser(IEnumerable<Diagnostic> diagnostics, bool includeDetails = true)
        {
            var result = new StringBuilder();
            // Groups come out in descending numeric order of the severity enum values, and each
            // group keeps the input order of its items, which decides which 10 are shown.
            var sortedBySeverity = diagnostics.GroupBy(d => d.Severity).OrderByDescending(g => (int)g.Key);

            foreach (var group in sortedBySeverity)
            {
                if (group.Any())
                {
                    result.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_E579494BE138", GetSeverityLabel(group.Key), group.Count()));
                    result.AppendLine(new string('-', 50));

                    // Shows at most 10 entries per severity; for example, 12 errors show 10, and
                    // the remainder line below reports 2 using the lowercased severity label.
                    foreach (var diagnostic in group.Take(10))
                    {
                        result.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_9D16EB86C596", diagnostic.Message));

                        // The code line is skipped for Success, the default code of infos and
                        // warnings; includeDetails only controls the suggestion line, not this
                        // one.
                        if (diagnostic.Code != DiagnosticCode.Success)
                        {
                            result.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_E3C79E74D9E9", DiagnosticCodeHelper.GetCodeString(diagnostic.Code)));
                        }

                        if (includeDetails && !string.IsNullOrEmpty(diagnostic.Suggestion))
                        {
                            result.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_D32CEB0FF6FE", diagnostic.Suggestion));
                        }

                        result.AppendLine();
                    }

                    if (group.Count() > 10)
                    {
                        result.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_8A6334732069", group.Count() - 10, GetSeverityLabel(group.Key).ToLower()));
                        result.AppendLine();
                    }
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// The output is framed by the same localized line at the top, below the code line and at
        /// the end; message and context sections appear only when non-empty, while the code's
        /// friendly message and its steps are always written.
        /// </summary>
        public static string FormatForTroubleshooting(Diagnostic diagnostic)
        {
            var result = new StringBuilder();

            result.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_9AC0F932B9BF"));
            result.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_DD6958980D4F", DiagnosticCodeHelper.GetCodeString(diagnostic.Code)));
            result.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_9AC0F932B9BF"));
            result.AppendLine();

            result.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_0A6D7D67F281"));
            result.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_A16133D1D2CD", DiagnosticCodeHelper.GetUserFriendlyMessage(diagnostic.Code)));
            result.AppendLine();

            if (!string.IsNullOrEmpty(diagnostic.Message))
            {
                result.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_A4A61B7A2453"));
                result.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_A16133D1D2CD", diagnostic.Message));
                result.AppendLine();
            }

            if (!string.IsNullOrEmpty(diagnostic.Context))
            {
                result.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_E1DE60D6CE24"));
                result.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_A16133D1D2CD", diagnostic.Context));
                result.AppendLine();
            }

            result.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_48B793A4574D"));
            // Steps come as one string split on line feeds, and each line is written through the
            // same format; an empty steps string still yields one empty step line, since Split
            // returns a single element.
            var steps = DiagnosticCodeHelper.GetTroubleshootingSteps(diagnostic.Code).Split('\n');
            foreach (var step in steps)
            {
                result.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_A16133D1D2CD", step));
            }
            result.AppendLine();

            result.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_9AC0F932B9BF"));

            return result.ToString();
        }

        /// <summary>
        /// Criticals count as errors here, and lossy conversions are counted nowhere. Any error
        /// picks the first form with error and warning counts; otherwise any warning picks the
        /// second with warning and info counts, as with 0 errors, 2 warnings and 5 infos; a set of
        /// only infos or lossy conversions gets the third line, which has no counts.
        /// </summary>
        public static string GetSummaryLine(IEnumerable<Diagnostic> diagnostics)
        {
            var errorCount = diagnostics.Count(d => d.Severity == DiagnosticSeverity.Error
                                                     || d.Severity == DiagnosticSeverity.Critical);
            var warningCount = diagnostics.Count(d => d.Severity == DiagnosticSeverity.Warning);
            var infoCount = diagnostics.Count(d => d.Severity == DiagnosticSeverity.Info);

            if (errorCount > 0)
            {
                return FcpXmlLocalizedText.Import("Diagnostic_Import_EBF1B47BA02B", errorCount, warningCount);
            }
            if (warningCount > 0)
            {
                return FcpXmlLocalizedText.Import("Diagnostic_Import_3854349B9601", warningCount, infoCount);
            }
            return FcpXmlLocalizedText.Import("Diagnostic_Import_1890EC753E46");
        }

        private static string GetSeverityLabel(DiagnosticSeverity severity)
        {
            switch (severity)
            {
                case DiagnosticSeverity.Info:
                    return FcpXmlLocalizedText.Import("Diagnostic_Import_1CB0BA125F84");
                case DiagnosticSeverity.Warning:
                    return FcpXmlLocalizedText.Import("Diagnostic_Import_0E04CD10F9AF");
                case DiagnosticSeverity.LossyConversion:
                    return FcpXmlLocalizedText.Import("SeverityLossyConversion");
                case DiagnosticSeverity.Error:
                    return FcpXmlLocalizedText.Import("Diagnostic_Import_CB702378F315");
                case DiagnosticSeverity.Critical:
                    return FcpXmlLocalizedText.Import("Diagnostic_Import_34F118CC63DB");
                // Any severity value outside the five handled cases falls back to its enum name,
                // unlocalized.
                default:
                    return severity.ToString();
            }
        }
    }
}
