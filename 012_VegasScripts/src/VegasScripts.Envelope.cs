/*
 * Turns a track envelope of one type into keyframes measured in frames relative to an event's
 * active take. Envelope points before the event start are remembered, and points inside the event
 * are moved to take offset plus their distance from the event start. Values at the event
 * boundaries are interpolated and added where no point lies exactly on them. With no envelope of
 * that type, an empty list is returned.
 */
using System.Collections.Generic;
using CalsaVel.Vegas;

namespace VegasScripts
{
	public class Keyframe
	{
		public long when;
		public double value;
		
		public Keyframe(long when, double value)
		{
			this.when = when;
			this.value = value;
		}
	}
	
	public static class EnvelopeExporter
	{
		private static double GetIntermediateValue(Keyframe startKeyframe, Keyframe endKeyframe, long intermediateFrame)
		{
			// Linear interpolation with the fraction computed in float. Example: keyframes (10,
			// 0.0) and (20, 1.0) at frame 15 give 0.5.
			float percent = ((float)intermediateFrame - (float)startKeyframe.when) / (endKeyframe.when - startKeyframe.when);
			return startKeyframe.value + ((endKeyframe.value - startKeyframe.value) * percent);
		}
		
		public static List<Keyframe> TrackToClipBasedExport(TrackEvent trackEvent, EnvelopeType type)
		{
			List<Keyframe> keyframes = new List<Keyframe>();
			Envelope envelope = trackEvent.Track.Envelopes.FindByType(type);
			if(envelope == null)
			{
				return keyframes;
			}
			
			Keyframe lastBeforeKeyFrame = null;
			Keyframe lastAfterKeyFrame = null;
			
			foreach(EnvelopePoint envelopePoint in envelope.Points)
			{
				Keyframe keyframe = new Keyframe(envelopePoint.X.FrameCount, envelopePoint.Y);
				
				// The last point before the event is kept for interpolating the start value.
				if(keyframe.when < trackEvent.Start.FrameCount)
				{
					lastBeforeKeyFrame = keyframe;
					continue;
				}
				if(keyframe.when > trackEvent.End.FrameCount)
				{
					// lastAfterKeyFrame is the last point inside the event; if it sits exactly on
					// the end, no boundary value is needed.
					if(lastAfterKeyFrame != null)
					{
						if(lastAfterKeyFrame.when == trackEvent.End.FrameCount)
						{
							break;
						}
						double value = GetIntermediateValue(lastAfterKeyFrame, keyframe, trackEvent.End.FrameCount);
						long when = trackEvent.ActiveTake.Offset.FrameCount + trackEvent.Length.FrameCount;
						keyframes.Add(new Keyframe(when, value));
						break;
					}
					// The event lies wholly between two points, so both boundary values come from
					// that one segment.
					if(lastBeforeKeyFrame != null)
					{
						double startValue = GetIntermediateValue(lastBeforeKeyFrame, keyframe, trackEvent.Start.FrameCount);
						keyframes.Add(new Keyframe(trackEvent.ActiveTake.Offset.FrameCount, startValue));
						double value = GetIntermediateValue(lastBeforeKeyFrame, keyframe, trackEvent.End.FrameCount);
						long when = trackEvent.ActiveTake.Offset.FrameCount + trackEvent.Length.FrameCount;
						keyframes.Add(new Keyframe(when, value));
						break;
					}
					// With no point before or inside the event, nothing is added for the end.
					break;
					
				}
				
				// The first inside point that does not lie on the start, when an earlier point
				// exists, gets an interpolated start keyframe before it.
				bool shouldFindIntermediateBeforeStart = (lastAfterKeyFrame == null && lastBeforeKeyFrame != null && !(keyframe.when == trackEvent.Start.FrameCount));
				if(shouldFindIntermediateBeforeStart)
				{
					double startValue = GetIntermediateValue(lastBeforeKeyFrame, keyframe, trackEvent.Start.FrameCount);
					keyframes.Add(new Keyframe(trackEvent.ActiveTake.Offset.FrameCount, startValue));
				}
				
				// Example: take offset 100, event start 50 and a point at frame 60 give frame 110.
				long pointWhen = trackEvent.ActiveTake.Offset.FrameCount + (keyframe.when - trackEvent.Start.FrameCount);
				keyframes.Add(new Keyframe(pointWhen, keyframe.value));
				
				lastAfterKeyFrame = keyframe;
			}
			return keyframes;
		}
	}
}
