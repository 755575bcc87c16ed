/*
 * Turns FCPXML transition and fade elements into fade-in and fade-out settings on VEGAS track
 * events. TimelineBuilder calls ApplyTransition for a transition that precedes a clip, and
 * ApplyFadeIn/ApplyFadeOut for fadeIn/fadeOut found under adjust-blend or adjust-volume params.
 * Durations are converted by this class's own ParseTime. A duration that parses to zero frames
 * leaves the event's fades unchanged.
 */
using System;
using System.Globalization;
using System.Xml;
using CalsaVel.Vegas;
using VegasScripts.Import.FcpX;

namespace VegasScripts.FcpXImport
{
    /// <summary>
    /// Maps FCPXML transitions to VEGAS event-level fade constructs.
    /// </summary>
    public sealed class TransitionFactory
    {
        private readonly Project _project;
        private readonly ImportDiagnosticsReport _diag;

        public TransitionFactory(Project project, ImportDiagnosticsReport diag)
        {
            _project = project ?? throw new ArgumentNullException("project");
            _diag = diag ?? throw new ArgumentNullException("diag");
        }

        /// <summary>
        /// Applies a transition element to the following VEGAS event as a fade-in.
        /// </summary>
        public void ApplyTransition(XmlElement eltTransition, TrackEvent trackEvent)
        {
            // A transition becomes a linear fade-in on the event that follows it, with the
            // transition's length.
            if (eltTransition == null || trackEvent == null) return;

            string durExpr = eltTransition.GetAttribute("duration");
            var dur = ParseTime(durExpr);

            // With a zero or unparsable duration nothing is set and no lossy-conversion message is
            // logged, even for unsupported transition types.
            if (dur.FrameCount > 0)
            {
                trackEvent.FadeIn.Length = dur;
                trackEvent.FadeIn.Curve = CurveType.Linear;

                // Check for known transition types
                string transName = GetTransitionDisplayName(eltTransition);
                // An empty or missing display name is not reported; any name other than "Cross
                // Dissolve" is reported as a lossy conversion.
                if (!string.IsNullOrEmpty(transName) && transName != "Cross Dissolve")
                {
                    _diag.LossyConversion("Transition", "Transition '" + transName + "' mapped to linear fade-in. VEGAS does not support this transition type from FCPXML.");
                }
            }
        }

        public static string GetTransitionDisplayName(XmlElement eltTransition)
        {
            return SpineNormalizer.GetTransitionDisplayName(eltTransition);
        }

        public void ApplyFadeIn(XmlElement eltFade, TrackEvent trackEvent)
        {
            if (eltFade == null || trackEvent == null) return;

            string durExpr = eltFade.GetAttribute("duration");
            var dur = ParseTime(durExpr);

            if (dur.FrameCount > 0)
            {
                trackEvent.FadeIn.Length = dur;
                // The fade curve comes from the element's `type` attribute through
                // TransitionMapper.
                trackEvent.FadeIn.Curve = MapFadeType(eltFade.GetAttribute("type"));
            }
        }

        public void ApplyFadeOut(XmlElement eltFade, TrackEvent trackEvent)
        {
            if (eltFade == null || trackEvent == null) return;

            string durExpr = eltFade.GetAttribute("duration");
            var dur = ParseTime(durExpr);

            if (dur.FrameCount > 0)
            {
                trackEvent.FadeOut.Length = dur;
                trackEvent.FadeOut.Curve = MapFadeType(eltFade.GetAttribute("type"));
            }
        }

        /// <summary>
        /// Unlike TimelineBuilder.ParseTime, values are read as invariant-culture doubles, so both
        /// "1.5s" and "3/2s" give 1.5 seconds. Any non-zero denominator is accepted, and unparsable
        /// input gives 0 frames.
        /// </summary>
        private CalsaVel.Vegas.Timecode ParseTime(string expr)
        {
            if (string.IsNullOrEmpty(expr)) return ProjectTimecode.FromFrames(_project, 0);
            if (expr == "0s") return ProjectTimecode.FromFrames(_project, 0);

            if (expr.EndsWith("s"))
            {
                string rational = expr.Substring(0, expr.Length - 1);
                var parts = rational.Split('/');
                if (parts.Length == 1)
                {
                    double secs;
                    if (double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out secs))
                        return ProjectTimecode.FromSeconds(_project, secs);
                }
                else if (parts.Length == 2)
                {
                    double num, den;
                    if (double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out num) && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out den) && den != 0)
                        return ProjectTimecode.FromSeconds(_project, num / den);
                }
            }
            return ProjectTimecode.FromFrames(_project, 0);
        }

        private CalsaVel.Vegas.CurveType MapFadeType(string type)
        {
            return TransitionMapper.MapFcpxmlCurveToVegas(type);
        }
    }
}
