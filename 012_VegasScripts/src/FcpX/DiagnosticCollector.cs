/*
 * Records import diagnostics in memory and turns them into a localized text summary. Each public
 * Add method builds a Diagnostic with a fixed severity and hands it to AddDiagnostic.
 * AddDiagnostic appends it to one list that holds everything in arrival order and to the list for
 * its severity. The Add method then forwards a localized line to the optional legacy log callback.
 * The counts and copies are read from those lists, and GenerateSummary walks them to write totals
 * followed by one section per non-empty severity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using VegasScripts.FcpX;

namespace VegasScripts.FcpX
{
    public class DiagnosticCollector
    {
        /// <summary>
        /// Holds every diagnostic in the order it was added; the five severity lists below hold the
        /// same Diagnostic objects split by severity, so any change to how items are stored must
        /// keep both in step.
        /// </summary>
        private readonly List<Diagnostic> _diagnostics;
        private readonly List<Diagnostic> _infos;
        private readonly List<Diagnostic> _warnings;
        private readonly List<Diagnostic> _lossyConversions;
        private readonly List<Diagnostic> _errors;
        private readonly List<Diagnostic> _criticals;
        /// <summary>
        /// Optional; when it is null, the Add methods skip the call through the null-conditional
        /// operator and only record the diagnostic.
        /// </summary>
        private readonly LogCallback _legacyLogCallback;

        public DiagnosticCollector(LogCallback legacyLogCallback = null)
        {
            _diagnostics = new List<Diagnostic>();
            _infos = new List<Diagnostic>();
            _warnings = new List<Diagnostic>();
            _lossyConversions = new List<Diagnostic>();
            _errors = new List<Diagnostic>();
            _criticals = new List<Diagnostic>();
            _legacyLogCallback = legacyLogCallback;
        }

        /// <summary>
        /// Read-only wrapper over the live list, so later additions show through it; the severity
        /// properties below instead return a fresh copy on each read, which a caller can change
        /// without touching the collector.
        /// </summary>
        public IReadOnlyList<Diagnostic> AllDiagnostics => _diagnostics.AsReadOnly();
        public List<Diagnostic> Infos => new List<Diagnostic>(_infos);
        public List<Diagnostic> Warnings => new List<Diagnostic>(_warnings);
        public List<Diagnostic> LossyConversions => new List<Diagnostic>(_lossyConversions);
        public List<Diagnostic> Errors => new List<Diagnostic>(_errors);
        public List<Diagnostic> Criticals => new List<Diagnostic>(_criticals);

        /// <summary>
        /// Each public Add method passes one of the five severities that AddDiagnostic routes, so
        /// every diagnostic lands in exactly one bucket and these five counts add up to the total
        /// in _diagnostics.
        /// </summary>
        public int InfoCount => _infos.Count;
        public int WarningCount => _warnings.Count;
        public int LossyConversionCount => _lossyConversions.Count;
        public int ErrorCount => _errors.Count;
        public int CriticalCount => _criticals.Count;

        /// <summary>
        /// Info and Warning default to the Success code and, like lossy conversions, never carry an
        /// exception; the diagnostic is stored before the callback runs, so it stays recorded even
        /// if the callback throws.
        /// </summary>
        public void AddInfo(string message, string context = null, string suggestion = null, DiagnosticCode code = DiagnosticCode.Success)
        {
            var diagnostic = new Diagnostic(DiagnosticSeverity.Info, message, context, suggestion, null, code);
            AddDiagnostic(diagnostic);
            _legacyLogCallback?.Invoke(FcpXmlLocalizedText.Import("LogInfo", message));
        }

        public void AddWarning(string message, string context = null, string suggestion = null, DiagnosticCode code = DiagnosticCode.Success)
        {
            var diagnostic = new Diagnostic(DiagnosticSeverity.Warning, message, context, suggestion, null, code);
            AddDiagnostic(diagnostic);
            _legacyLogCallback?.Invoke(FcpXmlLocalizedText.Import("LogWarning", message));
        }

        /// <summary>
        /// Unlike Info and Warning, this defaults to the DataLoss code.
        /// </summary>
        public void AddLossyConversion(string message, string context = null, string suggestion = null, DiagnosticCode code = DiagnosticCode.DataLoss)
        {
            var diagnostic = new Diagnostic(DiagnosticSeverity.LossyConversion, message, context, suggestion, null, code);
            AddDiagnostic(diagnostic);
            _legacyLogCallback?.Invoke(FcpXmlLocalizedText.Import("LogDataLoss", message));
        }

        /// <summary>
        /// Errors and criticals take an exception but no suggestion; the suggestion slot is always
        /// passed as null, and the code defaults to UnknownError.
        /// </summary>
        public void AddError(string message, string context, Exception exception, DiagnosticCode code = DiagnosticCode.UnknownError)
        {
            var diagnostic = new Diagnostic(DiagnosticSeverity.Error, message, context, null, exception, code);
            AddDiagnostic(diagnostic);
            _legacyLogCallback?.Invoke(FcpXmlLocalizedText.Import("LogError", message));
        }

        public void AddCritical(string message, string context, Exception exception, DiagnosticCode code = DiagnosticCode.UnknownError)
        {
            var diagnostic = new Diagnostic(DiagnosticSeverity.Critical, message, context, null, exception, code);
            AddDiagnostic(diagnostic);
            _legacyLogCallback?.Invoke(FcpXmlLocalizedText.Import("LogCritical", message));
        }

        private void AddDiagnostic(Diagnostic diagnostic)
        {
            _diagnostics.Add(diagnostic);

            // A severity outside these five cases would be kept only in _diagnostics and counted
            // in no bucket.
            switch (diagnostic.Severity)
            {
                case DiagnosticSeverity.Info:
                    _infos.Add(diagnostic);
                    break;
                case DiagnosticSeverity.Warning:
                    _warnings.Add(diagnostic);
                    break;
                case DiagnosticSeverity.LossyConversion:
                    _lossyConversions.Add(diagnostic);
                    break;
                case DiagnosticSeverity.Error:
                    _errors.Add(diagnostic);
                    break;
                case DiagnosticSeverity.Critical:
                    _criticals.Add(diagnostic);
                    break;
            }
        }

        /// <summary>
        /// Writes seven count lines first (the total, then each severity), then a section for each
        /// non-empty severity, each preceded by a blank line. Info and warning sections show at
        /// most the first 10 entries plus a remainder line, so 13 warnings list 10 and report 3
        /// more; lossy, error and critical sections list every entry.
        /// </summary>
        public string GenerateSummary()
        {
            var summary = new StringBuilder();

            summary.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_BFE3EB2CF6C3"));
            summary.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_1A517208AB79", _diagnostics.Count));
            summary.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_8E71F921BF69", InfoCount));
            summary.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_3D22CB8056C9", WarningCount));
            summary.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_3351F5E8525F", LossyConversionCount));
            summary.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_1CAAC1812885", ErrorCount));
            summary.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_13E28CAAFB7F", CriticalCount));

            if (InfoCount > 0)
            {
                summary.AppendLine();
                summary.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_A423B2499335"));
                foreach (var info in Infos.Take(10))
                {
                    summary.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_4877AA233232", info.Message));
                }
                if (InfoCount > 10)
                {
                    summary.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_5AF762A82993", InfoCount - 10));
                }
            }

            if (WarningCount > 0)
            {
                summary.AppendLine();
                summary.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_F9F27E1518A7"));
                foreach (var warning in Warnings.Take(10))
                {
                    summary.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_4877AA233232", warning.Message));
                    // Suggestions are shown for warnings and lossy conversions only; errors and
                    // criticals have none, because their Add methods pass null.
                    if (!string.IsNullOrEmpty(warning.Suggestion))
                    {
                        summary.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_DBB05A3DE1D7", warning.Suggestion));
                    }
                }
                if (WarningCount > 10)
                {
                    summary.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_5AF762A82993", WarningCount - 10));
                }
            }

            if (LossyConversionCount > 0)
            {
                summary.AppendLine();
                summary.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_76DA89712B93"));
                foreach (var lossy in LossyConversions)
                {
                    summary.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_72F781786C5E", lossy.Message));
                    if (!string.IsNullOrEmpty(lossy.Suggestion))
                    {
                        summary.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_B1D5EBA81D89", lossy.Suggestion));
                    }
                }
            }

            if (ErrorCount > 0)
            {
                summary.AppendLine();
                summary.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_86802E84B8EA"));
                foreach (var error in Errors)
                {
                    summary.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_4877AA233232", error.Message));
                    // For errors and criticals, the exception message is added only when an
                    // exception was supplied.
                    if (error.Exception != null)
                    {
                        summary.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_667CED343B61", error.Exception.Message));
                    }
                }
            }

            if (CriticalCount > 0)
            {
                summary.AppendLine();
                summary.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_2E590EF2F9AE"));
                foreach (var critical in Criticals)
                {
                    summary.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_4877AA233232", critical.Message));
                    if (critical.Exception != null)
                    {
                        summary.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_667CED343B61", critical.Exception.Message));
                    }
                }
            }

            return summary.ToString();
        }

        /// <summary>
        /// Returns the same list instance that AllDiagnostics wraps, typed only as an enumerable,
        /// so it also reflects later additions.
        /// </summary>
        public IEnumerable<Diagnostic> GetDiagnostics()
        {
            return _diagnostics;
        }
    }
}
