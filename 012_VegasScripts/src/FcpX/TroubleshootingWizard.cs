/*
 * Builds a numbered troubleshooting text from the diagnostics held by a DiagnosticCollector and
 * offers queries over them by code. It reads the collector's AllDiagnostics on each call, so
 * results reflect whatever has been added up to that moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using VegasScripts.FcpX;

namespace VegasScripts.FcpX
{
    public class TroubleshootingWizard
    {
        private readonly DiagnosticCollector diagnostics;

        public TroubleshootingWizard(DiagnosticCollector diagnostics)
        {
            this.diagnostics = diagnostics;
        }

        public string GenerateTroubleshootingGuide()
        {
            var guide = new StringBuilder();

            guide.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_9AC0F932B9BF"));
            guide.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_C2E54746C367"));
            guide.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_9AC0F932B9BF"));
            guide.AppendLine();

            // Only errors and warnings count here, not criticals, lossy conversions or infos.
            // Codes are ranked by how many diagnostics share them, and because the sort is stable,
            // codes with equal counts keep the order in which each first appeared. The query is
            // deferred and rerun by each Any, Take and Count below.
            var issueGroups = diagnostics
                .AllDiagnostics
                .Where(d => d.Severity == DiagnosticSeverity.Error || d.Severity == DiagnosticSeverity.Warning)
                .GroupBy(d => d.Code)
                .OrderByDescending(g => g.Count());

            if (!issueGroups.Any())
            {
                guide.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_61021160006F"));
                return guide.ToString();
            }

            guide.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_211DF88184E1"));
            guide.AppendLine();

            int stepNumber = 1;
            // Only the five largest groups get a numbered section; with seven codes, sections 1 to
            // 5 are written and the line below reports 2 more.
            foreach (var issueGroup in issueGroups.Take(5))
            {
                guide.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_3F4F403EBF04", stepNumber, DiagnosticCodeHelper.GetUserFriendlyMessage(issueGroup.Key)));
                guide.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_CECFB7FD0F82", DiagnosticCodeHelper.GetCodeString(issueGroup.Key)));
                guide.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_526EA6B5A6AA", issueGroup.Count()));
                guide.AppendLine();

                guide.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_B323BED97AD6"));
                var steps = DiagnosticCodeHelper.GetTroubleshootingSteps(issueGroup.Key).Split('\n');
                foreach (var step in steps)
                {
                    guide.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_D1E25AC29083", step));
                }
                guide.AppendLine();

                stepNumber++;
            }

            if (issueGroups.Count() > 5)
            {
                guide.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_C8B0688D6C79", issueGroups.Count() - 5));
                guide.AppendLine();
            }

            guide.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_9AC0F932B9BF"));
            guide.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_86C751DF0FDD"));
            guide.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_9AC0F932B9BF"));

            return guide.ToString();
        }

        /// <summary>
        /// Lazy filter over every severity, evaluated only when enumerated.
        /// </summary>
        public IEnumerable<Diagnostic> GetDiagnosticsByCode(DiagnosticCode code)
        {
            return diagnostics.AllDiagnostics.Where(d => d.Code == code);
        }

        /// <summary>
        /// Unlike the guide, this takes codes from every severity, drops Success, removes
        /// duplicates and sorts by numeric enum value.
        /// </summary>
        public IEnumerable<DiagnosticCode> GetAllIssueCodes()
        {
            return diagnostics
                .AllDiagnostics
                .Where(d => d.Code != DiagnosticCode.Success)
                .Select(d => d.Code)
                .Distinct()
                .OrderBy(c => (int)c);
        }
    }
}
