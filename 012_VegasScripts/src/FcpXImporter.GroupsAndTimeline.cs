//
// FCP XML IMPORTER
// This version includes extensive error handling and crash protection
//

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using CalsaVel.Vegas;
#pragma warning disable 4014, 219
using VegasScripts.FcpX;
namespace VegasScripts
{
    using VegasScripts.FcpX;

    public partial class FcpXImporter : IImporter
    {
        /// <summary>
        /// Restore an envelope's keyframe points (and per-point curve types)
        /// from serialised metadata. Format:
        ///   serialised      = "<ticks>=<value>;<ticks>=<value>;..."
        ///   serialisedCurves= "<curveName>;<curveName>;..."  -- same count
        /// Skipped silently when the point string is null/empty. Entries that
        /// fail to parse are ignored without throwing so the rest of the
        /// points still restore. Envelopes are created on demand if the track
        /// doesn't already expose one of the requested type.
        /// </summary>
        private void RestoreEnvelopeFromMetadata(Track track, EnvelopeType envType,
            string serialised, CalsaVel.Vegas.Project project,
            string serialisedCurves = null)
        {
            // The empty check comes before the envelope lookup, so an empty point string never
            // creates an envelope.
            if (string.IsNullOrEmpty(serialised)) return;
            Envelope env = track.Envelopes.FindByType(envType);
            if (env == null)
            {
                env = new Envelope(envType);
                track.Envelopes.Add(env);
            }
            // Curve names pair with points by index, counted over all entries including skipped
            // ones, so a malformed point does not shift later curve names onto the wrong points.
            string[] entries = serialised.Split(';');
            string[] curveEntries = string.IsNullOrEmpty(serialisedCurves)
                ? new string[0]
                : serialisedCurves.Split(';');
            for (int i = 0; i < entries.Length; i++)
            {
                string entry = entries[i];
                int eq = entry.IndexOf('=');
                // A negative result means the entry has no '='. Zero means the tick part before it
                // is empty. Both are skipped.
                if (eq < 1) continue;
                long ticks;
                double val;
                if (!long.TryParse(entry.Substring(0, eq), NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks)) continue;
                if (!double.TryParse(entry.Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out val)) continue;
                CalsaVel.Vegas.CurveType parsedCurve = CalsaVel.Vegas.CurveType.Linear;
                // Only points that have a matching curve entry attempt a parse,
                // case-insensitively. Points past the end of the curve list stay Linear.
                if (i < curveEntries.Length)
                {
                    Enum.TryParse<CalsaVel.Vegas.CurveType>(
                        curveEntries[i], true, out parsedCurve);
                }
                // The integer prefix is passed to Timecode.FromNanos as the point's position. For
                // "500=0.25", the point sits at FromNanos(500) with value 0.25.
                var p = new CalsaVel.Vegas.EnvelopePoint(
                    CalsaVel.Vegas.Timecode.FromNanos(ticks), val, parsedCurve);
                env.Points.AddSafe(p);
            }
        }

        /// <summary>
        /// Restore the track-level video properties (CompositeLevel and
        /// CompositeMode) from VegasMode timeline metadata. Absent values
        /// leave the track unchanged.
        /// </summary>
        private void ApplyVideoTrackMetadata(XmlElement elt, VideoTrack videoTrack)
        {
            string levelValue = GetVegasModeMetadataValue(elt, "vegas.track.compositeLevel");
            if (!string.IsNullOrEmpty(levelValue))
            {
                // The current level is passed as SafeParseFloat's fallback argument.
                videoTrack.CompositeLevel = safeXml.SafeParseFloat(levelValue, videoTrack.CompositeLevel, "vegas.track.compositeLevel");
            }

            string modeValue = GetVegasModeMetadataValue(elt, "vegas.track.compositeMode");
            if (!string.IsNullOrEmpty(modeValue))
            {
                try
                {
                    // Enum.Parse here ignores case and also accepts numeric strings. Anything else
                    // throws, which becomes a warning and leaves the mode as it was.
                    videoTrack.CompositeMode = (CompositeMode)Enum.Parse(typeof(CompositeMode), modeValue, true);
                }
                catch (Exception e)
                {
                    diagnostics.AddWarning(
                        FcpXmlLocalizedText.Import("Diagnostic_Import_E41C70AB4A3F", modeValue, e.Message),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_3D4CA903BC5F"));
                }
            }
        }

        /// <summary>
        /// Read a duration-valued VegasMode metadata entry and pass it to the
        /// given setter as a project timecode. Nothing is applied when the
        /// entry is missing.
        /// </summary>
        private void ApplyTimecodeMetadata(CalsaVel.Vegas.Project project, XmlElement elt, string key, Action<CalsaVel.Vegas.Timecode> setter)
        {
            string value = GetVegasModeMetadataValue(elt, key);
            // A missing setter makes the call a no-op even when the metadata exists.
            if (string.IsNullOrEmpty(value) || setter == null) return;
            // The duration string is converted to milliseconds and then turned into a timecode for
            // this project.
            double ms = GetMillisecondsFromFcpDuration(value);
            setter(CalsaVel.Vegas.ProjectTimecode.FromMilliseconds(project, ms));
        }

        /// <summary>
        /// Read a VegasMode &lt;metadata&gt;/&lt;md&gt; value by key from the given element.
        /// </summary>
        private string GetVegasModeMetadataValue(XmlElement elt, string key)
        {
            if (elt == null || string.IsNullOrEmpty(key)) return null;
            // The key is spliced into the XPath predicate between double quotes. Only the first md
            // child of a metadata child with that key is read.
            XmlElement md = safeXml.SafeSelectSingleNode(elt, "metadata/md[@key=\"" + key + "\"]", "VegasMode timeline metadata");
            if (md == null) return null;
            return safeXml.SafeGetAttribute(md, "value", null);
        }


        /// <summary>
        /// Collects events that share a VegasMode event-group id into pendingVegasEventGroups. The
        /// groups themselves are built later in one pass by RestoreVegasModeEventGroups. This does
        /// nothing outside VegasMode or without an id, and adding the same event twice has no
        /// effect.
        /// </summary>
        private void CollectVegasModeEventGroupMember(NewTrackEventInfo eventInfo,
                                                       TrackEvent trackEvent)
        {
            if (context.Mode != FcpXmlCompatibilityMode.VegasMode ||
                eventInfo == null ||
                trackEvent == null)
                return;
            string eventGroupId = TimelineClipAssociation.ReadVegasEventGroupId(eventInfo.elt);
            if (string.IsNullOrWhiteSpace(eventGroupId)) return;
            List<TrackEvent> members;
            if (!pendingVegasEventGroups.TryGetValue(eventGroupId, out members))
            {
                members = new List<TrackEvent>();
                pendingVegasEventGroups.Add(eventGroupId, members);
            }
            if (!members.Contains(trackEvent)) members.Add(trackEvent);
        }

        /// <summary>
        /// The counterpart of the VegasMode collector. It runs only outside VegasMode and keys
        /// members by synchronizedClipIdentity in pendingSynchronizedClipGroups.
        /// </summary>
        private void CollectSynchronizedClipGroupMember(NewTrackEventInfo eventInfo,
                                                        TrackEvent trackEvent)
        {
            if (context.Mode == FcpXmlCompatibilityMode.VegasMode || eventInfo == null ||
                string.IsNullOrEmpty(eventInfo.synchronizedClipIdentity) || trackEvent == null)
                return;
            List<TrackEvent> members;
            if (!pendingSynchronizedClipGroups.TryGetValue(eventInfo.synchronizedClipIdentity,
                                                          out members))
            {
                members = new List<TrackEvent>();
                pendingSynchronizedClipGroups.Add(eventInfo.synchronizedClipIdentity, members);
            }
            if (!members.Contains(trackEvent)) members.Add(trackEvent);
        }

        /// <summary>
        /// Each pending identity gets one group attempt. CreateEventGroup refuses fewer than two
        /// members without a diagnostic, so single-member identities disappear silently. Clearing
        /// afterwards makes a repeated call a no-op.
        /// </summary>
        private void RestoreSynchronizedClipGroups(CalsaVel.Vegas.Project project)
        {
            foreach (KeyValuePair<string, List<TrackEvent>> pending in pendingSynchronizedClipGroups)
                CreateEventGroup(project, pending.Value, "synchronized FCPXML clip '" +
                                 pending.Key + "'");
            pendingSynchronizedClipGroups.Clear();
        }

        private bool CreateEventGroup(CalsaVel.Vegas.Project project,
                                      IEnumerable<TrackEvent> candidateMembers,
                                      string relationshipDescription)
        {
            // Null and duplicate references are dropped before counting. With fewer than two
            // distinct events, no group is made and false is returned without a diagnostic.
            List<TrackEvent> members = candidateMembers == null ? new List<TrackEvent>() :
                candidateMembers.Where(member => member != null).Distinct().ToList();
            if (members.Count < 2) return false;
            // Never move an event from one VEGAS group into another. A missing
            // exact member or an unexpected existing group is safer than
            // silently changing unrelated user grouping state.
            if (members.Any(member => member.IsGrouped))
            {
                diagnostics.AddWarning("Could not restore " + relationshipDescription + " because one or more events already belong to another group.",
                                       "VEGAS EventGroup restoration",
                                       "The existing group membership was left unchanged to avoid group contamination.");
                return false;
            }
            TrackEventGroup group = null;
            try
            {
                // The group is registered with the project before members are added. The catch
                // removes it again, so a failure does not leave a half-built group in
                // project.Groups.
                group = new TrackEventGroup(project);
                project.Groups.Add(group);
                foreach (TrackEvent member in members)
                    group.Add(member);
                return true;
            }
            catch (Exception ex)
            {
                if (group != null)
                    project.Groups.Remove(group);
                diagnostics.AddWarning("Could not restore " + relationshipDescription + ": " + ex.Message,
                                       "VEGAS EventGroup restoration",
                                       "The successfully imported events remain available on the timeline.");
                return false;
            }
        }

        /// <summary>
        /// Outside VegasMode the pending entries are discarded unused. Unlike a direct
        /// CreateEventGroup call, a group with fewer than two members gets an info message here,
        /// and a success message reports how many members were grouped.
        /// </summary>
        private void RestoreVegasModeEventGroups(CalsaVel.Vegas.Project project)
        {
            if (context.Mode != FcpXmlCompatibilityMode.VegasMode)
            {
                pendingVegasEventGroups.Clear();
                return;
            }
            foreach (KeyValuePair<string, List<TrackEvent>> pending in pendingVegasEventGroups)
            {
                List<TrackEvent> members = pending.Value
                    .Where(member => member != null).Distinct().ToList();
                if (members.Count < 2)
                {
                    diagnostics.AddInfo("VEGAS EventGroup '" + pending.Key +
                                       "' was not restored because fewer than two members imported successfully.");
                    continue;
                }
                if (CreateEventGroup(project, members, "VEGAS EventGroup '" + pending.Key + "'"))
                    diagnostics.AddInfo("Restored VEGAS EventGroup '" + pending.Key + "' with " + members.Count + " exact member(s).");
            }
            pendingVegasEventGroups.Clear();
        }

        /// <summary>
        /// Builds a .veg path next to the input file from the nested project name, or "tmp", plus
        /// the first numeric suffix not already on disk. The suffix is always present: name "Scene"
        /// tries Scene0.veg, then Scene1.veg, and so on.
        /// </summary>
        private string ChooseNestedProjectFileName(string nestedProjectName)
        {
            string sourceDirectory = Path.GetDirectoryName(inputFileName) + @"\";
            string result = sourceDirectory + (nestedProjectName ?? "tmp");
            int suffix = 0;
            while (File.Exists(result + suffix.ToString() + ".veg"))
                suffix++;
            return result + suffix.ToString() + ".veg";
        }

        private void ApplyNestedProjectSettings(CalsaVel.Vegas.Project nestProject, XmlElement eltSequenceMainSpine)
        {
            // The object cast compares by reference, so any overloaded equality on Project is
            // bypassed.
            if ((object)nestProject == null || eltSequenceMainSpine == null) return;
            XmlElement sequence = eltSequenceMainSpine;
            // Accepts the sequence element itself or a direct child such as its spine, climbing at
            // most one level.
            if (sequence.Name != "sequence") sequence = sequence.ParentNode as XmlElement;
            if (sequence == null || sequence.Name != "sequence") return;

            string formatId = sequence.GetAttribute("format");
            if (string.IsNullOrEmpty(formatId)) return;

            // The format id is taken from the sequence's format attribute and looked up among
            // resources/format elements.
            XmlElement eltFormat = (XmlElement)sequence.OwnerDocument.SelectSingleNode(
                "//resources/format[@id='" + formatId + "']");
            if (eltFormat == null) return;

            // Each setting is applied only when present and valid, so a partial format still
            // applies what it can. One catch covers all three settings, so an exception keeps
            // whatever was already set before it.
            try
            {
                // frame rate
                string frameDuration = eltFormat.GetAttribute("frameDuration");
                if (!string.IsNullOrEmpty(frameDuration))
                {
                    float fps = FcpXCommon.GetFrameRate(frameDuration);
                    // Only a positive frame rate from FcpXCommon.GetFrameRate replaces the
                    // project's rate.
                    if (fps > 0) nestProject.Video.FrameRate = fps;
                }

                // resolution
                string width = eltFormat.GetAttribute("width");
                string height = eltFormat.GetAttribute("height");
                int w, h;
                if (!string.IsNullOrEmpty(width) && !string.IsNullOrEmpty(height)
                    && int.TryParse(width, out w) && int.TryParse(height, out h)
                    && w > 0 && h > 0)
                {
                    nestProject.Video.Width = w;
                    nestProject.Video.Height = h;
                }

                // audio sample rate  (e.g. "48k", "48.0k", "44.1k" → "48000", "48000", "44100")
                string audioRate = sequence.GetAttribute("audioRate");
                if (!string.IsNullOrEmpty(audioRate))
                {
                    // Only trailing k or K is stripped, and the rest is read as kHz. "48k" gives
                    // 48 × 1000 = 48000. A result outside 8000–192000, such as "4k" giving 4000,
                    // leaves the project rate unchanged.
                    string digits = audioRate.TrimEnd('k', 'K').Trim();
                    double kHz;
                    if (double.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out kHz))
                    {
                        int sampleRate = (int)(kHz * 1000);
                        // clamp to the 8kHz–192kHz range
                        if (sampleRate >= 8000 && sampleRate <= 192000)
                            nestProject.Audio.SampleRate = (uint)sampleRate;
                    }
                }

                diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_DCC7D9A38B66", formatId),
                    FcpXmlLocalizedText.Import("Diagnostic_Import_AC7D0257041A"));
            }
            catch (Exception ex)
            {
                diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_28EAD8882629", formatId, ex.Message),
                    FcpXmlLocalizedText.Import("Diagnostic_Import_AC7D0257041A"));
            }
        }

        /// <summary>
        /// Handles lanes in list order. Each lane that has events becomes a block: companion audio
        /// tracks are created at the index the video track is meant to take, the video track is
        /// added, events are imported, companions left empty are pruned, VegasMode track effects
        /// and properties are restored, and finally the track is removed if it holds no events.
        /// tracksCreated rises and falls with every add and remove, so it counts the tracks that
        /// remain.
        /// </summary>
        private void ImportTimeline(Vegas vegas, CalsaVel.Vegas.Project project, List<NewTrackInfo> tracks, XmlElement eltSequenceMainSpine) 
        {
            foreach (var trackInfo in tracks)
            {
                // Skip completely empty tracks — can happen when FCPXML audio lanes
                // (negative lane numbers) had no timeline elements and thus no media.
                if (trackInfo.events.Count == 0) continue;

                Track track = null;
                // Captured before anything in this block is added, so this is the end of the track
                // list as it stands now.
                int blockInsertionIndex = project.Tracks.Count;
                try
                {
                    track = GetTrack(project, trackInfo, blockInsertionIndex);
                }
                catch (Exception ex)
                {
                    // A lane whose track cannot be built is reported and skipped, and none of its
                    // events are imported.
                    diagnostics.AddError(FcpXmlLocalizedText.Import("Diagnostic_Import_E176FFBCE0A2"), 
                        FcpXmlLocalizedText.Import("Diagnostic_Import_01234FA94CDA"), 
                        ex, DiagnosticCode.UnknownError);
                    continue;
                }

                if (track == null) 
                {
                    diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_3FC7F15F98C0"));
                    continue;
                }

                bool isVideoTrack = (track.MediaType == MediaType.Video);

                // Create the AudioTracks a video lane's logical audio needs
                // BEFORE adding the primary track, at the block's insertion
                // index, so the block stays together in the project's tracks.
                List<Track> plannedCompanionTracks = null;
                if (isVideoTrack)
                    plannedCompanionTracks = CreatePlannedCompanionTracks(project, trackInfo, blockInsertionIndex);

                project.Tracks.Add(track);
                this.tracksCreated++;

                if (plannedCompanionTracks != null && plannedCompanionTracks.Count > 0)
                {
                    // Maps the video track to its companions by position.
                    // ImportSingleTimelineEvent reads this list and extends it when an event needs
                    // more companions than were planned.
                    derivedCompanionTracks[track] = plannedCompanionTracks;
                    diagnostics.AddInfo("FCPXML track block created: video track " + track.Index +
                                        ", audio companion tracks " + string.Join<int>(", ",
                                            plannedCompanionTracks.Select(t => t.Index)) + ".");
                }

                // Add events
                for (int eventIndex = 0; eventIndex < trackInfo.events.Count; eventIndex++)
                {
                    var eventInfo = trackInfo.events[eventIndex];
                    // Built from the absolute lane index and the event's position in that lane.
                    // The third event on lane -2 gets vegas.pancrop.t2e2.
                    eventInfo.legacyPanCropKey = string.Format("vegas.pancrop.t{0}e{1}", Math.Abs(trackInfo.trackIndex), eventIndex);
                    try
                    {
                        ImportSingleTimelineEvent(vegas, project, track, isVideoTrack, eventInfo, eltSequenceMainSpine);
                    }
                    catch (Exception ex)
                    {
                        string eventName = safeXml.SafeGetAttribute(eventInfo.elt, "name", "unnamed");
                        diagnostics.AddError(FcpXmlLocalizedText.Import("Diagnostic_Import_076182AB71CA", eventName), 
                            FcpXmlLocalizedText.Import("Diagnostic_Import_6A92825438FA"), 
                            ex, DiagnosticCode.UnknownError);
                        // A failed event is counted both as a skipped clip and as a skipped
                        // timeline event, and the remaining events on the lane still import.
                        skippedClipsCount++;
                        this.timelineEventsSkipped++;
                    }
                }

                // Prune derived companions that ended empty so no silent
                // placeholder tracks remain on the timeline.
                List<Track> derived;
                if (derivedCompanionTracks.TryGetValue(track, out derived))
                {
                    // Iterating backwards keeps RemoveAt from shifting entries that have not been
                    // visited yet.
                    for (int ci = derived.Count - 1; ci >= 0; ci--)
                    {
                        Track companion = derived[ci];
                        if (companion.Events.Count == 0)
                        {
                            project.Tracks.Remove(companion);
                            derived.RemoveAt(ci);
                            tracksCreated--;
                        }
                    }
                    if (derived.Count == 0)
                        derivedCompanionTracks.Remove(track);
                }

                // Restore effect track effects by bundle index (VegasMode only).
                // Must run while track is still in project.Tracks, before empty-track removal.
                if (context.Mode == FcpXmlCompatibilityMode.VegasMode && this.eltSequence != null)
                {
                    try
                    {
                        VegasScripts.Import.FcpX.TrackEffectImporter trackFxImporter =
                            new VegasScripts.Import.FcpX.TrackEffectImporter(context, safeXml, diagnostics, vegas);
                        trackFxImporter.ImportTrackEffects(this.eltSequence, track, trackInfo.trackIndex);
                    }
                    catch (Exception bundleEx)
                    {
                        diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_AF3E440EF620", track.Index, bundleEx.Message),
                            FcpXmlLocalizedText.Import("Diagnostic_Import_A18203E25FE3"));
                    }
                }

                // VegasMode track properties
                if (context.Mode == FcpXmlCompatibilityMode.VegasMode && this.eltSequence != null)
                {
                    try
                    {
                        RestoreVegasModeTrackProperties(this.eltSequence, track, trackInfo.trackIndex);
                    }
                    catch (Exception trackPropEx)
                    {
                        diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_5AA6D4E2F60B", track.Index, trackPropEx.Message),
                            FcpXmlLocalizedText.Import("Diagnostic_Import_C6F0DAFFC3B0"));
                    }
                }

                // Check if empty
                if (track.Events.Count == 0)
                {
                    diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_E66FF95EF6BE", track.Index));
                    project.Tracks.Remove(track);
                    // The removed track was counted when it was added, so the counter is lowered
                    // to match.
                    this.tracksCreated--;
                    continue;
                }
            }
        }

        /// <summary>
        /// Create every VEGAS AudioTrack a video lane requires, before the
        /// primary video track is added and before any audio is imported.
        /// The count is the largest companion count any event on the lane
        /// needs (implicit native audio plus explicit linked audio).
        ///
        /// Returns the created tracks indexed by companion position, or null
        /// when the lane needs no companion.
        /// </summary>
        private List<Track> CreatePlannedCompanionTracks(CalsaVel.Vegas.Project project,
                                                          NewTrackInfo trackInfo,
                                                          int blockInsertionIndex)
        {
            // Plans for the largest companion count any single event on the lane needs. Compound
            // clips, which have non-null tracks, are not counted here. If an event turns out to
            // need more companions than planned, ImportSingleTimelineEvent adds them on demand.
            int lanePlanAudioLines = 0;
            foreach (NewTrackEventInfo eventInfo in trackInfo.events)
            {
                int explicitAudioLines = eventInfo.linkedAudioElements.Count;
                bool implicitVisualAudioLine = false;
                // Uses the same element-name and mode test as ImportSingleTimelineEvent, so the
                // plan and the per-event decision agree for ordinary clips.
                if (eventInfo.tracks == null &&
                    (eventInfo.elt.Name == "ref-clip" ||
                     (context.Mode != FcpXmlCompatibilityMode.VegasMode &&
                      (eventInfo.elt.Name == "video" || eventInfo.elt.Name == "asset-clip"))))
                {
                    string planMediaId = GetTimelineMediaReference(eventInfo.elt);
                    MediaInfo planMediaInfo;
                    // A reference missing from idToMediaMap, or mapped to null media, counts as
                    // having no implicit audio when planning.
                    if (planMediaId != null && idToMediaMap.TryGetValue(planMediaId, out planMediaInfo)
                        && planMediaInfo != null && planMediaInfo.media != null)
                        implicitVisualAudioLine = ShouldCreateImplicitCompanion(eventInfo,
                                                                               planMediaInfo.media);
                }
                lanePlanAudioLines = Math.Max(
                    lanePlanAudioLines,
                    AudioTopology.GetAudioCompanionCount(implicitVisualAudioLine,
                                                        explicitAudioLines));
            }
            // Audio (or non-video) lanes need no companion at all.
            if (lanePlanAudioLines == 0) return null;

            // Tracks are created in the order GetCompanionTrackCreationOrder yields but stored by
            // position, so the returned list is in companion-position order whatever the creation
            // order. Each one is constructed with blockInsertionIndex.
            var byPosition = new Track[lanePlanAudioLines];
            foreach (int position in AudioTopology.GetCompanionTrackCreationOrder(
                         lanePlanAudioLines))
            {
                Track companion = new AudioTrack(project, blockInsertionIndex, null);
                project.Tracks.Add(companion);
                byPosition[position] = companion;
                tracksCreated++;
            }
            return new List<Track>(byPosition);
        }

        /// <summary>
        /// Resolves media for a single event, creates the primary event, then any audio companions,
        /// then groups them. Media comes from a generated nested project for compound clips, from
        /// an effect generator or placeholder for references missing from idToMediaMap, and from
        /// the map otherwise. If no media can be obtained, the method returns early and records the
        /// skip.
        /// </summary>
        private void ImportSingleTimelineEvent(Vegas vegas, CalsaVel.Vegas.Project project, Track track, bool trackIsVideo, NewTrackEventInfo eventInfo, XmlElement eltSequenceMainSpine)
        {
            bool createCompanions = false;
            // CreateImplicitCompanion records whether an ordinary video-asset block's
            // native audio is materially available.
            bool createImplicitCompanion = false;
            Media media = null;

            if (eventInfo.tracks != null)
            {
                media = CreateNestedProjectForCompoundClip(vegas, project, track, eventInfo, eltSequenceMainSpine);
                if (media == null)
                {
                    diagnostics.AddError(FcpXmlLocalizedText.Import("Diagnostic_Import_14748D79138F"), FcpXmlLocalizedText.Import("Diagnostic_Import_DCC4F7526E6D"),
                        null, DiagnosticCode.UnknownError);
                    return;
                }

                // For a compound clip, companions are created only when the nested media has both
                // video and audio. The linked audio elements are then counted too, when the
                // companion count is worked out.
                createImplicitCompanion = media.HasVideo() && media.HasAudio();
                createCompanions = createImplicitCompanion;

                // Re-fetch track in case it changed
                track = project.Tracks[track.Index];
            }
            else
            {
                // Regular media clip
                string mediaRef = GetTimelineMediaReference(eventInfo.elt);
                if (mediaRef == null)
                {
                    string name = safeXml.SafeGetAttribute(eventInfo.elt, "name", eventInfo.elt.Name);
                    diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_B06DBDD0AC7D", name), 
                        FcpXmlLocalizedText.Import("Diagnostic_Import_CBF9A168AC5A"), 
                        FcpXmlLocalizedText.Import("Diagnostic_Import_B646DF0B04C6"), DiagnosticCode.FeatureNotSupported);
                    // A clip without a media reference is counted only in timelineEventsSkipped,
                    // not in skippedClipsCount.
                    timelineEventsSkipped++;
                    return;
                }

                if (!idToMediaMap.ContainsKey(mediaRef))
                {
                    // Check if it's an effect / generator / transition resource.
                    // If the synthesized placeholder cannot be created, the clip has no
                    // loadable media and must be counted as a failed clip, not a success.
                    var fxMedia = TryImportEffectResourceAsGenerator(project, mediaRef, eventInfo.elt, vegas);
                    if (fxMedia != null)
                    {
                        media = fxMedia;
                    }
                    else
                    {
                        media = CreatePlaceholderMedia(project, mediaRef); if (media == null)
                        {
                            diagnostics.AddError(
                                FcpXmlLocalizedText.Import("Diagnostic_Import_E3A5AC5F0392", mediaRef),
                                FcpXmlLocalizedText.Import("Diagnostic_Import_B382B16EB8AF"),
                                null, DiagnosticCode.MediaNotFound);
                            skippedClipsCount++;
                            timelineEventsSkipped++;
                            return;
                        }
                    }
                }
                else
                {
                    var info = idToMediaMap[mediaRef];
                    // Media already in the pool needs no resolution. media stays null here and is
                    // filled by the fallback after this block.
                    if (!project.MediaPool.Contains(info.media))
                    {
                        if (info.isOfflinePlaceholder)
                        {
                            // Offline media preserved at original path — reuse existing placeholder
                            media = info.media;
                        }
                        else if (info.isGeneratedMedia)
                        {
                            // Generated nested project — look it up in the pool; if it is
                            // missing, warn and fall back to the recorded media.
                            Media foundInPool = null;
                            if (!string.IsNullOrEmpty(info.mediaPath))
                            {
                                // The generated project is looked up in the pool by its recorded
                                // path. On a hit, the map entry is updated so later events with
                                // the same reference reuse it.
                                foundInPool = project.MediaPool.Find(info.mediaPath);
                            }
                            if (foundInPool != null)
                            {
                                media = foundInPool;
                                info.media = foundInPool;
                                diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_4CD99CA6C55B", mediaRef), 
                                    null, null, DiagnosticCode.Success);
                            }
                            else
                            {
                                diagnostics.AddWarning(
                                    FcpXmlLocalizedText.Import("Diagnostic_Import_5840716AF749", mediaRef),
                                    FcpXmlLocalizedText.Import("Diagnostic_Import_8B6AEBBA59CD"),
                                    FcpXmlLocalizedText.Import("Diagnostic_Import_7F54178684D9"), DiagnosticCode.Success);
                                media = info.media;
                            }
                        }
                        else
                        {
                            // Try to add real media
                            try
                            {
                                // On success only info.media is updated. media itself is filled by
                                // the fallback below, and later events with this reference find
                                // the media already in the pool.
                                info.media = project.MediaPool.AddMedia(info.mediaPath);
                            }
                            catch (Exception mediaEx)
                            {
                                diagnostics.AddError(FcpXmlLocalizedText.Import("Diagnostic_Import_B41BFAEC8394", info.mediaPath), 
                                    FcpXmlLocalizedText.Import("Diagnostic_Import_FE0FFCF42F10"), 
                                    mediaEx, DiagnosticCode.UnknownError);
                                // A path that cannot be added falls back to a placeholder. Only a
                                // failed placeholder drops the clip.
                                media = CreatePlaceholderMedia(project, mediaRef); if (media == null)
                                {
                                    diagnostics.AddError(
                                        FcpXmlLocalizedText.Import("Diagnostic_Import_0E63E0A3F09B", mediaRef),
                                        FcpXmlLocalizedText.Import("Diagnostic_Import_B382B16EB8AF"),
                                        null, DiagnosticCode.MediaNotFound);
                                    skippedClipsCount++;
                                    timelineEventsSkipped++;
                                    return;
                                }
                            }
                        }
                    }
                    if (media == null) media = info.media;

                }

                // Ordinary clips decide on companions only on video tracks. In VegasMode only
                // ref-clip elements qualify, so video and asset-clip events there get no
                // companions from this path.
                if (trackIsVideo)
                {
                    // Detect whether we either already have explicit audio linked, or need to implicitly create it
                    if (eventInfo.elt.Name == "ref-clip" || 
                        (context.Mode != FcpXmlCompatibilityMode.VegasMode && (eventInfo.elt.Name == "video" || eventInfo.elt.Name == "asset-clip")))
                    {
                        // Classify the currently available media to decide
                        // whether an implicit audio companion is needed.
                        createImplicitCompanion = ShouldCreateImplicitCompanion(eventInfo, media);
                        createCompanions = createImplicitCompanion ||
                                           eventInfo.linkedAudioElements.Count > 0;
                    }
                }
            }

            // Create event
            TrackEvent newEvent = CreateTrackEvent(project, eventInfo, track, media, eltSequenceMainSpine, 0L);
            // Incremented as soon as the primary event exists, whether or not any companions
            // succeed later.
            this.timelineClipsImported++;

            // For ref-clip nested projects: import all connected clips from secondary
            // storylines in the nested sequence's spine onto the timeline.
            if (eventInfo.elt.Name == "ref-clip")
            {
                TryImportRefClipSecondaryStoryline(project, eventInfo, eltSequenceMainSpine);
            }

            // Video implies audio — create companion audio tracks if needed.
            if (createCompanions)
            {
                // An implicit companion, when present, takes position 0, and linked audio elements
                // follow in order. With an implicit companion and two linked elements, positions
                // 0, 1 and 2 take the native audio, linked element 0 and linked element 1.
                int audibleCompanionCount = AudioTopology.GetAudioCompanionCount(
                    createImplicitCompanion, eventInfo.linkedAudioElements.Count);
                var linkedEvents = new List<TrackEvent> { newEvent };

                for (int i = 0; i < audibleCompanionCount; i++)
                {
                    Track targetTrack;
                    if (trackIsVideo)
                    {
                        List<Track> derived;
                        if (!derivedCompanionTracks.TryGetValue(track, out derived))
                        {
                            derived = new List<Track>();
                            derivedCompanionTracks[track] = derived;
                        }
                        // Planned companions are reused by position. New tracks are appended only
                        // when this event needs more than exist, each inserted at
                        // GetCompanionTrackInsertionIndex for the video track's current index.
                        while (derived.Count <= i)
                        {
                            Track companion = new AudioTrack(project,
                                AudioTopology.GetCompanionTrackInsertionIndex(track.Index), null);
                            project.Tracks.Add(companion);
                            derived.Add(companion);
                            this.tracksCreated++;
                        }
                        targetTrack = derived[i];
                    }
                    else
                        targetTrack = project.AddVideoTrack();

                    try
                    {
                        bool implicitCompanion = createImplicitCompanion && i == 0;
                        // Shifts the position back past the implicit slot: with an implicit
                        // companion, i = 2 reads linked element 1.
                        int explicitIndex = i - (createImplicitCompanion ? 1 : 0);
                        // Create tracking info for audio companion
                        var audioInfo = implicitCompanion
                            ? CreateImplicitAudioCompanionInfo(eventInfo)
                            : new NewTrackEventInfo(eventInfo.linkedAudioElements[explicitIndex], eventInfo);

                        // Explicit linked audio receives the primary event's start in nanoseconds
                        // as the last argument. The implicit companion receives 0, as the primary
                        // event did.
                        var companionEvent = CreateTrackEvent(
                            project, audioInfo, targetTrack, media, eltSequenceMainSpine,
                            implicitCompanion ? 0L : newEvent.Start.Nanos);
                        linkedEvents.Add(companionEvent);
                    }
                    catch (Exception audioEx)
                    {
                        // A companion track left empty by this failure is removed and untracked. A
                        // track that already holds other events is kept.
                        if (targetTrack.Events.Count == 0)
                        {
                            List<Track> tracked;
                            if (derivedCompanionTracks.TryGetValue(track, out tracked))
                            {
                                tracked.Remove(targetTrack);
                                if (tracked.Count == 0)
                                    derivedCompanionTracks.Remove(track);
                            }
                            project.Tracks.Remove(targetTrack);
                            this.tracksCreated--;
                        }
                        diagnostics.AddWarning("An audio component for clip '" + safeXml.SafeGetAttribute(eventInfo.elt, "name", "unnamed") +
                                               "' could not be created: " + audioEx.Message,
                                               "FCPXML clip component import",
                                               "The remaining successfully imported components keep their structural association.");
                    }
                }

                // Link the clip's components as one group unless the clip
                // carries a synchronized clip identity.
                if (string.IsNullOrEmpty(eventInfo.synchronizedClipIdentity))
                {
                    // linkedEvents always contains the primary event, so a group forms only if at
                    // least one companion event was created.
                    CreateEventGroup(project, linkedEvents, "logical FCPXML timeline clip");
                }
            }
        }

        private NewTrackEventInfo CreateImplicitAudioCompanionInfo(NewTrackEventInfo eventInfo)
        {
            // Video shares a logical timeline slot with its native audio. When
            // the element carries native audio offsets, hand the importer a copy
            // that uses them as the audio range.
            if (eventInfo == null || eventInfo.elt == null ||
                !eventInfo.elt.HasAttribute("audioStart") ||
                !eventInfo.elt.HasAttribute("audioDuration"))
                return eventInfo;

            // A deep clone is edited so the original element still carries the video range for the
            // primary event. start="10s" with audioStart="9s" and audioDuration="5s" gives a clone
            // with start 9s and duration 5s. The new info keeps the original's parent.
            XmlElement nativeAudio = (XmlElement)eventInfo.elt.CloneNode(true);
            nativeAudio.SetAttribute("start", eventInfo.elt.GetAttribute("audioStart"));
            nativeAudio.SetAttribute("duration", eventInfo.elt.GetAttribute("audioDuration"));
            return new NewTrackEventInfo(nativeAudio, eventInfo.parent);
        }
    }
}
