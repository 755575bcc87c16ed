using System;
using System.IO;
using System.Xml;
using VegasScripts.FcpX;

namespace VegasScripts
{
    /// <summary>
    /// Wraps the <see cref="TimelineToFcpxmlExporter"/> so the host can handle
    /// FCPXML through the same <see cref="IExporter"/> interface as every
    /// other exporter. The actual XML is still produced by the Timeline
    /// mapper; this adapter only provides uniform diagnostics, summaries
    /// and post-write validation state.
    /// </summary>
    internal sealed class FcpxmlExporterAdapter : IExporter
    {
        private readonly TimelineToFcpxmlExporter _inner;
        private readonly LogCallback _log;
        private readonly string _outputPath;
        private readonly FcpXmlCompatibilityMode _mode;
        private bool _preflightOk;
        private XmlDocument _cachedOutputDoc;

        public FcpxmlExporterAdapter(
            string outputPath,
            CalsaVel.Vegas.Vegas vegas,
            CalsaVel.Vegas.Project project,
            LogCallback log,
            ExportOptions options,
            Action createUndoBlock,
            Action disposeUndoBlock)
        {
            _log = log;
            _outputPath = outputPath;
            _mode = CompatibilityModeFromOptions(options);
            _inner = new TimelineToFcpxmlExporter(
                outputPath, vegas, project, log, options,
                createUndoBlock, disposeUndoBlock);
        }

        // -------- IExporter surface --------

        void IExporter.AddBin(string parentBin, CalsaVel.Vegas.MediaBin bin) { }
        void IExporter.AddMediaItem(string parentBin, CalsaVel.Vegas.Media mediaItem) { }
        void IExporter.AddSequenceItem(int trackEventIndex, CalsaVel.Vegas.TrackEvents trackEvents) { }
        void IExporter.AddSequenceMarker(CalsaVel.Vegas.Marker marker) { }
        void IExporter.AddSequenceRegion(CalsaVel.Vegas.Region region) { }

        void IExporter.Export()
        {
            // Preflight runs before the mapper; errors stop the export.
            bool strict = _mode == FcpXmlCompatibilityMode.Strict;
            _preflightOk = _inner.RunPreflight(strict);
            if (!_preflightOk && _inner.Diagnostics.HasErrors)
            {
                _inner.Diagnostics.ForwardToLog(_log);
                throw new InvalidOperationException(
                    "FcpxmlExporterAdapter: preflight validation failed. Review the diagnostics log for details.");
            }

            _inner.Export();

            // Keep the summary so callers can read it without re-parsing.
            LastExportSummary = BuildSummary();

            if (_inner.Diagnostics.HasWarnings && !_inner.Diagnostics.HasErrors)
            {
                _log?.Invoke(
                    "FCPXML export completed with " + _inner.Diagnostics.WarningCount + " warning(s). "
                    + "Review the diagnostics above for details.");
            }
        }

        // -------- Adapter-only conveniences --------

        /// <summary>Structured diagnostics emitted during export.</summary>
        public ExportDiagnosticsReport Diagnostics => _inner.Diagnostics;

        /// <summary>Compatibility mode this export ran under.</summary>
        public FcpXmlCompatibilityMode Mode => _mode;

        /// <summary>
        /// True when post-write validation of the written file succeeded.
        /// </summary>
        public bool PostWriteValidationSucceeded => _inner.PostWriteValidationSucceeded;

        /// <summary>
        /// Typed export summary, rebuilt from the diagnostics collected so far
        /// plus the written FCPXML file. Null until <see cref="IExporter.Export"/>
        /// finishes.
        /// </summary>
        public ExportSummaryReport LastExportSummary { get; private set; }

        // -------- Internal: rebuild a typed summary from diagnostics + output --------

        private ExportSummaryReport BuildSummary()
        {
            // The summary builder reads a DiagnosticCollector; snapshot what the
            // exporter has emitted into a fresh one.
            DiagnosticCollector collector = new DiagnosticCollector(_ => { });
            foreach (ExportDiagnosticEntry entry in _inner.Diagnostics.Entries)
            {
                switch (entry.Severity)
                {
                    case ExportDiagnosticSeverity.Info:
                    case ExportDiagnosticSeverity.Debug:
                    case ExportDiagnosticSeverity.Success:
                        collector.AddInfo(entry.Message, entry.Category);
                        break;
                    case ExportDiagnosticSeverity.Warning:
                    case ExportDiagnosticSeverity.Review:
                    case ExportDiagnosticSeverity.ManualSetupRequired:
                        collector.AddWarning(entry.Message, entry.Category);
                        break;
                    case ExportDiagnosticSeverity.Error:
                        collector.AddError(entry.Message, entry.Category, null);
                        break;
                    default:
                        collector.AddInfo(entry.Message, entry.Category);
                        break;
                }
            }

            // The XmlDocument is cached across BuildSummary calls, so the
            // written file is parsed only once.
            if (_cachedOutputDoc == null)
            {
                try
                {
                    if (!string.IsNullOrEmpty(_outputPath) && File.Exists(_outputPath))
                    {
                        _cachedOutputDoc = new XmlDocument();
                        XmlReaderSettings rs = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore };
                        using (XmlReader r = XmlReader.Create(_outputPath, rs))
                        {
                            _cachedOutputDoc.Load(r);
                        }
                    }
                }
                catch
                {
                }
            }

            return ExportSummaryReport.FromDocumentAndDiagnostics(
                _cachedOutputDoc,
                collector,
                _outputPath,
                _mode,
                _inner.PostWriteValidationSucceeded,
                _inner.LossSummary);
        }

        private static FcpXmlCompatibilityMode CompatibilityModeFromOptions(ExportOptions opts)
        {
            return ExportOptions.CompatibilityModeFromOptions(opts);
        }
    }
}
