/*
 * Guesses which compatibility mode produced an FCPXML file so import can reuse it, then turns that
 * guess into a suggested mode and a user message. DetectExportMode first reads an explicit mode
 * stamp from the metadata, checking the schema version only when the stamp parses. It then falls
 * back to spotting assets with generated VEGAS sources, and otherwise returns null.
 * GetRecommendedModeMessage and SuggestImportMode take that nullable result, where null means
 * undetected.
 */
using System;
using System.Xml;

namespace VegasScripts.FcpX
{
    /// <summary>
    /// Detects the export mode from an FCPXML file for better round-trip compatibility
    /// </summary>
    public class ExportModeDetector
    {
        public static FcpXmlCompatibilityMode? DetectExportMode(string fcpxmlPath)
        {
            // Same detection without a collector, so stamp problems and load failures are not
            // reported.
            return DetectExportMode(fcpxmlPath, null);
        }

        public static FcpXmlCompatibilityMode? DetectExportMode(string fcpxmlPath, DiagnosticCollector diagnostics)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // Loads the whole file; a missing file or malformed XML lands in the catch below
                // and yields null.
                doc.Load(fcpxmlPath);

                XmlNode metadataNode = doc.SelectSingleNode("//metadata/md[@key='vegas.export.mode']");
                if (metadataNode != null)
                {
                    XmlAttribute valueAttr = metadataNode.Attributes["value"];
                    if (valueAttr != null)
                    {
                        // This Enum.TryParse overload is case-sensitive, so the stamp must spell
                        // the enum member name exactly.
                        if (Enum.TryParse<FcpXmlCompatibilityMode>(valueAttr.Value, out FcpXmlCompatibilityMode mode))
                        {
                            WarnIfSchemaVersionMissingOrUnsupported(doc, diagnostics);
                            return mode;
                        }

                        // An unrecognized stamp is reported but not fatal; control falls through
                        // to the asset check below.
                        diagnostics?.AddWarning(
                            "FCPXML contains an unsupported VEGAS export mode stamp: " + valueAttr.Value,
                            fcpxmlPath,
                            "Importing with the selected/default mode.",
                            DiagnosticCode.Success
                        );
                    }
                }

                XmlNodeList assetNodes = doc.SelectNodes("//asset[starts-with(@src, 'vegas://generated/') or media-rep[starts-with(@src, 'vegas://generated/')]]");
                if (assetNodes != null && assetNodes.Count > 0)
                {
                    return FcpXmlCompatibilityMode.VegasMode;
                }

                // With no usable stamp and no generated asset, the caller keeps its own mode
                // choice.
                return null;
            }
            catch (Exception ex)
            {
                diagnostics?.AddWarning(
                    "Could not auto-detect FCPXML export mode: " + ex.Message,
                    fcpxmlPath,
                    "Importing with the selected/default mode.",
                    DiagnosticCode.Success
                );
                return null;
            }
        }

        /// <summary>
        /// Checks the current schema key first and the older key only when the current one is
        /// missing or empty; without a collector it does nothing.
        /// </summary>
        private static void WarnIfSchemaVersionMissingOrUnsupported(XmlDocument doc, DiagnosticCollector diagnostics)
        {
            if (diagnostics == null)
            {
                return;
            }

            XmlNode schemaVersionNode = doc.SelectSingleNode("//metadata/md[@key='vegas.metadata.schemaVersion']");
            string schemaVersion = schemaVersionNode != null ? schemaVersionNode.Attributes?["value"]?.Value : null;
            if (!string.IsNullOrEmpty(schemaVersion))
            {
                // The current key must equal "1.0"; a value of "2.0", for example, warns with both
                // versions, while a match returns silently.
                if (!schemaVersion.Equals("1.0", StringComparison.OrdinalIgnoreCase))
                {
                    diagnostics.AddWarning(
                        FcpXmlLocalizedText.Import("Diagnostic_Import_1BBC3BD2A0EC", schemaVersion, "1.0"),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_90742C243843"),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_BDFE95EBFEFF"),
                        DiagnosticCode.Success
                    );
                }
                return;
            }

            // Older exports stored the schema version under the export metadata key.
            XmlNode legacySchemaNode = doc.SelectSingleNode("//metadata/md[@key='vegas.export.schemaVersion']");
            string legacySchemaVersion = legacySchemaNode != null ? legacySchemaNode.Attributes?["value"]?.Value : null;
            if (string.IsNullOrEmpty(legacySchemaVersion))
            {
                // Neither key has a value, so a missing-version warning is raised instead of a
                // mismatch.
                diagnostics.AddWarning(
                    FcpXmlLocalizedText.Import("Diagnostic_Import_14522AE5F48B"),
                    FcpXmlLocalizedText.Import("Diagnostic_Import_90742C243843"),
                    FcpXmlLocalizedText.Import("Diagnostic_Import_E7FC639544DC"),
                    DiagnosticCode.Success
                );
                return;
            }

            // The legacy key is compared with "1", not "1.0", so a legacy value of "1.0" still
            // warns.
            if (!legacySchemaVersion.Equals("1", StringComparison.OrdinalIgnoreCase))
            {
                diagnostics.AddWarning(
                    FcpXmlLocalizedText.Import("Diagnostic_Import_C69623826423", legacySchemaVersion, "1"),
                    FcpXmlLocalizedText.Import("Diagnostic_Import_90742C243843"),
                    FcpXmlLocalizedText.Import("Diagnostic_Import_BDFE95EBFEFF"),
                    DiagnosticCode.Success
                );
            }
        }

        public static string GetRecommendedModeMessage(FcpXmlCompatibilityMode? detectedMode, FcpXmlCompatibilityMode requestedMode)
        {
            // Three outcomes: nothing detected suggests the requested mode, a match confirms it,
            // and a mismatch names the detected mode twice, once as found and once as the
            // recommendation.
            if (!detectedMode.HasValue)
            {
                // No mode detected - suggest requested mode
                return FcpXmlLocalizedText.Import("Diagnostic_Import_530A0710D9F3", FcpXmlModeSelector.GetLocalizedModeName(requestedMode));
            }

            if (detectedMode.Value == requestedMode)
            {
                // Match - great!
                return FcpXmlLocalizedText.Import("Diagnostic_Import_BCDDCB19B426", FcpXmlModeSelector.GetLocalizedModeName(detectedMode.Value));
            }

            // Mismatch - suggest using detected mode
            return FcpXmlLocalizedText.Import("Diagnostic_Import_C2B7E1483BC3", FcpXmlModeSelector.GetLocalizedModeName(detectedMode.Value), FcpXmlModeSelector.GetLocalizedModeName(requestedMode), FcpXmlModeSelector.GetLocalizedModeName(detectedMode.Value));
        }

        /// <summary>
        /// Only a detected VegasMode is carried over; null and every other detected mode, Strict
        /// included, resolve to Balanced.
        /// </summary>
        public static FcpXmlCompatibilityMode SuggestImportMode(FcpXmlCompatibilityMode? detectedMode)
        {
            // If we detected VEGAS mode, use it for round-trip
            if (detectedMode == FcpXmlCompatibilityMode.VegasMode)
            {
                return FcpXmlCompatibilityMode.VegasMode;
            }

            // Otherwise, use balanced as a safe default
            return FcpXmlCompatibilityMode.Balanced;
        }
    }
}
