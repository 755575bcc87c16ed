/*
 * Rebuilds track-level audio or video effects from key/value metadata stored under a sequence
 * element, but only in VEGAS compatibility mode. ImportTrackEffects reads the md entries whose
 * keys start with vegas.track.N.effect., groups them per effect index and hands each group, in
 * ascending index order, to ImportSingleTrackEffect. That method resolves a plug-in through
 * FindEffectPlugin, adds the effect to the track and sets bypass. For OFX effects,
 * RestoreOFXParameters applies either a static value or keyframes to each param.* entry. Problems
 * are logged through the shared DiagnosticCollector, and each stage has its own try/catch, so one
 * bad effect or parameter does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using CalsaVel.Vegas;
using VegasScripts.FcpX;

namespace VegasScripts.Import.FcpX
{
    /// <summary>
    /// 轨道级效果导入器
    /// 职责：
    /// 1. 从 sequence 的 metadata 字段读取 effect 属性
    /// 2. 为指定的 Track 恢复效果
    /// </summary>
    public class TrackEffectImporter
    {
        /// <summary>
        /// The import context is read only for its Mode; the XML reader is used for metadata
        /// lookups; the diagnostics collector receives every info and warning; the Vegas instance
        /// supplies the plug-in lists.
        /// </summary>
        private readonly ImportContext context;
        private readonly SafeXmlReader safeXml;
        private readonly DiagnosticCollector diagnostics;
        private readonly Vegas vegas;

        /// <summary>
        /// The dependencies are stored as given, with no null checks. A null vegas makes
        /// FindEffectPlugin return null, so every effect is then reported as a missing plug-in
        /// rather than raising an error.
        /// </summary>
        public TrackEffectImporter(
            ImportContext context,
            SafeXmlReader safeXml,
            DiagnosticCollector diagnostics,
            Vegas vegas)
        {
            this.context = context;
            this.safeXml = safeXml;
            this.diagnostics = diagnostics;
            this.vegas = vegas;
        }

        /// <summary>
        /// 导入轨道效果
        /// </summary>
        /// <param name="sequenceElement">sequence 元素（包含 metadata）</param>
        /// <param name="track">VEGAS 轨道</param>
        /// <param name="trackIndex">轨道索引</param>
        public void ImportTrackEffects(XmlElement sequenceElement, CalsaVel.Vegas.Track track, int trackIndex)
        {
            // Null inputs and any mode other than VegasMode return silently, without adding a
            // diagnostic.
            if (sequenceElement == null || track == null)
            {
                return;
            }

            if (context.Mode != FcpXmlCompatibilityMode.VegasMode)
            {
                return;
            }

            try
            {
                // A sequence with no metadata child, or no md entries under it, simply produces no
                // effects.
                var metadata = safeXml.SafeSelectSingleNode(sequenceElement, "metadata", "sequence metadata");
                if (metadata == null)
                {
                    return;
                }

                var metadataElements = metadata.SelectNodes("md");
                if (metadataElements == null)
                {
                    return;
                }

                // Collect all effect metadata by [effectIndex][property] = value
                var effectMetadata = new Dictionary<int, Dictionary<string, string>>();
                // The trailing dot keeps tracks apart. For trackIndex 1 the prefix is
                // vegas.track.1.effect., so a key for track 10
                // (vegas.track.10.effect.0.pluginName) does not match.
                string prefix = $"vegas.track.{trackIndex}.effect.";
                
                foreach (XmlElement mdElement in metadataElements)
                {
                    // A missing value attribute is stored as null. Later steps treat a null
                    // pluginName as a missing plug-in and skip null parameter values.
                    string key = safeXml.SafeGetAttribute(mdElement, "key", null);
                    string value = safeXml.SafeGetAttribute(mdElement, "value", null);
                    
                    if (key == null || !key.StartsWith(prefix))
                    {
                        continue;
                    }

                    // Parse: vegas.track.0.effect.0.pluginName → index=0, property=pluginName
                    string remainder = key.Substring(prefix.Length);
                    // The split is limited to two pieces so the property keeps its own dots. For
                    // example, 0.param.Blur.keyTimes becomes index "0" and property
                    // "param.Blur.keyTimes".
                    var parts = remainder.Split(new[] { '.' }, 2); // Split into index and property
                    
                    // Keys with no property part or a non-numeric index are skipped. int.TryParse
                    // also accepts a negative index, which then sorts first.
                    if (parts.Length < 2 || !int.TryParse(parts[0], out int effectIndex))
                    {
                        continue;
                    }

                    string propertyKey = parts[1];
                    
                    if (!effectMetadata.ContainsKey(effectIndex))
                    {
                        effectMetadata[effectIndex] = new Dictionary<string, string>();
                    }
                    // If the same key appears twice, the later md element's value overwrites the
                    // earlier one.
                    effectMetadata[effectIndex][propertyKey] = value;
                }

                // Import effects in order
                var sortedIndices = new List<int>(effectMetadata.Keys);
                // The indices are sorted as integers, so effects are added to the track as 0, 2,
                // 10, not in string order or document order.
                sortedIndices.Sort();

                foreach (int effectIndex in sortedIndices)
                {
                    try
                    {
                        // Each effect runs inside its own try, so an exception from one effect
                        // becomes a warning and the loop continues with the next index.
                        ImportSingleTrackEffect(track, effectIndex, effectMetadata[effectIndex]);
                    }
                    catch (Exception ex)
                    {
                        diagnostics.AddWarning(
                            FcpXmlLocalizedText.Import("Diagnostic_Import_7FFF9D0156E3", effectIndex, ex.Message),
                            FcpXmlLocalizedText.Import("Diagnostic_Import_9ACBC1A0CAD3"),
                            null,
                            DiagnosticCode.Success);
                    }
                }

                // The reported total is the track's whole effect count, which includes any effects
                // already on the track before this call, not only the ones added here.
                if (track.Effects.Count > 0)
                {
                    diagnostics.AddInfo(
                        FcpXmlLocalizedText.Import("Diagnostic_Import_5F0A7F5E8BE1", track.Effects.Count, trackIndex),
                        null,
                        null,
                        DiagnosticCode.Success);
                }
            }
            catch (Exception ex)
            {
                // This outer catch turns any failure during metadata lookup or key parsing into a
                // single warning, so the caller never sees the exception.
                diagnostics.AddWarning(
                    FcpXmlLocalizedText.Import("Diagnostic_Import_89EFD2A80570", ex.Message),
                    FcpXmlLocalizedText.Import("Diagnostic_Import_F2DC8CD03A38"),
                    null,
                    DiagnosticCode.Success);
            }
        }

        /// <summary>
        /// 导入单个轨道效果
        /// </summary>
        private void ImportSingleTrackEffect(
            CalsaVel.Vegas.Track track,
            int effectIndex,
            Dictionary<string, string> properties)
        {
            // Without a pluginName entry there is nothing to search by, so the effect is skipped
            // with a warning, even if it has a uniqueId.
            if (!properties.ContainsKey("pluginName"))
            {
                diagnostics.AddWarning(
                    FcpXmlLocalizedText.Import("Diagnostic_Import_FBC2FD14219D", effectIndex),
                    FcpXmlLocalizedText.Import("Diagnostic_Import_9ACBC1A0CAD3"),
                    null,
                    DiagnosticCode.Success);
                return;
            }

            string pluginName = properties["pluginName"];
            string uniqueId = properties.ContainsKey("uniqueId") ? properties["uniqueId"] : null;
            // Both flags count as true only for the exact string "1". Any other value, including
            // "true", reads as false.
            bool isOFX = properties.ContainsKey("isOFX") && properties["isOFX"] == "1";
            bool isBypassed = properties.ContainsKey("bypass") && properties["bypass"] == "1";

            // Find plugin
            PlugInNode plugin = FindEffectPlugin(pluginName, uniqueId, track.IsVideo());
            if (plugin == null)
            {
                diagnostics.AddWarning(
                    FcpXmlLocalizedText.Import("Diagnostic_Import_A426926EDC06", pluginName),
                    FcpXmlLocalizedText.Import("Diagnostic_Import_9ACBC1A0CAD3"),
                    FcpXmlLocalizedText.Import("Diagnostic_Import_C2E8255E1809", pluginName),
                    DiagnosticCode.Success);
                return;
            }

            try
            {
                // Create effect
                var effect = new CalsaVel.Vegas.Effect(plugin);
                // The effect is attached before bypass and parameters are set. If a later step
                // throws, the catch below logs it and the effect stays on the track.
                track.Effects.Add(effect);
                
                // Apply bypass state
                effect.Bypass = isBypassed;
                
                // Restore parameters
                if (isOFX && effect.IsOFX && effect.OFXEffect != null)
                {
                    RestoreOFXParameters(effect.OFXEffect, effectIndex, properties);
                }

                diagnostics.AddInfo(
                    FcpXmlLocalizedText.Import("Diagnostic_Import_DFFDF5B63C1B", pluginName, effectIndex),
                    null,
                    null,
                    DiagnosticCode.Success);
            }
            catch (Exception ex)
            {
                diagnostics.AddWarning(
                    FcpXmlLocalizedText.Import("Diagnostic_Import_9EFDD12E4872", pluginName, ex.Message),
                    FcpXmlLocalizedText.Import("Diagnostic_Import_032F0A7F2542"),
                    null,
                    DiagnosticCode.Success);
            }
        }

        /// <summary>
        /// Find plugin by name and optionally unique ID
        /// </summary>
        private PlugInNode FindEffectPlugin(string name, string uniqueId, bool isVideo)
        {
            // A matching unique ID takes priority over the name. If no plug-in has that ID, the
            // search falls back to the name, so a renamed plug-in can still be found by ID and a
            // missing ID can still be found by name.
            if (vegas == null)
            {
                return null;
            }

            // Both loops walk the nodes yielded by enumerating this list, and the first match
            // wins.
            PlugInNode plugins = isVideo ? vegas.VideoFX : vegas.AudioFX;

            // First try by unique ID
            if (!string.IsNullOrEmpty(uniqueId))
            {
                foreach (PlugInNode plugin in plugins)
                {
                    // The unique ID comparison is exact and case-sensitive, while the name
                    // comparison below ignores case.
                    if (plugin.UniqueID == uniqueId)
                    {
                        return plugin;
                    }
                }
            }

            // Fallback to name
            if (!string.IsNullOrEmpty(name))
            {
                foreach (PlugInNode plugin in plugins)
                {
                    if (plugin.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        return plugin;
                    }
                }
            }

            // Null here tells the caller to log a missing-plugin warning.
            return null;
        }

        /// <summary>
        /// Restore OFX effect parameters
        /// </summary>
        private void RestoreOFXParameters(OFXEffect ofxEffect, int effectIndex, Dictionary<string, string> properties)
        {
            // Iterate through effect properties to find parameter values
            foreach (var kvp in properties)
            {
                // Only keys beginning with param. are considered. Keys such as pluginName,
                // uniqueId, isOFX and bypass share the same dictionary and are ignored here.
                string key = kvp.Key;
                string value = kvp.Value;

                // Check if this is a parameter (start with "param.")
                if (key.StartsWith("param."))
                {
                    string paramName = key.Substring("param.".Length);
                    
                    // Skip keyframe description keys
                    if (paramName.EndsWith(".animated") || paramName.EndsWith(".keyTimes") || paramName.EndsWith(".keyValues"))
                    {
                        continue;
                    }

                    try
                    {
                        OFXParameter param = ofxEffect.FindParameterByName(paramName);
                        // Even an animated parameter needs its plain param.<name> entry to be
                        // non-null to be restored at all. A name the effect does not expose is
                        // skipped without a diagnostic.
                        if (param != null && value != null)
                        {
                            // Keyframes replace the static value when both keyTimes and keyValues
                            // are present and non-empty. The .animated flag itself is never
                            // consulted.
                            if (TryGetAnimatedParameterAttributes(properties, paramName, out string keyTimes, out string keyValues))
                            {
                                SetOFXParameterKeyframes(param, keyTimes, keyValues);
                                diagnostics.AddInfo(
                                    FcpXmlLocalizedText.Import("Diagnostic_Import_57A74F837695", paramName),
                                    null,
                                    null,
                                    DiagnosticCode.Success);
                            }
                            else
                            {
                                SetOFXParameterValue(param, value);
                                diagnostics.AddInfo(
                                    FcpXmlLocalizedText.Import("Diagnostic_Import_60FE31985A6E", paramName),
                                    null,
                                    null,
                                    DiagnosticCode.Success);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one parameter is logged and the loop moves on to the
                        // remaining entries.
                        diagnostics.AddWarning(
                            FcpXmlLocalizedText.Import("Diagnostic_Import_918866CC41AB", paramName, ex.Message),
                            FcpXmlLocalizedText.Import("Diagnostic_Import_7F3B19B291A5"),
                            null,
                            DiagnosticCode.Success);
                    }
                }
            }
        }

        /// <summary>
        /// Succeeds only when both param.&lt;name&gt;.keyTimes and param.&lt;name&gt;.keyValues
        /// exist and are non-empty. If only one is present, the outputs stay null and false is
        /// returned, so the caller sets the static value instead.
        /// </summary>
        private static bool TryGetAnimatedParameterAttributes(
            Dictionary<string, string> properties,
            string paramName,
            out string keyTimes,
            out string keyValues)
        {
            keyTimes = null;
            keyValues = null;

            if (properties == null || string.IsNullOrEmpty(paramName))
            {
                return false;
            }

            if (!properties.TryGetValue($"param.{paramName}.keyTimes", out string foundKeyTimes) ||
                !properties.TryGetValue($"param.{paramName}.keyValues", out string foundKeyValues) ||
                string.IsNullOrEmpty(foundKeyTimes) ||
                string.IsNullOrEmpty(foundKeyValues))
            {
                return false;
            }

            keyTimes = foundKeyTimes;
            keyValues = foundKeyValues;
            return true;
        }

        /// <summary>
        /// Set OFX parameter value from string
        /// </summary>
        private void SetOFXParameterValue(OFXParameter param, string valueString)
        {
            // An empty or null string leaves the parameter unchanged.
            if (string.IsNullOrEmpty(valueString))
            {
                return;
            }

            try
            {
                // Try double parameter
                if (param is OFXDoubleParameter doubleParam)
                {
                    doubleParam.Value = ParseDoubleValue(valueString);
                    return;
                }

                // Try Double2D
                if (param is OFXDouble2DParameter double2DParam)
                {
                    // Components are separated by single spaces and empty entries are not removed.
                    // So "0.5  1" splits into "0.5", "" and "1", and y becomes 0.0 because
                    // ParseDoubleValue maps empty text to zero. Too few parts leave the value
                    // unchanged.
                    var parts = valueString.Split(' ');
                    if (parts.Length >= 2)
                    {
                        double x = ParseDoubleValue(parts[0]);
                        double y = ParseDoubleValue(parts[1]);
                        double2DParam.Value = new OFXDouble2D { X = x, Y = y };
                    }
                    return;
                }

                // Try Double3D
                if (param is OFXDouble3DParameter double3DParam)
                {
                    var parts = valueString.Split(' ');
                    if (parts.Length >= 3)
                    {
                        double x = ParseDoubleValue(parts[0]);
                        double y = ParseDoubleValue(parts[1]);
                        double z = ParseDoubleValue(parts[2]);
                        double3DParam.Value = new OFXDouble3D { X = x, Y = y, Z = z };
                    }
                    return;
                }

                // Try RGB color
                if (param is OFXRGBParameter rgbParam)
                {
                    var parts = valueString.Split(' ');
                    if (parts.Length >= 3)
                    {
                        // The current color is read, its channels are replaced, and it is written
                        // back through the setter.
                        var color = rgbParam.Value;
                        color.R = ParseDoubleValue(parts[0]);
                        color.G = ParseDoubleValue(parts[1]);
                        color.B = ParseDoubleValue(parts[2]);
                        rgbParam.Value = color;
                    }
                    return;
                }

                // Try RGBA color
                if (param is OFXRGBAParameter rgbaParam)
                {
                    var parts = valueString.Split(' ');
                    if (parts.Length >= 4)
                    {
                        var color = rgbaParam.Value;
                        color.R = ParseDoubleValue(parts[0]);
                        color.G = ParseDoubleValue(parts[1]);
                        color.B = ParseDoubleValue(parts[2]);
                        color.A = ParseDoubleValue(parts[3]);
                        rgbaParam.Value = color;
                    }
                    else if (parts.Length >= 3)
                    {
                        var color = rgbaParam.Value;
                        color.R = ParseDoubleValue(parts[0]);
                        color.G = ParseDoubleValue(parts[1]);
                        color.B = ParseDoubleValue(parts[2]);
                        color.A = 1.0;
                        rgbaParam.Value = color;
                    }
                    return;
                }

                // Try Boolean
                if (param is OFXBooleanParameter booleanParam)
                {
                    // The text "1" or "true" in any case gives true, and anything else gives
                    // false.
                    booleanParam.Value = (valueString == "1" || valueString.ToLower() == "true");
                    return;
                }

                // Try Integer
                if (param is OFXIntegerParameter integerParam)
                {
                    // int.Parse uses the current culture and throws on text such as "2.5". The
                    // catch below turns that into a warning and leaves the value unchanged.
                    integerParam.Value = int.Parse(valueString);
                    return;
                }

                // Try String
                if (param is OFXStringParameter stringParam)
                {
                    stringParam.Value = valueString;
                    return;
                }
            }
            catch (Exception ex)
            {
                diagnostics.AddWarning(
                    FcpXmlLocalizedText.Import("Diagnostic_Import_CED43B5A8DF9", valueString, ex.Message),
                    FcpXmlLocalizedText.Import("Diagnostic_Import_7F3B19B291A5"),
                    null,
                    DiagnosticCode.Success);
            }
        }

        /// <summary>
        /// Set OFX parameter keyframes from keyTimes and keyValues
        /// </summary>
        private void SetOFXParameterKeyframes(OFXParameter param, string keyTimesStr, string keyValuesStr)
        {
            // Missing keyframe data exits without changing anything. The caller only gets here
            // after TryGetAnimatedParameterAttributes has confirmed both strings are non-empty.
            if (param == null || string.IsNullOrEmpty(keyTimesStr) || string.IsNullOrEmpty(keyValuesStr))
            {
                return;
            }

            try
            {
                // Keyframes are separated by semicolons, and empty entries are dropped, so a
                // trailing ";" does not add a keyframe. For example, "t0;t1" with "0;1" gives two
                // pairs.
                var keyTimeParts = keyTimesStr.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                var keyValueParts = keyValuesStr.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                // The times and values are paired by position, so a count mismatch rejects the
                // whole animation rather than guessing an alignment.
                if (keyTimeParts.Length != keyValueParts.Length)
                {
                    diagnostics.AddWarning(
                        FcpXmlLocalizedText.Import("Diagnostic_Import_35BA778D29CD", param.Name),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_7F3B19B291A5"),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_53A452D4AC1F"),
                        DiagnosticCode.Success);
                    return;
                }

                // Dispatch to typed parameter
                if (param is OFXDoubleParameter doubleParam)
                {
                    for (int i = 0; i < keyTimeParts.Length; i++)
                    {
                        var time = GetTimecodeFromFcpDuration(keyTimeParts[i]);
                        double value = ParseDoubleValue(keyValueParts[i]);
                        doubleParam.SetValueAtTime(time, value);
                    }
                    return;
                }

                if (param is OFXDouble2DParameter double2DParam)
                {
                    for (int i = 0; i < keyTimeParts.Length; i++)
                    {
                        // Each keyframe's components are separated by spaces within its own
                        // segment. A keyframe with fewer than the needed components is skipped,
                        // and the others are still set.
                        var valueParts = keyValueParts[i].Trim().Split(' ');
                        if (valueParts.Length >= 2)
                        {
                            var time = GetTimecodeFromFcpDuration(keyTimeParts[i]);
                            double x = ParseDoubleValue(valueParts[0]);
                            double y = ParseDoubleValue(valueParts[1]);
                            double2DParam.SetValueAtTime(time, new OFXDouble2D { X = x, Y = y });
                        }
                    }
                    return;
                }

                if (param is OFXDouble3DParameter double3DParam)
                {
                    for (int i = 0; i < keyTimeParts.Length; i++)
                    {
                        var valueParts = keyValueParts[i].Trim().Split(' ');
                        if (valueParts.Length >= 3)
                        {
                            var time = GetTimecodeFromFcpDuration(keyTimeParts[i]);
                            double x = ParseDoubleValue(valueParts[0]);
                            double y = ParseDoubleValue(valueParts[1]);
                            double z = ParseDoubleValue(valueParts[2]);
                            double3DParam.SetValueAtTime(time, new OFXDouble3D { X = x, Y = y, Z = z });
                        }
                    }
                    return;
                }

                if (param is OFXRGBParameter rgbParam)
                {
                    for (int i = 0; i < keyTimeParts.Length; i++)
                    {
                        var valueParts = keyValueParts[i].Trim().Split(' ');
                        if (valueParts.Length >= 3)
                        {
                            // The current color serves as a template for each keyframe. Its
                            // channels are overwritten before the color is stored at that
                            // keyframe's time.
                            var color = rgbParam.Value;
                            color.R = ParseDoubleValue(valueParts[0]);
                            color.G = ParseDoubleValue(valueParts[1]);
                            color.B = ParseDoubleValue(valueParts[2]);
                            var time = GetTimecodeFromFcpDuration(keyTimeParts[i]);
                            rgbParam.SetValueAtTime(time, color);
                        }
                    }
                    return;
                }

                if (param is OFXRGBAParameter rgbaParam)
                {
                    for (int i = 0; i < keyTimeParts.Length; i++)
                    {
                        var valueParts = keyValueParts[i].Trim().Split(' ');
                        if (valueParts.Length >= 3)
                        {
                            var color = rgbaParam.Value;
                            color.R = ParseDoubleValue(valueParts[0]);
                            color.G = ParseDoubleValue(valueParts[1]);
                            color.B = ParseDoubleValue(valueParts[2]);
                            color.A = valueParts.Length >= 4 ? ParseDoubleValue(valueParts[3]) : 1.0;
                            var time = GetTimecodeFromFcpDuration(keyTimeParts[i]);
                            rgbaParam.SetValueAtTime(time, color);
                        }
                    }
                    return;
                }

                if (param is OFXIntegerParameter integerParam)
                {
                    for (int i = 0; i < keyTimeParts.Length; i++)
                    {
                        var time = GetTimecodeFromFcpDuration(keyTimeParts[i]);
                        // Keyframe values here are parsed with int.Parse, which tolerates
                        // surrounding whitespace. A non-integer stops the loop, the keyframes
                        // already set stay, and the catch logs a warning.
                        integerParam.SetValueAtTime(time, int.Parse(keyValueParts[i]));
                    }
                    return;
                }

                if (param is OFXBooleanParameter booleanParam)
                {
                    for (int i = 0; i < keyTimeParts.Length; i++)
                    {
                        string boolStr = keyValueParts[i].Trim();
                        var time = GetTimecodeFromFcpDuration(keyTimeParts[i]);
                        bool boolVal = (boolStr == "1" || boolStr.ToLower() == "true");
                        booleanParam.SetValueAtTime(time, boolVal);
                    }
                    return;
                }

                if (param is OFXStringParameter stringParam)
                {
                    // String parameters get no keyframes. Only the first value is applied, as a
                    // static value.
                    if (keyValueParts.Length > 0)
                    {
                        stringParam.Value = keyValueParts[0];
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                // An exception in any branch stops the remaining keyframes of this parameter, and
                // keyframes already written are not undone.
                diagnostics.AddWarning(
                    FcpXmlLocalizedText.Import("Diagnostic_Import_CCE5B9F3B508", param.Name, ex.Message),
                    FcpXmlLocalizedText.Import("Diagnostic_Import_7F3B19B291A5"),
                    FcpXmlLocalizedText.Import("Diagnostic_Import_23681DF52BE4"),
                    DiagnosticCode.Success);
            }
        }

        /// <summary>
        /// Convert FCP time string to VEGAS Timecode
        /// </summary>
        private Timecode GetTimecodeFromFcpDuration(string timeString)
        {
            // Reuse the duration parser from FcpXImporter
            double milliseconds = FcpXImporter.ParseFcpDurationMilliseconds(timeString);
            // The parsed millisecond count is converted into the Timecode that SetValueAtTime
            // expects.
            return CalsaVel.Vegas.ProjectTimecode.FromMilliseconds(null, milliseconds);
        }

        /// <summary>
        /// Parse double value, accepting dot or comma as decimal separator
        /// </summary>
        private double ParseDoubleValue(string value)
        {
            // Empty input returns 0.0 without a warning. Only text that fails both parse attempts
            // is reported.
            if (string.IsNullOrEmpty(value))
            {
                return 0.0;
            }

            value = value.Trim();

            // Try parsing with invariant culture (uses dot as decimal separator)
            if (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double result))
            {
                return result;
            }

            // Attempt to handle comma as decimal separator by treating it as invariant after replacement
            string commaAsDot = value.Replace(',', '.');
            if (double.TryParse(commaAsDot, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result))
            {
                return result;
            }

            // Text that fails both attempts is logged and returns 0.0. For example, "1,234.5"
            // becomes "1.234.5", which still fails, so the caller receives 0.0 instead of an
            // exception.
            diagnostics.AddWarning(
                FcpXmlLocalizedText.Import("Diagnostic_Import_57E6AF6983FD", value),
                FcpXmlLocalizedText.Import("Diagnostic_Import_E26AFB2B3B5F"),
                null,
                DiagnosticCode.Success);
            return 0.0;
        }
    }
}
