/*
 * Builds an xmeml version 5 document from an editing project and writes it to one output file. The
 * constructor lays down the project, its children element and a detached sequence holding rate,
 * start timecode and video format. Callers then feed bins and media items through AddBin and
 * AddMediaItem, timeline events through AddSequenceItem, and markers and regions through
 * AddSequenceMarker and AddSequenceRegion; Export attaches the sequence and saves. Each timeline
 * event becomes one clip item per output track, one for video and one per audio channel, with fade
 * transition items, links and filters around it. The shared state is the XmlDocument, the map of
 * output tracks with the events placed on them, and the list of file ids already described in
 * full. Many settings that are not carried into the output are reported through the log callback.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml;
using System.Text;
using System.Security.Policy;
using CalsaVel.Vegas;
using ProjectInterchange.Resources.Fcp7Export;

namespace VegasScripts
{
    /// <summary>
    /// One instance accumulates one document: everything added between construction and Export ends
    /// up in the outputFile given to the constructor.
    /// </summary>
    public class Fcp7Exporter : IExporter
    {
        /// <summary>
        /// Every element is created through this document, so helpers can build detached nodes and
        /// insert them anywhere in the tree later.
        /// </summary>
        XmlDocument doc;
        XmlElement root;
        /// <summary>
        /// The project's top-level children element; bins and master clips hang here, and Export
        /// appends the sequence last so it follows all of them.
        /// </summary>
        XmlElement eltChildren;
        /// <summary>
        /// Built in the constructor but attached only by Export, so tracks, markers and regions can
        /// be added to it at any time before that.
        /// </summary>
        XmlElement eltSequence;
        /// <summary>
        /// Sequence media containers; AddSequenceItem creates output track elements under the video
        /// or audio one, and trackCompatibleWithEvent reads the container name back to tell a
        /// track's kind.
        /// </summary>
        XmlElement eltSeqMedia;
        XmlElement eltSeqMediaVideo;
        XmlElement eltSeqMediaAudio;
        /// <summary>
        /// Fallback rate for audio streams, which carry no frame rate here, and for media without a
        /// video stream.
        /// </summary>
        double projectFrameRate;
        /// <summary>
        /// Output tracks keyed by an integer slot that starts at the host track index and grows as
        /// extra channels or overlapping events need more tracks. Video and audio share one key
        /// space, so a video track at a key pushes an audio event to the next free key.
        /// </summary>
        Dictionary<int, TrackInfo> tracks = new Dictionary<int, TrackInfo>();
        /// <summary>
        /// Ids (file name without extension) already described in full by ExportFile; later streams
        /// of the same file get a file element carrying only the id.
        /// </summary>
        List<string> exportedFiles = new List<string>();
        /// <summary>
        /// Sequence start timecode, fixed at one hour by the constructor and written into the
        /// sequence's timecode element.
        /// </summary>
        Timecode sequenceStartTimecode;
        /// <summary>
        /// Receives every warning about settings that are not exported; it is invoked without a
        /// null check, and the same callback is handed to EnvelopeRemap.
        /// </summary>
        private LogCallback log;
        private readonly string outputFile;

        /// <summary>
        /// Attaches the sequence as the last child of the project's children, after every bin and
        /// clip, then writes the whole document as tab-indented UTF-8. Call it after all Add calls;
        /// anything added later is not in the written file.
        /// </summary>
        public void Export()
        {
            eltChildren.AppendChild(eltSequence);

            // An XmlTextWriter opened on a path creates the file, or truncates it if it already
            // exists.
            XmlTextWriter textWriter = new XmlTextWriter(outputFile, System.Text.Encoding.UTF8);
            textWriter.Formatting = Formatting.Indented;
            textWriter.Indentation = 1;
            textWriter.IndentChar = '\t';
            // WriteTo serialises the declaration and the xmeml root in document order; Close then
            // flushes and releases the file.
            doc.WriteTo(textWriter);
            textWriter.Close();
        }

        /// <summary>
        /// Pairs one output track element with the host events placed on it, so AddSequenceItem can
        /// test a candidate event for overlap before reusing the track.
        /// </summary>
        class TrackInfo
        {
            public readonly XmlElement eltTrack;
            List<TrackEvent> events = new List<TrackEvent>();

            public TrackInfo(XmlElement eltTrack)
            {
                this.eltTrack = eltTrack;
            }

            /// <summary>
            /// Time ranges are compared first; an overlapping registered event then blocks the
            /// candidate only if it comes from a different host track or is the candidate itself.
            /// Overlapping events from the same host track share the output track. Counting the
            /// event itself as an overlap keeps a second channel of one event from landing on the
            /// slot already holding its first channel.
            /// </summary>
            public bool EventOverlaps(TrackEvent trackEvent)
            {
                foreach (TrackEvent e in events)
                {
                    // Ranges are half-open: an event starting exactly where another ends does not
                    // collide. Example: e spans frames 100 to 200 and the candidate starts at 200,
                    // so e is skipped.
                    if (trackEvent.Start >= e.End || trackEvent.End <= e.Start)
                        continue;

                    // Events can overlap in the same track, if they can't, just exit      
                    if (trackEvent.Track != e.Track || trackEvent == e)
                        return true;
                }

                // Reached when no registered event blocks the candidate, which includes a track
                // with no events yet.
                return false;
            }

            /// <summary>
            /// Registers without any check; callers test EventOverlaps and the track kind first.
            /// </summary>
            public void AddEvent(TrackEvent trackEvent)
            {
                events.Add(trackEvent);
            }
        }

        /// <summary>
        /// Builds the document skeleton in a fixed order: declaration, xmeml root with version 5,
        /// project name, the project's children element, then the detached sequence with its
        /// header, video format and empty video and audio containers. The vegas handle and the two
        /// undo actions are not used by this constructor.
        /// </summary>
        public Fcp7Exporter(string outputFile, Vegas vegas, Project project, LogCallback log, Action createUndoBlock, Action disposeUndoBlock)
        {

            this.outputFile = outputFile;
            this.log = log;

            // Parsed with the project so the timecode follows its settings; the result is written
            // by ExportStartTC below.
            sequenceStartTimecode = ProjectTimecode.FromString(project, "01:00:00;00");

            EnvelopeRemap.SetLogCallback(this.log);

            doc = new XmlDocument();
            // The declaration is added as a processing instruction, so it is emitted as the first
            // node, ahead of the xmeml root.
            XmlProcessingInstruction procCode = doc.CreateProcessingInstruction("xml", "version=\"1.0\"");
            doc.AppendChild(procCode);
            root = doc.CreateElement("xmeml");
            root.SetAttribute("version", "5");
            doc.AppendChild(root);

            // An empty title falls back to fixed default names; a non-empty title names both the
            // project and the sequence.
            string projectName = (project.Summary.Title.Length == 0) ? "Untitled Project 1" : project.Summary.Title;
            string sequenceName = (project.Summary.Title.Length == 0) ? "Sequence 1" : project.Summary.Title;

            XmlElement eltProject = XmlHelper.AddChild(root, "project");
            XmlHelper.ChildString(eltProject, "name", projectName);

            eltChildren = XmlHelper.AddChild(eltProject, "children");

            eltSequence = doc.CreateElement("sequence");
            // The sequence name doubles as its id attribute.
            eltSequence.SetAttribute("id", sequenceName);
            XmlHelper.ChildString(eltSequence, "updatebehavior", "add");
            XmlHelper.ChildString(eltSequence, "name", sequenceName);
            // Duration is the project length in frames.
            XmlHelper.ChildString(eltSequence, "duration", project.Length.FrameCount.ToString());

            // Rate and start timecode both use the project's video frame rate with the Normal
            // child order.
            ExportFrameRate(eltSequence, project.Video.FrameRate, frameRatePropertyOrder.Normal);
            ExportStartTC(eltSequence, project.Video.FrameRate, sequenceStartTimecode, frameRatePropertyOrder.Normal);
            // -1 for in and out marks the sequence as having no in or out point.
            XmlHelper.ChildString(eltSequence, "in", "-1");
            XmlHelper.ChildString(eltSequence, "out", "-1");

            eltSeqMedia = XmlHelper.AddChild(eltSequence, "media");
            eltSeqMediaVideo = XmlHelper.AddChild(eltSeqMedia, "video");
            // Also writes a codec when the project has a usable first video event; see
            // ExportProjectVideoFormat.
            ExportProjectVideoFormat(eltSeqMediaVideo, project);
            eltSeqMediaAudio = XmlHelper.AddChild(eltSeqMedia, "audio");

            // Set last; none of the constructor's earlier calls read projectFrameRate, but every
            // later Add method that handles audio does.
            projectFrameRate = project.Video.FrameRate;
        }

		/// <summary>
		/// Selects child order inside rate and timecode elements. Normal appends timebase after
		/// ntsc and places source before displayformat; Inverted puts timebase first and source
		/// after displayformat. File elements use Inverted, everything else Normal.
		/// </summary>
		private enum frameRatePropertyOrder
		{
			Normal,
			Inverted
		}

		/// <summary>
		/// A track element's kind comes from its parent's name, so an output track is reused only
		/// for events of the same media type.
		/// </summary>
		bool trackCompatibleWithEvent(XmlElement eltTrack, TrackEvent trackEvent)
        {
            return (eltTrack.ParentNode.Name == "video" && trackEvent.IsVideo()) || (eltTrack.ParentNode.Name == "audio" && trackEvent.IsAudio());
        }

        /// <summary>
        /// Logs track settings that are not exported: solo, a PanY other than 0, 1 or -1, and a
        /// track mute envelope. AddSequenceItem calls it for a track's first event only, so each
        /// track warns once.
        /// </summary>
        void TrackLogIgnored(Track track)
        {
            if (track.Solo)
            {
                log(string.Format(Fcp7ExportRes.IgnoreLogTrackSolo, track.DisplayIndex));
            }
            // PanY of exactly 0, 1 or -1 passes silently; a value such as 0.3 is logged.
            if (track.IsAudio() && ((AudioTrack)track).PanY != 0.0f && ((AudioTrack)track).PanY != 1.0f && ((AudioTrack)track).PanY != -1.0f)
            {
                log(string.Format(Fcp7ExportRes.IgnoreLogTrackSurroundPan, track.DisplayIndex));
            }
            if (track.Envelopes.FindByType(EnvelopeType.TrackMute) != null)
            {
                log(string.Format(Fcp7ExportRes.IgnoreLogTrackMuteEnvelope, track.DisplayIndex));
            }
        }

        /// <summary>
        /// Only the active take is exported, so an event with more than one take is logged with its
        /// start and track display index.
        /// </summary>
        void EventLogIgnored(TrackEvent trackEvent)
        {
            if (trackEvent.Takes.Count > 1)
            {
                log(string.Format(Fcp7ExportRes.IgnoreLogEventTakes, trackEvent.Start, trackEvent.Track.DisplayIndex));
            }
        }

        /// <summary>
        /// Places one timeline event into the sequence. The loop runs once for video, using the
        /// default channel range 0 to 1, and once per channel for audio. Each pass picks an output
        /// track, registers the event there, writes a clip item with filters and, for audio, sets
        /// the source channel and a per-channel id suffix. trackEvents and trackEventIndex are
        /// passed on so neighbouring events can be checked for transitions. Example: a stereo event
        /// with first channel 0 on host track index 2 yields trackindex 1 and 2, normally on keys 2
        /// and 3.
        /// </summary>
        public void AddSequenceItem(int trackEventIndex, TrackEvents trackEvents)
        {
            // The default range makes exactly one pass, which is what a video event uses.
            int channelsFromIdx = 0;
            int channelsToIdx = 1;

            EventLogIgnored(trackEvents[trackEventIndex]);
            // Track-level warnings fire only when this event is the first on its host track, so
            // each track is reported once.
            if (trackEvents[trackEventIndex].Track.Events[0] == trackEvents[trackEventIndex])
                TrackLogIgnored(trackEvents[trackEventIndex].Track);

            if (trackEvents[trackEventIndex].IsAudio())
            {
                AudioEvent audioEvent = (AudioEvent)trackEvents[trackEventIndex];
                // The range spans the event's channels, from its first channel index up to first
                // plus count. Example: first channel 2 with 2 channels gives trackIdx 2 and 3.
                channelsFromIdx = VegasCommon.GetAudioEventFirstChannelIndex(audioEvent);
                channelsToIdx = channelsFromIdx + VegasCommon.GetAudioEventChannelCount(audioEvent);
            }

            int idxInTrack = 0;         // Index to find clone tracks (same index but with more than 1 channel)
            // trackIdx is the source channel and feeds pan remapping and the sourcetrack index;
            // idxInTrack counts passes from 0 and offsets the slot search.
            for (int trackIdx = channelsFromIdx; trackIdx < channelsToIdx; ++trackIdx)
            {
                XmlElement eltTrack = null;
                // The search starts at the host track index plus the pass number, so channel n of
                // an event first tries the slot n above its host track.
                int trackKey = trackEvents[trackEventIndex].Track.Index + idxInTrack;
                // Walks upward past slots whose track is of the other media type or already holds
                // a blocking overlap, and stops at the first suitable slot or the first unused
                // key. Example: key 2 is a video track and key 3 an audio track holding an
                // overlapping event from another host track, so an audio event from host track 2
                // goes to key 4.
                while (tracks.ContainsKey(trackKey))
                {
                    // Break among others if trackevents don't belong to same type (audio or video)
                    if (!tracks[trackKey].EventOverlaps(trackEvents[trackEventIndex]) && trackCompatibleWithEvent(tracks[trackKey].eltTrack, trackEvents[trackEventIndex]))
                        break;

                    trackKey++;
                }

                // An unused key gets a new track element appended under the video or audio
                // container, so track order in the output is creation order, not key order.
                if (!tracks.ContainsKey(trackKey))
                {
                    eltTrack = XmlHelper.AddChild(trackEvents[trackEventIndex].IsVideo() ? eltSeqMediaVideo : eltSeqMediaAudio, "track");
                    tracks[trackKey] = new TrackInfo(eltTrack);
                }
                else
                {
                    eltTrack = tracks[trackKey].eltTrack;
                }

                // Registering before writing lets later events, and later channels of this same
                // event, see it when testing overlap.
                tracks[trackKey].AddEvent(trackEvents[trackEventIndex]);

                // idxInTrack tells the clip item whether this is an extra channel, which decides
                // whether an audio event with a transition also gets a fade-out item.
                XmlElement eltClipItem = ExportSequenceClipItem(eltTrack, trackEventIndex, trackEvents, idxInTrack);

                if (trackEvents[trackEventIndex].IsAudio())
                {
                    // trackIdx picks the channel used by the pan remap for this clip item.
                    ExportAudioFilters(eltClipItem, (AudioEvent)trackEvents[trackEventIndex], trackIdx);
						
				} else if (trackEvents[trackEventIndex].IsVideo())
                {
                    // trackIdx is 0 here because a video event makes a single pass.
                    ExportVideoFilters(eltClipItem, (VideoEvent)trackEvents[trackEventIndex], trackIdx);
				}

					// Fcp needs unique sourcetrack index for audio
					if (trackEvents[trackEventIndex].IsAudio())		
                {
					// The index is 1-based: channel index 0 becomes trackindex 1. Lookup takes the
					// first sourcetrack element under the clip item.
					XmlHelper.ChildInt32((XmlElement)eltClipItem.GetElementsByTagName("sourcetrack")[0], "trackindex", trackIdx + 1);	// Adjusting trackindex
					// The first channel keeps the bare id; each later channel appends its pass
					// number (1, 2, ...), matching the link references that ExportLink builds for
					// the same event.
					eltClipItem.Attributes["id"].InnerText = eltClipItem.Attributes["id"].InnerText + (idxInTrack > 0 ? idxInTrack.ToString() : "");	// ... and increasing identifiers
				}

				++idxInTrack;
			}
        }

        /// <summary>
        /// Resolves a '/'-separated bin path to the children element where new items go. Each
        /// segment must name an existing bin at that level; matching is exact and the first match
        /// wins. Example: 'A/B' finds bin A among the project's children, then bin B inside A's
        /// children, and returns B's children element. Bins therefore have to be added before
        /// anything placed inside them.
        /// </summary>
        private XmlElement GetParentFromBinPath(string binPath)
        {
            XmlElement eltParent = eltChildren;
            // A null or empty path puts the item directly in the project's children.
            if (binPath == null || binPath == string.Empty)
                return eltParent;

            foreach (string binName in binPath.Split(new char[] { '/' }))
            {
                // An empty segment ends the walk, so a trailing '/' as in 'A/' still resolves to
                // A.
                if (binName == string.Empty)
                    break;
 
                bool found = false;
                // At the top level eltParent is already a children element; deeper down it is a
                // bin, so the walk first steps into that bin's children before searching.
                if (eltParent != eltChildren)
                    eltParent = eltParent["children"];
                foreach (XmlElement eltBin in eltParent.SelectNodes("bin"))
                {
                    if (eltBin["name"].InnerText == binName)
                    {
                        eltParent = eltBin;
                        found = true;
                        break;
                    }
                }

                // A segment with no matching bin stops the export with an exception.
                if (!found)
                    throw new Exception(Fcp7ExportRes.ErrorNoBinElement);
            }
            // Returns the children element of the last matched bin, which AddBin always creates.
            return eltParent["children"];
        }

        /// <summary>
        /// Appends a bin named bin.Name under the resolved parent, with an empty children element
        /// so later paths can descend into it. Names are not checked for duplicates; lookups then
        /// find the first bin with that name.
        /// </summary>
        public void AddBin(string parentBin, MediaBin bin)
        {
            XmlElement parent = GetParentFromBinPath(parentBin);

            // Appended after any existing siblings, so bins and clips keep the order in which they
            // were added.
            XmlElement eltBin = XmlHelper.AddChild(parent, "bin");
            XmlHelper.ChildString(eltBin, "updatebehavior", "add");
            XmlHelper.ChildString(eltBin, "name", bin.Name);
            XmlHelper.AddChild(eltBin, "children");
        }

        /// <summary>
        /// Writes a master clip or subclip entry into a bin: identity and timing, logging and
        /// comments, one media track per stream with its file description, then the item's own
        /// markers and regions.
        /// </summary>
        public void AddMediaItem(string parentBin, Media mediaItem)
        {
            XmlElement parent = GetParentFromBinPath(parentBin);

            XmlElement eltClip = XmlHelper.AddChild(parent, "clip");
            // The clip id and masterclipid are both the file name with extension, so two items
            // with the same file name get the same id.
            eltClip.SetAttribute("id", Path.GetFileName(mediaItem.FilePath));
            XmlHelper.ChildString(eltClip, "updatebehavior", "add");

            XmlHelper.ChildString(eltClip, "name", Path.GetFileName(mediaItem.FilePath));
            XmlHelper.ChildString(eltClip, "duration", mediaItem.Length.FrameCount.ToString());
			// Media with video uses its first video stream's rate; audio-only media uses the
			// project rate.
			double clipFrameRate = projectFrameRate;
            if (mediaItem.HasVideo())
                clipFrameRate = ((VideoStream)mediaItem.Streams.GetItemByMediaType(MediaType.Video, 0)).FrameRate;
            ExportFrameRate(eltClip, clipFrameRate, frameRatePropertyOrder.Normal);
            XmlHelper.ChildString(eltClip, "in", "-1");
            XmlHelper.ChildString(eltClip, "out", "-1");

            XmlHelper.ChildString(eltClip, "masterclipid", Path.GetFileName(mediaItem.FilePath));

            // A subclip points to its parent media's file name through subclipmasterid and is not
            // flagged as a master clip.
            if (mediaItem.IsSubclip())
            {
                Subclip subclip = (Subclip)mediaItem;

                XmlHelper.ChildString(eltClip, "subclipmasterid", Path.GetFileName(subclip.ParentMedia.FilePath));
                XmlHelper.ChildBoolean(eltClip, "ismasterclip", false);
            }
            else              
            {   
                XmlHelper.ChildBoolean(eltClip, "ismasterclip", true);
            }

            // Logging info, labels and comments come before the media tracks in the clip element.
            ExportLogInfoAndComment(eltClip, mediaItem.Comment);

            // ExportMediaTrack reaches ExportFile, so the first item using a given file writes
            // that file's full description.
            ExportMediaTrack(eltClip, mediaItem);

            ExportMarkers(eltClip, mediaItem.Markers);
            ExportRegions(eltClip, mediaItem.Regions);
        }

        /// <summary>
        /// Sequence markers go straight onto the detached sequence element, after any markers
        /// already added there.
        /// </summary>
        public void AddSequenceMarker(Marker marker)
        {
            ExportMarker(eltSequence, marker);
        }

        /// <summary>
        /// Regions become markers with an out point; see ExportRegion.
        /// </summary>
        public void AddSequenceRegion(Region region)
        {
            ExportRegion(eltSequence, region);
        }

        /// <summary>
        /// Builds a clipitem from a property table shared by bin clips and sequence clips. Keys
        /// read: parent, stream, media, duration, frameRate, in, out, start, end, muted and id; the
        /// string values are written verbatim. Child order is fixed here, because later helpers
        /// insert file, filter, link and subclip elements relative to these names.
        /// </summary>
        private XmlElement ExportClipItem(Hashtable clipItemProps)
        {
            XmlElement eltClipItem = null;
            // With no refElem key the item is appended; with the key, it is inserted before that
            // element, and a null refElem makes InsertBefore append at the end.
            if (!clipItemProps.ContainsKey("refElem"))
            {
                eltClipItem = XmlHelper.AddChild((XmlElement)clipItemProps["parent"], "clipitem");
            }
            else
            {
                eltClipItem = doc.CreateElement("clipitem");
                ((XmlElement)clipItemProps["parent"]).InsertBefore(eltClipItem, (XmlElement)clipItemProps["refElem"]);
            }

			// The id is the file name followed by the numeric id, e.g. 'clip.mov' and 3 give
			// 'clip.mov3'; ExportLink rebuilds the same string for link references.
			string fileId = Path.GetFileName(((Media)clipItemProps["media"]).FilePath) + ((int)clipItemProps["id"]).ToString();
			eltClipItem.SetAttribute("id", fileId);
            XmlHelper.ChildString(eltClipItem, "name", Path.GetFileName(((Media)clipItemProps["media"]).FilePath));
            XmlHelper.ChildString(eltClipItem, "duration", (string)clipItemProps["duration"]);

            ExportFrameRate(eltClipItem, (double)clipItemProps["frameRate"], frameRatePropertyOrder.Normal);

            XmlHelper.ChildString(eltClipItem, "in", (string)clipItemProps["in"]);
            XmlHelper.ChildString(eltClipItem, "out", (string)clipItemProps["out"]);
            XmlHelper.ChildString(eltClipItem, "start", (string)clipItemProps["start"]);
            XmlHelper.ChildString(eltClipItem, "end", (string)clipItemProps["end"]);
            if (((MediaStream)clipItemProps["stream"]).MediaType == MediaType.Video)
            {
                ExportPAR(eltClipItem, ((VideoStream)clipItemProps["stream"]).PixelAspectRatio);
                XmlHelper.ChildString(eltClipItem, "alphatype", AlphaType2str(((VideoStream)clipItemProps["stream"]).AlphaChannel));
            }
            // enabled is written only as FALSE, so an unmuted clip item carries no enabled
            // element.
            if ((bool)clipItemProps["muted"])
                XmlHelper.ChildString(eltClipItem, "enabled", "FALSE");

            XmlHelper.ChildString(eltClipItem, "masterclipid", Path.GetFileName(((Media)clipItemProps["media"]).FilePath));

            ExportLogInfoAndComment(eltClipItem, ((Media)clipItemProps["media"]).Comment);

            // Only mediatype goes in here; AddSequenceItem adds trackindex for audio sequence
            // clips.
            XmlElement eltSourceTrack = XmlHelper.AddChild(eltClipItem, "sourcetrack");
            XmlHelper.ChildString(eltSourceTrack, "mediatype", ((MediaStream)clipItemProps["stream"]).MediaType.ToString().ToLower());

            // fielddominance lands after sourcetrack, and ExportLinkInternal inserts links before
            // it; audio items have none, so their links go to the end.
            if (((MediaStream)clipItemProps["stream"]).MediaType == MediaType.Video)
                ExportFieldOrder(eltClipItem, ((VideoStream)clipItemProps["stream"]).FieldOrder);

            // Subclip data is inserted relative to elements written above, so this must follow
            // them.
            if (((MediaStream)clipItemProps["stream"]).Parent.IsSubclip())        // Export subclip info
                ExportSubClipInfo(eltClipItem, (MediaStream)clipItemProps["stream"]);

            return eltClipItem;
        }

        /// <summary>
        /// Records how much of the parent media a subclip trims. subclipinfo goes before
        /// pixelaspectratio for video or before masterclipid for audio, and subclipmasterid, naming
        /// the parent file, before logginginfo.
        /// </summary>
        private void ExportSubClipInfo(XmlElement eltClipItem, MediaStream stream)
        {
			XmlElement eltSubClipInfo = AddChildBefore(eltClipItem, "subclipinfo", stream.MediaType == MediaType.Video ? "pixelaspectratio" : "masterclipid");
			Subclip subclip = (Subclip)stream.Parent;
			long startOffset = subclip.Start.FrameCount;
			// Example: parent of 1000 frames, subclip starting at 100 and running 300, so
			// startoffset is 100 and endoffset is 1000 - 400 = 600.
			long endOffset = subclip.ParentMedia.Length.FrameCount - (startOffset + subclip.Length.FrameCount);
			// A zero offset is left out of subclipinfo.
			if (startOffset > 0)
				XmlHelper.ChildString(eltSubClipInfo, "startoffset", startOffset.ToString());
			if (endOffset > 0)
				XmlHelper.ChildString(eltSubClipInfo, "endoffset", endOffset.ToString());
			
			// Placing subclipmasterid before logginginfo puts it after masterclipid in the clip
			// item.
			XmlElement eltSubClipId = AddChildBefore(eltClipItem, "subclipmasterid", "logginginfo");
			eltSubClipId.InnerText = Path.GetFileName(subclip.ParentMedia.FilePath);
		}

        /// <summary>
        /// Clip item for one stream of a bin clip, covering the stream's whole length from its
        /// offset. It is never muted and is always appended to its track; the id comes from the
        /// caller's counter.
        /// </summary>
        private void ExportMediaClipItem(XmlElement eltParent, MediaStream stream, int id)
        {
            Hashtable clipItemProps = new Hashtable();
            clipItemProps["parent"] = eltParent;
            clipItemProps["stream"] = stream;
            clipItemProps["media"] = stream.Parent;
            clipItemProps["duration"] = stream.Length.FrameCount.ToString();
            // Audio streams take the project rate because only video streams carry one here.
            clipItemProps["frameRate"] = (stream.MediaType == MediaType.Video) ? ((VideoStream)stream).FrameRate : projectFrameRate;
            // in and start are both the offset, and out and end are offset plus length; e.g.
            // offset 0 and length 250 give 0 and 250.
            clipItemProps["in"] = stream.Offset.FrameCount.ToString();
            clipItemProps["out"] = (stream.Offset.FrameCount + stream.Length.FrameCount).ToString();
            clipItemProps["start"] = stream.Offset.FrameCount.ToString();
            clipItemProps["end"] = (stream.Offset.FrameCount + stream.Length.FrameCount).ToString();
            clipItemProps["muted"] = false;
            clipItemProps["id"] = id;

            XmlElement eltClipItem = ExportClipItem(clipItemProps);

            // file element
            ExportFile(eltClipItem, stream);
        }

        /// <summary>
        /// Creates a transitionitem with rate, start, end and alignment. The caller attaches the
        /// effect to the returned element.
        /// </summary>
        private XmlElement ExportTransitionItem(XmlElement eltParent, XmlElement eltRefElem, double frameRate,
            string start, string end, string alignment)
        {
            XmlElement eltTransitionItem = null;
            // Without a reference element the item is appended; otherwise it goes before that
            // element so the track stays in time order.
            if (eltRefElem == null)
            {
                eltTransitionItem = XmlHelper.AddChild(eltParent, "transitionitem");
            }
            else
            {
                eltTransitionItem = doc.CreateElement("transitionitem");
                eltParent.InsertBefore(eltTransitionItem, eltRefElem);
            }

            ExportFrameRate(eltTransitionItem, frameRate, frameRatePropertyOrder.Normal);
            XmlHelper.ChildString(eltTransitionItem, "start", start);
            XmlHelper.ChildString(eltTransitionItem, "end", end);
            XmlHelper.ChildString(eltTransitionItem, "alignment", alignment);

            return eltTransitionItem;
        }

        /// <summary>
        /// Finds where a new event belongs in a track: the first clipitem or transitionitem whose
        /// start frame is later than the event's start. Returns null when nothing starts later,
        /// which makes callers append. Example: items starting at 0 and 300 and a new event at 150
        /// return the item at 300.
        /// </summary>
        private XmlElement GetSequenceClipItemRefElement(XmlElement eltSeqTrack, TrackEvent trackEvent)
        {
            XmlElement eltCurItem = (XmlElement)eltSeqTrack.FirstChild;
            while (eltCurItem != null)
            {
                // Other children of the track, such as enabled and locked on bin clip tracks, are
                // skipped.
                if (eltCurItem.Name == "clipitem" || eltCurItem.Name == "transitionitem")
                {
                    // Clip items written with a fade-in have start -1, which is below any start at
                    // frame 0 or later, so they never serve as the reference.
                    long curItemStart = long.Parse(eltCurItem["start"].InnerText);
                    if (curItemStart > trackEvent.Start.FrameCount)
                    {
                        return eltCurItem;
                    }
                }

                eltCurItem = (XmlElement)eltCurItem.NextSibling;
            }

            // Reached for an empty track or when every item starts at or before the event.
            return null;
        }

        /// <summary>
        /// Writes up to three nodes for one event on one output track, all inserted before the same
        /// reference element so they stay in time order: an optional fade-in transitionitem, the
        /// clipitem, and an optional fade-out transitionitem. When a transition covers a clip edge,
        /// that edge is written as -1 in the clip item and the transition item carries the frames.
        /// </summary>
        private XmlElement ExportSequenceClipItem(XmlElement eltParent, int trackEventIndex, TrackEvents trackEvents, int chanInTrackIdx)
        {
            TrackEvent trackEvent = trackEvents[trackEventIndex];

            XmlElement eltRefElem = GetSequenceClipItemRefElement(eltParent, trackEvent);
            // The event is expected to have an active take; its stream drives rate, media type and
            // the clip's source data.
            MediaStream stream = trackEvent.ActiveTake.MediaStream;
            double frameRate = (stream.MediaType == MediaType.Video) ?
                ((VideoStream)stream).FrameRate : projectFrameRate;

            // A fade-out counts only when its length is above zero frames.
            bool hasFadeOut = trackEvent.FadeOut.Length.FrameCount > 0;
            // hasTransition comes from VegasCommon for this index; a fade-out or such a transition
            // sets the clip's end to -1.
            bool hasTransition = VegasCommon.TrackEventHasTransition(trackEventIndex, trackEvents);
            bool hasFadeOutOrTransition = hasFadeOut || hasTransition;

            // Example: an event starting at 240 with a 12-frame fade-in gets a transition from 240
            // to 252, and its clip item start becomes -1.
            if (trackEvent.FadeIn.Length.FrameCount > 0)
            {
                // The same VegasCommon check for the previous index; it selects the alignment and
                // is passed to ExportVideoTransitionEffect as trackHasDissolve.
                bool prevTransitionForThisTrack = VegasCommon.TrackEventHasTransition(trackEventIndex - 1, trackEvents);

                string start = trackEvent.Start.FrameCount.ToString();
                string end = (trackEvent.Start.FrameCount + trackEvent.FadeIn.Length.FrameCount).ToString();
                string sAlignment;
                // Alignment: an event at frame 0 uses start; after a previous transition, or for
                // any audio, center; otherwise start-black.
                if (trackEvent.Start.FrameCount == 0)
                    sAlignment = "start";
                else if (prevTransitionForThisTrack || stream.MediaType == MediaType.Audio)
                    sAlignment = "center";
                else
                    sAlignment = "start-black";

                // Inserted before eltRefElem, so it precedes the clip item inserted next at the
                // same spot.
                XmlElement eltTransitionItem = ExportTransitionItem(eltParent, eltRefElem, frameRate, start, end, sAlignment);

                if (stream.MediaType == MediaType.Video)
                {
                    // With prevTransitionForThisTrack true this yields a cross dissolve, otherwise
                    // the fade in and out dissolve; the fade-in's own transition is only logged.
                    ExportVideoTransitionEffect(eltTransitionItem, prevTransitionForThisTrack, trackEvent.FadeIn.Transition, trackEvent);
                }
                else
                {
                    // Every audio transition uses one fixed cross-fade effect, whatever the fade
                    // settings.
                    ExportEffect(eltTransitionItem, "Cross Fade ( 0dB)", "KGAudioTransCrossFade0dB", null, "transition", stream.MediaType.ToString().ToLower());
                }
            } 

            // clip item
            Hashtable clipItemProps = new Hashtable();
            clipItemProps["parent"] = eltParent;
            clipItemProps["refElem"] = eltRefElem;
            clipItemProps["stream"] = stream;
            clipItemProps["media"] = trackEvent.ActiveTake.Media;
            clipItemProps["duration"] = trackEvent.Length.FrameCount.ToString();
            clipItemProps["frameRate"] = (stream.MediaType == MediaType.Video) ?
                ((VideoStream)stream).FrameRate : projectFrameRate;
            clipItemProps["in"] = trackEvent.ActiveTake.Offset.FrameCount.ToString();
            clipItemProps["out"] = (trackEvent.ActiveTake.Offset.FrameCount + trackEvent.Length.FrameCount).ToString();
            clipItemProps["start"] = (trackEvent.FadeIn.Length.FrameCount > 0) ? "-1" : trackEvent.Start.FrameCount.ToString(); // start is -1 for transitions
            clipItemProps["end"] = (hasFadeOutOrTransition) ? "-1" : trackEvent.End.FrameCount.ToString(); // end is -1 for transitions
            // Muting either the event or its host track disables the clip item.
            clipItemProps["muted"] = trackEvent.Mute || trackEvent.Track.Mute;
            // The event's hash code is the numeric id; ExportLink uses the same hash code, so clip
            // ids and link references agree.
            clipItemProps["id"] = trackEvent.GetHashCode();

            XmlElement eltClipItem = ExportClipItem(clipItemProps);

            // file element
            XmlElement eltFile = AddChildBefore(eltClipItem, "file", "sourcetrack");

            // Links go in before the file id is set, but they are inserted before fielddominance,
            // so order with the file element is unaffected.
            ExportLinks(eltClipItem, trackEvent);

            string filePath = stream.Parent.FilePath;
            // A subclip resolves to its parent's file, giving the same id ExportFile writes for
            // it.
            if (stream.Parent.IsSubclip())
                filePath = ((Subclip)stream.Parent).ParentMedia.FilePath;
            eltFile.SetAttribute("id", Path.GetFileNameWithoutExtension(filePath));

            // A fade-out item is written for a fade-out without a transition, and also for each
            // extra channel of an audio event with a transition.
            if ((hasFadeOut && !hasTransition) || (trackEvent.IsAudio() && hasTransition && chanInTrackIdx > 0))
            {
                // Start is End minus the fade-out length or, when there is no fade-out, minus the
                // next event's fade-in length. Example: End 500 and a 20-frame fade-out give 480
                // to 500.
                string sStart = (trackEvent.End.FrameCount - (trackEvent.FadeOut.Length.FrameCount > 0 ? trackEvent.FadeOut.Length.FrameCount : trackEvents[trackEventIndex+1].FadeIn.Length.FrameCount)).ToString();
                string sEnd = trackEvent.End.FrameCount.ToString();
                // Video fades out to black at the end; audio fade-outs are centered.
                string sAlignment = (stream.MediaType == MediaType.Video) ? "end-black" : "center";

                XmlElement eltTransitionItem = ExportTransitionItem(eltParent, eltRefElem, frameRate, sStart, sEnd, sAlignment);

                if (stream.MediaType == MediaType.Video)
                {
                    // No transition and false select the fade in and out dissolve for a video
                    // fade-out.
                    ExportVideoTransitionEffect(eltTransitionItem, false, null, trackEvent);
                }
                else
                {
                    ExportEffect(eltTransitionItem, "Cross Fade ( 0dB)", "KGAudioTransCrossFade0dB", null, "transition", stream.MediaType.ToString().ToLower());
                }
            }

            return eltClipItem;
        }

        /// <summary>
        /// Builds the media section of a bin clip: one video track for the first video stream and,
        /// for an online first audio stream, one audio track per channel. Empty video or audio
        /// elements remain when the media lacks that kind.
        /// </summary>
        private void ExportMediaTrack(XmlElement eltClip, Media media)
        {
            VideoStream videoStream = null;
            AudioStream audioStream = null;
            if (media.HasVideo())
                videoStream = media.GetVideoStreamByIndex(0);
            if (media.HasAudio())
                audioStream = media.GetAudioStreamByIndex(0);

            XmlElement eltMedia = XmlHelper.AddChild(eltClip, "media");
            XmlElement eltVideo = XmlHelper.AddChild(eltMedia, "video");
            XmlElement eltAudio = XmlHelper.AddChild(eltMedia, "audio");

            // Every clip item takes the next number, e.g. video plus stereo audio gives 1, 2 and
            // 3, so ids are unique within the clip.
            int id = 1;
            if (videoStream != null)
            {
                XmlElement eltTrack = XmlHelper.AddChild(eltVideo, "track");
                ExportMediaClipItem(eltTrack, videoStream, id++);
                XmlHelper.ChildString(eltTrack, "enabled", "TRUE");
                XmlHelper.ChildString(eltTrack, "locked", "FALSE");
            }
            // An offline first audio stream produces no audio tracks.
            if (audioStream != null && !audioStream.IsOffline)
            {
                for (int i = 0; i < audioStream.Channels; i++)
                {
                    XmlElement eltTrack = XmlHelper.AddChild(eltAudio, "track");
                    ExportMediaClipItem(eltTrack, audioStream, id++);
                    XmlHelper.ChildString(eltTrack, "enabled", "TRUE");
                    XmlHelper.ChildString(eltTrack, "locked", "FALSE");
                }
            }
        }

        /// <summary>
        /// Adds a link with one linkclipref, inserted before fielddominance; audio clip items have
        /// none, so the link is appended at the end.
        /// </summary>
        private void ExportLinkInternal(XmlElement eltClipItem, string linkClipRef)
        {
            XmlElement eltLink = AddChildBefore(eltClipItem, "link", "fielddominance");
            XmlHelper.ChildString(eltLink, "linkclipref", linkClipRef);
        }

        /// <summary>
        /// Builds references in the same form as sequence clip item ids: file name plus the event's
        /// hash code. Example: for an event with hash H on 'a.wav' with two channels, it links
        /// 'a.wavH' and 'a.wavH1'.
        /// </summary>
        private void ExportLink(XmlElement eltClipItem, TrackEvent trackEvent)
        {
            string baseid = Path.GetFileName(trackEvent.ActiveTake.Media.FilePath) + trackEvent.GetHashCode().ToString();
            ExportLinkInternal(eltClipItem, baseid);
            if (trackEvent.IsAudio())
            {
                int channelsCount = VegasCommon.GetAudioEventChannelCount((AudioEvent)trackEvent);
                // Starts at 1 because channel 0's clip item keeps the bare id, as AddSequenceItem
                // does.
                for (int i = 1; i < channelsCount; i++)
                {
                    string linkId = baseid + i.ToString();
                    ExportLinkInternal(eltClipItem, linkId);
                }
            }
        }
            
        /// <summary>
        /// A grouped event links to every member of its group, so linked video and audio refer to
        /// each other's clip items. Ungrouped audio links only to its own channels; ungrouped video
        /// gets no links.
        /// </summary>
        private void ExportLinks(XmlElement eltClipItem, TrackEvent trackEvent)
        {
            // The group is read from the event itself; a null group means the event is not
            // grouped.
            TrackEventGroup group = trackEvent.Group;
            if (null != group)
            {
                // linked events
                foreach (TrackEvent otherEvent in group)
                {
                    ExportLink(eltClipItem, otherEvent);
                }
            }
            else if (trackEvent.IsAudio())
            {
                // Ungrouped audio still links its own channel clip items together.
                ExportLink(eltClipItem, trackEvent);
            }
        }

        /// <summary>
        /// Appends an effect and fills its header; callers add parameters to the returned element.
        /// </summary>
        private XmlElement ExportEffect(XmlElement eltParent, string name, string id, string effectCategory, string effectType, string mediaType)
        {
            XmlElement eltEffect = XmlHelper.AddChild(eltParent, "effect");

            XmlHelper.ChildString(eltEffect, "name", name);
            XmlHelper.ChildString(eltEffect, "effectid", id);
            // effectcategory is left out when null; the other header fields are always written.
            if (effectCategory != null)
                XmlHelper.ChildString(eltEffect, "effectcategory", effectCategory);
            XmlHelper.ChildString(eltEffect, "effecttype", effectType);
            XmlHelper.ChildString(eltEffect, "mediatype", mediaType);

            return eltEffect;
        }

        /// <summary>
        /// Adds a parameter whose value element holds strValue, after inserting any keyframes
        /// directly before that value, in list order. Null min or max leaves those elements out.
        /// Returns the parameter so callers can insert more keyframes before its value later.
        /// </summary>
        private XmlElement ExportEffectParam(XmlElement eltEffect, string strName, string strId, string strValueMin, string strValueMax, List<XmlElement> eltKeyFrames, string strValue)
        {
            XmlElement eltValue = doc.CreateElement("value");
            eltValue.InnerText = strValue;

            XmlElement eltParameter = ExportParameter(strId, strName, eltValue, strValueMin, strValueMax);

            // A null list means a parameter with a constant value and no keyframes.
            if (eltKeyFrames != null)
            {
                foreach (XmlElement eltKeyFrame in eltKeyFrames)
                    eltParameter.InsertBefore(eltKeyFrame, eltValue);
            }

            eltEffect.AppendChild(eltParameter);

            return eltParameter;
        }

        /// <summary>
        /// Gain filter for a normalized audio event, inserted before sourcetrack like all filters.
        /// </summary>
        private void ExportEventNormalize(XmlElement eltClipItem, AudioEvent trackEvent)
        {
            XmlElement eltFilter = AddChildBefore(eltClipItem, "filter", "sourcetrack");
            XmlElement eltEffect = ExportEffect(eltFilter, "Gain", "{61756678, 4761696e, 4b657947}", null, "filter", "audio");

            // Converts the linear gain to decibels with invariant culture: NormalizeGain 2 gives
            // about 6.0206.
            ExportEffectParam(eltEffect, "Gain(dB)", "Gain(dB)", "-96", "96", null, (20 * Math.Log10(trackEvent.NormalizeGain)).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Writes a time remap filter only when the event's rate differs from 1 or its media is a
        /// reversed subclip. Speed is written as a percentage (rate 0.5 gives 50), and two
        /// keyframes map clip frames to source frames.
        /// </summary>
        private void ExportEventSpeed(XmlElement eltClipItem, TrackEvent trackEvent)
        {
            bool reversed = trackEvent.ActiveTake.Media.IsSubclip() && ((Subclip)trackEvent.ActiveTake.Media).IsReversed;

            // Normal-speed, forward events get no time remap filter at all.
            if (trackEvent.PlaybackRate == 1 && !reversed)
                return;

            XmlElement eltFilter = AddChildBefore(eltClipItem, "filter", "sourcetrack");
            XmlElement eltEffect = ExportEffect(eltFilter, "Time Remap", "timeremap", "motion", "motion", trackEvent.IsAudio() ? "audio" : "video");

            ExportEffectParam(eltEffect, "speed", "speed", "-10000", "10000", null, (trackEvent.PlaybackRate * 100).ToString());
            ExportEffectParam(eltEffect, "reverse", "reverse", null, null, null, reversed ? "TRUE" : "FALSE");

            MediaStream stream = trackEvent.ActiveTake.MediaStream;
            List<XmlElement> efKeyFrames = new List<XmlElement>();
            // Use clip offset and duration to compute inPoint and outPoint for time remap effect
            double inPoint = trackEvent.ActiveTake.Offset.FrameCount * trackEvent.PlaybackRate;
            // Example: take offset 10, length 50, rate 2 give inPoint 20 and outPoint 120.
            double outPoint = (trackEvent.ActiveTake.Offset + trackEvent.Length).FrameCount * trackEvent.PlaybackRate;
            // Reversal mirrors both points within the stream: with a 300-frame stream, 20 and 120
            // become 280 and 180.
            if (reversed)
            {
                inPoint = stream.Length.FrameCount - inPoint;
                outPoint = stream.Length.FrameCount - outPoint;
            }
            // Round points to match FCP behaviour
            inPoint = Math.Floor(inPoint);
            // Rounding: inPoint is floored and outPoint floored after adding 1, so 20 and 120
            // become 20 and 121.
            outPoint = Math.Floor(outPoint + 1);

            // in keyframe
            XmlElement eltInKeyFrame = ExportKeyFrame(trackEvent.ActiveTake.Offset.FrameCount.ToString(),
                inPoint.ToString());
            // The in keyframe sits at the take offset and is flagged speedkfin.
            XmlElement eltSpeedKfIn = doc.CreateElement("speedkfin");
            eltSpeedKfIn.InnerText = "TRUE";
            eltInKeyFrame.AppendChild(eltSpeedKfIn);
            efKeyFrames.Add(eltInKeyFrame);

            // out keyframe
            XmlElement eltOutKeyFrame = ExportKeyFrame(
                (trackEvent.ActiveTake.Offset.FrameCount + trackEvent.Length.FrameCount).ToString(),
                outPoint.ToString());
            // The out keyframe sits at offset plus event length and carries speedkfout and
            // speedvirtualkf.
            XmlElement eltSpeedKfOut = doc.CreateElement("speedkfout");
            eltSpeedKfOut.InnerText = "TRUE";
            eltOutKeyFrame.AppendChild(eltSpeedKfOut);
            XmlElement eltSpeedVirtualKf = doc.CreateElement("speedvirtualkf");
            eltSpeedVirtualKf.InnerText = "TRUE";
            eltOutKeyFrame.AppendChild(eltSpeedVirtualKf);
            efKeyFrames.Add(eltOutKeyFrame);

            // valuemax is the larger mapped point, so it also holds when reversal puts inPoint
            // above outPoint; the value is 0, or the stream's last frame (e.g. 299 of 300) when
            // reversed.
            XmlElement eltGraphDict = ExportEffectParam(eltEffect, "graphdict", "graphdict", "0", Math.Max(inPoint, outPoint).ToString(),
                efKeyFrames, (reversed ? stream.Length.FrameCount - 1 : 0).ToString());
            XmlElement eltInterpolation = doc.CreateElement("interpolation");
            XmlElement eltName = doc.CreateElement("name");
            eltName.InnerText = "FCPCurve";
            eltInterpolation.AppendChild(eltName);
            eltGraphDict.AppendChild(eltInterpolation);
        }

        /// <summary>
        /// Converts remapped keyframes to elements: when uses default formatting, value uses
        /// invariant culture.
        /// </summary>
        private List<XmlElement> keyframesToXML(List<Keyframe> keyframes)
        {
            List<XmlElement> result = new List<XmlElement>();
            foreach (Keyframe k in keyframes)
            {
                result.Add(ExportKeyFrame(k.when.ToString(), k.value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }
            return result;
        }

        /// <summary>
        /// Audio level filter: the base level is the host track's volume times the event's
        /// FadeIn.Gain, e.g. 0.5 times 1 gives 0.5. Keyframes come from the track volume envelope,
        /// made relative to the event and remapped point by point.
        /// </summary>
        private void ExportAudioLevels(XmlElement eltClipItem, AudioEvent trackEvent)
        {
            XmlElement eltFilter = AddChildBefore(eltClipItem, "filter", "sourcetrack");
            string effectName = "audiolevels";
            XmlElement eltEffect = ExportEffect(eltFilter, "Audio Levels", effectName, effectName, effectName, "audio"); 

            // Volume
            double vegasVolume = ((AudioTrack)trackEvent.Track).Volume * trackEvent.FadeIn.Gain;

            // The track-level envelope is converted to keyframes in the event's own time before
            // remapping.
            List<Keyframe> keyframes = EnvelopeExporter.TrackToClipBasedExport(trackEvent, EnvelopeType.TrackVolume);
            keyframes = EnvelopeRemap.Remap(trackEvent, keyframes, EnvelopeRemap.VegasToFCPVolumePointRemap);

            List<XmlElement> keyframesXML = keyframesToXML(keyframes);

            // Numbers use invariant culture so the decimal separator does not depend on the
            // machine's locale.
            ExportEffectParam(eltEffect, "Level", "level", "0", 3.98109.ToString(System.Globalization.CultureInfo.InvariantCulture), keyframesXML, vegasVolume.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Returns a detached keyframe; callers insert it before a parameter's value element.
        /// </summary>
        private XmlElement ExportKeyFrame(string when, string value)
        {
            XmlElement eltKeyFrame = doc.CreateElement("keyframe");

            XmlHelper.ChildString(eltKeyFrame, "when", when);
            XmlHelper.ChildString(eltKeyFrame, "value", value);

            return eltKeyFrame;
        }

        /// <summary>
        /// Pan filter for one channel; trackIdx tells the remap which channel of the event this
        /// clip item carries.
        /// </summary>
        private void ExportAudioPan(XmlElement eltClipItem, AudioEvent trackEvent, int trackIdx)
        {
            XmlElement eltFilter = AddChildBefore(eltClipItem, "filter", "sourcetrack");
            string effectName = "audiopan";
            XmlElement eltEffect = ExportEffect(eltFilter, "Audio Pan", effectName, effectName, effectName, "audio");

            // PanX
            float vegasPan = ((AudioTrack)trackEvent.Track).PanX;
            // The host track's PanX is remapped per channel to a constant pan in the range -1 to
            // 1.
            float pan = EnvelopeRemap.VegasToFCPAudioPan(trackEvent, (uint)trackIdx, vegasPan);

            List<XmlElement> panKeyframes = null;

            // Track pan envelope points become event-relative keyframes, remapped with the same
            // channel index.
            List<Keyframe> keyframes = EnvelopeExporter.TrackToClipBasedExport(trackEvent, EnvelopeType.TrackPan);
            keyframes = EnvelopeRemap.PanRemap(trackEvent, (uint)trackIdx, keyframes);

            panKeyframes = keyframesToXML(keyframes);

            ExportEffectParam(eltEffect, "Pan", "pan", "-1", "1", panKeyframes, pan.ToString());
        }

        /// <summary>
        /// Audio filter order is normalize (when set), speed (when needed), levels, pan; each is
        /// inserted before sourcetrack, so XML order matches call order.
        /// </summary>
        private void ExportAudioFilters(XmlElement eltClipItem, AudioEvent trackEvent, int trackIdx)
        {
            // Only normalized events get a gain filter.
            if (trackEvent.Normalize)
                ExportEventNormalize(eltClipItem, trackEvent);

            ExportEventSpeed(eltClipItem, trackEvent);

            ExportAudioLevels(eltClipItem, trackEvent);

            ExportAudioPan(eltClipItem, trackEvent, trackIdx);
        }

        /// <summary>
        /// Envelope remap for opacity: composite level times keyframe value times FadeIn.Gain times
        /// 100. Example: 0.5, 0.8 and 1 give 40.
        /// </summary>
        private Keyframe OpacityEnvelopeRemap(TrackEvent trackEvent, Keyframe old)
        {
            double value = ((VideoTrack)trackEvent.Track).CompositeLevel * old.value * trackEvent.FadeIn.Gain * 100;
            return new Keyframe(old.when, value);
        }

        /// <summary>
        /// Opacity filter combining the host track's composite level with its composite level
        /// envelope, as a 0 to 100 percentage.
        /// </summary>
        private void ExportEventOpacityAndCompositeLevel(XmlElement eltClipItem, VideoEvent trackEvent)
        {
            XmlElement eltFilter = AddChildBefore(eltClipItem, "filter", "sourcetrack");
            XmlElement eltEffect = ExportEffect(eltFilter, "Opacity", "opacity", "motion", "motion", "video");

            // Constant value, e.g. composite level 0.8 and gain 1 give 80.
            double opacity = ((VideoTrack)trackEvent.Track).CompositeLevel * trackEvent.FadeIn.Gain * 100;

            // Envelope keyframes become event-relative before OpacityEnvelopeRemap scales them.
            List<Keyframe> keyframes = EnvelopeExporter.TrackToClipBasedExport(trackEvent, EnvelopeType.TrackCompositeLevel);
            keyframes = EnvelopeRemap.Remap(trackEvent, keyframes, OpacityEnvelopeRemap);

            List<XmlElement> keyframesXML = keyframesToXML(keyframes);

            ExportEffectParam(eltEffect, "opacity", "opacity", "0", "100", keyframesXML, opacity.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Two-dimensional parameter with horiz and vert in its value and no min or max, appended
        /// to the effect and returned for keyframe insertion.
        /// </summary>
        private XmlElement ExportPanCropCoordinateParam(XmlElement eltEffect, string coordinateName, string coordinateId,
            string horiz, string vert)
        {
            XmlElement eltParamValue = doc.CreateElement("value");
            XmlHelper.ChildString(eltParamValue, "horiz", horiz);
            XmlHelper.ChildString(eltParamValue, "vert", vert);

            XmlElement eltParameter = ExportParameter(coordinateId, coordinateName, eltParamValue, null, null);

            eltEffect.AppendChild(eltParameter);

            return eltParameter;
        }

        /// <summary>
        /// Basic Motion export for a pan/crop that scales and moves the frame. Each pan/crop
        /// keyframe logs any crop or rotation that this mode drops, then writes an anchor keyframe,
        /// an aspect keyframe and a scale keyframe. The Center, Aspect and Scale parameters are
        /// created on the first keyframe, and every keyframe, including that first one, also
        /// inserts its own keyframe before the parameter's value.
        /// </summary>
        private void ExportPanCropScale(XmlElement eltClipItem, VideoEvent trackEvent)
        {
            float mediaWidth = ((VideoStream)trackEvent.ActiveTake.MediaStream).Width;
            float mediaHeight = ((VideoStream)trackEvent.ActiveTake.MediaStream).Height;
            float mediaHalfWidth = ((VideoStream)trackEvent.ActiveTake.MediaStream).Width/2;
            float mediaHalfHeight = ((VideoStream)trackEvent.ActiveTake.MediaStream).Height/2;

            XmlElement eltAnchorPointKf = null;
            XmlElement eltScaleKf = null;
            XmlElement eltRatioKf = null;
            
            XmlElement eltFilter = AddChildBefore(eltClipItem, "filter", "sourcetrack");
            XmlElement eltEffect = ExportEffect(eltFilter, "Basic Motion", "basic", "motion", "motion", "video");

            // Keyframes are processed in list order, so inserted keyframes follow that order.
            foreach (VideoMotionKeyframe keyframe in trackEvent.VideoMotion.Keyframes)
            {
                // Crop and rotation on a keyframe are logged but not exported in scale mode.
                if (VegasCommon.IsPanCropCrop(trackEvent, keyframe))
                {
                    log(string.Format(Fcp7ExportRes.IgnoreLogEventCropAfterScale, (trackEvent.Start + keyframe.Position).ToString(), trackEvent.Track.DisplayIndex));
                }
                if (VegasCommon.IsPanCropRotate(trackEvent, keyframe))
                {
                    log(string.Format(Fcp7ExportRes.IgnoreLogEventRotateAfterScale, (trackEvent.Start + keyframe.Position).ToString(), trackEvent.Track.DisplayIndex));
                }

                // Frame width is the bottom edge and height the left edge of the keyframe's
                // quadrilateral.
                float curKfWidth = VegasCommon.GetLineLength(keyframe.BottomRight, keyframe.BottomLeft);
                float curKfHeight = VegasCommon.GetLineLength(keyframe.BottomLeft, keyframe.TopLeft);

                // Helper
                VideoMotionVertex curKfCenter = new VideoMotionVertex((keyframe.TopLeft.X + keyframe.BottomRight.X) / 2, (keyframe.TopLeft.Y + keyframe.BottomRight.Y) / 2);

                // Convert to FCP normalized coordinates
                float anchorHoriz = (mediaHalfWidth - curKfCenter.X) / curKfWidth;
                // Anchor is the media center minus the frame center, divided by frame size.
                // Example: 1920 by 1080 media, frame 960 wide centered at x 1200: (960 - 1200) /
                // 960 = -0.25.
                float anchorVert = (mediaHalfHeight - curKfCenter.Y) / curKfHeight;

                // Export AnchorPoint
                if (eltAnchorPointKf == null)
                {
                    // Created once; its constant value is the first keyframe's anchor.
                    eltAnchorPointKf = ExportPanCropCoordinateParam(eltEffect, "Center", "center", anchorHoriz.ToString(), anchorVert.ToString());
                }

                // Keyframes are inserted before the value element, so they precede it in the
                // parameter.
                XmlElement eltAnchorPointKfValue = AddChildBefore(eltAnchorPointKf, "keyframe", "value");
                XmlHelper.ChildString(eltAnchorPointKfValue, "when", keyframe.Position.FrameCount.ToString());
                XmlElement eltAnchorPointKfValueValue = XmlHelper.AddChild(eltAnchorPointKfValue, "value");
                XmlHelper.ChildString(eltAnchorPointKfValueValue, "horiz", anchorHoriz.ToString());
                XmlHelper.ChildString(eltAnchorPointKfValueValue, "vert", anchorVert.ToString());

                // Export NonUniformScaleXY

                float mediaRatio = mediaWidth / mediaHeight;
                // Aspect compares frame and media ratios. Example: 1920 by 1080 media (ratio 1.78)
                // and a 1920 by 720 frame (ratio 2.67) give (2.67 / 1.78 - 1) * 100 = 50, and
                // scale is then measured on heights. A narrower frame gives a negative value
                // measured on widths; equal ratios give 0 on widths.
                float currentKfRatio = curKfWidth / curKfHeight;
                float mediaSize = mediaWidth;
                float kfSize = curKfWidth;
                float nonUniformScaleXY = 0;
                if (currentKfRatio > mediaRatio)
                {
                    nonUniformScaleXY = (currentKfRatio / mediaRatio - 1) * 100;
                    mediaSize = mediaHeight;
                    kfSize = curKfHeight;
                }
                else if (currentKfRatio < mediaRatio)
                {
                    nonUniformScaleXY = -(mediaRatio / currentKfRatio - 1) * 100;
                    mediaSize = mediaWidth;
                    kfSize = curKfWidth;
                }

                // The Distort filter is created once, on the first keyframe, as its own filter
                // before sourcetrack.
                if (eltRatioKf == null)
                {
                    XmlElement eltRatioFilter = AddChildBefore(eltClipItem, "filter", "sourcetrack");
                    XmlElement eltRatioEffect = ExportEffect(eltRatioFilter, "Distort", "deformation", "motion", "motion", "video");
                    eltRatioKf = ExportEffectParam(eltRatioEffect, "Aspect", "aspect", "-10000", "10000", null, nonUniformScaleXY.ToString());
                }

                // Every keyframe gets an aspect keyframe, including when the value is 0.
                XmlElement eltRatioValue = AddChildBefore(eltRatioKf, "keyframe", "value");
                XmlHelper.ChildString(eltRatioValue, "when", keyframe.Position.FrameCount.ToString());
                XmlHelper.ChildString(eltRatioValue, "value", nonUniformScaleXY.ToString());

                // Export percent
                if (curKfWidth < 0 || curKfHeight < 0)
                {
                    // A negative frame size is logged and ends the whole loop, so this and all
                    // later keyframes get no scale keyframe, and later keyframes get no anchor or
                    // aspect either.
                    log(string.Format(Fcp7ExportRes.IgnoreLogEventNegativeScale, (trackEvent.Start), trackEvent.Track.DisplayIndex));
                    return;
                }

                // Scale is media size over frame size as a percentage: 1080 over 720 gives 150,
                // and a frame half the media width at equal ratio gives 200.
                float scale = mediaSize / kfSize * 100;

                // Created once with the first keyframe's scale as the constant value.
                if (eltScaleKf == null)
                {
                    eltScaleKf = ExportEffectParam(eltEffect, "Scale", "scale", "0", "1000", null, scale.ToString());
                }

                XmlElement eltScaleKfValue = AddChildBefore(eltScaleKf, "keyframe", "value");
                XmlHelper.ChildString(eltScaleKfValue, "when", keyframe.Position.FrameCount.ToString());
                XmlHelper.ChildString(eltScaleKfValue, "value", scale.ToString());
            }
        }

        /// <summary>
        /// Crop export for a pan/crop that only crops. Each keyframe becomes edge percentages
        /// clamped to 0 to 100, and the left, right, top and bottom parameters are created on the
        /// first keyframe.
        /// </summary>
        private void ExportPanCropCrop(XmlElement eltClipItem, VideoEvent trackEvent)
        {
            XmlElement eltFilter = AddChildBefore(eltClipItem, "filter", "sourcetrack");
            XmlElement eltEffect = ExportEffect(eltFilter, "Crop", "crop", "motion", "motion", "video");

            float mediaWidth = ((VideoStream)trackEvent.ActiveTake.MediaStream).Width;
            float mediaHeight = ((VideoStream)trackEvent.ActiveTake.MediaStream).Height;
            float mediaHalfWidth = ((VideoStream)trackEvent.ActiveTake.MediaStream).Width / 2;
            float mediaHalfHeight = ((VideoStream)trackEvent.ActiveTake.MediaStream).Height / 2;

            XmlElement eltLeftKf = null;
            XmlElement eltRightKf = null;
            XmlElement eltTopKf = null;
            XmlElement eltBottomKf = null;

            // Scale and rotation on a keyframe are logged but not exported in crop mode.
            foreach (VideoMotionKeyframe keyframe in trackEvent.VideoMotion.Keyframes)
            {
                if (VegasCommon.IsPanCropScale(trackEvent, keyframe))
                {
                    log(string.Format(Fcp7ExportRes.IgnoreLogEventScaleAfterCrop, (trackEvent.Start + keyframe.Position).ToString(), trackEvent.Track.DisplayIndex));
                }
                if (VegasCommon.IsPanCropRotate(trackEvent, keyframe))
                {
                    log(string.Format(Fcp7ExportRes.IgnoreLogEventRotateAfterCrop, (trackEvent.Start + keyframe.Position).ToString(), trackEvent.Track.DisplayIndex));
                }

                // Frame width is the bottom edge and height the left edge of the keyframe's
                // quadrilateral.
                float curKfWidth = VegasCommon.GetLineLength(keyframe.BottomRight, keyframe.BottomLeft);
                float curKfHeight = VegasCommon.GetLineLength(keyframe.BottomLeft, keyframe.TopLeft);

                // Helper
                VideoMotionVertex curKfCenter = new VideoMotionVertex((keyframe.TopLeft.X + keyframe.BottomRight.X) / 2, (keyframe.TopLeft.Y + keyframe.BottomRight.Y) / 2);

                // Export left, right, top, and bottom keyframes
                float leftValue = 0;
                // All four edges start at 0 and are built from a center offset plus an even share
                // of the uncovered area.
                float rightValue = 0;
                float topValue = 0;
                float bottomValue = 0;

                // Shifting the frame center moves the left and right crops in opposite directions.
                // Example: center x 1200 on 1920-wide media gives (1200 - 960) / 1920 * 100 =
                // 12.5.
                float keyframeLeftDelta = (curKfCenter.X - mediaHalfWidth) / mediaWidth * 100;

                leftValue += keyframeLeftDelta;
                rightValue -= keyframeLeftDelta;

                // Same for the vertical axis; top and bottom move in opposite directions.
                float keyframeTopDelta = (curKfCenter.Y - mediaHalfHeight) / mediaHeight * 100;

                topValue += keyframeTopDelta;
                bottomValue -= keyframeTopDelta;

                // Example: 1920 by 1080 media and a 960 by 540 frame leave 50 percent uncovered
                // each way; centered, every edge is 25, and with the 12.5 shift above left becomes
                // 37.5 and right 12.5.
                float additionalHoriz = (mediaWidth - curKfWidth) / mediaWidth * 100;
                float additionalVert = (mediaHeight - curKfHeight) / mediaHeight * 100;

                leftValue += additionalHoriz / 2;
                // Clamping keeps each edge in 0 to 100, so a frame larger than the media crops
                // nothing on that side.
                leftValue = ((leftValue < 0 || leftValue > 100) ? (leftValue < 0 ? 0 : 100) : leftValue);
                
                rightValue += additionalHoriz / 2;
                rightValue = ((rightValue < 0 || rightValue > 100) ? (rightValue < 0 ? 0 : 100) : rightValue);

                topValue += additionalVert / 2;
                topValue = ((topValue < 0 || topValue > 100) ? (topValue < 0 ? 0 : 100) : topValue);

                bottomValue += additionalVert / 2;
                bottomValue = ((bottomValue < 0 || bottomValue > 100) ? (bottomValue < 0 ? 0 : 100) : bottomValue);

                // Export left keyframe
                if (eltLeftKf == null)
                {
                    // Each edge parameter is created once, with its first keyframe value as the
                    // constant.
                    eltLeftKf = ExportEffectParam(eltEffect, "left", "left", "0", "100", null, leftValue.ToString());
                }
                XmlElement eltLeftKfValue = AddChildBefore(eltLeftKf, "keyframe", "value");
                XmlHelper.ChildString(eltLeftKfValue, "when", keyframe.Position.FrameCount.ToString());
                XmlHelper.ChildString(eltLeftKfValue, "value", leftValue.ToString());

                // Export right keyframe
                if (eltRightKf == null)
                {
                    eltRightKf = ExportEffectParam(eltEffect, "right", "right", "0", "100", null, rightValue.ToString());
                }
                XmlElement elRightKfValue = AddChildBefore(eltRightKf, "keyframe", "value");
                XmlHelper.ChildString(elRightKfValue, "when", keyframe.Position.FrameCount.ToString());
                XmlHelper.ChildString(elRightKfValue, "value", rightValue.ToString());

                // Export top keyframe
                if (eltTopKf == null)
                {
                    eltTopKf = ExportEffectParam(eltEffect, "top", "top", "0", "100", null, topValue.ToString());
                }
                XmlElement eltTopKfValue = AddChildBefore(eltTopKf, "keyframe", "value");
                XmlHelper.ChildString(eltTopKfValue, "when", keyframe.Position.FrameCount.ToString());
                XmlHelper.ChildString(eltTopKfValue, "value", topValue.ToString());

                // Export bottom keyframe
                if (eltBottomKf == null)
                {
                    eltBottomKf = ExportEffectParam(eltEffect, "bottom", "bottom", "0", "100", null, bottomValue.ToString());
                }
                XmlElement eltBottomKfValue = AddChildBefore(eltBottomKf, "keyframe", "value");
                XmlHelper.ChildString(eltBottomKfValue, "when", keyframe.Position.FrameCount.ToString());
                XmlHelper.ChildString(eltBottomKfValue, "value", bottomValue.ToString());
            }
        }

        /// <summary>
        /// Basic Motion export for a pan/crop that rotates: each keyframe writes an anchor keyframe
        /// and a rotation keyframe, with both parameters created on the first keyframe.
        /// </summary>
        private void ExportPanCropRotate(XmlElement eltClipItem, VideoEvent trackEvent)
        {
            float mediaHalfWidth = ((VideoStream)trackEvent.ActiveTake.MediaStream).Width / 2; 
            float mediaHalfHeight = ((VideoStream)trackEvent.ActiveTake.MediaStream).Height / 2;

            XmlElement eltAnchorPointKf = null;
            XmlElement eltRotationKf = null;

            XmlElement eltFilter = AddChildBefore(eltClipItem, "filter", "sourcetrack");
            XmlElement eltEffect = ExportEffect(eltFilter, "Basic Motion", "basic", "motion", "motion", "video");

            // export keyframes
            foreach (VideoMotionKeyframe keyframe in trackEvent.VideoMotion.Keyframes)
            {
                // Scale and crop on a keyframe are logged but not exported in rotate mode.
                if (VegasCommon.IsPanCropScale(trackEvent, keyframe))
                {
                    log(string.Format(Fcp7ExportRes.IgnoreLogEventScaleAfterRotate, (trackEvent.Start + keyframe.Position).ToString(), trackEvent.Track.DisplayIndex));
                }
                if (VegasCommon.IsPanCropCrop(trackEvent, keyframe))
                {
                    log(string.Format(Fcp7ExportRes.IgnoreLogEventCropAfterRotate, (trackEvent.Start + keyframe.Position).ToString(), trackEvent.Track.DisplayIndex));
                }

                // Frame width is the bottom edge and height the left edge of the keyframe's
                // quadrilateral.
                float curKfWidth = VegasCommon.GetLineLength(keyframe.BottomRight, keyframe.BottomLeft);
                float curKfHeight = VegasCommon.GetLineLength(keyframe.BottomLeft, keyframe.TopLeft);

                // Convert to FCP normalized coordinates
                string anchorHoriz = ((keyframe.Center.X - mediaHalfWidth) / curKfWidth).ToString();
                // Unlike scale mode, this anchor is the keyframe center minus the media center,
                // over frame size: center x 1200 on 1920-wide media with a 960-wide frame gives
                // 0.25.
                string anchorVert = ((keyframe.Center.Y - mediaHalfHeight) / curKfHeight).ToString();


                // The anchor parameter is created once, with the first keyframe's value as its
                // constant.
                if (eltAnchorPointKf == null)
                {
                    eltAnchorPointKf = ExportPanCropCoordinateParam(eltEffect, "Anchor Point", "centerOffset", anchorHoriz, anchorVert);
                }

                XmlElement eltAnchorPointKfValue = AddChildBefore(eltAnchorPointKf, "keyframe", "value");
                XmlHelper.ChildString(eltAnchorPointKfValue, "when", keyframe.Position.FrameCount.ToString());
                XmlElement eltAnchorPointKfValueValue = XmlHelper.AddChild(eltAnchorPointKfValue, "value");
                XmlHelper.ChildString(eltAnchorPointKfValueValue, "horiz", anchorHoriz);
                XmlHelper.ChildString(eltAnchorPointKfValueValue, "vert", anchorVert);

                // Export rotation keyframes
                double rotationInDegrees = -keyframe.Rotation / (2 * Math.PI * 100) * 36000;

                // rotationInDegrees negates Rotation and scales it by 180 over pi: a Rotation of
                // pi/2 gives -90.
                if (eltRotationKf == null)
                {
                    eltRotationKf = ExportEffectParam(eltEffect, "Rotation", "rotation", "-8640", "8640", null, rotationInDegrees.ToString());
                }

                XmlElement eltRotationKfValue = AddChildBefore(eltRotationKf, "keyframe", "value");
                XmlHelper.ChildString(eltRotationKfValue, "when", keyframe.Position.FrameCount.ToString());
                XmlHelper.ChildString(eltRotationKfValue, "value", rotationInDegrees.ToString());
            }
        }

        /// <summary>
        /// Shared signature of the three pan/crop exporters so ExportPanCrop can choose one and
        /// call it once.
        /// </summary>
        private delegate void PanCropExportDelegate(XmlElement eltClipItem, VideoEvent trackEvent);

        /// <summary>
        /// Picks one pan/crop exporter by the kind VegasCommon reports for the event.
        /// </summary>
        private void ExportPanCrop(XmlElement eltClipItem, VideoEvent trackEvent)
        {
            PanCropExport exportType = VegasCommon.GetPanCropExportType(trackEvent);
            PanCropExportDelegate exportDelegate;

            // Scale, Crop and Rotate each select their exporter; any other value exports no
            // pan/crop.
            switch (exportType)
            {
                case PanCropExport.Scale:
                    exportDelegate = ExportPanCropScale;
                    break;
                case PanCropExport.Crop:
                    exportDelegate = ExportPanCropCrop;
                    break;
                case PanCropExport.Rotate:
                    exportDelegate = ExportPanCropRotate;
                    break;
                // Mixed pan/crop is logged with the event start and track index and nothing is
                // exported.
                case PanCropExport.Mixed:
                    log(string.Format(Fcp7ExportRes.IgnoreLogEventPanCropMixed, (trackEvent.Start), trackEvent.Track.DisplayIndex));
                    return;
                // Any other kind returns without writing or logging.
                default:
                    return;
            }

            exportDelegate(eltClipItem, trackEvent);
        }

        /// <summary>
        /// Video filter order is speed (when needed), opacity, then pan/crop; each inserts before
        /// sourcetrack, so XML order matches call order.
        /// </summary>
        private void ExportVideoFilters(XmlElement eltClipItem, VideoEvent trackEvent, int trackIdx)
        {
            ExportEventSpeed(eltClipItem, trackEvent);

            ExportEventOpacityAndCompositeLevel(eltClipItem, trackEvent);

            ExportPanCrop(eltClipItem, trackEvent);
        }

        /// <summary>
        /// Scans tracks in project order and, on video tracks, their events in order. Returns the
        /// first event with an active take whose media is not generated, or null when none
        /// qualifies.
        /// </summary>
        private VideoEvent GetFirstVideoEvent(Project project)
        {
            foreach (Track track in project.Tracks)
            {
                if (track.MediaType == MediaType.Video)
                {
                    foreach (TrackEvent videoEvent in track.Events)
                    {
                        // Events without an active take are skipped so the stream lookup in
                        // ExportProjectVideoFormat has a take to read.
                        if (videoEvent.ActiveTake != null)
                        {
                            if (!VegasCommon.IsMediaGenerated(videoEvent.ActiveTake.Media))
                            {
                                return (VideoEvent)videoEvent;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Writes the sequence's video format: size, pixel aspect, field order and rate from
        /// project settings. colordepth and codec are added only when a usable first video event
        /// exists.
        /// </summary>
        private void ExportProjectVideoFormat(XmlElement parent, Project project)
        {
            XmlElement eltFormat = XmlHelper.AddChild(parent, "format");

            XmlElement eltSampleChar = XmlHelper.AddChild(eltFormat, "samplecharacteristics");
            XmlHelper.ChildInt32(eltSampleChar, "width", project.Video.Width);
            XmlHelper.ChildInt32(eltSampleChar, "height", project.Video.Height);
            ExportPAR(eltSampleChar, project.Video.PixelAspectRatio);
            ExportFieldOrder(eltSampleChar, project.Video.FieldOrder);
            ExportFrameRate(eltSampleChar, project.Video.FrameRate, frameRatePropertyOrder.Normal);
           
            // The codec comes from the first qualifying event's stream, not from project settings.
            VideoEvent videoEvent = GetFirstVideoEvent(project);

            if (videoEvent != null)
            {
                VideoStream videoStream = (VideoStream)videoEvent.ActiveTake.MediaStream;

                // colordepth is always 24 when written.
                XmlHelper.ChildString(eltSampleChar, "colordepth", "24");
                ExportCodec(eltSampleChar, videoStream);
            }
        }

        /// <summary>
        /// Maps the stream's Format text to a four-character codec code, using size, rounded frame
        /// rate and interlacing for the formats that need them. Formats not listed, or combinations
        /// not matched, produce a warning and no codec element.
        /// </summary>
        private void ExportCodec(XmlElement parent, VideoStream stream)
        {
            string codecTypeCode = null;
            // The rate is rounded to two decimals before comparisons, e.g. 29.97003 becomes 29.97
            // and 23.976 becomes 23.98, so it equals the float literals below.
            float frameRate = float.Parse(stream.FrameRate.ToString("0.00"));
            // isUpField is true for either field order, so it separates interlaced streams from
            // progressive or unspecified ones.
            bool isUpField = (stream.FieldOrder == VideoFieldOrder.UpperFieldFirst || stream.FieldOrder == VideoFieldOrder.LowerFieldFirst);
            // Format is matched as exact text; anything else leaves codecTypeCode null.
            switch (stream.Format)
            {
                case "Apple ProRes 422":
                    codecTypeCode = "apcn";
                    break;
                case "Apple ProRes 422 (HQ)":
                    codecTypeCode = "apch";
                    break;
                case "Apple ProRes 422 (LT)":
                    codecTypeCode = "apcs";
                    break;
                case "Apple ProRes 422 (Proxy)":
                    codecTypeCode = "apco";
                    break;
                case "Apple ProRes 4444":
                    codecTypeCode = "ap4h";
                    break;
                case "DV - PAL":
                    codecTypeCode = "dvcp";
                    break;
                case "DVCPRO - PAL":
                    codecTypeCode = "dvpp";
                    break;
                case "DV":
                    // This case uses the rounded rate; the DV 25Mbps and IMX cases below pass the
                    // unrounded stream rate to IsNTSC.
                    if (VegasCommon.IsNTSC(frameRate))
                        codecTypeCode = "dvc ";
                    else
                        codecTypeCode = "dvcp";
                    break;
                case "DV/DVCPRO - NTSC":
                case "DV (removing 2-3-3-2 pulldown)":
                    codecTypeCode = "dvc ";
                    break;
                case "H.261":
                    codecTypeCode = "h261";
                    break;
                case "H.263":
                    codecTypeCode = "h263";
                    break;
                case "AVC":
                    codecTypeCode = "avc1";
                    break;
                case "MPEG-4 Video":
                    codecTypeCode = "mp4v";
                    break;
                case "Sorenson Video 3":
                    codecTypeCode = "SVQ3";
                    break;
                case "MPEG-2 HD, 25Mbps(CBR) - SP":
                case "MPEG-2 HD, 35Mbps(VBR) - HQ":
                case "MPEG-2":
                    // The HQ variant skips the first two checks, so only the later size and rate
                    // checks apply to it. The chain stops at the first match; e.g. 1440 by 1080 at
                    // 25 interlaced takes the first branch, before the later 1440 by 1080 at 25
                    // branch.
                    bool isHdvCandidate = stream.Format != "MPEG-2 HD, 35Mbps(VBR) - HQ";
                    // MPEG
                    if (isHdvCandidate && stream.Width == 1440 && stream.Height == 1080 && frameRate == 25 && isUpField)
                        codecTypeCode = "hdv3";
                    else if (isHdvCandidate && stream.Width == 1440 && stream.Height == 1080 && frameRate == 29.97f && isUpField)
                        codecTypeCode = "hdv2";
                    // XDCAM
                    else if (stream.Width == 1440 && stream.Height == 1080 && frameRate == 23.98f && !isUpField)
                        codecTypeCode = "xdv6";
                    else if (stream.Width == 1440 && stream.Height == 1080 && frameRate == 25 && isUpField)
                        codecTypeCode = "xdv3";
                    else if (stream.Width == 1440 && stream.Height == 1080 && frameRate == 29.97f && isUpField)
                        codecTypeCode = "xdv2";
                    else if (stream.Width == 1280 && stream.Height == 720 && frameRate == 23.98f && !isUpField)
                        codecTypeCode = "xdv4";
                    else if (stream.Width == 1280 && stream.Height == 720 && frameRate == 50 && !isUpField)
                        codecTypeCode = "xdva";
                    else if (stream.Width == 1280 && stream.Height == 720 && frameRate == 59.94f && !isUpField)
                        codecTypeCode = "xdv9";
                    else if (stream.Width == 1920 && stream.Height == 1080 && frameRate == 23.98f && !isUpField)
                        codecTypeCode = "xdvd";
                    else if (stream.Width == 1920 && stream.Height == 1080 && frameRate == 25f && isUpField)
                        codecTypeCode = "xdvc";
                    else if (stream.Width == 1920 && stream.Height == 1080 && frameRate == 29.97f && isUpField)
                        codecTypeCode = "xdvb";
                    else if (stream.Width == 1920 && stream.Height == 1080 && frameRate == 29.97f && !isUpField)
                        codecTypeCode = "xdvf";
                    break;
                // Only the listed size, rate and field combinations produce a code; others fall
                // through to the warning.
                case "MPEG-2 HD, 50Mbps(CBR)":           // XDCAM HD
                    if (stream.Width == 1280 && stream.Height == 720 && frameRate == 50 && !isUpField)
                        codecTypeCode = "xd5a";
                    else if (stream.Width == 1280 && stream.Height == 720 && frameRate == 59.94f && !isUpField)
                        codecTypeCode = "xd59";
                    else if (stream.Width == 1920 && stream.Height == 1080 && frameRate == 23.98f && !isUpField)
                        codecTypeCode = "xd5d";
                    else if (stream.Width == 1920 && stream.Height == 1080 && frameRate == 25 && isUpField)
                        codecTypeCode = "xd5c";
                    else if (stream.Width == 1920 && stream.Height == 1080 && frameRate == 29.97f && isUpField)
                        codecTypeCode = "xd5b";
                    break;
                case "DV, 25Mbps":                      // DV25
                    // Chooses between two codes by whether the raw stream rate counts as NTSC.
                    if (VegasCommon.IsNTSC(stream.FrameRate))
                        codecTypeCode = "dvc ";
                    else
                        codecTypeCode = "dvcp";
                    break;
                case "IMX, 50Mbps":                     // IMX50
                    if (VegasCommon.IsNTSC(stream.FrameRate))
                        codecTypeCode = "mx5n";
                    else
                        codecTypeCode = "mx5p";
                    break;
            }

            // No code means no codec element; the warning is the only trace.
            if (codecTypeCode == null)
            {
                log(Fcp7ExportRes.WarningLogNoCodec);
                return;
            }

            // The code sits in codec, appspecificdata, data, qtcodec; the application fields are
            // added to appspecificdata afterwards.
            XmlElement eltCodec = XmlHelper.AddChild(parent, "codec");
            XmlElement eltAppSpecific = XmlHelper.AddChild(eltCodec, "appspecificdata");
            XmlElement eltData = XmlHelper.AddChild(eltAppSpecific, "data");
            XmlElement eltQtCodec = XmlHelper.AddChild(eltData, "qtcodec");

            XmlHelper.ChildString(eltAppSpecific, "appname", "Final Cut Pro");
            XmlHelper.ChildString(eltAppSpecific, "appmanufacturer", "Apple Inc.");
            XmlHelper.ChildString(eltAppSpecific, "appversion", "7.0");
            XmlHelper.ChildString(eltQtCodec, "codectypecode", codecTypeCode);
        }

        /// <summary>
        /// Audio format block for a stream: bit depth and sample rate under samplecharacteristics,
        /// with the sample rate cast to an unsigned integer.
        /// </summary>
        private void ExportProjectAudioFormat(XmlElement parent, AudioStream stream)
        {
            XmlElement eltFormat = XmlHelper.AddChild(parent, "format");
            XmlElement eltSampleChar = XmlHelper.AddChild(eltFormat, "samplecharacteristics");

            XmlHelper.ChildUInt32(eltSampleChar, "depth", stream.BitDepth);
            XmlHelper.ChildUInt32(eltSampleChar, "samplerate", (uint)stream.SampleRate);
        }

        /// <summary>
        /// Names the pixel aspect ratio by exact comparison with a fixed list of values; anything
        /// else, e.g. 1.0, stays Square. The anamorphic flag is computed separately.
        /// </summary>
        private void ExportPAR(XmlElement parent, double par)
        {
            string sPar = "Square";
            // IsAnamorphic decides the flag independently of the label chosen below.
            bool anamorphic = VegasCommon.IsAnamorphic(par);

            // Exact double equality: a ratio differing in the last digit falls through to Square.
            if (1.0925925925925926 == par)
                sPar = "PAL-601";
            else if (1.4567901234567902 == par)
                sPar = "PAL-601";
            else if (0.9090909090909091 == par)
                sPar = "NTSC-601";
            else if (1.2121212121212122 == par)
                sPar = "NTSC-601";
            else if (1.3333333333333333 == par)
                sPar = "HD-(1440x1080)";

            // Written as pixelaspectratio then anamorphic, whose value is TRUE or FALSE.
            XmlHelper.ChildString(parent, "pixelaspectratio", sPar);
            XmlHelper.ChildString(parent, "anamorphic", anamorphic.ToString().ToUpper());
        }

        /// <summary>
        /// Upper and lower field orders map to their names; any other order becomes none.
        /// </summary>
        private void ExportFieldOrder(XmlElement parent, VideoFieldOrder order)
        {
            string fieldDominance = "none";
            switch (order)
            {
                case VideoFieldOrder.UpperFieldFirst:
                    fieldDominance = "upper";
                    break;
                case VideoFieldOrder.LowerFieldFirst:
                    fieldDominance = "lower";
                    break;
            }

            XmlHelper.ChildString(parent, "fielddominance", fieldDominance);
        }

        /// <summary>
        /// Same format block as the stream overload, taking bit depth and sample rate from project
        /// audio settings.
        /// </summary>
        private void ExportProjectAudioFormat(XmlElement parent, ProjectAudioProperties props)
        {
            XmlElement eltFormat = XmlHelper.AddChild(parent, "format");

            XmlElement eltSampleChar = XmlHelper.AddChild(eltFormat, "samplecharacteristics");
            XmlHelper.ChildUInt32(eltSampleChar, "depth", props.BitDepth);
            XmlHelper.ChildUInt32(eltSampleChar, "samplerate", props.SampleRate);
        }

        /// <summary>
        /// Builds a detached parameter: name, parameterid, optional valuemin and valuemax, then the
        /// given value element last, so keyframes inserted before the value come after the limits.
        /// </summary>
        private XmlElement ExportParameter(string parameterId, string name, XmlElement value, string valueMin, string valueMax)
        {
            XmlElement el = doc.CreateElement("parameter");
            XmlHelper.ChildString(el, "name", name);
            XmlHelper.ChildString(el, "parameterid", parameterId);
            if (valueMin != null)
            {
                XmlHelper.ChildString(el, "valuemin", valueMin);
            }
            if (valueMax != null)
            {
                XmlHelper.ChildString(el, "valuemax", valueMax);
            }
            // The value element is moved into this parameter, so one value element cannot serve
            // two parameters.
            el.AppendChild(value);
            return el;
        }

        /// <summary>
        /// Signature of the per-transition parameter handlers: each reads one OFX parameter and
        /// fills the param table (name, id, limits, value element) and may change the effect table,
        /// e.g. reverse, name or extra params.
        /// </summary>
        public delegate void ParamDelegate(OFXParameter effectParam, Hashtable param, Hashtable effect, TrackEvent trackEvent);

        /// <summary>
        /// Moves a 0 to 1 center into a range centered on 0 with the vertical axis flipped.
        /// </summary>
        private void ExportCenterParam(OFXDouble2DParameter effectParam, Hashtable param)
        {
            param["name"] = "Center";
            param["id"] = "center";
            // Example: a center of (0.75, 0.25) gives horiz 0.25 and vert 0.25.
            double x = effectParam.Value.X - 0.5;
            double y = -(effectParam.Value.Y - 0.5);
            XmlHelper.ChildString(((XmlElement)param["value"]), "horiz", x.ToString());
            XmlHelper.ChildString(((XmlElement)param["value"]), "vert", y.ToString());
        }

        /// <summary>
        /// Border size scaled to percent: 0.05 becomes 5 in a 0 to 100 range.
        /// </summary>
        private void ExportBorderSizeParam(OFXDoubleParameter effectParam, Hashtable param)
        {
            param["name"] = "Border";
            param["id"] = "borderwidth";
            param["valueMin"] = "0";
            param["valueMax"] = "100";
            ((XmlElement)param["value"]).InnerText = (effectParam.Value * 100).ToString();
        }

        /// <summary>
        /// Border color channels scaled from 0 to 1 up to 0 to 255, e.g. a channel of 1 becomes
        /// 255.
        /// </summary>
        private void ExportBorderColorParam(OFXRGBParameter effectParam, Hashtable param)
        {
            param["name"] = "Color";
            param["id"] = "bordercolor";
            XmlHelper.ChildString(((XmlElement)param["value"]), "alpha", (effectParam.Value.A * 255).ToString());
            XmlHelper.ChildString(((XmlElement)param["value"]), "red", (effectParam.Value.R * 255).ToString());
            XmlHelper.ChildString(((XmlElement)param["value"]), "green", (effectParam.Value.G * 255).ToString());
            XmlHelper.ChildString(((XmlElement)param["value"]), "blue", (effectParam.Value.B * 255).ToString());
        }

        /// <summary>
        /// Effect table setup for the zoom transition: name, id, category, wipe code and its
        /// parameter handler.
        /// </summary>
        private void ExportSonyZoom(Hashtable effect)
        {
            effect["name"] = effect["id"] = "Zoom";
            effect["category"] = "3D Simulation";
            effect["wipecode"] = "22";
            effect["param_delegate"] = new ParamDelegate(ExportSonyZoomParam);
        }

        /// <summary>
        /// Center, border size and border color map through the shared helpers; a Direction of Zoom
        /// out sets reverse. Other parameters leave param empty, so they are dropped.
        /// </summary>
        private void ExportSonyZoomParam(OFXParameter effectParam, Hashtable param, Hashtable effect, TrackEvent trackEvent)
        {
            switch (effectParam.Name)
            {
                case "Center":
                    ExportCenterParam((OFXDouble2DParameter)effectParam, param);
                    break;
                case "BorderSize":
                    ExportBorderSizeParam((OFXDoubleParameter)effectParam, param);
                    break;
                case "BorderColor":
                    ExportBorderColorParam((OFXRGBParameter)effectParam, param);
                    break;
                case "Direction":
                    if (((OFXChoiceParameter)effectParam).Value.Name == "Zoom out")
                    {
                        effect["reverse"] = "TRUE";
                    }
                    break;
            }
        }

        /// <summary>
        /// Effect table setup for the split transition, mapped to an iris with its own parameter
        /// handler.
        /// </summary>
        private void ExportSonySplit(Hashtable effect)
        {
            effect["name"] = effect["id"] = "Cross Iris";
            effect["category"] = "Iris";
            effect["wipecode"] = "12";
            effect["param_delegate"] = new ParamDelegate(ExportSonySplitParam);
        }

        /// <summary>
        /// Same shared mappings as the zoom handler; a Direction of In sets reverse.
        /// </summary>
        private void ExportSonySplitParam(OFXParameter effectParam, Hashtable param, Hashtable effect, TrackEvent trackEvent)
        {
            switch (effectParam.Name)
            {
                case "Center":
                    ExportCenterParam((OFXDouble2DParameter)effectParam, param);
                    break;
                case "BorderSize":
                    ExportBorderSizeParam((OFXDoubleParameter)effectParam, param);
                    break;
                case "BorderColor":
                    ExportBorderColorParam((OFXRGBParameter)effectParam, param);
                    break;
                case "Direction":
                    if (((OFXChoiceParameter)effectParam).Value.Name == "In")
                    {
                        effect["reverse"] = "TRUE";
                    }
                    break;
            }
        }

        /// <summary>
        /// Name, id and category are all one value, and wipe code 0.
        /// </summary>
        private void ExportSonyPagePeel(Hashtable effect)
        {
            effect["name"] = effect["id"] = effect["category"] = "Page Peel";
            effect["wipecode"] = "0";
            effect["param_delegate"] = new ParamDelegate(ExportSonyPagePeelParam);
        }

        /// <summary>
        /// PeelAngle and FoldRadius are the only parameters written for this transition.
        /// </summary>
        private void ExportSonyPagePeelParam(OFXParameter effectParam, Hashtable param, Hashtable effect, TrackEvent trackEvent)
        {
            switch (effectParam.Name)
            {
                // Direction is the peel angle minus 90, e.g. 135 becomes 45.
                case "PeelAngle":
                    param["name"] = "Direction";
                    param["id"] = "direction";
                    param["valueMin"] = "-720";
                    param["valueMax"] = "720";
                    ((XmlElement)param["value"]).InnerText = (((OFXDoubleParameter)effectParam).Value - 90).ToString();
                    break;
                // Radius is scaled into 1 to 160.
                case "FoldRadius":
                    param["name"] = "Radius";
                    param["id"] = "radius";
                    param["valueMin"] = "1";
                    param["valueMax"] = "160";
                    double sonyRadius = ((OFXDoubleParameter)effectParam).Value;
                    // A radius of 0 becomes 0.1; otherwise it is multiplied by 160, so 0.5 gives
                    // 80.
                    if (sonyRadius == 0) 
                        sonyRadius = 0.1;
                    else
                        sonyRadius *= 160;

                    ((XmlElement)param["value"]).InnerText = sonyRadius.ToString();
                    break;
            }
        }

        /// <summary>
        /// Only category, wipe code and handler are set here; the Arms parameter may set the name.
        /// </summary>
        private void ExportSonyStarWipe(Hashtable effect)
        {
            effect["category"] = "Iris";
            effect["wipecode"] = "18";
            effect["param_delegate"] = new ParamDelegate(ExportSonyStarWipeParam);
        }

        /// <summary>
        /// Center, border and color use the shared helpers; Cycles above 1 and Angle above 0 are
        /// only logged.
        /// </summary>
        private void ExportSonyStarWipeParam(OFXParameter effectParam, Hashtable param, Hashtable effect, TrackEvent trackEvent)
        {
            switch (effectParam.Name)
            {
                case "Center":
                    ExportCenterParam((OFXDouble2DParameter)effectParam, param);
                    break;
                case "Border":
                    ExportBorderSizeParam((OFXDoubleParameter)effectParam, param);
                    break;
                case "BorderColor":
                    ExportBorderColorParam((OFXRGBParameter)effectParam, param);
                    break;
                case "Direction":
                    if (((OFXChoiceParameter)effectParam).Value.Name == "Reverse")
                        effect["reverse"] = "TRUE";
                    break;
                case "Arms":
                    // Two arms switch name and id to Diamond Iris.
                    int arms = ((OFXIntegerParameter)effectParam).Value;
                    if (arms == 2)
                        effect["name"] = effect["id"] = "Diamond Iris";
                    break;
                case "Ratio":
                    double ratio = ((OFXDoubleParameter)effectParam).Value;
                    break;
                case "Cycles":
                    // More than one cycle is logged, not exported.
                    if (((OFXIntegerParameter)effectParam).Value > 1)
                        log(string.Format(Fcp7ExportRes.IgnoreLogEventStarWipeNoCycles, trackEvent.Start, trackEvent.Track.DisplayIndex));
                    break;
                case "Angle":
                    if (((OFXDoubleParameter)effectParam).Value > 0)
                        log(string.Format(Fcp7ExportRes.IgnoreLogEventStarWipeNoAngle, trackEvent.Start, trackEvent.Track.DisplayIndex));
                    break;
            }
        }

        /// <summary>
        /// Slide setup: null wipecode and wipeaccuracy make ExportVideoTransitionEffect leave both
        /// out, and an appspecificdata block is built instead. ExportSonyPushOff reuses this setup
        /// with its own handler.
        /// </summary>
        private void ExportSonySlide(Hashtable effect)
        {
            effect["name"] = effect["id"] = "Slide";
            effect["wipecode"] = effect["wipeaccuracy"] = null;
            effect["param_delegate"] = new ParamDelegate(ExportSonySlideParam);
            // The block is kept detached in the effect table and appended to the effect element
            // later.
            XmlElement eltAppSpecific = doc.CreateElement("appspecificdata");
            XmlHelper.ChildString(eltAppSpecific, "appname", "Final Cut Pro");
            XmlHelper.ChildString(eltAppSpecific, "appmanufacturer", "Apple Inc.");
            XmlHelper.ChildString(eltAppSpecific, "appversion", "7.0");
            XmlElement eltData = XmlHelper.AddChild(eltAppSpecific, "data");
            XmlElement eltQTEffectId = XmlHelper.AddChild(eltData, "qteffectid");
            XmlElement eltWhatEffect = XmlHelper.AddChild(eltQTEffectId, "whateffect");
            eltWhatEffect.InnerText = "slid";
            effect["appspecificdata"] = eltAppSpecific;
        }

        /// <summary>
        /// Direction Out sets reverse; Angle becomes a variable-0 parameter.
        /// </summary>
        private void ExportSonySlideParam(OFXParameter effectParam, Hashtable param, Hashtable effect, TrackEvent trackEvent)
        {
            switch (effectParam.Name)
            {
                case "Direction":
                    if (((OFXChoiceParameter)effectParam).Value.Name == "Out")
                        effect["reverse"] = "TRUE";
                    break;
                case "Angle":
                    param["name"] = "Angle";
                    param["id"] = "variable-0";
                    param["valueMin"] = "0";
                    param["valueMax"] = "2880";
                    // The angle is shifted by -90 and wrapped into 0 to 360: 45 becomes -45, then
                    // 315.
                    double val = ((OFXDoubleParameter)effectParam).Value - 90;
                    if (val < 0)
                        val += 360;
                    ((XmlElement)param["value"]).InnerText = val.ToString();
                    break;
            }
        }

        /// <summary>
        /// Squeeze setup, mapped to a stretch transition.
        /// </summary>
        private void ExportSonySqueeze(Hashtable effect)
        {
            effect["name"] = effect["id"] = "Cross Stretch";
            effect["category"] = "Stretch";
            effect["wipecode"] = "1";
            effect["param_delegate"] = new ParamDelegate(ExportSonySqueezeParam);
        }

        /// <summary>
        /// Start maps to an edge number, border size and color are written, and an unset
        /// SqueezePreviousImage is only logged.
        /// </summary>
        private void ExportSonySqueezeParam(OFXParameter effectParam, Hashtable param, Hashtable effect, TrackEvent trackEvent)
        {
            switch (effectParam.Name)
            {
                // Vertical and Lateral starts are logged, and breaking here leaves param empty so
                // no edge parameter is written.
                case "Start":
                    if (((OFXChoiceParameter)effectParam).Value.Name == "Vertical" || ((OFXChoiceParameter)effectParam).Value.Name == "Lateral")
                    {
                        log(string.Format(Fcp7ExportRes.IgnoreLogEventSqueezeStartValues, trackEvent.Start, trackEvent.Track.DisplayIndex, ((OFXChoiceParameter)effectParam).Value.Name));
                        break;
                    }
                    param["name"] = "Edge";
                    param["id"] = "edge";
                    param["valueMin"] = "1";
                    param["valueMax"] = "4";
                    // Left, Top, Right and Bottom map to edges 1 to 4; any other name gives an
                    // empty value, which drops the parameter.
                    Hashtable h = new Hashtable();
                    h["Left"] = "1";
                    h["Top"] = "2";
                    h["Right"] = "3";
                    h["Bottom"] = "4";
                    ((XmlElement)param["value"]).InnerText = (string)h[((OFXChoiceParameter)effectParam).Value.Name];
                    break;
                // Border size scaled by 10 into 0 to 10, e.g. 0.3 becomes 3.
                case "BorderSize":
                    param["name"] = "Border";
                    param["id"] = "borderwidth";
                    param["valueMin"] = "0";
                    param["valueMax"] = "10";
                    ((XmlElement)param["value"]).InnerText = (((OFXDoubleParameter)effectParam).Value * 10).ToString();
                    break;
                case "BorderColor":
                    ExportBorderColorParam((OFXRGBParameter)effectParam, param);
                    break;
                // Logged only when the option is off.
                case "SqueezePreviousImage":
                    if (!((OFXBooleanParameter)effectParam).Value)
                        log(string.Format(Fcp7ExportRes.IgnoreLogEventSqueezePrevImage, trackEvent.Start, trackEvent.Track.DisplayIndex));
                    break;
            }
        }

        /// <summary>
        /// Clock wipe setup with its own handler.
        /// </summary>
        private void ExportSonyClockWipe(Hashtable effect)
        {
            effect["name"] = effect["id"] = "Clock Wipe";
            effect["category"] = "Wipe";
            effect["wipecode"] = "13";
            effect["param_delegate"] = new ParamDelegate(ExportSonyClockWipeParam);
        }

        /// <summary>
        /// Only Direction is written: Clockwise gives 1, anything else 2.
        /// </summary>
        private void ExportSonyClockWipeParam(OFXParameter effectParam, Hashtable param, Hashtable effect, TrackEvent trackEvent)
        {
            switch (effectParam.Name)
            {
                case "Direction":
                    param["name"] = "Wipe Direction";
                    param["id"] = "wipedirection";
                    param["valueMin"] = "1";
                    param["valueMax"] = "2";
                    ((XmlElement)param["value"]).InnerText = (((OFXChoiceParameter)effectParam).Value.Name == "Clockwise") ? "1" : "2";
                    break;
            }
        }

        /// <summary>
        /// Category and wipe code only; the Type parameter sets name and id.
        /// </summary>
        private void ExportSonyDissolve(Hashtable effect)
        {
            effect["category"] = "Dissolve";
            effect["wipecode"] = "0";
            effect["param_delegate"] = new ParamDelegate(ExportSonyDissolveParam);
        }

        /// <summary>
        /// Any Type sets the Additive Dissolve name; types other than additive are also logged.
        /// </summary>
        private void ExportSonyDissolveParam(OFXParameter effectParam, Hashtable param, Hashtable effect, TrackEvent trackEvent)
        {
            switch (effectParam.Name)
            {
                case "Type":
                    if (((OFXChoiceParameter)effectParam).Value.Name != "Additive dissolve")
                        log(string.Format(Fcp7ExportRes.IgnoreLogEventDissolveType, trackEvent.Start, trackEvent.Track.DisplayIndex));
                    // Set for every Type value, including the ones logged above.
                    effect["name"] = effect["id"] = "Additive Dissolve";
                    break;
            }
        }

        /// <summary>
        /// Barn door setup, mapped to a split slide.
        /// </summary>
        private void ExportSonyBarnDoor(Hashtable effect)
        {
            effect["name"] = effect["id"] = "Split Slide";
            effect["category"] = "Slide";
            effect["wipecode"] = "3";
            effect["param_delegate"] = new ParamDelegate(ExportSonyBarnDoorParam);
        }

        /// <summary>
        /// Orientation becomes split 1 or 2, In sets reverse, and border size and color are
        /// written.
        /// </summary>
        void ExportSonyBarnDoorParam(OFXParameter effectParam, Hashtable param, Hashtable effect, TrackEvent trackEvent)
        {

            switch (effectParam.Name)
            {
                // Horizontal maps to 2 and Vertical to 1; any other name leaves the value empty
                // and the parameter is dropped.
                case "Orientation":
                    param["name"] = "Split";
                    param["id"] = "split";
                    param["valueMin"] = "1";
                    param["valueMax"] = "2";
                    Hashtable h = new Hashtable();
                    h["Horizontal"] = "2";
                    h["Vertical"] = "1";
                    ((XmlElement)param["value"]).InnerText = (string)h[((OFXChoiceParameter)effectParam).Value.Name];
                    break;
                case "Direction":
                    if (((OFXChoiceParameter)effectParam).Value.Name == "In")
                        effect["reverse"] = "TRUE";
                    break;
                case "BorderSize":
                    param["name"] = "Border";
                    param["id"] = "borderwidth";
                    param["valueMin"] = "0";
                    param["valueMax"] = "10";
                    ((XmlElement)param["value"]).InnerText = (((OFXDoubleParameter)effectParam).Value * 10).ToString();
                    break;
                case "BorderColor":
                    ExportBorderColorParam((OFXRGBParameter)effectParam, param);
                    break;
            }
        }

        /// <summary>
        /// Push setup used when PushOffPreviousImage is true.
        /// </summary>
        private void ExportSonyPushOn(Hashtable effect)
        {
            effect["name"] = effect["id"] = "Push Slide";
            effect["category"] = "Slide";
            effect["wipecode"] = "1";
            effect["param_delegate"] = new ParamDelegate(ExportSonyPushOnParam);
        }

        /// <summary>
        /// Direction is looked up by choice index, border size is scaled by 10, and color uses the
        /// shared helper.
        /// </summary>
        private void ExportSonyPushOnParam(OFXParameter effectParam, Hashtable param, Hashtable effect, TrackEvent trackEvent)
        {
            switch (effectParam.Name)
            {
                case "Direction":
                    param["name"] = "Angle";
                    param["id"] = "angleofpush";
                    param["valueMin"] = "-360";
                    param["valueMax"] = "360";
                    // Choice index selects the angle: index 0 gives 0, 1 gives 180, 2 gives 270, 3
                    // gives 90.
                    int[] push = { 0, 180, 270, 90 };
                    ((XmlElement)param["value"]).InnerText = push[((OFXChoiceParameter)effectParam).Value.Index].ToString();
                    break;
                case "BorderSize":
                    double val = ((OFXDoubleParameter)effectParam).Value * 10;
                    param["name"] = "Border";
                    param["id"] = "borderwidth";
                    param["valueMin"] = "0";
                    param["valueMax"] = "10";
                    ((XmlElement)param["value"]).InnerText = val.ToString();
                    break;
                case "BorderColor":
                    ExportBorderColorParam((OFXRGBParameter)effectParam, param);
                    break;
            }
        }

        /// <summary>
        /// Reuses the slide setup, including its appspecificdata block, then replaces the parameter
        /// handler.
        /// </summary>
        private void ExportSonyPushOff(Hashtable effect)
        {
            ExportSonySlide(effect);
            effect["param_delegate"] = new ParamDelegate(ExportSonyPushOffParam);
        }

        /// <summary>
        /// Direction becomes a variable-0 angle; border size is logged when above zero and never
        /// written.
        /// </summary>
        private void ExportSonyPushOffParam(OFXParameter effectParam, Hashtable param, Hashtable effect, TrackEvent trackEvent)
        {
            switch (effectParam.Name)
            {
                case "Direction":
                    param["name"] = "Angle";
                    param["id"] = "variable-0";
                    param["valueMin"] = "0";
                    param["valueMax"] = "2880";
                    // Index 0 gives 180, 1 gives 0, 2 gives 90, 3 gives 270.
                    int[] push = { 180, 0, 90, 270 };
                    ((XmlElement)param["value"]).InnerText = push[((OFXChoiceParameter)effectParam).Value.Index].ToString();
                    break;
                // Only a border larger than zero after scaling is logged.
                case "BorderSize":
                    double val = ((OFXDoubleParameter)effectParam).Value * 10;
                    if (val > 0)
                        log(string.Format(Fcp7ExportRes.IgnoreLogEventPushOffBorder, trackEvent.Start, trackEvent.Track.DisplayIndex));
                    break;
            }
        }

        /// <summary>
        /// Swap setup with its own handler.
        /// </summary>
        private void ExportSonySwap(Hashtable effect)
        {
            effect["name"] = effect["id"] = "Swap Slide";
            effect["category"] = "Slide";
            effect["wipecode"] = "2";
            effect["param_delegate"] = new ParamDelegate(ExportSonySwapParam);
        }

        /// <summary>
        /// Same angle table as the push handler, written under a different parameter id, plus
        /// border size and color.
        /// </summary>
        private void ExportSonySwapParam(OFXParameter effectParam, Hashtable param, Hashtable effect, TrackEvent trackEvent)
        {
            switch (effectParam.Name)
            {
                case "Direction":
                    param["name"] = "Angle";
                    param["id"] = "angleofswap";
                    param["valueMin"] = "-360";
                    param["valueMax"] = "360";
                    int[] swap = { 0, 180, 270, 90 };
                    ((XmlElement)param["value"]).InnerText = swap[((OFXChoiceParameter)effectParam).Value.Index].ToString();
                    break;
                case "BorderSize":
                    double val = ((OFXDoubleParameter)effectParam).Value * 10;
                    param["name"] = "Border";
                    param["id"] = "borderwidth";
                    param["valueMin"] = "0";
                    param["valueMax"] = "10";
                    ((XmlElement)param["value"]).InnerText = val.ToString();
                    break;
                case "BorderColor":
                    ExportBorderColorParam((OFXRGBParameter)effectParam, param);
                    break;
            }
        }

        /// <summary>
        /// Linear wipe setup, mapped to an edge wipe.
        /// </summary>
        private void ExportSonyLinearWipe(Hashtable effect)
        {
            effect["name"] = effect["id"] = "Edge Wipe";
            effect["category"] = "Wipe";
            effect["wipecode"] = "2";
            effect["param_delegate"] = new ParamDelegate(ExportSonyLinearWipeParam);
        }

        /// <summary>
        /// Angle is shifted by +90; a nonzero Feather becomes a border plus an extra soft border
        /// flag.
        /// </summary>
        private void ExportSonyLinearWipeParam(OFXParameter effectParam, Hashtable param, Hashtable effect, TrackEvent trackEvent)
        {
            switch (effectParam.Name)
            {
                case "Angle":
                    param["name"] = "Angle";
                    param["id"] = "directionofwipe";
                    param["valueMin"] = "-360";
                    param["valueMax"] = "360";
                    // Values above 360 wrap once: 300 becomes 390, then 30.
                    double val = ((OFXDoubleParameter)effectParam).Value + 90;
                    if (val > 360)
                        val -= 360;
                    ((XmlElement)param["value"]).InnerText = val.ToString();
                    break;
                case "Feather":
                    // A feather of 0 writes nothing.
                    double border = ((OFXDoubleParameter)effectParam).Value;
                    if (border == 0)
                        break;

                    // The feather value goes through the border helper, e.g. 0.2 becomes 20, and a
                    // softborder TRUE parameter is queued alongside it.
                    ExportBorderSizeParam((OFXDoubleParameter)effectParam, param);
                    XmlElement eltValue = doc.CreateElement("value");
                    eltValue.InnerText = true.ToString().ToUpper();
                    ((List<XmlElement>)effect["params"]).Add(ExportParameter("softborder", "Feather Edges", eltValue, null, null));
                    break;
            }
        }

        /// <summary>
        /// Name, id and category only; the default wipe code 0 and wipe accuracy 100 stay.
        /// </summary>
        private void ExportCrossDissolve(Hashtable effect)
        {
            effect["name"] = effect["id"] = "Cross Dissolve";
            effect["category"] = "Dissolve";
        }

        /// <summary>
        /// Logs cross zoom settings that are not exported: ApplyTo other than Both, a FadeRange
        /// above zero, and different source and destination points.
        /// </summary>
        void CheckCrossEffectZoomCorrectness(OFXEffect effect, TrackEvent trackEvent)
        {
            if (((OFXChoiceParameter)effect["ApplyTo"]).Value.Name != "Both")
                log(string.Format(Fcp7ExportRes.IgnoreLogEventCrossEffectApplyTo, trackEvent.ToString()));
            if (((OFXDoubleParameter)effect["FadeRange"]).Value > 0)
                log(string.Format(Fcp7ExportRes.IgnoreLogEventCrossEffectFadeRange, trackEvent.Start, trackEvent.Track.DisplayIndex));
            // Source and destination are compared component by component; any difference is logged
            // once.
            if (((OFXDouble2DParameter)effect["EffectSettingsSource"]).Value.X != ((OFXDouble2DParameter)effect["EffectSettingsDestination"]).Value.X ||
                ((OFXDouble2DParameter)effect["EffectSettingsSource"]).Value.Y != ((OFXDouble2DParameter)effect["EffectSettingsDestination"]).Value.Y)
                log(string.Format(Fcp7ExportRes.IgnoreLogEventCrossEffectCenter, trackEvent.Start, trackEvent.Track.DisplayIndex));
        }

        /// <summary>
        /// Cross zoom setup; ExportCrossEffectBlur reuses it with a different handler.
        /// </summary>
        private void ExportCrossEffectZoom(Hashtable effect)
        {
            effect["name"] = effect["id"] = "Cross Zoom";
            effect["category"] = "3D Simulation";
            effect["wipecode"] = "17";
            effect["param_delegate"] = new ParamDelegate(ExportCrossEffectZoomParam);
        }

        /// <summary>
        /// Max zoom becomes a percentage of its parameter's maximum, and the source point becomes
        /// the center plus a fixed blur parameter of 0.
        /// </summary>
        private void ExportCrossEffectZoomParam(OFXParameter effectParam, Hashtable param, Hashtable effect, TrackEvent trackEvent)
        {
            switch (effectParam.Name)
            {
                case "EffectSettingsMaxZoom":
                    param["name"] = "Zoom";
                    param["id"] = "zoom";
                    param["valueMin"] = "0";
                    param["valueMax"] = "100";
                    // Example: value 2 with a maximum of 8 gives 25.
                    double val = ((OFXDoubleParameter)effectParam).Value / ((OFXDoubleParameter)effectParam).Max * 100;
                    ((XmlElement)param["value"]).InnerText = val.ToString();
                    break;
                // Besides the center, a Blur parameter fixed at 0 is queued.
                case "EffectSettingsSource":
                    ExportCenterParam((OFXDouble2DParameter)effectParam, param);
                    XmlElement eltValue = doc.CreateElement("value");
                    eltValue.InnerText = 0.ToString();
                    ((List<XmlElement>)effect["params"]).Add(ExportParameter("radius", "Blur", eltValue, "0", "20"));
                    break;
            }
        }

        /// <summary>
        /// Same checks as for zoom, without the source and destination comparison.
        /// </summary>
        void CheckCrossEffectBlurCorrectness(OFXEffect effect, TrackEvent trackEvent)
        {
            if (((OFXChoiceParameter)effect["ApplyTo"]).Value.Name != "Both")
                log(string.Format(Fcp7ExportRes.IgnoreLogEventCrossEffectApplyTo, trackEvent.ToString()));
            if (((OFXDoubleParameter)effect["FadeRange"]).Value > 0)
                log(string.Format(Fcp7ExportRes.IgnoreLogEventCrossEffectFadeRange, trackEvent.Start, trackEvent.Track.DisplayIndex));
        }

        /// <summary>
        /// Keeps the cross zoom name, category and wipe code, with the blur handler instead.
        /// </summary>
        private void ExportCrossEffectBlur(Hashtable effect)
        {
            ExportCrossEffectZoom(effect);
            effect["param_delegate"] = new ParamDelegate(ExportCrossEffectBlurParam);
        }

        /// <summary>
        /// Max blur is scaled by 20, and a Zoom parameter fixed at 0 is queued beside it.
        /// </summary>
        private void ExportCrossEffectBlurParam(OFXParameter effectParam, Hashtable param, Hashtable effect, TrackEvent trackEvent)
        {
            switch (effectParam.Name)
            {
                // Example: a blur of 0.5 becomes 10 in a 0 to 20 range.
                case "EffectSettingsMaxBlur":
                    param["name"] = "Blur";
                    param["id"] = "radius";
                    param["valueMin"] = "0";
                    param["valueMax"] = "20";
                    ((XmlElement)param["value"]).InnerText = (((OFXDoubleParameter)effectParam).Value * 20).ToString();
                    XmlElement eltValue = doc.CreateElement("value");
                    eltValue.InnerText = 0.ToString();
                    ((List<XmlElement>)effect["params"]).Add(ExportParameter("zoom", "Zoom", eltValue, "0", "100"));
                    break;
            }
        }

        /// <summary>
        /// Fresh table for one OFX parameter: every field null and an empty value element, which
        /// handlers fill or leave empty.
        /// </summary>
        private Hashtable createParamHashTable()
        {
            Hashtable param = new Hashtable();
            param["name"] = param["id"] = param["valueMin"] = param["valueMax"] = null;
            param["value"] = doc.CreateElement("value");
            return param;
        }

        /// <summary>
        /// Maps a transition by its exact Description text to an effect setup, then runs every OFX
        /// parameter through the chosen handler. Unknown descriptions, and cross effects of an
        /// unknown type, are logged and add nothing, not even parameters.
        /// </summary>
        private void ExportVideoTransitionEffectInternal(Hashtable effect, Effect transition, TrackEvent trackEvent)
        {
            // Each case fills name, category, wipe code and the param_delegate that the loop below
            // calls.
            switch (transition.Description)
            {
                case "Sony Barn Door":
                    ExportSonyBarnDoor(effect);
                    break;
                case "Sony Zoom":
                    ExportSonyZoom(effect);
                    break;
                case "Sony Split":
                    ExportSonySplit(effect);
                    break;
                case "Sony Page Peel":
                    ExportSonyPagePeel(effect);
                    break;
                case "Sony Star Wipe":
                    ExportSonyStarWipe(effect);
                    break;
                case "Sony Slide":
                    ExportSonySlide(effect);
                    break;
                case "Sony Squeeze":
                    ExportSonySqueeze(effect);
                    break;
                case "Sony Clock Wipe":
                    ExportSonyClockWipe(effect);
                    break;
                case "Sony Dissolve":
                    ExportSonyDissolve(effect);
                    break;
                // PushOffPreviousImage chooses between the push handler (true) and the slide-based
                // push off handler (false).
                case "Sony Push":
                    if (((OFXBooleanParameter)transition.OFXEffect["PushOffPreviousImage"]).Value)
                        ExportSonyPushOn(effect);
                    else
                        ExportSonyPushOff(effect);
                    break;
                case "Sony Swap":
                    ExportSonySwap(effect);
                    break;
                case "Sony Linear Wipe":
                    ExportSonyLinearWipe(effect);
                    break;
                // The cross effect is split by its EffectType choice; Zoom and Blur are checked
                // for settings that are logged first.
                case "Sony Cross Effect":
                    switch (((OFXChoiceParameter)transition.OFXEffect["EffectType"]).Value.Name)
                    {
                        case "None":
                            ExportCrossDissolve(effect);
                            break;
                        case "Zoom":
                            CheckCrossEffectZoomCorrectness(transition.OFXEffect, trackEvent);
                            ExportCrossEffectZoom(effect);
                            break;
                        case "Blur":
                            CheckCrossEffectBlurCorrectness(transition.OFXEffect, trackEvent);
                            ExportCrossEffectBlur(effect);
                            break;
                        // An unknown cross effect type returns before the parameter loop, so no
                        // handler is needed.
                        default:
                            log(string.Format(Fcp7ExportRes.IgnoreLogEventCrossEffectValue, trackEvent.Start, trackEvent.Track.DisplayIndex));
                            return;
                    }
                    break;
                // Unknown transitions return early, leaving the effect table at its defaults.
                default:
                    log(string.Format(Fcp7ExportRes.IgnoreLogEventUnknownEffect, trackEvent.Start, trackEvent.Track.DisplayIndex));
                    return;
            }

            // Each OFX parameter gets its own table, so one handler call cannot leak values into
            // the next parameter.
            foreach (OFXParameter effectParam in transition.OFXEffect.Parameters)
            {
                Hashtable param = createParamHashTable();

                ((ParamDelegate)effect["param_delegate"])(effectParam, param, effect, trackEvent);

                // A parameter is kept only if its handler gave the value element text or children;
                // parameters the handler ignores are dropped.
                if (((XmlElement)param["value"]).HasChildNodes || ((XmlElement)param["value"]).InnerText != string.Empty)
                    ((List<XmlElement>)effect["params"]).Add(
                        ExportParameter((string)param["id"], (string)param["name"], (XmlElement)param["value"], (string)param["valueMin"], (string)param["valueMax"]));
            }
        }

        /// <summary>
        /// Builds the effect of a video transition item from a table of defaults, then writes it.
        /// With trackHasDissolve true the effect is a cross dissolve and a given transition is only
        /// logged; otherwise it is a fade in and out dissolve with fixed threshold and soft values.
        /// </summary>
        XmlElement ExportVideoTransitionEffect(XmlElement eltParent, bool trackHasDissolve, Effect transition, TrackEvent trackEvent)
        {
            // The table holds effect header fields, the optional appspecificdata block and a list
            // of parameter elements written at the end.
            Hashtable effect = new Hashtable();

            effect["type"] = "transition";
            effect["name"] = effect["id"] = effect["category"] = null;
            effect["wipecode"] = "0";
            effect["wipeaccuracy"] = "100";
            effect["reverse"] = "FALSE";
            effect["appspecificdata"] = null;
            effect["params"] = new List<XmlElement>();

            // Both branches under this flag give a cross dissolve; the transition argument only
            // adds a log message.
            if (trackHasDissolve)
            {
                if (transition == null)
                {
                    ExportCrossDissolve(effect);
                }
                else
                {
                    ExportCrossDissolve(effect);
                    log(string.Format(Fcp7ExportRes.IgnoreLogEventTransitionEffect, transition.Description, trackEvent.Start, trackEvent.Track.DisplayIndex));
                }
            }
            else
            {
                // Fade in and out dissolve with threshold 50 and soft 100, each within 0 to 100.
                effect["name"] = effect["id"] = "Fade In Fade Out Dissolve";
                effect["category"] = "Dissolve";
                XmlElement eltValue = doc.CreateElement("value");
                eltValue.InnerText = 50.ToString();
                ((List<XmlElement>)effect["params"]).Add(ExportParameter("threshold", "Threshold", eltValue, "0", "100"));
                XmlElement eltValueSoft = doc.CreateElement("value");
                eltValueSoft.InnerText = 100.ToString();
                ((List<XmlElement>)effect["params"]).Add(ExportParameter("soft", "Soft", eltValueSoft, "0", "100"));
            }

            // Header first, then the optional appspecificdata, wipe fields, ratios, reverse, and
            // the queued parameters in order.
            XmlElement eltEffect = ExportEffect(eltParent, (string)effect["name"], (string)effect["id"], (string)effect["category"], (string)effect["type"], "video");

            // Only setups such as the slide-based ones provide this block.
            if (effect["appspecificdata"] != null)
            {
                eltEffect.AppendChild((XmlElement)effect["appspecificdata"]);
            }
            // Null wipe fields are left out rather than written empty.
            if (effect["wipecode"] != null)
            {
                XmlHelper.ChildString(eltEffect, "wipecode", (string)effect["wipecode"]);
            }
            if (effect["wipeaccuracy"] != null)
            {
                XmlHelper.ChildString(eltEffect, "wipeaccuracy", (string)effect["wipeaccuracy"]);
            }
            // Every transition effect spans start ratio 0 to end ratio 1.
            XmlHelper.ChildString(eltEffect, "startratio", "0");
            XmlHelper.ChildString(eltEffect, "endratio", "1");
            XmlHelper.ChildString(eltEffect, "reverse", (string)effect["reverse"]);

            // Parameters are appended in the order they were queued.
            foreach (XmlElement param in (List<XmlElement>)effect["params"])
            {
                eltEffect.AppendChild(param);
            }

            return eltEffect;
        }

        /// <summary>
        /// Only None maps to none; Straight and any other alpha type map to straight.
        /// </summary>
        private string AlphaType2str(VideoAlphaType alpha)
        {
            switch (alpha)
            {
                case VideoAlphaType.None: return "none";
                case VideoAlphaType.Straight: return "straight";
                default: return "straight";
            }
        }

        /// <summary>
        /// Writes empty logging fields, a labels element with an empty label2, and comments. A
        /// non-empty comment fills mastercomment1 only; a null or empty one writes four empty
        /// mastercomment elements.
        /// </summary>
        void ExportLogInfoAndComment(XmlElement parent, string comment)
        {
            XmlElement eltLogInfo = XmlHelper.AddChild(parent, "logginginfo");
            XmlElement eltScene = XmlHelper.AddChild(eltLogInfo, "scene");
            XmlElement eltShotTake = XmlHelper.AddChild(eltLogInfo, "shottake");
            XmlElement eltLogNote = XmlHelper.AddChild(eltLogInfo, "lognote");
            XmlHelper.ChildString(eltLogInfo, "good", "FALSE");

            XmlElement eltLabels = XmlHelper.AddChild(parent, "labels");
            XmlElement eltLabel1 = XmlHelper.AddChild(eltLabels, "label2");

            // The comment text goes into mastercomment1 as it is.
            if (comment != null && comment.Length > 0)
            {
                XmlElement eltComments = XmlHelper.AddChild(parent, "comments");
                XmlHelper.ChildString(eltComments, "mastercomment1", comment);
            }
            else
            {
                XmlElement eltComments = XmlHelper.AddChild(parent, "comments");
                XmlElement eltComment1 = XmlHelper.AddChild(eltComments, "mastercomment1");
                XmlElement eltComment2 = XmlHelper.AddChild(eltComments, "mastercomment2");
                XmlElement eltComment3 = XmlHelper.AddChild(eltComments, "mastercomment3");
                XmlElement eltComment4 = XmlHelper.AddChild(eltComments, "mastercomment4");
            }
        }

        /// <summary>
        /// Point marker at its frame position with out -1 and a fixed color.
        /// </summary>
        void ExportMarker(XmlElement parent, Marker marker)
        {
            XmlElement eltMarker = XmlHelper.AddChild(parent, "marker");
            XmlHelper.ChildString(eltMarker, "name", marker.Label);
            XmlHelper.ChildString(eltMarker, "in", marker.Position.FrameCount.ToString());
            // -1 marks a marker without an out point, unlike ExportRegion.
            XmlHelper.ChildString(eltMarker, "out", "-1");

            XmlElement eltColor = XmlHelper.AddChild(eltMarker, "color");
            XmlHelper.ChildInt32(eltColor, "alpha", 0);
            XmlHelper.ChildInt32(eltColor, "red", 255);
            XmlHelper.ChildInt32(eltColor, "green", 127);
            XmlHelper.ChildInt32(eltColor, "blue", 0);
        }

        /// <summary>
        /// Each media marker is written in list order onto the bin clip.
        /// </summary>
        void ExportMarkers(XmlElement parent, MediaMarkerList Markers)
        {
            foreach (MediaMarker marker in Markers)
            {
                ExportMarker(parent, marker);
            }
        }

        /// <summary>
        /// Regions become markers with both in and out points and a color different from point
        /// markers.
        /// </summary>
        void ExportRegion(XmlElement parent, Region region)
        {
            XmlElement eltMarker = XmlHelper.AddChild(parent, "marker");
            XmlHelper.ChildString(eltMarker, "name", region.Label);
            XmlHelper.ChildString(eltMarker, "in", region.Position.FrameCount.ToString());
            // out is position plus length, e.g. 100 and 50 give 150.
            XmlHelper.ChildString(eltMarker, "out", (region.Position.FrameCount + region.Length.FrameCount).ToString());

            XmlElement eltColor = XmlHelper.AddChild(eltMarker, "color");
            XmlHelper.ChildInt32(eltColor, "alpha", 0);
            XmlHelper.ChildInt32(eltColor, "red", 48);
            XmlHelper.ChildInt32(eltColor, "green", 191);
            XmlHelper.ChildInt32(eltColor, "blue", 72);
        }

        /// <summary>
        /// Each media region is written in list order onto the bin clip.
        /// </summary>
        void ExportRegions(XmlElement parent, MediaRegionList Regions)
        {
            foreach (MediaRegion region in Regions)
            {
                ExportRegion(parent, region);
            }
        }

        /// <summary>
        /// Adds a file element before sourcetrack. The first time an id appears it gets the full
        /// description; every later occurrence is just an element with the id.
        /// </summary>
        private void ExportFile(XmlElement parent, MediaStream stream)
        {
            string filePath = stream.Parent.FilePath;
            long lengthFrames = stream.Length.FrameCount;
            // A subclip describes its parent media: path and full parent length instead of the
            // subclip's.
            if (stream.Parent.IsSubclip())
            {
                Subclip subclip = (Subclip)stream.Parent;
                filePath = subclip.ParentMedia.FilePath;
                lengthFrames = subclip.ParentMedia.Length.FrameCount;
            }

            // The id is the file name without extension, so files whose names match apart from
            // folder and extension share one id and only the first is described.
            string id = Path.GetFileNameWithoutExtension(filePath);
            XmlElement eltFile = AddChildBefore(parent, "file", "sourcetrack");
            eltFile.SetAttribute("id", id);
            // Already described ids stop here, after the element and its id are in place.
            if (exportedFiles.Contains(id))
                return;

            exportedFiles.Add(id);

			// Audio streams use the project rate, as elsewhere.
			double framerate = (stream.MediaType == MediaType.Video) ? ((VideoStream)stream).FrameRate : projectFrameRate;
            XmlHelper.ChildString(eltFile, "name", Path.GetFileName(filePath));
            XmlHelper.ChildString(eltFile, "pathurl", VegasCommon.GetExportPath(filePath));
            // File elements use the Inverted child order for rate and timecode.
            ExportFrameRate(eltFile, framerate, frameRatePropertyOrder.Inverted);
            XmlHelper.ChildString(eltFile, "duration", lengthFrames.ToString());
			// Start timecode is the media's TimecodeIn, written in the Inverted order.
			ExportStartTC(eltFile, framerate, stream.Parent.TimecodeIn, frameRatePropertyOrder.Inverted);

			ExportFileMedia(eltFile, stream);
        }

        /// <summary>
        /// Describes the media inside a file element: one video block with duration and size if the
        /// first video stream is online, and one audio block per channel of an online first audio
        /// stream, each with channelcount 1.
        /// </summary>
        private void ExportFileMedia(XmlElement eltFile, MediaStream stream)
        {
            XmlElement eltMedia = XmlHelper.AddChild(eltFile, "media");
            Media media = stream.Parent;
            
            // The streams are fetched before the HasVideo and HasAudio checks; only the checked
            // branches read them.
            VideoStream videoStream = media.GetVideoStreamByIndex(0);
            if (media.HasVideo())
            {
                if (!videoStream.IsOffline)
                {
                    XmlElement eltVideo = XmlHelper.AddChild(eltMedia, "video");

                    // A subclip reports its parent's full length, matching the parent file this
                    // element describes.
                    long duration = (media.IsSubclip()) ? ((Subclip)media).ParentMedia.Length.FrameCount : videoStream.Length.FrameCount;
                    XmlHelper.ChildString(eltVideo, "duration", duration.ToString());
                    XmlElement eltSampleChar = XmlHelper.AddChild(eltVideo, "samplecharacteristics");
                    XmlHelper.ChildString(eltSampleChar, "width", videoStream.Width.ToString());
                    XmlHelper.ChildString(eltSampleChar, "height", videoStream.Height.ToString());
                }
            }

            AudioStream audioStream = media.GetAudioStreamByIndex(0);
            if (media.HasAudio())
            {
                if (!audioStream.IsOffline)
                {
                    // A stereo stream writes two audio blocks, each describing a single channel.
                    for (int i = 0; i < audioStream.Channels; ++i)
                    {
                        XmlElement eltAudio = XmlHelper.AddChild(eltMedia, "audio");
                        XmlElement eltSampleChar = XmlHelper.AddChild(eltAudio, "samplecharacteristics");
                        XmlHelper.ChildString(eltSampleChar, "samplerate", audioStream.SampleRate.ToString());
                        XmlHelper.ChildString(eltSampleChar, "depth", audioStream.BitDepth.ToString());
                        XmlHelper.ChildString(eltAudio, "channelcount", "1");
                    }
                }
            }
        }

        /// <summary>
        /// Inserts a new element before the first direct child named refChildName; when there is no
        /// such child, InsertBefore with null appends at the end.
        /// </summary>
        private XmlElement AddChildBefore(XmlElement parent, string newChildName, string refChildName)
        {
            XmlElement newChild = doc.CreateElement(newChildName);
            // './' limits the search to direct children, so nested elements with the same name do
            // not count.
            XmlElement refChild = (XmlElement)parent.SelectSingleNode("./" + refChildName);
            parent.InsertBefore(newChild, refChild);
            return newChild;
        }

        /// <summary>
        /// Writes a rate element with the NTSC flag and a timebase rounded to the nearest integer:
        /// 29.97 gives 30 and 25 gives 25.
        /// </summary>
        private XmlElement ExportFrameRate(XmlElement parent, double rate, frameRatePropertyOrder order)
        {
            XmlElement eltRate = XmlHelper.AddChild(parent, "rate");
            // The flag is written as TRUE or FALSE.
            XmlHelper.ChildString(eltRate, "ntsc", VegasCommon.IsNTSC(rate).ToString().ToUpper());

            XmlElement eltTimeBase = doc.CreateElement("timebase");
            // Math.Round on a double rounds halves to even, so 23.5 would give 24 and 24.5 would
            // give 24.
            eltTimeBase.InnerText = Math.Round(rate).ToString();
            // Normal places timebase after ntsc; Inverted places it first.
            if (order == frameRatePropertyOrder.Normal)
                eltRate.AppendChild(eltTimeBase);
            else
                eltRate.PrependChild(eltTimeBase);

            return eltRate;
        }

        /// <summary>
        /// Writes in as the start frame and out as start plus duration, e.g. 100 and 50 give 100
        /// and 150.
        /// </summary>
        private void ExportInOut(XmlElement parent, Timecode start, Timecode duration)
        {
            XmlHelper.ChildString(parent, "in", start.FrameCount.ToString());
            Timecode end = start + duration;
            XmlHelper.ChildString(parent, "out", end.FrameCount.ToString());
        }

        /// <summary>
        /// Writes a timecode element: rate, frame count, then source and displayformat in the order
        /// chosen by order.
        /// </summary>
        private void ExportStartTC(XmlElement parent, double framerate, Timecode timecode, frameRatePropertyOrder order)
        {
            XmlElement eltTimecode = XmlHelper.AddChild(parent, "timecode");
			
            ExportFrameRate(eltTimecode, framerate, order);

            XmlHelper.ChildString(eltTimecode, "frame", timecode.FrameCount.ToString());
            XmlElement eltDisplayFormat = doc.CreateElement("displayformat");
            // Display format is DF when the rate counts as drop frame, NDF otherwise.
            eltDisplayFormat.InnerText = (VegasCommon.IsDropFrame(framerate)) ? "DF" : "NDF";
            eltTimecode.AppendChild(eltDisplayFormat);
            XmlElement eltSource = doc.CreateElement("source");
            eltSource.InnerText = "source";
            // Normal puts source before displayformat; Inverted puts it after.
            if (order == frameRatePropertyOrder.Normal)
                eltTimecode.InsertBefore(eltSource, eltDisplayFormat);
            else
                eltTimecode.InsertAfter(eltSource, eltDisplayFormat);
        }

    }
}
