/*
 * Collects import results and turns them into text, and applies compositor settings stored in clip
 * metadata. ImportSummaryReport is filled during an FCPXML import through its counter setters and
 * Add methods, then GenerateSummary or GenerateShortSummary renders localized text from that
 * state. Success depends only on the error list, while HasIssues also counts warnings, missing
 * media, skipped effects or events and simplifications. CompositorImporter reads md key/value
 * pairs under a clip's metadata element, but only when the context is in Vegas mode. It writes the
 * track composite level from one key and only reports the other compositor keys as info.
 */
using CalsaVel.Vegas;
using VegasScripts.FcpX;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;

namespace VegasScripts.Import.FcpX
{
    /// <summary>
    /// Provides detailed summary report of FCPXML import with mode-specific information.
    /// </summary>
    public class ImportSummaryReport
    {
        /// <summary>
        /// These lists only grow through AddWarning, AddError and AddInfo and are never cleared
        /// here, so one report instance covers exactly one import.
        /// </summary>
        private readonly List<string> warnings;
        private readonly List<string> errors;
        private readonly List<string> infoMessages;

        // Import metadata
        public string FilePath { get; private set; }
        /// <summary>
        /// Fixed at construction; GenerateSummary prints it through FcpXmlModeSelector's localized
        /// name.
        /// </summary>
        public FcpXmlCompatibilityMode Mode { get; private set; }
        /// <summary>
        /// Captured with local DateTime.Now when the report is constructed, not when the import
        /// finishes.
        /// </summary>
        public DateTime ImportTime { get; private set; }
        /// <summary>
        /// Stays TimeSpan.Zero until SetDuration is called, so the summary then prints 0 seconds.
        /// </summary>
        public TimeSpan Duration { get; private set; }
        
        // Import statistics
        public int ClipsImported { get; set; }
        public int ClipsSkipped { get; set; }
        public int MediaFilesResolved { get; set; }
        public int MediaFilesMissing { get; set; }
        public int EffectsImported { get; set; }
        public int EffectsSkipped { get; set; }
        public int TracksCreated { get; set; }
        
        /// <summary>
        /// The counters from here on take precedence over their older counterparts above. Example:
        /// TimelineClipsImported = 0 and ClipsImported = 7 shows 7, while TimelineClipsImported = 4
        /// shows 4 whatever ClipsImported is.
        /// </summary>
        public int TimelineClipsImported { get; set; }
        public int TimelineEventsSkipped { get; set; }
        public int MediaAssetsImported { get; set; }
        public int MediaAssetsMissing { get; set; }
        public int OfflinePlaceholdersCreated { get; set; }
        public int MarkersImported { get; set; }
        public int RegionsImported { get; set; }
        public int SimplificationsApplied { get; set; }
        
        // Status
        public IReadOnlyList<string> Warnings => warnings.AsReadOnly();
        /// <summary>
        /// AsReadOnly wraps the live list, so messages added after this property is read still show
        /// through the returned view.
        /// </summary>
        public IReadOnlyList<string> Errors => errors.AsReadOnly();
        public IReadOnlyList<string> InfoMessages => infoMessages.AsReadOnly();
        /// <summary>
        /// Warnings, missing media and skipped items do not affect success; only a recorded error
        /// does.
        /// </summary>
        public bool ImportSucceeded => errors.Count == 0;
        /// <summary>
        /// Errors are included, so a failed import always has issues. ClipsSkipped and info
        /// messages are not checked, so skipped clips counted only there leave this false.
        /// </summary>
        public bool HasIssues => MediaFilesMissing > 0 || MediaAssetsMissing > 0 || OfflinePlaceholdersCreated > 0 || EffectsSkipped > 0 || TimelineEventsSkipped > 0 || SimplificationsApplied > 0 || warnings.Count > 0 || errors.Count > 0;
        
        public ImportSummaryReport(string filePath, FcpXmlCompatibilityMode mode)
        {
            FilePath = filePath;
            Mode = mode;
            ImportTime = DateTime.Now;
            warnings = new List<string>();
            errors = new List<string>();
            infoMessages = new List<string>();
        }
        
        public void SetDuration(TimeSpan duration)
        {
            Duration = duration;
        }
        
        /// <summary>
        /// No filtering is done: duplicates are kept in order and each one is counted in the report
        /// headers.
        /// </summary>
        public void AddWarning(string message)
        {
            warnings.Add(message);
        }
        
        public void AddError(string message)
        {
            errors.Add(message);
        }
        
        public void AddInfo(string message)
        {
            infoMessages.Add(message);
        }
        
        /// <summary>
        /// Generates a formatted summary report string.
        /// </summary>
        public string GenerateSummary()
        {
            // Sections are appended in a fixed order: header, file info, clips, media, then
            // optional markers, effects, simplifications, errors, warnings and info, and finally
            // the status line and tips.
            var sb = new StringBuilder();
            
            // Header
            sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_9AC0F932B9BF"));
            sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_41C92AD39CF4"));
            sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_9AC0F932B9BF"));
            
            // Import info
            sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_12610D51818D", Path.GetFileName(FilePath)));
            sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_35701D0C7D7E", FcpXmlModeSelector.GetLocalizedModeName(Mode)));
            sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_29B0E1DA6D9B", ImportTime));
            sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_068865197D0A", Duration.TotalSeconds));
            sb.AppendLine();
            
            // Clips imported
            int timelineClips = TimelineClipsImported > 0 ? TimelineClipsImported : ClipsImported;
            int skippedEvents = TimelineEventsSkipped > 0 ? TimelineEventsSkipped : ClipsSkipped;

            sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_8428C85170B4")); // Clips:
            sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_34574D93EA69", timelineClips));
            if (skippedEvents > 0)
            {
                sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_E02A961E8F3C", skippedEvents));
            }
            sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_1680FF73D1C0", TracksCreated));
            sb.AppendLine();
            
            // Media files
            sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_F69BF9665462")); // Media files:
            // The imported-assets line appears only when non-zero, while the resolved-files line
            // is always written, even when it is 0.
            if (MediaAssetsImported > 0) sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_385501626C99", MediaAssetsImported));
            sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_19B807FC2ACC", MediaFilesResolved));
            // Fallback: MediaAssetsMissing wins when above zero. The count is passed as both
            // format arguments of the template.
            int missingAssets = MediaAssetsMissing > 0 ? MediaAssetsMissing : MediaFilesMissing;
            if (missingAssets > 0)
            {
                sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_9467EB87769A", missingAssets, missingAssets));
            }
            if (OfflinePlaceholdersCreated > 0)
            {
                sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_EB88BB9A1B8A", OfflinePlaceholdersCreated));
            }
            sb.AppendLine();
            
            // Markers
            if (MarkersImported > 0 || RegionsImported > 0)
            {
                sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_97BB54D88DC5")); // Markers:
                sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_3A66772FDCEB", MarkersImported)); // Timeline markers:
                sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_96F27977515B", RegionsImported)); // Range markers:
                sb.AppendLine();
            }
            
            // Effects
            if (EffectsImported > 0 || EffectsSkipped > 0)
            {
                sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_219D67EC22A2")); // Effects:
                if (EffectsImported > 0)
                {
                    sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_6678C165D719", EffectsImported)); // Matched to Vegas plugins:
                }
                if (EffectsSkipped > 0)
                {
                    sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_D0289A52D216", EffectsSkipped)); // Unsupported (not imported):
                }
                sb.AppendLine();
            }
            
            // Simplifications
            if (SimplificationsApplied > 0)
            {
                sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_69CC06207DC1")); // Simplifications Applied:
                sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_E6ADFE115F31", SimplificationsApplied));
                sb.AppendLine();
            }
            
            // Errors
            if (errors.Count > 0)
            {
                sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_60A66F7A8629", errors.Count)); // Errors (X):
                // At most ten entries are listed. Example: 13 errors list the first ten in
                // insertion order, then the overflow line reports 3 more.
                foreach (var error in errors.Take(10))
                {
                    sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_D8F7A4728089", error));
                }
                if (errors.Count > 10)
                {
                    sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_77C8AADDAEC2", errors.Count - 10)); // "   ... and X more"
                }
                sb.AppendLine();
            }
            
            // Warnings
            if (warnings.Count > 0)
            {
                sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_2BA69E0B0AC8", warnings.Count)); // Warnings (X):
                foreach (var warning in warnings.Take(10))
                {
                    sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_D8F7A4728089", warning));
                }
                if (warnings.Count > 10)
                {
                    sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_8C6E649398FD", warnings.Count - 10)); // "   ... and X more"
                }
                sb.AppendLine();
            }
            
            // Info messages
            if (infoMessages.Count > 0 && infoMessages.Count <= 5)
            {
                sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_5F203BB6115F")); // Information:
                foreach (var info in infoMessages)
                {
                    sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_D8F7A4728089", info));
                }
                sb.AppendLine();
            }
            
            // Uses the same key as the header separator lines, which frames the status line.
            sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_9AC0F932B9BF"));
            
            // Status message
            if (ImportSucceeded)
            {
                if (HasIssues)
                {
                    sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_09F9F7A19C9F")); // Import completed with notes
                }
                else
                {
                    sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_4C923C1EDBEC")); // Import completed successfully!
                }
            }
            else
            {
                sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_7AA78802B8A7"));
            }
            
            // Add recommendations if there are missing media
            sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_9AC0F932B9BF"));
            // Checks the raw counters, not the fallback value, and runs even when the import
            // failed.
            if (MediaFilesMissing > 0 || MediaAssetsMissing > 0 || OfflinePlaceholdersCreated > 0)
            {
                sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_4A4C3BE4A3A3")); // Media Files Tip:
                sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_52BA9E93D630")); // - Check file paths in FCPXML
                sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_25A220711AE3")); // - Ensure all media files are accessible
            }
            
            // Effect tips appear whenever any effect was skipped, independent of the success
            // status above.
            if (EffectsSkipped > 0)
            {
                sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_65528167FAA3"));
                sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_33F6831FE3CF"));
                sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_F7CF848FA855"));
            }
            
            return sb.ToString();
        }
        
        /// <summary>
        /// Picks one of three localized one-liners using the same branching as the status line in
        /// GenerateSummary. The middle case passes clips, skipped and missing counts through the
        /// same fallbacks as the full report.
        /// </summary>
        public string GenerateShortSummary()
        {
            if (ImportSucceeded && !HasIssues)
            {
                int displayClips = TimelineClipsImported > 0 ? TimelineClipsImported : ClipsImported;
                return FcpXmlLocalizedText.Import("Diagnostic_Import_7718FAB193DF", displayClips, TracksCreated);
            }
            else if (ImportSucceeded)
            {
                int displayClips = TimelineClipsImported > 0 ? TimelineClipsImported : ClipsImported;
                int displaySkipped = TimelineEventsSkipped > 0 ? TimelineEventsSkipped : ClipsSkipped;
                int displayMissing = MediaAssetsMissing > 0 ? MediaAssetsMissing : MediaFilesMissing;
                return FcpXmlLocalizedText.Import("Diagnostic_Import_3A19ABA2DE97", displayClips, displaySkipped, displayMissing);
            }
            else
            {
                return FcpXmlLocalizedText.Import("Diagnostic_Import_D399C2970630", errors.Count);
            }
        }
    }
    
    /// <summary>
    /// Holds the shared import context, XML helper and diagnostic sink passed in by the caller;
    /// messages go to the DiagnosticCollector, not to an ImportSummaryReport.
    /// </summary>
    public class CompositorImporter
    {
        private readonly ImportContext context;
        private readonly SafeXmlReader safeXml;
        private readonly DiagnosticCollector diagnostics;
        
        public CompositorImporter(
            ImportContext context,
            SafeXmlReader safeXml,
            DiagnosticCollector diagnostics)
        {
            this.context = context;
            this.safeXml = safeXml;
            this.diagnostics = diagnostics;
        }
        
        /// <summary>
        /// Imports compositor settings from FCPX clip metadata in Vegas mode.
        /// </summary>
        public void ImportCompositor(XmlElement clipElement, VideoEvent videoEvent)
        {
            // Missing input is ignored silently, with no diagnostic.
            if (clipElement == null || videoEvent == null) return;
            
            // Any exception is reported as a warning instead of propagating, so one clip's failure
            // does not stop the caller's import.
            try
            {
                // In any other compatibility mode the method does nothing.
                if (context.Mode == FcpXmlCompatibilityMode.VegasMode)
                {
                    RestoreVegasModeCompositorSettings(clipElement, videoEvent);
                }
            }
            catch (Exception ex)
            {
                diagnostics.AddWarning(
                    FcpXmlLocalizedText.Import("Diagnostic_Import_2256BA9BCE4E", ex.Message),
                    FcpXmlLocalizedText.Import("Diagnostic_Import_DDC8224F402D"));
            }
        }
        
        private void RestoreVegasModeCompositorSettings(XmlElement clipElement, VideoEvent videoEvent)
        {
            // The third argument is a context label for the helper; a missing metadata element
            // simply means nothing to restore.
            var metadataElement = safeXml.SafeSelectSingleNode(clipElement, "metadata", "compositor metadata");
            if (metadataElement == null) return;
            
            // Relative XPath selects the direct md children of the metadata element.
            var mdNodes = metadataElement.SelectNodes("md");
            if (mdNodes == null) return;
            
            foreach (XmlElement md in mdNodes)
            {
                var key = safeXml.SafeGetAttribute(md, "key");
                var value = safeXml.SafeGetAttribute(md, "value");
                
                // Entries missing either attribute are skipped without a diagnostic.
                if (key != null && value != null)
                {
                    try
                    {
                        if (key == "vegas.compositor.trackLevel")
                        {
                            // Parsed through SafeParseFloat, with 1.0f and the key passed as its
                            // other arguments.
                            float level = safeXml.SafeParseFloat(value, 1.0f, key);
                            // The level is set on the whole track, not the event, so every clip
                            // processed on the same track overwrites it and the last one wins. A
                            // track that is not a VideoTrack makes the cast throw, which the catch
                            // below turns into a warning.
                            var videoTrack = (VideoTrack)videoEvent.Track;
                            videoTrack.CompositeLevel = level;
                            diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_BD64B9ECD84A", level));
                        }
                        else if (key.StartsWith("vegas.compositor."))
                        {
                            // Strips the prefix for the message, e.g. "vegas.compositor.blend"
                            // gives "blend"; these keys are only reported, nothing is applied.
                            string subKey = key.Substring("vegas.compositor.".Length);
                            diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_EB5F8C92210F", subKey));
                        }
                    }
                    catch (Exception ex)
                    {
                        // Caught per entry, so one bad value or failed cast does not stop the
                        // remaining md entries from being processed.
                        diagnostics.AddWarning(
                            FcpXmlLocalizedText.Import("Diagnostic_Import_BBB131D30251", key, ex.Message),
                            FcpXmlLocalizedText.Import("Diagnostic_Import_8A65F44DC44D"));
                    }
                }
            }
        }
    }
}
