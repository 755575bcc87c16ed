/*
 * Turns the FCPXML filter elements attached to a clip into VEGAS effects on the matching event,
 * then restores their state. For each filter, ImportEventFilters resolves the effect resource it
 * references and picks a plug-in, trying the normalized unique ID first and the display names
 * second. A filter that cannot be matched or that throws becomes a diagnostic and raises the
 * skipped counter, and the import carries on. RestoreExternalEffectState then applies bypass,
 * preset and, for OFX plug-ins, each param's static value followed by its keyframes. Numbers are
 * parsed leniently across cultures, and keyframe times go through FCPXML duration parsing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Xsl;
using CalsaVel.Vegas;
using Vegas = CalsaVel.Vegas.Vegas;

#region NLEs/FcpX/FcpxXmlImporter.cs
namespace VegasScripts
{
    public partial class FcpXImporter: IImporter
    {
        /// <summary>
        /// eventInfo.elt is the clip element the filters hang off. Each filter raises exactly one
        /// of the shared counters effectsImported or effectsSkipped: the skipped counter on a
        /// failed match or on an exception, the imported counter otherwise.
        /// </summary>
        void ImportEventFilters(Project project, Vegas vegas, TrackEvent trackEvent, NewTrackEventInfo eventInfo)
        {
            // Import video and audio filters (effects) from FCP XML
            
            var eventFilters = GetExternalEventFilters(eventInfo.elt, trackEvent.IsVideo());
            // An event without filters produces no diagnostics at all.
            if (eventFilters.Count == 0)
                return;

            foreach (XmlElement filterElt in eventFilters)
            {
                string filterName = safeXml.SafeGetAttribute(filterElt, "name", "unknown filter");
                string filterRef = safeXml.SafeGetAttribute(filterElt, "ref", null);

                // The resource supplies the uid and a second candidate name. When no resource
                // matches the filter's ref, uid is null and only the filter's own name attribute
                // can match.
                var effectResource = FindEffectResource(filterElt);
                string uid = effectResource != null ? effectResource.GetAttribute("uid") : null;
                // The plug-in tree searched follows the event kind, so a video filter is only
                // matched against video effects and an audio filter only against audio effects.
                PlugInNode selectedPlugin = FindImportedPlugin(
                    trackEvent.IsVideo() ? vegas.VideoFX : vegas.AudioFX,
                    uid,
                    new[] { filterName, effectResource != null ? effectResource.GetAttribute("name") : null });

                if (selectedPlugin == null)
                {
                    string eventName = safeXml.SafeGetAttribute(eventInfo.elt, "name", "unnamed clip");
                    diagnostics.AddWarning(
                        FcpXmlLocalizedText.Import("Diagnostic_Import_370699654B67", filterName, eventName, uid),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_34C90CDEE913", trackEvent.Start),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_4531D7EC44B6"));
                    effectsSkipped++;
                    continue;
                }

                try
                {
                    // If the event is neither video nor audio, newEffect stays null. Nothing is
                    // attached or restored, yet the filter still reaches the imported counter.
                    Effect newEffect = null;

                    // Apply the effect to the event (handle TrackEvent types properly)
                    if (trackEvent.IsVideo())
                    {
                        // The cast depends on IsVideo agreeing with the runtime type. A failing
                        // cast lands in the catch below and the filter is counted as skipped.
                        VideoEvent videoEvent = (VideoEvent)trackEvent;
                        newEffect = new Effect(selectedPlugin);
                        videoEvent.Effects.Add(newEffect);
                    }
                    else if (trackEvent.IsAudio())
                    {
                        AudioEvent audioEvent = (AudioEvent)trackEvent;
                        newEffect = new Effect(selectedPlugin);
                        audioEvent.Effects.Add(newEffect);
                    }

                    // Restoration runs after the effect is attached. An exception escaping it is
                    // caught below and counts the filter as skipped, even though the effect stays
                    // on the event.
                    if (newEffect != null)
                        RestoreExternalEffectState(newEffect, filterElt);

                    string effectName = safeXml.SafeGetAttribute(eventInfo.elt, "name", "unnamed clip");
                    diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_093A550A1C08", filterName, effectName, trackEvent.Start));
                    effectsImported++;
                }
                catch (Exception ex)
                {
                    string effectName = safeXml.SafeGetAttribute(eventInfo.elt, "name", "unnamed clip");
                    diagnostics.AddWarning(
                        FcpXmlLocalizedText.Import("Diagnostic_Import_766FE16B6D57", filterName, effectName, ex.Message),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_A60FA1E66CBE"),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_3D6F3DF85905"));
                    effectsSkipped++;
                }
            }
        }

/// <summary>
/// Scans every resources/effect element in the owning document and returns the first whose id
/// equals the instance's ref attribute. Returns null when the instance or its document is null or
/// nothing matches.
/// </summary>
internal static XmlElement FindEffectResource(XmlElement instance)
        {
            if (instance == null || instance.OwnerDocument == null) return null;
            foreach (XmlElement effect in instance.OwnerDocument.SelectNodes("//resources/effect"))
                if (effect.GetAttribute("id") == instance.GetAttribute("ref")) return effect;
            return null;
        }

        /// <summary>
        /// Makes IDs from the file comparable with VEGAS IDs. The ID is trimmed, one leading
        /// FxPlug: or OFX: prefix is stripped case-insensitively, and anything that parses as a
        /// GUID is rewritten in lowercase hyphenated form. For example, "
        /// OFX:{6F9619FF-8B86-D011-B42D-00C04FC964FF}" becomes
        /// "6f9619ff-8b86-d011-b42d-00c04fc964ff". Null becomes an empty string, and a non-GUID
        /// keeps its case.
        /// </summary>
        internal static string NormalizeImportedPluginId(string id)
        {
            string normalized = (id ?? string.Empty).Trim();
            foreach (string prefix in new[] { "FxPlug:", "OFX:" })
                if (normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    normalized = normalized.Substring(prefix.Length);
                    break;
                }
            Guid guid;
            return Guid.TryParse(normalized, out guid) ? guid.ToString("D") : normalized;
        }

        /// <summary>
        /// Any ID match beats every name match. Names are tried in the order given and blank ones
        /// are skipped. The first candidate that TransitionNamesMatchExactly accepts for the first
        /// usable name wins. Returns null when nothing matches, including when the uid and every
        /// name are empty.
        /// </summary>
        internal static T MatchImportedPlugin<T>(
            IEnumerable<T> candidates,
            Func<T, string> getId,
            Func<T, string> getName,
            string uid,
            params string[] names)
            where T : class
        {
            // Materializing once keeps a lazy source, such as the recursive plug-in walk, from
            // being re-enumerated for the ID pass and again for each name.
            var items = candidates.ToList();
            string normalizedUid = NormalizeImportedPluginId(uid);
            if (!string.IsNullOrEmpty(normalizedUid))
            {
                // Each candidate's ID goes through the same normalization and is compared
                // case-insensitively, so prefix and GUID formatting differences do not block a
                // match.
                var matches = items.Where(p =>
                    string.Equals(NormalizeImportedPluginId(getId(p)), normalizedUid, StringComparison.OrdinalIgnoreCase));
                T byId = matches.FirstOrDefault();
                if (byId != null) return byId;
            }

            foreach (string name in names)
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                var matches = items.Where(p => TransitionNamesMatchExactly(getName(p), name));
                T byName = matches.FirstOrDefault();
                if (byName != null) return byName;
            }
            return null;
        }

        /// <summary>
        /// Flattens the plug-in tree depth-first. Container nodes are descended into and never
        /// yielded, so only leaf plug-ins are candidates. They come out in tree order, which is
        /// also the order that breaks ties in MatchImportedPlugin.
        /// </summary>
        private static IEnumerable<PlugInNode> EnumerateImportedPlugins(PlugInNode root)
        {
            if (root == null) yield break;
            foreach (PlugInNode node in root)
                if (!node.IsContainer) yield return node;
                else foreach (PlugInNode child in EnumerateImportedPlugins(node)) yield return child;
        }

        /// <summary>
        /// Matches on UniqueID for the ID pass and on Name for the name pass.
        /// </summary>
        internal static PlugInNode FindImportedPlugin(PlugInNode root, string uid, params string[] names)
        {
            return MatchImportedPlugin(EnumerateImportedPlugins(root), p => p.UniqueID, p => p.Name, uid, names);
        }

        /// <summary>
        /// Searches only the video effect tree.
        /// </summary>
        private PlugInNode FindPluginByUid(Vegas vegas, string uid, string name)
        {
            return FindImportedPlugin(vegas.VideoFX, uid, name);
        }

        /// <summary>
        /// An enabled value of "0" or any casing of "false" bypasses the effect. Any other
        /// non-empty value clears bypass. A missing attribute leaves bypass as the new effect had
        /// it.
        /// </summary>
        private void RestoreExternalEffectState(Effect effect, XmlElement element)
        {
            string enabled = element.GetAttribute("enabled");
            if (!string.IsNullOrEmpty(enabled)) effect.Bypass = enabled == "0" || enabled.Equals("false", StringComparison.OrdinalIgnoreCase);

            // A VFX native preset is defined by the plug-in's whole native state,
            // not by an OFX parameter. Restore it before may override safe params.
            string preset = element.GetAttribute("preset");
            if (!string.IsNullOrEmpty(preset))
            {
                // A preset that cannot be applied only produces a warning, so parameter
                // restoration still runs.
                try { effect.Preset = preset; }
                catch (Exception ex) { diagnostics.AddWarning("Cannot restore preset '" + preset + "': " + ex.Message); }
            }

            // currentOFXEffectForImport is shared instance state. It points at this effect only
            // while its parameters are imported, and the finally block puts the previous value
            // back even when the import throws. A non-OFX effect only triggers a warning, and only
            // when the filter carries param children.
            if (effect.IsOFX && effect.OFXEffect != null)
            {
                OFXEffect oldOfxEffect = currentOFXEffectForImport;
                try
                {
                    currentOFXEffectForImport = effect.OFXEffect;
                    ImportEffectParameters(effect.OFXEffect, element);
                }
                finally { currentOFXEffectForImport = oldOfxEffect; }
            }
            else if (element.SelectSingleNode("param") != null)
                diagnostics.AddWarning("Native plug-in '" + effect.Description + "' exposes no OFX parameter API; FCPXML parameters could not be restored.");
        }

        /// <summary>
        /// Each param has its own try/catch, so one bad parameter yields a warning and the loop
        /// continues with the next. A filter without param children returns immediately.
        /// </summary>
        private void ImportEffectParameters(OFXEffect ofxEffect, XmlElement filterElt)
        {
            // Get parameters from the filter element
            XmlNodeList paramNodes = filterElt.SelectNodes("param");
            
            if (paramNodes == null || paramNodes.Count == 0)
                return;
                
            foreach (XmlElement paramElt in paramNodes)
            {
                string paramName = safeXml.SafeGetAttribute(paramElt, "name");
                string paramValue = safeXml.SafeGetAttribute(paramElt, "value");
                string keyTimes = safeXml.SafeGetAttribute(paramElt, "keyTimes");
                string keyValues = safeXml.SafeGetAttribute(paramElt, "keyValues");
                
                try
                {
                    string paramKey = paramElt.GetAttribute("key");
                    // Prefer the exported plug-in param id. Display-name lookup is
                    // allowed only as an unambiguous compatibility fallback.
                    var param = string.IsNullOrEmpty(paramKey) ? null : ofxEffect.FindParameterByName(paramKey);
                    // The second attempt feeds the display name to the same name lookup. The third
                    // accepts a case-insensitive label match only when exactly one parameter has
                    // that label, so two parameters labelled alike leave param null and produce
                    // the not-found warning.
                    if (param == null && !string.IsNullOrEmpty(paramName)) param = ofxEffect.FindParameterByName(paramName);
                    if (param == null && !string.IsNullOrEmpty(paramName))
                    {
                        var byLabel = ofxEffect.Parameters.Where(p => string.Equals(p.Label, paramName, StringComparison.OrdinalIgnoreCase)).ToList();
                        if (byLabel.Count == 1) param = byLabel[0];
                    }
                    
                    if (param == null)
                    {
                        diagnostics.AddWarning(
                            FcpXmlLocalizedText.Import("Diagnostic_Import_D38452E267C8", paramName),
                            FcpXmlLocalizedText.Import("Diagnostic_Import_7F3B19B291A5"),
                            FcpXmlLocalizedText.Import("Diagnostic_Import_EE6B8521D385"));
                        continue;
                    }
                    
                    // Set static value
                    if (paramValue != null) SetOFXParameterValue(param, paramValue);
                    
                    // Set keyframes if available
                    XmlNodeList keyframeNodes = paramElt.SelectNodes("keyframeAnimation/keyframe | keyframe");
                    // Child keyframe elements replace any keyTimes and keyValues attributes. Their
                    // time and value attributes are joined with semicolons into the form
                    // SetOFXParameterKeyframes parses. Two keyframes at "0s" and "1001/30000s"
                    // with values 0 and 1 give keyTimes "0s;1001/30000s" and keyValues "0;1".
                    if (keyframeNodes.Count > 0)
                    {
                        keyTimes = string.Join(";", keyframeNodes.Cast<XmlElement>().Select(k => k.GetAttribute("time")));
                        keyValues = string.Join(";", keyframeNodes.Cast<XmlElement>().Select(k => k.GetAttribute("value")));
                        if (keyframeNodes.Cast<XmlElement>().Any(k =>
                            (k.HasAttribute("interp") && k.GetAttribute("interp") != "linear") ||
                            (k.HasAttribute("curve") && k.GetAttribute("curve") != "linear")))
                            diagnostics.AddWarning("Parameter '" + paramName + "': keyframe times and values are restored; FCPXML easing/tangents use the plug-in's interpolation.");
                    }

                    // Keyframes are written only when both strings are non-null, and always after
                    // the static value, so the static value can be the base that keyframe colors
                    // start from.
                    if (keyTimes != null && keyValues != null) SetOFXParameterKeyframes(param, keyTimes, keyValues);
                }
                catch (Exception ex)
                {
                    diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_A0AC1729869D", paramName, ex.Message), FcpXmlLocalizedText.Import("Diagnostic_Import_7F3B19B291A5"), FcpXmlLocalizedText.Import("Diagnostic_Import_BB359A240434"));
                }
            }
        }
        
        /// <summary>
        /// Dispatches on the runtime parameter type. Vector and color values are space-separated
        /// components. Extra components are ignored, and too few leave the parameter unchanged. Any
        /// exception from parsing or assignment becomes a single warning naming the value and the
        /// parameter.
        /// </summary>
        private void SetOFXParameterValue(OFXParameter param, string valueString)
        {
            if (string.IsNullOrEmpty(valueString) || param == null)
                return;
                
            try
            {
                switch (param)
                {
                    case OFXDoubleParameter doubleParam:
                        doubleParam.Value = ParseDoubleValue(valueString);
                        break;

                    case OFXDouble2DParameter double2DParam:
                        string[] values2D = valueString.Split(' ');
                        if (values2D.Length >= 2)
                        {
                            double2DParam.Value = new OFXDouble2D
                            {
                                X = ParseDoubleValue(values2D[0]),
                                Y = ParseDoubleValue(values2D[1])
                            };
                        }
                        break;

                    case OFXDouble3DParameter double3DParam:
                        string[] values3D = valueString.Split(' ');
                        if (values3D.Length >= 3)
                        {
                            double3DParam.Value = new OFXDouble3D
                            {
                                X = ParseDoubleValue(values3D[0]),
                                Y = ParseDoubleValue(values3D[1]),
                                Z = ParseDoubleValue(values3D[2])
                            };
                        }
                        break;
                        
                    // The current color is read first so that only R, G and B are overwritten from
                    // the file.
                    case OFXRGBParameter rgbParam:
                        string[] colorValues = valueString.Split(' ');
                        if (colorValues.Length >= 3)
                        {
                            var rgbColor = rgbParam.Value;
                            rgbColor.R = ParseDoubleValue(colorValues[0]);
                            rgbColor.G = ParseDoubleValue(colorValues[1]);
                            rgbColor.B = ParseDoubleValue(colorValues[2]);
                            rgbParam.Value = rgbColor;
                        }
                        break;
                        
                    // Four components take alpha from the file. Exactly three set alpha to 1.0, so
                    // "0.5 0.5 0.5" yields an opaque grey.
                    case OFXRGBAParameter rgbaParam:
                        string[] rgbaValues = valueString.Split(' ');
                        if (rgbaValues.Length >= 4)
                        {
                            var rgbaColor = rgbaParam.Value;
                            rgbaColor.R = ParseDoubleValue(rgbaValues[0]);
                            rgbaColor.G = ParseDoubleValue(rgbaValues[1]);
                            rgbaColor.B = ParseDoubleValue(rgbaValues[2]);
                            rgbaColor.A = ParseDoubleValue(rgbaValues[3]);
                            rgbaParam.Value = rgbaColor;
                        }
                        else if (rgbaValues.Length >= 3)
                        {
                            var rgbaColor = rgbaParam.Value;
                            rgbaColor.R = ParseDoubleValue(rgbaValues[0]);
                            rgbaColor.G = ParseDoubleValue(rgbaValues[1]);
                            rgbaColor.B = ParseDoubleValue(rgbaValues[2]);
                            rgbaColor.A = 1.0;
                            rgbaParam.Value = rgbaColor;
                        }
                        break;
                        
                    // "1" or any casing of "true" gives true. Every other string, including "yes",
                    // gives false.
                    case OFXBooleanParameter boolParam:
                        boolParam.Value = valueString == "1" || valueString.ToLower() == "true";
                        break;
                        
                    case OFXIntegerParameter intParam:
                        // int.Parse rejects fractional text such as "1.5". The resulting exception
                        // is reported by the catch below.
                        intParam.Value = int.Parse(valueString);
                        break;
                        
                    case OFXStringParameter stringParam:
                        stringParam.Value = valueString;
                        break;
                        
                    case OFXChoiceParameter choiceParam:
                        // Find the choice by value or index
                        choiceParam.Value = ResolveImportedChoice(choiceParam, valueString);
                        break;

                    default:
                        // Unsupported parameter types are reported and left unchanged.
                        diagnostics.AddWarning($"Unsupported parameter type '{param.ParameterType.ToString()}' for '{param.Name}'.");
                        break;
                }
            }
            catch (Exception ex)
            {
                diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_B7D05F8F212A", valueString, param.Name, ex.Message),
                                       FcpXmlLocalizedText.Import("Diagnostic_Import_7F3B19B291A5"));
            }
        }
        
        /// <summary>
        /// Times and values are semicolon lists paired by position. Empty entries are dropped
        /// before the counts are compared, so "0s;;1s" with "0;1" still pairs as two keyframes,
        /// while any real mismatch restores none. One catch covers every loop, so a bad entry
        /// partway through keeps the keyframes already set and drops the rest. A parameter type not
        /// listed below gets no keyframes and no warning.
        /// </summary>
        private void SetOFXParameterKeyframes(OFXParameter param, string keyTimesStr, string keyValuesStr)
        {
            try
            {
                string[] timeStrings = keyTimesStr.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                string[] valueStrings = keyValuesStr.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                
                if (timeStrings.Length != valueStrings.Length)
                {
                    diagnostics.AddWarning("Parameter '" + param.Name + "': keyframe times and values do not match; keyframes were not restored.");
                    return;
                }
                    
                switch (param)
                {
                    case OFXDoubleParameter doubleParam:
                        for (int i = 0; i < timeStrings.Length; i++)
                        {
                            Timecode time = GetTimecodeFromFcpDuration(timeStrings[i]);
                            double value = ParseDoubleValue(valueStrings[i]);
                            doubleParam.SetValueAtTime(time, value);
                        }
                        break;

                    case OFXDouble2DParameter double2DParam:
                        for (int i = 0; i < timeStrings.Length; i++)
                        {
                            Timecode time = GetTimecodeFromFcpDuration(timeStrings[i]);
                            string[] values2D = valueStrings[i].Trim().Split(new char[] { ' ' });
                            if (values2D.Length >= 2)
                            {
                                var value2D = new OFXDouble2D
                                {
                                    X = ParseDoubleValue(values2D[0]),
                                    Y = ParseDoubleValue(values2D[1])
                                };
                                double2DParam.SetValueAtTime(time, value2D);
                            }
                        }
                        break;

                    case OFXDouble3DParameter double3DParam:
                        for (int i = 0; i < timeStrings.Length; i++)
                        {
                            Timecode time = GetTimecodeFromFcpDuration(timeStrings[i]);
                            string[] values3D = valueStrings[i].Trim().Split(new char[] { ' ' });
                            if (values3D.Length >= 3)
                            {
                                var value3D = new OFXDouble3D
                                {
                                    X = ParseDoubleValue(values3D[0]),
                                    Y = ParseDoubleValue(values3D[1]),
                                    Z = ParseDoubleValue(values3D[2])
                                };
                                double3DParam.SetValueAtTime(time, value3D);
                            }
                        }
                        break;

                    // Components the file does not supply come from the parameter's current static
                    // value, which SetOFXParameterValue may already have set.
                    case OFXRGBParameter rgbParam:
                        for (int i = 0; i < timeStrings.Length; i++)
                        {
                            Timecode time = GetTimecodeFromFcpDuration(timeStrings[i]);
                            string[] colorValues = valueStrings[i].Trim().Split(new char[] { ' ' });
                            if (colorValues.Length >= 3)
                            {
                                // Get current value and update RGB components only
                                var currentValue = rgbParam.Value;
                                currentValue.R = ParseDoubleValue(colorValues[0]);
                                currentValue.G = ParseDoubleValue(colorValues[1]);
                                currentValue.B = ParseDoubleValue(colorValues[2]);
                                // Alpha component stays the same
                                rgbParam.SetValueAtTime(time, currentValue);
                            }
                        }
                        break;
                        
                    // Keyframe values follow the same rule as static RGBA values: four components
                    // set alpha, three force it to 1.0, and fewer skip that keyframe.
                    case OFXRGBAParameter rgbaParam:
                        for (int i = 0; i < timeStrings.Length; i++)
                        {
                            Timecode time = GetTimecodeFromFcpDuration(timeStrings[i]);
                            string[] rgbaValues = valueStrings[i].Trim().Split(new char[] { ' ' });
                            if (rgbaValues.Length >= 4)
                            {
                                var rgbaColor = rgbaParam.Value;
                                rgbaColor.R = ParseDoubleValue(rgbaValues[0]);
                                rgbaColor.G = ParseDoubleValue(rgbaValues[1]);
                                rgbaColor.B = ParseDoubleValue(rgbaValues[2]);
                                rgbaColor.A = ParseDoubleValue(rgbaValues[3]);
                                rgbaParam.SetValueAtTime(time, rgbaColor);
                            }
                            else if (rgbaValues.Length >= 3)
                            {
                                // Fallback for RGB data
                                var rgbaColor = rgbaParam.Value;
                                rgbaColor.R = ParseDoubleValue(rgbaValues[0]);
                                rgbaColor.G = ParseDoubleValue(rgbaValues[1]);
                                rgbaColor.B = ParseDoubleValue(rgbaValues[2]);
                                rgbaColor.A = 1.0;
                                rgbaParam.SetValueAtTime(time, rgbaColor);
                            }
                        }
                        break;
                        
                    case OFXIntegerParameter intParam:
                        for (int i = 0; i < timeStrings.Length; i++)
                        {
                            Timecode time = GetTimecodeFromFcpDuration(timeStrings[i]);
                            // A single non-integer value aborts this loop, and with it every later
                            // keyframe.
                            int intValue = int.Parse(valueStrings[i]);
                            intParam.SetValueAtTime(time, intValue);
                        }
                        break;
                        
                    case OFXBooleanParameter boolParam:
                        for (int i = 0; i < timeStrings.Length; i++)
                        {
                            Timecode time = GetTimecodeFromFcpDuration(timeStrings[i]);
                            // The value is trimmed before comparing, unlike the static boolean
                            // path.
                            bool boolValue = valueStrings[i].Trim() == "1" || valueStrings[i].Trim().ToLower() == "true";
                            boolParam.SetValueAtTime(time, boolValue);
                        }
                        break;
                        
                    case OFXStringParameter stringParam:
                        for (int i = 0; i < timeStrings.Length; i++)
                        {
                            Timecode time = GetTimecodeFromFcpDuration(timeStrings[i]);
                            stringParam.SetValueAtTime(time, valueStrings[i]);
                        }
                        break;
                        
                    case OFXChoiceParameter choiceParam:
                        for (int i = 0; i < timeStrings.Length; i++)
                        {
                            Timecode time = GetTimecodeFromFcpDuration(timeStrings[i]);
                            choiceParam.SetValueAtTime(time, ResolveImportedChoice(choiceParam, valueStrings[i]));
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_B53CA9652D2A", keyValuesStr, param.Name, ex.Message),
                                       FcpXmlLocalizedText.Import("Diagnostic_Import_7F3B19B291A5"));
            }
        }

        /// <summary>
        /// Tries an exact, case-sensitive choice name first, then a zero-based index in range. So
        /// "2" picks the third choice unless a choice is literally named "2". Anything else throws
        /// FormatException, which both callers turn into a warning.
        /// </summary>
        private static OFXChoice ResolveImportedChoice(OFXChoiceParameter parameter, string value)
        {
            var match = parameter.Choices.FirstOrDefault(c => c.Name == value);
            if (match != null) return match;
            int index;
            if (int.TryParse(value, out index) && index >= 0 && index < parameter.Choices.Length) return parameter.Choices[index];
            throw new FormatException("Unknown choice '" + value + "' for '" + parameter.Name + "'.");
        }
        
        /// <summary>
        /// Throws FormatException when FcpXCommon cannot parse the time string, which ends the
        /// caller's keyframe loop in its catch.
        /// </summary>
        private Timecode GetTimecodeFromFcpDuration(string timeString)
        {
            long nanoseconds;
            if (!FcpXCommon.TryParseFcpxmlNanos(timeString, out nanoseconds))
                throw new FormatException("Invalid FCPXML keyframe time: " + timeString);
            return ProjectTimecode.FromNanos(null, nanoseconds);
        }
        
        /// <summary>
        /// Makes up to three attempts, and the first success wins: invariant culture, then
        /// invariant after turning commas into periods, then the current culture. "1,5" fails the
        /// first attempt and yields 1.5 on the second. Null or empty text returns 0 silently. Text
        /// that every attempt rejects returns 0 with a warning, so callers never see an exception
        /// from here.
        /// </summary>
        private double ParseDoubleValue(string value)
        {
            if (string.IsNullOrEmpty(value)) return 0.0;
            value = value.Trim();
            double invariantValue;
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out invariantValue)) return invariantValue;
            string normalized = value.Replace(',', '.');
            if (double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out invariantValue)) return invariantValue;
            double localValue;
            if (double.TryParse(value, out localValue)) return localValue;
            diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_57E6AF6983FD", value), FcpXmlLocalizedText.Import("Diagnostic_Import_E26AFB2B3B5F"));
            return 0.0;
        }
    }
}
#endregion
