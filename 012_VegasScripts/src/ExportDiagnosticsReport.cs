/*
 * Gathers diagnostic entries raised during an FCPXML export and turns them into text. Callers add
 * entries through one method per severity, which all append to a single list in call order.
 * Queries over that list answer whether errors or warning-level entries exist and count them.
 * Render builds a localized report with a header and counts, then one group per severity in a
 * fixed order. ForwardToLog instead sends each entry's own text to a log callback in the order it
 * was added.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace VegasScripts
{
    /// <summary>
    /// Collects diagnostic entries during FCPXML export.
    /// </summary>
    public sealed class ExportDiagnosticsReport
    {
        /// <summary>
        /// Entries are only appended, never removed or merged, so two identical calls leave two
        /// separate entries.
        /// </summary>
        private readonly List<ExportDiagnosticEntry> _entries = new List<ExportDiagnosticEntry>();

        /// <summary>
        /// The five public methods differ only in the severity they pass to Add; suggestedAction is
        /// optional and is stored as given, null included.
        /// </summary>
        public void Info(string category, string message, string suggestedAction = null)
        {
            Add(ExportDiagnosticSeverity.Info, category, message, suggestedAction);
        }

        public void Warning(string category, string message, string suggestedAction = null)
        {
            Add(ExportDiagnosticSeverity.Warning, category, message, suggestedAction);
        }

        public void LossyConversion(string category, string message, string suggestedAction = null)
        {
            Add(ExportDiagnosticSeverity.LossyConversion, category, message, suggestedAction);
        }

        public void DroppedFeature(string category, string message, string suggestedAction = null)
        {
            Add(ExportDiagnosticSeverity.DroppedFeature, category, message, suggestedAction);
        }

        public void Error(string category, string message, string suggestedAction = null)
        {
            Add(ExportDiagnosticSeverity.Error, category, message, suggestedAction);
        }

        private void Add(ExportDiagnosticSeverity severity, string category, string message, string suggestedAction)
        {
            _entries.Add(new ExportDiagnosticEntry(severity, category, message, suggestedAction));
        }

        /// <summary>
        /// Returns the backing list itself as read-only, so entries added later are visible through
        /// a reference taken earlier.
        /// </summary>
        public IReadOnlyList<ExportDiagnosticEntry> Entries => _entries;

        public bool HasErrors => _entries.Exists(e => e.Severity == ExportDiagnosticSeverity.Error);

        /// <summary>
        /// Warning, LossyConversion and DroppedFeature all count here; a list holding only Info or
        /// Error entries leaves this false.
        /// </summary>
        public bool HasWarnings => _entries.Exists(e =>
            e.Severity == ExportDiagnosticSeverity.Warning ||
            e.Severity == ExportDiagnosticSeverity.LossyConversion ||
            e.Severity == ExportDiagnosticSeverity.DroppedFeature);

        public int ErrorCount => _entries.FindAll(e => e.Severity == ExportDiagnosticSeverity.Error).Count;
        /// <summary>
        /// Compares by the enum's numeric order rather than naming severities, so which severities
        /// are counted follows how ExportDiagnosticSeverity orders its values.
        /// </summary>
        public int WarningCount => _entries.FindAll(e => e.Severity >= ExportDiagnosticSeverity.Warning).Count;

        public string Render()
        {
            var sb = new StringBuilder();
            sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_B2E09136FF88"));
            sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_6A955BE6FE53", ErrorCount));
            sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_971BC2700A18", WarningCount));
            sb.AppendLine();

            // Groups are printed in this order whatever order entries arrived in, while entries
            // inside a group keep their insertion order.
            ExportDiagnosticSeverity[] order = new ExportDiagnosticSeverity[]
            {
                ExportDiagnosticSeverity.Error,
                ExportDiagnosticSeverity.LossyConversion,
                ExportDiagnosticSeverity.DroppedFeature,
                ExportDiagnosticSeverity.Warning,
                ExportDiagnosticSeverity.Info,
            };

            foreach (var sev in order)
            {
                var items = _entries.FindAll(e => e.Severity == sev);
                // A severity with no entries gets no group header, so the report never shows a
                // zero-count group.
                if (items.Count == 0)
                    continue;

                // The group label is looked up with the key "Severity" plus the enum name, for
                // example SeverityError for Error, and the group's entry count goes in beside it.
                sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_8F5A701D4B3C", FcpXmlLocalizedText.Export("Severity" + sev.ToString()), items.Count));
                foreach (var e in items)
                {
                    sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_A16133D1D2CD", e));
                }
                sb.AppendLine();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Unlike Render, this neither groups nor sorts: each entry's ToString text goes to the
        /// callback in the order the entries were added.
        /// </summary>
        public void ForwardToLog(LogCallback log)
        {
            foreach (var e in _entries)
            {
                log(e.ToString());
            }
        }
    }
}
