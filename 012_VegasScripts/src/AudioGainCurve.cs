/*
 * Converts the extra gain on an audio event, but not the source loudness, between Vegas events and
 * FCPXML adjust-volume elements. The gain is a linear factor plus optional points keyed by
 * event-local nanoseconds. FromVegas multiplies track volume by the normalize gain and samples the
 * track's volume envelope at the event start, at interior envelope points and at the event end.
 * TryParse reads FCPXML keyframes or a single amount. Combine multiplies several curves at every
 * keyframe time they have between them. WriteFcpxml writes the result back as decibels, and every
 * gain is forced through SanitizeLinearGain to a finite non-negative value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using CalsaVel.Vegas;

namespace VegasScripts
{
    /// <summary>
    /// Exchange-neutral representation of a Vegas audio event gain.  The curve stores only the additional
    /// event/envelope gain, never source media loudness.
    /// </summary>
    public sealed class AudioGainCurve
    {
        /// <summary>
        /// Linear factor where 1.0 is unity. For animated curves, TryParse and Combine set it to
        /// the first point's gain, while FromVegas keeps track volume times normalize gain.
        /// </summary>
        public double StaticGain { get; private set; } = 1.0;
        /// <summary>
        /// Times are event-local nanoseconds; TryParse sorts them, Combine inserts them in
        /// ascending SortedSet order, and FromVegas adds start, envelope-order interior points,
        /// then end.
        /// </summary>
        private readonly List<Point> points = new List<Point>();
        /// <summary>
        /// When false, WriteFcpxml emits nothing and Combine skips the curve.
        /// </summary>
        public bool IsExplicit { get; private set; }
        public bool IsAnimated { get; private set; }
        public IReadOnlyList<Point> Points => points.AsReadOnly();

        public static AudioGainCurve FromVegas(AudioEvent audioEvent)
        {
            if (audioEvent == null) throw new ArgumentNullException(nameof(audioEvent));
            var track = (AudioTrack)audioEvent.Track;
            // Example: track volume 0.5 with normalize gain 2.0 gives 1.0, which is unity, so
            // without an envelope the curve is not explicit.
            double normalizationGain = audioEvent.Normalize ? audioEvent.NormalizeGain : 1.0;
            double staticGain = SanitizeLinearGain(track.Volume * normalizationGain);
            var volumeEnvelope = track.Envelopes.FindByType(EnvelopeType.Volume);
            var result = new AudioGainCurve
            {
                IsExplicit = volumeEnvelope != null || Math.Abs(staticGain - 1.0) > 1e-9,
                IsAnimated = volumeEnvelope != null,
                StaticGain = staticGain,
            };
            if (volumeEnvelope == null) return result;

            long eventStart = audioEvent.Start.Nanos;
            long eventEnd = eventStart + audioEvent.Length.Nanos;
            // The event start is always sampled at local time 0, even when no envelope point sits
            // there.
            result.AddVegasEvaluationPoint(volumeEnvelope, audioEvent, eventStart, 0, staticGain, CurveType.Linear);
            foreach (EnvelopePoint envelopePoint in volumeEnvelope.Points)
            {
                long global = envelopePoint.X.Nanos;
                // Points exactly on the start or end are skipped because those instants are
                // sampled explicitly, which avoids duplicate times.
                if (global <= eventStart || global >= eventEnd) continue;
                result.AddVegasEvaluationPoint(volumeEnvelope, audioEvent, global, global - eventStart, staticGain, envelopePoint.Curve);
            }
            // A zero-length event keeps only the start sample, so WriteFcpxml later writes it as a
            // static amount.
            if (audioEvent.Length.Nanos > 0)
                result.AddVegasEvaluationPoint(volumeEnvelope, audioEvent, eventEnd, audioEvent.Length.Nanos, staticGain, CurveType.Linear);
            return result;
        }

        private void AddVegasEvaluationPoint(Envelope envelope, AudioEvent audioEvent, long globalTime,
            long localTime, double baseGain, CurveType curve)
        {
            // The envelope is evaluated at project time, but the point is stored at event-local
            // time.
            var evaluation = ProjectTimecode.FromNanos(audioEvent.Project, globalTime);
            double automationValue = envelope.ValueAt(evaluation);
            // Example: base gain 0.5 and an envelope value of 0.8 store 0.4.
            points.Add(new Point(localTime, baseGain * automationValue, curve));
        }

        public static bool TryParse(XmlElement adjustVolume, out AudioGainCurve curve)
        {
            curve = null;
            if (adjustVolume == null || adjustVolume.Name != "adjust-volume") return false;
            var result = new AudioGainCurve { IsExplicit = true };
            // Keyframes are accepted both under keyframeAnimation and directly under the amount
            // param.
            XmlElement amount = adjustVolume.SelectSingleNode("param[@name='amount']") as XmlElement;
            XmlNodeList keyframes = amount?.SelectNodes("keyframeAnimation/keyframe | keyframe");
            if (keyframes != null)
            {
                foreach (XmlElement keyframe in keyframes)
                {
                    // Keyframes whose time or value fail to parse are dropped silently, and
                    // negative times are clamped to 0.
                    if (!FcpXCommon.TryParseFcpxmlNanos(keyframe.GetAttribute("time"), out long time) ||
                        !TryParseGain(keyframe.GetAttribute("value"), out double gain)) continue;
                    result.points.Add(new Point(Math.Max(0, time), gain,
                        CurveFromFcpxml(keyframe.GetAttribute("interp"), keyframe.GetAttribute("curve"))));
                }
            }
            // List.Sort is not stable, so keyframes with equal times may swap order.
            result.points.Sort((left, right) => left.TimeNanos.CompareTo(right.TimeNanos));
            if (result.points.Count > 1)
            {
                result.IsAnimated = true;
                result.StaticGain = result.points[0].LinearGain;
                curve = result;
                return true;
            }
            // A single keyframe collapses to a static gain with no points.
            if (result.points.Count == 1)
            {
                result.StaticGain = result.points[0].LinearGain;
                result.points.Clear();
                curve = result;
                return true;
            }

            // The param's value attribute is used first, then the element's own amount attribute.
            string text = amount?.GetAttribute("value");
            if (string.IsNullOrWhiteSpace(text)) text = adjustVolume.GetAttribute("amount");
            // An element with neither source means unity but still counts as explicit; an amount
            // param with no usable text falls through to TryParseGain and makes the parse fail.
            if (amount == null && string.IsNullOrWhiteSpace(text))
            {
                result.StaticGain = 1.0;
                curve = result;
                return true;
            }
            if (!TryParseGain(text, out double value)) return false;
            result.StaticGain = value;
            curve = result;
            return true;
        }

        /// <summary>Combine multiple explicit event/component gains into one control-time automation curve.</summary>
        public static AudioGainCurve Combine(IEnumerable<AudioGainCurve> curves)
        {
            if (curves == null) return null;
            var explicitCurves = new List<AudioGainCurve>();
            foreach (AudioGainCurve curve in curves)
            {
                if (curve != null && curve.IsExplicit) explicitCurves.Add(curve);
            }
            if (explicitCurves.Count == 0) return null;
            // A single explicit curve is returned as the same instance, not a copy.
            if (explicitCurves.Count == 1) return explicitCurves[0];

            var result = new AudioGainCurve { IsExplicit = true, StaticGain = 1.0 };
            var times = new SortedSet<long>();
            foreach (AudioGainCurve curve in explicitCurves)
            {
                // Example: static gains 0.5 and 2.0 multiply to 1.0.
                result.StaticGain = SanitizeLinearGain(result.StaticGain * curve.StaticGain);
                if (!curve.IsAnimated) continue;
                foreach (Point point in curve.points) times.Add(point.TimeNanos);
            }
            // With fewer than two distinct times, for example when no component is animated, the
            // product of static gains is the result.
            if (times.Count < 2) return result;

            result.IsAnimated = true;
            foreach (long time in times)
            {
                double gain = 1.0;
                CurveType curve = CurveType.Linear;
                foreach (AudioGainCurve component in explicitCurves)
                {
                    gain = SanitizeLinearGain(gain * component.GainAt(time));
                    // The curve type comes from the last animated component in list order.
                    if (component.IsAnimated) curve = component.CurveAt(time);
                }
                result.points.Add(new Point(time, gain, curve));
            }
            // The static product computed above is replaced by the first combined point's gain.
            result.StaticGain = result.points[0].LinearGain;
            return result;
        }

        private double GainAt(long time)
        {
            // Before the first point and after the last point the end value is held; between
            // points the value is always linear, whatever the curve type.
            if (!IsAnimated || points.Count == 0) return StaticGain;
            if (time <= points[0].TimeNanos) return points[0].LinearGain;
            if (time >= points[points.Count - 1].TimeNanos) return points[points.Count - 1].LinearGain;
            for (int index = 1; index < points.Count; index++)
            {
                Point next = points[index];
                if (time > next.TimeNanos) continue;
                Point previous = points[index - 1];
                long span = next.TimeNanos - previous.TimeNanos;
                if (span <= 0) return next.LinearGain;
                // Example: points (0, 1.0) and (100, 0.5) at time 50 give amount 0.5 and gain
                // 0.75.
                double amount = (double)(time - previous.TimeNanos) / span;
                return SanitizeLinearGain(previous.LinearGain + (next.LinearGain - previous.LinearGain) * amount);
            }
            return StaticGain;
        }

        /// <summary>
        /// Returns the curve of the first point at or after the time, or of the last point past the
        /// end.
        /// </summary>
        private CurveType CurveAt(long time)
        {
            if (!IsAnimated || points.Count == 0) return CurveType.Linear;
            foreach (Point point in points)
            {
                if (time <= point.TimeNanos) return point.Curve;
            }
            return points[points.Count - 1].Curve;
        }

        /// <summary>Emit FCPXML 1.15 <c>adjust-volume</c>. Unity gain is omitted for normal metadata.</summary>
        public void WriteFcpxml(XmlElement parent)
        {
            if (parent == null) throw new ArgumentNullException(nameof(parent));
            if (!IsExplicit) return;
            var element = parent.OwnerDocument.CreateElement("adjust-volume");
            parent.AppendChild(element);
            // Fewer than two points cannot form an animation, so a static amount attribute is
            // written.
            if (!IsAnimated || points.Count < 2)
            {
                element.SetAttribute("amount", FormatDecibels(StaticGain));
                return;
            }
            var param = parent.OwnerDocument.CreateElement("param");
            param.SetAttribute("name", "amount");
            element.AppendChild(param);
            var animation = parent.OwnerDocument.CreateElement("keyframeAnimation");
            param.AppendChild(animation);
            foreach (Point point in points)
            {
                var keyframe = parent.OwnerDocument.CreateElement("keyframe");
                keyframe.SetAttribute("time", FcpXCommon.GetPreciseDuration(point.TimeNanos));
                keyframe.SetAttribute("value", FormatDecibels(point.LinearGain));
                keyframe.SetAttribute("interp", CurveToFcpxmlInterpolation(point.Curve));
                // The interp attribute carries the ease kind, and CurveFromFcpxml reads it before
                // this attribute, so Sharp comes back as Smooth.
                keyframe.SetAttribute("curve", point.Curve == CurveType.Linear ? "linear" : "smooth");
                animation.AppendChild(keyframe);
            }
        }

        public static double SanitizeLinearGain(double gain)
        {
            // NaN, infinities and negative values all become 0.
            return double.IsNaN(gain) || double.IsInfinity(gain) || gain < 0 ? 0.0 : gain;
        }

        public static string FormatDecibels(double linearGain)
        {
            double gain = SanitizeLinearGain(linearGain);
            // Examples: 0.5 gives about -6.02 and writes "-6.02dB", 2.0 writes "+6.02dB", and 0
            // writes "-96.0dB".
            double decibels = gain > 0 ? 20d * Math.Log10(gain) : -96d;
            // FCPXML 1.15 volume cannot represent the existing finite track minimum (-150 dB) without exceeding its -96 dB limit.
            if (decibels < -96d) decibels = -96d;
            return (decibels >= 0 ? "+" : string.Empty) +
                decibels.ToString("0.0#", CultureInfo.InvariantCulture) + "dB";
        }

        public static bool TryParseGain(string value, out double linearGain)
        {
            // Every failed parse leaves the output at unity.
            linearGain = 1.0;
            if (string.IsNullOrWhiteSpace(value)) return false;
            string text = value.Trim();
            // "-6dB" parses to 10^(-0.3), about 0.501; text without the suffix is taken as a
            // linear factor, and a negative one becomes 0 but still succeeds.
            bool decibels = text.EndsWith("dB", StringComparison.OrdinalIgnoreCase);
            if (decibels) text = text.Substring(0, text.Length - 2).Trim();
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)) return false;
            if (double.IsNaN(parsed) || double.IsInfinity(parsed)) return false;
            linearGain = SanitizeLinearGain(decibels ? Math.Pow(10.0, parsed / 20.0) : parsed);
            return true;
        }

        /// <summary>
        /// The mapping loses detail, since Smooth and Sharp both become "ease".
        /// </summary>
        public static string CurveToFcpxmlInterpolation(CurveType curve)
        {
            switch (curve)
            {
                case CurveType.Fast: return "easeIn";
                case CurveType.Slow: return "easeOut";
                case CurveType.Smooth: return "ease";
                case CurveType.Sharp: return "ease";
                default: return "linear";
            }
        }

        /// <summary>
        /// A known interp value wins; otherwise a curve of "smooth" in any case gives Smooth, and
        /// anything else gives Linear.
        /// </summary>
        public static CurveType CurveFromFcpxml(string interpolation, string curve)
        {
            switch (interpolation)
            {
                case "easeIn": return CurveType.Fast;
                case "easeOut": return CurveType.Slow;
                case "ease": return CurveType.Smooth;
            }
            return string.Equals(curve, "smooth", StringComparison.OrdinalIgnoreCase)
                ? CurveType.Smooth : CurveType.Linear;
        }

        /// <summary>Serialize a Vegas volume envelope as stable nanosecond:value pairs for plugin metadata.</summary>
        public static string SerializeVegasEnvelope(Envelope envelope)
        {
            // Output looks like "nanos=value;nanos=value", and the "R" format keeps doubles exact
            // on round trip.
            if (envelope == null) return string.Empty;
            var fragments = new List<string>();
            foreach (EnvelopePoint point in envelope.Points)
                fragments.Add(point.X.Nanos.ToString(CultureInfo.InvariantCulture) + "=" +
                    point.Y.ToString("R", CultureInfo.InvariantCulture));
            return string.Join(";", fragments);
        }

        /// <summary>Serialize the adjacent Vegas envelope interpolation modes matching points by order.</summary>
        public static string SerializeVegasEnvelopeCurves(Envelope envelope)
        {
            // Entries follow the same point order as SerializeVegasEnvelope, so index i in both
            // strings refers to the same point.
            if (envelope == null) return string.Empty;
            var fragments = new List<string>();
            foreach (EnvelopePoint point in envelope.Points)
                fragments.Add(point.Curve.ToString());
            return string.Join(";", fragments);
        }

        public sealed class Point
        {
            public Point(long timeNanos, double linearGain, CurveType curve)
            {
                TimeNanos = timeNanos;
                // Every point's gain is sanitized here, so no stored point is negative or
                // non-finite.
                LinearGain = SanitizeLinearGain(linearGain);
                Curve = curve;
            }

            public long TimeNanos { get; }
            public double LinearGain { get; }
            public CurveType Curve { get; }
        }
    }
}
