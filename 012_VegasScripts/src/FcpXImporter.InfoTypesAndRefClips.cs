/*
 * Turns FCPXML reference structures into VEGAS tracks and events. It also handles two export
 * patterns that appear outside VEGAS mode: audio-only ref-clips, and a gap that follows a
 * transition. The small nested types carry the import plan. NewTrackEventInfo wraps one timeline
 * element, links to its parent and can hold nested NewTrackInfo lists, each of which holds its own
 * events. The ref-clip storyline import reads the shared lookups mediaResourceElementMap and
 * idToMediaMap, which must already be filled. It writes diagnostics and the importer-wide counters
 * tracksCreated, timelineClipsImported and timelineEventsSkipped. The continuation helper builds a
 * synthetic video element and hands it back wrapped in a new event info.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Windows.Forms;
using CalsaVel.Vegas;
using VegasScripts.FcpX;

namespace VegasScripts
{
    public partial class FcpXImporter : IImporter
    {
        /// <summary>
        /// Pairs a VEGAS Media with flags that tell real media apart from generated media and
        /// offline placeholders.
        /// </summary>
        private class MediaInfo
        {
            public Media media;
            /// <summary>
            /// Read from media.FilePath once, in the constructor, so it holds the path as it was
            /// when the info was created.
            /// </summary>
            public string mediaPath;
            public bool isGeneratedMedia;
            public bool isOfflinePlaceholder;

            /// <summary>
            /// Plain imported media: both flags are false.
            /// </summary>
            public MediaInfo(Media media)
            {
                this.media = media;
                this.mediaPath = media.FilePath;
                this.isGeneratedMedia = false;
                this.isOfflinePlaceholder = false;
            }

            /// <summary>
            /// Chains to the three-argument constructor with isOfflinePlaceholder set to false.
            /// </summary>
            public MediaInfo(Media media, bool isGenerated)
                : this(media, isGenerated, false)
            {
            }

            /// <summary>
            /// CreatePlaceholderMedia and CreateGeneratedMediaPlaceholder call this with (false,
            /// true), which marks their media as offline placeholders.
            /// </summary>
            public MediaInfo(Media media, bool isGenerated, bool isOfflinePlaceholder)
            {
                this.media = media;
                this.mediaPath = media.FilePath;
                this.isGeneratedMedia = isGenerated;
                this.isOfflinePlaceholder = isOfflinePlaceholder;
            }
        }

        /// <summary>
        /// One planned timeline event. Parent links and the per-event tracks list form a tree, and
        /// compound-clip import passes that tracks list to ImportTimeline for the nested project.
        /// </summary>
        private class NewTrackEventInfo
        {
            public XmlElement elt;
            public string legacyPanCropKey;
            /// <summary>
            /// Read-only and created empty, so it is never null; callers add to it rather than
            /// replace it.
            /// </summary>
            public readonly System.Collections.Generic.List<XmlElement> linkedAudioElements = new System.Collections.Generic.List<XmlElement>();
            public string synchronizedClipIdentity;
            public NewTrackEventInfo parent;
            public List<NewTrackInfo> tracks;

            public NewTrackEventInfo(XmlElement elt, NewTrackEventInfo parent)
            {
                this.elt = elt;
                this.parent = parent;
                // The sync identity is computed once here. Later edits to elt's attributes do not
                // update it.
                this.synchronizedClipIdentity = TimelineClipAssociation.ReadNormalizedSyncClipIdentity(elt);
            }
        }

        /// <summary>
        /// Pairs a track index with a flag saying how that index is meant, plus the events planned
        /// for that track, in insertion order.
        /// </summary>
        private class NewTrackInfo
        {
            public int trackIndex;
            public bool usesVegasTrackIndex;
            public List<NewTrackEventInfo> events = new List<NewTrackEventInfo>();

            public NewTrackInfo(int trackIndex, bool usesVegasTrackIndex)
            {
                this.trackIndex = trackIndex;
                this.usesVegasTrackIndex = usesVegasTrackIndex;
            }
        }

        /// <summary>
        /// A marker or region read from the timeline, with times in milliseconds.
        /// </summary>
        public sealed class ImportedTimelineMarkerInfo
        {
            public string Kind { get; set; }
            public string Label { get; set; }
            public bool IsRegion
            {
                // Matches "region" ignoring case. A null Kind yields false, so the entry counts as
                // a plain marker.
                get { return string.Equals(Kind, "region", StringComparison.OrdinalIgnoreCase); }
            }
            public double PositionMilliseconds { get; set; }
            public double DurationMilliseconds { get; set; }
            public string SourceElementName { get; set; }
        }

        /// <summary>
        /// Event timing in nanoseconds, as returned by ResolveStandardEventTiming. The storyline
        /// import below changes SourceStartNanos on its own copy when it trims a child.
        /// </summary>
        internal sealed class ResolvedEventTiming
        {
            public long TimelineStartNanos { get; set; }
            public long DurationNanos { get; set; }
            public long SourceStartNanos { get; set; }
        }

        /// <summary>
        /// Startet den Sekundaer-Storyline-Import einer Referenz-Clip, sobald
        /// das Primaer-/Spine-Clip-Event bereits erstellt ist.
        /// Die Clips der Spine in der referenzierten Media-Sequenz werden als
        /// eigene Spuren relativ zur Position des &lt;ref-clip&gt; angelegt.
        /// </summary>
        private void TryImportRefClipSecondaryStoryline(Project project, NewTrackEventInfo refClipEventInfo, XmlElement eltSequenceMainSpine)
        {
            // A ref-clip with no ref attribute is ignored without any diagnostic.
            string ref_ = safeXml.SafeGetAttribute(refClipEventInfo.elt, "ref", null);
            if (string.IsNullOrEmpty(ref_)) return;
            // Resources already mapped to assets are not expanded into a secondary storyline.
            if (!ShouldImportRefClipSecondaryStoryline(ref_, mediaResourceIdsMappedToAssets))
                return;
            XmlElement eltR;
            if (!mediaResourceElementMap.TryGetValue(ref_, out eltR)) return;

            // A resource without a sequence, or whose spine has no children, only produces an
            // informational diagnostic before returning.
            XmlElement eltSeq = safeXml.SafeSelectSingleNode(eltR, "sequence", "ref-clip secondary sequence");
            if (eltSeq == null)
            {
                diagnostics.AddInfo(
                    FcpXmlLocalizedText.Import("Diagnostic_Import_E1789A5A9642", ref_),
                    null, null, DiagnosticCode.Success);
                return;
            }
            XmlElement eltSpine2 = safeXml.SafeSelectSingleNode(eltSeq, "spine", "ref-clip secondary spine");
            if (eltSpine2 == null || !eltSpine2.HasChildNodes)
            {
                diagnostics.AddInfo(
                    FcpXmlLocalizedText.Import("Diagnostic_Import_DDE4547EF812", ref_),
                    null, null, DiagnosticCode.Success);
                return;
            }

            // Zeitbasis-Offsets des Referenzierenden (Primaer) Clips
            var refTiming = ResolveStandardEventTiming(refClipEventInfo.elt, eltSequenceMainSpine);
            // Negative start values are clamped to zero before they are used as offsets for every
            // child.
            long refStartNanos = Math.Max(0L, refTiming.TimelineStartNanos);
            long refSourceStartNanos = Math.Max(0L, refTiming.SourceStartNanos);

            // Zaehler fuer Diagnose
            int importedChildren = 0;
            int skippedChildren = 0;

            foreach (var node in eltSpine2.ChildNodes)
            {
                XmlElement eltChild = node as XmlElement;
                if (eltChild == null) continue;
                // Gaps and transitions inside the referenced spine are skipped silently. Any other
                // non-media element is reported as unsupported.
                if (!IsTimelineMediaReferenceElementName(eltChild.Name))
                {
                    if (eltChild.Name != "gap" && eltChild.Name != "transition")
                    {
                        AddUnsupportedTimelineElementDiagnostic(diagnostics, eltChild);
                    }
                    continue;
                }

                try
                {
                    // ref-Attribut des Kind-Clips
                    string childRef = GetTimelineMediaReference(eltChild);
                    if (string.IsNullOrEmpty(childRef))
                    {
                        skippedChildren++;
                        continue;
                    }

                    // Media fuer das Kind finden
                    Media childMedia = null;
                    MediaInfo childMediaInfo;
                    // A missing media entry falls back to a placeholder. CreatePlaceholderMedia
                    // stores it in idToMediaMap, so later children with the same ref reuse it. A
                    // null result means placeholder creation failed.
                    if (idToMediaMap.TryGetValue(childRef, out childMediaInfo))
                        childMedia = childMediaInfo.media;
                    else
                        childMedia = CreatePlaceholderMedia(project, childRef);
                    if (childMedia == null)
                    {
                        skippedChildren++;
                        continue;
                    }

                    // Timing des Kindes relativ zum Start der Secondary-Storyline
                    var childTiming = ResolveStandardEventTiming(eltChild, eltSpine2);
                    // The child's spine time is shifted so that the ref-clip's source start lands
                    // on the ref-clip's timeline start. Example: ref-clip at 10 s on the timeline
                    // with source start 2 s, and a child at 3 s in the spine, gives 10 + 3 − 2 =
                    // 11 s.
                    long localStart = refStartNanos + childTiming.TimelineStartNanos - refSourceStartNanos;
                    long durationNanos = childTiming.DurationNanos;

                    if (durationNanos <= 0)
                    {
                        skippedChildren++;
                        continue;
                    }

                    // A child that starts before project time 0 is trimmed at its head. Example:
                    // localStart −1 s with a 3 s duration becomes start 0, duration 2 s, and the
                    // source offset moves 1 s later.
                    if (localStart < 0)
                    {
                        long beforeStart = -localStart;
                        localStart = 0;
                        durationNanos -= beforeStart;
                        childTiming.SourceStartNanos += beforeStart;
                    }

                    // This second check drops a child that lies entirely before time 0 after
                    // trimming.
                    if (durationNanos <= 0)
                    {
                        skippedChildren++;
                        continue;
                    }

                    Timecode posTimecode = ProjectTimecode.FromNanos(project, localStart);
                    Timecode lengthTimecode = ProjectTimecode.FromNanos(project, durationNanos);

                    // Track fuer das Kind bestimmen (Video vs Audio)
                    bool isChildVideo = eltChild.Name == "video" ||
                        (eltChild.Name != "audio" && childMedia.HasVideo());

                    Track childTrack;
                    // Each imported child gets its own new track added to the project, so a spine
                    // with five clips adds five tracks.
                    if (!isChildVideo)
                        childTrack = new AudioTrack(project, -1);
                    else
                        childTrack = new VideoTrack(project, -1);

                    project.Tracks.Add(childTrack);
                    tracksCreated++;

                    TrackEvent childEvent;
                    if (!isChildVideo)
                        childEvent = new AudioEvent(project, posTimecode, lengthTimecode);
                    else
                        childEvent = new VideoEvent(project, posTimecode, lengthTimecode);

                    childTrack.Events.Add(childEvent);

                    MediaStream childStream;
                    if (!isChildVideo)
                    {
                        // The first stream of the matching type is used. Media without such a
                        // stream, such as an offline placeholder, gets an offline stream instead.
                        childStream = childMedia.HasAudio()
                            ? childMedia.GetAudioStreamByIndex(0)
                            : childMedia.CreateOfflineStream(MediaType.Audio);
                    }
                    else
                    {
                        childStream = childMedia.HasVideo()
                            ? childMedia.GetVideoStreamByIndex(0)
                            : childMedia.CreateOfflineStream(MediaType.Video);
                    }

                    childEvent.AddTake(childStream, true);
                    // Uses the source start after any head trim, clamped to zero.
                    childEvent.ActiveTake.Offset = ProjectTimecode.FromNanos(project, Math.Max(0L, childTiming.SourceStartNanos));
                    // Disabled elements are imported but muted.
                    childEvent.Mute = !ElementIsEnabled(eltChild);

                    string childName = safeXml.SafeGetAttribute(eltChild, "name", null);
                    if (!string.IsNullOrEmpty(childName)) childEvent.Name = childName;

                    importedChildren++;
                    timelineClipsImported++;
                }
                catch (Exception ex)
                {
                    // Only exceptions raise the importer-wide skipped count. Children skipped for
                    // a missing ref, missing media or zero length change only the local counter.
                    string childName = eltChild.GetAttribute("name");
                    diagnostics.AddWarning(
                        FcpXmlLocalizedText.Import("Diagnostic_Import_7C7D37453424", childName, ref_, ex.Message),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_9913C4B562F6"),
                        null, DiagnosticCode.Success);
                    skippedChildren++;
                    timelineEventsSkipped++;
                }
            }

            // The summary is written only if at least one media-reference child was counted. Gaps,
            // transitions and unsupported elements are not counted.
            if (importedChildren > 0 || skippedChildren > 0)
            {
                diagnostics.AddInfo(
                    FcpXmlLocalizedText.Import("Diagnostic_Import_AFEA240AF8C0", ref_, importedChildren, skippedChildren),
                    null, null, DiagnosticCode.Success);
            }
        }

        /// <summary>
        /// A null set means nothing is excluded. An empty id always returns false.
        /// </summary>
        public static bool ShouldImportRefClipSecondaryStoryline(string mediaId,
            ISet<string> mediaResourceIdsMappedToAssets)
        {
            return !string.IsNullOrEmpty(mediaId) &&
                   (mediaResourceIdsMappedToAssets == null || !mediaResourceIdsMappedToAssets.Contains(mediaId));
        }

        /// <summary>
        /// Outside VEGAS mode, any ref-clip with srcEnable="audio" (any case) is skipped, with an
        /// informational diagnostic.
        /// </summary>
        private bool ShouldSkipDuplicateResolveAudioRefClip(XmlElement refClipElement)
        {
            if (context.Mode == FcpXmlCompatibilityMode.VegasMode || refClipElement == null)
            {
                return false;
            }

            string srcEnable = safeXml.SafeGetAttribute(refClipElement, "srcEnable", null);
            if (string.Equals(srcEnable, "audio", StringComparison.OrdinalIgnoreCase))
            {
                diagnostics.AddInfo(
                    FcpXmlLocalizedText.Import("Diagnostic_Import_86314DE40E88"),
                    null,
                    null,
                    DiagnosticCode.Success);
                return true;
            }

            if (IsDuplicateResolveAudioRefClip(refClipElement))
            {
                string refId = safeXml.SafeGetAttribute(refClipElement, "ref", "unknown");
                diagnostics.AddInfo(
                    FcpXmlLocalizedText.Import("Diagnostic_Import_505E0865093B", refId),
                    null,
                    null,
                    DiagnosticCode.Success);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true only when this audio-only ref-clip has any earlier sibling ref-clip that is
        /// also audio-only and has the same ref. Element names are compared case-sensitively, while
        /// ref values ignore case. Example: siblings ref-clip(ref=r2, audio), title,
        /// ref-clip(ref=R2, audio) returns true for the third element.
        /// </summary>
        public static bool IsDuplicateResolveAudioRefClip(XmlElement refClipElement)
        {
            if (refClipElement == null || !string.Equals(refClipElement.Name, "ref-clip", StringComparison.Ordinal))
            {
                return false;
            }

            string srcEnable = refClipElement.GetAttribute("srcEnable");
            if (!string.Equals(srcEnable, "audio", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string refId = refClipElement.GetAttribute("ref");
            if (string.IsNullOrEmpty(refId))
            {
                return false;
            }

            for (XmlNode sibling = refClipElement.PreviousSibling; sibling != null; sibling = sibling.PreviousSibling)
            {
                XmlElement previous = sibling as XmlElement;
                if (previous == null || !string.Equals(previous.Name, "ref-clip", StringComparison.Ordinal))
                {
                    continue;
                }

                string previousEnable = previous.GetAttribute("srcEnable");
                string previousRef = previous.GetAttribute("ref");
                if (string.Equals(previousEnable, "audio", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(previousRef, refId, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The transition argument does not affect the result. Example: gap 2000 ms with transition
        /// 3000 ms returns 2000 ms.
        /// </summary>
        public static double ComputeResolveContinuationDurationMs(double gapDurationMs, double transitionDurationMs)
        {
            // Configurable Resolve transitions can differ per edge. Keep the
            // exported hold aligned to the gap duration instead of extending it
            // by the incoming display duration, which may be longer than the
            // actual timeline span for that roll edge.
            return gapDurationMs;
        }

        /// <summary>
        /// Outside VEGAS mode, a gap whose nearest preceding element is a transition becomes a
        /// synthetic video element. That element holds the media of the nearest earlier clip, video
        /// or asset-clip and covers the gap's offset and duration. The element is created in the
        /// owner document but not inserted into it. On success it is returned through
        /// continuationEvent with the given parent.
        /// </summary>
        private bool TryCreateResolveContinuationClipFromGap(XmlElement gapElement,
                                                             NewTrackEventInfo parent,
                                                             out NewTrackEventInfo continuationEvent)
        {
            continuationEvent = null;

            if (gapElement == null || context.Mode == FcpXmlCompatibilityMode.VegasMode)
            {
                return false;
            }

            XmlElement transitionElement = GetPreviousElementSibling(gapElement);
            if (transitionElement == null || transitionElement.Name != "transition")
            {
                return false;
            }

            XmlElement previousClip = null;
            // Walks back over earlier element siblings and stops at the first clip, video or
            // asset-clip. Other element kinds are passed over.
            for (XmlNode sibling = GetPreviousElementSibling(transitionElement);
                 sibling != null;
                 sibling = GetPreviousElementSibling(sibling as XmlElement))
            {
                XmlElement element = sibling as XmlElement;
                if (element == null)
                {
                    continue;
                }

                if (element.Name == "clip" || element.Name == "video" || element.Name == "asset-clip")
                {
                    previousClip = element;
                    break;
                }
            }

            if (previousClip == null)
            {
                return false;
            }

            string clipDurationText = safeXml.SafeGetAttribute(transitionElement, "duration", null);
            string gapDurationText = safeXml.SafeGetAttribute(gapElement, "duration", null);
            string gapOffset = safeXml.SafeGetAttribute(gapElement, "offset", null);
            // The transition duration, gap duration and gap offset must all be present, or no
            // continuation is made.
            if (string.IsNullOrEmpty(clipDurationText) || string.IsNullOrEmpty(gapDurationText) || string.IsNullOrEmpty(gapOffset))
            {
                return false;
            }

            // The continuation lasts exactly as long as the gap, the same rule as
            // ComputeResolveContinuationDurationMs.
            string durationText = gapDurationText;

            string previousStart = safeXml.SafeGetAttribute(previousClip, "start", "0/1s");
            string continuationStart;
            // The start comes from the referenced media's second lane-1 clip when there is one.
            // Otherwise it is the previous clip's start plus the incoming handle that
            // TransitionGeometry derives from the gap offset, transition duration and optional
            // transition offset.
            if (TryGetResolveContinuationStart(previousClip, out continuationStart))
            {
                previousStart = continuationStart;
            }
            else
            {
                long gapOffsetNanos = ParseFcpTimeNanos(gapOffset);
                long clipDurationNanos = ParseFcpTimeNanos(clipDurationText);
                long? transitionOffsetValue = transitionElement.HasAttribute("offset")
                    ? ParseFcpTimeNanos(transitionElement.GetAttribute("offset"))
                    : (long?)null;
                TransitionGeometry geometry =
                    TransitionGeometry.FromFcpxml(gapOffsetNanos,
                                                 clipDurationNanos,
                                                 transitionOffsetValue);
                long previousStartNanos = ParseFcpTimeNanos(previousStart);
                // The nanosecond sum is turned back into an FCPXML time string so it can be stored
                // as an attribute.
                previousStart = FcpXCommon.GetPreciseDuration(previousStartNanos + geometry.IncomingHandle);
            }
            string name = safeXml.SafeGetAttribute(previousClip, "name", "ResolveContinuation");
            // Without a media ref the continuation cannot point at anything, so the gap is left as
            // it is.
            string clipMediaId = ExtractVideoRef(previousClip);

            if (string.IsNullOrEmpty(clipMediaId))
            {
                return false;
            }

            XmlDocument ownerDocument = gapElement.OwnerDocument;
            XmlElement continuationElement = ownerDocument.CreateElement("video");
            continuationElement.SetAttribute("name", name);
            continuationElement.SetAttribute("enabled", "1");
            continuationElement.SetAttribute("ref", clipMediaId);
            continuationElement.SetAttribute("offset", gapOffset);
            continuationElement.SetAttribute("start", previousStart);
            continuationElement.SetAttribute("duration", durationText);
            // Attributes with a double-underscore prefix carry the incoming transition's duration,
            // display name and offset, when present, on the synthetic element.
            continuationElement.SetAttribute("__resolveIncomingTransitionDuration", clipDurationText);
            continuationElement.SetAttribute(
                "__resolveIncomingTransitionName",
                global::VegasScripts.Import.FcpX.SpineNormalizer.GetTransitionDisplayName(transitionElement));

            if (transitionElement.HasAttribute("offset"))
            {
                continuationElement.SetAttribute("__resolveIncomingTransitionOffset", transitionElement.GetAttribute("offset"));
            }

            // A deep clone is appended because appending the original transition would move it out
            // of the spine.
            XmlElement wrappedTransition = ownerDocument.CreateElement("__resolveTransition");
            wrappedTransition.AppendChild(transitionElement.CloneNode(true));
            continuationElement.AppendChild(wrappedTransition);

            continuationEvent = new NewTrackEventInfo(continuationElement, parent);
            diagnostics.AddInfo(
                FcpXmlLocalizedText.Import("Diagnostic_Import_4DE5D5656DFD", gapOffset, durationText, previousStart),
                null, null, DiagnosticCode.Success);
            return true;
        }

        /// <summary>
        /// Skips text, whitespace and comment nodes. Returns null for null input or when no earlier
        /// element exists.
        /// </summary>
        private XmlElement GetPreviousElementSibling(XmlElement element)
        {
            if (element == null)
            {
                return null;
            }

            for (XmlNode sibling = element.PreviousSibling; sibling != null; sibling = sibling.PreviousSibling)
            {
                XmlElement sibElement = sibling as XmlElement;
                if (sibElement != null)
                {
                    return sibElement;
                }
            }

            return null;
        }

        private bool TryGetResolveContinuationStart(XmlElement previousClip, out string continuationStart)
        {
            continuationStart = null;
            if (previousClip == null)
            {
                return false;
            }

            XmlElement refClip = safeXml.SafeSelectSingleNode(previousClip, "ref-clip", "resolve media ref lookup");
            if (refClip == null)
            {
                return false;
            }

            string refId = safeXml.SafeGetAttribute(refClip, "ref", null);
            XmlElement media;
            if (string.IsNullOrEmpty(refId) || !mediaResourceElementMap.TryGetValue(refId, out media))
            {
                return false;
            }

            // The lane is matched as the literal string '1', so a value written as '01' would not
            // match.
            XmlNodeList gaps = media.SelectNodes("sequence/spine/gap/clip[@lane='1']");
            if (gaps == null || gaps.Count < 2)
            {
                return false;
            }

            XmlElement secondGapClip = gaps[1] as XmlElement;
            if (secondGapClip == null)
            {
                return false;
            }

            string secondStart = safeXml.SafeGetAttribute(secondGapClip, "start", null);
            if (string.IsNullOrEmpty(secondStart))
            {
                return false;
            }

            continuationStart = secondStart;
            return true;
        }

        /// <summary>
        /// Prefers the element's own ref when it is a media-reference element. Otherwise it uses
        /// the first child video that has a ref. Otherwise it returns null.
        /// </summary>
        private string ExtractVideoRef(XmlElement clipElement)
        {
            if (clipElement == null)
            {
                return null;
            }

            if (IsTimelineMediaReferenceElementName(clipElement.Name) &&
                clipElement.HasAttribute("ref"))
            {
                return safeXml.SafeGetAttribute(clipElement, "ref", null);
            }

            XmlElement videoElement = safeXml.SafeSelectSingleNode(clipElement, "video[@ref]", "video ref extraction");
            if (videoElement != null)
            {
                return safeXml.SafeGetAttribute(videoElement, "ref", null);
            }

            return null;
        }
    }
}
