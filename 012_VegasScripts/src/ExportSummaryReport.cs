/*
 * Builds a one-off summary of a finished FCPXML export and formats it as localized text. A single
 * factory fills every count in one pass from three sources: the written XML document, the
 * diagnostics gathered during export, and a pre-export loss summary. Clip and asset totals come
 * from walking the document. Other totals come from diagnostic codes or from keyword matches on
 * lowercased messages. Derived flags for errors, data loss and warnings then choose a status line,
 * and GenerateSummary lays the counts out in sections, showing the data-loss section only when
 * loss was recorded.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using VegasScripts.FcpX;

namespace VegasScripts
{
    /// <summary>
    /// Every property has a private setter and the constructor is private, so
    /// FromDocumentAndDiagnostics is the only way to get an instance, and its values do not change
    /// afterwards.
    /// </summary>
    public sealed class ExportSummaryReport
    {
        public string OutputPath { get; private set; }
        public FcpXmlCompatibilityMode Mode { get; private set; }
        public bool PostWriteValidationSucceeded { get; private set; }

        public int ClipsExported { get; private set; }
        public int ClipsSkipped { get; private set; }
        public int EffectsSimplified { get; private set; }
        public int MediaMissing { get; private set; }
        public int MediaAssetsReferenced { get; private set; }
        public int TransitionsDowngraded { get; private set; }
        public int GeneratedMediaReplaced { get; private set; }
        public int SimplificationsApplied { get; private set; }

        public int WarningCount { get; private set; }
        public int LossyConversionCount { get; private set; }
        public int ErrorCount { get; private set; }
        public int CriticalCount { get; private set; }

        public int GeneratorsBecomingGaps { get; private set; }
        public int EventEffectsDropped { get; private set; }
        public int TrackEffectsLost { get; private set; }
        public int TransitionsFallingBackToCrossDissolve { get; private set; }
        public int PanCropTransformsNotExported { get; private set; }
        public int NestedStructuresFlattened { get; private set; }

        private ExportSummaryReport()
        {
        }

        /// <summary>
        /// True when the collector reported any lossy conversion or the pre-export summary recorded
        /// any of its six kinds of loss.
        /// </summary>
        public bool HasDataLoss =>
            LossyConversionCount > 0 ||
            GeneratorsBecomingGaps > 0 ||
            EventEffectsDropped > 0 ||
            TrackEffectsLost > 0 ||
            TransitionsFallingBackToCrossDissolve > 0 ||
            PanCropTransformsNotExported > 0 ||
            NestedStructuresFlattened > 0;

        /// <summary>
        /// A failed post-write validation alone counts as an error, even when the collector
        /// reported no errors and no critical diagnostics.
        /// </summary>
        public bool HasErrors => ErrorCount > 0 || CriticalCount > 0 || !PostWriteValidationSucceeded;

        /// <summary>
        /// Includes HasDataLoss, so any data loss also makes this true; GetStatusText depends on
        /// that overlap.
        /// </summary>
        public bool HasWarnings =>
            WarningCount > 0 ||
            ClipsSkipped > 0 ||
            EffectsSimplified > 0 ||
            MediaMissing > 0 ||
            TransitionsDowngraded > 0 ||
            GeneratedMediaReplaced > 0 ||
            SimplificationsApplied > 0 ||
            HasDataLoss;

        /// <summary>
        /// Convenience overload for callers without a pre-export loss summary; it passes null, so
        /// every loss count comes from a default PreExportLossSummary.
        /// </summary>
        public static ExportSummaryReport FromDocumentAndDiagnostics(
            XmlDocument document,
            DiagnosticCollector diagnostics,
            string outputPath,
            FcpXmlCompatibilityMode mode,
            bool postWriteValidationSucceeded)
        {
            return FromDocumentAndDiagnostics(document, diagnostics, outputPath, mode, postWriteValidationSucceeded, null);
        }

        public static ExportSummaryReport FromDocumentAndDiagnostics(
            XmlDocument document,
            DiagnosticCollector diagnostics,
            string outputPath,
            FcpXmlCompatibilityMode mode,
            bool postWriteValidationSucceeded,
            PreExportLossSummary lossSummary)
        {
            // A null collector or loss summary is replaced by a newly built object, so the
            // initializer below can read counts from both without null checks.
            diagnostics = diagnostics ?? new DiagnosticCollector(null);
            lossSummary = lossSummary ?? new PreExportLossSummary();

            return new ExportSummaryReport
            {
                OutputPath = outputPath,
                Mode = mode,
                PostWriteValidationSucceeded = postWriteValidationSucceeded,
                ClipsExported = CountExportedTimelineClips(document),
                ClipsSkipped = CountDiagnostics(diagnostics, IsSkippedClipDiagnostic),
                EffectsSimplified = CountDiagnostics(diagnostics, IsEffectSimplificationDiagnostic),
                MediaMissing = CountDiagnostics(diagnostics, IsMissingMediaDiagnostic),
                MediaAssetsReferenced = CountMediaAssetsReferenced(document),
                TransitionsDowngraded = CountDiagnostics(diagnostics, IsTransitionDowngradeDiagnostic),
                GeneratedMediaReplaced = CountDiagnostics(diagnostics, IsGeneratedMediaReplacementDiagnostic),
                SimplificationsApplied = CountDiagnostics(diagnostics, IsSimplificationDiagnostic),
                WarningCount = diagnostics.WarningCount,
                LossyConversionCount = diagnostics.LossyConversionCount,
                ErrorCount = diagnostics.ErrorCount,
                CriticalCount = diagnostics.CriticalCount,
                GeneratorsBecomingGaps = lossSummary.GeneratorsBecomingGaps,
                EventEffectsDropped = lossSummary.EventEffectsDropped,
                TrackEffectsLost = lossSummary.TrackEffectsLost,
                TransitionsFallingBackToCrossDissolve = lossSummary.TransitionsFallingBackToCrossDissolve,
                PanCropTransformsNotExported = lossSummary.PanCropTransformsNotExported,
                NestedStructuresFlattened = lossSummary.NestedStructuresFlattened
            };
        }

        /// <summary>
        /// Checks run from most to least severe and the first match wins. HasDataLoss implies
        /// HasWarnings, so errors plus data loss must be tested before errors plus warnings. For
        /// example, failed validation plus one generator turned into a gap yields the
        /// errors-and-data-loss status, not the errors-and-warnings one.
        /// </summary>
        public string GetStatusText()
        {
            if (HasErrors && HasDataLoss)
            {
                return FcpXmlLocalizedText.Export("ExportStatusErrorsAndDataLoss");
            }

            if (HasErrors && HasWarnings)
            {
                return FcpXmlLocalizedText.Export("ExportStatusErrorsAndWarnings");
            }

            if (HasErrors)
            {
                return FcpXmlLocalizedText.Export("ExportStatusErrors");
            }

            if (HasDataLoss)
            {
                return FcpXmlLocalizedText.Export("ExportStatusDataLoss");
            }

            if (HasWarnings)
            {
                return FcpXmlLocalizedText.Export("ExportStatusWarnings");
            }

            return FcpXmlLocalizedText.Export("ExportStatusSuccess");
        }

        public string GenerateSummary()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_9AC0F932B9BF"));
            sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_1D891FAC8CF0"));
            sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_9AC0F932B9BF"));
            // Only the file name is shown, not the folder; an empty or null path prints the
            // literal "(not written)".
            sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_12610D51818D", string.IsNullOrEmpty(OutputPath) ? "(not written)" : Path.GetFileName(OutputPath)));
            sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_35701D0C7D7E", FcpXmlModeSelector.GetLocalizedModeName(Mode)));
            sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_71491BF0AF96", PostWriteValidationSucceeded ? "passed" : "failed"));
            sb.AppendLine();

            sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_8428C85170B4"));
            sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_CEC18C741596", ClipsExported));
            sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_7ACED3D81B2F", ClipsSkipped));
            sb.AppendLine();

            // The section appears only when HasDataLoss is true, and each line inside it appears
            // only when its count is above zero. LossyConversionCount can switch the section on
            // without adding a line here, because it is printed in the totals block further down.
            if (HasDataLoss)
            {
                sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_C524D1AE6C3C"));

                if (GeneratorsBecomingGaps > 0)
                    sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_4B697A797E01", GeneratorsBecomingGaps));

                if (EventEffectsDropped > 0)
                    sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_C29753D59355", EventEffectsDropped));

                if (TrackEffectsLost > 0)
                    sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_3F2A07A0B9FF", TrackEffectsLost));

                if (TransitionsFallingBackToCrossDissolve > 0)
                    sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_0855923AB59D", TransitionsFallingBackToCrossDissolve));

                if (PanCropTransformsNotExported > 0)
                    sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_F68B4BE241A2", PanCropTransformsNotExported));

                if (NestedStructuresFlattened > 0)
                    sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_4ECE4094352E", NestedStructuresFlattened));

                sb.AppendLine();
            }

            sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_69CC06207DC1"));
            sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_AC4DA6AB8912", EffectsSimplified));
            sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_84B12C41988F", TransitionsDowngraded));
            sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_6181622F4B5A", GeneratedMediaReplaced));
            sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_F69BDE0C975C", SimplificationsApplied));
            sb.AppendLine();

            sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_F69BF9665462"));
            sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_B880BA6836F1", MediaAssetsReferenced));
            sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_8EB43656F164", MediaMissing));
            sb.AppendLine();

            sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_07934139870B"));
            sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_EE4CC3CEA7F5", WarningCount));
            sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_0EB825C47B28", LossyConversionCount));
            sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_7E7A8DAE60E5", ErrorCount));
            sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_CF9D370E0D93", CriticalCount));
            sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_9AC0F932B9BF"));
            // The status line reuses GetStatusText, so the summary and any other caller of that
            // method show the same verdict.
            sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_5DABACA921C8", GetStatusText()));
            sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_9AC0F932B9BF"));

            return sb.ToString();
        }

        /// <summary>
        /// Only the first node matching this absolute path is examined, so clips in any later
        /// project or sequence are not counted. A missing document or spine gives 0.
        /// </summary>
        private static int CountExportedTimelineClips(XmlDocument document)
        {
            if (document == null)
                return 0;

            XmlNode spine = document.SelectSingleNode("/fcpxml/library/event/project/sequence/spine");
            if (spine == null)
                return 0;

            int count = 0;
            CountTimelineClipElements(spine, ref count);
            return count;
        }

        /// <summary>
        /// Recurses into every element, so clips nested inside other clips are counted too. For
        /// example, an asset-clip with ref="r2" holding an audio with ref="r3" adds 2. Text and
        /// comment nodes are skipped.
        /// </summary>
        private static void CountTimelineClipElements(XmlNode node, ref int count)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                if (!(child is XmlElement element))
                    continue;

                // The element must have one of the listed clip names and also carry a ref
                // attribute; gaps and clip-named elements without ref do not count.
                if (IsTimelineClipElement(element) && element.HasAttribute("ref"))
                {
                    count++;
                }

                CountTimelineClipElements(element, ref count);
            }
        }

        private static bool IsTimelineClipElement(XmlElement element)
        {
            string name = element.Name;
            return name == "clip" || name == "asset-clip" || name == "video" || name == "audio" || name == "ref-clip";
        }

        /// <summary>
        /// Counts every asset declared under resources, whether or not a timeline clip points at
        /// it.
        /// </summary>
        private static int CountMediaAssetsReferenced(XmlDocument document)
        {
            if (document == null)
                return 0;

            XmlNodeList assetNodes = document.SelectNodes("/fcpxml/resources/asset");
            return assetNodes == null ? 0 : assetNodes.Count;
        }

        /// <summary>
        /// Each predicate is checked against every diagnostic independently, so one diagnostic can
        /// add to several totals.
        /// </summary>
        private static int CountDiagnostics(DiagnosticCollector diagnostics, Func<Diagnostic, bool> predicate)
        {
            return diagnostics.AllDiagnostics.Count(predicate);
        }

        /// <summary>
        /// Needs both a skip word and either "event" or "clip" in the lowercased message. For
        /// example, "Clip 'Intro' skipped: unsupported" becomes "clip 'intro' skipped: unsupported"
        /// and matches on "skipped" plus "clip".
        /// </summary>
        private static bool IsSkippedClipDiagnostic(Diagnostic diagnostic)
        {
            string message = GetMessage(diagnostic);
            return (message.Contains("skipped") || message.Contains("will be skipped") || message.Contains("skipping")) &&
                   (message.Contains("event") || message.Contains("clip"));
        }

        /// <summary>
        /// Matches on either of two codes or on message wording alone, so a diagnostic with another
        /// code still counts if its text mentions an effect or generator together with a simplify,
        /// omit, skip or fallback word.
        /// </summary>
        private static bool IsEffectSimplificationDiagnostic(Diagnostic diagnostic)
        {
            string message = GetMessage(diagnostic);
            return diagnostic.Code == DiagnosticCode.EffectSimplified ||
                   diagnostic.Code == DiagnosticCode.EffectSkipped ||
                   ((message.Contains("effect") || message.Contains("generator")) &&
                    (message.Contains("simplified") || message.Contains("omitted") || message.Contains("skipped") || message.Contains("fallback")));
        }

        /// <summary>
        /// Either of the two media codes is enough; otherwise one of four fixed phrases must appear
        /// in the lowercased message.
        /// </summary>
        private static bool IsMissingMediaDiagnostic(Diagnostic diagnostic)
        {
            string message = GetMessage(diagnostic);
            return diagnostic.Code == DiagnosticCode.MediaNotFound ||
                   diagnostic.Code == DiagnosticCode.MediaOffline ||
                   message.Contains("missing media") ||
                   message.Contains("media not found") ||
                   message.Contains("source file not found") ||
                   message.Contains("offline media");
        }

        /// <summary>
        /// Decided only by message text. "Transition fell back to cross dissolve" matches on
        /// "transition" plus "cross dissolve".
        /// </summary>
        private static bool IsTransitionDowngradeDiagnostic(Diagnostic diagnostic)
        {
            string message = GetMessage(diagnostic);
            return message.Contains("transition") &&
                   (message.Contains("fallback") || message.Contains("cross dissolve") || message.Contains("simplified") || message.Contains("downgraded"));
        }

        private static bool IsGeneratedMediaReplacementDiagnostic(Diagnostic diagnostic)
        {
            string message = GetMessage(diagnostic);
            return message.Contains("generated media") &&
                   (message.Contains("timing-preserving gap") || message.Contains("placeholder") || message.Contains("replaced"));
        }

        /// <summary>
        /// A superset of the effect, transition and generated-media checks plus its own code. A
        /// transition downgrade is therefore counted both in TransitionsDowngraded and in
        /// SimplificationsApplied.
        /// </summary>
        private static bool IsSimplificationDiagnostic(Diagnostic diagnostic)
        {
            return diagnostic.Code == DiagnosticCode.SimplificationApplied ||
                   IsEffectSimplificationDiagnostic(diagnostic) ||
                   IsTransitionDowngradeDiagnostic(diagnostic) ||
                   IsGeneratedMediaReplacementDiagnostic(diagnostic);
        }

        /// <summary>
        /// A null diagnostic or message becomes an empty string, which matches no keyword.
        /// Lowercasing with the invariant culture lets the lowercase keywords above match whatever
        /// casing the message uses.
        /// </summary>
        private static string GetMessage(Diagnostic diagnostic)
        {
            return (diagnostic?.Message ?? string.Empty).ToLowerInvariant();
        }
    }
}
