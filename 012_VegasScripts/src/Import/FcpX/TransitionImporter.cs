/*
 * Restores fade-in and fade-out settings on a Vegas track event from an FCPXML transition element.
 * ImportTransition converts the element's duration to a fade length. Only in VegasMode does it
 * pass the element to RestoreVegasModeTransitionSettings, which reads the md key/value pairs under
 * the metadata child, applies curve and gain directly, and collects plugin data for
 * RestoreTransitionEffect. That method looks up the plugin, attaches a new effect to the chosen
 * fade, and restores bypass and preset, then either OFX parameters (static or keyframed) or a
 * native state blob. Failures at each level are caught and reported as warnings, so one bad value
 * does not abort the rest.
 */
using CalsaVel.Vegas;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using VegasScripts.FcpX;

namespace VegasScripts.Import.FcpX
{
    /// <summary>
    /// Handles import of transitions (fade-in/fade-out) from FCPXML clips.
    /// </summary>
    public class TransitionImporter
    {
        /// <summary>
        /// Its Mode decides whether Vegas-specific round-trip metadata is restored on top of the
        /// basic fade length.
        /// </summary>
        private readonly ImportContext context;
        private readonly SafeXmlReader safeXml;
        private readonly DiagnosticCollector diagnostics;
        /// <summary>
        /// May be null. FindTransitionPlugin then returns null, and plugin restoration ends with a
        /// missing-plugin warning.
        /// </summary>
        private readonly Vegas vegas;

        /// <summary>
        /// Arguments are stored without null checks. A null vegas is tolerated later by
        /// FindTransitionPlugin.
        /// </summary>
        public TransitionImporter(ImportContext context, SafeXmlReader safeXml, DiagnosticCollector diagnostics, Vegas vegas)
        {
            this.context = context;
            this.safeXml = safeXml;
            this.diagnostics = diagnostics;
            this.vegas = vegas;
        }

        /// <summary>
        /// Applies a fade transition to a track event.
        /// </summary>
        /// <param name="transitionElement">XmlElement containing transition attributes</param>
        /// <param name="trackEvent">The track event to modify</param>
        /// <param name="project">The parent project</param>
        /// <param name="isFadeIn">True if this is a fade-in, false for fade-out</param>
        public void ImportTransition(XmlElement transitionElement, TrackEvent trackEvent,
                                     Project project, bool isFadeIn)
        {
            // A missing element or event is a silent no-op, not a warning.
            if (transitionElement == null || trackEvent == null)
                return;

            try
            {
                // An absent duration attribute falls back to the string "0s".
                string durationStr = safeXml.SafeGetAttribute(transitionElement, "duration", "0s");
                long nanos;
                if (!FcpXCommon.TryParseFcpxmlNanos(durationStr, out nanos))
                {
                    // Thrown inside the try, so the catch below turns it into a warning. The fade
                    // is then left unchanged and no Vegas-mode settings are applied.
                    throw new FormatException($"Invalid FCPXML transition duration '{durationStr}'.");
                }

                // Converts the nanosecond duration into a Timecode relative to the project.
                Timecode fadeLength = ProjectTimecode.FromNanos(project, nanos);

                // Apply to appropriate fade
                if (isFadeIn)
                {
                    // The length is set before metadata restoration. A plain FCPXML transition
                    // therefore still gets its fade length when there is no round-trip metadata or
                    // the mode is not VegasMode.
                    trackEvent.FadeIn.Length = fadeLength;
                }
                else
                {
                    trackEvent.FadeOut.Length = fadeLength;
                }

                // Restore type/gain/plugin settings in VegasMode
                if (context.Mode == VegasScripts.FcpX.FcpXmlCompatibilityMode.VegasMode)
                {
                    // Runs only after the length is applied. Any exception this call lets escape
                    // is reported by the catch below as a transition warning.
                    RestoreVegasModeTransitionSettings(transitionElement, trackEvent, isFadeIn);
                }

                diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_A505DDE2CABF", isFadeIn ? "fade-in" : "fade-out", fadeLength), null);
            }
            catch (Exception ex)
            {
                // Any failure in parsing or applying is downgraded to a warning so the caller's
                // import continues.
                diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_7507E1CFABBB", ex.Message), FcpXmlLocalizedText.Import("Diagnostic_Import_7A736708B2DD"));
            }
        }

        /// <summary>
        /// Restores Vegas-specific transition settings from metadata elements:
        /// - Fade curve type
        /// - Fade gain
        /// - Transition plugin assignment
        /// Properly handles absent metadata without throwing.
        /// </summary>
        private void RestoreVegasModeTransitionSettings(XmlElement transitionElement, TrackEvent trackEvent,
                                                        bool isFadeIn)
        {
            // The description string goes to SafeSelectSingleNode for its own reporting. A null
            // result means the transition carries no round-trip settings.
            XmlElement metadata = safeXml.SafeSelectSingleNode(transitionElement, "metadata", "transition metadata");
            if (metadata == null)
                return;  // No metadata is not an error - transition may not have round-trip settings

            // Only direct md children of metadata are read, each with a key and a value attribute.
            XmlNodeList mdNodes = metadata.SelectNodes("md");
            if (mdNodes == null)
                return;

            // Collect all metadata values
            string pluginName = null;
            // Plugin-related values are gathered across the whole loop and applied only
            // afterwards, so the md entries can appear in any order.
            string uniqueId = null;
            string presetName = null;
            string nativeStateFormat = null;
            string nativeState = null;
            // isOFX and bypass stay false when their keys are absent.
            bool isOFX = false;
            bool bypass = false;
            foreach (XmlElement md in mdNodes)
            {
                string key = safeXml.SafeGetAttribute(md, "key", null);
                string value = safeXml.SafeGetAttribute(md, "value", null);

                // Entries missing either attribute are skipped without a warning.
                if (key == null || value == null)
                    continue;

                // Each key is handled in its own try. A bad value, such as an unparseable gain,
                // produces a warning and the loop continues with the next entry.
                try
                {
                    // Fade curve type
                    if (key == "vegas.transition.curve")
                    {
                        // Enum.Parse here is case-sensitive and accepts either a member name or a
                        // numeric value. An unknown name throws into the per-key catch.
                        CurveType curveType = (CurveType)Enum.Parse(typeof(CurveType), value);
                        if (isFadeIn)
                            trackEvent.FadeIn.Curve = curveType;
                        else
                            trackEvent.FadeOut.Curve = curveType;
                        diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_143326B4DFF9", curveType));
                    }
                    // Fade gain
                    else if (key == "vegas.transition.gain")
                    {
                        // Parsed with the invariant culture, so "0.5" works under every locale
                        // while "0,5" throws. The result is narrowed to float for the fade.
                        double gain = double.Parse(value, CultureInfo.InvariantCulture);
                        if (isFadeIn)
                            trackEvent.FadeIn.Gain = (float)gain;
                        else
                            trackEvent.FadeOut.Gain = (float)gain;
                        diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_A709FF5A5493", gain));
                    }
                    // Plugin name
                    else if (key == "vegas.transition.pluginName")
                    {
                        pluginName = value;
                    }
                    // Plugin uniqueId
                    else if (key == "vegas.transition.uniqueId")
                    {
                        uniqueId = value;
                    }
                    else if (key == "vegas.transition.isOFX")
                    {
                        // Only the exact string "1" marks the plugin as OFX. Bypass below also
                        // accepts "true" in any letter case.
                        isOFX = (value == "1");
                    }
                    else if (key == "vegas.transition.bypass")
                    {
                        bypass = (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase));
                    }
                    else if (key == "vegas.transition.preset")
                    {
                        presetName = value;
                    }
                    else if (key == "vegas.transition.nativeStateFormat")
                    {
                        nativeStateFormat = value;
                    }
                    else if (key == "vegas.transition.nativeState")
                    {
                        nativeState = value;
                    }
                }
                catch (Exception ex)
                {
                    diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_A8B0ED791FDA", key, ex.Message), FcpXmlLocalizedText.Import("Diagnostic_Import_87DCD907EA2B"));
                }
            }

            // Restore transition plugin if name was found
            if (!string.IsNullOrEmpty(pluginName))
            {
                // The whole metadata element is passed on so that OFX parameter keys can be read
                // from it again. Without a plugin name, the preset, bypass and state keys have no
                // effect.
                RestoreTransitionEffect(transitionElement, trackEvent, isFadeIn, pluginName,
                                        uniqueId, isOFX, bypass, presetName,
                                        nativeStateFormat, nativeState, metadata);
            }
        }

        /// <summary>
        /// Restores a transition plugin from metadata.
        /// Called after basic fade properties (curve, gain) are restored.
        /// </summary>
        private void RestoreTransitionEffect(XmlElement transitionElement, TrackEvent trackEvent,
                                             bool isFadeIn, string pluginName, string uniqueId,
                                             bool isOFX, bool bypass, string presetName,
                                             string nativeStateFormat, string nativeState,
                                             XmlElement metadata)
        {
            try
            {
                // Find plugin in transitions
                PlugInNode effectPlugIn = FindTransitionPlugin(pluginName, uniqueId);

                // A plugin that is not found, including when the Vegas instance is null, ends here
                // with a warning. The fade keeps its length, curve and gain.
                if (effectPlugIn == null)
                {
                    diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_EA4786A01FFF", pluginName),
                                         FcpXmlLocalizedText.Import("Diagnostic_Import_9ECD24E6C52C"),
                                         FcpXmlLocalizedText.Import("Diagnostic_Import_C2E8255E1809", pluginName));
                    return;
                }

                // Create and assign transition effect
                Effect transitionEffect = new Effect(effectPlugIn);
                // The new effect is attached to the selected fade first, and is then configured
                // through the same object.
                if (isFadeIn)
                {
                    trackEvent.FadeIn.Transition = transitionEffect;
                }
                else
                {
                    trackEvent.FadeOut.Transition = transitionEffect;
                }

                transitionEffect.Bypass = bypass;
                if (!string.IsNullOrEmpty(presetName))
                {
                    // A preset failure only warns. Bypass is already set, and parameter or state
                    // restoration still runs afterwards.
                    try { transitionEffect.Preset = presetName; }
                    catch (Exception ex) { diagnostics.AddWarning($"Transition preset '{presetName}' could not be restored: {ex.Message}", "transition import"); }
                }

                // OFX parameters are restored only when the metadata says OFX and the created
                // effect exposes an OFX interface. If the metadata says OFX but the plugin does
                // not, neither parameters nor native state are restored.
                if (isOFX && transitionEffect.IsOFX && transitionEffect.OFXEffect != null)
                {
                    RestoreOFXTransitionParameters(transitionEffect.OFXEffect, metadata);
                }
                else if (!isOFX && !string.IsNullOrEmpty(nativeState))
                {
                    byte[] state;
                    // A false result covers both malformed data and data over the size limit, and
                    // the warning text names both cases.
                    if (FcpXCommon.TryDecodeNativeGeneratorState(nativeStateFormat, nativeState, out state))
                    {
                        // SetNativeState reports rejection through its return value, not an
                        // exception, so the rejection is checked here and warned.
                        if (!transitionEffect.SetNativeState(state)) diagnostics.AddWarning($"Native transition state is not supported by '{pluginName}'.", "transition import");
                    }
                    else diagnostics.AddWarning($"Native transition state for '{pluginName}' is invalid or exceeds the safety limit.", "transition import");
                }

                // Logged even when preset or state restoration warned, because those failures are
                // handled locally.
                diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_9811EFE49E1F", pluginName));
            }
            catch (Exception ex)
            {
                diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_C1A49E9E03A6", pluginName, ex.Message), FcpXmlLocalizedText.Import("Diagnostic_Import_D3F5D8075B62"));
            }
        }

        /// <summary>
        /// Finds a transition plugin in the Vegas instance.
        /// </summary>
        private PlugInNode FindTransitionPlugin(string name, string uniqueId)
        {
            if (vegas != null)
            {
                // Passes the stored uniqueId, plus the name as a one-element candidate list, to
                // the shared plugin lookup.
                return FcpXImporter.FindImportedPlugin(vegas.Transitions, uniqueId, new[] { name });
            }
            return null;
        }

        private void RestoreOFXTransitionParameters(OFXEffect ofxEffect, XmlElement metadata)
        {
            // Re-scans the same md list as RestoreVegasModeTransitionSettings, this time only for
            // parameter keys.
            XmlNodeList mdNodes = metadata.SelectNodes("md");
            if (mdNodes == null)
                return;

            Dictionary<string, string> properties = new Dictionary<string, string>();
            foreach (XmlElement md in mdNodes)
            {
                string key = safeXml.SafeGetAttribute(md, "key", null);
                string val = safeXml.SafeGetAttribute(md, "value", null);

                // Strips the "vegas.transition." prefix, so
                // "vegas.transition.param.Amount.keyTimes" is stored as "param.Amount.keyTimes". A
                // repeated key keeps its last value, and a stored value may be null.
                if (key != null && key.StartsWith("vegas.transition.param."))
                {
                    string baseKey = key.Substring("vegas.transition.".Length);
                    properties[baseKey] = val;
                }
            }

            // Two passes are needed because the dictionary must be complete before a base
            // parameter can look up its keyTimes and keyValues siblings.
            foreach (var kvp in properties)
            {
                string key = kvp.Key;
                string val = kvp.Value;

                if (key.StartsWith("param."))
                {
                    string paramName = key.Substring("param.".Length);

                    // Skip animation sub-keys, they will be read as part of the base param
                    if (paramName.EndsWith(".animated") || paramName.EndsWith(".keyTimes") || paramName.EndsWith(".keyValues"))
                        continue;

                    try
                    {
                        // Parameters the effect does not expose, and entries without a value
                        // attribute, are skipped without a message.
                        OFXParameter param = ofxEffect.FindParameterByName(paramName);
                        if (param != null && val != null)
                        {
                            string keyTimes, keyValues;
                            // Keyframes take precedence over the static value whenever both
                            // sibling lists exist and are non-empty. The ".animated" flag itself
                            // is not consulted.
                            if (TryGetAnimatedParameterAttributes(properties, paramName, out keyTimes, out keyValues))
                            {
                                SetOFXParameterKeyframes(param, keyTimes, keyValues);
                                diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_59A9718D5AE3", paramName));
                            }
                            else
                            {
                                SetOFXParameterValue(param, val);
                                diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_5B750D96D551", paramName));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_45355172C018", paramName, ex.Message), FcpXmlLocalizedText.Import("Diagnostic_Import_12697C658BAD"));
                    }
                }
            }
        }

        private static bool TryGetAnimatedParameterAttributes(Dictionary<string, string> properties, string paramName, out string keyTimes, out string keyValues)
        {
            // Outputs are cleared first, so every false return leaves both of them null.
            keyTimes = null;
            keyValues = null;

            if (properties == null || String.IsNullOrEmpty(paramName))
                return false;

            string keyTimesValue, keyValuesValue;
            // For paramName "Amount" this looks up "param.Amount.keyTimes" and
            // "param.Amount.keyValues". Both must be present and non-empty.
            if (!properties.TryGetValue(String.Concat("param.", paramName, ".keyTimes"), out keyTimesValue) ||
                !properties.TryGetValue(String.Concat("param.", paramName, ".keyValues"), out keyValuesValue) ||
                String.IsNullOrEmpty(keyTimesValue) ||
                String.IsNullOrEmpty(keyValuesValue))
                return false;

            keyTimes = keyTimesValue;
            keyValues = keyValuesValue;
            return true;
        }

        private void SetOFXParameterValue(OFXParameter param, string valueString)
        {
            // An empty value leaves the parameter at its current setting.
            if (String.IsNullOrEmpty(valueString))
                return;

            try
            {
                // Dispatch is by the concrete parameter type. Types not listed here are left
                // unchanged without a warning.
                if (param is OFXDoubleParameter dblParam)
                {
                    dblParam.Value = ParseDoubleValue(valueString);
                }
                else if (param is OFXDouble2DParameter d2Param)
                {
                    // Vector values are space-separated: "0.5 0.25" gives X 0.5 and Y 0.25. Extra
                    // parts are ignored, and too few parts skip the assignment.
                    string[] parts = valueString.Split(' ');
                    if (parts.Length >= 2)
                    {
                        d2Param.Value = new OFXDouble2D { X = ParseDoubleValue(parts[0]), Y = ParseDoubleValue(parts[1]) };
                    }
                }
                else if (param is OFXDouble3DParameter d3Param)
                {
                    string[] parts = valueString.Split(' ');
                    if (parts.Length >= 3)
                    {
                        d3Param.Value = new OFXDouble3D { X = ParseDoubleValue(parts[0]), Y = ParseDoubleValue(parts[1]), Z = ParseDoubleValue(parts[2]) };
                    }
                }
                else if (param is OFXRGBParameter rgbParam)
                {
                    string[] parts = valueString.Split(' ');
                    if (parts.Length >= 3)
                    {
                        double r = ParseDoubleValue(parts[0]);
                        double g = ParseDoubleValue(parts[1]);
                        double b = ParseDoubleValue(parts[2]);
                        // Starts from the current color so fields not written here keep their
                        // existing value, then assigns the modified copy back.
                        OFXColor color = rgbParam.Value;
                        color.R = r;
                        color.G = g;
                        color.B = b;
                        rgbParam.Value = color;
                    }
                }
                else if (param is OFXRGBAParameter rgbaParam)
                {
                    string[] parts = valueString.Split(' ');
                    if (parts.Length >= 4)
                    {
                        double r = ParseDoubleValue(parts[0]);
                        double g = ParseDoubleValue(parts[1]);
                        double b = ParseDoubleValue(parts[2]);
                        double a = ParseDoubleValue(parts[3]);
                        OFXColor color = rgbaParam.Value;
                        color.R = r;
                        color.G = g;
                        color.B = b;
                        color.A = a;
                        rgbaParam.Value = color;
                    }
                    else if (parts.Length >= 3)
                    {
                        // With only three parts the color becomes fully opaque: alpha is forced to
                        // 1.0 rather than kept from the current value.
                        double r = ParseDoubleValue(parts[0]);
                        double g = ParseDoubleValue(parts[1]);
                        double b = ParseDoubleValue(parts[2]);
                        OFXColor color = rgbaParam.Value;
                        color.R = r;
                        color.G = g;
                        color.B = b;
                        color.A = 1.0;
                        rgbaParam.Value = color;
                    }
                }
                else if (param is OFXBooleanParameter boolParam)
                {
                    // Accepts "1" or "true" in any letter case; any other value becomes false.
                    boolParam.Value = (valueString == "1" || valueString.ToLower() == "true");
                }
                else if (param is OFXIntegerParameter intParam)
                {
                    // int.Parse throws on non-integers. The catch below reports that as a warning
                    // naming the value and the parameter.
                    intParam.Value = int.Parse(valueString);
                }
                else if (param is OFXStringParameter strParam)
                {
                    strParam.Value = valueString;
                }
            }
            catch (Exception ex)
            {
                diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_B7D05F8F212A", valueString, param.Name, ex.Message), FcpXmlLocalizedText.Import("Diagnostic_Import_7F3B19B291A5"));
            }
        }

        private void SetOFXParameterKeyframes(OFXParameter param, string keyTimesStr, string keyValuesStr)
        {
            // Both lists are required. A missing list means no keyframes are set and no warning is
            // given.
            if (param == null || String.IsNullOrEmpty(keyTimesStr) || String.IsNullOrEmpty(keyValuesStr))
                return;

            try
            {
                // Both lists are semicolon-separated and empty entries are dropped. "0s;1s;" and
                // "0;1" therefore each yield two entries.
                string[] timeStrings = keyTimesStr.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                string[] valueStrings = keyValuesStr.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                // Times and values are paired by index, so a count mismatch rejects the whole set
                // with a warning and sets nothing.
                if (timeStrings.Length != valueStrings.Length)
                {
                    diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_64115C2563E0", param.Name), FcpXmlLocalizedText.Import("Diagnostic_Import_7F3B19B291A5"), FcpXmlLocalizedText.Import("Diagnostic_Import_53A452D4AC1F"));
                    return;
                }

                if (param is OFXDoubleParameter dblParam)
                {
                    for (int i = 0; i < timeStrings.Length; i++)
                    {
                        // Each keyframe time is converted from an FCPXML time string through
                        // milliseconds.
                        Timecode time = GetTimecodeFromFcpDuration(timeStrings[i]);
                        dblParam.SetValueAtTime(time, ParseDoubleValue(valueStrings[i]));
                    }
                }
                else if (param is OFXDouble2DParameter d2Param)
                {
                    for (int i = 0; i < timeStrings.Length; i++)
                    {
                        // Each value entry is trimmed and split on spaces. An entry with too few
                        // components is skipped on its own, while the other keyframes are still
                        // set.
                        string[] parts = valueStrings[i].Trim().Split(' ');
                        if (parts.Length >= 2)
                        {
                            Timecode time = GetTimecodeFromFcpDuration(timeStrings[i]);
                            d2Param.SetValueAtTime(time, new OFXDouble2D { X = ParseDoubleValue(parts[0]), Y = ParseDoubleValue(parts[1]) });
                        }
                    }
                }
                else if (param is OFXDouble3DParameter d3Param)
                {
                    for (int i = 0; i < timeStrings.Length; i++)
                    {
                        string[] parts = valueStrings[i].Trim().Split(' ');
                        if (parts.Length >= 3)
                        {
                            Timecode time = GetTimecodeFromFcpDuration(timeStrings[i]);
                            d3Param.SetValueAtTime(time, new OFXDouble3D { X = ParseDoubleValue(parts[0]), Y = ParseDoubleValue(parts[1]), Z = ParseDoubleValue(parts[2]) });
                        }
                    }
                }
                else if (param is OFXRGBParameter rgbParam)
                {
                    for (int i = 0; i < timeStrings.Length; i++)
                    {
                        string[] parts = valueStrings[i].Trim().Split(' ');
                        if (parts.Length >= 3)
                        {
                            // Uses the current color as a template, so alpha and any other fields
                            // carry over into each RGB keyframe.
                            OFXColor color = rgbParam.Value;
                            color.R = ParseDoubleValue(parts[0]);
                            color.G = ParseDoubleValue(parts[1]);
                            color.B = ParseDoubleValue(parts[2]);
                            Timecode time = GetTimecodeFromFcpDuration(timeStrings[i]);
                            rgbParam.SetValueAtTime(time, color);
                        }
                    }
                }
                else if (param is OFXRGBAParameter rgbaParam)
                {
                    for (int i = 0; i < timeStrings.Length; i++)
                    {
                        string[] parts = valueStrings[i].Trim().Split(' ');
                        if (parts.Length >= 3)
                        {
                            OFXColor color = rgbaParam.Value;
                            color.R = ParseDoubleValue(parts[0]);
                            color.G = ParseDoubleValue(parts[1]);
                            color.B = ParseDoubleValue(parts[2]);
                            // Alpha is optional per keyframe and defaults to opaque.
                            color.A = parts.Length >= 4 ? ParseDoubleValue(parts[3]) : 1.0;
                            Timecode time = GetTimecodeFromFcpDuration(timeStrings[i]);
                            rgbaParam.SetValueAtTime(time, color);
                        }
                    }
                }
                else if (param is OFXIntegerParameter intParam)
                {
                    for (int i = 0; i < timeStrings.Length; i++)
                    {
                        Timecode time = GetTimecodeFromFcpDuration(timeStrings[i]);
                        // An exception here jumps to the outer catch. Keyframes already set stay
                        // in place and the remaining ones are skipped.
                        intParam.SetValueAtTime(time, int.Parse(valueStrings[i]));
                    }
                }
                else if (param is OFXBooleanParameter boolParam)
                {
                    for (int i = 0; i < timeStrings.Length; i++)
                    {
                        Timecode time = GetTimecodeFromFcpDuration(timeStrings[i]);
                        string val = valueStrings[i].Trim();
                        boolParam.SetValueAtTime(time, val == "1" || val.ToLower() == "true");
                    }
                }
                else if (param is OFXStringParameter strParam)
                {
                    // String parameters take only the first listed value, set as a static value;
                    // the key times are not used.
                    if (valueStrings.Length > 0)
                    {
                        strParam.Value = valueStrings[0];
                    }
                }
            }
            catch (Exception ex)
            {
                diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_BEB886BD58AE", param.Name, ex.Message), FcpXmlLocalizedText.Import("Diagnostic_Import_7F3B19B291A5"), FcpXmlLocalizedText.Import("Diagnostic_Import_5B5265C7246F"));
            }
        }

        private Timecode GetTimecodeFromFcpDuration(string timeString)
        {
            // The FCPXML time string is reduced to milliseconds by the shared parser, then
            // converted to a Timecode.
            double fcpMs = FcpXImporter.ParseFcpDurationMilliseconds(timeString);
            return ProjectTimecode.FromMilliseconds(null, fcpMs);
        }

        private double ParseDoubleValue(string value)
        {
            // Empty input returns 0.0 without a warning.
            if (String.IsNullOrEmpty(value))
                return 0.0;

            value = value.Trim();
            double result;

            // Try invariant culture first
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                return result;

            // Try replacing commas with dots (European locales)
            string normalized = value.Replace(',', '.');
            // Retries with a comma read as the decimal separator. "1,5" fails the invariant parse,
            // becomes "1.5" and returns 1.5. A value such as "1,234.5" becomes "1.234.5" and fails
            // both parses.
            if (double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                return result;

            // Unparseable values produce a warning and return 0.0 instead of throwing, so callers
            // never get a parse exception from this method.
            diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_57E6AF6983FD", value), FcpXmlLocalizedText.Import("Diagnostic_Import_E26AFB2B3B5F"));
            return 0.0;
        }
    }
}
