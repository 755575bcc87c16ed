/*
 * Collects import diagnostics as severity-tagged entries in the order they are added. It offers
 * error and warning counts, a localized text rendering grouped by severity, and forwarding of each
 * entry to a log callback.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using CalsaVel.Vegas;
using VegasScripts.FcpX;
using VegasScripts.Import.FcpX;

namespace VegasScripts.FcpXImport
{
    public sealed class ImportDiagnosticsReport
    {
        /// <summary>
        /// Entries are only ever appended, so insertion order is preserved.
        /// </summary>
        private readonly List<ExportDiagnosticEntry> _entries = new List<ExportDiagnosticEntry>();

        /// <summary>
        /// Each severity helper funnels into Add with its own severity, and action defaults to
        /// null.
        /// </summary>
        public void Info(string category, string message, string action = null) { Add(ExportDiagnosticSeverity.Info, category, message, action); }
        public void Warning(string category, string message, string action = null) { Add(ExportDiagnosticSeverity.Warning, category, message, action); }
        public void LossyConversion(string category, string message, string action = null) { Add(ExportDiagnosticSeverity.LossyConversion, category, message, action); }
        public void DroppedFeature(string category, string message, string action = null) { Add(ExportDiagnosticSeverity.DroppedFeature, category, message, action); }
        public void Error(string category, string message, string action = null) { Add(ExportDiagnosticSeverity.Error, category, message, action); }

        private void Add(ExportDiagnosticSeverity sev, string cat, string msg, string action)
        {
            _entries.Add(new ExportDiagnosticEntry(sev, cat, msg, action));
        }

        public IReadOnlyList<ExportDiagnosticEntry> Entries { get { return _entries; } }
        public bool HasErrors { get { return _entries.Exists(e => e.Severity == ExportDiagnosticSeverity.Error); } }
        public int ErrorCount { get { return _entries.FindAll(e => e.Severity == ExportDiagnosticSeverity.Error).Count; } }
        /// <summary>
        /// Counts entries whose severity compares at or above Warning, so the severities it
        /// includes follow the enum's declared order.
        /// </summary>
        public int WarningCount { get { return _entries.FindAll(e => e.Severity >= ExportDiagnosticSeverity.Warning).Count; } }

        /// <summary>
        /// Writes a header and both counts, then the non-empty groups in the fixed order Error,
        /// LossyConversion, DroppedFeature, Warning, Info. Each group's label key is "Severity"
        /// plus the enum name.
        /// </summary>
        public string Render()
        {
            var sb = new StringBuilder();
            sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_82C9E68F9378"));
            sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_6A955BE6FE53", ErrorCount));
            sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_971BC2700A18", WarningCount));
            sb.AppendLine();
            ExportDiagnosticSeverity[] order = { ExportDiagnosticSeverity.Error, ExportDiagnosticSeverity.LossyConversion, ExportDiagnosticSeverity.DroppedFeature, ExportDiagnosticSeverity.Warning, ExportDiagnosticSeverity.Info };
            foreach (var sev in order)
            {
                var items = _entries.FindAll(e => e.Severity == sev);
                if (items.Count == 0) continue;
                sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_8F5A701D4B3C", FcpXmlLocalizedText.Import("Severity" + sev.ToString()), items.Count));
                foreach (var item in items) sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_A16133D1D2CD", item));
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Sends each entry's ToString to the callback in insertion order.
        /// </summary>
        public void ForwardToLog(LogCallback log)
        {
            foreach (var e in _entries)
                log(e.ToString());
        }
    }
}
