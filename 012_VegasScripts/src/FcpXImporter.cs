/*
 * Imports an FCPXML document into a VEGAS project by running fixed phases in order. It resolves
 * the import mode, loads the XML, picks the first project sequence, applies the format and project
 * settings, and imports media. It then expands and normalizes the spine, builds and sorts tracks,
 * fills the timeline, restores event groups, imports markers and copies its counters into a
 * summary report. Most phases catch their own exceptions and record them in the
 * DiagnosticCollector, so later phases still run. A load failure throws, and a cancel during media
 * import, a missing spine or a storyline failure ends the import early. Per-import counters and
 * several collections live in instance fields that ImportInternal resets before any phase runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using CalsaVel.Vegas;
using ProjectInterchange.Resources.FcpXImport;
using VegasScripts.FcpX;
using VegasScripts.Import.FcpX;

namespace VegasScripts
{
    public partial class FcpXImporter : IImporter
    {
        /// <summary>
        /// Stored on each import; receives the diagnostic summary at every exit point and a direct
        /// warning when no sequence is found.
        /// </summary>
        LogCallback log;
        
        // Diagnostic collection system for robust error handling
        VegasScripts.FcpX.DiagnosticCollector diagnostics;
        /// <summary>
        /// This helper and the ones below are built inside ImportInternal, so they are null until
        /// the first import starts.
        /// </summary>
        VegasScripts.FcpX.SafeXmlReader safeXml;
        VegasScripts.FcpX.ImportContext context;
        VegasScripts.FcpX.MediaPathResolver mediaResolver;
        CalsaVel.Vegas.Vegas vegas;
        VegasScripts.Import.FcpX.ImportSummaryReport summaryReport;
        
        /// <summary>
        /// Sequence chosen for this import; may be null, in which case project structure only gets
        /// the name step and the import stops before the timeline.
        /// </summary>
        XmlElement eltSequence;
        string inputFileName;
        /// <summary>
        /// Undo block actions are stored from the Import arguments for the rest of the import to
        /// use.
        /// </summary>
        Action createUndoBlock;
        Action disposeUndoBlock;
        /// <summary>
        /// Reset to zero at the start of each import.
        /// </summary>
        int skippedClipsCount = 0;  // Track skipped clips for statistics
        int currentNestingDepth = 0;
        /// <summary>
        /// Asset id sets compare case-insensitively and are cleared at the start of each import.
        /// </summary>
        readonly HashSet<string> missingMediaAssetIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> placeholderMediaAssetIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Event group maps use ordinal, case-sensitive keys and are cleared at the start of each
        /// import.
        /// </summary>
        readonly Dictionary<string, List<TrackEvent>> pendingVegasEventGroups = new Dictionary<string, List<TrackEvent>>(StringComparer.Ordinal);
        readonly Dictionary<string, List<TrackEvent>> pendingSynchronizedClipGroups = new Dictionary<string, List<TrackEvent>>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed with the default case-sensitive comparer, unlike the path map below, which ignores
        /// case.
        /// </summary>
        Dictionary<string, MediaInfo> idToMediaMap = new Dictionary<string, MediaInfo>();
        Dictionary<string, MediaInfo> mediaPathToMediaMap = new Dictionary<string, MediaInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Passed with mediaResourceIdsMappedToAssets to ExpandResolveRefClipPayloads outside VEGAS
        /// mode.
        /// </summary>
        Dictionary<string, XmlElement> mediaResourceElementMap = new Dictionary<string, XmlElement>();
        HashSet<string> mediaResourceIdsMappedToAssets = new HashSet<string>();
        Dictionary<string, string> unresolvedAssetPathById = new Dictionary<string, string>();
        readonly Dictionary<Track, List<Track>> derivedCompanionTracks = new Dictionary<Track, List<Track>>();
        readonly HashSet<AudioClipIdentity> plannedAudioClips = new HashSet<AudioClipIdentity>();
        /// <summary>
        /// Passed to LoadStorylineElement, then SortTracks, then ImportTimeline, in that order;
        /// cleared at the start of each import.
        /// </summary>
        List<NewTrackInfo> newTracks = new List<NewTrackInfo>();

        // Statistics tracking for summary report
        int tracksCreated = 0;
        /// <summary>
        /// These counters are reset in ImportInternal and copied into summaryReport only when the
        /// import reaches its end.
        /// </summary>
        int effectsImported = 0;
        int effectsSkipped = 0;
        int timelineClipsImported = 0;
        int timelineEventsSkipped = 0;
        int mediaAssetsImported = 0;
        int mediaAssetsMissing = 0;
        int offlinePlaceholdersCreated = 0;
        int markersImported = 0;
        int regionsImported = 0;
        OFXEffect currentOFXEffectForImport = null;  // Context for parameter import
        /// <summary>
        /// Static, so setting it affects every instance; when set and no selector override exists,
        /// media root lookups get a selector that returns null instead of showing a folder dialog.
        /// </summary>
        public static bool SuppressDialogs = false;
        /// <summary>
        /// When non-null, CreateMediaRootSelector uses it ahead of SuppressDialogs and the folder
        /// dialog.
        /// </summary>
        readonly Func<string> mediaRootSelectorOverride;

        /// <summary>
        /// No selector override; the media root selector falls back to SuppressDialogs or the
        /// folder dialog.
        /// </summary>
        public FcpXImporter()
        {
        }

        /// <summary>
        /// A null selector behaves like the parameterless constructor.
        /// </summary>
        public FcpXImporter(Func<string> mediaRootSelector)
        {
            mediaRootSelectorOverride = mediaRootSelector;
        }

        /// <summary>
        /// Null before the first import. Each import replaces it right after mode resolution, so
        /// after an early return or a load failure it holds a report with no statistics or duration
        /// filled in.
        /// </summary>
        public VegasScripts.Import.FcpX.ImportSummaryReport LastSummary => summaryReport;

        /// <summary>
        /// Passes a null mode so the mode is auto-detected from the file.
        /// </summary>
        public void Import(string fileName, CalsaVel.Vegas.Vegas vegas, Project project, LogCallback log, Action createUndoBlock, Action disposeUndoBlock)
        {
            ImportInternal(fileName, vegas, project, log, createUndoBlock, disposeUndoBlock, null);
        }

        /// <summary>
        /// Forces the given mode; detection still runs but only feeds diagnostics.
        /// </summary>
        public void Import(string fileName, CalsaVel.Vegas.Vegas vegas, Project project, LogCallback log, Action createUndoBlock, Action disposeUndoBlock, FcpXmlCompatibilityMode mode)
        {
            ImportInternal(fileName, vegas, project, log, createUndoBlock, disposeUndoBlock, mode);
        }

        /// <summary>
        /// Always runs detection, even when a mode is requested. A requested mode always wins, and
        /// the detected mode only decides the message. For example, if ResolveSafe is requested and
        /// VegasMode is detected, a warning is added and ResolveSafe is returned. Without a
        /// request, SuggestImportMode maps the detected value, including null, to the mode used.
        /// Diagnostics may be null here because every add uses the null-conditional call.
        /// </summary>
        public static FcpXmlCompatibilityMode ResolveImportModeForRequest(
            string fcpxmlPath,
            FcpXmlCompatibilityMode? requestedMode,
            DiagnosticCollector diagnostics)
        {
            var detectedMode = ExportModeDetector.DetectExportMode(fcpxmlPath, diagnostics);
            FcpXmlCompatibilityMode effectiveMode = requestedMode ??
                ExportModeDetector.SuggestImportMode(detectedMode);

            if (requestedMode.HasValue)
            {
                // The warning carries DiagnosticCode.Success, so it does not count toward
                // SimplificationsApplied.
                if (detectedMode.HasValue && detectedMode.Value != requestedMode.Value)
                {
                    diagnostics?.AddWarning(
                        ExportModeDetector.GetRecommendedModeMessage(detectedMode, requestedMode.Value),
                        "FCPXML import mode",
                        "Change the selected import mode only if you want VEGAS roundtrip-only metadata restored.",
                        DiagnosticCode.Success);
                }
                else if (detectedMode.HasValue)
                {
                    // Detected and requested modes agree, so the message is informational only.
                    diagnostics?.AddInfo(
                        ExportModeDetector.GetRecommendedModeMessage(detectedMode, requestedMode.Value),
                        "FCPXML import mode",
                        code: DiagnosticCode.Success);
                }

                // If nothing was detected and a mode was requested, no message is added at all.
                return effectiveMode;
            }

            if (detectedMode.HasValue)
            {
                diagnostics?.AddInfo(
                    "Auto-detected " + detectedMode.Value.ToString() + " export - using " + effectiveMode.ToString() + " import mode.",
                    "FCPXML import mode",
                    code: DiagnosticCode.Success);
            }
            else
            {
                diagnostics?.AddInfo(
                    "Unable to auto-detect export mode. Using default import mode: " + effectiveMode.ToString(),
                    "FCPXML import mode",
                    code: DiagnosticCode.Success);
            }

            return effectiveMode;
        }

        /// <summary>
        /// Collects sequences from three layouts in this order: projects under library events
        /// anywhere in the document, projects directly under the fcpxml root, and a single
        /// root-level sequence. Index is one running counter across all three, so it matches the
        /// position in the returned list. A project without a sequence child is skipped and uses no
        /// index. Example: two library projects, the first lacking a sequence, plus one root
        /// project give indexes 0 and 1. A null document yields an empty list.
        /// </summary>
        public static IReadOnlyList<FcpxmlProjectSequenceInfo> GetProjectSequenceInventory(XmlDocument doc)
        {
            List<FcpxmlProjectSequenceInfo> projectSequences = new List<FcpxmlProjectSequenceInfo>();
            if (doc == null)
            {
                return projectSequences.AsReadOnly();
            }

            XmlNodeList projects = doc.SelectNodes("//library/event/project");
            if (projects == null)
            {
                return projectSequences.AsReadOnly();
            }

            int projectIndex = 0;
            foreach (XmlElement projectElement in projects)
            {
                // The indexer returns the first child element named sequence, so further sequences
                // in the same project are ignored.
                XmlElement sequenceElement = projectElement["sequence"];
                if (sequenceElement == null)
                {
                    continue;
                }

                // The XPath guarantees an event parent, so the nearest event ancestor supplies the
                // name here.
                XmlElement eventElement = FindAncestorElement(projectElement, "event");
                projectSequences.Add(new FcpxmlProjectSequenceInfo
                {
                    Index = projectIndex++,
                    ProjectName = projectElement.GetAttribute("name"),
                    EventName = eventElement != null ? eventElement.GetAttribute("name") : null,
                    SequenceName = sequenceElement.GetAttribute("name"),
                    Element = sequenceElement
                });
            }

            // Legacy projects get a null EventName because they have no event wrapper.
            XmlNodeList legacyProjects = doc.SelectNodes("/fcpxml/project");
            if (legacyProjects != null)
            {
                foreach (XmlElement projectElement in legacyProjects)
                {
                    XmlElement sequenceElement = projectElement["sequence"];
                    if (sequenceElement == null)
                    {
                        continue;
                    }

                    projectSequences.Add(new FcpxmlProjectSequenceInfo
                    {
                        Index = projectIndex++,
                        ProjectName = projectElement.GetAttribute("name"),
                        EventName = null,
                        SequenceName = sequenceElement.GetAttribute("name"),
                        Element = sequenceElement
                    });
                }
            }

            // SelectSingleNode adds only the first root-level sequence.
            XmlElement singleSequence = doc.SelectSingleNode("/fcpxml/sequence") as XmlElement;
            if (singleSequence != null)
            {
                projectSequences.Add(new FcpxmlProjectSequenceInfo
                {
                    Index = projectIndex++,
                    ProjectName = null,
                    EventName = null,
                    SequenceName = singleSequence.GetAttribute("name"),
                    Element = singleSequence
                });
            }

            return projectSequences.AsReadOnly();
        }

        /// <summary>
        /// Returns null for zero or one entries, so callers treat a null result as nothing to
        /// report. Otherwise it joins localized text, the count, the first display name, and then
        /// each remaining name. The separator goes only before the third name and later ones.
        /// Example with three entries: count 3, name 0, then name 1, separator, name 2.
        /// </summary>
        public static string BuildMultiProjectSequenceDiagnostic(IReadOnlyList<FcpxmlProjectSequenceInfo> projectSequences)
        {
            if (projectSequences == null || projectSequences.Count <= 1)
            {
                return null;
            }

            StringBuilder message = new StringBuilder();
            message.Append(FcpXmlLocalizedText.Import("Diagnostic_Import_4EB9A79A6A38"));
            message.Append(projectSequences.Count);
            message.Append(FcpXmlLocalizedText.Import("Diagnostic_Import_6DA84C32A715"));
            message.Append(projectSequences[0].DisplayName);
            message.Append(FcpXmlLocalizedText.Import("Diagnostic_Import_C70AFBF12CFC"));

            for (int projectIndex = 1; projectIndex < projectSequences.Count; projectIndex++)
            {
                if (projectIndex > 1)
                {
                    message.Append(FcpXmlLocalizedText.Import("Diagnostic_Import_0A2D3F8F9B72"));
                }
                message.Append(projectSequences[projectIndex].DisplayName);
            }

            return message.ToString();
        }

        /// <summary>
        /// Adds nothing when there is no message or no collector. The warning uses
        /// DiagnosticCode.SimplificationApplied, so it counts toward the report's
        /// SimplificationsApplied total.
        /// </summary>
        static void EmitMultiProjectSequenceDiagnostic(
            IReadOnlyList<FcpxmlProjectSequenceInfo> projectSequences,
            DiagnosticCollector diagnostics)
        {
            string message = BuildMultiProjectSequenceDiagnostic(projectSequences);
            if (string.IsNullOrEmpty(message) || diagnostics == null)
            {
                return;
            }

            diagnostics.AddWarning(
                message,
                FcpXmlLocalizedText.Import("Diagnostic_Import_18B51B90A137"),
                FcpXmlLocalizedText.Import("Diagnostic_Import_33506E169EF4"),
                DiagnosticCode.SimplificationApplied);
        }

        /// <summary>
        /// Starts at the parent, so the element itself never matches. Names compare ordinally, so
        /// case and any prefix must match exactly. A null element returns null.
        /// </summary>
        static XmlElement FindAncestorElement(XmlElement element, string ancestorName)
        {
            XmlNode current = element?.ParentNode;
            while (current != null)
            {
                if (current is XmlElement currentElement &&
                    string.Equals(currentElement.Name, ancestorName, StringComparison.Ordinal))
                {
                    return currentElement;
                }

                current = current.ParentNode;
            }

            return null;
        }

        /// <summary>
        /// Runs the whole import. Phase order matters: media import comes before spine expansion,
        /// tracks exist before ImportTimeline, and markers come last. Only an XML load failure
        /// escapes as an exception. Cancels and fatal phase failures log the summary and return.
        /// </summary>
        void ImportInternal(string fileName, CalsaVel.Vegas.Vegas vegas, Project project, LogCallback log, Action createUndoBlock, Action disposeUndoBlock, FcpXmlCompatibilityMode? requestedMode)
        {
            // Local wall-clock start; the elapsed time covers everything up to the report fill,
            // including any dialogs shown during the import.
            var importStartTime = DateTime.Now;  // Track total import time
            
            // Stored before anything else so helper methods called from the phases can use them.
            this.log = log;
            this.vegas = vegas;
            this.inputFileName = fileName;
            this.createUndoBlock = createUndoBlock;
            this.disposeUndoBlock = disposeUndoBlock;
            
            // Initialize diagnostic collector early
            diagnostics = new VegasScripts.FcpX.DiagnosticCollector(log);
            
            // Determine import mode (parameter or auto-detect)
            FcpXmlCompatibilityMode detectedOrSelectedMode = ResolveImportModeForRequest(fileName, requestedMode, diagnostics);
            
            // Initialize summary report for this import
            summaryReport = new VegasScripts.Import.FcpX.ImportSummaryReport(fileName, detectedOrSelectedMode);
            // Resets counters and collections so a reused instance starts each import from zero.
            skippedClipsCount = 0;
            tracksCreated = 0;
            effectsImported = 0;
            effectsSkipped = 0;
            timelineClipsImported = 0;
            timelineEventsSkipped = 0;
            mediaAssetsImported = 0;
            mediaAssetsMissing = 0;
            offlinePlaceholdersCreated = 0;
            markersImported = 0;
            regionsImported = 0;
            missingMediaAssetIds.Clear();
            placeholderMediaAssetIds.Clear();
            derivedCompanionTracks.Clear();
            plannedAudioClips.Clear();
            pendingVegasEventGroups.Clear();
            pendingSynchronizedClipGroups.Clear();
            newTracks.Clear();

            // Initialize helper classes for robust error handling
            safeXml = new VegasScripts.FcpX.SafeXmlReader(diagnostics);
            // Built after the mode is known because the context takes the mode and exposes
            // Strategy and MaxNestingDepth.
            context = new VegasScripts.FcpX.ImportContext(detectedOrSelectedMode, diagnostics);
            mediaResolver = new VegasScripts.FcpX.MediaPathResolver(fileName, diagnostics, CreateMediaRootSelector());

            diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_3E1FC533C2D1", FcpXmlModeSelector.GetLocalizedModeName(detectedOrSelectedMode), context.Strategy),
                code: DiagnosticCode.Success);
            // Only ResolveSafe reports the nesting depth limit from the context.
            if (detectedOrSelectedMode == FcpXmlCompatibilityMode.ResolveSafe)
            {
                diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_1B7EB8BDF364", context.MaxNestingDepth),
                    code: DiagnosticCode.Success);
            }

            XmlDocument doc = new XmlDocument();
            
            // Load XML - always fail if file can't be loaded
            try
            {
                // Load failure is the one unrecoverable step: the summary is logged first, then a
                // new exception wraps the original as its inner exception.
                doc.Load(fileName);
            }
            catch (Exception ex)
            {
                diagnostics.AddCritical(FcpXmlLocalizedText.Import("Diagnostic_Import_49DBE3A40844"), fileName, ex,
                    code: DiagnosticCode.UnknownError);
                log(diagnostics.GenerateSummary());
                throw new Exception("FCPXML file is not valid XML: " + ex.Message, ex);
            }

            // The first inventory entry is imported; any others are only reported through the
            // multi-sequence warning.
            IReadOnlyList<FcpxmlProjectSequenceInfo> projectSequences = GetProjectSequenceInventory(doc);
            EmitMultiProjectSequenceDiagnostic(projectSequences, diagnostics);
            // The fallback XPath matches a project sequence anywhere when the inventory found none
            // of its three layouts.
            eltSequence = projectSequences.Count > 0 ? projectSequences[0].Element : safeXml.SafeSelectSingleNode(doc, "//project/sequence", "root document");

            // A missing sequence is not fatal here, so media still imports before the spine check
            // stops the import.
            if (eltSequence == null)
            {
                diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_0C7D1FF6DC69"), code: DiagnosticCode.Success);
                log(ProjectInterchange.Resources.FcpXImport.FcpXImportRes.WarningLogNoSequence);
            }

            // PHASE 1: Import Project Structure (format, project settings)
            // Wrapped in try-catch to continue on partial failures
            try
            {
                ImportProjectStructure(project, doc);
            }
            catch (Exception ex)
            {
                diagnostics.AddError(FcpXmlLocalizedText.Import("Diagnostic_Import_F29C5179BC9F"), FcpXmlLocalizedText.Import("Diagnostic_Import_C6BC88A1189C"), ex,
                    code: DiagnosticCode.UnknownError);
                // Continue with other topics - don't abort entire import
            }

            // PHASE 2: Import Media Assets (create MediaInfo objects for all assets)
            // Wrapped in try-catch to continue on partial failures
            try
            {
                // The cancel handler must precede the general handler. A cancel ends the whole
                // import with a summary instead of being recorded as an error and continuing.
                ImportMedia(vegas, project, doc);
            }
            catch (OperationCanceledException)
            {
                diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_9F96BAC270FB"), code: DiagnosticCode.Success);
                log(diagnostics.GenerateSummary());
                return;
            }
            catch (Exception ex)
            {
                diagnostics.AddError(FcpXmlLocalizedText.Import("Diagnostic_Import_32F58C2368F1"), FcpXmlLocalizedText.Import("Diagnostic_Import_5DB070AE7818"), ex,
                    code: DiagnosticCode.UnknownError);
                // Continue with other topics - don't abort entire import
            }
                
            // PHASE 3: Import Timeline Structure (spine, storyline, tracks)
            XmlElement eltSpine;
            // Without a spine there is no timeline to build, so the import stops and the report
            // keeps no statistics.
            if (eltSequence == null || eltSequence["spine"] == null)
            {
                diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_FC73080A98E3"), code: DiagnosticCode.Success);
                log(diagnostics.GenerateSummary());
                return;
            }
            else
            {
                eltSpine = eltSequence["spine"];
            }

            // Payload expansion is skipped in VEGAS mode. Its failure is downgraded to a warning
            // counted as a simplification, and the import continues.
            if (context.Mode != FcpXmlCompatibilityMode.VegasMode)
            {
                try
                {
                    int resolvedItemCount = ExpandResolveRefClipPayloads(
                        eltSpine,
                        mediaResourceElementMap,
                        diagnostics,
                        mediaResourceIdsMappedToAssets);
                    if (resolvedItemCount > 0)
                    {
                        diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_8E3DBC04AC26", resolvedItemCount),
                            code: DiagnosticCode.Success);
                    }
                }
                catch (Exception ex)
                {
                    diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_76FF41EABCD2", ex.Message),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_8F96A0BEEAAB"), FcpXmlLocalizedText.Import("Diagnostic_Import_8541D5A07CE9"), DiagnosticCode.SimplificationApplied);
                }
            }

            // Normalization runs in every mode after expansion and before tracks are built. A
            // failure only warns, and the spine is used as it stands.
            try
            {
                VegasScripts.Import.FcpX.SpineNormalizer spineNormalizer = new VegasScripts.Import.FcpX.SpineNormalizer(diagnostics);
                int normalizedCount = spineNormalizer.NormalizeSpine(eltSpine);
                if (normalizedCount > 0)
                {
                    diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_91C7058991A9", normalizedCount),
                        code: DiagnosticCode.Success);
                }
            }
            catch (Exception ex)
            {
                diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_FE09064FE5C5", ex.Message),
                    FcpXmlLocalizedText.Import("Diagnostic_Import_FC645A2A9509"), code: DiagnosticCode.Success);
            }

            try
            {
                // The call starts at depth 0 with a null parent. A failure aborts because later
                // phases depend on the tracks it produces.
                LoadStorylineElement(eltSpine, 0, null, newTracks);
            }
            catch (Exception ex)
            {
                diagnostics.AddError(FcpXmlLocalizedText.Import("Diagnostic_Import_A2D088E427C6"), FcpXmlLocalizedText.Import("Diagnostic_Import_7EFD418FF953"), ex,
                    code: DiagnosticCode.UnknownError);
                log(diagnostics.GenerateSummary());
                return;
            }

            //Sort the tracks
            try
            {
                // A sorting failure is non-critical, so the tracks keep their unsorted order.
                SortTracks(newTracks);
            }
            catch (Exception)
            {
                diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_D238C82ACD30"), FcpXmlLocalizedText.Import("Diagnostic_Import_524B9EBEE55D"), code: DiagnosticCode.Success);
                // Non-critical - continue without sorting
            }

            // PHASE 4: Import Timeline (populate tracks with clips)
            try
            {
                // These three calls share one try, so if ImportTimeline throws, neither group
                // restore runs, but markers are still attempted.
                ImportTimeline(vegas, project, newTracks, eltSpine);
                RestoreSynchronizedClipGroups(project);
                RestoreVegasModeEventGroups(project);
            }
            catch (Exception ex)
            {
                diagnostics.AddError(FcpXmlLocalizedText.Import("Diagnostic_Import_3E8C036490FE"), FcpXmlLocalizedText.Import("Diagnostic_Import_7BCA662C5167"), ex,
                    code: DiagnosticCode.UnknownError);
                // Continue - don't abort entire import
            }

            // PHASE 5: Import sequence markers and chapter markers
            try
            {
                // Runs even if the timeline phase failed, using the same sequence element.
                ImportTimelineMarkers(project, eltSequence);
            }
            catch (Exception ex)
            {
                diagnostics.AddError(FcpXmlLocalizedText.Import("Diagnostic_Import_1D4E89F4CD8C"), FcpXmlLocalizedText.Import("Diagnostic_Import_7FB2C4056C2E"), ex,
                    code: DiagnosticCode.UnknownError);
                // Marker failure does not invalidate already imported timeline media.
            }

            diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_5C2B20A499EE", timelineClipsImported, timelineEventsSkipped),
                code: DiagnosticCode.Success);

            // Update summary report with statistics
            summaryReport.ClipsImported = timelineClipsImported;
            summaryReport.ClipsSkipped = timelineEventsSkipped;
            summaryReport.TimelineClipsImported = timelineClipsImported;
            summaryReport.TimelineEventsSkipped = timelineEventsSkipped;
            summaryReport.TracksCreated = tracksCreated;
            summaryReport.EffectsImported = effectsImported;
            summaryReport.EffectsSkipped = effectsSkipped;
            summaryReport.MediaFilesResolved = mediaResolver != null ? mediaResolver.GetResolvedCount() : 0;
            summaryReport.MediaFilesMissing = mediaAssetsMissing;
            summaryReport.MediaAssetsImported = mediaAssetsImported;
            summaryReport.MediaAssetsMissing = mediaAssetsMissing;
            summaryReport.OfflinePlaceholdersCreated = offlinePlaceholdersCreated;
            summaryReport.MarkersImported = markersImported;
            summaryReport.RegionsImported = regionsImported;
            // Counts every diagnostic coded SimplificationApplied, including the multi-sequence
            // warning and a failed payload expansion.
            summaryReport.SimplificationsApplied = diagnostics.AllDiagnostics.Count(d => d.Code == DiagnosticCode.SimplificationApplied);

            // Calculate total elapsed time
            TimeSpan elapsedTime = DateTime.Now - importStartTime;
            summaryReport.SetDuration(elapsedTime);

            // Export diagnostics to summary report for error/warning details
            foreach (var diag in diagnostics.AllDiagnostics)
            {
                // Only the Error, Warning and Info severities are copied; any other severity stays
                // only in the logged summary.
                if (diag.Severity == DiagnosticSeverity.Error)
                    summaryReport.AddError(diag.Message);
                else if (diag.Severity == DiagnosticSeverity.Warning)
                    summaryReport.AddWarning(diag.Message);
                else if (diag.Severity == DiagnosticSeverity.Info)
                    summaryReport.AddInfo(diag.Message);
            }

            // Always output summary
            log(diagnostics.GenerateSummary());
        }

        /// <summary>
        /// Precedence is the constructor override first, then SuppressDialogs returning null, then
        /// an interactive folder dialog.
        /// </summary>
        Func<string> CreateMediaRootSelector()
        {
            if (mediaRootSelectorOverride != null)
            {
                return mediaRootSelectorOverride;
            }

            if (SuppressDialogs)
            {
                return () => null;
            }

            // Each call opens a new modal folder dialog and disposes it. A cancel or an empty
            // selection returns null.
            return () =>
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                {
                    dialog.Description = FcpXmlLocalizedText.Import("MissingMediaFolderDescription");
                    dialog.ShowNewFolderButton = false;
                    DialogResult result = dialog.ShowDialog();
                    if (result == DialogResult.OK && !string.IsNullOrEmpty(dialog.SelectedPath))
                    {
                        return dialog.SelectedPath;
                    }
                }
                return null;
            };
        }

        /// <summary>
        /// Sets the project name first, so the name is applied even when the format step returns
        /// early.
        /// </summary>
        void ImportProjectStructure(Project project, XmlDocument doc)
        {
            string importedProjectName = ResolveImportedProjectName(eltSequence);
            if (!string.IsNullOrEmpty(importedProjectName))
            {
                // The title is always set; the untitled name is set only when the project is still
                // untitled.
                project.Summary.Title = importedProjectName;
                if (project.IsUntitled)
                {
                    project.SetUntitledProjectName(importedProjectName);
                }
            }

            // Get the format reference
            if (eltSequence == null || !eltSequence.HasAttribute("format"))
            {
                diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_5C1B235B9A4A"), code: DiagnosticCode.Success);
                return;
            }

            // HasAttribute already passed, so this null check covers only a null returned by
            // SafeGetAttribute itself.
            string formatRef = safeXml.SafeGetAttribute(eltSequence, "format", null);
            if (formatRef == null)
            {
                diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_4C046BC2B8A9"), code: DiagnosticCode.Success);
                return;
            }

            // Find the format element
            XmlElement eltFormat = safeXml.SafeSelectSingleNode(doc, "//format[@id=\"" + formatRef + "\"]", "format lookup");
            if (eltFormat == null)
            {
                diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_254C0A8A2DFF", formatRef), code: DiagnosticCode.Success);
                return;
            }

            // Extract video properties
            string widthAttr = safeXml.SafeGetAttribute(eltFormat, "width", null);
            if (widthAttr != null)
            {
                // 1920 here and 1080 for height are the fallbacks handed to SafeParseInt for
                // unparsable text; a missing attribute leaves the project value unchanged.
                project.Video.Width = safeXml.SafeParseInt(widthAttr, 1920, "video width");
            }
            else
            {
                diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_4AB67949C1FA"), code: DiagnosticCode.Success);
            }

            string heightAttr = safeXml.SafeGetAttribute(eltFormat, "height", null);
            if (heightAttr != null)
            {
                project.Video.Height = safeXml.SafeParseInt(heightAttr, 1080, "video height");
            }
            else
            {
                diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_DD95CDEFC3AE"), code: DiagnosticCode.Success);
            }

            // Missing pasp attributes default to 1, giving square pixels. Example: paspH 4 and
            // paspV 3 give 1.3333. A zero or negative part leaves the existing ratio unchanged.
            string paspH = safeXml.SafeGetAttribute(eltFormat, "paspH", "1");
            string paspV = safeXml.SafeGetAttribute(eltFormat, "paspV", "1");
            int pixAspNum = safeXml.SafeParseInt(paspH, 1, "pixel aspect horizontal");
            int pixAspDenom = safeXml.SafeParseInt(paspV, 1, "pixel aspect vertical");
            if (pixAspNum > 0 && pixAspDenom > 0)
            {
                project.Video.PixelAspectRatio = (double)pixAspNum / (double)pixAspDenom;
            }

            // A non-positive rate or a conversion exception falls back to 24 fps with a warning. A
            // missing frameDuration only warns and keeps the project's current rate.
            string frameDuration = safeXml.SafeGetAttribute(eltFormat, "frameDuration", null);
            if (frameDuration != null)
            {
                try
                {
                    // Use FcpXCommon.GetFrameRate for consistent frame rate mapping
                    float frameRate = FcpXCommon.GetFrameRate(frameDuration);
                    if (frameRate > 0)
                    {
                        project.Video.FrameRate = (double)frameRate;
                    }
                    else
                    {
                        diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_6D9E10A6B7ED", frameDuration),
                            FcpXmlLocalizedText.Import("Diagnostic_Import_471B08376FCA"), code: DiagnosticCode.Success);
                        project.Video.FrameRate = 24.0d; // fallback default used only when frame duration is invalid
                    }
                }
                catch (Exception)
                {
                    diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_ECA27F2514A2", frameDuration),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_471B08376FCA"), code: DiagnosticCode.Success);
                    project.Video.FrameRate = 24.0d;
                }
            }
            else
            {
                diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_5160C2A75478"), code: DiagnosticCode.Success);
            }

            // Map fieldOrder to VEGAS VideoFieldOrder enum
            string fieldOrder = safeXml.SafeGetAttribute(eltFormat, "fieldOrder", "progressive");
            switch (fieldOrder)
            {
                case "progressive":
                    project.Video.FieldOrder = VideoFieldOrder.ProgressiveScan;
                    break;
                case "upper first":
                    project.Video.FieldOrder = VideoFieldOrder.UpperFieldFirst;
                    break;
                case "lower first":
                    project.Video.FieldOrder = VideoFieldOrder.LowerFieldFirst;
                    break;
                default:
                    diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_6621A3125A4C", fieldOrder), code: DiagnosticCode.Success);
                    project.Video.FieldOrder = VideoFieldOrder.ProgressiveScan;
                    break;
            }

            // VEGAS-mode metadata is applied after the format values and before the timecode
            // start.
            if (context.Mode == FcpXmlCompatibilityMode.VegasMode)
            {
                ImportVegasModeProjectMetadata(project, eltSequence);
            }

            // A missing tcStart leaves the ruler start unchanged.
            string tcStartStr = safeXml.SafeGetAttribute(eltSequence, "tcStart", null);
            if (tcStartStr != null)
            {
                try
                {
                    long tcStartNanos;
                    if (!FcpXCommon.TryParseFcpxmlNanos(tcStartStr, out tcStartNanos))
                    {
                        // A parse failure is thrown so that it and a conversion failure share the
                        // catch below, which warns and keeps the ruler start.
                        throw new FormatException("Invalid FCPXML tcStart value: " + tcStartStr);
                    }
                    project.Ruler.StartTime = ProjectTimecode.FromNanos(project, tcStartNanos);
                }
                catch (Exception)
                {
                    diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_74254CD86A95", tcStartStr), FcpXmlLocalizedText.Import("Diagnostic_Import_6AD91F2D8585"), code: DiagnosticCode.Success);
                }
            }
        }

        /// <summary>
        /// Tries the enclosing project name, then the enclosing event name, then the sequence's own
        /// name. Blank values are skipped and the chosen value is trimmed. Example: a project name
        /// of spaces and an event named Day 1 gives Day 1.
        /// </summary>
        internal static string ResolveImportedProjectName(XmlElement sequenceElement)
        {
            if (sequenceElement == null)
            {
                return null;
            }

            XmlElement projectElement = FindAncestorElement(sequenceElement, "project");
            string projectName = GetNonEmptyAttribute(projectElement, "name");
            if (projectName != null)
            {
                return projectName;
            }

            XmlElement eventElement = FindAncestorElement(sequenceElement, "event");
            string eventName = GetNonEmptyAttribute(eventElement, "name");
            if (eventName != null)
            {
                return eventName;
            }

            return GetNonEmptyAttribute(sequenceElement, "name");
        }

        /// <summary>
        /// GetAttribute returns an empty string for a missing attribute, so a missing, empty or
        /// whitespace-only value or a null element all yield null.
        /// </summary>
        private static string GetNonEmptyAttribute(XmlElement element, string attributeName)
        {
            if (element == null)
            {
                return null;
            }

            string value = element.GetAttribute(attributeName);
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
