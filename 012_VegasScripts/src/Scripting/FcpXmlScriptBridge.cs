/*
 * Wraps the FCPXML exporter, importer and compatibility analyzers in an API that needs no
 * interaction and reports through one shared DiagnosticsCapture log. Analysis methods store their
 * report in a field and return it. The check-then-act methods run an analysis, log its summary,
 * optionally stop on blocking issues, and then call ExportToFcpXml or ImportFromFcpXml. Those two
 * clear the shared log when they start, so anything logged before them is lost unless it is logged
 * again afterwards. Their boolean result comes from scanning the log text for error keywords.
 * Static helpers normalize paths, validate input and turn a capture into text or a
 * DiagnosticsSummary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VegasScripts.Export.FcpX;
using VegasScripts.Import.FcpX;
using VegasScripts.FcpX;

namespace VegasScripts.Scripting
{
    /// <summary>
    /// Script-friendly API for FCPXML import/export operations
    /// Designed for testing and automation without UI interaction
    /// </summary>
    public class FcpXmlScriptBridge
    {
        private readonly CalsaVel.Vegas.Vegas _vegas;
        /// <summary>
        /// One capture lives for the bridge's whole lifetime and collects messages from every
        /// operation. ExportToFcpXml and ImportFromFcpXml clear it, so it holds the latest
        /// operation plus anything logged after it.
        /// </summary>
        private readonly DiagnosticsCapture _lastDiagnostics;
        /// <summary>
        /// The report fields keep the result of the most recent analysis, import or export. Nothing
        /// resets them, so they stay readable until the next call of the same kind overwrites them.
        /// </summary>
        private CompatibilityReport _lastCompatibilityReport;
        private ImportCompatibilityReport _lastImportCompatibilityReport;
        private ImportSummaryReport _lastImportSummary;

        public FcpXmlScriptBridge(CalsaVel.Vegas.Vegas vegas)
        {
            _vegas = vegas ?? throw new ArgumentNullException(nameof(vegas));
            _lastDiagnostics = new DiagnosticsCapture();
        }

        /// <summary>
        /// Get list of available export presets
        /// </summary>
        public IReadOnlyList<ExportPreset> AvailablePresets => ExportPresetLibrary.AvailablePresets;

        /// <summary>
        /// Get the last compatibility analysis report
        /// </summary>
        public CompatibilityReport LastCompatibilityReport => _lastCompatibilityReport;

        /// <summary>
        /// Get the last import compatibility report
        /// </summary>
        public ImportCompatibilityReport LastImportCompatibilityReport => _lastImportCompatibilityReport;

        /// <summary>
        /// Get the last import summary report
        /// </summary>
        public ImportSummaryReport LastImportSummary => _lastImportSummary;

        /// <summary>
        /// Analyze FCPXML file import compatibility without importing
        /// </summary>
        public ImportCompatibilityReport AnalyzeImportCompatibility(string inputPath, FcpXmlCompatibilityMode mode)
        {
            // A missing file throws here, whereas ImportFromFcpXml only logs a missing file and
            // returns false.
            if (!File.Exists(inputPath))
            {
                throw new FileNotFoundException("FCPXML file not found", inputPath);
            }

            // The collector forwards to the shared Log delegate, so analyzer messages land in the
            // same capture that GetLastDiagnostics reads.
            var diagnostics = new FcpX.DiagnosticCollector(_lastDiagnostics.Log);
            var analyzer = new ImportCompatibilityAnalyzer(inputPath, mode, diagnostics);
            
            _lastImportCompatibilityReport = analyzer.Analyze();
            return _lastImportCompatibilityReport;
        }

        /// <summary>
        /// Import FCPXML with compatibility check
        /// Returns false if blocking issues are found and abortOnBlockingIssues=true
        /// </summary>
        public bool ImportWithCompatibilityCheck(string inputPath, FcpXmlCompatibilityMode mode, bool clearExisting = false, bool abortOnBlockingIssues = true)
        {
            // A missing input file throws from the analysis before any import is attempted.
            var compatReport = AnalyzeImportCompatibility(inputPath, mode);
            
            _lastDiagnostics.Log("\n" + compatReport.GenerateSummary());

            // When abortOnBlockingIssues is false, blocking issues are only reported in the logged
            // summary and the import still runs.
            if (compatReport.BlockingIssues > 0 && abortOnBlockingIssues)
            {
                _lastDiagnostics.Log($"ERROR: Import aborted due to {compatReport.BlockingIssues} blocking issue(s)");
                return false;
            }

            var imported = ImportFromFcpXml(inputPath, clearExisting, mode);
            // ImportFromFcpXml clears the log after its path check, which wipes the summary logged
            // before the import. It is logged again here so it survives alongside the import
            // messages.
            _lastDiagnostics.Log("\n" + compatReport.GenerateSummary());
            return imported;
        }

        /// <summary>
        /// Analyze project compatibility without exporting
        /// </summary>
        public CompatibilityReport AnalyzeCompatibility(FcpXmlCompatibilityMode mode)
        {
            // This throws when no project is open, unlike ExportToFcpXml, which logs the problem
            // and returns false.
            var project = _vegas.Project;
            if (project == null)
            {
                throw new InvalidOperationException("No active project");
            }

            var diagnostics = new FcpX.DiagnosticCollector(_lastDiagnostics.Log);
            var context = new ExportContext(mode, diagnostics);

            var analyzer = new CompatibilityAnalyzer(project, mode, context);
            _lastCompatibilityReport = analyzer.Analyze();
            return _lastCompatibilityReport;
        }

        /// <summary>
        /// Export with compatibility check - returns false if blocking issues found and abortOnBlockingIssues=true
        /// </summary>
        public bool ExportWithCompatibilityCheck(string outputPath, FcpXmlCompatibilityMode mode, bool abortOnBlockingIssues = true)
        {
            var compatReport = AnalyzeCompatibility(mode);
            
            _lastDiagnostics.Log("\n" + compatReport.GenerateSummary());

            if (compatReport.BlockingIssues > 0 && abortOnBlockingIssues)
            {
                _lastDiagnostics.Log($"ERROR: Export aborted due to {compatReport.BlockingIssues} blocking issue(s)");
                return false;
            }

            // The export always asks for media. That request only adds a warning inside
            // ExportToFcpXml, because packaging is not supported.
            var exported = ExportToFcpXml(outputPath, includeMedia: true, compatibilityMode: mode);
            // The export clears the shared log, so the summary is repeated here to keep it in the
            // final diagnostics.
            _lastDiagnostics.Log("\n" + compatReport.GenerateSummary());
            return exported;
        }

        /// <summary>
        /// Export using named preset
        /// </summary>
        public bool ExportWithPreset(string outputPath, string presetName, bool runCompatibilityCheck = true)
        {
            // If the lookup returns null, the method stops before touching the project or the
            // output path.
            var preset = ExportPresetLibrary.GetPresetByName(presetName);
            if (preset == null)
            {
                _lastDiagnostics.Log($"ERROR: Preset '{presetName}' not found");
                return false;
            }

            bool exported;
            if (runCompatibilityCheck)
            {
                // Preset exports never abort on blocking issues. The check only adds its summary
                // to the log.
                exported = ExportWithCompatibilityCheck(outputPath, preset.Mode, abortOnBlockingIssues: false);
            }
            else
            {
                exported = ExportToFcpXml(outputPath, includeMedia: true, compatibilityMode: preset.Mode);
            }

            // The preset details are logged after the export because the export clears the log at
            // its start; logged earlier, they would be lost.
            _lastDiagnostics.Log($"Using preset: {preset.Name}");
            _lastDiagnostics.Log($"Target: {preset.TargetApplication}");
            _lastDiagnostics.Log($"Description: {preset.Description}\n");
            return exported;
        }

        /// <summary>
        /// This bridge exports FCPXML project interchange data. It does not copy source media.
        /// </summary>
        public static bool SupportsMediaPackaging => false;

        /// <summary>
        /// Returns the user-facing explanation shown when media packaging is requested.
        /// </summary>
        public static string GetIncludeMediaUnsupportedMessage(string outputPath)
        {
            // A path with no directory part falls back to the generic wording. For example,
            // "C:\exp\a.fcpxml" yields "C:\exp", while a bare "a.fcpxml" gives an empty directory
            // and takes the fallback below.
            var exportFolder = string.IsNullOrEmpty(outputPath) ? "the export folder" : Path.GetDirectoryName(outputPath);
            if (string.IsNullOrEmpty(exportFolder))
            {
                exportFolder = "the export folder";
            }

            return "includeMedia media packaging is not supported for FCPXML export. " +
                   "Media files were not copied to '" + exportFolder + "'; the FCPXML contains relinkable source references only.";
        }

        /// <summary>
        /// Normalize export paths to the one extension supported by this bridge.
        /// </summary>
        public static string NormalizeExportPathForFcpxml(string outputPath)
        {
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                throw new ArgumentException("Output path cannot be empty", nameof(outputPath));
            }

            // The extension check ignores case, so "proj.FCPXML" is kept as is. "out/proj.xml"
            // becomes "out/proj.fcpxml" and "proj" becomes "proj.fcpxml".
            if (!outputPath.EndsWith(".fcpxml", StringComparison.OrdinalIgnoreCase))
            {
                return Path.ChangeExtension(outputPath, ".fcpxml");
            }

            return outputPath;
        }

        /// <summary>
        /// Validate an FCPXML import path and record a diagnostic when it is unusable.
        /// </summary>
        public static bool ValidateImportPathForFcpxml(string inputPath, DiagnosticsCapture diagnostics)
        {
            // A blank path throws instead of being logged. A missing file is reported through the
            // optional capture and returns false.
            if (string.IsNullOrWhiteSpace(inputPath))
            {
                throw new ArgumentException("Input path cannot be empty", nameof(inputPath));
            }

            if (!File.Exists(inputPath))
            {
                diagnostics?.Log($"ERROR: File not found: {inputPath}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Format captured diagnostics for the bridge's text export.
        /// </summary>
        public static string FormatLastDiagnostics(DiagnosticsCapture diagnostics)
        {
            // A null capture and an empty capture both produce the same placeholder text.
            if (diagnostics == null || diagnostics.Count == 0)
            {
                return "No diagnostics available.";
            }

            return string.Join(Environment.NewLine, diagnostics.Entries.Select(e => e.Message));
        }

        /// <summary>
        /// Create a stable summary object for automation callers.
        /// </summary>
        public static DiagnosticsSummary CreateDiagnosticsSummary(DiagnosticsCapture diagnostics)
        {
            // A null capture is replaced with an empty one, so callers get a summary of all zeros
            // and false flags instead of an exception.
            diagnostics = diagnostics ?? new DiagnosticsCapture();
            return new DiagnosticsSummary
            {
                TotalMessages = diagnostics.Count,
                ErrorCount = diagnostics.GetErrors().Count(),
                WarningCount = diagnostics.GetWarnings().Count(),
                HasErrors = diagnostics.HasErrors(),
                HasWarnings = diagnostics.HasWarnings(),
                AllMessages = diagnostics.Entries.Select(e => e.Message).ToList()
            };
        }

        /// <summary>
        /// Export current project to FCPXML
        /// </summary>
        public bool ExportToFcpXml(string outputPath, bool includeMarkers = true, bool includeMedia = true, FcpXmlCompatibilityMode compatibilityMode = FcpXmlCompatibilityMode.Balanced)
        {
            // Normalization runs before the try block, so a blank path reaches the caller as an
            // ArgumentException rather than as a logged error.
            outputPath = NormalizeExportPathForFcpxml(outputPath);

            try
            {
                // Clearing here limits the log to this export. Callers that want earlier messages
                // kept must log them again afterwards.
                _lastDiagnostics.Clear();

                var project = _vegas.Project;
                if (project == null)
                {
                    _lastDiagnostics.Log("ERROR: No active project");
                    return false;
                }

                // Packaging is never done. The request only leaves a warning whose "WARNING:"
                // prefix keeps it out of GetErrors but counts it in GetWarnings.
                if (includeMedia)
                {
                    _lastDiagnostics.Log("WARNING: " + GetIncludeMediaUnsupportedMessage(outputPath));
                    includeMedia = false;
                }

                // The mode supplies the baseline options, and only the marker flag is overridden
                // from the caller's argument.
                var exportOptions = ExportOptions.FromCompatibilityMode(compatibilityMode);
                exportOptions.ExportMarkers = includeMarkers;

                // The two empty lambdas fill the adapter's delegate parameters with no-ops.
                IExporter exporter = new FcpxmlExporterAdapter(
                    outputPath,
                    _vegas,
                    project,
                    _lastDiagnostics.Log,
                    exportOptions,
                    () => { },
                    () => { }
                );

                exporter.Export();

                _lastDiagnostics.Log($"INFO: Export completed to {outputPath}");
                // Success is judged from the log text, not from the exporter. Any entry without an
                // INFO: or WARNING: prefix that contains "error" or "fail" makes this false, even
                // after the completion line.
                return !_lastDiagnostics.HasErrors();
            }
            catch (Exception ex)
            {
                // Exceptions are turned into log entries containing "ERROR", so the later
                // HasErrors checks see them and the method returns false.
                _lastDiagnostics.Log($"CRITICAL ERROR: {ex.Message}");
                _lastDiagnostics.Log($"Stack trace: {ex.StackTrace}");
                return false;
            }
        }

        /// <summary>
        /// Import FCPXML into current project
        /// </summary>
        public bool ImportFromFcpXml(string inputPath, bool clearExisting = false, FcpXmlCompatibilityMode compatibilityMode = FcpXmlCompatibilityMode.Balanced)
        {
            // Validation happens before the log is cleared, so a missing-file error logged here
            // stays visible when the method returns false.
            if (!ValidateImportPathForFcpxml(inputPath, _lastDiagnostics))
            {
                return false;
            }

            try
            {
                _lastDiagnostics.Clear();

                var project = _vegas.Project;
                if (project == null)
                {
                    _lastDiagnostics.Log("ERROR: No active project");
                    return false;
                }

                // The detector may return no mode. A warning is logged only when a mode is
                // detected, it differs from the requested one and a non-empty recommendation comes
                // back; the import continues regardless.
                var detectedMode = ExportModeDetector.DetectExportMode(inputPath);
                if (detectedMode != null && detectedMode.Value != compatibilityMode)
                {
                    var recommendation = ExportModeDetector.GetRecommendedModeMessage(detectedMode, compatibilityMode);
                    if (!string.IsNullOrEmpty(recommendation))
                    {
                        _lastDiagnostics.Log($"WARNING: MODE MISMATCH - {recommendation}");
                    }
                }

                // Clearing happens before the import and is not undone if the importer throws, so
                // a failed import can leave an empty project.
                if (clearExisting)
                {
                    ClearProject(project);
                }

                var importer = new FcpXImporter();
                importer.Import(
                    inputPath,
                    _vegas,
                    project,
                    _lastDiagnostics.Log,
                    () => { },
                    () => { },
                    compatibilityMode
                );
                // The summary is stored only when Import returns normally; after an exception the
                // previous summary remains.
                _lastImportSummary = importer.LastSummary;

                _lastDiagnostics.Log($"INFO: Import completed from {inputPath}");
                // As with export, a logged message containing "error" or "fail" without an
                // INFO:/WARNING: prefix turns the result false.
                return !_lastDiagnostics.HasErrors();
            }
            catch (Exception ex)
            {
                _lastDiagnostics.Log($"CRITICAL ERROR: {ex.Message}");
                _lastDiagnostics.Log($"Stack trace: {ex.StackTrace}");
                return false;
            }
        }

        /// <summary>
        /// Get last diagnostics as string
        /// </summary>
        public string GetLastDiagnostics()
        {
            return FormatLastDiagnostics(_lastDiagnostics);
        }

        /// <summary>
        /// Get diagnostics summary for quick assessment
        /// </summary>
        public DiagnosticsSummary GetDiagnosticsSummary()
        {
            return CreateDiagnosticsSummary(_lastDiagnostics);
        }

        /// <summary>
        /// Get troubleshooting guide based on last diagnostics
        /// </summary>
        public string GetTroubleshootingGuide()
        {
            // The guide reflects only what is in the shared log, which is normally the last export
            // or import plus anything logged after it.
            var summary = GetDiagnosticsSummary();
            var guide = new System.Text.StringBuilder();

            guide.AppendLine("Troubleshooting Guide:");
            guide.AppendLine();

            if (summary.ErrorCount > 0)
            {
                guide.AppendLine("Errors detected:");
                // Only the first five errors in log order are listed, each followed by at most one
                // hint.
                foreach (var error in _lastDiagnostics.GetErrors().Take(5))
                {
                    guide.AppendLine($"  * {error}");
                    
                    // Contains is case-sensitive here, so only lowercase "media", "file", "plugin"
                    // or "effect" in an error triggers a hint.
                    if (error.Contains("media") || error.Contains("file"))
                    {
                        guide.AppendLine($"    -> Try: Use File > Relink Media");
                    }
                    else if (error.Contains("plugin") || error.Contains("effect"))
                    {
                        guide.AppendLine($"    -> Try: Install required plugins or use VegasMode");
                    }
                }
                guide.AppendLine();
            }

            // The warning count includes every message containing "warning" or "ignore" in any
            // case, not only entries with the "WARNING:" prefix.
            if (summary.WarningCount > 0)
            {
                guide.AppendLine($"{summary.WarningCount} warnings found.");
                guide.AppendLine("Most warnings indicate features that were simplified for compatibility.");
                guide.AppendLine("  -> Try: Use VegasMode or MaximumFidelity mode for full feature preservation");
                guide.AppendLine();
            }

            return guide.ToString();
        }

        private void ClearProject(CalsaVel.Vegas.Project project)
        {
            // Removing index 0 until the count reaches zero empties each collection while the
            // count is re-read each pass. Tracks, markers and regions are emptied in that order.
            while (project.Tracks.Count > 0)
            {
                project.Tracks.RemoveAt(0);
            }

            while (project.Markers.Count > 0)
            {
                project.Markers.RemoveAt(0);
            }

            while (project.Regions.Count > 0)
            {
                project.Regions.RemoveAt(0);
            }

            _lastDiagnostics.Log("INFO: Cleared existing project content");
        }
    }

    /// <summary>
    /// Summary of diagnostics for quick assessment
    /// </summary>
    public class DiagnosticsSummary
    {
        public int TotalMessages { get; set; }
        public int ErrorCount { get; set; }
        public int WarningCount { get; set; }
        public bool HasErrors { get; set; }
        public bool HasWarnings { get; set; }
        /// <summary>
        /// The messages are copied from a snapshot of the capture in logging order, so later
        /// logging does not change this list.
        /// </summary>
        public List<string> AllMessages { get; set; }
    }

    /// <summary>
    /// Diagnostics capture for script bridge
    /// </summary>
    public class DiagnosticsCapture
    {
        /// <summary>
        /// Log, Entries, Clear and Count take the lock around the list. The keyword queries read
        /// the list directly.
        /// </summary>
        private readonly List<DiagnosticEntry> entries = new List<DiagnosticEntry>();
        private readonly object lockObj = new object();

        public void Log(string message)
        {
            lock (lockObj)
            {
                entries.Add(new DiagnosticEntry(message));
            }
        }

        public IReadOnlyList<DiagnosticEntry> Entries
        {
            get
            {
                lock (lockObj)
                {
                    // A copy is returned, so callers can enumerate it while other code keeps
                    // logging.
                    return entries.ToList();
                }
            }
        }

        public bool HasWarnings()
        {
            // Matching ignores case, so an entry like "Clip ignored" or "warning:" counts as a
            // warning whether or not it carries a prefix.
            return entries.Any(e => 
                e.Message.ToLowerInvariant().Contains("warning") ||
                e.Message.ToLowerInvariant().Contains("ignore"));
        }

        public bool HasErrors()
        {
            return GetErrors().Any();
        }

        public IEnumerable<string> GetWarnings()
        {
            return entries
                .Where(e => e.Message.ToLowerInvariant().Contains("warning") ||
                           e.Message.ToLowerInvariant().Contains("ignore"))
                .Select(e => e.Message);
        }

        public IEnumerable<string> GetErrors()
        {
            // Entries that start with the exact prefixes "INFO:" or "WARNING:" are never errors.
            // Any other entry containing "error" or "fail" in any case is one. For example,
            // "CRITICAL ERROR: x" counts, "WARNING: export failed" does not, and "Stack trace:
            // ..." counts only if its text contains either word.
            return entries
                .Where(e => !e.Message.StartsWith("INFO:", StringComparison.Ordinal) && !e.Message.StartsWith("WARNING:", StringComparison.Ordinal) &&
                           (e.Message.ToLowerInvariant().Contains("error") ||
                           e.Message.ToLowerInvariant().Contains("fail")))
                .Select(e => e.Message);
        }

        public void Clear()
        {
            lock (lockObj)
            {
                entries.Clear();
            }
        }

        public int Count
        {
            get
            {
                lock (lockObj)
                {
                    return entries.Count;
                }
            }
        }
    }

    /// <summary>
    /// Individual diagnostic entry
    /// </summary>
    public class DiagnosticEntry
    {
        public string Message { get; set; }
        public DateTime Timestamp { get; set; }

        public DiagnosticEntry(string message)
        {
            Message = message;
            // Timestamps are recorded in UTC at construction time.
            Timestamp = DateTime.UtcNow;
        }
    }
}
