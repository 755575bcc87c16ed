/*
 * Renders the audio behind a Vegas timeline event into a 16 kHz, mono, 16-bit PCM WAV file.
 * RenderAudioToFile finds the event by ID in the open project. It then renders through a
 * disposable temporary project with a matching WAV template: the whole media file, the event's
 * trimmed range, or that range with the event's effects copied onto it. If the native render fails
 * or its output fails header validation, unprocessed requests fall back to GetAudioAsFile output
 * wrapped in a hand-built WAV header. Outcomes are reported both to log4net and to the shared
 * notification service.
 */
using System;
using System.Linq;
using CalsaVel.Vegas;
using CalsaVel.Vegas.Ai.TextBasedEditing.Services;
using CalsaVel.Vegas.Ai.TextBasedEditing.Models;


namespace CalsaVel.Vegas.Ai.TextBasedEditing.Services
{
	public class AudioRenderService
	{
		private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(AudioRenderService));
		/// <summary>
		/// Taken from ErrorNotificationService.Instance at construction; every user-facing error,
		/// warning and success message from this class goes through it.
		/// </summary>
		private readonly ErrorNotificationService _notificationService;

		public AudioRenderService()
		{
			_notificationService = ErrorNotificationService.Instance;
		}

		/// <summary>
		/// Renders audio from a track event (supports both media files and timeline events)
		/// </summary>
		/// <param name="eventId">Event ID</param>
		/// <param name="sourceType">Type of media source</param>
		/// <param name="outputPath">Output path for the WAV file</param>
		/// <returns>True if rendering was successful</returns>
		public bool RenderAudioToFile(long eventId, MediaSourceType sourceType, string outputPath)
		{
			// Passes false, so a TimelineEvent request renders the event's bare take without its
			// effects and keeps the unprocessed fallback available.
			return RenderAudioToFile(eventId, sourceType, outputPath, false);
		}

		/// <summary>
		/// Returns false for a missing event or media, an unavailable template, a failed validation
		/// or a failed fallback. ArgumentException and IOException are logged and rethrown; any
		/// other exception is logged and turned into false.
		/// </summary>
		public bool RenderAudioToFile(long eventId, MediaSourceType sourceType, string outputPath, bool renderTimelineEffects)
		{
			try
			{
				// Checked before any lookup or rendering, so a blank path fails fast as an
				// ArgumentException that the catch below rethrows.
				if (string.IsNullOrWhiteSpace(outputPath))
				{
					throw new ArgumentException("Output path cannot be null or empty", nameof(outputPath));
				}

				string outputDirectory = System.IO.Path.GetDirectoryName(outputPath);
				// A bare file name yields an empty directory and passes, meaning the current
				// directory. DirectoryNotFoundException derives from IOException, so the
				// IOException catch rethrows it.
				if (!string.IsNullOrEmpty(outputDirectory) && !System.IO.Directory.Exists(outputDirectory))
				{
					throw new System.IO.DirectoryNotFoundException($"Output directory not found: {outputDirectory}");
				}

				// FindAudioEvent swallows its own exceptions and returns null, so lookup errors
				// also end up on this not-found path.
				TrackEvent trackEvent = FindAudioEvent(eventId);
				if (trackEvent == null)
				{
					string errorMsg = $"TrackEvent with ID {eventId} not found";
					Logger.Error($"RenderAudioToFile: {errorMsg}");
					_notificationService.LogError("Audio event not found", details: errorMsg);
					return false;
				}

				// This also catches an event whose ActiveTake is null, which the render helpers
				// would otherwise turn into an InvalidOperationException.
				Media media = trackEvent?.ActiveTake?.Media;
				if (media == null)
				{
					string errorMsg = "Media is null, cannot render audio";
					Logger.Error($"RenderAudioToFile: {errorMsg}");
					_notificationService.LogError("No media available", details: "The track event does not have valid media");
					return false;
				}

				// Start timing
				var stopwatch = System.Diagnostics.Stopwatch.StartNew();

				// Render audio based on source type
				NativeRenderResult nativeRenderResult;
				switch (sourceType)
				{
					case MediaSourceType.MediaFile:
						// A take without a stream passes -1, which makes GetAudioStream fall back
						// to the first audio stream of the re-added media.
						nativeRenderResult = RenderToWav_16kHz_16Bit(media, outputPath, trackEvent.ActiveTake.MediaStream == null ? -1 : trackEvent.ActiveTake.MediaStream.Index);
						break;
					case MediaSourceType.TimelineEvent:
						// When true, the event's effects are copied onto the temporary event; when
						// false, only the trimmed take is rendered.
						nativeRenderResult = renderTimelineEffects
							? RenderTimelineEventToWav_16kHz_16Bit(trackEvent, outputPath)
							: RenderToWav_16kHz_16Bit(trackEvent, outputPath);
						break;
					default:
						string errorMsg = $"Unknown source type: {sourceType}";
						Logger.Error(errorMsg);
						_notificationService.LogError("Invalid source type", details: errorMsg);
						// Thrown inside the try, so the general catch below logs it a second time
						// and the method returns false rather than propagating it.
						throw new InvalidOperationException(errorMsg);
				}

				stopwatch.Stop();

				// No fallback is tried here: the method returns false as soon as the WAV renderer
				// or a matching template is missing.
				if (nativeRenderResult == NativeRenderResult.TemplateUnavailable)
				{
					const string message = "The required 16 kHz, mono, 16-bit PCM WAV render template is not available.";
					Logger.Error(message);
					_notificationService.LogError("Required WAV render template unavailable", details: message);
					return false;
				}

				if (nativeRenderResult == NativeRenderResult.Succeeded)
				{
					try
					{
						// CompleteRender re-reads the file's header. A false result or a thrown
						// exception does not return; control falls through to the fallback logic
						// below.
						if (CompleteRender(outputPath, AudioRenderSource.Renderer, stopwatch.ElapsedMilliseconds))
						{
							return true;
						}
					}
					catch (Exception ex)
					{
						Logger.Warn("Native WAV validation failed: " + ex.Message, ex);
					}
				}

				// The fallback reads the take through GetAudioAsFile with no effects, so a
				// processed request fails instead of silently returning unprocessed audio.
				if (sourceType == MediaSourceType.TimelineEvent && renderTimelineEffects)
				{
					const string message = "Processed timeline-event rendering failed; the unprocessed take fallback was not used.";
					Logger.Error(message);
					_notificationService.LogError("Processed audio rendering failed", details: message);
					return false;
				}

				// Reached when the native render returned Failed, or when it returned Succeeded
				// but the output did not pass validation.
				return TryRenderFallback(trackEvent, media, sourceType, outputPath);
			}
			catch (ArgumentException argEx)
			{
				Logger.Error($"Invalid argument in RenderAudioToFile: {argEx.Message}", argEx);
				_notificationService.LogError("Invalid render parameters", details: argEx.Message);
				throw; // Re-throw validation errors
			}
			catch (System.IO.IOException ioEx)
			{
				Logger.Error($"I/O error in RenderAudioToFile: {ioEx.Message}", ioEx);
				_notificationService.LogError("File operation failed", exception: ioEx);
				throw; // Re-throw I/O errors
			}
			catch (Exception ex)
			{
				Logger.Error($"Unexpected error in RenderAudioToFile: {ex.Message}", ex);
				_notificationService.LogError("Audio rendering failed", exception: ex);
				return false;
			}
		}

		/// <summary>
		/// Not enforced as a limit: RenderWithTimeout compares the elapsed time against it only
		/// after the synchronous render returns, and then only logs a warning.
		/// </summary>
		private static readonly TimeSpan RenderTimeout = TimeSpan.FromSeconds(60);
		
		/// <summary>
		/// These three values drive the template search, the temporary project settings, the
		/// fallback WAV header and header validation; changing one changes all four.
		/// </summary>
		private const int TargetSampleRate = 16000;
		private const short TargetBitDepth = 16;
		private const short TargetChannelCount = 1;

		/// <summary>
		/// Only appears in the success log line, to tell native output apart from fallback output.
		/// </summary>
		private enum AudioRenderSource
		{
			Renderer,
			Fallback,
		}

		/// <summary>
		/// TemplateUnavailable is kept apart from Failed because the caller returns immediately on
		/// it but may still fall back after Failed.
		/// </summary>
		private enum NativeRenderResult
		{
			Failed,
			TemplateUnavailable,
			Succeeded,
		}

		/// <summary>
		/// Silently renders mono 16 kHz 16-bit WAV on an isolated project.
		/// </summary>
		private NativeRenderResult RenderToWav_16kHz_16Bit(Media media, string outputPath, int mediaStreamIndex)
		{
			// Renders the entire length of the media from time zero; the event's trim and take
			// offset are not applied on this path.
			if (media == null)
			{
				throw new ArgumentNullException(nameof(media));
			}

			// A missing host returns Failed rather than TemplateUnavailable, so the caller will
			// still attempt the fallback.
			Vegas vegas = DomainManager.VegasDomainManager.GetVegas();
			if (vegas == null)
			{
				Logger.Error("RenderToWav_16kHz_16Bit: Vegas is not available");
				return NativeRenderResult.Failed;
			}

			Project tempProject = null;
			try
			{
				// A missing WAV renderer is reported the same way as a missing template, so
				// neither case reaches the fallback.
				Renderer wavRenderer = vegas.Renderers.FindByClassID(Renderer.CLSID_SfWaveRenderClass);
				if (wavRenderer == null)
				{
					Logger.Error("RenderToWav_16kHz_16Bit: WAV renderer not found");
					return NativeRenderResult.TemplateUnavailable;
				}

				RenderTemplate renderTemplate = FindBestWavTemplate(wavRenderer);
				if (renderTemplate == null)
				{
					Logger.Error("RenderToWav_16kHz_16Bit: No 16 kHz, mono, 16-bit PCM WAV render template found");
					return NativeRenderResult.TemplateUnavailable;
				}

				// Assigned before the using block so the finally clause disposes it on every exit,
				// including the early returns inside.
				tempProject = vegas.CreateEmptyProject();
				using (tempProject.CreateBackgroundProjectActiveState())
				{
					// Project sample rate and bit depth are set to the target; no channel count is
					// set here, so mono output comes from the chosen template.
					using (new UndoBlock(tempProject, "Render audio for speech analysis"))
					{
						tempProject.Audio.SampleRate = (uint)TargetSampleRate;
						tempProject.Audio.BitDepth = (uint)TargetBitDepth;
					}

					// The source is added again by file path, so the temporary project works on
					// its own Media object rather than on the caller's.
					Media projectMedia = tempProject.MediaPool.AddMedia(media.FilePath);
					if (projectMedia == null)
					{
						Logger.Error("RenderToWav_16kHz_16Bit: Failed to add media to temporary project: " + media.FilePath);
						return NativeRenderResult.Failed;
					}

					// The original stream index is kept only if that stream exists in the re-added
					// media and is audio; otherwise the first audio stream is used.
					MediaStream audioStream = GetAudioStream(projectMedia, mediaStreamIndex);
					if (audioStream == null)
					{
						Logger.Error("RenderToWav_16kHz_16Bit: No audio stream found in media");
						return NativeRenderResult.Failed;
					}

					RenderStatus renderStatus;
					using (new UndoBlock(tempProject, "Render audio for speech analysis"))
					{
						AudioTrack audioTrack = tempProject.AddAudioTrack();
						Timecode duration = projectMedia.Length;
                        AudioEvent audioEvent = audioTrack.AddAudioEvent(Timecode.FromFrames(0), duration);
						audioEvent.Takes.Add(Take.CreateInstance(tempProject, audioStream, true));

						// The render runs inside the same UndoBlock that created the track and
						// event.
						renderStatus = RenderWithTimeout(
							tempProject,
							outputPath,
							renderTemplate,
							Timecode.FromFrames(0),
							duration,
							"RenderToWav_16kHz_16Bit");
					}

					// Only RenderStatus.Complete counts as success; every other status, including
					// the Failed status from a thrown render, maps to Failed.
					if (renderStatus != RenderStatus.Complete)
					{
						Logger.Error($"RenderToWav_16kHz_16Bit: Render returned status {renderStatus}");
						return NativeRenderResult.Failed;
					}

					return NativeRenderResult.Succeeded;
				}
			}
			catch (Exception ex)
			{
				Logger.Error("RenderToWav_16kHz_16Bit failed: " + ex.Message, ex);
				return NativeRenderResult.Failed;
			}
			finally
			{
				if (tempProject != null)
				{
					tempProject.Dispose();
				}
			}
		}

		/// <summary>
		/// Renders the event's trimmed range, starting at the take offset and lasting the event
		/// length, without copying any effects.
		/// </summary>
		private NativeRenderResult RenderToWav_16kHz_16Bit(TrackEvent trackEvent, string outputPath)
		{
			if (trackEvent == null)
			{
				throw new ArgumentNullException(nameof(trackEvent));
			}

			if (trackEvent.ActiveTake == null)
			{
				throw new InvalidOperationException("Track event has no active take");
			}

			Take trackEventTake = trackEvent.ActiveTake;
			if (trackEventTake.Media == null)
			{
				Logger.Error("RenderToWav_16kHz_16Bit: Track event active take has no media");
				return NativeRenderResult.Failed;
			}

			// These values are read from the live event before the temporary project exists, and
			// are then replayed onto a fresh take there.
			string sourceMediaPath = trackEventTake.Media.FilePath;
			int sourceMediaStreamIndex = trackEventTake.MediaStream == null ? -1 : trackEventTake.MediaStream.Index;
			long sourceOffsetNanos = trackEventTake.Offset.Nanos;
			long eventLengthNanos = trackEvent.Length.Nanos;

			Vegas vegas = DomainManager.VegasDomainManager.GetVegas();
			if (vegas == null)
			{
				Logger.Error("RenderToWav_16kHz_16Bit: Vegas is not available");
				return NativeRenderResult.Failed;
			}

			Project tempProject = null;
			try
			{
				Renderer wavRenderer = vegas.Renderers.FindByClassID(Renderer.CLSID_SfWaveRenderClass);
				if (wavRenderer == null)
				{
					Logger.Error("RenderToWav_16kHz_16Bit: WAV renderer not found");
					return NativeRenderResult.TemplateUnavailable;
				}

				RenderTemplate renderTemplate = FindBestWavTemplate(wavRenderer);
				if (renderTemplate == null)
				{
					Logger.Error("RenderToWav_16kHz_16Bit: No 16 kHz, mono, 16-bit PCM WAV render template found");
					return NativeRenderResult.TemplateUnavailable;
				}

				tempProject = vegas.CreateEmptyProject();
				using (tempProject.CreateBackgroundProjectActiveState())
				{
					using (new UndoBlock(tempProject, "Render audio for speech analysis"))
					{
						tempProject.Audio.SampleRate = (uint)TargetSampleRate;
						tempProject.Audio.BitDepth = (uint)TargetBitDepth;
					}

					// Unlike the media overload, there is no null check here; a null result throws
					// inside GetAudioStream and the catch below returns Failed.
					Media projectMedia = tempProject.MediaPool.AddMedia(sourceMediaPath);
					MediaStream audioStream = GetAudioStream(projectMedia, sourceMediaStreamIndex);
					if (audioStream == null)
					{
						Logger.Error("RenderToWav_16kHz_16Bit: No audio stream found in track event media");
						return NativeRenderResult.Failed;
					}

					RenderStatus renderStatus;
					using (new UndoBlock(tempProject, "Render audio for speech analysis"))
					{
						AudioTrack audioTrack = tempProject.AddAudioTrack();
						Timecode duration = Timecode.FromNanos(eventLengthNanos);
						AudioEvent audioEvent = audioTrack.AddAudioEvent(Timecode.FromFrames(0), duration);
						Take take = Take.CreateInstance(tempProject, audioStream, true);
						audioEvent.Takes.Add(take);
						// Reapplying the original take offset makes the rendered audio start at
						// the same source position the event plays from.
						take.Offset = Timecode.FromNanos(sourceOffsetNanos);

						// Read after the offset is set, so it measures the source audio remaining
						// past that offset.
						long availableNanos = take.AvailableLength.Nanos;
						if (availableNanos <= 0)
						{
							Logger.Error("RenderToWav_16kHz_16Bit: No audio is available at the track event take offset");
							return NativeRenderResult.Failed;
						}

						// For example, a 10 s event whose take offset leaves only 7 s of source
						// renders 7 s and logs a warning; with 12 s remaining it renders the full
						// 10 s.
						long renderNanos = Math.Min(eventLengthNanos, availableNanos);
						if (renderNanos < eventLengthNanos)
						{
							Logger.Warn("RenderToWav_16kHz_16Bit: Track event length exceeds the audio available after its take offset");
						}

						Timecode renderDuration = Timecode.FromNanos(renderNanos);
						renderStatus = RenderWithTimeout(
							tempProject,
							outputPath,
							renderTemplate,
							Timecode.FromFrames(0),
							renderDuration,
							"RenderToWav_16kHz_16Bit");
					}

					if (renderStatus != RenderStatus.Complete)
					{
						Logger.Error($"RenderToWav_16kHz_16Bit: Render returned status {renderStatus}");
						return NativeRenderResult.Failed;
					}

					return NativeRenderResult.Succeeded;
				}
			}
			catch (Exception ex)
			{
				Logger.Error("RenderToWav_16kHz_16Bit failed: " + ex.Message, ex);
				return NativeRenderResult.Failed;
			}
			finally
			{
				if (tempProject != null)
				{
					tempProject.Dispose();
				}
			}
		}

		/// <summary>
		/// Same trimmed-range render as the TrackEvent overload, but the source event's effects are
		/// copied onto the temporary event before rendering.
		/// </summary>
		private NativeRenderResult RenderTimelineEventToWav_16kHz_16Bit(TrackEvent trackEvent, string outputPath)
		{
			if (trackEvent == null)
			{
				throw new ArgumentNullException(nameof(trackEvent));
			}

			if (trackEvent.ActiveTake == null)
			{
				throw new InvalidOperationException("Track event has no active take");
			}

			Take trackEventTake = trackEvent.ActiveTake;
			if (trackEventTake.Media == null)
			{
				Logger.Error("RenderTimelineEventToWav_16kHz_16Bit: Track event active take has no media");
				return NativeRenderResult.Failed;
			}

			string sourceMediaPath = trackEventTake.Media.FilePath;
			int sourceMediaStreamIndex = trackEventTake.MediaStream == null ? -1 : trackEventTake.MediaStream.Index;
			long sourceOffsetNanos = trackEventTake.Offset.Nanos;
			long eventLengthNanos = trackEvent.Length.Nanos;

			Vegas vegas = DomainManager.VegasDomainManager.GetVegas();
			if (vegas == null)
			{
				Logger.Error("RenderTimelineEventToWav_16kHz_16Bit: Vegas is not available");
				return NativeRenderResult.Failed;
			}

			Project tempProject = null;
			try
			{
				Renderer wavRenderer = vegas.Renderers.FindByClassID(Renderer.CLSID_SfWaveRenderClass);
				if (wavRenderer == null)
				{
					Logger.Error("RenderTimelineEventToWav_16kHz_16Bit: WAV renderer not found");
					return NativeRenderResult.TemplateUnavailable;
				}

				RenderTemplate renderTemplate = FindBestWavTemplate(wavRenderer);
				if (renderTemplate == null)
				{
					Logger.Error("RenderTimelineEventToWav_16kHz_16Bit: No 16 kHz, mono, 16-bit PCM WAV render template found");
					return NativeRenderResult.TemplateUnavailable;
				}

				tempProject = vegas.CreateEmptyProject();
				using (tempProject.CreateBackgroundProjectActiveState())
				{
					using (new UndoBlock(tempProject, "Render audio for speech analysis"))
					{
						tempProject.Audio.SampleRate = (uint)TargetSampleRate;
						tempProject.Audio.BitDepth = (uint)TargetBitDepth;
					}

					Media projectMedia = tempProject.MediaPool.AddMedia(sourceMediaPath);
					MediaStream audioStream = GetAudioStream(projectMedia, sourceMediaStreamIndex);
					if (audioStream == null)
					{
						Logger.Error("RenderTimelineEventToWav_16kHz_16Bit: No audio stream found in track event media");
						return NativeRenderResult.Failed;
					}

					RenderStatus renderStatus;
					using (new UndoBlock(tempProject, "Render audio for speech analysis"))
					{
						AudioTrack audioTrack = tempProject.AddAudioTrack();
						Timecode duration = Timecode.FromNanos(eventLengthNanos);
					AudioEvent audioEvent = audioTrack.AddAudioEvent(Timecode.FromFrames(0), duration);
					Take take = Take.CreateInstance(tempProject, audioStream, true);
						audioEvent.Takes.Add(take);
						take.Offset = Timecode.FromNanos(sourceOffsetNanos);

					long availableNanos = take.AvailableLength.Nanos;
					if (availableNanos <= 0)
					{
						Logger.Error("RenderTimelineEventToWav_16kHz_16Bit: No audio is available at the track event take offset");
						return NativeRenderResult.Failed;
					}

					long renderNanos = Math.Min(eventLengthNanos, availableNanos);
					if (renderNanos < eventLengthNanos)
					{
						Logger.Warn("RenderTimelineEventToWav_16kHz_16Bit: Track event length exceeds the audio available after its take offset");
					}

					// Called after the take and offset are in place and before the render; a
					// non-audio source event gets no effects.
					CopyEventEffects(trackEvent, audioEvent);

					Timecode renderDuration = Timecode.FromNanos(renderNanos);
					renderStatus = RenderWithTimeout(
							tempProject,
							outputPath,
							renderTemplate,
							Timecode.FromFrames(0),
							renderDuration,
							"RenderTimelineEventToWav_16kHz_16Bit");
					}

					if (renderStatus != RenderStatus.Complete)
					{
						Logger.Error($"RenderTimelineEventToWav_16kHz_16Bit: Render returned status {renderStatus}");
						return NativeRenderResult.Failed;
					}

					return NativeRenderResult.Succeeded;
				}
			}
			catch (Exception ex)
			{
				Logger.Error("RenderTimelineEventToWav_16kHz_16Bit failed: " + ex.Message, ex);
				return NativeRenderResult.Failed;
			}
			finally
			{
				if (tempProject != null)
				{
					tempProject.Dispose();
				}
			}
		}

		/// <summary>
		/// Runs the render synchronously and turns any exception it throws into
		/// RenderStatus.Failed. The elapsed time only produces a warning once the call has
		/// returned.
		/// </summary>
		private static RenderStatus RenderWithTimeout(
			Project project,
			string outputPath,
			RenderTemplate renderTemplate,
			Timecode start,
			Timecode length,
			string callerName)
		{
			var stopwatch = System.Diagnostics.Stopwatch.StartNew();
			RenderStatus renderStatus;
			try
			{
				renderStatus = project.Render(outputPath, renderTemplate, start, length);
			}
			catch (Exception ex)
			{
				Logger.Error($"{callerName}: Render threw an exception: {ex.Message}", ex);
				return RenderStatus.Failed;
			}
			finally
			{
				stopwatch.Stop();
			}

			if (stopwatch.Elapsed > RenderTimeout)
			{
				Logger.Warn(
					$"{callerName}: Render took {stopwatch.Elapsed.TotalSeconds:F1} seconds, exceeding the configured threshold of {RenderTimeout.TotalSeconds} seconds; a complex plug-in may have stalled the call.");
			}

			return renderStatus;
		}

		/// <summary>
		/// Each effect with a plug-in becomes a new Effect on the destination, carrying over only
		/// its bypass flag and current preset. Effects without a plug-in are skipped with a
		/// warning. A preset that cannot be copied leaves the new effect in place with only a
		/// warning.
		/// </summary>
		private static void CopyEventEffects(TrackEvent sourceEvent, AudioEvent destinationEvent)
		{
			AudioEvent sourceAudioEvent = sourceEvent as AudioEvent;
			if (sourceAudioEvent == null)
			{
				return;
			}

			foreach (Effect sourceEffect in sourceAudioEvent.Effects)
			{
				PlugInNode plugIn = sourceEffect.PlugIn;
				if (plugIn == null)
				{
					Logger.Warn("CopyEventEffects: Effect '" + sourceEffect.Description + "' has no PlugIn and was skipped.");
					continue;
				}

				Effect copiedEffect = new Effect(plugIn);
				destinationEvent.Effects.Add(copiedEffect);
				copiedEffect.Bypass = sourceEffect.Bypass;

				try
				{
					EffectPreset preset = sourceEffect.CurrentPreset;
					if (preset != null)
					{
						copiedEffect.CurrentPreset = preset;
					}
				}
				catch (Exception ex)
				{
					Logger.Warn("CopyEventEffects: Failed to copy preset for effect '" + sourceEffect.Description + "': " + ex.Message);
				}
			}
		}

		/// <summary>
		/// Example: index 1 pointing at a video stream, or index -1, both return the first audio
		/// stream. The result is null when the media has no audio stream at all.
		/// </summary>
		private static MediaStream GetAudioStream(Media media, int preferredStreamIndex)
		{
			if (preferredStreamIndex >= 0 && preferredStreamIndex < media.Streams.Count)
			{
				MediaStream preferredStream = media.Streams[preferredStreamIndex];
				if (preferredStream.MediaType == MediaType.Audio)
				{
					return preferredStream;
				}
			}

			return media.Streams.FirstOrDefault(stream => stream.MediaType == MediaType.Audio);
		}

		/// <summary>
		/// Returns the first template, in the renderer's own order, that is valid, has no video and
		/// exactly matches the target bit depth, sample rate and channel count. It returns null
		/// when none matches, which callers report as TemplateUnavailable.
		/// </summary>
		private RenderTemplate FindBestWavTemplate(Renderer wavRenderer)
		{
			foreach (RenderTemplate renderTemplate in wavRenderer.Templates)
			{
				if (!renderTemplate.IsValid())
				{
					continue;
				}

				if (renderTemplate.VideoStreamCount > 0)
				{
					continue;
				}

				if (renderTemplate.AudioBitsPerSample != TargetBitDepth)
				{
					continue;
				}

				if (renderTemplate.AudioSampleRate != TargetSampleRate)
				{
					continue;
				}

				if (renderTemplate.AudioChannelCount != TargetChannelCount)
				{
					continue;
				}

				return renderTemplate;
			}

			return null;
		}

		/// <summary>
		/// Finds a track event by event ID
		/// </summary>
		private TrackEvent FindAudioEvent(long eventId)
		{
			try
			{
				Vegas vegas = DomainManager.VegasDomainManager.GetVegas();
				if (vegas?.Project?.Tracks == null)
				{
					Logger.Warn("Vegas project or tracks not available");
					return null;
				}

				// Only audio tracks of the currently open project are searched. The first event
				// whose EventID matches wins, so a duplicate ID later in the track order is never
				// returned.
				return vegas.Project.Tracks
					.Where(track => track.IsAudio() && track.Events.Count > 0)
					.SelectMany(track => track.Events)
					.FirstOrDefault(trackEvent => trackEvent.EventID == eventId);
			}
			catch (Exception ex)
			{
				Logger.Error($"Error finding audio event: {ex.Message}", ex);
				return null;
			}
		}


		/// <summary>
		/// Fallback source for MediaFile requests. It ignores the take's stream index and uses
		/// GetFirstAudioStreamIndex instead, and any error is rethrown wrapped in an
		/// InvalidOperationException.
		/// </summary>
		private void RenderFromMedia(Media media, string outputPath)
		{
			try
			{
				if (media == null)
				{
					throw new ArgumentNullException(nameof(media));
				}

				// Find first audio stream
				uint streamIndex = GetFirstAudioStreamIndex(media);

				// Render to WAV file
				media.GetAudioAsFile(media.MediaID, streamIndex, outputPath);
			}
			catch (Exception ex)
			{
				Logger.Error($"Error rendering from media: {ex.Message}", ex);
				throw new InvalidOperationException("Failed to render audio from media", ex);
			}
		}

		/// <summary>
		/// Renders audio from track event using GetAudioAsFile on its active take
		/// </summary>
		private void RenderFromTrackEvent(TrackEvent trackEvent, string outputPath)
		{
			try
			{
				// Fallback source for TimelineEvent requests; a missing event or active take is
				// raised here and, like any other error, wrapped in an InvalidOperationException.
				if (trackEvent?.ActiveTake == null)
				{
					throw new InvalidOperationException("Track event or active take is null");
				}

				// Render to WAV file using the active take
				trackEvent.ActiveTake.GetAudioAsFile(1, outputPath);
			}
			catch (Exception ex)
			{
				Logger.Error($"Error rendering from track event: {ex.Message}", ex);
				throw new InvalidOperationException("Failed to render audio from track event", ex);
			}
		}

		/// <summary>
		/// Gets the index of the first audio stream in a media file
		/// </summary>
		private uint GetFirstAudioStreamIndex(Media media)
		{
			// Returns the Index of the first audio stream. If there is none, it warns and returns
			// the last stream's Index, and it throws when the media has no streams.
			try
			{
				// Find first audio stream
				foreach (MediaStream stream in media.Streams)
				{
					if (stream.MediaType == MediaType.Audio)
					{
						return (uint)stream.Index;
					}
				}

				// If no specific audio stream found, use last stream
				Logger.Warn("No audio stream found, using last stream");
				if (media.Streams.Count > 0)
				{
					return (uint)media.Streams.Last().Index;
				}

				throw new InvalidOperationException("No streams available in media");
			}
			catch (Exception ex)
			{
				Logger.Error($"Error getting audio stream index: {ex.Message}", ex);
				throw;
			}
		}

		/// <summary>
		/// Both temporary names are new GUIDs in the system temp folder, so concurrent calls cannot
		/// collide. The raw output is read as headerless PCM in the target format, wrapped in a WAV
		/// header, checked, and copied over outputPath. Both temporary files are deleted in finally
		/// whatever the outcome.
		/// </summary>
		private bool TryRenderFallback(TrackEvent trackEvent, Media media, MediaSourceType sourceType, string outputPath)
		{
			string rawPcmPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"{Guid.NewGuid():N}.pcm");
			string fallbackWavPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"{Guid.NewGuid():N}.wav");
			var fallbackStopwatch = System.Diagnostics.Stopwatch.StartNew();
			try
			{
				switch (sourceType)
				{
					case MediaSourceType.MediaFile:
						RenderFromMedia(media, rawPcmPath);
						break;
					case MediaSourceType.TimelineEvent:
						RenderFromTrackEvent(trackEvent, rawPcmPath);
						break;
				}

				// The header is written here with the target values, so the check that follows
				// mainly rejects an empty raw file, whose data size is zero.
				WriteWavFileFromRawPcm(rawPcmPath, fallbackWavPath, TargetSampleRate, TargetBitDepth, TargetChannelCount);
				if (!IsTargetWavFile(fallbackWavPath))
				{
					const string validationError = "GetAudioAsFile did not produce valid 16 kHz, mono, 16-bit PCM audio data.";
					Logger.Error(validationError);
					_notificationService.LogError("Audio fallback format is unsupported", details: validationError);
					return false;
				}

				// Overwrites any existing file at outputPath, including a native render output
				// that failed validation.
				System.IO.File.Copy(fallbackWavPath, outputPath, overwrite: true);
				fallbackStopwatch.Stop();

				// Validation is skipped because the temporary copy of this same content has just
				// passed IsTargetWavFile.
				return CompleteRender(outputPath, AudioRenderSource.Fallback, fallbackStopwatch.ElapsedMilliseconds, skipValidation: true);
			}
			catch (Exception ex)
			{
				Logger.Error($"Legacy audio fallback failed: {ex.Message}", ex);
				_notificationService.LogError("Audio rendering failed", exception: ex);
				return false;
			}
			finally
			{
				CleanupTempFile(rawPcmPath);
				CleanupTempFile(fallbackWavPath);
			}
		}

		/// <summary>
		/// Writes the standard 44-byte RIFF header in BinaryWriter's little-endian order, followed
		/// by the raw bytes unchanged. For mono 16-bit 16000 Hz, blockAlign is 1 × 2 = 2 and
		/// byteRate is 32000; the RIFF size is 36 plus the data length.
		/// </summary>
		private static void WriteWavFileFromRawPcm(string rawPcmPath, string wavPath, int sampleRate, short bitsPerSample, short channels)
		{
			byte[] rawPcm = System.IO.File.ReadAllBytes(rawPcmPath);
			short blockAlign = (short)(channels * (bitsPerSample / 8));
			int byteRate = sampleRate * blockAlign;

			using (var fileStream = new System.IO.FileStream(wavPath, System.IO.FileMode.Create, System.IO.FileAccess.Write))
			using (var writer = new System.IO.BinaryWriter(fileStream))
			{
				writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
				writer.Write(36 + rawPcm.Length);
				writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
				writer.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
				// 16 is the size of the fmt chunk body and the following 1 is the PCM format code,
				// which IsTargetWavFile checks at offset 20.
				writer.Write(16);
				writer.Write((short)1);
				writer.Write(channels);
				writer.Write(sampleRate);
				writer.Write(byteRate);
				writer.Write(blockAlign);
				writer.Write(bitsPerSample);
				writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
				writer.Write(rawPcm.Length);
				writer.Write(rawPcm);
			}
		}

		/// <summary>
		/// Returns false only when validation runs and fails. Otherwise it logs the format
		/// warnings, then reports the file size and elapsed time to both the logger and the
		/// notification service, and returns true.
		/// </summary>
		private bool CompleteRender(string outputPath, AudioRenderSource renderSource, long elapsedMilliseconds, bool skipValidation = false)
		{
			if (!skipValidation && !IsTargetWavFile(outputPath))
			{
				const string validationError = "Rendered audio is not a valid 16 kHz, mono, 16-bit PCM WAV file.";
				Logger.Error(validationError);
				_notificationService.LogError("Rendered audio format is invalid", details: validationError);
				return false;
			}

			System.IO.FileInfo fileInfo = new System.IO.FileInfo(outputPath);
			LogAudioFormat(outputPath);

			Logger.Info($"Audio successful ({renderSource}): {fileInfo.Length} bytes in {elapsedMilliseconds} ms");
			_notificationService.LogInfo($"Audio successful ({renderSource}): {fileInfo.Length} bytes in {elapsedMilliseconds} ms");

			return true;
		}

		/// <summary>
		/// Expects the compact 44-byte layout, with the data chunk at offset 36 right after a
		/// 16-byte fmt chunk, so a WAV with any other chunk in between is rejected. It also
		/// requires a non-zero data size and a file long enough to hold it.
		/// </summary>
		private static bool IsTargetWavFile(string wavFilePath)
		{
			if (!System.IO.File.Exists(wavFilePath))
			{
				return false;
			}

			using (var fileStream = new System.IO.FileStream(wavFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
			{
				if (fileStream.Length < 44)
				{
					return false;
				}

				byte[] header = new byte[44];
				if (fileStream.Read(header, 0, header.Length) != header.Length)
				{
					return false;
				}

				// Header offsets used below: 20 format code, 22 channels, 24 sample rate, 34 bits
				// per sample, 40 data size.
				uint dataSize = BitConverter.ToUInt32(header, 40);
				bool isValid =
					System.Text.Encoding.ASCII.GetString(header, 0, 4) == "RIFF" &&
					System.Text.Encoding.ASCII.GetString(header, 8, 4) == "WAVE" &&
					System.Text.Encoding.ASCII.GetString(header, 12, 4) == "fmt " &&
					System.Text.Encoding.ASCII.GetString(header, 36, 4) == "data" &&
					BitConverter.ToInt16(header, 20) == 1 &&
					BitConverter.ToInt16(header, 22) == TargetChannelCount &&
					BitConverter.ToInt32(header, 24) == TargetSampleRate &&
					BitConverter.ToInt16(header, 34) == TargetBitDepth &&
					dataSize > 0 &&
					fileStream.Length >= 44 + dataSize;

				return isValid;
			}
		}

		/// <summary>
		/// Logs the audio format of a WAV file
		/// </summary>
		private void LogAudioFormat(string wavFilePath)
		{
			// Diagnostic only: mismatches become warnings, and any exception is swallowed as a
			// warning, so it never changes CompleteRender's result.
			try
			{
				if (!System.IO.File.Exists(wavFilePath))
				{
					return;
				}

				using (var fileStream = new System.IO.FileStream(wavFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
				{
					if (fileStream.Length < 44)
					{
						Logger.Warn($"WAV file too small: {fileStream.Length} bytes");
						return;
					}

					byte[] header = new byte[44];
					fileStream.Read(header, 0, 44);

					string riffChunk = System.Text.Encoding.ASCII.GetString(header, 0, 4);
					string waveChunk = System.Text.Encoding.ASCII.GetString(header, 8, 4);

					// Only the RIFF and WAVE tags are required here; the format fields are
					// compared one by one so that each mismatch gets its own warning.
					if (riffChunk == "RIFF" && waveChunk == "WAVE")
					{
						int sampleRate = BitConverter.ToInt32(header, 24);
						short channels = BitConverter.ToInt16(header, 22);
						short bitsPerSample = BitConverter.ToInt16(header, 34);

						if (sampleRate != TargetSampleRate)
						{
							Logger.Warn($"Audio file has sample rate {sampleRate} Hz, expected {TargetSampleRate} Hz");
							_notificationService.LogWarning($"Audio format warning: {sampleRate} Hz instead of {TargetSampleRate} Hz");
						}
						if (channels != TargetChannelCount)
						{
							Logger.Warn($"Audio file has {channels} channel(s), expected {TargetChannelCount} (mono)");
							_notificationService.LogWarning($"Audio format warning: {channels} channels instead of mono");
						}
						if (bitsPerSample != TargetBitDepth)
						{
							Logger.Warn($"Audio file has {bitsPerSample} bits per sample, expected {TargetBitDepth}");
							_notificationService.LogWarning($"Audio format warning: {bitsPerSample}-bit instead of {TargetBitDepth}-bit");
						}
					}
					else
					{
						const string wavError = "Created audio file is not a valid WAV file";
						Logger.Error(wavError);
						_notificationService.LogError(wavError);
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Warn($"Could not verify audio format: {ex.Message}");
			}
		}

		/// <summary>
		/// Cleans up a temporary file if it exists
		/// </summary>
		private void CleanupTempFile(string filePath)
		{
			// A failed delete is only logged as a warning, so the file can remain in the temp
			// folder without affecting the render's result.
			try
			{
				if (!string.IsNullOrEmpty(filePath) && System.IO.File.Exists(filePath))
				{
					System.IO.File.Delete(filePath);
				}
			}
			catch (Exception ex)
			{
				Logger.Warn($"Failed to cleanup temp file {filePath}: {ex.Message}");
			}
		}
	}
}
