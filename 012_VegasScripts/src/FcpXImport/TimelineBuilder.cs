/*
 * Rebuilds a VEGAS timeline from an FCPXML `<sequence>` element. BuildTimeline applies the format,
 * timecode and audio settings to the project and flattens the spine with SpineNormalizer.
 * ParseSpine then walks the spine's children in document order, carrying a running Timecode and
 * recursing into gaps with payload, lane spines and compound ref-clips, before markers are
 * imported. Per-element work goes to helper factories built once in the constructor, and all of
 * them report into the same `_diag`. EnsureTrack turns lane numbers into project track indices and
 * keeps `_replacementTracks` so that a slot with the wrong media type gets one substitute track,
 * not a new one per request.
 */
using System;
using System.Linq;
using System.Xml;
using CalsaVel.Vegas;
using VegasScripts.FcpX;
using VegasScripts.Import.FcpX;

namespace VegasScripts.FcpXImport
{
    /// <summary>
    /// Orchestrates the timeline reconstruction pipeline.
    /// Walks FCPXML spine elements and builds the VEGAS track/clip structure.
    /// </summary>
    public sealed class TimelineBuilder
    {
        private readonly Vegas _vegas;
        private readonly Project _project;
        private readonly ResourceResolver _resolver;
        private readonly FcpxmlVersionProfile _version;
        private readonly ImportDiagnosticsReport _diag;
        private readonly ImportContext _context;

        private ClipFactory _clipFactory;
        private TransitionFactory _transitionFactory;
        private AudioLayoutMapper _audioMapper;
        private MetadataReader _metadataReader;
        private PanCropImporter _panCropImporter;
        /// <summary>
        /// Keyed by "index:MediaType", for example "2:Audio". Repeated requests for a track slot
        /// whose type does not match reuse the single substitute track stored here.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, Track> _replacementTracks = new System.Collections.Generic.Dictionary<string, Track>();

        public TimelineBuilder(
            Vegas vegas,
            Project project,
            ResourceResolver resolver,
            FcpxmlVersionProfile version,
            ImportDiagnosticsReport diag,
            ImportContext context = null)
        {
            _vegas = vegas ?? throw new ArgumentNullException("vegas");
            _project = project ?? throw new ArgumentNullException("project");
            _resolver = resolver ?? throw new ArgumentNullException("resolver");
            _version = version ?? throw new ArgumentNullException("version");
            _diag = diag ?? throw new ArgumentNullException("diag");
            // With no context supplied, a Balanced-mode context is created; within this class
            // `_context` is only handed to PanCropImporter.
            _context = context ?? new ImportContext(
                VegasScripts.FcpX.FcpXmlCompatibilityMode.Balanced,
                new VegasScripts.FcpX.DiagnosticCollector(null));

            // The helpers are created once per builder and share `_project` and `_diag`, so all
            // their diagnostics end up in one report.
            _clipFactory = new ClipFactory(_vegas, _project, _resolver, _diag);
            _transitionFactory = new TransitionFactory(_project, _diag);
            _audioMapper = new AudioLayoutMapper(_diag);
            _metadataReader = new MetadataReader(_project, _diag);
            _panCropImporter = new PanCropImporter(_context, _diag);
        }

        /// <summary>
        /// Builds the timeline from the parsed FCPXML sequence inside an undo block.
        /// </summary>
        public void BuildTimeline(XmlElement eltSequence)
        {
            // A null sequence is only logged; no undo block is opened and the project is left
            // unchanged.
            if (eltSequence == null)
            {
                _diag.Error("Timeline", "Cannot build timeline from null <sequence> element.");
                return;
            }

            // The `using` disposes the UndoBlock on the early return below and on exceptions, so
            // every change made during the import falls inside this one block.
            using (new UndoBlock(_project, "Import FCPXML timeline"))
            {
                // Settings are applied before any time expression is converted against `_project`
                // by ParseSpine.
                ApplyProjectSettings(eltSequence);

                var eltSpine = eltSequence["spine"];
                if (eltSpine == null)
                {
                    // Project settings have already been applied at this point, but markers and
                    // chapter markers are skipped because of this early return.
                    _diag.Warning("Timeline", "No <spine> element found; timeline will be empty.");
                    return;
                }

                // The spine is flattened in place first, so ParseSpine never sees the flattened
                // container elements.
                NormalizeSpineBeforeTimelineBuild(eltSpine);

                // The top-level spine starts at track 0 and frame 0; the end position it returns
                // is not needed.
                ParseSpine(eltSpine, 0, ProjectTimecode.FromFrames(_project, 0));

                _metadataReader.ImportMarkers(eltSequence);
                _metadataReader.ImportChapterMarkers(eltSequence);

                _diag.Info("Timeline", "Timeline reconstruction completed.");
            }
        }

        /// <summary>
        /// The normalizer writes to a private DiagnosticCollector, whose messages are copied into
        /// `_diag` afterwards. They are copied grouped by severity (infos, warnings, lossy
        /// conversions, errors), not in the order they were raised.
        /// </summary>
        private void NormalizeSpineBeforeTimelineBuild(XmlElement eltSpine)
        {
            var collector = new VegasScripts.FcpX.DiagnosticCollector(null);
            int flattenedContainers = new SpineNormalizer(collector).NormalizeSpine(eltSpine);
            if (flattenedContainers > 0)
            {
                _diag.Info(
                    "Timeline",
                    "Normalized Resolve/FCPXML spine before timeline build: " +
                    flattenedContainers.ToString() + " container element(s) flattened.");
            }

            foreach (var info in collector.Infos) _diag.Info("SpineNormalizer", info.Message, info.Suggestion);
            foreach (var warning in collector.Warnings) _diag.Warning("SpineNormalizer", warning.Message, warning.Suggestion);
            foreach (var lossy in collector.LossyConversions) _diag.LossyConversion("SpineNormalizer", lossy.Message, lossy.Suggestion);
            foreach (var error in collector.Errors) _diag.Error("SpineNormalizer", error.Message, error.Suggestion);
        }

        /// <summary>
        /// Frame rate and raster come from the format resource named by the sequence. If
        /// GetFrameRate or the frame-rate assignment throws, the raster step in the same try is
        /// skipped as well, and only a warning is logged.
        /// </summary>
        private void ApplyProjectSettings(XmlElement eltSequence)
        {
            string formatRef = eltSequence.GetAttribute("format");
            if (!string.IsNullOrEmpty(formatRef))
            {
                var fmtInfo = _resolver.GetFormat(formatRef);
                if (fmtInfo.HasValue)
                {
                    try
                    {
                        float fps = FcpXCommon.GetFrameRate(fmtInfo.Value.FrameDuration);
                        _project.Video.FrameRate = fps;
                        _diag.Info("Project", "Set frame rate to: " + fps.ToString() + " fps");

                        // The raster is only changed when both dimensions are positive, so a
                        // format without a size keeps the project's current width and height.
                        if (fmtInfo.Value.Width > 0 && fmtInfo.Value.Height > 0)
                        {
                            _project.Video.Width = fmtInfo.Value.Width;
                            _project.Video.Height = fmtInfo.Value.Height;
                            _diag.Info("Project", "Set raster size to: " + fmtInfo.Value.Width.ToString() + "x" + fmtInfo.Value.Height.ToString());
                        }
                    }
                    catch (Exception ex)
                    {
                        _diag.Warning("FrameRate", "Could not parse frame duration: " + ex.Message);
                    }
                }
            }

            string tcFormat = eltSequence.GetAttribute("tcFormat");
            // Only the exact values "DF" and "NDF" are recognised; a missing or other tcFormat
            // leaves the ruler format as it was.
            if (tcFormat == "DF")
            {
                _project.Ruler.Format = RulerFormat.SmpteDrop;
                _diag.Info("Timecode", "Set timecode format to Drop Frame.");
            }
            else if (tcFormat == "NDF")
            {
                _project.Ruler.Format = RulerFormat.SmpteNonDrop;
                _diag.Info("Timecode", "Set timecode format to Non-Drop Frame.");
            }

            // Audio settings are applied whether or not a format reference was found.
            _audioMapper.ApplyAudioSettings(eltSequence, _project);
        }

        /// <summary>
        /// Returns the position after the last lane-0 item. A `&lt;transition&gt;` is held in
        /// `pendingTransition` until the next clip-type or ref-clip element, which clears it. Gaps
        /// and lane spines do not clear it, so a transition followed by a gap still applies to the
        /// clip that comes after the gap.
        /// </summary>
        private Timecode ParseSpine(XmlElement eltSpine, int trackIndex, Timecode currentPosition)
        {
            // The track type is inferred once from the spine's own children and used as the
            // default track for elements that do not resolve to a lane track.
            MediaType spineMediaType = InferSpineTrackType(eltSpine);
            var track = EnsureTrack(trackIndex, spineMediaType);
            XmlElement pendingTransition = null;

            foreach (XmlNode node in eltSpine.ChildNodes)
            {
                var elt = node as XmlElement;
                if (elt == null) continue;

                switch (elt.Name)
                {
                    case "video":
                    case "audio":
                        {
                            // Only lane-0 (primary) items advance the position. With the position
                            // at 100, a lane-1 clip ending at 150 is placed at 100 and the
                            // position stays at 100.
                            int elementLane = ParseLane(elt);
                            Track contentTrack = ResolveTrackForTimelineElement(elt, trackIndex, track);
                            Timecode clipEnd = ImportClip(elt, contentTrack, currentPosition, pendingTransition);
                            if (elementLane == 0)
                            {
                                currentPosition = clipEnd;
                            }
                            pendingTransition = null;
                        }
                        break;

                    case "clip":
                    case "asset-clip":
                    case "sync-clip":
                    case "mc-clip":
                    case "audition":
                        {
                            // Handled exactly like `<video>` and `<audio>`: lane routing, a
                            // possible transition fade-in, and advancing only on lane 0.
                            int elementLane = ParseLane(elt);
                            Track contentTrack = ResolveTrackForTimelineElement(elt, trackIndex, track);
                            Timecode clipEnd = ImportClip(elt, contentTrack, currentPosition, pendingTransition);
                            if (elementLane == 0)
                            {
                                currentPosition = clipEnd;
                            }
                            pendingTransition = null;
                        }
                        break;

                    case "gap":
                        // The gap's children are laid out from the gap's start on the same track
                        // index. The position becomes whichever end is later: a 48-frame gap from
                        // 0 with payload ending at 60 leaves the position at 60.
                        if (HasTimelinePayload(elt))
                        {
                            Timecode gapEnd = ImportGap(elt, currentPosition);
                            Timecode payloadEnd = ParseSpine(elt, trackIndex, currentPosition);
                            currentPosition = payloadEnd.FrameCount > gapEnd.FrameCount ? payloadEnd : gapEnd;
                        }
                        else
                        {
                            currentPosition = ImportGap(elt, currentPosition);
                        }
                        break;

                    case "spine":
                    {
                        // Nested lane <spine> (e.g. lane="-1" or lane="1"): route its
                        // clips to the lane's track while preserving positional timing.
                        int lane = ParseLane(elt);
                        // A nested spine with lane 0 is ignored. Lanes -1 and 1 both map to index
                        // 1, with the track type re-inferred from the nested spine. Its returned
                        // end is discarded, so the primary position does not move.
                        if (lane != 0)
                        {
                            int nestedTrackIndex = Math.Abs(lane);
                            ParseSpine(elt, nestedTrackIndex, currentPosition);
                        }
                        break;
                    }

                    case "transition":
                        // Each new transition replaces any pending one, so only the last of
                        // consecutive transitions reaches the next clip.
                        pendingTransition = elt;
                        break;

                    case "ref-clip":
                        // A ref-clip uses the spine's track directly, without lane resolution.
                        currentPosition = ImportRefClip(elt, track, currentPosition);
                        pendingTransition = null;
                        break;

                    default:
                        // Unknown elements do not advance the position, even if they carry a
                        // duration.
                        _diag.DroppedFeature("Timeline", "Unsupported FCPXML timeline element <" + elt.Name + "> skipped.", "Flatten or render this item in the source application if it must appear in VEGAS.");
                        break;
                }
            }

            return currentPosition;
        }

        /// <summary>
        /// Steps run in a fixed order: transition, time map, caption diagnostics, nested audio,
        /// blend fades, volume fades, then pan/crop. A later step setting the same fade overrides
        /// an earlier one. An adjust-blend fadeIn replaces the length and linear curve set by the
        /// transition, and an adjust-volume fade replaces the blend fade.
        /// </summary>
        private Timecode ImportClip(XmlElement eltClip, Track track, Timecode currentPosition, XmlElement precedingTransition)
        {
            var ev = _clipFactory.CreateClip(eltClip, track, currentPosition);
            if (ev == null)
            {
                // Clip type unsupported or failed; skip gracefully
                string durExpr = eltClip.GetAttribute("duration");
                // When a clip cannot be created, a positive duration still advances the position,
                // so later clips keep their source timing. A missing or unparsable duration leaves
                // the position unchanged.
                if (!string.IsNullOrEmpty(durExpr))
                {
                    var dur = ParseTime(durExpr);
                    if (dur.FrameCount > 0)
                    {
                        _diag.Warning("Timeline", "Clip could not be created but its duration (" + dur.FrameCount.ToString() + " frames) is preserved in the timeline position.");
                        return currentPosition + dur;
                    }
                }
                return currentPosition;
            }

            // Process preceding transition
            if (precedingTransition != null)
            {
                _transitionFactory.ApplyTransition(precedingTransition, ev);
            }

            ApplyTimeMap(eltClip, ev);
            AddUnsupportedResolveAdjustmentDiagnostics(eltClip);
            ImportNestedAudioPayloads(eltClip, ev);

            // Process adjust-blend fades
            var adjustBlend = eltClip["adjust-blend"];
            if (adjustBlend != null)
            {
                var blendParam = adjustBlend["param"];
                if (blendParam != null)
                {
                    var fadeIn = blendParam["fadeIn"];
                    if (fadeIn != null)
                    {
                        _transitionFactory.ApplyFadeIn(fadeIn, ev);
                    }
                    var fadeOut = blendParam["fadeOut"];
                    if (fadeOut != null)
                    {
                        _transitionFactory.ApplyFadeOut(fadeOut, ev);
                    }
                }
            }

            // Process adjust-volume fades
            var adjustVolume = eltClip["adjust-volume"];
            if (adjustVolume != null)
            {
                var volParam = adjustVolume["param"];
                if (volParam != null)
                {
                    var fadeIn = volParam["fadeIn"];
                    if (fadeIn != null)
                    {
                        _transitionFactory.ApplyFadeIn(fadeIn, ev);
                    }
                    var fadeOut = volParam["fadeOut"];
                    if (fadeOut != null)
                    {
                        _transitionFactory.ApplyFadeOut(fadeOut, ev);
                    }
                }
            }

            // Process native event pan/crop and masks.
            try
            {
                // For audio events the `as` cast yields null. A pan/crop exception is logged as a
                // warning and does not stop the clip import.
                _panCropImporter.RestoreEventPanCrop(eltClip, ev as VideoEvent, _project, null);
            }
            catch (Exception ex)
            {
                _diag.Warning("Pan/Crop", "Could not restore event motion and masks: " + ex.Message);
            }

            // The position advances to the end of the event as it stands after all the steps
            // above, not by the element's duration attribute.
            return ev.End;
        }

        /// <summary>
        /// Elements named `audio`, or with a negative lane, go to an audio track at the lane's
        /// absolute value, or at the current index when the lane is 0. Positive lanes go to a video
        /// track at that index. Anything else stays on the spine's track. For example, lane -2
        /// resolves to audio track 2. Because lanes map straight to track indices, lane 1 video and
        /// lane -1 audio compete for index 1, and one of them gets a substitute track.
        /// </summary>
        private Track ResolveTrackForTimelineElement(XmlElement elt, int currentTrackIndex, Track currentTrack)
        {
            int lane = ParseLane(elt);
            if (IsResolveAudioLaneElement(elt))
            {
                int audioTrackIndex = lane < 0 ? Math.Abs(lane) : currentTrackIndex;
                return EnsureTrack(audioTrackIndex, MediaType.Audio);
            }

            if (lane > 0)
            {
                return EnsureTrack(lane, MediaType.Video);
            }

            return currentTrack;
        }

        /// <summary>
        /// Only runs for events on video tracks. Each direct child that is `audio` or has a
        /// negative lane is created on an audio track: at the lane's absolute value, or the index
        /// after the parent's track when the lane is 0. A child whose creation fails is skipped
        /// without a diagnostic here.
        /// </summary>
        private void ImportNestedAudioPayloads(XmlElement eltClip, TrackEvent parentEvent)
        {
            if (eltClip == null || parentEvent == null) return;
            if (!parentEvent.Track.IsVideo()) return;

            foreach (XmlNode node in eltClip.ChildNodes)
            {
                var audio = node as XmlElement;
                if (!IsResolveAudioLaneElement(audio)) continue;

                int lane = ParseLane(audio);
                int audioTrackIndex = lane < 0 ? Math.Abs(lane) : parentEvent.Track.Index + 1;
                var audioTrack = EnsureTrack(audioTrackIndex, MediaType.Audio);
                var positionedAudio = ResolveNestedAudioTimelineOffset(audio, parentEvent.Start);
                var audioEvent = _clipFactory.CreateClip(positionedAudio, audioTrack, parentEvent.Start);
                if (audioEvent == null) continue;

                ApplyTimeMap(positionedAudio, audioEvent);
                AddUnsupportedResolveAdjustmentDiagnostics(positionedAudio);
            }
        }

        /// <summary>
        /// An offset smaller than the parent's start is treated as relative and shifted by the
        /// parent's start. With the parent at 100 frames and an offset of 10 frames, the clone gets
        /// 110 frames' worth. Offsets at or past the parent's start, or a parent at frame 0, are
        /// returned untouched. A clone is used so the source XML keeps its value.
        /// </summary>
        private XmlElement ResolveNestedAudioTimelineOffset(XmlElement audioElement, Timecode parentStart)
        {
            if (audioElement == null || parentStart == null) return audioElement;

            string offsetExpr = audioElement.GetAttribute("offset");
            if (string.IsNullOrEmpty(offsetExpr)) return audioElement;

            Timecode sourceOffset = ParseTime(offsetExpr);
            if (parentStart.FrameCount <= 0 || sourceOffset.FrameCount >= parentStart.FrameCount)
            {
                return audioElement;
            }

            var clone = (XmlElement)audioElement.CloneNode(true);
            clone.SetAttribute("offset", FormatTimecode(parentStart + sourceOffset));
            return clone;
        }

        /// <summary>
        /// Milliseconds times 10000 gives ten-millionths of a second, written as an FCPXML
        /// rational. For example, 1500 ms becomes "15000000/10000000s", which ParseTime reads back
        /// as 1.5 s.
        /// </summary>
        private static string FormatTimecode(Timecode timecode)
        {
            long nanos = (long)Math.Round(timecode.ToMilliseconds() * 10000.0);
            return nanos.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/10000000s";
        }

        private void ApplyTimeMap(XmlElement eltClip, TrackEvent ev)
        {
            var timeMap = eltClip == null ? null : eltClip["timeMap"];
            if (timeMap == null || ev == null) return;

            RetimeMap retime;
            string error;
            // If the timeMap cannot be parsed, the event keeps its current timing and only a
            // warning is recorded.
            if (!RetimeMap.TryParse(timeMap, out retime, out error))
            {
                _diag.Warning("Speed", error, "The clip timing was preserved, but its retiming could not be parsed.");
                return;
            }

            try
            {
                // The take offset is read before the retime is applied. It is then recomputed from
                // that saved value and the base rate returned by ApplyToVegasEvent.
                long originalOffsetNanos = ev.ActiveTake == null ? 0 : ev.ActiveTake.Offset.Nanos;
                double baseRate = retime.ApplyToVegasEvent(ev, out var usesVelocity, out var exceedsVegasLimit);

                if (ev.ActiveTake != null)
                {
                    ev.ActiveTake.Offset = Timecode.FromNanos(
                        RetimeMap.VegasOffsetFromSourceDelta(originalOffsetNanos, baseRate));
                }

                _diag.Info("Speed", "Applied FCPXML timeMap using " + (usesVelocity ? "PlaybackRate plus Velocity" : "PlaybackRate") + " (base rate " + baseRate.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + ").");
                if (exceedsVegasLimit)
                {
                    _diag.Warning("Speed", "The retime exceeds VEGAS' supported rate range.", "Review the imported source-frame timing.");
                }
            }
            catch (Exception ex)
            {
                _diag.Warning("Speed", "Failed to apply FCPXML timeMap playback rate: " + ex.Message, "Clip timing was preserved, but playback speed may need manual adjustment.");
            }
        }

        private void AddUnsupportedResolveAdjustmentDiagnostics(XmlElement eltClip)
        {
            if (eltClip == null) return;

            // The descendant search matches a `<caption>` at any depth, and a clip produces at
            // most one message however many captions it contains.
            if (HasUnsupportedResolveClipFeature(eltClip, "caption"))
            {
                _diag.DroppedFeature("Resolve caption", "Resolve/FCPXML <caption> metadata is not imported into VEGAS timeline events.", "Re-create captions or burn them in before Resolve handoff if they must survive import.");
            }
        }

        /// <summary>
        /// A ref-clip is resolved first as a compound clip, then as a plain asset, and otherwise
        /// becomes a muted placeholder. Its duration is parsed up front but only used for the
        /// placeholder.
        /// </summary>
        private Timecode ImportRefClip(XmlElement eltRefClip, Track track, Timecode currentPosition)
        {
            string refId = eltRefClip.GetAttribute("ref");
            if (string.IsNullOrEmpty(refId))
            {
                _diag.Warning("RefClip", "<ref-clip> has no ref attribute; skipped.");
                return currentPosition;
            }

            var durExpr = eltRefClip.GetAttribute("duration");
            var dur = ParseTime(durExpr);

            // Look up as a compound clip first, then as an asset
            var compInfo = _resolver.GetCompoundClip(refId);
            if (compInfo.HasValue)
            {
                var comp = compInfo.Value;
                _diag.Info("RefClip", "Importing compound clip ref='" + refId + "' name='" + comp.Name + "'.");

                if (comp.SequenceElement != null)
                {
                    var eltSpine = comp.SequenceElement["spine"];
                    if (eltSpine != null)
                    {
                        // Expand the nested timeline inline at current position
                        var posAfter = ParseSpine(eltSpine, track.Index, currentPosition);
                        _diag.Info("RefClip", "Compound clip '" + comp.Name + "' expanded " + (posAfter - currentPosition).FrameCount.ToString() + " frames inline.");
                        return posAfter;
                    }
                }

                // A compound without a sequence or spine falls through to the placeholder code
                // below.
                _diag.Warning("RefClip", "Compound clip ref='" + refId + "' has no <sequence>; creating placeholder.");
            }
            else
            {
                // Try as plain asset via clip factory
                var assetInfo = _resolver.GetAsset(refId);
                if (assetInfo.HasValue)
                {
                    _diag.Info("RefClip", "ref-clip ref='" + refId + "' resolved as plain asset; treating as clip.");
                    // Asset refs take the normal clip path, with no pending transition.
                    return ImportClip(eltRefClip, track, currentPosition, null);
                }

                _diag.Warning("RefClip", "No compound clip or asset found for ref='" + refId + "'; creating placeholder.");
            }

            // Create placeholder for unresolved/unsupported ref-clips
            // Use an AudioEvent on audio tracks and a VideoEvent otherwise, to match VEGAS track type
            // requirements; placeholder is muted so it produces no output.
            if (dur.FrameCount > 0)
            {
                TrackEvent placeholder;
                if (!track.IsAudio())
                {
                    placeholder = new VideoEvent(_project, currentPosition, dur, null);
                }
                else
                {
                    placeholder = new AudioEvent(_project, currentPosition, dur, null);
                }
                placeholder.Mute = true;
                placeholder.Name = "[compound] " + refId;
                track.Events.Add(placeholder);

                _diag.Warning("RefClip", "Offline placeholder created for compound clip ref='" + refId + "' at " + currentPosition + " duration=" + dur + ".", "Re-export from the source application with compound clips flattened to restore content.");
                return currentPosition + dur;
            }

            return currentPosition;
        }

        /// <summary>
        /// A gap creates no event; only a positive parsed duration advances the position.
        /// </summary>
        private Timecode ImportGap(XmlElement eltGap, Timecode currentPosition)
        {
            var durExpr = eltGap.GetAttribute("duration");
            var dur = ParseTime(durExpr);
            if (dur.FrameCount > 0)
            {
                _diag.Info("Gap", "Encountered gap of " + dur.FrameCount.ToString() + " frames.");
                return currentPosition + dur;
            }
            return currentPosition;
        }

        /// <summary>
        /// Returns Audio only when an audio item was seen and no video-like item was. An empty
        /// spine, or one holding only transitions, therefore yields Video. A gap counts as audio
        /// when no video has been seen yet and it holds only audio. It counts as video when it
        /// holds any video-like child.
        /// </summary>
        private static MediaType InferSpineTrackType(XmlElement eltSpine)
        {
            bool hasAudio = false;
            bool hasVideo = false;

            foreach (XmlNode child in eltSpine.ChildNodes)
            {
                var elt = child as XmlElement;
                if (elt == null) continue;

                switch (elt.Name)
                {
                    case "audio":
                        hasAudio = true;
                        break;
                    case "video":
                    case "clip":
                    case "asset-clip":
                    case "sync-clip":
                    case "mc-clip":
                    case "audition":
                    case "ref-clip":
                        hasVideo = true;
                        break;
                    case "gap":
                        if (!hasVideo && HasOnlyAudioPayload(elt)) hasAudio = true;
                        else if (HasNonAudioPayload(elt)) hasVideo = true;
                        break;
                }
            }

            return hasAudio && !hasVideo ? MediaType.Audio : MediaType.Video;
        }

        /// <summary>
        /// Returns true only for at least one `&lt;audio&gt;` child and no video-like child.
        /// Children such as `audition`, `transition` or `spine` are ignored by this test.
        /// </summary>
        private static bool HasOnlyAudioPayload(XmlElement elt)
        {
            bool foundAudio = false;
            foreach (XmlNode node in elt.ChildNodes)
            {
                var child = node as XmlElement;
                if (child == null) continue;
                if (child.Name == "audio") foundAudio = true;
                else if (child.Name == "video" || child.Name == "clip" || child.Name == "asset-clip" || child.Name == "ref-clip" || child.Name == "sync-clip" || child.Name == "mc-clip") return false;
            }
            return foundAudio;
        }

        /// <summary>
        /// Unlike the spine-level switch, `audition` is not counted here.
        /// </summary>
        private static bool HasNonAudioPayload(XmlElement elt)
        {
            foreach (XmlNode node in elt.ChildNodes)
            {
                var child = node as XmlElement;
                if (child == null) continue;
                if (child.Name == "video" || child.Name == "clip" || child.Name == "asset-clip" || child.Name == "ref-clip" || child.Name == "sync-clip" || child.Name == "mc-clip") return true;
            }
            return false;
        }

        /// <summary>
        /// Tracks are appended until the index exists, all of the required type and named after
        /// their index. With only "Video 0", EnsureTrack(2, Audio) adds "Audio 1" and "Audio 2" and
        /// returns track 2. A later EnsureTrack(0, Audio) finds a video track, appends "Audio 3",
        /// and caches it under "0:Audio".
        /// </summary>
        private Track EnsureTrack(int trackIndex, MediaType requiredType)
        {
            while (_project.Tracks.Count <= trackIndex)
            {
                Track newTrack = requiredType == MediaType.Audio
                    ? (Track)new AudioTrack(_project.Tracks.Count, "Audio " + _project.Tracks.Count.ToString())
                    : new VideoTrack(_project.Tracks.Count, "Video " + _project.Tracks.Count.ToString());
                _project.Tracks.Add(newTrack);
            }

            var candidate = _project.Tracks[trackIndex];
            // Reuse the existing track only when it already carries the required media type;
            // audio-only spines are not routed onto a video track just because they share a lane number.
            if (requiredType == MediaType.Audio && candidate.IsAudio()) return candidate;
            if (requiredType == MediaType.Video && candidate.IsVideo()) return candidate;

            string replacementKey = trackIndex.ToString() + ":" + requiredType.ToString();
            Track existingReplacement;
            if (_replacementTracks.TryGetValue(replacementKey, out existingReplacement)) return existingReplacement;

            _diag.Warning("Track", "Track " + trackIndex.ToString() + " is type " + candidate.MediaType.ToString() + " but content requires " + requiredType.ToString() + ". Inserting a new track; lane mapping may differ from source.");
            Track replacement = requiredType == MediaType.Audio
                ? (Track)new AudioTrack(_project.Tracks.Count, "Audio " + _project.Tracks.Count.ToString())
                : new VideoTrack(_project.Tracks.Count, "Video " + _project.Tracks.Count.ToString());
            // Substitute tracks are appended at the end, so they take up the next indices. A later
            // request for one of those indices with the other media type gets a substitute of its
            // own.
            _project.Tracks.Add(replacement);
            _replacementTracks[replacementKey] = replacement;
            return replacement;
        }

        private Track EnsureTrack(int trackIndex)
        {
            // Media type is not known from the lane alone. Default to video.
            return EnsureTrack(trackIndex, MediaType.Video);
        }

        /// <summary>
        /// String form of InferSpineTrackType: "Audio" or "Video".
        /// </summary>
        public static string InferSpineTrackTypePublic(XmlElement eltSpine)
        {
            return InferSpineTrackType(eltSpine) == MediaType.Audio ? "Audio" : "Video";
        }

        /// <summary>
        /// True when any direct child is a clip-type element, transition or spine; null or empty
        /// gaps give false. ParseSpine uses this to decide whether to recurse into a gap.
        /// </summary>
        public static bool HasTimelinePayload(XmlElement gapElement)
        {
            if (gapElement == null) return false;
            foreach (XmlNode node in gapElement.ChildNodes)
            {
                var elt = node as XmlElement;
                if (elt == null) continue;
                if (elt.Name == "clip" || elt.Name == "video" || elt.Name == "audio" ||
                    elt.Name == "asset-clip" || elt.Name == "sync-clip" || elt.Name == "mc-clip" ||
                    elt.Name == "audition" || elt.Name == "ref-clip" || elt.Name == "transition" ||
                    elt.Name == "spine")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A missing or non-numeric lane attribute yields 0, because TryParse sets the out value to
        /// 0 when it fails.
        /// </summary>
        private static int ParseLane(XmlElement elt)
        {
            string laneStr = elt.GetAttribute("lane");
            int lane;
            int.TryParse(laneStr, out lane);
            return lane;
        }

        /// <summary>
        /// An element counts as audio either by being named `audio` or by sitting on a negative
        /// lane, whatever its element name.
        /// </summary>
        private static bool IsResolveAudioLaneElement(XmlElement elt)
        {
            if (elt == null) return false;
            if (elt.Name == "audio") return true;
            int lane = ParseLane(elt);
            return lane < 0;
        }

        public static bool IsResolveAudioLaneElementPublic(XmlElement elt)
        {
            return IsResolveAudioLaneElement(elt);
        }

        /// <summary>
        /// Returns the lane's absolute value, so lanes 2 and -2 both give track index 2.
        /// </summary>
        public static int GetTimelineLaneTrackIndexPublic(XmlElement elt)
        {
            int lane = ParseLane(elt);
            return lane == 0 ? 0 : Math.Abs(lane);
        }

        /// <summary>
        /// The search covers all descendants of the clip, not only its direct children.
        /// </summary>
        public static bool HasUnsupportedResolveClipFeature(XmlElement eltClip, string elementName)
        {
            if (eltClip == null || string.IsNullOrEmpty(elementName)) return false;
            return eltClip.SelectSingleNode(".//" + elementName) != null;
        }

        /// <summary>
        /// Accepts "N/Ds" with integer N and a positive integer D, and "Ns" with integer N. For
        /// example, "1001/30000s" becomes about 0.0334 s. Decimal forms such as "1.5s", or anything
        /// else, give 0 frames, which callers treat as no duration.
        /// </summary>
        private Timecode ParseTime(string expr)
        {
            if (string.IsNullOrEmpty(expr)) return ProjectTimecode.FromFrames(_project, 0);
            if (expr == "0s") return ProjectTimecode.FromFrames(_project, 0);
            if (expr.EndsWith("s"))
            {
                string rational = expr.Substring(0, expr.Length - 1);
                var parts = rational.Split('/');
                long num, den;
                if (parts.Length == 2 && long.TryParse(parts[0], out num) && long.TryParse(parts[1], out den) && den > 0)
                {
                    double secs = (double)num / den;
                    return ProjectTimecode.FromSeconds(_project, secs);
                }
                if (parts.Length == 1 && long.TryParse(parts[0], out num))
                {
                    return ProjectTimecode.FromSeconds(_project, (double)num);
                }
            }
            return ProjectTimecode.FromFrames(_project, 0);
        }
    }
}
