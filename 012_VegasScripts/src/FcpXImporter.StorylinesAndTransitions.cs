/*
 * Turns FCPXML storyline markup into a tree of planned tracks and events, and later into VEGAS
 * tracks, clamped event timing and incoming transition fades. LoadStorylineElement walks the XML
 * recursively and decides, for each child element, whether it becomes an event, is attached to an
 * enclosing clip as linked audio, is only descended into, or is skipped with a diagnostic. It
 * files events into NewTrackInfo lists keyed by track index. SortTracks and GetTrack then order
 * those lists and choose a video or audio track for each. The transition helpers find the
 * transition before or after a clip, and ApplyIncomingTransition pulls the event back into its
 * head media and sets its fade-in. The methods share the diagnostics sink, idToMediaMap, the
 * plannedAudioClips set and the skip counters.
 */
using Microsoft.Win32;
using CalsaVel.Vegas;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using VegasScripts.FcpX;

namespace VegasScripts
{
    public partial class FcpXImporter : IImporter
    {
        /// <summary>
        /// Produces no return value: every event it plans is appended to sequenceTracks or to some
        /// ancestor event's tracks list. trackIndex is the base index for this level, and parent is
        /// the event that children of elt nest under, or null at top level. Containers recurse into
        /// this method with a possibly different parent, so one call can fill tracks several levels
        /// deep.
        /// </summary>
        private void LoadStorylineElement(XmlElement elt, int trackIndex, NewTrackEventInfo parent, List<NewTrackInfo> sequenceTracks)
        {
            // A null or childless element ends the recursion, which is how leaf elements such as a
            // title with no children fall through without further work.
            if (elt == null || !elt.HasChildNodes)
                return;

            // parent is reassigned for each child (see the climb below), so the incoming value is
            // kept here and restored at the top of every iteration; without the reset, one child's
            // climb to its grandparent would leak into the following siblings.
            NewTrackEventInfo? originalParent = parent;
            foreach (XmlNode childNode in elt.ChildNodes)
            {
                if (!(childNode is XmlElement childElt))
                    continue;

                // The lane attribute is relative to trackIndex: with trackIndex 2 and lane="-1"
                // the child lands on index 1. A lane that SafeParseInt cannot read falls back to
                // the 0 passed as its default.
                int laneOffset = 0;
                string? laneStr = safeXml.SafeGetAttribute(childElt, "lane", null);
                if (laneStr != null)
                    laneOffset = safeXml.SafeParseInt(laneStr, 0, $"lane index for {childElt.Name}");

                int currEltTrackIndex = trackIndex + laneOffset;
                int vegasTimelineTrackIndex = 0;
                // In VegasMode a vegas.timeline.trackIndex metadata value replaces the
                // lane-derived index outright. The usesVegasTrackIndex flag travels with the
                // track, so a metadata index 3 and a lane-derived index 3 end up on separate
                // NewTrackInfo entries (the Find below matches on both).
                bool usesVegasTrackIndex = context.Mode == FcpXmlCompatibilityMode.VegasMode
                    && TryGetVegasModeTimelineTrackIndex(childElt, out vegasTimelineTrackIndex);
                if (usesVegasTrackIndex)
                    currEltTrackIndex = vegasTimelineTrackIndex;

                NewTrackEventInfo? neweventInfo = null;
                parent = originalParent;
                // savedparentin keeps the parent as it was before the climb below, because the
                // audio and audio-channel-source cases attach linked audio to the enclosing clip
                // itself, not to its parent.
                NewTrackEventInfo? savedparentin = parent;

                // A lane-0 child that is a direct XML child of the parent event's element is
                // placed beside that event rather than inside it. Its event is filed with the
                // grandparent (or at top level when the grandparent is null), because parent moves
                // up one level here.
                if (laneOffset == 0 &&
                    parent != null &&
                    childElt.ParentNode == parent.elt)
                {
                    parent = parent.parent;
                }

                try
                {
                    // Each case either sets neweventInfo, which files the element as an event
                    // after the switch, or only recurses, attaches audio, reports or skips.
                    // Recursing with parent instead of neweventInfo makes the element's children
                    // siblings of its event rather than nested under it.
                    switch (childElt.Name)
                    {
                        case "title":
                            // A title becomes an event with no descent into its children.
                            neweventInfo = new NewTrackEventInfo(childElt, parent);
                            break;
                        case "asset-clip":
                            // An asset-clip becomes an event and its children load with that event
                            // as parent, so elements connected to it nest under it.
                            neweventInfo = new NewTrackEventInfo(childElt, parent);
                            LoadStorylineElement(childElt, currEltTrackIndex, neweventInfo, sequenceTracks);
                            break;
                        case "clip":
                        {
                            // A clip without a ref is treated as a transparent container: it has
                            // no event of its own and its children load under the current parent.
                            // An audio-only container additionally gets an info diagnostic
                            // carrying its offset, or "0s" when the offset is absent.
                            var clipRef = safeXml.SafeGetAttribute(childElt, "ref", null);
                            if (clipRef == null)
                            {
                                bool audioOnlyContainer = IsAudioOnlyContainer(childElt);
                                if (audioOnlyContainer)
                                    diagnostics.AddInfo(
                                        FcpXmlLocalizedText.Import("Diagnostic_Import_F07D0C943F3F", new object[] { safeXml.SafeGetAttribute(childElt, "offset", "0s") }),
                                        null, null, DiagnosticCode.Success);

                                LoadStorylineElement(childElt, currEltTrackIndex, parent, sequenceTracks);
                            }
                            else
                            {
                                // A clip with a ref is a media reference, so it becomes its own
                                // event and parents its children.
                                neweventInfo = new NewTrackEventInfo(childElt, parent);
                                LoadStorylineElement(childElt, currEltTrackIndex, neweventInfo, sequenceTracks);
                            }
                            break;
                        }
                        // A spine adds no event; its children load at this element's computed
                        // index under the unchanged parent.
                        case "spine":
                            LoadStorylineElement(childElt, currEltTrackIndex, parent, sequenceTracks);
                            break;
                        case "gap":
                            // A gap with timeline payload is descended into at trackIndex rather
                            // than currEltTrackIndex, so the gap's own lane or metadata index is
                            // not applied to its contents.
                            if (HasTimelinePayload(childElt))
                            {
                                LoadStorylineElement(childElt, trackIndex, parent, sequenceTracks);
                                break;
                            }

                            // A gap that does not carry payload may stand in for a continuation
                            // clip; when TryCreateResolveContinuationClipFromGap builds one, that
                            // clip is filed as the event instead of recursing.
                            if (TryCreateResolveContinuationClipFromGap(childElt, parent, out NewTrackEventInfo resolveContinuationClip))
                            {
                                neweventInfo = resolveContinuationClip;
                                break;
                            }

                            // Any other gap only triggers the VegasMode "Generated media" check
                            // and is then descended into like a payload gap.
                            WarnIfLegacyVegasModeGeneratedMediaGap(childElt);
                            LoadStorylineElement(childElt, trackIndex, parent, sequenceTracks);
                            break;
                        case "video":
                            // A lane-0 video is kept only when its XML parent is a clip or spine;
                            // for example, a lane-0 video directly inside an asset-clip produces
                            // no event. A kept video's children load under the current parent.
                            if (laneOffset == 0 && childElt.ParentNode.Name != "clip" && childElt.ParentNode.Name != "spine")
                                break;
                            neweventInfo = new NewTrackEventInfo(childElt, parent);
                            LoadStorylineElement(childElt, currEltTrackIndex, parent, sequenceTracks);
                            break;
                        case "audio":
                            // Audio is tested in order: audio that AudioTopology marks as explicit
                            // timeline audio for the unclimbed parent is attached to that clip's
                            // linkedAudioElements and gets no event of its own. Unconnected audio
                            // nested in audio, or in a video or asset-clip that has a ref, is only
                            // reported. Anything else follows the same lane-0 parent rule as
                            // video.
                            if (savedparentin != null &&
                                AudioTopology.IsExplicitTimelineAudioForParent(childElt, savedparentin.elt))
                            {
                                savedparentin.linkedAudioElements.Add(childElt);
                            }
                            else if (childElt.ParentNode != null && childElt.ParentNode.Name == "audio" &&
                                !AudioTopology.IsConnectedTimelineItem(childElt))
                            {
                                diagnostics.AddInfo(
                                    FcpXmlLocalizedText.Import("Diagnostic_Import_F43751812CA2", Array.Empty<object>()),
                                    null, null, DiagnosticCode.Success);
                            }
                            else if (childElt.ParentNode != null &&
                                     (childElt.ParentNode.Name == "video" || childElt.ParentNode.Name == "asset-clip") &&
                                     ((XmlElement)childElt.ParentNode).HasAttribute("ref") &&
                                     !AudioTopology.IsConnectedTimelineItem(childElt))
                            {
                                diagnostics.AddInfo(
                                    FcpXmlLocalizedText.Import("Diagnostic_Import_4D9D507568AF", Array.Empty<object>()),
                                    null, null, DiagnosticCode.Success);
                            }
                            else
                            {
                                if (laneOffset == 0 && childElt.ParentNode.Name != "clip" && childElt.ParentNode.Name != "spine")
                                    break;
                                neweventInfo = new NewTrackEventInfo(childElt, parent);
                                LoadStorylineElement(childElt, currEltTrackIndex, parent, sequenceTracks);
                            }
                            break;
                        case "audio-source":
                            LoadStorylineElement(childElt, currEltTrackIndex, parent, sequenceTracks);
                            break;
                        case "audio-channel-source":
                        {
                            // Inactive channel sources are dropped. Under a video, asset-clip or
                            // ref-clip, a source is attached to that clip only when AudioTopology
                            // accepts the clip's srcEnable as a companion channel source, and is
                            // otherwise ignored. Under any other parent it is only descended into.
                            if (!AudioTopology.IsComponentActive(childElt))
                                break;

                            if (savedparentin?.elt.Name == "video" || savedparentin?.elt.Name == "asset-clip" || savedparentin?.elt.Name == "ref-clip")
                            {
                                var parentSrcEnable = safeXml.SafeGetAttribute(savedparentin.elt, "srcEnable", null);
                                if (AudioTopology.IsExplicitCompanionChannelSource(parentSrcEnable))
                                    savedparentin.linkedAudioElements.Add(childElt);
                            }
                            else
                            {
                                LoadStorylineElement(childElt, currEltTrackIndex, parent, sequenceTracks);
                            }
                            break;
                        }
                        // These compound clip kinds get a simplification warning and are
                        // flattened: their children load under the current parent and no event
                        // represents the container itself.
                        case "sync-clip":
                        case "mc-clip":
                        case "audition":
                            diagnostics.AddWarning(
                                FcpXmlLocalizedText.Import("Diagnostic_Import_7D2665CB968A", new object[] { childElt.Name }),
                                FcpXmlLocalizedText.Import("Diagnostic_Import_D3C3F10B691B", Array.Empty<object>()),
                                FcpXmlLocalizedText.Import("Diagnostic_Import_94F88CBF3065", Array.Empty<object>()),
                                DiagnosticCode.SimplificationApplied);
                            LoadStorylineElement(childElt, currEltTrackIndex, parent, sequenceTracks);
                            break;
                        // An audio-role-source is dropped when AudioTopology reports it inactive;
                        // an active one is only descended into, like the video-role-source and
                        // sync-source cases that follow.
                        case "audio-role-source":
                            if (!AudioTopology.IsComponentActive(childElt))
                                break;
                            LoadStorylineElement(childElt, currEltTrackIndex, parent, sequenceTracks);
                            break;
                        case "video-role-source":
                        case "sync-source":
                            LoadStorylineElement(childElt, currEltTrackIndex, parent, sequenceTracks);
                            break;
                        // These produce nothing during this walk. Transitions are looked up later
                        // from the clip side by FindPreviousTransition and FindNextTransition.
                        case "transition":
                        case "keyword":
                        case "marker":
                        case "rating":
                        case "chapter-marker":
                            break;
                        case "ref-clip":
                            // A ref-clip that ShouldSkipDuplicateResolveAudioRefClip rejects is
                            // dropped entirely. Otherwise it becomes an event, but its children
                            // load under the current parent rather than under that event.
                            if (ShouldSkipDuplicateResolveAudioRefClip(childElt))
                                break;

                            neweventInfo = new NewTrackEventInfo(childElt, parent);
                            LoadStorylineElement(childElt, currEltTrackIndex, parent, sequenceTracks);
                            break;
                        default:
                            // Any element name not listed is reported through
                            // AddUnsupportedTimelineElementDiagnostic and not descended into.
                            AddUnsupportedTimelineElementDiagnostic(diagnostics, childElt);
                            break;
                    }
                }
                catch (Exception)
                {
                    diagnostics.AddWarning(
                        FcpXmlLocalizedText.Import("Diagnostic_Import_BC8F76078484", new object[] { childElt.Name }),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_7EFD418FF953", Array.Empty<object>()),
                        null, DiagnosticCode.Success);
                    skippedClipsCount++;
                    timelineEventsSkipped++;
                    continue;
                }

                if (neweventInfo != null)
                {
                    // The same audio element can be reached by more than one path through the
                    // walk. plannedAudioClips.Add reports an identity that was already planned,
                    // and that second occurrence is dropped before it reaches a track.
                    if (childElt.Name == "audio")
                    {
                        AudioClipIdentity audioIdentity = BuildAudioClipIdentity(childElt);
                        if (!plannedAudioClips.Add(audioIdentity))
                        {
                            diagnostics.AddInfo(
                                "Duplicate traversal of FCPXML audio component '" + audioIdentity.TimelineInstance + "' was suppressed before VEGAS event creation.",
                                null, null, DiagnosticCode.Success);
                            continue;
                        }
                    }

                    // Connected timeline items always go to the top-level list, even when they
                    // have a parent. Other children of a parent go to that parent's tracks list,
                    // which is created on first use.
                    List<NewTrackInfo> tracks = sequenceTracks;
                    if (parent != null && !AudioTopology.IsConnectedTimelineItem(childElt))
                    {
                        if (parent.tracks == null)
                            parent.tracks = new List<NewTrackInfo>();
                        tracks = parent.tracks;
                    }

                    // Events are grouped by the index and the metadata flag together. A track
                    // entry is created the first time a combination appears, and events are
                    // appended in document order.
                    NewTrackInfo? trackInfo = tracks.Find(t =>
                        t.trackIndex == currEltTrackIndex &&
                        t.usesVegasTrackIndex == usesVegasTrackIndex);
                    if (trackInfo == null)
                    {
                        trackInfo = new NewTrackInfo(currEltTrackIndex, usesVegasTrackIndex);
                        tracks.Add(trackInfo);
                    }

                    trackInfo.events.Add(neweventInfo);
                }
            }
        }

        /// <summary>
        /// Builds the key used for audio deduplication. The media part is the resolved media path
        /// when idToMediaMap has one, else the raw reference, else an empty string when there is no
        /// reference. lane, offset and duration come from XmlElement.GetAttribute, which yields an
        /// empty string for a missing attribute, so absent and empty values compare equal. Because
        /// the instance path comes from the element's position in the document, two visits of the
        /// same node produce equal paths.
        /// </summary>
        private AudioClipIdentity BuildAudioClipIdentity(XmlElement audioElement)
        {
            string reference = GetTimelineMediaReference(audioElement) ?? string.Empty;
            string sourceOrShape = reference;
            if (idToMediaMap.TryGetValue(reference, out MediaInfo? mediaInfo) &&
                mediaInfo != null &&
                !string.IsNullOrEmpty(mediaInfo.mediaPath))
            {
                sourceOrShape = mediaInfo.mediaPath;
            }

            return new AudioClipIdentity(
                GetXmlTimelineInstancePath(audioElement),
                sourceOrShape,
                AudioTopology.FromFcpxml(audioElement),
                GetTimelineRole(audioElement),
                audioElement.GetAttribute("lane"),
                audioElement.GetAttribute("offset"),
                audioElement.GetAttribute("duration"));
        }


        /// <summary>
        /// Returns a stable, non-persistent identity for diagnostics and deduplication.
        /// </summary>
        private static string GetXmlTimelineInstancePath(XmlElement element)
        {
            // Segments are pushed while walking upward and the stack pops them root-first, so the
            // result reads from the outermost element down. Each segment counts only earlier
            // element siblings with the same name: the second asset-clip in a spine ends in
            // "spine[0]/asset-clip[1]". The walk stops at the document node, which is not an
            // XmlElement. Any change to the XML tree changes these paths.
            var parts = new Stack<string>();
            for (XmlElement? current = element; current != null; current = current.ParentNode as XmlElement)
            {
                int index = 0;
                for (XmlNode? previous = current.PreviousSibling; previous != null; previous = previous.PreviousSibling)
                {
                    if (previous is XmlElement previousElement && previousElement.Name == current.Name)
                        index++;
                }
                parts.Push($"{current.Name}[{index}]");
            }
            return string.Join("/", parts);
        }

        private void WarnIfLegacyVegasModeGeneratedMediaGap(XmlElement gapElement)
        {
            // Outside VegasMode, or for a null gap, nothing is reported. In VegasMode a warning is
            // added only when the gap's name contains "Generated media", in any letter case.
            if (context.Mode != FcpXmlCompatibilityMode.VegasMode || gapElement == null)
                return;

            string name = safeXml.SafeGetAttribute(gapElement, "name", string.Empty);
            if (name.IndexOf("Generated media", StringComparison.OrdinalIgnoreCase) < 0)
                return;

            diagnostics.AddWarning(
                FcpXmlLocalizedText.Import("Diagnostic_Import_E8F9E4D156B6", Array.Empty<object>()),
                FcpXmlLocalizedText.Import("Diagnostic_Import_DE1F7F195730", Array.Empty<object>()),
                FcpXmlLocalizedText.Import("Diagnostic_Import_17A1ECE74414", Array.Empty<object>()),
                DiagnosticCode.EffectSkipped);
        }

        /// <summary>
        /// Returns false, with trackIndex left at 0, when the metadata value is missing, empty or
        /// not an invariant-culture integer; only a parsed value overrides the lane-derived index
        /// in LoadStorylineElement.
        /// </summary>
        private bool TryGetVegasModeTimelineTrackIndex(XmlElement elt, out int trackIndex)
        {
            trackIndex = 0;
            string metadataValue = GetVegasModeMetadataValue(elt, "vegas.timeline.trackIndex");
            return !string.IsNullOrEmpty(metadataValue) &&
                int.TryParse(metadataValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out trackIndex);
        }

        /// <summary>
        /// Orders tracks by the visual order key computed by FcpXSequence from the index and the
        /// metadata flag, then recurses into any event whose nested tracks number more than one; a
        /// nested list of one needs no ordering. List.Sort is not stable, so tracks with equal keys
        /// can end up in either order.
        /// </summary>
        private void SortTracks(List<NewTrackInfo> tracks)
        {
            tracks.Sort((a, b) =>
            {
                int aOrder = FcpXSequence.GetVegasVisualTrackOrderKey(a.trackIndex, a.usesVegasTrackIndex);
                int bOrder = FcpXSequence.GetVegasVisualTrackOrderKey(b.trackIndex, b.usesVegasTrackIndex);
                return aOrder.CompareTo(bOrder);
            });

            foreach (NewTrackInfo track in tracks)
            {
                foreach (NewTrackEventInfo evt in track.events)
                {
                    if (evt.tracks != null && evt.tracks.Count > 1)
                        SortTracks(evt.tracks);
                }
            }
        }

        /// <summary>
        /// The track type is decided by the first event alone, so this assumes trackInfo holds at
        /// least one event. When that event has nested tracks, the decision descends to the first
        /// nested track, repeatedly, until it reaches an event without nested tracks.
        /// </summary>
        private CalsaVel.Vegas.Track GetTrack(Project project, NewTrackInfo trackInfo, int insertionIndex)
        {
            NewTrackEventInfo trackEventInfo = trackInfo.events[0];
            if (trackEventInfo.tracks != null)
                return GetTrack(project, trackEventInfo.tracks[0], insertionIndex);

            CalsaVel.Vegas.Track? result = null;
            switch (trackEventInfo.elt.Name)
            {
                case "title":
                case "video":
                    result = new VideoTrack(project, insertionIndex, null);
                    break;
                case "audio":
                    result = new AudioTrack(project, insertionIndex, null);
                    break;
                case "asset-clip":
                {
                    // For an asset-clip an explicit srcEnable of "video" or "audio" (any case)
                    // wins. Otherwise the resolved media decides, with video preferred when the
                    // media has both. Media with neither, media that is not loaded, and references
                    // missing from idToMediaMap all fall back to a video track with a warning.
                    var srcEnable = safeXml.SafeGetAttribute(trackEventInfo.elt, "srcEnable", null);
                    if (string.Equals(srcEnable, "video", StringComparison.OrdinalIgnoreCase))
                        result = new VideoTrack(project, insertionIndex, null);
                    else if (string.Equals(srcEnable, "audio", StringComparison.OrdinalIgnoreCase))
                        result = new AudioTrack(project, insertionIndex, null);
                    else
                    {
                        string? mediaRef = GetTimelineMediaReference(trackEventInfo.elt);
                        if (mediaRef != null && idToMediaMap.ContainsKey(mediaRef))
                        {
                            var mediaInfo = idToMediaMap[mediaRef];
                            if (mediaInfo.media != null)
                            {
                                if (mediaInfo.media.HasVideo())
                                    result = new VideoTrack(project, insertionIndex, null);
                                else if (mediaInfo.media.HasAudio())
                                    result = new AudioTrack(project, insertionIndex, null);
                                else
                                {
                                    diagnostics.AddWarning(
                                        FcpXmlLocalizedText.Import("Diagnostic_Import_F3B42B6D2C64", Array.Empty<object>()),
                                        null, null, DiagnosticCode.Success);
                                    result = new VideoTrack(project, insertionIndex, null);
                                }
                            }
                            else
                            {
                                diagnostics.AddWarning(
                                    FcpXmlLocalizedText.Import("Diagnostic_Import_EFB30DE5E98E", new object[] { mediaRef }),
                                    null, null, DiagnosticCode.Success);
                                result = new VideoTrack(project, insertionIndex, null);
                            }
                        }
                        else
                        {
                            diagnostics.AddWarning(
                                FcpXmlLocalizedText.Import("Diagnostic_Import_54C15800FB42", new object[] { mediaRef }),
                                null, null, DiagnosticCode.Success);
                            result = new VideoTrack(project, insertionIndex, null);
                        }
                    }
                    break;
                }
                case "ref-clip":
                    // For a ref-clip only an srcEnable of exactly "audio" gives an audio track;
                    // unlike the asset-clip test, this comparison is case-sensitive, and a missing
                    // attribute gives video.
                    if (!trackEventInfo.elt.HasAttribute("srcEnable") ||
                        trackEventInfo.elt.Attributes["srcEnable"]!.InnerText != "audio")
                        result = new VideoTrack(project, insertionIndex, null);
                    else
                        result = new AudioTrack(project, insertionIndex, null);
                    break;
                case "audition":
                case "clip":
                case "sync-clip":
                case "mc-clip":
                {
                    // For clip-like containers a video child takes precedence over an audio child.
                    // Then the container's own media reference is tried, and if nothing decides, a
                    // video track is created with a warning.
                    var videoRef = safeXml.SafeSelectSingleNode(trackEventInfo.elt, "video", "clip child video ref");
                    var audioRef = safeXml.SafeSelectSingleNode(trackEventInfo.elt, "audio", "clip child audio ref");
                    if (videoRef != null)
                        result = new VideoTrack(project, insertionIndex, null);
                    else if (audioRef != null)
                        result = new AudioTrack(project, insertionIndex, null);
                    else
                    {
                        string? mediaRef = GetTimelineMediaReference(trackEventInfo.elt);
                        if (mediaRef != null && idToMediaMap.ContainsKey(mediaRef))
                        {
                            var mediaInfo = idToMediaMap[mediaRef];
                            if (mediaInfo.media != null)
                            {
                                if (mediaInfo.media.HasVideo())
                                    result = new VideoTrack(project, insertionIndex, null);
                                else if (mediaInfo.media.HasAudio())
                                    result = new AudioTrack(project, insertionIndex, null);
                            }
                        }
                    }
                    if (result == null)
                    {
                        diagnostics.AddWarning(
                            FcpXmlLocalizedText.Import("Diagnostic_Import_5478FAD6D7EF", Array.Empty<object>()),
                            FcpXmlLocalizedText.Import("Diagnostic_Import_F6AE23BF9AF8", Array.Empty<object>()),
                            null, DiagnosticCode.Success);
                        result = new VideoTrack(project, insertionIndex, null);
                    }

                    break;
                }
                default:
                    // Any other element kind also gets a video track, with a warning naming the
                    // element.
                    diagnostics.AddWarning(
                        FcpXmlLocalizedText.Import("Diagnostic_Import_028DEABAF820", new object[] { trackEventInfo.elt.Name }),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_F6AE23BF9AF8", Array.Empty<object>()),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_315B1684E80C", Array.Empty<object>()),
                        DiagnosticCode.Success);
                    result = new VideoTrack(project, insertionIndex, null);
                    break;
            }

            return result;
        }

        /// <summary>
        /// Timing is resolved relative to the parent event's element, or to the main spine for a
        /// top-level event, and then shifted by the companion origin before clamping. A negative
        /// start is trimmed off the front: start -2000, duration 10000 and source 500 become start
        /// 0, duration 8000 and source 2500.
        /// </summary>
        private ResolvedEventTiming ResolveEventTiming(NewTrackEventInfo eventInfo, XmlElement eltSequenceMainSpine, long timelineOriginNanos = 0)
        {
            XmlElement contextElement = eventInfo.parent == null ? eltSequenceMainSpine : eventInfo.parent.elt;
            ResolvedEventTiming timing = ResolveStandardEventTiming(eventInfo.elt, contextElement);
            timing.TimelineStartNanos = AudioTopology.ResolveCompanionTimelineStartNanos(
                timelineOriginNanos, timing.TimelineStartNanos);

            if (timing.TimelineStartNanos < 0)
            {
                long trimAtStart = -timing.TimelineStartNanos;
                timing.TimelineStartNanos = 0;
                timing.DurationNanos -= trimAtStart;
                timing.SourceStartNanos += trimAtStart;
            }

            // A duration that is still negative after the trim is reported, together with the
            // element's name, its ref or its element name, and its effective duration expression,
            // and is then clamped to 0 so event creation never receives a negative length.
            if (timing.DurationNanos < 0)
            {
                string eventName = safeXml.SafeGetAttribute(eventInfo.elt, "name",
                    safeXml.SafeGetAttribute(eventInfo.elt, "ref", eventInfo.elt.Name));
                diagnostics.AddWarning(
                    FcpXmlLocalizedText.Import("Diagnostic_Import_53BF3D1DCA9C", new object[]
                    {
                        eventName,
                        timing.DurationNanos / 10000d,
                        GetEffectiveTimelineDurationExpression(eventInfo.elt) ?? "(none)"
                    }),
                    FcpXmlLocalizedText.Import("Diagnostic_Import_EB5A71136194", Array.Empty<object>()),
                    FcpXmlLocalizedText.Import("Diagnostic_Import_4F48FA16AF84", Array.Empty<object>()),
                    DiagnosticCode.SimplificationApplied);
                timing.DurationNanos = 0;
            }

            // The source start is clamped last, so the trim above can only have raised it.
            if (timing.SourceStartNanos < 0)
                timing.SourceStartNanos = 0;

            return timing;
        }

        /// <summary>
        /// Looks for the incoming transition in this order: a synthetic transition from the clip's
        /// incoming attributes, a transition node directly before the clip, then the transition
        /// whose offset best fits the clip's top-level anchor, then the nearest transition sibling
        /// of that anchor. Returns null if none of these matches.
        /// </summary>
        private XmlElement? FindPreviousTransition(XmlElement clipElt, XmlElement? spineElt)
        {
            if (clipElt == null)
                return null;

            var syntheticTransition = CreateSyntheticTransition(
                clipElt,
                "__resolveIncomingTransitionDuration",
                "__resolveIncomingTransitionName",
                "__resolveIncomingTransitionOffset");
            if (syntheticTransition != null)
                return syntheticTransition;

            if (clipElt.PreviousSibling != null && clipElt.PreviousSibling.Name == "transition")
                return (XmlElement)clipElt.PreviousSibling;

            XmlElement? searchAnchor = GetTransitionSearchAnchor(clipElt, spineElt);
            XmlElement? searchContainer = GetTransitionSearchContainer(searchAnchor, spineElt);
            if (searchAnchor == null || searchContainer == null)
                return null;

            var transitionByOffset = FindTransitionByOffset(searchAnchor, searchContainer, previous: true);
            if (transitionByOffset != null)
                return transitionByOffset;

            return FindNearestSiblingTransition(searchAnchor, previous: true);
        }

        /// <summary>
        /// Mirror of FindPreviousTransition for the outgoing side: it uses the outgoing attributes,
        /// the following sibling, and offsets after the anchor.
        /// </summary>
        private XmlElement? FindNextTransition(XmlElement clipElt, XmlElement? spineElt)
        {
            if (clipElt == null)
                return null;

            var syntheticTransition = CreateSyntheticTransition(
                clipElt,
                "__resolveOutgoingTransitionDuration",
                "__resolveOutgoingTransitionName",
                "__resolveOutgoingTransitionOffset");
            if (syntheticTransition != null)
                return syntheticTransition;

            if (clipElt.NextSibling != null && clipElt.NextSibling.Name == "transition")
                return (XmlElement)clipElt.NextSibling;

            XmlElement? searchAnchor = GetTransitionSearchAnchor(clipElt, spineElt);
            XmlElement? searchContainer = GetTransitionSearchContainer(searchAnchor, spineElt);
            if (searchAnchor == null || searchContainer == null)
                return null;

            var transitionByOffset = FindTransitionByOffset(searchAnchor, searchContainer, previous: false);
            if (transitionByOffset != null)
                return transitionByOffset;

            return FindNearestSiblingTransition(searchAnchor, previous: false);
        }

        /// <summary>
        /// Only clips that carry the given duration attribute produce a transition. A transition
        /// child already stored under __resolveTransition is deep-cloned, and then the name and
        /// offset attributes are not consulted. Otherwise a new element is built from the three
        /// attributes, with name and offset set only when non-empty. In both cases the result has
        /// no parent, so sibling and parent lookups on it find nothing.
        /// </summary>
        private XmlElement? CreateSyntheticTransition(XmlElement clipElt, string durationAttribute, string nameAttribute, string offsetAttribute)
        {
            if (!clipElt.HasAttribute(durationAttribute))
                return null;

            var doc = clipElt.OwnerDocument;
            if (doc == null)
                return null;

            var existingTransition = clipElt.SelectSingleNode("__resolveTransition/transition") as XmlElement;
            if (existingTransition != null)
                return (XmlElement)existingTransition.CloneNode(true)!;

            var transitionElement = doc.CreateElement("transition");
            transitionElement.SetAttribute("duration", clipElt.GetAttribute(durationAttribute));

            string name = clipElt.GetAttribute(nameAttribute);
            if (!string.IsNullOrEmpty(name))
                transitionElement.SetAttribute("name", name);

            string offset = clipElt.GetAttribute(offsetAttribute);
            if (!string.IsNullOrEmpty(offset))
                transitionElement.SetAttribute("offset", offset);

            return transitionElement;
        }

        /// <summary>
        /// Climbs to the ancestor that is a direct child of a spine or sequence, because
        /// transitions sit beside such clips. For example, a video inside a clip inside a spine
        /// anchors on the clip. With no such ancestor, it returns the clip itself when a spine was
        /// given, and null otherwise.
        /// </summary>
        private XmlElement? GetTransitionSearchAnchor(XmlElement clipElt, XmlElement? spineElt)
        {
            if (clipElt == null)
                return null;

            XmlElement current = clipElt;
            while (current.ParentNode is XmlElement parentElement && parentElement.Name != "spine" && parentElement.Name != "sequence")
            {
                current = parentElement;
            }

            if (current.ParentNode is XmlElement currentParent &&
                (currentParent.Name == "spine" || currentParent.Name == "sequence"))
            {
                return current;
            }

            return spineElt != null ? clipElt : null;
        }

        /// <summary>
        /// The container is the anchor's spine or sequence parent when it has one, otherwise the
        /// caller's spine, which can itself be null.
        /// </summary>
        private XmlElement? GetTransitionSearchContainer(XmlElement? searchAnchor, XmlElement? spineElt)
        {
            if (searchAnchor == null)
                return null;

            if (searchAnchor.ParentNode is XmlElement parentElement && (parentElement.Name == "spine" || parentElement.Name == "sequence"))
                return parentElement;

            return spineElt;
        }

        /// <summary>
        /// Both the anchor and the transitions must have an offset. The delta is measured only in
        /// the requested direction and must not exceed the transition's duration plus 1 ms. For
        /// example, with a clip at 10000 ms looking back, a transition at 9500 ms lasting 1000 ms
        /// fits (delta 500), but one at 8000 ms lasting 1000 ms does not (delta 2000). The smallest
        /// delta wins, and deltas within 0.001 ms of each other prefer the longer transition.
        /// </summary>
        private XmlElement? FindTransitionByOffset(XmlElement searchAnchor, XmlElement searchContainer, bool previous)
        {
            if (searchAnchor == null || searchContainer == null)
                return null;

            if (!TryGetElementOffsetMilliseconds(searchAnchor, out double clipOffsetMs))
                return null;

            XmlElement? bestTransition = null;
            double bestDeltaMs = double.MaxValue;
            double bestDurationMs = -1d;

            foreach (XmlNode node in searchContainer.ChildNodes)
            {
                if (!(node is XmlElement candidate) || candidate.Name != "transition")
                    continue;

                if (!TryGetElementOffsetMilliseconds(candidate, out double transitionOffsetMs))
                    continue;

                double deltaMs = previous
                    ? clipOffsetMs - transitionOffsetMs
                    : transitionOffsetMs - clipOffsetMs;
                if (deltaMs < 0)
                    continue;

                double transitionDurationMs = GetMillisecondsFromFcpDuration(candidate.GetAttribute("duration"));
                if (deltaMs > transitionDurationMs + 1.0)
                    continue;

                if (bestTransition == null ||
                    deltaMs < bestDeltaMs ||
                    (Math.Abs(deltaMs - bestDeltaMs) < 0.001 && transitionDurationMs > bestDurationMs))
                {
                    bestTransition = candidate;
                    bestDeltaMs = deltaMs;
                    bestDurationMs = transitionDurationMs;
                }
            }

            return bestTransition;
        }

        /// <summary>
        /// Skips text nodes and non-clip elements such as markers, but stops at the first clip-like
        /// sibling, so a transition lying beyond another clip is never taken. A null anchor yields
        /// null.
        /// </summary>
        private XmlElement? FindNearestSiblingTransition(XmlElement searchAnchor, bool previous)
        {
            XmlNode? current = previous ? searchAnchor?.PreviousSibling : searchAnchor?.NextSibling;
            while (current != null)
            {
                if (current is XmlElement siblingElement)
                {
                    if (siblingElement.Name == "transition")
                        return siblingElement;

                    if (IsTimelineClipElement(siblingElement.Name))
                        return null;
                }

                current = previous ? current.PreviousSibling : current.NextSibling;
            }

            return null;
        }

        /// <summary>
        /// Titles are not in this set, so a title sibling does not stop
        /// FindNearestSiblingTransition's walk.
        /// </summary>
        private static bool IsTimelineClipElement(string name)
        {
            return name == "clip" ||
                   name == "video" ||
                   name == "audio" ||
                   name == "ref-clip" ||
                   name == "asset-clip" ||
                   name == "gap";
        }

        /// <summary>
        /// An element without an offset reports false and is left out of offset matching instead of
        /// being treated as offset 0.
        /// </summary>
        private bool TryGetElementOffsetMilliseconds(XmlElement element, out double offsetMs)
        {
            offsetMs = 0;
            if (element == null || !element.HasAttribute("offset"))
                return false;

            offsetMs = GetMillisecondsFromFcpDuration(element.GetAttribute("offset"));
            return true;
        }

        /// <summary>
        /// Tries three sources in turn. A parseable duration attribute decides alone: it returns
        /// whether the result is positive, without trying the fallbacks. A parse failure is warned
        /// and falls through.
        /// </summary>
        private bool TryGetTransitionDuration(Project project, XmlElement eltTransition, out Timecode duration)
        {
            duration = ProjectTimecode.FromFrames(project, 0);

            string? durationAttr = safeXml.SafeGetAttribute(eltTransition, "duration", null);
            if (!string.IsNullOrEmpty(durationAttr))
            {
                try
                {
                    long nanos = ParseFcpTimeNanos(durationAttr);
                    duration = ProjectTimecode.FromNanos(project, nanos);
                    return duration.Nanos > 0;
                }
                catch (Exception ex)
                {
                    diagnostics.AddWarning(
                        FcpXmlLocalizedText.Import("Diagnostic_Import_E20861CBFAC4", new object[] { durationAttr, ex.Message }),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_70DD37C11434", Array.Empty<object>()),
                        null, DiagnosticCode.Success);
                }
            }

            // Fallback: derive transition duration from timeline overlap represented by start/end attributes.
            string? startAttr = safeXml.SafeGetAttribute(eltTransition, "start", null);
            string? endAttr = safeXml.SafeGetAttribute(eltTransition, "end", null);
            // The start/end span is used only when end is after start, and it succeeds only if it
            // covers at least one frame; an empty or reversed span falls through to the default.
            if (!string.IsNullOrEmpty(startAttr) && !string.IsNullOrEmpty(endAttr))
            {
                try
                {
                    double startMs = GetMillisecondsFromFcpDuration(startAttr);
                    double endMs = GetMillisecondsFromFcpDuration(endAttr);
                    if (endMs > startMs)
                    {
                        duration = ProjectTimecode.FromMilliseconds(project, endMs - startMs);
                        return duration.FrameCount > 0;
                    }
                }
                catch (Exception ex)
                {
                    diagnostics.AddWarning(
                        FcpXmlLocalizedText.Import("Diagnostic_Import_4B309101F905", new object[] { ex.Message }),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_70DD37C11434", Array.Empty<object>()),
                        null, DiagnosticCode.Success);
                }
            }

            // Last resort: a one-frame transition with a warning. It returns true, so callers
            // still apply a minimal fade.
            duration = ProjectTimecode.FromFrames(project, 1);
            diagnostics.AddWarning(
                FcpXmlLocalizedText.Import("Diagnostic_Import_C07B5A263F8A", Array.Empty<object>()),
                FcpXmlLocalizedText.Import("Diagnostic_Import_70DD37C11434", Array.Empty<object>()),
                null, DiagnosticCode.Success);
            return true;
        }

        /// <summary>
        /// Does nothing when no usable duration exists. The incoming handle from the geometry is
        /// limited by both the event's start and its take offset, so neither can go below zero. For
        /// example, start 3000, take offset 1000 and handle 2500 give available 1000; after a
        /// warning, the event starts at 2000, gains 1000 in length and its offset becomes 0. The
        /// fade-in is set to the full transition duration even when the handle was limited.
        /// </summary>
        private void ApplyIncomingTransition(Project project, TrackEvent trackEvent, XmlElement eltTransition, XmlElement? timelineBoundary)
        {
            if (!TryGetTransitionDuration(project, eltTransition, out Timecode duration))
                return;

            TransitionGeometry geometry = ResolveImportedTransitionGeometry(
                eltTransition, trackEvent.Start.Nanos, duration.Nanos, timelineBoundary);

            long incomingHandle = geometry.IncomingHandle;
            long boundaryNanos = Math.Max(0, trackEvent.Start.Nanos);
            long sourceHeadNanos = trackEvent.ActiveTake != null
                ? Math.Max(0, trackEvent.ActiveTake.Offset.Nanos) : 0;
            long availableHeadNanos = Math.Min(boundaryNanos, sourceHeadNanos);
            if (incomingHandle > availableHeadNanos)
            {
                diagnostics.AddWarning(
                    $"Incoming transition handle was limited from {incomingHandle} to {availableHeadNanos} VEGAS time units because the clip has insufficient head media.",
                    "transition import",
                    "The transition duration is preserved, but the source has insufficient media to reproduce the overlap exactly.",
                    DiagnosticCode.SimplificationApplied);
                incomingHandle = availableHeadNanos;
            }

            if (incomingHandle > 0)
            {
                Timecode handleTime = ProjectTimecode.FromNanos(project, incomingHandle);
                trackEvent.Start -= handleTime;
                trackEvent.Length += handleTime;
                // ActiveTake is non-null here: without a take the available head is 0, so a
                // positive handle cannot be reached.
                trackEvent.ActiveTake!.Offset -= handleTime;
            }
            trackEvent.FadeIn.Length = duration;
            // Outside VegasMode only video events get a named transition effect. In VegasMode
            // every event goes through TransitionImporter instead, and its failures become
            // warnings rather than aborting the import.
            if (trackEvent is VideoEvent &&
                context.Mode != FcpXmlCompatibilityMode.VegasMode)
            {
                TryApplyNamedTransitionEffect(trackEvent, eltTransition, true);
            }
            if (context.Mode == FcpXmlCompatibilityMode.VegasMode)
            {
                try
                {
                    Import.FcpX.TransitionImporter transitionImporter =
                        new Import.FcpX.TransitionImporter(context, safeXml, diagnostics, vegas);
                    transitionImporter.ImportTransition(eltTransition, trackEvent, project, true);
                }
                catch (Exception ex)
                {
                    diagnostics.AddWarning(
                        FcpXmlLocalizedText.Import("Diagnostic_Import_8A7D36D0DA6C", new object[] { ex.Message }),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_87DCD907EA2B", Array.Empty<object>()),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_4F696414A7FC", Array.Empty<object>()),
                        DiagnosticCode.Success);
                }
            }

            // The closing info diagnostic reports the event's start after any handle shift.
            string transitionName = VegasScripts.Import.FcpX.SpineNormalizer.GetTransitionDisplayName(eltTransition);
            diagnostics.AddInfo(
                FcpXmlLocalizedText.Import("Diagnostic_Import_83D952DFC121", new object[] { transitionName, trackEvent.Start }),
                null, null, DiagnosticCode.Success);
        }
    }
}
