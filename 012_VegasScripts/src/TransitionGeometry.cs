/*
 * Places a transition on the timeline as a start, a duration and an edit point, and splits the
 * duration into an incoming handle before the edit point and an outgoing handle after it. The
 * geometry is built either from FCPXML values or from the overlap of two VEGAS events. It then
 * converts VEGAS event lengths and source starts into FCPXML clip values by subtracting or adding
 * those handles. Negative durations are treated as 0.
 */
using System;

namespace VegasScripts
{
    /// <summary>
    /// Direction-neutral transition geometry. A positive handle means the
    /// corresponding FCPXML clip extends beyond the Vegas transition edge.
    /// </summary>
    public sealed class TransitionGeometry
    {
        public long TimelineEditPoint { get; private set; }

        public long TransitionStart { get; private set; }

        public long Duration { get; private set; }

        public long IncomingHandle { get; private set; }

        public long OutgoingHandle { get; private set; }

        public long TransitionEnd
        {
            get { return TransitionStart + Duration; }
        }

        private TransitionGeometry(
            long timelineEditPoint,
            long transitionStart,
            long duration,
            long incomingHandle,
            long outgoingHandle)
        {
            TimelineEditPoint = timelineEditPoint;
            TransitionStart = transitionStart;
            Duration = duration;
            IncomingHandle = incomingHandle;
            OutgoingHandle = outgoingHandle;
        }

        public static TransitionGeometry FromFcpxml(
            long timelineEditPoint,
            long duration,
            long? transitionStart)
        {
            long safeDuration = Math.Max(0, duration);
            // Without an explicit start, the transition is centered on the edit point with the
            // larger half before it: duration 5 starts 3 before the edit.
            long start = transitionStart ?? (timelineEditPoint - DivideRoundUp(safeDuration, 2));
            // The part before the edit point, clamped to [0, duration]: edit 100, duration 10 and
            // start 96 give incoming 4 and outgoing 6.
            long incoming = Clamp(timelineEditPoint - start, 0, safeDuration);
            long outgoing = safeDuration - incoming;
            return new TransitionGeometry(timelineEditPoint, start, safeDuration, incoming, outgoing);
        }

        /// <summary>
        /// The transition spans from the incoming event's start to the outgoing event's end.
        /// Outgoing at 0 for 100 and incoming at 90 give duration 10, handles 5 and 5, and edit
        /// point 95. No overlap gives duration 0.
        /// </summary>
        public static TransitionGeometry FromVegas(
            long outgoingStart,
            long outgoingDuration,
            long incomingStart)
        {
            long transitionEnd = outgoingStart + Math.Max(0, outgoingDuration);
            long duration = Math.Max(0, transitionEnd - incomingStart);
            long incoming = DivideRoundUp(duration, 2);
            long outgoing = duration - incoming;
            long editPoint = incomingStart + incoming;
            return new TransitionGeometry(editPoint, incomingStart, duration, incoming, outgoing);
        }

        /// <summary>
        /// Floored at 0: an event of 50 with an outgoing handle of 5 gives 45.
        /// </summary>
        public long GetOutgoingClipDuration(long vegasEventDuration)
        {
            return Math.Max(0, vegasEventDuration - OutgoingHandle);
        }

        public long GetIncomingClipDuration(long vegasEventDuration)
        {
            return Math.Max(0, vegasEventDuration - IncomingHandle);
        }

        /// <summary>
        /// The incoming clip's source starts later by the incoming handle.
        /// </summary>
        public long GetIncomingSourceStart(long vegasSourceStart)
        {
            return vegasSourceStart + IncomingHandle;
        }

        /// <summary>
        /// Centered split, with the odd unit going to the incoming side: duration 7 gives 4
        /// incoming and 3 outgoing.
        /// </summary>
        public static long GetCenteredIncomingHandle(long duration)
        {
            return DivideRoundUp(Math.Max(0, duration), 2);
        }

        public static long GetCenteredOutgoingHandle(long duration)
        {
            long safeDuration = Math.Max(0, duration);
            return safeDuration - GetCenteredIncomingHandle(safeDuration);
        }

        private static long DivideRoundUp(long value, long divisor)
        {
            // With divisor 2, as every call here uses, this is the ceiling: 7 gives 3 + 1 = 4.
            // Non-positive values give 0.
            return value > 0 ? value / divisor + value % divisor : 0;
        }

        private static long Clamp(long value, long minimum, long maximum)
        {
            return value < minimum ? minimum : (value > maximum ? maximum : value);
        }
    }
}
