/*
 * Reads attributes, XPath results and numeric or boolean text from imported XML without throwing.
 * A null node, an invalid XPath or unparsable text adds a warning to the shared
 * DiagnosticCollector, with the caller's context string as its second argument, and yields null or
 * the caller's default. Empty or whitespace-only text passed to the parse methods returns the
 * default without any warning.
 */
using System;
using System.Globalization;
using System.Xml;
using VegasScripts;

namespace VegasScripts.FcpX
{
    public class SafeXmlReader
    {
        private readonly DiagnosticCollector diagnostics;

        public SafeXmlReader(DiagnosticCollector diagnostics)
        {
            this.diagnostics = diagnostics;
        }

        /// <summary>
        /// Returns defaultValue without a diagnostic for a null element or a missing attribute. An
        /// attribute that is present but empty yields an empty string, not the default.
        /// </summary>
        public string SafeGetAttribute(XmlElement element, string attributeName, string defaultValue = null)
        {
            if (element == null)
            {
                return defaultValue;
            }

            if (!element.HasAttribute(attributeName))
            {
                return defaultValue;
            }

            return element.Attributes[attributeName].InnerText;
        }

        /// <summary>
        /// Returns null quietly when nothing matches. A match that is not an element, such as an
        /// attribute selected by the XPath, fails the cast and is reported like an invalid XPath.
        /// </summary>
        public XmlElement SafeSelectSingleNode(XmlNode node, string xpath, string context)
        {
            if (node == null)
            {
                diagnostics.AddWarning(FcpXmlLocalizedText.Import(
                    "Diagnostic_Import_6E8FC65FA3DB"), context, null, DiagnosticCode.Success);
                return null;
            }

            try
            {
                return (XmlElement)node.SelectSingleNode(xpath);
            }
            catch (Exception)
            {
                diagnostics.AddWarning(FcpXmlLocalizedText.Import(
                    "Diagnostic_Import_C41D2D70E741",
                    xpath), context, null, DiagnosticCode.Success);
                return null;
            }
        }

        /// <summary>
        /// Callers must handle two outcomes: null after a warning for a null node or a bad XPath,
        /// and an empty list when the XPath matches nothing.
        /// </summary>
        public XmlNodeList SafeSelectNodes(XmlNode node, string xpath, string context)
        {
            if (node == null)
            {
                diagnostics.AddWarning(FcpXmlLocalizedText.Import(
                    "Diagnostic_Import_6E8FC65FA3DB"), context, null, DiagnosticCode.Success);
                return null;
            }

            try
            {
                return node.SelectNodes(xpath);
            }
            catch (Exception)
            {
                diagnostics.AddWarning(FcpXmlLocalizedText.Import(
                    "Diagnostic_Import_C41D2D70E741",
                    xpath), context, null, DiagnosticCode.Success);
                return null;
            }
        }

        /// <summary>
        /// int.TryParse accepts whitespace around the digits. A value like 12.5 or 3000000000 fails
        /// and returns the default with a warning.
        /// </summary>
        public int SafeParseInt(string value, int defaultValue, string context)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return defaultValue;
            }

            int result;
            if (int.TryParse(value, out result))
            {
                return result;
            }

            diagnostics.AddWarning(FcpXmlLocalizedText.Import(
                "Diagnostic_Import_F70946BCC23E",
                value, defaultValue), context, null, DiagnosticCode.Success);
            return defaultValue;
        }

        /// <summary>
        /// NumberStyles.Float with the invariant culture accepts a sign, a dot decimal and an
        /// exponent such as 1e3, but no thousands separator, so 1,000 falls back to the default.
        /// </summary>
        public double SafeParseDouble(string value, double defaultValue, string context)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return defaultValue;
            }

            double result;
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
            {
                return result;
            }

            diagnostics.AddWarning(FcpXmlLocalizedText.Import(
                "Diagnostic_Import_04A49F2729DD",
                value, defaultValue), context, null, DiagnosticCode.Success);
            return defaultValue;
        }

        /// <summary>
        /// NumberStyles.Any, unlike SafeParseDouble, also accepts thousands separators, so 1,000
        /// parses as 1000.
        /// </summary>
        public float SafeParseFloat(string value, float defaultValue, string context)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return defaultValue;
            }

            float result;
            if (float.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out result))
            {
                return result;
            }

            diagnostics.AddWarning(FcpXmlLocalizedText.Import(
                "Diagnostic_Import_62DB7F744098",
                value, defaultValue), context, null, DiagnosticCode.Success);
            return defaultValue;
        }

        public bool SafeParseBool(string value, bool defaultValue, string context)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return defaultValue;
            }

            // The text is trimmed and lower-cased first, so TRUE or a padded 0 parse. Values like
            // yes or on fall back to the default, with a warning that shows the lowered text.
            value = value.Trim().ToLowerInvariant();
            if (value == "1" || value == "true")
            {
                return true;
            }
            if (value == "0" || value == "false")
            {
                return false;
            }

            diagnostics.AddWarning(FcpXmlLocalizedText.Import(
                "Diagnostic_Import_83021813461F",
                value, defaultValue), context, null, DiagnosticCode.Success);
            return defaultValue;
        }

        /// <summary>
        /// NumberStyles.Integer rejects a negative value such as -1, and anything above the uint
        /// range also fails; both return the default with a warning.
        /// </summary>
        public uint SafeParseUInt(string value, uint defaultValue, string context)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return defaultValue;
            }

            uint result;
            if (uint.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
            {
                return result;
            }

            diagnostics.AddWarning(FcpXmlLocalizedText.Import(
                "Diagnostic_Import_8A4CDCD04374",
                value, defaultValue), context, null, DiagnosticCode.Success);
            return defaultValue;
        }
    }
}
