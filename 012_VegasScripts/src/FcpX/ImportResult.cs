/*
 * Carries the success flag and import counts; GetSummary passes the localized status word and the
 * three counts into one template, leaving Diagnostics out of the text.
 */
namespace VegasScripts.FcpX
{
    /// <summary>
    /// Result of FCPXML import operation
    /// </summary>
    public class ImportResult
    {
        public bool Success { get; set; }
        public int ImportedClipsCount { get; set; }
        public int SkippedClipsCount { get; set; }
        public int ImportedTracksCount { get; set; }
        public DiagnosticCollector Diagnostics { get; set; }

        public string GetSummary()
        {
            return FcpXmlLocalizedText.Import(
                "Diagnostic_Import_AF00749987A7",
                FcpXmlLocalizedText.Import(Success ? "ImportStatusSucceeded" : "ImportStatusFailed"),
                ImportedClipsCount,
                SkippedClipsCount,
                ImportedTracksCount
            );
        }
    }
}
