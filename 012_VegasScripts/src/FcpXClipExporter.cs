/*
 * Turns the effects, OFX parameter values, names, audio roles and track notes of timeline events
 * into FCPXML attributes and child elements on a clip element that the caller supplies. There are
 * two paths into the shared effect loop. One is backed by an FcpXResources pool and reads its
 * ExportContext from that pool. The other is backed by a ResourceRegistry and takes the context as
 * an argument. Each active effect becomes a filter element that refers to a resource, and each OFX
 * effect also gets one param child per parameter, carrying either a static value or matched
 * keyTimes/keyValues lists. When the context asks for unsupported effects to be omitted, no
 * filters are written at all; the loss is counted in LossSummary and reported through Diagnostics
 * instead.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using CalsaVel.Vegas;
using VegasScripts.FcpX;

namespace VegasScripts
{
    /// <summary>
    /// Holds no state of its own. Every method works only on the XML element, events and context it
    /// is given, so the methods can be called in any order per clip.
    /// </summary>
    public static class FcpXClipExporter
    {
        public static void ExportClipName(XmlElement eltClip, TrackEvent trackEvent)
        {
            // A null or empty event name leaves the clip element without a name attribute, so the
            // name is never written as an empty string.
            String name = trackEvent.Name;
            if (!string.IsNullOrEmpty(name))
            {
                eltClip.SetAttribute("name", name);
            }
        }

        public static void ExportClipEffects(XmlElement eltClip, VideoEvent videoEvent, FcpXResources resources)
        {
            // Passes the event itself so that omission diagnostics can name the clip, its track
            // and its media path. The context is looked up from the resource pool inside the loop.
            ExportEffectList(eltClip, videoEvent.Effects, resources, videoEvent);
        }

        public static void ExportClipEffects(XmlElement eltClip, VideoEvent videoEvent, ResourceRegistry registry, ExportContext context)
        {
            // Registry-backed path: the context is passed in by the caller rather than fetched,
            // and may be null, in which case effects are always written as filters.
            ExportEffectList(eltClip, videoEvent.Effects, registry, context, videoEvent);
        }

        public static void ExportClipEffects(XmlElement eltClip, AudioEvent audioEvent, FcpXResources resources)
        {
            ExportEffectList(eltClip, audioEvent.Effects, resources, audioEvent);
        }

        public static void ExportClipEffects(XmlElement eltClip, AudioEvent audioEvent, ResourceRegistry registry, ExportContext context)
        {
            ExportEffectList(eltClip, audioEvent.Effects, registry, context, audioEvent);
        }

        /// <param name="isFirstInTrack">
        /// True when this event is the earliest-starting event on the track.
        /// Track-level effects are only exported once per track (on this event)
        /// to prevent duplication when multiple events share the same track.
        /// </param>
        public static void ExportTrackEffects(XmlElement eltClip, Track track, bool isFirstInTrack, FcpXResources resources, LogCallback log)
        {
            // Only the earliest event on a track carries the track's effects, so a track with five
            // events yields one set of filters and one diagnostic, not five.
            if (!isFirstInTrack) return;
            // Returning here also skips the diagnostics, so a track with no effects adds nothing
            // to the loss summary.
            if (track.Effects.Count == 0) return;

            var context = resources.GetExportContext();
            if (context != null)
            {
                // With DisplayIndex 3, a track named Music becomes "Music" (track 3) and an
                // unnamed track becomes Track 3. The capital T differs from GetTrackLabel's
                // lower-case form.
                var trackLabel = string.IsNullOrEmpty(track.Name)
                    ? "Track " + track.DisplayIndex
                    : "\"" + track.Name + "\" (track " + track.DisplayIndex + ")";

                // In VegasMode the effects are reported as preserved, with an info entry and a
                // Success code, and TrackEffectsLost is not incremented.
                if (context.Mode == FcpXmlCompatibilityMode.VegasMode)
                {
                    context.Diagnostics.AddInfo(BuildTrackEffectLossMessage(trackLabel, GetEffectNames(track.Effects), context.Mode, true),
                        code: DiagnosticCode.Success);
                }
                else
                {
                    // Counts every effect on the track, bypassed ones included, because
                    // track.Effects.Count is used directly.
                    context.LossSummary.TrackEffectsLost += track.Effects.Count;
                    context.Diagnostics.AddLossyConversion(
                        BuildTrackEffectLossMessage(trackLabel, GetEffectNames(track.Effects), context.Mode, false),
                        FcpXmlLocalizedText.Export("Diagnostic_Export_E4658D7C0520"),
                        "Render the track effect to media before export, or use VegasMode to preserve track-effect identity for VEGAS roundtrip.",
                        code: DiagnosticCode.DataLoss);
                }
            }
            else if (log != null)
            {
                // Used only when the pool has no export context and a log callback was supplied.
                // Without either, the loss goes unreported here.
                log("Track " + track.DisplayIndex + ": " + track.Effects.Count + " track effect(s) \u2014 lost in non-VegasMode export (FCPXML limitation).");
            }
            // Calls the pool overload with no event, so any omission message built inside has no
            // clip, track or media part.
            ExportEffectList(eltClip, track.Effects, resources);
        }

        private static void ExportEffectList(XmlElement eltClip, Effects effects, FcpXResources resources, TrackEvent? trackEvent = null)
        {
            // The context is read once per list. A null context means effects are never omitted
            // and parameter diagnostics are discarded.
            var context = resources.GetExportContext();
            foreach (var effect in effects)
            {
                // Bypassed effects are skipped silently: no filter, no resource, no diagnostic and
                // no loss count.
                if (!effect.Bypass)
                {
                    // The omit flag drops every active effect regardless of its type or plug-in,
                    // so no filter element is written for any of them.
                    if (context != null && context.OmitUnsupportedEffects)
                    {
                        // Falls back from the description to the plug-in name, then to a fixed
                        // English placeholder. This name is for the message only; the filter's
                        // name attribute below always uses Description.
                        var effectName = !string.IsNullOrEmpty(effect.Description) ? effect.Description
                            : effect.PlugIn != null ? effect.PlugIn.Name
                            : "unknown effect";
                        context.LossSummary.EventEffectsDropped++;
                        context.Diagnostics.AddLossyConversion(
                            BuildEffectOmittedMessage(
                                effectName,
                                context.Mode,
                                GetClipDisplayName(trackEvent),
                                GetTrackLabel(trackEvent?.Track),
                                GetMediaPath(trackEvent)),
                            FcpXmlLocalizedText.Export("Diagnostic_Export_81438E36CB5A"),
                            FcpXmlLocalizedText.Export("Diagnostic_Export_9CDBD8EC0D25"),
                            code: DiagnosticCode.DataLoss);
                        // Skipping here happens before EnsureEffectResource, so an omitted effect
                        // creates no shared resource entry.
                        continue;
                    }
                    // Asks the pool for the effect's resource and uses the returned value as the
                    // filter's ref, which ties the clip-level filter to a resource declared
                    // elsewhere in the document.
                    var effectPath = resources.EnsureEffectResource(effect);
                    var eltFilter = XmlHelper.AddChild(eltClip, "filter");
                    eltFilter.SetAttribute("ref", effectPath);
                    eltFilter.SetAttribute("name", effect.Description);

                    // Only OFX effects get param children; for other effects the filter carries
                    // just ref and name.
                    if (effect.IsOFX)
                    {
                        ExportOFXParams(eltFilter, effect, context);
                    }
                }
            }
        }

        /// <summary>
        /// Registry-backed variant of <see cref="ExportEffectList(XmlElement, Effects, FcpXResources, TrackEvent?)"/>.
        /// The effect resource reference is obtained from the <see cref="ResourceRegistry"/>.
        /// Semantics mirror the pool-backed overload: same bypass/omit logic,
        /// same diagnostic message, and same OFX parameter rendering.
        /// </summary>
        private static void ExportEffectList(XmlElement eltClip, Effects effects, ResourceRegistry registry, ExportContext? context, TrackEvent? trackEvent = null)
        {
            // Missing inputs make the whole call a silent no-op, unlike the pool overload, which
            // has no such guards.
            if (eltClip == null || effects == null || registry == null)
                return;
            foreach (var effect in effects)
            {
                // Null entries and bypassed effects are skipped in the same way, with no
                // diagnostic.
                if (effect == null || effect.Bypass)
                    continue;
                if (context != null && context.OmitUnsupportedEffects)
                {
                    var effectName = !string.IsNullOrEmpty(effect.Description) ? effect.Description
                        : effect.PlugIn != null ? effect.PlugIn.Name
                        : "unknown effect";
                    // Increments once per dropped effect. With two active effects on one event,
                    // EventEffectsDropped rises by 2 and two lossy-conversion entries are added.
                    context.LossSummary.EventEffectsDropped++;
                    context.Diagnostics.AddLossyConversion(
                        BuildEffectOmittedMessage(
                            effectName,
                            context.Mode,
                            GetClipDisplayName(trackEvent),
                            GetTrackLabel(trackEvent?.Track),
                            GetMediaPath(trackEvent)),
                        FcpXmlLocalizedText.Export("Diagnostic_Export_81438E36CB5A"),
                        FcpXmlLocalizedText.Export("Diagnostic_Export_9CDBD8EC0D25"),
                        code: DiagnosticCode.DataLoss);
                    continue;
                }
                // The registry supplies the ref value here in place of the pool; everything after
                // this point matches the pool overload.
                var effectPath = registry.EnsureEffect(effect);
                var eltFilter = XmlHelper.AddChild(eltClip, "filter");
                eltFilter.SetAttribute("ref", effectPath);
                eltFilter.SetAttribute("name", effect.Description);

                if (effect.IsOFX)
                {
                    ExportOFXParams(eltFilter, effect, context);
                }
            }
        }

        /// <summary>
        /// Builds the diagnostic message emitted when an effect is dropped from a non-VegasMode export.
        /// Message format (English): "Effect '&lt;name&gt;' omitted in &lt;Mode&gt; export [on clip '&lt;clip&gt;'] [in &lt;track&gt;] [(media: &lt;path&gt;)]. This clip will appear unprocessed at the target application."
        /// </summary>
        public static string BuildEffectOmittedMessage(string effectName, FcpXmlCompatibilityMode mode, string? clipName, string? trackLabel, string? mediaPath)
        {
            // Example: effect "Blur", mode VegasMode, clip "Intro", track label "track 2", no
            // media path gives: Effect 'Blur' omitted in VegasMode export on clip 'Intro' in track
            // 2. This clip will appear unprocessed at the target application.
            var name = string.IsNullOrEmpty(effectName) ? "unknown effect" : effectName;
            var parts = new StringBuilder();
            parts.Append("Effect '");
            parts.Append(name);
            parts.Append("' omitted in ");
            parts.Append(mode.ToString());
            parts.Append(" export");
            // Each optional part is appended only when it is non-empty, so a call with null clip,
            // track and media still yields a complete sentence.
            if (!string.IsNullOrEmpty(clipName))
            {
                parts.Append(" on clip '");
                parts.Append(clipName);
                parts.Append("'");
            }
            if (!string.IsNullOrEmpty(trackLabel))
            {
                parts.Append(" in ");
                parts.Append(trackLabel);
            }
            if (!string.IsNullOrEmpty(mediaPath))
            {
                parts.Append(" (media: ");
                parts.Append(mediaPath);
                parts.Append(")");
            }
            parts.Append(". This clip will appear unprocessed at the target application.");
            return parts.ToString();
        }

        /// <summary>
        /// Builds the diagnostic message emitted when a track-level effect is lost.
        /// FCPXML has no container-level effect element; track effects are fundamentally not representable.
        /// </summary>
        public static string BuildTrackEffectLossMessage(string trackLabel, string effectNames, FcpXmlCompatibilityMode mode, bool preservedInVegasMetadata)
        {
            // Empty inputs are replaced by placeholders so the message never begins or lists with
            // an empty string.
            var label = string.IsNullOrEmpty(trackLabel) ? "Track" : trackLabel;
            var names = string.IsNullOrEmpty(effectNames) ? "unknown track effect" : effectNames;
            // The flag chooses between two wordings. The mode is named only in the loss wording.
            if (preservedInVegasMetadata)
            {
                return label + " has track-level effect(s): " + names + ". Effect identity is preserved in VEGAS metadata for roundtrip (VegasMode).";
            }
            return label + " has track-level effect(s): " + names + ". " +
                   "FCPXML has no track-effect concept; these effects will be lost at the target application because they cannot be represented in " + mode.ToString() + " mode.";
        }

        private static string GetEffectNames(Effects effects)
        {
            // A null or empty collection returns a localized placeholder rather than an empty
            // string.
            if (effects == null || effects.Count == 0) return FcpXmlLocalizedText.Export("UnknownTrackEffect");
            var sb = new StringBuilder();
            foreach (var e in effects)
            {
                // The localized separator goes before every name except the first, so three
                // effects yield two separators.
                if (sb.Length > 0) sb.Append(FcpXmlLocalizedText.Export("Diagnostic_Export_0A07F6594619"));
                // Fallback order is description, then plug-in name, then a localized placeholder,
                // so every effect adds some text.
                var name = !string.IsNullOrEmpty(e.Description) ? e.Description
                    : e.PlugIn != null ? e.PlugIn.Name
                    : FcpXmlLocalizedText.Export("UnknownEffect");
                sb.Append(name);
            }
            return sb.ToString();
        }

        /// <summary>Resolves a human-readable display name for a clip event; never null when a clip-like object is supplied.</summary>
        private static string? GetClipDisplayName(TrackEvent? trackEvent)
        {
            // Returns null only when no event is given. Otherwise the chain ends in a start-time
            // label, so the result is always non-null.
            if (trackEvent == null) return null;
            if (!string.IsNullOrEmpty(trackEvent.Name)) return trackEvent.Name;
            if (trackEvent.ActiveTake != null && !string.IsNullOrEmpty(trackEvent.ActiveTake.Name)) return trackEvent.ActiveTake.Name;
            if (trackEvent.ActiveTake != null && trackEvent.ActiveTake.Media != null)
            {
                var path = trackEvent.ActiveTake.Media.FilePath;
                // Example: with no event name and no take name, media path C:\clips\a.mp4 gives
                // a.mp4.
                if (!string.IsNullOrEmpty(path)) return System.IO.Path.GetFileName(path);
            }
            // The last fallback passes the event's start timecode into a localized format.
            return FcpXmlLocalizedText.Export("EventAt", (Timecode?)trackEvent.Start);
        }

        private static string? GetTrackLabel(Track? track)
        {
            if (track == null) return null;
            // With Name "Music" and DisplayIndex 3 this gives "Music" (track 3). Without a name it
            // gives track 3.
            if (!string.IsNullOrEmpty(track.Name)) return "\"" + track.Name + "\" (track " + track.DisplayIndex + ")";
            return "track " + track.DisplayIndex;
        }

        private static string? GetMediaPath(TrackEvent? trackEvent)
        {
            // Any missing link in event, active take or media yields null, which
            // BuildEffectOmittedMessage then leaves out of the message.
            if (trackEvent == null || trackEvent.ActiveTake == null || trackEvent.ActiveTake.Media == null)
                return null;
            return trackEvent.ActiveTake.Media.FilePath;
        }

        /// <summary>
        /// Exports OFX plugin parameters as FCPXML param children.
        ///
        /// FCPXML param element emitted per parameter:
        ///   name attribute     = parameter name
        ///   value attribute    = current (static) value as invariant culture string, for non-animated parameters
        ///   keyTimes / keyValues attributes when keyframes are present (animated parameter:
        ///     keyTimes = separated keyframe times,
        ///     keyValues = separated values in the same order)
        ///
        /// Keyframe times use the precise rational duration format.
        /// </summary>
        private static void ExportOFXParams(XmlElement eltFilter, Effect effect, ExportContext? context)
        {
            OFXEffect ofxEffect = effect.OFXEffect;
            // An effect flagged as OFX but lacking an OFXEffect object gets a filter with no
            // params and no diagnostic.
            if (ofxEffect == null)
            {
                return;
            }

            foreach (OFXParameter param in ofxEffect.Parameters)
            {
                // Each parameter has its own try, so one failing parameter adds a warning and the
                // loop goes on to the next.
                try
                {
                    // Animated parameters are written as keyframe lists only; they get no value
                    // attribute.
                    bool animated = IsParameterAnimated(param);
                    XmlElement eltParam = XmlHelper.AddChild(eltFilter, "param");
                    eltParam.SetAttribute("name", param.Name);
                    if (animated)
                    {
                        ExportAnimatedParameter(eltParam, param, context, effect.Description);
                    }
                    else
                    {
                        string value = OFXValueToString(param, context, effect.Description);
                        eltParam.SetAttribute("value", value);
                        // An empty string is a valid value for a string parameter, so only other
                        // types, including custom, trigger the empty-value warning.
                        if (string.IsNullOrEmpty(value) && !(param is OFXStringParameter))
                            AddEffectParameterExportDiagnostic(context != null ? context.Diagnostics : null, effect.Description, param.Name, "Parameter value was empty; unsupported parameter type or access failure.");
                    }
                }
                catch (Exception ex) { AddEffectParameterExportDiagnostic(context != null ? context.Diagnostics : null, effect.Description, param.Name, ex.Message); }
            }
        }

        public static void AddEffectParameterExportDiagnostic(DiagnosticCollector? diagnostics, string? effectName, string? parameterName, string? reason)
        {
            // With no collector, warnings are dropped, which is what happens whenever the export
            // context is null.
            if (diagnostics == null) return;
            diagnostics.AddWarning(
                FcpXmlLocalizedText.Export("Diagnostic_Export_6CDB81FA229B", parameterName ?? "unknown", effectName ?? "unknown effect", reason ?? "unknown reason"),
                FcpXmlLocalizedText.Export("Diagnostic_Export_817AC4602A12"),
                FcpXmlLocalizedText.Export("Diagnostic_Export_2577BB10F4D6"),
                code: DiagnosticCode.EffectSkipped);
        }

        /// <summary>
        /// Returns true if the parameter has at least one keyframe.
        /// </summary>
        internal static bool IsParameterAnimated(OFXParameter param)
        {
            try
            {
                // Each type is tested in turn and the first match decides. A type not listed here
                // counts as not animated.
                if (param is OFXDoubleParameter dbl)      return dbl.Keyframes.Count > 0;
                if (param is OFXDouble2DParameter d2)     return d2.Keyframes.Count > 0;
                if (param is OFXDouble3DParameter d3)     return d3.Keyframes.Count > 0;
                if (param is OFXRGBParameter rgb)         return rgb.Keyframes.Count > 0;
                if (param is OFXRGBAParameter rgba)       return rgba.Keyframes.Count > 0;
                if (param is OFXIntegerParameter intP)    return intP.Keyframes.Count > 0;
                if (param is OFXInteger2DParameter i2)    return i2.Keyframes.Count > 0;
                if (param is OFXInteger3DParameter i3)    return i3.Keyframes.Count > 0;
                if (param is OFXBooleanParameter boolP)   return boolP.Keyframes.Count > 0;
                if (param is OFXChoiceParameter choice)   return choice.Keyframes.Count > 0;
                if (param is OFXStringParameter strP)     return strP.Keyframes.Count > 0;
                if (param is OFXCustomParameter custom)   return custom.Keyframes.Count > 0;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Extracts keyframe times and values from an animated OFX parameter and writes
        /// them as keyTimes / keyValues attributes on the FCPXML param element.
        ///
        /// Times are expressed as FcpXCommon.GetPreciseDuration(nanos) strings.
        /// String and custom values are base64-encoded.
        ///
        /// If keyframe extraction fails for any reason, a diagnostic is added
        /// rather than failing the whole export.
        /// </summary>
        internal static void ExportAnimatedParameter(XmlElement eltParam, OFXParameter param, ExportContext? context, string? effectName)
        {
            // Two builders are filled in step, so the Nth time in keyTimes always pairs with the
            // Nth value in keyValues.
            var keyTimes  = new StringBuilder();
            var keyValues = new StringBuilder();

            try
            {
                // Only one branch runs. Its Count > 0 test matches IsParameterAnimated, so a
                // parameter that reaches here normally has entries.
                if (param is OFXDoubleParameter dbl && dbl.Keyframes.Count > 0)
                {
                    foreach (OFXDoubleKeyframe kf in dbl.Keyframes)
                        AppendKeyframe(keyTimes, keyValues, kf.Time, kf.Value.ToString("G6", CultureInfo.InvariantCulture));
                }
                else if (param is OFXDouble2DParameter d2 && d2.Keyframes.Count > 0)
                {
                    foreach (OFXDouble2DKeyframe kf in d2.Keyframes)
                    {
                        // Components of one keyframe are joined by single spaces. For example X
                        // 0.5 and Y -1 give 0.5 -1.
                        string v = kf.Value.X.ToString("G6", CultureInfo.InvariantCulture) + " " + kf.Value.Y.ToString("G6", CultureInfo.InvariantCulture);
                        AppendKeyframe(keyTimes, keyValues, kf.Time, v);
                    }
                }
                else if (param is OFXDouble3DParameter d3 && d3.Keyframes.Count > 0)
                {
                    foreach (OFXDouble3DKeyframe kf in d3.Keyframes)
                    {
                        string v = kf.Value.X.ToString("G6", CultureInfo.InvariantCulture) + " "
                                 + kf.Value.Y.ToString("G6", CultureInfo.InvariantCulture) + " "
                                 + kf.Value.Z.ToString("G6", CultureInfo.InvariantCulture);
                        AppendKeyframe(keyTimes, keyValues, kf.Time, v);
                    }
                }
                else if (param is OFXRGBParameter rgb && rgb.Keyframes.Count > 0)
                {
                    foreach (OFXRGBKeyframe kf in rgb.Keyframes)
                    {
                        // Colour channels are written in R G B order, matching the static form
                        // produced by OFXValueToString.
                        string v = kf.Value.R.ToString("G6", CultureInfo.InvariantCulture) + " "
                                 + kf.Value.G.ToString("G6", CultureInfo.InvariantCulture) + " "
                                 + kf.Value.B.ToString("G6", CultureInfo.InvariantCulture);
                        AppendKeyframe(keyTimes, keyValues, kf.Time, v);
                    }
                }
                else if (param is OFXRGBAParameter rgba && rgba.Keyframes.Count > 0)
                {
                    foreach (OFXRGBAKeyframe kf in rgba.Keyframes)
                    {
                        string v = kf.Value.R.ToString("G6", CultureInfo.InvariantCulture) + " "
                                 + kf.Value.G.ToString("G6", CultureInfo.InvariantCulture) + " "
                                 + kf.Value.B.ToString("G6", CultureInfo.InvariantCulture) + " "
                                 + kf.Value.A.ToString("G6", CultureInfo.InvariantCulture);
                        AppendKeyframe(keyTimes, keyValues, kf.Time, v);
                    }
                }
                else if (param is OFXIntegerParameter ip && ip.Keyframes.Count > 0)
                {
                    foreach (OFXIntegerKeyframe kf in ip.Keyframes)
                        AppendKeyframe(keyTimes, keyValues, kf.Time, kf.Value.ToString(CultureInfo.InvariantCulture));
                }
                else if (param is OFXInteger2DParameter i2 && i2.Keyframes.Count > 0)
                {
                    foreach (OFXInteger2DKeyframe kf in i2.Keyframes)
                    {
                        string v = kf.Value.X.ToString(CultureInfo.InvariantCulture) + " " + kf.Value.Y.ToString(CultureInfo.InvariantCulture);
                        AppendKeyframe(keyTimes, keyValues, kf.Time, v);
                    }
                }
                else if (param is OFXInteger3DParameter i3 && i3.Keyframes.Count > 0)
                {
                    foreach (OFXInteger3DKeyframe kf in i3.Keyframes)
                    {
                        string v = kf.Value.X.ToString(CultureInfo.InvariantCulture) + " "
                                 + kf.Value.Y.ToString(CultureInfo.InvariantCulture) + " "
                                 + kf.Value.Z.ToString(CultureInfo.InvariantCulture);
                        AppendKeyframe(keyTimes, keyValues, kf.Time, v);
                    }
                }
                else if (param is OFXBooleanParameter bp && bp.Keyframes.Count > 0)
                {
                    foreach (OFXBooleanKeyframe kf in bp.Keyframes)
                        AppendKeyframe(keyTimes, keyValues, kf.Time, kf.Value ? "1" : "0");
                }
                else if (param is OFXChoiceParameter cp && cp.Keyframes.Count > 0)
                {
                    foreach (OFXChoiceKeyframe kf in cp.Keyframes)
                        AppendKeyframe(keyTimes, keyValues, kf.Time, kf.Value.Index.ToString(CultureInfo.InvariantCulture));
                }
                else if (param is OFXStringParameter sp && sp.Keyframes.Count > 0)
                {
                    foreach (OFXStringKeyframe kf in sp.Keyframes)
                        AppendKeyframe(keyTimes, keyValues, kf.Time, EncodeTextKeyframeValue(kf.Value));
                }
                else if (param is OFXCustomParameter cp2 && cp2.Keyframes.Count > 0)
                {
                    foreach (OFXCustomKeyframe kf in cp2.Keyframes)
                        AppendKeyframe(keyTimes, keyValues, kf.Time, EncodeTextKeyframeValue(kf.Value));
                }

                // Attributes are set only after all keyframes are read, so an exception part-way
                // through writes neither list.
                if (keyTimes.Length > 0)
                {
                    eltParam.SetAttribute("keyTimes",  keyTimes.ToString());
                    eltParam.SetAttribute("keyValues", keyValues.ToString());
                }
            }
            catch (Exception ex)
            {
                // Failures become a warning rather than stopping the export, and the parameter
                // element keeps its name attribute.
                AddEffectParameterExportDiagnostic(context != null ? context.Diagnostics : null,
                    effectName,
                    param != null ? param.Name : "unknown",
                    ex.Message);
            }
        }

        /// <summary>Appends one keyframe time+value pair to the separated accumulators.</summary>
        private static void AppendKeyframe(StringBuilder keyTimes, StringBuilder keyValues, Timecode time, string value)
        {
            // A separator is placed before every pair except the first, and the same separator
            // text is used in both lists so their counts stay equal.
            if (keyTimes.Length > 0)
            {
                keyTimes.Append(FcpXmlLocalizedText.Export("Diagnostic_Export_41B805EA7AC0"));
                keyValues.Append(FcpXmlLocalizedText.Export("Diagnostic_Export_41B805EA7AC0"));
            }
            // Keyframe times are converted from the timecode's nanosecond count by
            // FcpXCommon.GetPreciseDuration.
            keyTimes.Append(FcpXCommon.GetPreciseDuration(time.Nanos));
            keyValues.Append(value);
        }

        internal static string EncodeTextKeyframeValue(string? value)
        {
            // Null is encoded as an empty string, giving the bare prefix base64: followed by
            // nothing. Example: Hi becomes base64:SGk=.
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            return "base64:" + Convert.ToBase64String(bytes);
        }

        internal static string DecodeTextKeyframeValue(string? value)
        {
            // Reverses EncodeTextKeyframeValue. Values without the exact, case-sensitive prefix
            // are returned unchanged, and null becomes an empty string.
            if (value == null || !value.StartsWith("base64:", StringComparison.Ordinal))
                return value ?? string.Empty;

            // Text after the prefix that is not valid base64 makes Convert.FromBase64String throw
            // a FormatException, which is not caught here.
            byte[] bytes = Convert.FromBase64String(value.Substring("base64:".Length));
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Converts the current static value of an OFX parameter to a string suitable for FCPXML.
        /// </summary>
        internal static string OFXValueToString(OFXParameter param)
        {
            // With a null context, any diagnostics raised during conversion are discarded.
            return OFXValueToString(param, null, null);
        }

        private static string OFXValueToString(OFXParameter param, ExportContext? context, string? effectName)
        {
            // A null parameter yields an empty string with no diagnostic.
            if (param == null)
            {
                return string.Empty;
            }

            try
            {
                // The static formats match the keyframe formats, with G6 for doubles and
                // space-separated components, so static and animated values read alike.
                if (param is OFXDoubleParameter doubleP)      return doubleP.Value.ToString("G6", CultureInfo.InvariantCulture);
                if (param is OFXDouble2DParameter d2)         return d2.Value.X.ToString("G6", CultureInfo.InvariantCulture) + " " + d2.Value.Y.ToString("G6", CultureInfo.InvariantCulture);
                if (param is OFXDouble3DParameter d3)         return d3.Value.X.ToString("G6", CultureInfo.InvariantCulture) + " " + d3.Value.Y.ToString("G6", CultureInfo.InvariantCulture) + " " + d3.Value.Z.ToString("G6", CultureInfo.InvariantCulture);
                // RGBA is tested before RGB. The first type that matches decides how many channels
                // are written.
                if (param is OFXRGBAParameter rgba)           return rgba.Value.R.ToString("G6", CultureInfo.InvariantCulture) + " " + rgba.Value.G.ToString("G6", CultureInfo.InvariantCulture) + " " + rgba.Value.B.ToString("G6", CultureInfo.InvariantCulture) + " " + rgba.Value.A.ToString("G6", CultureInfo.InvariantCulture);
                if (param is OFXRGBParameter rgb)             return rgb.Value.R.ToString("G6", CultureInfo.InvariantCulture) + " " + rgb.Value.G.ToString("G6", CultureInfo.InvariantCulture) + " " + rgb.Value.B.ToString("G6", CultureInfo.InvariantCulture);
                if (param is OFXBooleanParameter boolP)       return boolP.Value ? "1" : "0";
                if (param is OFXIntegerParameter intP)        return intP.Value.ToString(CultureInfo.InvariantCulture);
                if (param is OFXInteger2DParameter i2)        return i2.Value.X.ToString(CultureInfo.InvariantCulture) + " " + i2.Value.Y.ToString(CultureInfo.InvariantCulture);
                if (param is OFXInteger3DParameter i3)        return i3.Value.X.ToString(CultureInfo.InvariantCulture) + " " + i3.Value.Y.ToString(CultureInfo.InvariantCulture) + " " + i3.Value.Z.ToString(CultureInfo.InvariantCulture);
                if (param is OFXChoiceParameter choiceP)      return choiceP.Value.Index.ToString(CultureInfo.InvariantCulture);
                // A null string or custom value becomes empty. Unlike keyframes, static text is
                // written as-is, without base64.
                if (param is OFXStringParameter strP)         return strP.Value ?? string.Empty;
                if (param is OFXCustomParameter custom)       return custom.Value ?? string.Empty;
                // Reached only for a parameter type not listed above. The warning names the
                // runtime type, and the method then returns empty.
                AddEffectParameterExportDiagnostic(context != null ? context.Diagnostics : null,
                    effectName,
                    param.Name,
                    "Unknown OFX parameter type " + param.GetType().Name + ".");
            }
            catch (Exception ex) { AddEffectParameterExportDiagnostic(context != null ? context.Diagnostics : null, effectName, param != null ? param.Name : "unknown", ex.Message); }
            // Every failure ends with an empty string, which ExportOFXParams writes as the value
            // attribute.
            return string.Empty;
        }

        public static void ExportAudioRole(XmlElement eltClip, AudioEvent audioEvent)
        {
            string roleName = ResolveRole(audioEvent.Track);
            // The role is marked active only when neither the event nor its track is muted. Muting
            // either one makes it inactive.
            AudioMapper.ApplyAudioRole(eltClip, roleName, !audioEvent.Mute && !audioEvent.Track.Mute);
        }

        private static string ResolveRole(Track track)
        {
            return AudioMapper.ResolveRoleName(track);
        }

        /// <summary>
        /// Exports the track name as a note element.
        /// </summary>
        public static void ExportTrackAnnotation(XmlElement eltClip, TrackEvent trackEvent)
        {
            String annotation = trackEvent.Track.Name;
            if (!string.IsNullOrEmpty(annotation))
            {
                // Reuses the first existing note child, so repeated calls replace its text instead
                // of adding more note elements.
                XmlElement? eltNote = eltClip["note"];
                if (eltNote == null)
                {
                    eltNote = XmlHelper.AddChild(eltClip, "note");
                }
                // Setting InnerText replaces any text or child nodes the note already had with the
                // track name.
                eltNote.InnerText = annotation;
            }
        }
    }
}
