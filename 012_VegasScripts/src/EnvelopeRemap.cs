/*
 * Converts Vegas audio envelope values to the volume and pan ranges written for FCP 7, and writes
 * imported keyframes back onto Vegas track envelopes. Remap runs a per-point delegate such as
 * VegasToFCPVolumePointRemap over a keyframe list. PanRemap maps pan points itself and inserts
 * extra zero-crossing points. Volume remapping reads two pieces of static state shared by every
 * call: the conversion mode and the log callback installed through SetLogCallback.
 * EnvelopeImporter builds on GetTrackEnvelope and the AddSafe and GetPointAtFrame extensions,
 * which keep new points from landing on an existing time.
 */
using System.Collections.Generic;
using System.Linq;
using CalsaVel.Vegas;
using ProjectInterchange.Resources.Fcp7Export;

namespace VegasScripts
{
	public static class EnvelopeRemap
	{
		/// <summary>
		/// Chooses how VegasToFCPVolumePointRemap treats volumes: ScaleDown halves every value,
		/// CutOffHigher clips values above the FCP maximum with a warning, and any other mode
		/// leaves them as they are.
		/// </summary>
		static ConvertAudioLevels audioConvertionType;
		/// <summary>
		/// Optional warning sink shared by all calls; while it is null, clipping happens silently.
		/// </summary>
		private static LogCallback log;

		public const double trackVolumeGainMax = 2.0;
		public const double FCPAudioLevelMaxValue = 3.98109; // +12 dB (max FCP volume)

		public static Keyframe VegasToFCPVolumePointRemap(TrackEvent trackEvent, Keyframe old)
		{
			// Combines track volume, the keyframe value and the event's fade-in gain; for example
			// 1.5 × 2.0 × 1.5 gives 4.5, which ScaleDown turns into 2.25 and CutOffHigher clips to
			// 3.98109.
			var volume = ((AudioTrack)trackEvent.Track).Volume * old.value * trackEvent.FadeIn.Gain;

			if(audioConvertionType == ConvertAudioLevels.ScaleDown)
			{
				volume = volume / 2;
			}
			else if (audioConvertionType == ConvertAudioLevels.CutOffHigher)
			{
				if (volume > FCPAudioLevelMaxValue)
				{
					if (log != null)
						log($"{string.Format(Fcp7ExportRes.WarningLogVolume,trackEvent.Start + ProjectTimecode.FromFrames(trackEvent.Project, old.when ))}");
					volume = FCPAudioLevelMaxValue;
				}
			}

			return new Keyframe(old.when, volume);
		}

		public static float VegasToFCPAudioPan(AudioEvent trackEvent, uint chanIdx, float vegasPanValue)
		{
			var newPan = vegasPanValue;

			// check for mono-source
			int channels = VegasCommon.GetAudioEventChannelCount(trackEvent);
			if (channels > 1)
			{
				// right channel of stereo track gets doubled value from Vegas
				if (chanIdx == trackEvent.ActiveTake.FirstAudioChannelIndex)
				{// left channel
					// Stereo pan is split per channel: a Vegas value of 0.75 gives 0.5 for the
					// left channel, and any value at or below zero pins the left channel fully
					// left.
					newPan = vegasPanValue > 0 ? (vegasPanValue - 0.5f) * 2.0f : -1.0f;   // full left = -1
				}
				else
				{// right channel
					// Mirror of the left rule: -0.75 gives -0.5 for the right channel, and any
					// value at or above zero pins it fully right; mono values skip both rules and
					// are only clamped below.
					newPan = vegasPanValue < 0 ? (0.5f + vegasPanValue) * 2.0f : 1.0f;   // full right = 1
				}
			} // else: center, no change

			//clamp output to [-1, 1]
			if (newPan > 1.0f)
			{
				newPan = 1.0f;
			}
			else if (newPan < -1.0f)
			{
				newPan = -1.0f;
			}


			return newPan;
		}

		private static Keyframe AudioPanPointRemap(TrackEvent trackEvent, uint chanIdx, long when, float value)
		{
			var fcpValue = VegasToFCPAudioPan((AudioEvent)trackEvent, chanIdx, value);
			return new Keyframe(when, fcpValue);
		}
		

		// vegas audioTrack event, envelope keyframe transform function
		public delegate Keyframe EnvelopePointRemap(TrackEvent trackEvent, Keyframe old);

		/// <summary>
		/// Applies the delegate to each keyframe in order and returns a new list of the same
		/// length; an empty input gives an empty list.
		/// </summary>
		public static List<Keyframe> Remap(TrackEvent trackEvent, List<Keyframe> keyframes, EnvelopePointRemap remap)
		{
			List<Keyframe> outlist = new List<Keyframe>();
			foreach (Keyframe kf in keyframes)
			{
				outlist.Add(remap(trackEvent, kf));
			}

			return outlist;
		}

		/// <summary>
		/// Negates each pan value and adds the track's PanX before mapping it through
		/// VegasToFCPAudioPan for the given channel; the output holds one point per input plus one
		/// per sign change.
		/// </summary>
		public static List<Keyframe> PanRemap(TrackEvent trackEvent, uint chanIdx, List<Keyframe> keyframes)
		{
			List<Keyframe> outlist = new List<Keyframe>();

			Keyframe prev = null;
			foreach (Keyframe fcpKf in keyframes)
			{
				// add an intermediate point to transition from FCP to Vegas behavior
				// vegas interpolation between negative points:  1 .. 0.5 .. [-1 .. 0] .. 1 .. 0.5 .. 0
				// FCP interpolation between negative points:  1 .. 0 .. 0 .. 1 .. 0 .. 0

				Keyframe vegasKf = AudioPanPointRemap(trackEvent, chanIdx, fcpKf.when, (float)-fcpKf.value + ((AudioTrack)trackEvent.Track).PanX);
				// Only a strict sign change between consecutive input values counts; a value of
				// exactly zero on either side adds no extra point.
				bool signChange = prev != null && ((prev.value < 0.0 && fcpKf.value > 0.0) || (prev.value > 0.0 && fcpKf.value < 0.0));
				if (signChange)
				{
					// add a point where the value crosses zero
					double slope = (fcpKf.value - prev.value )/ (fcpKf.when - prev.when);

					// Linear zero crossing of the input values: from when 0, value -0.5 to when
					// 10, value 0.5 the slope is 0.1 and the point lands at 0 - (-0.5 / 0.1) = 5;
					// the cast truncates toward zero.
					long interpPoint = (long)(prev.when - prev.value / slope);
					// The inserted value is the mapped track pan, which is where an input value of
					// zero lands after negation and the PanX offset.
					double center = VegasToFCPAudioPan((AudioEvent)trackEvent, chanIdx, ((AudioTrack)trackEvent.Track).PanX);
					outlist.Add(new Keyframe( interpPoint, center));
				}

				// write out the Vegas value
				outlist.Add(vegasKf);

				// The crossing test works on raw input values, so the previous input keyframe is
				// kept rather than the mapped one.
				prev = fcpKf;
			}

			return outlist;
		}

		public static void SetLogCallback(LogCallback log)
		{
			EnvelopeRemap.log = log;
		}
	}

	public static class EnvelopeImporter
	{
		/// <summary>
		/// Writes event keyframes onto the track-level envelope of the given type, creating it if
		/// needed, then makes sure the envelope has points at the event's first and last frames so
		/// the imported shape is fixed to that span.
		/// </summary>
		public static void ClipToTrackBasedImport(EnvelopeType envelopeType, TrackEvent trackEvent, List<Keyframe> keyframes)
		{
			var envelope = VegasCommon.GetTrackEnvelope(trackEvent.Track, envelopeType);

			double startValue, endValue;
			// Start and end values come from the first and last keyframes; with no keyframes both
			// fall back to the envelope's Neutral value.
			if (keyframes.Count > 0)
			{
				startValue = keyframes[0].value;
				endValue = keyframes[keyframes.Count - 1].value;
			}
			else
			{
				endValue = startValue = envelope.Neutral;
			}

			// put all the keyframes in
			for (int i = 0; i < keyframes.Count; i++)
			{
				Keyframe kf = keyframes[i];
				// Only a first keyframe at time zero overwrites the envelope's existing first
				// point, which expects a point at index 0; other keyframes go through AddSafe with
				// their frame count converted straight to project time.
				if (kf.when == 0 && i == 0)
				{ // replace start point
					envelope.Points[0].Y = kf.value;
				}
				else
				{
					envelope.Points.AddSafe(new EnvelopePoint(ProjectTimecode.FromFrames(trackEvent.Project, kf.when), kf.value));

				}
			}

			var pointAtStart = envelope.Points.GetPointAtFrame(trackEvent.Start.FrameCount);
			// A start point is also added when the point found there is the envelope's initial
			// point, so the event keeps its own start value; GetPointAtFrame throws if more than
			// one point shares that frame.
			if (pointAtStart == null || pointAtStart == envelope.Points[0])
			{ // no point at beginning of event, add one
				envelope.Points.AddSafe(new EnvelopePoint(trackEvent.Start, startValue));
			}

			// End - 1 is the event's last frame; plain Add is enough here because no point exists
			// on that frame.
			var pointAtEnd = envelope.Points.GetPointAtFrame(trackEvent.End.FrameCount - 1);
			if (pointAtEnd == null)
			{ // no point at the end of the event, add one
				envelope.Points.Add(new EnvelopePoint(ProjectTimecode.FromFrames(trackEvent.Project, trackEvent.End.FrameCount - 1), endValue));
			}

		}

	}

	public static class EnvelopePointsExt
	{
		/// <summary>
		/// Moves the new point forward one X.Nanos unit at a time until no existing point sits at
		/// exactly that X, then adds it; the caller's point is changed in place.
		/// </summary>
		public static void AddSafe(this EnvelopePoints points, EnvelopePoint newPoint)
		{
			while (points.GetPointAtX(newPoint.X) != null)
				newPoint.X.Nanos++;
			points.Add(newPoint);
		}

		/// <summary>
		/// Matches by whole frame count, so points a few nanos apart on one frame all match and
		/// SingleOrDefault then throws InvalidOperationException; no match returns null.
		/// </summary>
		public static EnvelopePoint GetPointAtFrame(this EnvelopePoints points, long frame)
		{
			return points.SingleOrDefault(e => e.X.FrameCount == frame);
		}
	}
}
