/*
 * Writes VEGAS transitions and clip fades into an FCPXML document as transition elements and fade
 * children of a clip's adjust element. ExportTransition places a transition element in the spine
 * and registers its effect through the shared ResourceRegistry. It then attaches filter children
 * and, in VegasMode only, hands the element to TransitionExporter for the full effect data.
 * ExportFadeIn and ExportFadeOut share ExportFade, which reuses or creates the adjust and param
 * elements before adding the fade. Anything that cannot be expressed outside VegasMode is reported
 * to the diagnostics report rather than dropped silently.
 */
using CalsaVel.Vegas;
using System;
using System.Xml;
using VegasScripts.FcpX;

namespace VegasScripts
{
    /// <summary>
    /// Exports transitions and fades. Resolve-visible dissolves are normalized to Cross Dissolve;
    /// specialty transition effects are written in full only in VEGAS mode.
    /// </summary>
    public sealed class TransitionMapper
    {
        private readonly FcpxmlVersionProfile _version;
        private readonly ExportDiagnosticsReport _diag;
        private readonly ResourceRegistry _registry;
        /// <summary>
        /// Frame-duration string handed to FcpXSequence.GetDuration for every frame-to-time
        /// conversion in this class.
        /// </summary>
        private readonly string _frameDuration;
        /// <summary>
        /// Optional; wherever the mode is checked, a null context is treated the same as not being
        /// in VegasMode.
        /// </summary>
        private readonly FcpX.ExportContext _context;

        /// <summary>
        /// Creates a new TransitionMapper instance.
        /// </summary>
        public TransitionMapper(FcpxmlVersionProfile version, ExportDiagnosticsReport diag, ResourceRegistry registry, string frameDuration, FcpX.ExportContext context = null)
        {
            // Every dependency except the context must be non-null, so later calls never check
            // them again.
            _version = version ?? throw new ArgumentNullException("version");
            _diag = diag ?? throw new ArgumentNullException("diag");
            _registry = registry ?? throw new ArgumentNullException("registry");
            _frameDuration = frameDuration ?? throw new ArgumentNullException("frameDuration");
            _context = context;
        }

        /// <summary>
        /// Normalizes dissolves that Resolve may not expose in Timeline -> Transition search.
        /// The source VEGAS name remains available in VEGAS Mode and diagnostics.
        /// </summary>
        public static string GetResolveCompatibleTransitionName(string sourceName)
        {
            // Every path returns "Cross Dissolve"; for example both "Crossfade" and "Page Peel"
            // map to it, so the source name survives only in diagnostics and the VegasMode effect
            // data.
            if (string.IsNullOrWhiteSpace(sourceName))
                return "Cross Dissolve";

            string trimmed = sourceName.Trim();
            if (IsStandardDissolveName(trimmed))
                return "Cross Dissolve";

            return "Cross Dissolve";
        }

        /// <summary>
        /// Returns true when the supplied transition is a VEGAS-standard dissolve family.
        /// </summary>
        public static bool IsStandardDissolveName(string name)
        {
            // A blank or null name counts as part of the standard dissolve family.
            if (string.IsNullOrWhiteSpace(name))
                return true;

            string trimmed = name.Trim();
            // Matching is case-insensitive after trimming, so " crossfade " matches.
            return trimmed.Equals("Cross Dissolve", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("Cross Fade", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("Crossfade", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("Resolve Audio Cross Fade", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Exports a transition between two clips.
        /// </summary>
        public void ExportTransition(XmlElement eltSpine, XmlElement eltRefClip, long offsetFrames, long durationFrames, Effect transitionEffect, TrackEvent trackEvent, CurveType outgoingCurve = CurveType.Linear, CurveType incomingCurve = CurveType.Linear)
        {
            // A null effect is treated as a plain Cross Dissolve, which also means no fallback
            // diagnostic is raised for it.
            string vegasName = transitionEffect != null ? transitionEffect.Description : "Cross Dissolve";
            string outputName = GetResolveCompatibleTransitionName(vegasName);

            // Because the output name is always "Cross Dissolve", any real effect whose
            // description is not "cross dissolve" (ignoring case) is reported, including "Cross
            // Fade".
            if (transitionEffect != null && !vegasName.Equals(outputName, StringComparison.OrdinalIgnoreCase))
            {
                // The offset time string locates the transition; event, track and media path are
                // passed so the diagnostic can point at the source clip, and the flag records
                // whether VegasMode will keep the original effect.
                FcpXSequence.AddTransitionFallbackDiagnostic(_context, vegasName, Duration(offsetFrames), _context != null && _context.Mode == FcpX.FcpXmlCompatibilityMode.VegasMode, GetEventName(trackEvent), GetTrackName(trackEvent), GetMediaPath(trackEvent));
            }

            // Non-linear curves are only lossy outside VegasMode; inside it, TransitionExporter
            // carries the effect itself.
            if ((outgoingCurve != CurveType.Linear || incomingCurve != CurveType.Linear) &&
                (_context == null || _context.Mode != FcpX.FcpXmlCompatibilityMode.VegasMode))
            {
                _diag.LossyConversion(
                    "Transition curve",
                    "The standard Cross Dissolve at " + Duration(offsetFrames) + " cannot encode VEGAS fade curves " + outgoingCurve.ToString() + " / " + incomingCurve.ToString() + ". Timing is preserved and the target application's standard dissolve curve is used.",
                    "Use VegasMode for exact VEGAS fade-curve roundtripping.");
            }

            // Zero or negative lengths are clamped to one frame after the warning; diagnostics
            // above have already been emitted with the original timing.
            if (durationFrames <= 0)
            {
                _diag.Warning("Transition", "Encountered non-positive transition duration; using 1 frame fallback.", null);
                durationFrames = 1;
            }

            // EnsureEffect supplies the resource id used as the ref on both the transition and its
            // filter children.
            string transitionEffectId = _registry.EnsureEffect(outputName, FcpXCommon.GetEffectUidOrDefault(outputName));

            XmlElement eltTransition = eltSpine.OwnerDocument.CreateElement("transition");
            // Inserting before the reference clip puts the transition ahead of that clip in spine
            // order; with no reference clip it goes at the end.
            if (eltRefClip != null)
            {
                eltSpine.InsertBefore(eltTransition, eltRefClip);
            }
            else
            {
                eltSpine.AppendChild(eltTransition);
            }

            eltTransition.SetAttribute("offset", Duration(offsetFrames));
            eltTransition.SetAttribute("ref", transitionEffectId);
            eltTransition.SetAttribute("name", outputName);
            eltTransition.SetAttribute("duration", Duration(durationFrames));

            // Add filter reference for effect
            AddTransitionFilter(eltTransition, eltRefClip, transitionEffectId, outputName);

            // This step runs only after the filters exist, so the VEGAS effect data is written
            // into the already-populated transition element.
            if (_context != null && _context.Mode == FcpX.FcpXmlCompatibilityMode.VegasMode && transitionEffect != null)
            {
                FcpX.TransitionExporter transitionExporter = new FcpX.TransitionExporter(_context, eltSpine.OwnerDocument, null);
                transitionExporter.ExportTransitionEffect(eltTransition, transitionEffect);
            }
        }

        /// <summary>
        /// Exports a fade-in effect.
        /// </summary>
        public void ExportFadeIn(XmlElement eltClip, long durationFrames, MediaType mediaType, CurveType curve = CurveType.Linear, float gain = 1.0f)
        {
            ExportFade(eltClip, "fadeIn", durationFrames, mediaType, curve, gain);
        }

        /// <summary>
        /// Exports a fade-out effect.
        /// </summary>
        public void ExportFadeOut(XmlElement eltClip, long durationFrames, MediaType mediaType, CurveType curve = CurveType.Linear, float gain = 1.0f)
        {
            ExportFade(eltClip, "fadeOut", durationFrames, mediaType, curve, gain);
        }

        /// <summary>
        /// Exports a fade effect (in or out).
        /// </summary>
        private void ExportFade(XmlElement eltClip, string fadeType, long durationFrames, MediaType mediaType, CurveType curve, float gain)
        {
            // Check if adjust-volume or adjust-blend element already exists
            string adjustElementName = mediaType == MediaType.Video ? "adjust-blend" : "adjust-volume";
            // The indexer returns the first child with that name, so a fade-in and a later
            // fade-out on the same clip share one adjust element and one param.
            XmlElement eltAdjust = eltClip[adjustElementName];
            if (eltAdjust == null)
            {
                eltAdjust = eltClip.OwnerDocument.CreateElement(adjustElementName);
                // A newly created adjust element is prepended so it becomes the clip's first
                // child.
                eltClip.PrependChild(eltAdjust);
            }

            // Add param element for fade
            XmlElement eltParam = eltAdjust["param"];
            if (eltParam == null)
            {
                eltParam = XmlHelper.AddChild(eltAdjust, "param");
            }
            // The name is set on every call, including when the param already existed.
            eltParam.SetAttribute("name", "amount");

            // Check for existing fade
            if (eltParam[fadeType] != null)
            {
                // The adjust and param elements may already have been created or renamed by the
                // time a duplicate is skipped.
                _diag.Warning("Fade", "Clip already has a " + fadeType + " element; skipping duplicate.", null);
                return;
            }

            // Add fade element
            XmlElement eltFade = XmlHelper.AddChild(eltParam, fadeType);
            string fcpxmlCurve = MapVegasCurveToFcpxml(curve);
            eltFade.SetAttribute("type", fcpxmlCurve);
            eltFade.SetAttribute("duration", Duration(durationFrames));

            // Gain is written only when it differs from 1 by more than 0.0001; for example 0.5 is
            // written as "0.5" using invariant culture, so the decimal separator does not depend
            // on locale.
            if (Math.Abs(gain - 1.0f) > 0.0001f)
            {
                eltFade.SetAttribute("gain", gain.ToString("G6", System.Globalization.CultureInfo.InvariantCulture));
            }

            // The fade is still written with the approximate curve; only the diagnostic depends on
            // the mode.
            if (curve != CurveType.Linear && (_context == null || _context.Mode != FcpX.FcpXmlCompatibilityMode.VegasMode))
            {
                _diag.LossyConversion(
                    "Fade curve",
                    "VEGAS " + curve.ToString() + " was mapped to the standard FCPXML '" + fcpxmlCurve + "' curve for " + fadeType + ". The timing is exact, but the curve is an approximation.",
                    "Use VegasMode for exact VEGAS curve restoration.");
            }
        }

        /// <summary>
        /// Maps a VEGAS curve profile to a native FCPXML fade curve.
        /// FCPXML fade curve is currently limited to linear, easeIn, easeOut, easeInOut.
        /// </summary>
        public static string MapVegasCurveToFcpxml(CurveType curve)
        {
            // Smooth and Sharp both become easeInOut, and the reverse mapping turns easeInOut back
            // into Smooth, so Sharp does not round-trip.
            switch (curve)
            {
                case CurveType.Smooth:
                    return "easeInOut";
                case CurveType.Slow:
                    return "easeIn";
                case CurveType.Fast:
                    return "easeOut";
                case CurveType.Sharp:
                    return "easeInOut";
                // Linear and any other curve value fall through to linear.
                default:
                    return "linear";
            }
        }

        /// <summary>
        /// Maps a native FCPXML fade curve to the closest VEGAS curve profile.
        /// </summary>
        public static CurveType MapFcpxmlCurveToVegas(string type)
        {
            // Null becomes an empty string, and the value is trimmed and lower-cased, so "EaseIn"
            // or " easein " both give Slow; anything unrecognised gives Linear.
            switch ((type ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "easein": return CurveType.Slow;
                case "easeout": return CurveType.Fast;
                case "easeinout": return CurveType.Smooth;
                default: return CurveType.Linear;
            }
        }

        /// <summary>
        /// Prefers the event name, falls back to the active take's name, and returns null when
        /// neither is available.
        /// </summary>
        private static string GetEventName(TrackEvent trackEvent)
        {
            if (trackEvent == null)
                return null;
            if (!string.IsNullOrEmpty(trackEvent.Name))
                return trackEvent.Name;
            return trackEvent.ActiveTake != null ? trackEvent.ActiveTake.Name : null;
        }

        /// <summary>
        /// For example, a track named "Music" with DisplayIndex 2 gives "Music (track 2)", and an
        /// unnamed track gives "track 2".
        /// </summary>
        private static string GetTrackName(TrackEvent trackEvent)
        {
            if (trackEvent == null || trackEvent.Track == null)
                return null;
            if (!string.IsNullOrEmpty(trackEvent.Track.Name))
                return trackEvent.Track.Name + " (track " + trackEvent.Track.DisplayIndex + ")";
            return "track " + trackEvent.Track.DisplayIndex;
        }

        /// <summary>
        /// Returns null if the event, its active take or the take's media is missing.
        /// </summary>
        private static string GetMediaPath(TrackEvent trackEvent)
        {
            return trackEvent != null && trackEvent.ActiveTake != null && trackEvent.ActiveTake.Media != null
                ? trackEvent.ActiveTake.Media.FilePath
                : null;
        }

        /// <summary>
        /// Adds filter references to a transition element.
        /// </summary>
        private static void AddTransitionFilter(XmlElement eltTransition, XmlElement eltRefClip, string effectId, string effectName)
        {
            // Only a reference clip element named "audio" counts as audio; a null reference clip
            // is handled as video.
            bool isAudio = eltRefClip != null && eltRefClip.Name == "audio";
            bool hasVideo = !isAudio;

            // Add video filter if this is a video transition
            if (hasVideo)
            {
                // A non-audio transition therefore ends up with filter-video followed by
                // filter-audio.
                AddTransitionFilterChild(eltTransition, "filter-video", effectId, effectName);
            }

            // Add audio filter if this is an audio transition
            if (isAudio)
            {
                // Both branches add filter-audio, so every transition receives one, and an audio
                // transition receives only that filter.
                AddTransitionFilterChild(eltTransition, "filter-audio", effectId, effectName);
            }
            else
            {
                AddTransitionFilterChild(eltTransition, "filter-audio", effectId, effectName);
            }
        }

        /// <summary>
        /// Adds a filter reference child element.
        /// </summary>
        private static void AddTransitionFilterChild(XmlElement eltTransition, string elementName, string effectId, string effectName)
        {
            // Each filter is appended after any existing children, so filters appear in the order
            // they are added.
            XmlElement eltFilter = eltTransition.OwnerDocument.CreateElement(elementName);
            eltFilter.SetAttribute("ref", effectId);
            eltFilter.SetAttribute("name", effectName);
            eltTransition.AppendChild(eltFilter);
        }

        /// <summary>
        /// Converts frames to FCPXML duration string.
        /// </summary>
        private string Duration(long frames)
        {
            // Converts a frame count to the FCPXML time string that GetDuration produces for the
            // stored frame duration.
            return FcpXSequence.GetDuration(frames, _frameDuration);
        }
    }
}
