/*
 * Builds an FCPXML document from a Vegas project as the host feeds it bins, media, track events,
 * markers and regions through the IExporter callbacks, then writes, validates and reports on it.
 * Initialize creates the XML skeleton, the resources builder and the sequence builder on the first
 * callback that needs them, and each entry point calls it first. Each track event goes to the
 * resources builder and then to the sequence builder, and both share one ExportContext whose mode,
 * flags and diagnostics collector they report into. Export runs a one-time compatibility
 * preflight, saves through a temporary file, and checks the written file; the reports are kept in
 * public properties.
 */
using CalsaVel.Vegas;
using System;
using System.Xml;

namespace VegasScripts
{
    public class FcpXExporter : IExporter
    {
        private readonly LogCallback log;
        /// <summary>
        /// Shared state for the whole export: mode, target versions, simplification flags,
        /// NeverAbortExport and the diagnostics collector. It is created in the constructor and
        /// attached to both builders, so every diagnostic ends up in one collector.
        /// </summary>
        private readonly global::VegasScripts.FcpX.ExportContext context;
        /// <summary>
        /// The document, resources and sequence stay null until Initialize runs, and it creates all
        /// three together.
        /// </summary>
        private XmlDocument doc;
        private FcpXResources resources;
        private FcpXSequence sequence;
        private readonly string outputFile;
        private readonly Project myProject;
        private readonly Vegas vegas;
        /// <summary>
        /// The undo delegates are only passed on to FcpXResources; this class never invokes them
        /// itself.
        /// </summary>
        private readonly Action createUndoBlock;
        private readonly Action disposeUndoBlock;
        /// <summary>
        /// Set before the analysis runs, so a preflight that throws on blocking issues is not
        /// repeated by a later Export or RunPreflight call.
        /// </summary>
        private bool preflightCompleted;
        /// <summary>
        /// Set only at the very end of Initialize. If Initialize throws part way, the next call
        /// starts again with a fresh XmlDocument.
        /// </summary>
        private bool initialized;

        public ExportSummaryReport LastExportSummary { get; private set; }
        public VegasScripts.Export.FcpX.CompatibilityReport LastCompatibilityReport { get; private set; }

        public global::VegasScripts.FcpX.FcpXmlCompatibilityMode Mode
        {
            get
            {
                // Both constructors assign context, so this fallback to Balanced does not come
                // into play for objects they build.
                if (context == null)
                {
                    return global::VegasScripts.FcpX.FcpXmlCompatibilityMode.Balanced;
                }

                return context.Mode;
            }
        }

        /// <summary>
        /// Chains to the full constructor with Balanced as the compatibility mode.
        /// </summary>
        public FcpXExporter(
            string outputFile,
            Vegas vegas,
            Project project,
            LogCallback log,
            Action createUndoBlock,
            Action disposeUndoBlock)
            : this(
                outputFile,
                vegas,
                project,
                log,
                createUndoBlock,
                disposeUndoBlock,
                global::VegasScripts.FcpX.FcpXmlCompatibilityMode.Balanced)
        {
        }

        /// <summary>
        /// Starts as an empty summary so the property is never null before the preflight replaces
        /// it.
        /// </summary>
        public global::VegasScripts.FcpX.PreExportLossSummary PreflightLossSummary { get; private set; } = new global::VegasScripts.FcpX.PreExportLossSummary();

        public FcpXExporter(
            string outputFile,
            Vegas vegas,
            Project project,
            LogCallback log,
            Action createUndoBlock,
            Action disposeUndoBlock,
            global::VegasScripts.FcpX.FcpXmlCompatibilityMode mode)
        {
            this.myProject = project;
            this.vegas = vegas;
            this.createUndoBlock = createUndoBlock;
            this.disposeUndoBlock = disposeUndoBlock;
            this.outputFile = outputFile;
            this.log = log;
            // The diagnostics collector wraps the same log callback, so diagnostic summaries and
            // direct log lines reach the same sink.
            var diagnostics = new global::VegasScripts.FcpX.DiagnosticCollector(log);
            // Resolve18 is passed as the Resolve target. FinalizeWrittenExport reads
            // ResolveTargetVersion only in ResolveSafe mode, to choose the post-write validation
            // profile.
            this.context = new global::VegasScripts.FcpX.ExportContext(
                mode,
                diagnostics,
                null,
                global::VegasScripts.FcpX.ResolveTargetVersion.Resolve18);
        }

        /// <summary>
        /// The order matters: the root fcpxml element (with the context's target version) must
        /// exist before FcpXResources is built on it. The resources builder must have its context
        /// and project format in place before the sequence builder is given it. The
        /// library/event/project chain is created between the two, because the sequence is built
        /// inside the project element.
        /// </summary>
        internal void Initialize()
        {
            if (initialized)
            {
                return;
            }

            doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "UTF-8", null));
            var fcpxmlDocType = doc.CreateDocumentType("fcpxml", null, null, null);
            doc.AppendChild(fcpxmlDocType);
            XmlElement fcpxml = doc.CreateElement("fcpxml");
            fcpxml.SetAttribute("version", context.TargetVersion);
            doc.AppendChild(fcpxml);

            // An empty project title falls back to "Untitled Project 1". The same name goes on
            // both the event and the project element.
            var projectTitle = myProject.Summary.Title.Length == 0 ? "Untitled Project 1" : myProject.Summary.Title;

            // The first info entry records the target version and the localized mode name. The
            // three entries that follow appear only for the simplification flags that are switched
            // on, and the nesting one includes MaxNestingDepth.
            context.Diagnostics.AddInfo(
                FcpXmlLocalizedText.Export(
                    "Diagnostic_Export_24F0857759C3",
                    context.TargetVersion,
                    FcpXmlModeSelector.GetLocalizedModeName(context.Mode)),
                null,
                null,
                global::VegasScripts.FcpX.DiagnosticCode.Success);
            if (context.SimplifyEffects)
            {
                context.Diagnostics.AddInfo(
                    FcpXmlLocalizedText.Export("Diagnostic_Export_F1E10616D533"),
                    null,
                    null,
                    global::VegasScripts.FcpX.DiagnosticCode.Success);
            }
            if (context.SimplifyTransitions)
            {
                context.Diagnostics.AddInfo(
                    FcpXmlLocalizedText.Export("Diagnostic_Export_7F5B64B7A7BB"),
                    null,
                    null,
                    global::VegasScripts.FcpX.DiagnosticCode.Success);
            }
            if (context.FlattenNesting)
            {
                context.Diagnostics.AddInfo(
                    FcpXmlLocalizedText.Export(
                        "Diagnostic_Export_9CDAF7EDE397",
                        context.MaxNestingDepth),
                    null,
                    null,
                    global::VegasScripts.FcpX.DiagnosticCode.Success);
            }

            resources = new FcpXResources(
                fcpxml,
                log,
                vegas,
                myProject,
                createUndoBlock,
                disposeUndoBlock,
                outputFile);
            // The context is attached before ExportProjectFormat runs, so the format export
            // already sees the mode settings.
            resources.SetExportContext(context);

            resources.ExportProjectFormat();

            XmlElement library = XmlHelper.AddChild(fcpxml, "library");
            XmlElement eventElement = XmlHelper.AddChild(library, "event");
            eventElement.SetAttribute("name", projectTitle);
            // Format "N" gives 32 hex digits without hyphens, which are then uppercased. Each
            // Initialize run therefore gives the event and the project new uids.
            eventElement.SetAttribute("uid", Guid.NewGuid().ToString("N").ToUpper());
            XmlElement xmlProject = XmlHelper.AddChild(eventElement, "project");
            xmlProject.SetAttribute("name", projectTitle);
            xmlProject.SetAttribute("uid", Guid.NewGuid().ToString("N").ToUpper());
            // The modification date is taken from the current UTC time when the skeleton is built,
            // not when the file is saved.
            xmlProject.SetAttribute("modDate", FcpXCommon.FormatFcpxmlModDate(DateTime.UtcNow));

            sequence = new FcpXSequence(
                xmlProject,
                log,
                myProject);
            sequence.SetExportContext(context);
            // The sequence builder keeps the resources builder; AddSequenceItem later passes
            // resources.GetMediaFormatId to it for format lookups.
            sequence.SetResources(resources, vegas);

            sequence.ExportMainSequenceFormat();
            initialized = true;
        }

        /// <summary>
        /// Bins add nothing to the document.
        /// </summary>
        void IExporter.AddBin(string parentBin, MediaBin bin) { }

        /// <summary>
        /// Media pool items are not written here. Subclips only produce a log line, sent straight
        /// to the log callback rather than to the diagnostics collector.
        /// </summary>
        void IExporter.AddMediaItem(string parentBin, Media mediaItem)
        {
            if (mediaItem.IsSubclip())
                log(string.Format(ProjectInterchange.Resources.FcpXExport.FcpXExportRes.IgnoreLogMediaSubclip, mediaItem.FilePath));
        }

        /// <summary>
        /// Adds diagnostics for event properties only; the event itself is not changed. Normalized
        /// audio is recorded as info, and grouping as info when UngroupClips is set or as a warning
        /// otherwise. More than one take and looping each give a warning. Every message carries the
        /// event start and the track's display index.
        /// </summary>
        private void LogIgnored(TrackEvent trackEvent)
        {
            if (trackEvent.IsAudio() && ((AudioEvent)trackEvent).Normalize)
                context.Diagnostics.AddInfo(
                    FcpXmlLocalizedText.Export(
                        "Diagnostic_Export_C11ADC90D39E",
                        trackEvent.Start,
                        trackEvent.Track.DisplayIndex),
                    null,
                    null,
                    global::VegasScripts.FcpX.DiagnosticCode.Success);
            // A non-null group with zero members is treated as ungrouped.
            if (trackEvent.Group != null && trackEvent.Group.Count > 0)
            {
                if (context.UngroupClips)
                {
                    context.Diagnostics.AddInfo(
                        FcpXmlLocalizedText.Export(
                            "Diagnostic_Export_B98720FA18A6",
                            trackEvent.Start,
                            trackEvent.Track.DisplayIndex),
                        null,
                        null,
                        global::VegasScripts.FcpX.DiagnosticCode.Success);
                }
                else
                {
                    context.Diagnostics.AddWarning(
                        FcpXmlLocalizedText.Export(
                            "Diagnostic_Export_0F1D7B99D566",
                            trackEvent.Start,
                            trackEvent.Track.DisplayIndex),
                        null,
                        null,
                        global::VegasScripts.FcpX.DiagnosticCode.Success);
                }
            }
            if (trackEvent.Takes.Count > 1)
                context.Diagnostics.AddWarning(
                    FcpXmlLocalizedText.Export(
                        "Diagnostic_Export_12BEB29E64B1",
                        trackEvent.Start,
                        trackEvent.Track.DisplayIndex),
                    null,
                    null,
                    global::VegasScripts.FcpX.DiagnosticCode.Success);
            if (VegasCommon.IsEventLooped(trackEvent))
                context.Diagnostics.AddWarning(
                    FcpXmlLocalizedText.Export(
                        "Diagnostic_Export_3E5A2C4F114B",
                        trackEvent.Start,
                        trackEvent.Track.DisplayIndex),
                    null,
                    null,
                    global::VegasScripts.FcpX.DiagnosticCode.Success);
        }

        /// <summary>
        /// Handles one timeline event. Initialize runs first, then the ignore diagnostics, then the
        /// resources step, then the sequence step. The track index is captured before the resources
        /// step, because it is used afterwards to fetch the track's events again.
        /// </summary>
        public void AddSequenceItem(int trackEventIndex, TrackEvents trackEvents)
        {
            try
            {
                Initialize();
                LogIgnored(trackEvents[trackEventIndex]);
                int trackIndex = trackEvents[trackEventIndex].Track.Index;
                resources.ExportTrackEvent(trackEventIndex, trackEvents, sequence);
                // The sequence step works on the project track's current Events collection,
                // indexed by the same trackEventIndex, rather than on the collection the caller
                // passed in.
                trackEvents = myProject.Tracks[trackIndex].Events;
                sequence.ExportTrackEvent(trackEventIndex, trackEvents, resources.GetMediaFormatId, resources);
            }
            catch (Exception ex)
            {
                // After the re-fetch, this lookup uses the project track's collection, not the
                // caller's. An event without an active take is reported as "unnamed".
                var te = trackEvents[trackEventIndex];
                string takeName = te.ActiveTake?.Name ?? "unnamed";

                // With NeverAbortExport the failure becomes a warning and the export goes on with
                // the next item. Otherwise a critical entry that carries the exception is
                // recorded, and the exception is rethrown to the host.
                if (context.NeverAbortExport)
                {
                    context.Diagnostics.AddWarning(
                        FcpXmlLocalizedText.Export(
                            "Diagnostic_Export_0A8444246EC3",
                            takeName,
                            te.Start,
                            te.Track.DisplayIndex,
                            ex.Message),
                        FcpXmlLocalizedText.Export("Diagnostic_Export_2AFA94C27CD2"),
                        FcpXmlLocalizedText.Export("Diagnostic_Export_4997F3F338CC"),
                        global::VegasScripts.FcpX.DiagnosticCode.Success);
                }
                else
                {
                    context.Diagnostics.AddCritical(
                        FcpXmlLocalizedText.Export("Diagnostic_Export_85BF4F2D30C9", takeName, ex.Message),
                        FcpXmlLocalizedText.Export("Diagnostic_Export_2AFA94C27CD2"),
                        ex,
                        global::VegasScripts.FcpX.DiagnosticCode.UnknownError);
                    throw;
                }
            }
        }

        /// <summary>
        /// Uses the same pattern as track events. When aborting, it rethrows without adding a
        /// critical diagnostic of its own.
        /// </summary>
        void IExporter.AddSequenceMarker(Marker marker)
        {
            try
            {
                Initialize();
                sequence.ExportMarker(marker);
            }
            catch (Exception ex)
            {
                if (context.NeverAbortExport)
                {
                    context.Diagnostics.AddWarning(
                        FcpXmlLocalizedText.Export("Diagnostic_Export_599B82D90853", marker.Position, ex.Message),
                        FcpXmlLocalizedText.Export("Diagnostic_Export_2A22CBE35521"),
                        null,
                        global::VegasScripts.FcpX.DiagnosticCode.Success);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Region failures follow the marker pattern, and the warning includes the region's label
        /// and position.
        /// </summary>
        void IExporter.AddSequenceRegion(Region region)
        {
            try
            {
                Initialize();
                sequence.ExportRegion(region);
            }
            catch (Exception ex)
            {
                if (context.NeverAbortExport)
                {
                    context.Diagnostics.AddWarning(
                        FcpXmlLocalizedText.Export("Diagnostic_Export_035BA86C51BA", region.Label, region.Position, ex.Message),
                        FcpXmlLocalizedText.Export("Diagnostic_Export_1245B120831B"),
                        null,
                        global::VegasScripts.FcpX.DiagnosticCode.Success);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// The preflight runs before Initialize and before any write, so blocking issues stop the
        /// export before a file is touched. Any failure here, including the preflight's blocking
        /// exception and a failed post-write validation, adds a critical entry. The full
        /// diagnostics summary is logged before the exception is rethrown.
        /// </summary>
        void IExporter.Export()
        {
            try
            {
                RunActivePreflight();
                Initialize();
                // Finalized before saving so the metadata lands in the written file.
                sequence.FinalizeVegasModeMetadata();
                SaveDocument();
                FinalizeWrittenExport();
            }
            catch (Exception ex)
            {
                context.Diagnostics.AddCritical(
                    FcpXmlLocalizedText.Export("Diagnostic_Export_1385B5EBAEF4", ex.Message),
                    FcpXmlLocalizedText.Export("Diagnostic_Export_3664895579F0"),
                    ex,
                    global::VegasScripts.FcpX.DiagnosticCode.UnknownError);
                log?.Invoke(context.Diagnostics.GenerateSummary());
                throw;
            }
        }

        /// <summary>
        /// Runs the analyzer at most once per exporter. A missing loss summary is replaced by an
        /// empty one before its diagnostics are emitted. With zero issues it records a single info
        /// entry and returns. Otherwise it adds a summary warning and one diagnostic per issue,
        /// then throws if any issue blocks and NeverAbortExport is off.
        /// </summary>
        private void RunActivePreflight()
        {
            if (preflightCompleted)
            {
                return;
            }

            preflightCompleted = true;

            var analyzer = new global::VegasScripts.Export.FcpX.CompatibilityAnalyzer(
                myProject,
                context.Mode,
                context);
            LastCompatibilityReport = analyzer.Analyze();
            PreflightLossSummary = LastCompatibilityReport.LossSummary ?? new global::VegasScripts.FcpX.PreExportLossSummary();
            PreflightLossSummary.EmitDiagnostics(context.Diagnostics, context.Mode);

            if (LastCompatibilityReport.TotalIssues == 0)
            {
                context.Diagnostics.AddInfo(
                    FcpXmlLocalizedText.Export(
                        "Diagnostic_Export_546521151E57",
                        FcpXmlModeSelector.GetLocalizedModeName(context.Mode)),
                    FcpXmlLocalizedText.Export("Diagnostic_Export_747CF2C75931"),
                    null,
                    global::VegasScripts.FcpX.DiagnosticCode.Success);
                return;
            }

            context.Diagnostics.AddWarning(
                LastCompatibilityReport.GenerateSummary().Trim(),
                FcpXmlLocalizedText.Export("Diagnostic_Export_747CF2C75931"),
                FcpXmlLocalizedText.Export("Diagnostic_Export_65404C0E5910"),
                global::VegasScripts.FcpX.DiagnosticCode.SimplificationApplied);

            foreach (var issue in LastCompatibilityReport.Issues)
            {
                // strictMode is the inverse of NeverAbortExport, so blocking issues are leveled as
                // errors exactly in the cases where the check below will abort.
                FcpXmlCompatibilityDiagnostics.AddCompatibilityIssueDiagnostic(
                    context.Diagnostics,
                    issue,
                    context.Mode,
                    !context.NeverAbortExport);
            }

            if (LastCompatibilityReport.BlockingIssues > 0 && !context.NeverAbortExport)
            {
                throw new InvalidOperationException("Preflight compatibility analysis found blocking export issues.");
            }
        }

        /// <summary>
        /// Because of the run-once flag, calling this before Export means Export reuses the cached
        /// report instead of analysing again. This call itself throws on blocking issues when
        /// aborting is enabled.
        /// </summary>
        public global::VegasScripts.Export.FcpX.CompatibilityReport RunPreflight()
        {
            RunActivePreflight();
            return LastCompatibilityReport;
        }

        /// <summary>
        /// Saves to outputFile plus ".tmp" (for example "cut.fcpxml" becomes "cut.fcpxml.tmp"),
        /// then moves that file into place. File.Replace is used if the target already exists,
        /// otherwise File.Move. On any failure the temporary file is removed where possible and the
        /// original exception is rethrown.
        /// </summary>
        private void SaveDocument()
        {
            if (!IsDocumentSafeForWrite())
            {
                throw new InvalidOperationException("FCPXML document is not initialized or is missing its root element.");
            }

            // UTF8Encoding(false) writes no byte order mark. The output is tab-indented and keeps
            // the XML declaration.
            var settings = new XmlWriterSettings
            {
                Encoding = new System.Text.UTF8Encoding(false),
                Indent = true,
                IndentChars = "\t",
                OmitXmlDeclaration = false
            };

            string tempPath = outputFile + ".tmp";
            try
            {
                // A leftover temporary file from an earlier run is removed before writing.
                if (System.IO.File.Exists(tempPath))
                {
                    System.IO.File.Delete(tempPath);
                }

                // The using block disposes the writer, closing the temporary file before it is
                // replaced or moved.
                using (var writer = XmlWriter.Create(tempPath, settings))
                {
                    doc.Save(writer);
                }

                if (System.IO.File.Exists(outputFile))
                {
                    // A null backup name means no backup copy of the old file is kept.
                    System.IO.File.Replace(tempPath, outputFile, null);
                }
                else
                {
                    System.IO.File.Move(tempPath, outputFile);
                }
            }
            catch
            {
                // Cleanup errors are swallowed so that the rethrow below carries the original
                // failure.
                try
                {
                    if (System.IO.File.Exists(tempPath))
                    {
                        System.IO.File.Delete(tempPath);
                    }
                }
                catch
                {
                }

                throw;
            }
        }

        /// <summary>
        /// The root element name is compared case-sensitively against "fcpxml".
        /// </summary>
        private bool IsDocumentSafeForWrite()
        {
            return initialized
                && doc != null
                && doc.DocumentElement != null
                && string.Equals(doc.DocumentElement.Name, "fcpxml", StringComparison.Ordinal);
        }

        /// <summary>
        /// Validates the file as written on disk, using a profile for the chosen Resolve target in
        /// ResolveSafe mode and StrictFcpx in every other mode. It then builds the summary from the
        /// document, the diagnostics and the preflight loss summary, and records its status as an
        /// error or a warning. Both summaries are logged. The final throw happens after the file
        /// has already replaced the output, so a failed validation still leaves the file on disk.
        /// </summary>
        private void FinalizeWrittenExport()
        {
            var postWriteValidationProfile = context.Mode == global::VegasScripts.FcpX.FcpXmlCompatibilityMode.ResolveSafe
                ? FcpXmlPostWriteValidator.ResolveProfileFor(context.ResolveTargetVersion)
                : FcpXmlPostWriteValidationProfile.StrictFcpx;
            bool validationPassed = FcpXmlPostWriteValidator.ValidateFile(outputFile, context.Diagnostics, context.TargetVersion, postWriteValidationProfile);

            if (validationPassed)
            {
                context.Diagnostics.AddInfo(
                    FcpXmlLocalizedText.Export("Diagnostic_Export_475A4F54EC49", outputFile),
                    null,
                    null,
                    global::VegasScripts.FcpX.DiagnosticCode.Success);
            }

            LastExportSummary = ExportSummaryReport.FromDocumentAndDiagnostics(
                doc,
                context.Diagnostics,
                outputFile,
                context.Mode,
                validationPassed,
                PreflightLossSummary);
            // Errors take precedence: the status is recorded as an XmlMalformed error if any
            // errors exist, and as a warning only when there are warnings but no errors.
            if (LastExportSummary.HasErrors)
            {
                context.Diagnostics.AddError(
                    LastExportSummary.GetStatusText(),
                    FcpXmlLocalizedText.Export("Diagnostic_Export_BF7373BE1CB1"),
                    null,
                    global::VegasScripts.FcpX.DiagnosticCode.XmlMalformed);
            }
            else if (LastExportSummary.HasWarnings)
            {
                context.Diagnostics.AddWarning(
                    LastExportSummary.GetStatusText(),
                    FcpXmlLocalizedText.Export("Diagnostic_Export_BF7373BE1CB1"),
                    FcpXmlLocalizedText.Export("Diagnostic_Export_21238F8EEA4B"),
                    global::VegasScripts.FcpX.DiagnosticCode.Success);
            }

            log?.Invoke(LastExportSummary.GenerateSummary());
            log?.Invoke(context.Diagnostics.GenerateSummary());

            if (!validationPassed && !context.NeverAbortExport)
            {
                throw new InvalidOperationException("Post-write FCPXML validation failed.");
            }
        }
    }
}
