/*
 * Static helpers shared by the Vegas import and export scripts: frame-rate and aspect tests, path
 * conversion, event and media queries, pan/crop classification and keyframe interpolation. Audio
 * channel-to-track mapping calls a native helper library, passing paths as null-terminated char
 * arrays, and falls back to Vegas stream data when the helper gives no layout. GetImportMediaPath
 * resolves media named in an imported file, caching directories the user picks in a list owned by
 * the caller. Some helpers change the project they query: GetTrackEnvelope adds missing envelopes
 * and GetKeyframeIndex adds missing keyframes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using CalsaVel.Vegas;
using ProjectInterchange.Resources.Fcp7Import;


namespace VegasScripts
{
	public class VegasCommon
	{
		public const string ProjectInterchangeHelper = "ProjectInterchangeHelper.dll";

		/// <summary>
		/// Fills channels with a per-track channel count and returns the track count; callers treat
		/// -1 as no usable layout.
		/// </summary>
		[DllImport(ProjectInterchangeHelper, CharSet = CharSet.Unicode)]
		private static extern int GetTrackChannels(char[] path, int[] channels);

		// return 1 if file extension is .mov
		[DllImport(ProjectInterchangeHelper, CharSet = CharSet.Unicode)]
		private static extern int IsMovFile(char[] path);

		[DllImport(ProjectInterchangeHelper, CharSet = CharSet.Unicode)]
		public static extern int GetStartTimeCode(char[] path);

		
		/// <summary>
		/// True when rounding and flooring the rate disagree, as for 29.97 (30 against 29); whole
		/// rates such as 25 give false.
		/// </summary>
		public static bool IsNTSC(double rate)
		{
			return !(Math.Round(rate) == Math.Floor(rate));
		}

		/// <summary>
		/// Drop-frame is inferred from the same frame-rate test as IsNTSC.
		/// </summary>
		public static bool IsDropFrame(double rate)
		{
			return IsNTSC(rate);
		}

		public static bool IsAnamorphic(double PAR)
		{
			// Exact floating-point equality with these two pixel aspect ratios only; a ratio
			// differing in the last digit is not matched.
			if (1.4567901234567902 == PAR || 1.2121212121212122 == PAR)
			{
				return true;
			}

			return false;
		}

		// Get the OS compatible path
		public static string GetExportPath(string filePath)
		{
			string path= Path.GetFullPath(filePath);
			path = path.Replace("\\", "/");
			path = "file://localhost/" + path;

			return path;
		}

		public static bool TrackEventHasTransition(int trackEventIdx, TrackEvents events)
		{
			// True only when the next event starts before this one ends and has a non-zero
			// fade-in; the last event or an out-of-range index gives false.
			bool hasTransition =
				trackEventIdx >= 0 && trackEventIdx < events.Count &&
				trackEventIdx + 1 < events.Count &&
				events[trackEventIdx].End > events[trackEventIdx + 1].Start &&
				events[trackEventIdx + 1].FadeIn.Length.FrameCount > 0;
			return hasTransition;
		}

		// Get the number of audio channels in the media
		public static int GetAudioEventChannelCount(AudioEvent trackEvent)
		{
			// A two-channel take played as anything other than Stereo counts as one channel.
			int channelCount = trackEvent.ActiveTake.AudioChannelCount;
			// check for mono-source
			if (channelCount == 2 && trackEvent.Channels != ChannelLayout.Stereo)
			{
				channelCount = 1;
			}
			return channelCount;
		}

		// Get the first channel of the audio event. This could be the media channel
		// or one of the channels selected for downmix in the Vegas audio event properties
		public static int GetAudioEventFirstChannelIndex(AudioEvent trackEvent)
		{
			// For a two-channel take set to RightOnly, channel 1 is the first used channel instead
			// of the take's own first index.
			int firstChannelIndex = trackEvent.ActiveTake.FirstAudioChannelIndex;
			// check for mono-source
			if (trackEvent.ActiveTake.AudioChannelCount == 2 && trackEvent.Channels == ChannelLayout.RightOnly)
			{
				firstChannelIndex = 1;
			}
			return firstChannelIndex;
		}

		public static bool IsMediaGenerated(Media media)
		{
			return media != null && (media.Generator != null);
		}

		public static bool IsMovFile(string filePath)
		{
			// The trailing null terminates the string for the native call.
			int res = IsMovFile((filePath + "\0").ToCharArray());
			return (res == 1);
		}

		public static long GetStartTimecode(Media media)
		{
			return media.TimecodeIn.FrameCount;
		}

		// Get the number of audio channels and their layout of the audio stream
		public static int GetTrackChannels(AudioStream audioStream, int[] channels)
		{
			// channels must be large enough for every track, including the audioStream.Channels
			// entries written by the fallback below.
			int nChannels = GetTrackChannels((audioStream.Parent.FilePath + "\0").ToCharArray (), channels);
			// For mono sources wrapped in a stereo mxf file this routine returns 8
			if (nChannels == -1 && Path.GetExtension(audioStream.Parent.FilePath).ToLower() == ".mxf")
			{
				VideoStream videoStream = audioStream.Parent.GetVideoStreamByIndex(0);
				// IMX video marks the case described above and is reported as one track holding 8
				// channels; otherwise each stream channel becomes its own one-channel track.
				if (videoStream != null && !videoStream.IsOffline && videoStream.Format.Contains("IMX"))
				{
					nChannels = 1;
					channels[0] = 8;
				}
				else
				{
					nChannels = audioStream.Channels;
					for (int i = 0; i < nChannels; i++)
					{
						channels[i] = 1;
					}
				}
			}
			return nChannels;
		}

		// Get the track in the audio media for the event channel
		public static int GetTrackForChannel(AudioEvent trackEvent, int channelIdx, ref int chanIdxInTrack)
		{
			int trackIdx = -1;

			char[] path = (trackEvent.ActiveTake.MediaPath + "\0").ToCharArray();
			// For a subclip the parent media's file is queried instead of the take's media path.
			if (trackEvent.ActiveTake.Media.IsSubclip())
			{
				 path = (((Subclip)trackEvent.ActiveTake.Media).ParentMedia.FilePath + "\0").ToCharArray();
			}
			int[] channels = new int[20];
			// Per-track channel counts are walked as running ranges: with channels {2, 2} and
			// channelIdx 3, track 0 covers 0 to 1 and track 1 covers 2 to 3, so the result is
			// track 1 with chanIdxInTrack 1.
			int nTracks = GetTrackChannels(path, channels);
			int chanIdx = 0;
			for (int t = 0; t < nTracks; t++)
			{
				if (channelIdx >= chanIdx && channelIdx < chanIdx + channels[t])
				{
					trackIdx = t;
					chanIdxInTrack = channelIdx - chanIdx;
					break;
				}
				chanIdx += channels[t];
			}

			if (trackIdx == -1)
			{
				// For mono sources wrapped in a stereo mxf file this routine returns 8
				// so we use the SourceStreamIndex of the event instead
				int channelCount = VegasCommon.GetAudioEventChannelCount(trackEvent);
				// The fallback takes SourceStreamIndex minus one as the track and moves one track
				// on for the non-first channel of a stereo event; chanIdxInTrack is always
				// written, 0 here unless the media holds IMX video.
				trackIdx = trackEvent.SourceStreamIndex - 1;
				if (channelCount == 2)
				{
					int firstChannel = VegasCommon.GetAudioEventFirstChannelIndex(trackEvent);
					if (firstChannel != channelIdx)
					{
						++trackIdx;
					}
				}
				chanIdxInTrack = 0;
				VideoStream videoStream = trackEvent.ActiveTake.Media.GetVideoStreamByIndex(0);
				if (videoStream != null && !videoStream.IsOffline && videoStream.Format.Contains("IMX"))
				{
					chanIdxInTrack = channelIdx;
				}
			}
			return trackIdx;
		}

		public static string GetLogOutputFile(string projectOutputFile)
		{
			// The name is the output file plus local day-month-year and hour-minute-second without
			// zero padding, so minute 7 is written as 7; two calls in the same second give the
			// same name.
			DateTime now = DateTime.Now;

			// d-m-yyyy_h-m-s
			return projectOutputFile + "_" + now.Day + "-" + now.Month + "-" + now.Year + "_" + now.Hour + "-" + now.Minute + "-" + now.Second + ".log";
		}
		// Pan/Crop Keyframe calculations

		public static float GetLineLength(VideoMotionVertex A, VideoMotionVertex B)
		{
			// Euclidean distance between two vertices, used to measure the edges of a keyframe
			// rectangle.
			return (float)Math.Sqrt(Math.Pow(A.X - B.X, 2) + Math.Pow(A.Y - B.Y, 2));
		}

		private static bool HasSizeMismatch(VideoEvent trackEvent, VideoMotionKeyframe keyframe)
		{
			if (trackEvent.ActiveTake == null)
			{
				return false;
			}
			VideoStream stream = trackEvent.ActiveTake.MediaStream as VideoStream;
			if (stream == null || stream.IsOffline)
			{
				return false;
			}
			float originalWidth = stream.Width;
			float originalHeight = stream.Height;
			float newWidth = GetLineLength(keyframe.BottomRight, keyframe.BottomLeft);
			float newHeight = GetLineLength(keyframe.BottomLeft, keyframe.TopLeft);
			// The bottom and left edge lengths are compared exactly with the stream's pixel size;
			// no take, a non-video stream or an offline stream counts as no mismatch.
			return newHeight != originalHeight || newWidth != originalWidth;
		}

		private static bool HasPositionChange(VideoEvent trackEvent, VideoMotionKeyframe keyframe)
		{
			if (trackEvent.ActiveTake == null)
			{
				return false;
			}
			VideoStream stream = trackEvent.ActiveTake.MediaStream as VideoStream;
			if (stream == null || stream.IsOffline)
			{
				return false;
			}
			// Using (50 * ) instead of precise fp values because of rounding issues
			int originalCenterX = 50 * stream.Width;
			int originalCenterY = 50 * stream.Height;
			// Both sides equal 100 times the centre x, truncated to int: width 1920 gives 96000,
			// and TopLeft.X 0 with BottomRight.X 1920.004 gives 96000.2, truncated to 96000, so
			// tiny offsets compare equal.
			int newCenterX = (int)(50 * (keyframe.TopLeft.X + keyframe.BottomRight.X));
			int newCenterY = (int)(50 * (keyframe.TopLeft.Y + keyframe.BottomRight.Y));
			return originalCenterX != newCenterX || originalCenterY != newCenterY;
		}

		public static bool IsPanCropScale(VideoEvent trackEvent, VideoMotionKeyframe keyframe)
		{
			return trackEvent.VideoMotion.ScaleToFill && HasSizeMismatch(trackEvent, keyframe);
		}

		public static bool IsPanCropCrop(VideoEvent trackEvent, VideoMotionKeyframe keyframe)
		{
			return !trackEvent.VideoMotion.ScaleToFill && HasSizeMismatch(trackEvent, keyframe);
		}

		public static bool IsPanCropRotate(VideoEvent trackEvent, VideoMotionKeyframe keyframe)
		{
			return trackEvent.VideoMotion.ScaleToFill && keyframe.Rotation != 0;
		}

		public static PanCropExport GetPanCropExportType(VideoEvent trackEvent)
		{
			PanCropExport type = PanCropExport.ExportNotSet;

			// Only the first keyframe with a position, size or rotation change decides the type;
			// if none has any change, ExportNotSet is returned. Branches are tried in order, so a
			// keyframe passing both the Scale and Rotate tests is reported as Scale.
			foreach (VideoMotionKeyframe keyframe in trackEvent.VideoMotion.Keyframes)
			{
				bool hasPositionChange = HasPositionChange(trackEvent, keyframe);
				bool hasSizeMismatch = HasSizeMismatch(trackEvent, keyframe);
				bool hasRotation = keyframe.Rotation != 0;
				if (hasPositionChange || hasSizeMismatch || hasRotation)
				{
					if (IsPanCropScale(trackEvent, keyframe) ||
							((trackEvent.VideoMotion.ScaleToFill && !trackEvent.MaintainAspectRatio) && hasPositionChange && !hasRotation))
					{
						type = PanCropExport.Scale;
					}
					else if (IsPanCropCrop(trackEvent, keyframe) ||
							(!trackEvent.VideoMotion.ScaleToFill && hasPositionChange))
					{
						type = PanCropExport.Crop;
					}
					else if (IsPanCropRotate(trackEvent, keyframe) ||
							(trackEvent.VideoMotion.ScaleToFill && hasPositionChange && !hasSizeMismatch))
					{
						type = PanCropExport.Rotate;
					}
					else
					{
						// Mixed covers changes no branch above claims, such as a rotation while
						// ScaleToFill is off.
						type = PanCropExport.Mixed;
					}
					break;
				}
			}
			return type;
		}

		public static string GetImportMediaPath(string pathInImportedFile, List<string> mediaLocations)
		{
			// XML is encoded
			pathInImportedFile = Uri.UnescapeDataString(pathInImportedFile);
			// A file URL (as the exporters write) names a local path; Mono's File.Exists does not take URLs.
			if (pathInImportedFile.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) pathInImportedFile = new Uri(pathInImportedFile).LocalPath;
			// An existing path is returned in full form; otherwise only the file name is kept and
			// searched for in each remembered directory in order, returning the first match as
			// joined.
			if (File.Exists(pathInImportedFile))
			{
				return Path.GetFullPath(pathInImportedFile);
			}
			string fileName = Path.GetFileName(pathInImportedFile);
			// check any previously found locations
			foreach (string location in mediaLocations)
			{
				string newPath = location + "/" + fileName;
				if (File.Exists(newPath))
				{
					return newPath;
				}
			}
			// Pop up UI to get new file path
			var outOpenFileDialog = new OpenFileDialog();
			string ext = Path.GetExtension(pathInImportedFile).TrimStart('.');
			// For mov the filter reads mov files|*.mov| All files|*.*, so the dialog first lists
			// files of the missing media's type.
			outOpenFileDialog.Filter = ext + " files|*." + ext + "| All files|*.*";
			outOpenFileDialog.CheckFileExists = true;
			outOpenFileDialog.AddExtension = true;
			outOpenFileDialog.Title = string.Format(Fcp7ImportRes.MissingMediaDlgTitle, fileName);
			outOpenFileDialog.FileName = fileName;
			if (outOpenFileDialog.ShowDialog() == DialogResult.OK)
			{
				//Success
				mediaLocations.Add(Path.GetDirectoryName(outOpenFileDialog.FileName));
				return outOpenFileDialog.FileName;
			}
			else
			{
				// Cancelling aborts the lookup with an exception instead of returning a path.
				throw new Exception("cancelled");
			}
		}

		public static Envelope GetTrackEnvelope(Track track, EnvelopeType type)
		{
			// A missing envelope of this type is created and added to the track, so this call can
			// change the project.
			Envelope env = track.Envelopes.FindByType(type);
			if (env == null)
			{
				env = new Envelope(type);
				track.Envelopes.Add(env);
			}
			return env;
		}

		public static bool IsNestedProject(Media media)
		{
			NestedProject project = media as NestedProject;
			return project != null;
		}

		public static bool EventHasSpeedChange(TrackEvent trackEvent)
		{
			Envelope rateEnvelope = null;
			if (trackEvent.IsVideo())
			{
				rateEnvelope = ((VideoEvent)trackEvent).Envelopes.FindByType(EnvelopeType.Velocity);
			}
			// Only video events are checked for a velocity envelope; any playback rate other than
			// exactly 1.0 counts as a speed change.
			return trackEvent.PlaybackRate != 1.0 || rateEnvelope != null;
		}

		public static bool IsEventLooped(TrackEvent trackEvent)
		{
			// Looping is inferred when take offset plus event length runs past the media length,
			// for example offset 100 plus length 50 against media length 120 frames; speed changes
			// and reversed subclips are excluded.
			if (!EventHasSpeedChange(trackEvent) && !EventIsReversed(trackEvent) &&
				trackEvent.ActiveTake.Offset.FrameCount + trackEvent.Length.FrameCount > trackEvent.ActiveTake.Media.Length.FrameCount)
			{
				return true;
			}
			return false;
		}

		public static bool EventIsReversed(TrackEvent trackEvent)
		{
			// Only subclips can be reversed; other media gives false.
			return trackEvent.ActiveTake.Media.IsSubclip() && ((Subclip)trackEvent.ActiveTake.Media).IsReversed;
		}
		// Get the index of the keyframe at a frame position. If one doesn't exist create a new
		// keyframe that appropriately interpolates between the keyframes that bound it.
		public static int GetKeyframeIndex(VideoEvent trackEvent, long whenFrameCount)
		{
			int foundIdx = -1;
			int lastIdx = 0;
			// Keyframes are read in position order: lastIdx ends at the last keyframe before the
			// frame, or 0 when none is, and at least one keyframe must exist for the lookup below.
			for (int i = 0; i < trackEvent.VideoMotion.Keyframes.Count; i++)
			{
				VideoMotionKeyframe keyframe = trackEvent.VideoMotion.Keyframes[i];
				if (keyframe.Position.FrameCount < whenFrameCount)
				{
					lastIdx = i;
				}
				else if (keyframe.Position.FrameCount == whenFrameCount)
				{
					foundIdx = i;
					break;
				}
			}
			if (foundIdx == -1)
			{
				VideoMotionKeyframe keyframeA = trackEvent.VideoMotion.Keyframes[lastIdx];
				Project project = trackEvent.Project;
				Timecode timecode = ProjectTimecode.FromFrames(project, whenFrameCount);
				var keyframeC = new VideoMotionKeyframe(project, timecode);
				// The new keyframe is added before neighbours are read, so the code takes it to
				// sit at lastIdx + 1 with the upper neighbour at lastIdx + 2; without an upper
				// neighbour it keeps its default values.
				trackEvent.VideoMotion.Keyframes.Add(keyframeC);

				// Interpolate the bounds between lower and higher keyframes
				VideoMotionKeyframe keyframeB = null;
				if (lastIdx + 2 < trackEvent.VideoMotion.Keyframes.Count)
				{
					keyframeB = trackEvent.VideoMotion.Keyframes[lastIdx + 2];
				}
				if (keyframeB != null)
				{
					float howMuch = (float)(whenFrameCount - keyframeA.Position.FrameCount) /
						(float)(keyframeB.Position.FrameCount - keyframeA.Position.FrameCount);
					float originalWidth = ((VideoStream)trackEvent.ActiveTake.MediaStream).Width;
					float originalHeight = ((VideoStream)trackEvent.ActiveTake.MediaStream).Height;
					float newAWidth = GetLineLength(keyframeA.BottomRight, keyframeA.BottomLeft);
					float newAHeight = GetLineLength(keyframeA.BottomLeft, keyframeA.TopLeft);
					float scaleAX = originalWidth / newAWidth;
					float scaleAY = originalHeight / newAHeight;
					float newBWidth = GetLineLength(keyframeB.BottomRight, keyframeB.BottomLeft);
					float newBHeight = GetLineLength(keyframeB.BottomLeft, keyframeB.TopLeft);
					float scaleBX = originalWidth / newBWidth;
					float scaleBY = originalHeight / newBHeight;
					// Scale factors, not sizes, are interpolated: A width 1920 (scale 1) and B
					// width 960 (scale 2) at halfway give scale 1.5 and width 1280, not 1440.
					float scaleCX = scaleAX + (scaleBX - scaleAX) * howMuch;
					float scaleCY = scaleAY + (scaleBY - scaleAY) * howMuch;
					float newCWidth = originalWidth / scaleCX;
					float newCHeight = originalHeight / scaleCY;
					// The rectangle's centre before resizing is kept: the resized rectangle is
					// built at the origin, then shifted by the difference between the old and new
					// centres.
					VideoMotionVertex pointA = new VideoMotionVertex((keyframeC.TopLeft.X + keyframeC.BottomRight.X) / 2,
						(keyframeC.TopLeft.Y + keyframeC.BottomRight.Y) / 2);
					keyframeC.Bounds = new VideoMotionBounds(0, 0,
						newCWidth, 0,
						newCWidth, newCHeight,
						0, newCHeight);
					VideoMotionVertex pointB = new VideoMotionVertex((keyframeC.TopLeft.X + keyframeC.BottomRight.X) / 2,
						(keyframeC.TopLeft.Y + keyframeC.BottomRight.Y) / 2);
					float deltaX = pointA.X - pointB.X;
					float deltaY = pointA.Y - pointB.Y;
					keyframeC.Bounds = new VideoMotionBounds(
						keyframeC.TopLeft.X + deltaX, keyframeC.TopLeft.Y + deltaY,
						keyframeC.TopRight.X + deltaX, keyframeC.TopRight.Y + deltaY,
						keyframeC.BottomRight.X + deltaX, keyframeC.BottomRight.Y + deltaY,
						keyframeC.BottomLeft.X + deltaX, keyframeC.BottomLeft.Y + deltaY);
					// Centre and rotation move linearly with the same fraction, while smoothness
					// and interpolation type are copied from the lower keyframe.
					keyframeC.Center = new VideoMotionVertex(
						keyframeA.Center.X + (keyframeB.Center.X - keyframeA.Center.X) * howMuch,
						keyframeA.Center.Y + (keyframeB.Center.Y - keyframeA.Center.Y) * howMuch);
					keyframeC.Rotation = keyframeA.Rotation +
						(keyframeB.Rotation - keyframeA.Rotation) * howMuch;
					keyframeC.Smoothness = keyframeA.Smoothness;
					keyframeC.Type = keyframeA.Type;
				}
				foundIdx = lastIdx + 1;
			}
			return foundIdx;
		}

		public static long GetSamples(Timecode tc)
		{
			// Parses the timecode's sample-ruler text; NumberStyles.Number also accepts thousands
			// separators and surrounding whitespace.
			return long.Parse(tc.ToString(RulerFormat.Samples), System.Globalization.NumberStyles.Number);
		}

		public static bool IsDropFrame(Media media)
		{
			// Unlike IsDropFrame(double), this reads the media's ruler format rather than testing
			// a frame rate.
			return media.RulerFormat == RulerFormat.SmpteDrop;
		}
	}
}
