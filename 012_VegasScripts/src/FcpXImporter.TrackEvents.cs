/*
 * Builds VEGAS track events from FCPXML timeline elements and restores their transitions, fades,
 * role names and VEGAS-mode metadata. CreateTrackEvent is the main path. It resolves timing, picks
 * a media stream, attaches the take, sets the take offset, then applies audio or video properties,
 * filters, mute, role, transitions or fades, and finally VEGAS-mode metadata. Because that
 * metadata step runs last, its start, length and fade values override the ones derived from
 * FCPXML. Most problems are reported to the shared diagnostics collector instead of being thrown;
 * a failed AddTake is the exception and is rethrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using CalsaVel.RaldaVo.Platform.Archive;
using CalsaVel.Vegas;
using VegasScripts.FcpDeeplinkExtension;
using VegasScripts.FcpX;
using VegasScripts.FcpXImport;
using VegasScripts.Import.FcpX;

namespace VegasScripts
{
	public partial class FcpXImporter : IImporter
	{
        /// <summary>
        /// Lengthens the event past its current end so it overlaps the next clip by the geometry's
        /// outgoing handle, and sets the fade-out to the full transition duration. It returns
        /// without changes when the duration cannot be read.
        /// </summary>
        private void ApplyOutgoingTransition(Project project, TrackEvent trackEvent, XmlElement eltTransition, XmlElement timelineBoundary)
        {
            Timecode transDuration;
            if (!TryGetTransitionDuration(project, eltTransition, out transDuration)) return;
            // The event's current end is the edit point, so the geometry must be resolved before
            // the length changes below.
            TransitionGeometry geometry = ResolveImportedTransitionGeometry(eltTransition, trackEvent.End.Nanos, transDuration.Nanos, timelineBoundary);

            long offset = geometry.OutgoingHandle;

            // The handle is only limited when the media length is known and positive; otherwise it
            // is applied unchecked.
            if (trackEvent.ActiveTake != null && trackEvent.ActiveTake.Media != null && trackEvent.ActiveTake.Media.Length.Nanos > 0)
            {
                // Example: take offset 2 s, event length 5 s, media 8 s gives currentEnd 7 s and
                // availableMedia 1 s, so a 1.5 s handle is cut to 1 s. Max(0) keeps availableMedia
                // from going negative when the event already runs past the media end.
                long currentEnd = trackEvent.ActiveTake.Offset.Nanos + trackEvent.Length.Nanos;
                long availableMedia = System.Math.Max(0L, trackEvent.ActiveTake.Media.Length.Nanos - currentEnd);
                if (offset > availableMedia)
                {
                    diagnostics.AddWarning(
                        "Outgoing transition handle was limited from " + offset + " to " + availableMedia + " VEGAS time units because the clip has insufficient tail media.",
                        "transition import",
                        "The transition duration is preserved, but the source has insufficient media to reproduce the overlap exactly.",
                        DiagnosticCode.SimplificationApplied);
                    offset = availableMedia;
                }
            }

            // A zero or negative handle leaves the length untouched.
            if (offset > 0)
            {
                trackEvent.Length += ProjectTimecode.FromNanos(project, offset);
            }

            // The fade-out keeps the full duration even when the handle was limited, so the fade
            // can be longer than the added overlap.
            trackEvent.FadeOut.Length = transDuration;

            string name = SpineNormalizer.GetTransitionDisplayName(eltTransition);
            // Reports the end position after the extension.
            diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_3168C400FDDC", name, trackEvent.Start + trackEvent.Length), null, null, DiagnosticCode.Success);
        }

        /// <summary>
        /// Attaches a specific transition plugin to the event's fade-in, matched by UID and several
        /// candidate names. When no plugin matches, the fade keeps its default transition.
        /// Exceptions while attaching or restoring state become warnings, so the event is still
        /// created.
        /// </summary>
        private void TryApplyNamedTransitionEffect(TrackEvent trackEvent, XmlElement eltTransition, bool isFadeIn)
        {
            if (vegas == null || trackEvent == null || eltTransition == null) return;
            // Only the fade-in side receives an effect; calls made for the outgoing side do
            // nothing.
            if (!isFadeIn) return;

            string name = SpineNormalizer.GetTransitionDisplayName(eltTransition);
            XmlElement eltFilterVideo = eltTransition["filter-video"];
            // The effect resource is looked up on the filter-video child when there is one,
            // otherwise on the transition element itself; the same element later supplies the
            // saved effect state.
            XmlElement custom = FindEffectResource(eltFilterVideo ?? eltTransition);
            string uid = custom != null ? custom.GetAttribute("uid") : null;
            try
            {
                // Passes the resource UID, the filter-video name, the display name and the
                // resource name as candidates; any of them may be null or empty.
                var plugin = FindImportedPlugin(vegas.Transitions, uid, (eltFilterVideo != null ? eltFilterVideo.GetAttribute("name") : null), name, (custom != null ? custom.GetAttribute("name") : null));
                if (plugin == null)
                {
                    // Standard dissolve names produce no warning, because the default cross
                    // dissolve already matches them.
                    if (!TransitionMapper.IsStandardDissolveName(name))
                    {
                        diagnostics.AddWarning(
                            "Transition '" + name + "' (UID '" + uid + "') could not be found by ID or name. Automatic Cross Dissolve was used.",
                            "transition import",
                            null,
                            DiagnosticCode.SimplificationApplied);
                    }
                    return;
                }
                var effect = new Effect(plugin);
                trackEvent.FadeIn.Transition = effect;
                // The effect is attached to the fade-in before its saved state is restored onto
                // it.
                RestoreExternalEffectState(effect, eltFilterVideo ?? eltTransition);
                diagnostics.AddInfo("Restored transition '" + plugin.Name + "' (UID '" + plugin.UniqueID + "') from FCPXML '" + name + "'.", null, null, DiagnosticCode.Success);
            }
            catch (Exception fx)
            {
                diagnostics.AddWarning("Transition '" + name + "' could not be fully restored: " + fx.Message, "transition import", null, DiagnosticCode.Success);
            }
        }

        /// <summary>
        /// A declared start is used only when the transition has an offset attribute. It is
        /// resolved against the enclosing boundary element. With null, FromFcpxml works from the
        /// edit point and duration alone.
        /// </summary>
        private TransitionGeometry ResolveImportedTransitionGeometry(XmlElement transition, long editPointNanos, long durationNanos, XmlElement timelineBoundary)
        {
            long? declared = null;
            if (transition != null && transition.HasAttribute("offset"))
            {
                declared = ResolveTimelineStartNanos(transition, timelineBoundary);
            }
            return TransitionGeometry.FromFcpxml(editPointNanos, durationNanos, declared);
        }

        /// <summary>
        /// Linear search in the order of vegas.Transitions; the first exact or
        /// whitespace-insensitive match wins, and null means no match.
        /// </summary>
        private PlugInNode FindMatchingTransitionPlugin(string transitionName)
        {
            foreach (PlugInNode plugInNode in vegas.Transitions)
            {
                if (TransitionNamesMatchExactly(plugInNode.Name, transitionName))
                    return plugInNode;
            }
            return null;
        }

        /// <summary>
        /// Either name being null, empty or blank gives false. Otherwise the names are compared
        /// case-insensitively, first as given and then with all whitespace removed, so "Cross Fade"
        /// matches "crossfade".
        /// </summary>
        private static bool TransitionNamesMatchExactly(string pluginName, string transitionName)
        {
            if (string.IsNullOrWhiteSpace(pluginName) || string.IsNullOrWhiteSpace(transitionName)) return false;
            return pluginName.Equals(transitionName, System.StringComparison.OrdinalIgnoreCase) ||
                   NormalizeTransitionNameForMatch(pluginName).Equals(NormalizeTransitionNameForMatch(transitionName), System.StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeTransitionNameForMatch(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            // Removes every whitespace character, including spaces inside the name, not only at
            // the ends.
            char[] chars = name.Where(ch => !char.IsWhiteSpace(ch)).ToArray();
            return new string(chars);
        }

        /// <summary>
        /// Creates one audio or video event on the track from an FCPXML clip element and returns it
        /// with its take attached. Timing is resolved relative to timelineOriginNanos. Transitions
        /// and fades are looked up in the main spine. Only an AddTake failure escapes; every later
        /// step either reports a warning or runs without a guard.
        /// </summary>
        private TrackEvent CreateTrackEvent(Project project, NewTrackEventInfo eventInfo, Track track, Media eventMedia, XmlElement eltSequenceMainSpine, long timelineOriginNanos = 0)
		{
			ResolvedEventTiming timing = ResolveEventTiming(eventInfo, eltSequenceMainSpine, timelineOriginNanos);
			Timecode evtStart = ProjectTimecode.FromNanos(project, timing.TimelineStartNanos);
			Timecode evtTimeLen = ProjectTimecode.FromNanos(project, timing.DurationNanos);

            bool isVideo = track.MediaType == MediaType.Video;

            // For VEGAS, we pick the part of the media that is used on 
            // on the timeline. The <asset-clip/>'s @start is the actual
            // media's start time, and we offset the media by that.

            XmlElement audioRoutingElement = isVideo ? eventInfo.elt : GetAudioRoutingElement(eventInfo.elt);
            AudioChannelSelection channelSelection = isVideo ? null : AudioTopology.FromFcpxml(audioRoutingElement);
            // srcID is 1-based while the stream index is 0-based: srcID 2 selects audio stream
            // index 1. Video and a missing selection use index 0.
            int audioSourceIndex = channelSelection == null ? 0 : channelSelection.SourceId - 1;
            object eventStream = isVideo ? (object)eventMedia.GetVideoStreamByIndex(0) : (object)eventMedia.GetAudioStreamByIndex(audioSourceIndex);
			// Falls back to stream 0 only when a non-zero source was requested and is missing; a
			// missing stream 0 is handled by the offline stream below.
			if (!isVideo && eventStream == null && audioSourceIndex != 0)
			{
				diagnostics.AddWarning("FCPXML requested audio source srcID='" + channelSelection.SourceId + "', but that stream is not available in '" + eventMedia.FilePath + "'.", "Audio source 1 is used as a controlled fallback.", "Verify the source media's audio-stream layout.", DiagnosticCode.SimplificationApplied);
				eventStream = eventMedia.GetAudioStreamByIndex(0);
			}
			// An offline stream still gives the event a take when the media has no matching
			// stream.
			if (eventStream == null) eventStream = eventMedia.CreateOfflineStream(isVideo ? MediaType.Video : MediaType.Audio);

			TrackEvent trackEvent = isVideo
				? (TrackEvent)new VideoEvent(project, evtStart, evtTimeLen, null)
				: new AudioEvent(project, evtStart, evtTimeLen, null);

			// The event is added to the track before the take is attached. If AddTake fails, the
			// event is removed again so no take-less event stays on the track, and the error is
			// rethrown.
			track.Events.Add(trackEvent);
			try
			{
				trackEvent.AddTake((MediaStream)eventStream, true);
			}
			catch
			{
				track.Events.Remove(trackEvent);
				throw;
			}

            double speed = ImportEventSpeed(project, eventInfo, trackEvent);
            // The source start in the media is converted to a take offset using the imported
            // speed; a negative result is clamped to 0.
            long offsetDelta = RetimeMap.VegasOffsetFromSourceDelta(timing.SourceStartNanos, speed);
            trackEvent.ActiveTake.Offset = ProjectTimecode.FromNanos(project, System.Math.Max(0, offsetDelta));

            // If this is an FCPXML <audio/> or <asset-clip/>, set the channels as indicated by the @audioRole.
            if (!isVideo)
			{
				// Channel routing and gain are applied only when the clip carries no separate
				// track list and is not a ref-clip.
				if (eventInfo.tracks == null && eventInfo.elt.Name != "ref-clip")
				{
					SetTrackEventAudioChannels(project, audioRoutingElement, trackEvent);
					SetAudioGain(eventInfo, trackEvent);
				}
			}
            else
            {
                // For FCPXML <video/> elements
                SetOpacity(project, eventInfo, trackEvent);
                // Video events receive opacity and pan/crop from the FCPXML element here; in VEGAS
                // mode pan/crop is restored again near the end.
                ImportPanCrop((VideoEvent)trackEvent, eventInfo, project);
            }


            ImportEventFilters(project, vegas, trackEvent, eventInfo);


			// Muted
			trackEvent.Mute = !ElementIsEnabled(eventInfo.elt);

            // Runs before transitions, so a failure here cannot affect fade setup.
            ApplyTimelineRoleMetadata(eventInfo, trackEvent);

			// Process transitions: only fade-in/fade-out transitions are possible.
			var transIn = FindPreviousTransition(eventInfo.elt, eltSequenceMainSpine);
			// Transitions are looked up as neighbours of the clip element inside the main spine.
			var transOut = FindNextTransition(eventInfo.elt, eltSequenceMainSpine);

			// A transition takes precedence over a fadeIn attribute on the clip. The boundary
			// passed on is the parent clip's element, or the main spine for top-level clips.
			if (transIn != null)
				try
				{
				    ApplyIncomingTransition(project, trackEvent, transIn, eventInfo.parent == null ? eltSequenceMainSpine : eventInfo.parent.elt);
				}
				catch (Exception ex)
				{
                    // A failed transition only produces a warning; the event stays on the track
                    // without it.
                    diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_AA487964F931", trackEvent.Start, ex.Message), FcpXmlLocalizedText.Import("Diagnostic_Import_7A736708B2DD"), FcpXmlLocalizedText.Import("Diagnostic_Import_F9B3C379F391"), DiagnosticCode.Success);
				}
            else if (TrackEventHasFade(eventInfo, "fadeIn"))
                ImportTrackEventFade(project, eventInfo, trackEvent, "fadeIn");

            // Same precedence for the outgoing side: the fadeOut attribute is read only when there
            // is no following transition.
            if (transOut != null)
				try
				{
				    ApplyOutgoingTransition(project, trackEvent, transOut, eventInfo.parent == null ? eltSequenceMainSpine : eventInfo.parent.elt);
				}
				catch (Exception ex)
				{
                    diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_F024F7609987", trackEvent.Start + trackEvent.Length, ex.Message), FcpXmlLocalizedText.Import("Diagnostic_Import_7A736708B2DD"), FcpXmlLocalizedText.Import("Diagnostic_Import_F9B3C379F391"), DiagnosticCode.Success);
				}
            else if (TrackEventHasFade(eventInfo, "fadeOut"))
                ImportTrackEventFade(project, eventInfo, trackEvent, "fadeOut");

            // Runs after the transitions and fades, so stored VEGAS start, length and fade values
            // replace the ones computed above.
            ApplyVegasModeTimelineMetadata(project, eventInfo, trackEvent);
            // Records the event for later group reconstruction; both collectors see every event,
            // whatever the mode.
            CollectVegasModeEventGroupMember(eventInfo, trackEvent);
            CollectSynchronizedClipGroupMember(eventInfo, trackEvent);
            // The VEGAS-mode pan/crop restore uses its own new report object separate from
            // diagnostics; only exceptions reach diagnostics.
            if (isVideo && context.Mode == FcpXmlCompatibilityMode.VegasMode)
			{
			    try
			    {
			        new PanCropImporter(context, new VegasScripts.FcpXImport.ImportDiagnosticsReport()).RestoreEventPanCrop(eventInfo.elt, (VideoEvent)trackEvent, project, eventInfo.legacyPanCropKey);
			    }
			    catch (Exception fx)
			    {
			        diagnostics.AddWarning("Pan/Crop state could not be restored: " + fx.Message, "Pan/Crop import", "Review this event's framing and masks.", DiagnosticCode.Success);
			    }
			}
			return trackEvent;
		}

        /// <summary>
        /// Picks the element that describes audio routing. An audio element is used as is.
        /// Otherwise the first audio-channel-source or audio descendant in document order that is
        /// not inside a connected lane is used, and the element itself is returned when none
        /// qualifies. Null gives null.
        /// </summary>
        private XmlElement GetAudioRoutingElement(XmlElement timelineElement)
        {
            if (timelineElement == null || timelineElement.Name == "audio") return timelineElement;
            foreach (XmlElement candidate in timelineElement.SelectNodes(".//audio-channel-source | .//audio"))
            {
                if (!HasConnectedLaneBetween(candidate, timelineElement)) return candidate;
            }
            return timelineElement;
        }

        private static bool HasConnectedLaneBetween(XmlElement element, XmlElement root)
        {
            return AudioTopology.IsConnectedDescendant(element, root);
        }

        /// <summary>
        /// An implicit companion is possible only when the media has both video and audio. The
        /// srcEnable attribute (null when absent) then decides.
        /// </summary>
        private bool ShouldCreateImplicitCompanion(NewTrackEventInfo eventInfo, Media eventMedia)
        {
            if (eventInfo == null || eventMedia == null || !eventMedia.HasVideo() || !eventMedia.HasAudio()) return false;
            string shape = safeXml.SafeGetAttribute(eventInfo.elt, "srcEnable", null);
            return AudioTopology.SourceIncludesImplicitAudio(shape);
        }

        /// <summary>
        /// Applies the clip's timeline role. For audio events on a track it renames the track only
        /// when the name is empty or begins with "Audio", so "Audio 3" becomes the role while
        /// "Dialogue" is kept. Video events only log the role.
        /// </summary>
        private void ApplyTimelineRoleMetadata(NewTrackEventInfo eventInfo, TrackEvent trackEvent)
        {
            if (eventInfo == null || eventInfo.elt == null || trackEvent == null) return;

            string role = GetTimelineRole(eventInfo.elt);
            if (string.IsNullOrEmpty(role)) return;

            try
            {
                if (trackEvent.IsAudio() && trackEvent.Track != null)
                {
                    string current = trackEvent.Track.Name;
                    if (string.IsNullOrEmpty(current) || current.StartsWith("Audio", StringComparison.OrdinalIgnoreCase))
                    {
                        trackEvent.Track.Name = role;
                    }
                    diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_D72B94B92127", role, trackEvent.Start), null, null, DiagnosticCode.Success);
                }
                else
                {
                    diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_1A05F256760D", role, trackEvent.Start), null, null, DiagnosticCode.Success);
                }
            }
            catch (Exception ex)
            {
                diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_73906947DF8E", role, ex.Message), FcpXmlLocalizedText.Import("Diagnostic_Import_36E69A173C88"), FcpXmlLocalizedText.Import("Diagnostic_Import_E86026CAD20C"), DiagnosticCode.Success);
            }
        }

        /// <summary>
        /// Applies per-event values stored as VEGAS metadata, only in VEGAS compatibility mode.
        /// Each key is optional, and a missing or unparseable value leaves the property as it is.
        /// An exception aborts the remaining keys and becomes a single warning.
        /// </summary>
        private void ApplyVegasModeTimelineMetadata(Project project, NewTrackEventInfo eventInfo, TrackEvent trackEvent)
        {
            if (context.Mode != FcpXmlCompatibilityMode.VegasMode || eventInfo == null || trackEvent == null) return;

            try
            {
                string trackName = GetVegasModeMetadataValue(eventInfo.elt, "vegas.timeline.trackName");
                if (!string.IsNullOrEmpty(trackName))
                {
                    trackEvent.Track.Name = trackName;
                }

                // Stored start and length replace the values computed from FCPXML timing and any
                // transition extension.
                ApplyTimecodeMetadata(project, eventInfo.elt, "vegas.event.start", delegate (Timecode value) { trackEvent.Start = value; });
                ApplyTimecodeMetadata(project, eventInfo.elt, "vegas.event.length", delegate (Timecode value) { trackEvent.Length = value; });

                string playbackRate = GetVegasModeMetadataValue(eventInfo.elt, "vegas.event.playbackRate");
                double parsedRate;
                // Invariant culture makes "1.5" parse the same under any system locale; the rate
                // is clamped before it is applied.
                if (double.TryParse(playbackRate, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedRate))
                {
                    trackEvent.AdjustPlaybackRate(ClampPlaybackRate(parsedRate), false);
                }

                if (trackEvent.ActiveTake != null)
                {
                    ApplyTimecodeMetadata(project, eventInfo.elt, "vegas.event.activeTakeOffset", delegate (Timecode value) { trackEvent.ActiveTake.Offset = value; });
                }

                string eventName = GetVegasModeMetadataValue(eventInfo.elt, "vegas.event.name");
                // Null is the only skip condition, so a stored empty name still clears the event
                // name.
                if (eventName != null)
                {
                    trackEvent.Name = eventName;
                }

                string takeName = GetVegasModeMetadataValue(eventInfo.elt, "vegas.take.name");
                if (takeName != null && trackEvent.ActiveTake != null)
                {
                    trackEvent.ActiveTake.Name = takeName;
                }

                string mute = GetVegasModeMetadataValue(eventInfo.elt, "vegas.event.mute");
                if (!string.IsNullOrEmpty(mute))
                {
                    // Only "1" or a case-insensitive "true" mutes; any other non-empty value
                    // unmutes.
                    trackEvent.Mute = (mute == "1" || mute.Equals("true", StringComparison.OrdinalIgnoreCase));
                }

                ApplyFadeMetadata(project, eventInfo.elt, trackEvent, "fadeIn");
                ApplyFadeMetadata(project, eventInfo.elt, trackEvent, "fadeOut");

                if (trackEvent.IsVideo())
                {
                    // The velocity envelope is rebuilt before the resample mode and track
                    // settings.
                    ApplyVegasModeVelocityMetadata(project, eventInfo.elt, (VideoEvent)trackEvent);

                    string resampleMode = GetVegasModeMetadataValue(eventInfo.elt, "vegas.event.videoResampleMode");
                    VideoResampleMode vegasResampleMode;
                    // Enum.TryParse ignores case and also accepts numeric strings.
                    if (!string.IsNullOrEmpty(resampleMode) && Enum.TryParse(resampleMode, true, out vegasResampleMode))
                    {
                        ((VideoEvent)trackEvent).ResampleMode = vegasResampleMode;
                    }

                    ApplyVideoTrackMetadata(eventInfo.elt, (VideoTrack)trackEvent.Track);
                }
                else if (trackEvent.IsAudio())
                {
                    AudioEvent audioEvent = (AudioEvent)trackEvent;

                    string audioNormalize = GetVegasModeMetadataValue(eventInfo.elt, "vegas.event.audioNormalize");
                    string audioNormalizeGain = GetVegasModeMetadataValue(eventInfo.elt, "vegas.event.audioNormalizeGain");
                    double parsedGain;
                    // Normalize is applied only when both the flag and a parsable gain are
                    // present; the gain is sanitized first.
                    if (!string.IsNullOrEmpty(audioNormalize) && double.TryParse(audioNormalizeGain, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedGain))
                    {
                        bool normalizeEnabled = (audioNormalize == "1" || audioNormalize.Equals("true", StringComparison.OrdinalIgnoreCase));
                        audioEvent.SetNormalize(normalizeEnabled, AudioGainCurve.SanitizeLinearGain(parsedGain));
                    }

                    string audioPitchLock = GetVegasModeMetadataValue(eventInfo.elt, "vegas.event.audioPitchLock");
                    if (!string.IsNullOrEmpty(audioPitchLock))
                    {
                        audioEvent.PitchLock = (audioPitchLock == "1" || audioPitchLock.Equals("true", StringComparison.OrdinalIgnoreCase));
                    }

                    string audioPitchSemis = GetVegasModeMetadataValue(eventInfo.elt, "vegas.event.audioPitchSemis");
                    double parsedPitchSemis;
                    // An empty or missing pitch value fails TryParse, so PitchSemis is left
                    // unchanged.
                    if (double.TryParse(audioPitchSemis, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedPitchSemis))
                    {
                        audioEvent.PitchSemis = parsedPitchSemis;
                    }

                    string audioStretchMethod = GetVegasModeMetadataValue(eventInfo.elt, "vegas.event.audioStretchMethod");
                    TimeStretchPitchShift stretchMethod;
                    if (!string.IsNullOrEmpty(audioStretchMethod) && Enum.TryParse(audioStretchMethod, true, out stretchMethod))
                    {
                        audioEvent.Method = stretchMethod;
                    }

                    string audioChannelRemapping = GetVegasModeMetadataValue(eventInfo.elt, "vegas.event.audioChannelRemapping");
                    ChannelRemapping channelRemapping;
                    if (!string.IsNullOrEmpty(audioChannelRemapping) && Enum.TryParse(audioChannelRemapping, true, out channelRemapping))
                    {
                        audioEvent.Channels = channelRemapping;
                    }
                }
            }
            catch (Exception ex)
            {
                diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_79828BF42733", trackEvent.Start, ex.Message), FcpXmlLocalizedText.Import("Diagnostic_Import_BBCF474B4603"), FcpXmlLocalizedText.Import("Diagnostic_Import_4957C86DEB75"), DiagnosticCode.Success);
            }
        }

        /// <summary>
        /// Rebuilds the event's velocity envelope from indexed metadata points. A missing or
        /// non-numeric count leaves the envelope untouched. A count of 0 removes the existing
        /// envelope, except when the event is reversed, where it is kept.
        /// </summary>
        private void ApplyVegasModeVelocityMetadata(Project project, XmlElement elt, VideoEvent videoEvent)
        {
            string pointCountValue = GetVegasModeMetadataValue(elt, "vegas.event.velocity.pointCount");
            int pointCount;
            if (!int.TryParse(pointCountValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out pointCount)) return;

            bool reverse = string.Equals(GetVegasModeMetadataValue(elt, "vegas.event.reverse"), "1", StringComparison.OrdinalIgnoreCase);

            if (pointCount == 0 && reverse) return;

            // Remove any existing velocity envelope before applying the
            // stored one.
            Envelope existing = videoEvent.Envelopes.FindByType(EnvelopeType.Velocity);
            // The old envelope is removed before the new one is added, so only one velocity
            // envelope exists afterwards.
            if (existing != null) videoEvent.Envelopes.Remove(existing);

            // A negative count also removes the old envelope without adding a new one.
            if (pointCount <= 0) return;

            Envelope env = new Envelope(EnvelopeType.Velocity);
            videoEvent.Envelopes.Add(env);

            for (int i = 0; i < pointCount; i++)
            {
                // Point keys look like "vegas.event.velocity.point0.time".
                string prefix = "vegas.event.velocity.point" + i + ".";
                string timeStr = GetVegasModeMetadataValue(elt, prefix + "time");
                string valStr = GetVegasModeMetadataValue(elt, prefix + "value");
                string curveStr = GetVegasModeMetadataValue(elt, prefix + "curve");

                long timeNanos;
                double val;
                // A point with an unparsable time or value is skipped; the loop still runs for
                // every index up to pointCount.
                if (FcpXCommon.TryParseFcpxmlNanos(timeStr, out timeNanos) && double.TryParse(valStr, NumberStyles.Float, CultureInfo.InvariantCulture, out val))
                {
                    CurveType curveType = CurveType.Linear;
                    if (!string.IsNullOrEmpty(curveStr))
                    {
                        Enum.TryParse(curveStr, true, out curveType);
                    }

                    if (reverse)
                    {
                        // Reversed events store speeds as positive values, so the sign is flipped
                        // back here.
                        val = -val;
                    }

                    // Keeps each point inside the event: time is clamped to between 0 and length
                    // minus 1 nanosecond. With a 10 s event, a point at 12 s lands 1 nanosecond
                    // before the end.
                    long clampedNanos = Math.Max(0, Math.Min(videoEvent.Length.Nanos - 1, timeNanos));
                    var ep = new EnvelopePoint(ProjectTimecode.FromNanos(project, clampedNanos), val, curveType);
                    env.Points.AddSafe(ep);
                }
            }
        }

        /// <summary>
        /// Restores length, curve, reciprocal curve and gain for one fade; fadeName is "fadeIn" or
        /// "fadeOut", and any other value writes to the fade-out. Each part is optional and is
        /// applied separately.
        /// </summary>
        private void ApplyFadeMetadata(Project project, XmlElement elt, TrackEvent trackEvent, string fadeName)
        {
            string prefix = "vegas.event." + fadeName + ".";
            string lengthStr = GetVegasModeMetadataValue(elt, prefix + "length");
            if (!string.IsNullOrEmpty(lengthStr))
            {
                // The stored length is an FCPXML duration string, converted to milliseconds and
                // then to project time.
                Timecode fadeLen = ProjectTimecode.FromMilliseconds(project, GetMillisecondsFromFcpDuration(lengthStr));
                if (fadeName == "fadeIn")
                    trackEvent.FadeIn.Length = fadeLen;
                else
                    trackEvent.FadeOut.Length = fadeLen;
            }

            string curveStr = GetVegasModeMetadataValue(elt, prefix + "curve");
            if (!string.IsNullOrEmpty(curveStr))
            {
                try
                {
                    // Enum.Parse throws on an unknown name, which turns into a warning; the
                    // following keys are still processed.
                    CurveType curveType = (CurveType)Enum.Parse(typeof(CurveType), curveStr, true);
                    if (fadeName == "fadeIn")
                        trackEvent.FadeIn.Curve = curveType;
                    else
                        trackEvent.FadeOut.Curve = curveType;
                }
                catch (Exception ex)
                {
                    diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_5E2710A32F69", curveStr, ex.Message), FcpXmlLocalizedText.Import("Diagnostic_Import_0C5455FCB2B1"), null, DiagnosticCode.Success);
                }
            }

            string reciprocalCurveStr = GetVegasModeMetadataValue(elt, prefix + "reciprocalCurve");
            if (!string.IsNullOrEmpty(reciprocalCurveStr))
            {
                try
                {
                    CurveType reciprocalCurveType = (CurveType)Enum.Parse(typeof(CurveType), reciprocalCurveStr, true);
                    if (fadeName == "fadeIn")
                        trackEvent.FadeIn.ReciprocalCurve = reciprocalCurveType;
                    else
                        trackEvent.FadeOut.ReciprocalCurve = reciprocalCurveType;
                }
                catch (Exception ex)
                {
                    diagnostics.AddWarning("VEGAS reciprocal fade curve '" + reciprocalCurveStr + "' could not be restored: " + ex.Message, "fade metadata import", null, DiagnosticCode.Success);
                }
            }

            string gainStr = GetVegasModeMetadataValue(elt, prefix + "gain");
            if (!string.IsNullOrEmpty(gainStr))
            {
                // An unparseable gain falls back to 1.
                float gain = safeXml.SafeParseFloat(gainStr, 1f, prefix + "gain");
                if (fadeName == "fadeIn")
                    trackEvent.FadeIn.Gain = gain;
                else
                    trackEvent.FadeOut.Gain = gain;
            }
        }

		/// <summary>
		/// Restores one track's solo, audio volume, pan and envelopes from sequence-level metadata
		/// keyed by track index, for example "vegas.track.2.solo". It does nothing when the
		/// sequence has no metadata child.
		/// </summary>
		private void RestoreVegasModeTrackProperties(XmlElement eltSequence, Track track, int trackIndex)
		{
		    XmlElement eltMeta = (XmlElement)eltSequence.SelectSingleNode("metadata");
		    if (eltMeta == null) return;

			string prefix = "vegas.track." + trackIndex;

            // Restore Solo state.
            string soloStr = ReadSequenceMetadata(eltMeta, prefix + ".solo");
            // Only "1" sets solo; no value here ever clears it.
            if (soloStr == "1")
            {
                track.Solo = true;
                diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_0BE0E062AA7E", trackIndex), FcpXmlLocalizedText.Import("Diagnostic_Import_C6F0DAFFC3B0"), null, DiagnosticCode.Success);
            }

            if (track.IsAudio())
			{
				string volumeStr = ReadSequenceMetadata(eltMeta, prefix + ".volume");
				float volume;
				// A negative volume is raised to 0; an unparsable value leaves the volume
				// unchanged.
				if (float.TryParse(volumeStr, NumberStyles.Float, CultureInfo.InvariantCulture, out volume))
				{
					((AudioTrack)track).Volume = System.Math.Max(0f, volume);
				}

				string audioPanStr = ReadSequenceMetadata(eltMeta, prefix + ".panX");
				if (!string.IsNullOrEmpty(audioPanStr))
				{
					float audioPan;
					if (float.TryParse(audioPanStr, NumberStyles.Float, CultureInfo.InvariantCulture, out audioPan))
					{
						((AudioTrack)track).PanX = audioPan;
				        diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_E979C2A52CA9", trackIndex, audioPan), FcpXmlLocalizedText.Import("Diagnostic_Import_C6F0DAFFC3B0"), null, DiagnosticCode.Success);
					}
				}

                string volumeEnvPresent = ReadSequenceMetadata(eltMeta, prefix + ".volumeEnvelopePresent");
                // Any non-empty flag removes the existing volume envelope; only "1" restores a new
                // one, so "0" leaves the track without one.
                if (!string.IsNullOrEmpty(volumeEnvPresent))
                {
                    Envelope existingVolumeEnv = track.Envelopes.FindByType(EnvelopeType.Volume);
                    if (existingVolumeEnv != null) track.Envelopes.Remove(existingVolumeEnv);

                    if (volumeEnvPresent == "1")
                    {
                        string payload = ReadSequenceMetadata(eltMeta, prefix + ".volumeEnvelope");
                        string curvePayload = ReadSequenceMetadata(eltMeta, prefix + ".volumeEnvelopeCurves");
                        RestoreEnvelopeFromMetadata(track, EnvelopeType.Volume, payload, null, curvePayload);
                    }
                }
			}

			// Pan and mute envelopes are restored for audio and video tracks alike.
			string panEnvelope = ReadSequenceMetadata(eltMeta, prefix + ".panEnvelope");
			if (!string.IsNullOrEmpty(panEnvelope))
			{
				RestoreEnvelopeFromMetadata(track, EnvelopeType.Pan, panEnvelope, null, null);
				diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_0C3FD601CE10", trackIndex), FcpXmlLocalizedText.Import("Diagnostic_Import_C6F0DAFFC3B0"), null, DiagnosticCode.Success);
			}

			// Restore track mute envelope (VEGAS stores this in FCPXML metadata).
			string muteEnvelope = ReadSequenceMetadata(eltMeta, prefix + ".muteEnvelope");
			if (!string.IsNullOrEmpty(muteEnvelope))
			{
				RestoreEnvelopeFromMetadata(track, EnvelopeType.Mute, muteEnvelope, null, null);
				diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_5A954EF76579", trackIndex), FcpXmlLocalizedText.Import("Diagnostic_Import_C6F0DAFFC3B0"), null, DiagnosticCode.Success);
			}
		}

		/// <summary>
		/// Returns null when no md element has the key, and an empty string when the element exists
		/// but has no value attribute. Only the first matching md is read.
		/// </summary>
		private static string ReadSequenceMetadata(XmlElement eltMeta, string key)
		{
			XmlElement md = (XmlElement)eltMeta.SelectSingleNode("md[@key='" + key + "']");
		    if (md == null) return null;
            return md.GetAttribute("value");
		}
	}
}
