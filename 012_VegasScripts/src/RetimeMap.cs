/*
 * Maps output (timeline) time to source-media time in nanoseconds through an ordered list of
 * points whose output times strictly increase. A map can come from three places: parsed from an
 * FCPXML timeMap element, rebased so its first point sits at output 0 while the absolute origin is
 * kept; baked from VEGAS velocity controls by integrating velocity over each span; or sliced from
 * another map. Maps can be evaluated in either direction or written back to a VEGAS event as a
 * playback rate plus, when needed, a stepped velocity envelope. Every evaluation interpolates
 * linearly between points, whatever their Interpolation string says, and all rounding to whole
 * nanoseconds goes through RoundNanos.
 */
using System;
using System.Collections.Generic;
using CalsaVel.Vegas;

namespace VegasScripts
{
    public sealed class RetimeMap
    {
        /// <summary>
        /// One control point: output time relative to the owning map's origin, and source time as
        /// given.
        /// </summary>
        public sealed class Point
        {
            public long OutputTimeNanos { get; private set; }

            public long SourceTimeNanos { get; private set; }

            public string Interpolation { get; private set; }

            /// <summary>
            /// Null when the attribute is absent or does not parse; a value here, or in
            /// OutTimeNanos, keeps RemoveCollinearPoints from dropping the point.
            /// </summary>
            public long? InTimeNanos { get; private set; }

            public long? OutTimeNanos { get; private set; }

            public Point(
                long outputTimeNanos,
                long sourceTimeNanos,
                string interpolation,
                long? inTimeNanos = null,
                long? outTimeNanos = null)
            {
                OutputTimeNanos = outputTimeNanos;
                SourceTimeNanos = sourceTimeNanos;
                // GetAttribute returns an empty string for a missing attribute, so a timept
                // without interp gets "smooth2" here.
                Interpolation = string.IsNullOrEmpty(interpolation) ? "smooth2" : interpolation;
                InTimeNanos = inTimeNanos;
                OutTimeNanos = outTimeNanos;
            }
        }

        /// <summary>
        /// One VEGAS velocity control: its time, its velocity multiplier, and the curve that shapes
        /// the span up to the next control.
        /// </summary>
        public sealed class VelocityPoint
        {
            public long TimeNanos { get; private set; }

            public double Velocity { get; private set; }

            public CurveType Curve { get; private set; }

            public VelocityPoint(long timeNanos, double velocity, CurveType curve)
            {
                TimeNanos = timeNanos;
                Velocity = velocity;
                Curve = curve;
            }
        }

        /// <summary>
        /// Fixed after construction: at least two points, with strictly increasing output times.
        /// </summary>
        private readonly List<Point> points;
        /// <summary>
        /// Absolute output time that local output 0 corresponds to; 0 for maps built through the
        /// public constructor.
        /// </summary>
        private readonly long outputOriginNanos;

        public IList<Point> Points
        {
            // Read-only wrapper, so callers cannot break the ordering invariant through this list.
            get { return points.AsReadOnly(); }
        }

        public long OutputOriginNanos
        {
            get { return outputOriginNanos; }
        }

        public long DurationNanos
        {
            // Measured from local output 0, so it equals the map's span only when the first point
            // is at 0, as it is for maps from TryParse, SliceOutput and FromVegasVelocity.
            get { return points.Count >= 2 ? points[points.Count - 1].OutputTimeNanos : 0; }
        }

        public long SourceStartNanos
        {
            get { return points.Count != 0 ? points[0].SourceTimeNanos : 0; }
        }

        public RetimeMap(IEnumerable<Point> points)
            : this(points, 0)
        {
        }

        /// <summary>
        /// Copies the sequence, then rejects fewer than two points and any repeated or decreasing
        /// output time by throwing.
        /// </summary>
        private RetimeMap(IEnumerable<Point> points, long outputOriginNanos)
        {
            if (points == null) throw new ArgumentNullException("points");

            this.points = new List<Point>(points);
            this.outputOriginNanos = outputOriginNanos;
            if (this.points.Count < 2)
                throw new ArgumentException("A retime map requires at least two points.", "points");

            for (int i = 1; i < this.points.Count; i++)
            {
                if (this.points[i].OutputTimeNanos <= this.points[i - 1].OutputTimeNanos)
                    throw new ArgumentException("Retime output times must be strictly increasing.", "points");
            }
        }

        /// <summary>
        /// Returns false with a diagnostic instead of throwing. Nodes that are not timept elements
        /// are skipped, time and value must both parse, and inTime and outTime are optional.
        /// </summary>
        public static bool TryParse(System.Xml.XmlElement timeMapElement, out RetimeMap map, out string diagnostic)
        {
            map = null;
            diagnostic = null;
            if (timeMapElement == null)
            {
                diagnostic = "timeMap is missing.";
                return false;
            }

            var parsed = new List<Point>();
            foreach (System.Xml.XmlNode node in timeMapElement.ChildNodes)
            {
                System.Xml.XmlElement element = node as System.Xml.XmlElement;
                if (element == null || element.Name != "timept") continue;
                long time;
                long value;
                if (!FcpXCommon.TryParseFcpxmlNanos(element.GetAttribute("time"), out time) ||
                    !FcpXCommon.TryParseFcpxmlNanos(element.GetAttribute("value"), out value))
                {
                    diagnostic = "timeMap contains an invalid timept time or value.";
                    return false;
                }
                long inTime;
                long outTime;
                parsed.Add(new Point(
                    time,
                    value,
                    element.GetAttribute("interp"),
                    FcpXCommon.TryParseFcpxmlNanos(element.GetAttribute("inTime"), out inTime) ? inTime : (long?)null,
                    FcpXCommon.TryParseFcpxmlNanos(element.GetAttribute("outTime"), out outTime) ? outTime : (long?)null));
            }

            if (parsed.Count < 2)
            {
                diagnostic = "timeMap has fewer than 2 timept entries.";
                return false;
            }

            // Rebases output times: timepts at 10s and 14s become local 0 and 4s, and 10s is kept
            // as the origin.
            long origin = parsed[0].OutputTimeNanos;
            var normalized = new List<Point>(parsed.Count);
            for (int i = 0; i < parsed.Count; i++)
            {
                Point p = parsed[i];
                long localOutput = p.OutputTimeNanos - origin;
                // Same rule the constructor enforces, checked here so that bad input yields a
                // diagnostic rather than an exception.
                if (i > 0 && localOutput <= normalized[i - 1].OutputTimeNanos)
                {
                    diagnostic = "timeMap output times are not strictly increasing.";
                    return false;
                }
                normalized.Add(new Point(localOutput, p.SourceTimeNanos, p.Interpolation, p.InTimeNanos, p.OutTimeNanos));
            }
            map = new RetimeMap(normalized, origin);
            return true;
        }

        /// <summary>
        /// The start is absolute, so the origin is subtracted first. Example: origin 10s and points
        /// (0, 0) and (4s, 8s); slicing at 11s for 2s gives start 1s and end 3s, so the result is
        /// (0, 2s) and (2s, 6s) with origin 11s.
        /// </summary>
        public RetimeMap SliceOutput(long absoluteAdjustedStartNanos, long durationNanos)
        {
            if (durationNanos <= 0)
                throw new ArgumentOutOfRangeException("durationNanos");

            long start = absoluteAdjustedStartNanos - outputOriginNanos;
            long end = start + durationNanos;
            var sliced = new List<Point>();
            // New endpoints use extrapolation, so a slice that reaches past the map's ends still
            // gets source times.
            sliced.Add(new Point(0, EvaluateSourceAtOutputExtrapolated(start), "linear"));
            foreach (Point p in points)
            {
                // Strict bounds skip points at exactly start or end, which would duplicate the new
                // endpoints' output times and make the constructor throw.
                if (p.OutputTimeNanos > start && p.OutputTimeNanos < end)
                    sliced.Add(new Point(p.OutputTimeNanos - start, p.SourceTimeNanos, p.Interpolation, p.InTimeNanos, p.OutTimeNanos));
            }
            sliced.Add(new Point(durationNanos, EvaluateSourceAtOutputExtrapolated(end), "linear"));
            RemoveCollinearPoints(sliced);
            return new RetimeMap(sliced, absoluteAdjustedStartNanos);
        }

        /// <summary>
        /// Source delta over output delta: segment (0, 0) to (4s, 8s) gives 2.0. A negative rate
        /// means reverse and 0 means freeze. The divisor is never 0 because output times strictly
        /// increase.
        /// </summary>
        public double GetSegmentRate(int segmentIndex)
        {
            if (segmentIndex < 0 || segmentIndex >= points.Count - 1)
                throw new ArgumentOutOfRangeException("segmentIndex");
            Point a = points[segmentIndex];
            Point b = points[segmentIndex + 1];
            return (double)(b.SourceTimeNanos - a.SourceTimeNanos) / (double)(b.OutputTimeNanos - a.OutputTimeNanos);
        }

        /// <summary>
        /// Rate is set from segment 0 even when the result is false. Each segment's starting point
        /// must be "linear" (case-insensitive); the last point's interpolation is not checked.
        /// </summary>
        public bool HasSingleLinearRate(out double rate)
        {
            rate = GetSegmentRate(0);
            for (int i = 0; i < points.Count - 1; i++)
            {
                if (!string.Equals(points[i].Interpolation, "linear", StringComparison.OrdinalIgnoreCase) ||
                    Math.Abs(GetSegmentRate(i) - rate) > 0.000000001)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Only the magnitude of the rate counts: asset start 1s, offset 2s and rate -1.5 give 1s +
        /// 3s = 4s.
        /// </summary>
        public static long SourceTimeFromVegasOffset(long assetStartNanos, long takeOffsetNanos, double playbackRate)
        {
            return assetStartNanos + RoundNanos(takeOffsetNanos * Math.Abs(playbackRate));
        }

        /// <summary>
        /// Inverse of the above: a delta of 3s at rate 1.5 gives 2s. A zero rate returns the delta
        /// unchanged.
        /// </summary>
        public static long VegasOffsetFromSourceDelta(long sourceDeltaNanos, double playbackRate)
        {
            double speed = Math.Abs(playbackRate);
            return speed > 0 ? RoundNanos(sourceDeltaNanos / speed) : sourceDeltaNanos;
        }

        /// <summary>
        /// Applies this map to a Vegas event and returns the actual playback rate used.
        /// Constant maps use Vegas' native playback rate. Non-constant maps create a
        /// velocity envelope on the event; the native rate is chosen so that segment
        /// velocities fit velocity's -1..3 envelope domain, and values still outside
        /// that range are clamped to its nearest extreme value.
        /// </summary>
        public double ApplyToVegasEvent(TrackEvent trackEvent, out bool usedVelocity, out bool playbackRateWasClamped)
        {
            if (trackEvent == null) throw new ArgumentNullException("trackEvent");
            usedVelocity = false;
            playbackRateWasClamped = false;

            double constantRate;
            // A constant reverse or freeze rate is not positive, so it falls through to the
            // velocity-envelope path.
            if (HasSingleLinearRate(out constantRate) && constantRate > 0)
            {
                double clampedConstant = ClampVegasPlaybackRate(constantRate);
                playbackRateWasClamped = Math.Abs(clampedConstant - constantRate) > 0.000000001;
                trackEvent.AdjustPlaybackRate(clampedConstant, false);
                return clampedConstant;
            }

            // Only a VideoEvent exposes the velocity envelope, so any other event type is rejected
            // here.
            VideoEvent video = trackEvent as VideoEvent;
            if (video == null)
                throw new NotSupportedException("Variable, reverse, and freeze time maps require a VEGAS video event.");

            // Picks the smallest native rate of at least 1 that keeps every segment rate divided
            // by it within -1..3. Example: segments 6.0 and -2.0 give 6/3 = 2 and 2, so the native
            // rate is 2 and the velocities become 3 and -1.
            double fastest = 1.0;
            for (int i = 0; i < points.Count - 1; i++)
            {
                double rate = GetSegmentRate(i);
                if (rate > 3.0) fastest = Math.Max(fastest, rate / 3.0);
                if (rate < -1.0) fastest = Math.Max(fastest, -rate);
            }
            double nativeRate = ClampVegasPlaybackRate(fastest);
            playbackRateWasClamped = Math.Abs(nativeRate - fastest) > 0.000000001;
            trackEvent.AdjustPlaybackRate(nativeRate, false);

            // Replaces any existing velocity envelope, so points from an earlier apply do not mix
            // with the new ones.
            Envelope existing = video.Envelopes.FindByType(EnvelopeType.Velocity);
            if (existing != null) video.Envelopes.Remove(existing);
            Envelope velocity = new Envelope(EnvelopeType.Velocity);
            video.Envelopes.Add(velocity);

            double lastVelocity = 1.0;
            // Envelope points are kept within [0, length - 1 ns] of the event.
            long lastOutput = Math.Max(0, trackEvent.Length.Nanos - 1);
            for (int i = 0; i < points.Count - 1; i++)
            {
                double normalizedVelocity = GetSegmentRate(i) / nativeRate;
                normalizedVelocity = Math.Max(-1.0, Math.Min(3.0, normalizedVelocity));
                lastVelocity = normalizedVelocity;
                long output = Math.Max(0, Math.Min(lastOutput, points[i].OutputTimeNanos));
                // One point per segment start, holding that segment's velocity with
                // CurveType.None, which FromVegasVelocity also reads as a constant velocity until
                // the next point.
                velocity.Points.AddSafe(new EnvelopePoint(Timecode.FromNanos(output), normalizedVelocity, CurveType.None));
            }
            long finalOutput = Math.Max(0, Math.Min(lastOutput, points[points.Count - 1].OutputTimeNanos));
            // Closing point repeats the last velocity at the map's end, clamped into the event.
            velocity.Points.AddSafe(new EnvelopePoint(Timecode.FromNanos(finalOutput), lastVelocity, CurveType.None));
            usedVelocity = true;
            return nativeRate;
        }

        /// <summary>
        /// Limits VEGAS native playback rate to 0.05..4.0; for example, 6.0 becomes 4.0.
        /// </summary>
        private static double ClampVegasPlaybackRate(double rate)
        {
            return Math.Max(0.05, Math.Min(4.0, rate));
        }

        /// <summary>
        /// Returns the first segment, in output order, whose source range holds the time, so a
        /// source time that a reversal revisits maps to its earliest output. Example: segment (0,
        /// 0) to (4s, 8s) maps source 2s to output 1s. Returns false with output 0 when no segment
        /// matches.
        /// </summary>
        public bool TryMapSourceToOutput(long sourceTimeNanos, out long outputTimeNanos)
        {
            for (int i = 0; i < points.Count - 1; i++)
            {
                Point a = points[i];
                Point b = points[i + 1];
                long sourceMin = Math.Min(a.SourceTimeNanos, b.SourceTimeNanos);
                long sourceMax = Math.Max(a.SourceTimeNanos, b.SourceTimeNanos);
                if (sourceTimeNanos < sourceMin || sourceTimeNanos > sourceMax)
                    continue;

                long sourceDelta = b.SourceTimeNanos - a.SourceTimeNanos;
                if (sourceDelta == 0)
                {
                    // A freeze segment maps to the start of the hold.
                    outputTimeNanos = a.OutputTimeNanos;
                    return sourceTimeNanos == a.SourceTimeNanos;
                }
                double t = (sourceTimeNanos - a.SourceTimeNanos) / (double)sourceDelta;
                outputTimeNanos = a.OutputTimeNanos + RoundNanos(t * (b.OutputTimeNanos - a.OutputTimeNanos));
                return true;
            }

            outputTimeNanos = 0;
            return false;
        }

        /// <summary>
        /// Outside the map, the endpoint source is returned (clamping); inside, the first segment
        /// whose end reaches the time is interpolated linearly. Output 1s on (0, 0) to (4s, 8s)
        /// gives 2s.
        /// </summary>
        public long EvaluateSourceAtOutput(long outputTimeNanos)
        {
            if (outputTimeNanos <= points[0].OutputTimeNanos)
                return points[0].SourceTimeNanos;
            if (outputTimeNanos >= points[points.Count - 1].OutputTimeNanos)
                return points[points.Count - 1].SourceTimeNanos;

            for (int i = 0; i < points.Count - 1; i++)
            {
                Point a = points[i];
                Point b = points[i + 1];
                if (outputTimeNanos <= b.OutputTimeNanos)
                {
                    double t = (outputTimeNanos - a.OutputTimeNanos) / (double)(b.OutputTimeNanos - a.OutputTimeNanos);
                    return a.SourceTimeNanos + RoundNanos(t * (b.SourceTimeNanos - a.SourceTimeNanos));
                }
            }
            return points[points.Count - 1].SourceTimeNanos;
        }

        /// <summary>
        /// Like EvaluateSourceAtOutput, but past either end it continues the first or last
        /// segment's rate. With points (0, 0) and (4s, 8s), output -1s gives -2s and output 5s
        /// gives 10s.
        /// </summary>
        private long EvaluateSourceAtOutputExtrapolated(long outputTimeNanos)
        {
            if (outputTimeNanos < points[0].OutputTimeNanos)
            {
                Point p = points[0];
                return p.SourceTimeNanos + RoundNanos((outputTimeNanos - p.OutputTimeNanos) * GetSegmentRate(0));
            }
            if (outputTimeNanos > points[points.Count - 1].OutputTimeNanos)
            {
                Point p = points[points.Count - 1];
                return p.SourceTimeNanos + RoundNanos((outputTimeNanos - p.OutputTimeNanos) * GetSegmentRate(points.Count - 2));
            }
            return EvaluateSourceAtOutput(outputTimeNanos);
        }

        /// <summary>
        /// Bakes VEGAS velocity, including automation, holds, and reversal, into an
        /// explicit source-time FCPXML map. Segment size adapts independently for each
        /// eased velocity span, within the given source-time tolerance.
        /// </summary>
        public static RetimeMap FromVegasVelocity(
            IList<VelocityPoint> controls,
            long eventDurationNanos,
            long sourceStartNanos,
            double playbackRate,
            double direction,
            long sourceErrorToleranceNanos)
        {
            if (controls == null) throw new ArgumentNullException("controls");
            if (controls.Count < 2) throw new ArgumentException("At least two velocity controls are required.", "controls");
            if (eventDurationNanos <= 0) throw new ArgumentOutOfRangeException("eventDurationNanos");
            // Tolerance is at least 1 ns, which keeps the bisection's stop test meaningful.
            if (sourceErrorToleranceNanos < 1) sourceErrorToleranceNanos = 1;

            // Sorts a copy by time, leaving the caller's list untouched.
            var sorted = new List<VelocityPoint>(controls);
            sorted.Sort(delegate(VelocityPoint a, VelocityPoint b) { return a.TimeNanos.CompareTo(b.TimeNanos); });
            // Merges controls 1000 ns or less apart: the earlier one keeps its time but takes the
            // later one's velocity and curve. Walking backward lets removals cascade without
            // skipping indices; controls at 0 and 500 ns become one at 0 with the 500-ns velocity.
            for (int i = sorted.Count - 1; i > 0; i--)
            {
                if (sorted[i].TimeNanos - sorted[i - 1].TimeNanos <= 1000)
                {
                    sorted[i - 1] = new VelocityPoint(sorted[i - 1].TimeNanos, sorted[i].Velocity, sorted[i].Curve);
                    sorted.RemoveAt(i);
                }
            }
            // If merging left a single control, a copy at the event end restores a span to
            // integrate.
            if (sorted.Count < 2)
                sorted.Add(new VelocityPoint(eventDurationNanos, sorted[0].Velocity, sorted[0].Curve));

            var result = new List<Point>();
            AddPoint(result, 0, sourceStartNanos);
            double current = sourceStartNanos;
            // Scales velocity to source nanoseconds per output nanosecond: rate 2, direction -1
            // and velocity 0.5 give -1.0.
            double sourceDirection = Math.Abs(playbackRate) * (direction < 0 ? -1.0 : 1.0);
            for (int i = 0; i < sorted.Count - 1; i++)
            {
                VelocityPoint first = sorted[i];
                VelocityPoint second = sorted[i + 1];
                // Control times are clamped into the event, and spans that become empty are
                // skipped.
                long start = Math.Max(0, Math.Min(eventDurationNanos, first.TimeNanos));
                long end = Math.Max(0, Math.Min(eventDurationNanos, second.TimeNanos));
                if (end <= start) continue;
                double v0 = first.Velocity * sourceDirection;
                double v1 = second.Velocity * sourceDirection;
                long duration = end - start;
                double source0 = current;
                // A hold (CurveType.None) or an unchanging velocity integrates as a straight line:
                // a 2s span at 1.5 from source 10s ends at 13s.
                if (first.Curve == CurveType.None || Math.Abs(v1 - v0) < 0.000000000001)
                {
                    current += duration * v0;
                    AddPoint(result, end, RoundNanos(current));
                }
                else
                {
                    AppendAdaptive(result, start, duration, source0, v0, v1, first.Curve, 0.0, 1.0, sourceErrorToleranceNanos, 0);
                    // Continues from the exact double-precision integral, not from the rounded
                    // points, so rounding does not accumulate across spans.
                    current = SourceAtFraction(source0, duration, v0, v1, first.Curve, 1.0);
                }
            }
            // Past the last control, the tail runs at that control's velocity.
            if (result[result.Count - 1].OutputTimeNanos < eventDurationNanos)
            {
                VelocityPoint last = sorted[sorted.Count - 1];
                long tail = eventDurationNanos - result[result.Count - 1].OutputTimeNanos;
                current += tail * last.Velocity * sourceDirection;
                AddPoint(result, eventDurationNanos, RoundNanos(current));
            }
            RemoveCollinearPoints(result);
            return new RetimeMap(result);
        }

        /// <summary>
        /// Bisects the span's fraction range [x0, x1], comparing the curve's true midpoint source
        /// with the chord's midpoint, and splits while they differ by more than the tolerance, down
        /// to depth 12 (at most 4096 pieces per span). Only each accepted piece's right endpoint is
        /// emitted, because the left one already exists; left-to-right recursion keeps output times
        /// increasing.
        /// </summary>
        private static void AppendAdaptive(
            List<Point> result,
            long t0,
            long duration,
            double source0,
            double v0,
            double v1,
            CurveType curve,
            double x0,
            double x1,
            long tolerance,
            int depth)
        {
            double mid = (x0 + x1) * 0.5;
            double sourceAt0 = SourceAtFraction(source0, duration, v0, v1, curve, x0);
            double sourceAt1 = SourceAtFraction(source0, duration, v0, v1, curve, x1);
            double sourceMid = SourceAtFraction(source0, duration, v0, v1, curve, mid);
            double interpolatedMid = (sourceAt0 + sourceAt1) * 0.5;
            if (depth < 12 && Math.Abs(sourceMid - interpolatedMid) > tolerance)
            {
                AppendAdaptive(result, t0, duration, source0, v0, v1, curve, x0, mid, tolerance, depth + 1);
                AppendAdaptive(result, t0, duration, source0, v0, v1, curve, mid, x1, tolerance, depth + 1);
            }
            else
            {
                AddPoint(result, t0 + RoundNanos(duration * x1), RoundNanos(sourceAt1));
            }
        }

        /// <summary>
        /// Source position at fraction x of a span: source0 plus duration times the integral of
        /// velocity from v0 to v1. The default curve ramps linearly, so v0 = 1, v1 = 3 over 2s ends
        /// 4s past source0. Slow's velocity is v0 + dv·x², Fast's is v1 - dv·(1-x)², Smooth's is v0
        /// + dv·(3x² - 2x³), and Sharp's is v0 + dv·(4x³ - 6x² + 3x).
        /// </summary>
        private static double SourceAtFraction(double source0, long duration, double v0, double v1, CurveType curve, double x)
        {
            double dv = v1 - v0;
            double pseudoPosition;
            switch (curve)
            {
                case CurveType.Fast:
                    double rest = 1.0 - x;
                    pseudoPosition = v1 * x - dv * (1.0 - rest * rest * rest) / 3.0;
                    break;
                case CurveType.Slow:
                    pseudoPosition = v0 * x + dv * x * x * x / 3.0;
                    break;
                case CurveType.Smooth:
                    double cube = x * x * x;
                    pseudoPosition = v0 * x + dv * (-0.5 * cube * x + cube);
                    break;
                case CurveType.Sharp:
                    double square = x * x;
                    double half = square * square * 0.5;
                    pseudoPosition = v0 * x + dv * (-half + square * x + 3.0 * (half - square * x + square * 0.5));
                    break;
                default:
                    pseudoPosition = v0 * x + dv * x * x * 0.5;
                    break;
            }
            return source0 + duration * pseudoPosition;
        }

        /// <summary>
        /// A point at the same output time as the last one replaces it (the later write wins),
        /// which keeps output times strictly increasing. Every point added here is linear with no
        /// in or out time.
        /// </summary>
        private static void AddPoint(List<Point> result, long time, long source)
        {
            if (result.Count > 0 && result[result.Count - 1].OutputTimeNanos == time)
            {
                result[result.Count - 1] = new Point(time, source, "linear");
                return;
            }
            result.Add(new Point(time, source, "linear"));
        }

        /// <summary>
        /// Walks interior points backward and drops b when a and b are plain linear points and the
        /// rates on either side match within 1e-12. For example, (0, 0), (1s, 2s), (3s, 6s) loses
        /// its middle point. Going backward lets whole runs of equal rate collapse.
        /// </summary>
        private static void RemoveCollinearPoints(List<Point> result)
        {
            for (int i = result.Count - 2; i > 0; i--)
            {
                Point a = result[i - 1];
                Point b = result[i];
                Point c = result[i + 1];
                if (!string.Equals(a.Interpolation, "linear", StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(b.Interpolation, "linear", StringComparison.OrdinalIgnoreCase) ||
                    a.InTimeNanos.HasValue || a.OutTimeNanos.HasValue || b.InTimeNanos.HasValue || b.OutTimeNanos.HasValue)
                    continue;

                double rateAB = (double)(b.SourceTimeNanos - a.SourceTimeNanos) / (double)(b.OutputTimeNanos - a.OutputTimeNanos);
                double rateBC = (double)(c.SourceTimeNanos - b.SourceTimeNanos) / (double)(c.OutputTimeNanos - b.OutputTimeNanos);
                if (Math.Abs(rateAB - rateBC) < 0.000000000001)
                    result.RemoveAt(i);
            }
        }

        /// <summary>
        /// Saturates at the long range instead of overflowing and rounds halves away from zero: 2.5
        /// gives 3 and -2.5 gives -3.
        /// </summary>
        private static long RoundNanos(double value)
        {
            if (value >= 9223372036854775808.0) return long.MaxValue;
            if (value <= -9223372036854775808.0) return long.MinValue;
            return (long)Math.Round(value, MidpointRounding.AwayFromZero);
        }
    }
}
