/*
 * Builds the XML for an AE-format export from Vegas track events: clip tracks and their items,
 * empty component chains, filter components with keyframed parameters, audio volume and pan
 * keyframes, and pan/crop motion turned into a crop or motion filter. Elements are created with
 * object IDs and linked to each other through ObjectRef attributes, and the IDs are passed back
 * through ref parameters. Keyframe values are built as concatenated "time,value" records ending in
 * KeyFrameEnd, with each time being a frame count multiplied by videoFrameRate. Filters locate
 * their parent lists by XPath, so a chain must already hold ./ComponentChain/Components before a
 * filter is added to it. Ignored features are reported through the log callback.
 */
namespace VegasScripts
{
    using System;
    using System.Xml;
    using CalsaVel.Vegas;
    using ProjectInterchange.Resources.Fcp7Export;

    /**
     * Export Project Data In AE Format
     */
    public partial class AEExporter : IExporter
    {
        // constants strings
        private const string PrmVideoClipTrackItemID = "368b0406-29e3-4923-9fcd-094fbf9a1089";

        private const string PrmAudioClipTrackItemID = "064ec682-9ba6-11d5-af2d-9ca32c7d6164";

        private const string PrmVideoComponentChainID = "0970e08a-f58f-4108-b29a-1a717b8e12e2";

        private const string PrmAudioClipTrackID = "097f6203-99ae-11d5-84f2-8cf14bde7040";

        private const string PrmVideoClipTrackID = "f68dcd81-8805-11d5-af2d-9bfa89d4ddd4";

        private const string PrmAudioParam1ID = "a714635e-a628-4b27-9d59-77eba47dbc1a";

        private const string PrmAudioParam2ID = "32657501-3aa4-445f-a49b-d09ecb9fa1ae";

        private const string PrmVideoFilterComponentID = "d10da199-beea-4dd1-b941-ed3a78766d50";

        private const string PrmAudioFilterComponentID = "d77a90a0-6c9e-44bf-9b20-de8c21168fe1";

        private const string PrmAntiFlickerFilterComponentID = "a4ff2d6e-7ac2-44f8-9d52-17d9ca50e542";

        private const string PrmVideoParam1ID = "fe47129e-6c94-4fc0-95d5-c056a517aaf3";

        private const string PrmVideoParam2ID = "cc12343e-f113-4d3b-ae05-b287db77d461";

        private const string PrmPointParamID = "ca81d347-309b-44d2-acc7-1c572efb973c";

        private const string PrmVideoMediaTypeID = "228cda18-3625-4d2d-951e-348879e4ed93";

        private const string PrmAudioMediaTypeID = "80b8e3d5-6dca-4195-aefb-cb5f407ab009";

        /// <summary>
        /// Fixed start keyframe string, emitted verbatim as the first volume filter param and as
        /// the crop filter's start frame.
        /// </summary>
        private const string FaderStartKeyframe2 = "-91445760000000000,false,0,0,0,0,0,0";

        /// <summary>
        /// Suffix appended after each time and value pair in every keyframe string built here, so
        /// "0," + "0.5" + this suffix gives "0,0.5,0,0,0,0,0,0;".
        /// </summary>
        private const string KeyFrameEnd = ",0,0,0,0,0,0;";

        /// <summary>
        /// Multiplier from frame counts to keyframe times: every keyframe time here is FrameCount *
        /// videoFrameRate, so frame 3 at a rate of 1000 gives 3000. It must hold the rate before
        /// any keyframe string is built.
        /// </summary>
        private long videoFrameRate;
        /// <summary>
        /// Written as the FrameRate of every AudioTrack element that AddAudioTrack creates.
        /// </summary>
        private const long AudioFrameRate = 5292000;

        /// <summary>
        /// ExportVideoClipTrack appends each new clip track's ID under this element's
        /// ./TrackGroup/Tracks child, so that child must exist before any video clip track is
        /// exported.
        /// </summary>
        private XmlElement eltVideoTrackGroup;

        /// <summary>
        /// ExportAudioTrackGroup has a ref parameter with this same name, so inside that method the
        /// name refers to the parameter and not to this field.
        /// </summary>
        private XmlElement eltAudioTrackGroup;

        /// <summary>
        /// Filled by ExportAudioTrackGroup through ExportAudioTrackInlet. Keeping it on the
        /// instance leaves the inlet reachable after that method returns.
        /// </summary>
        private XmlElement eltAudioTrackInlet;

        /**
         * Callback function
         */
        private LogCallback log;

        /**
         * ExportAudioTrackGroup
         */

        private void ExportAudioTrackGroup(ref XmlElement eltAudioTrackGroup, ref string audioTrackGroupID)
        {
            // The shared group builder returns the group element and its ID through the refs, so
            // the caller receives both once this method finishes.
            this.ExportMediaTrackGroup(ref eltAudioTrackGroup, ref audioTrackGroupID, "Audio");

            // These start as null and are filled in by the ref-taking exports below.
            XmlElement eltAudioMixTrack = null;
            string audioMixTrackID = null;
            string audioInletID = null;

            this.ExportAudioMixTrack(ref eltAudioMixTrack, ref audioMixTrackID);
            this.ExportAudioTrackInlet(ref this.eltAudioTrackInlet, ref audioInletID);

            // Both links need IDs that exist only after the two exports above: the group points to
            // the mix track as its master, and the mix track points to the inlet.
            AddChildWithAttribute(eltAudioTrackGroup, "MasterTrack", "ObjectRef", audioMixTrackID);
            AddChildWithAttribute(eltAudioMixTrack, "Inlet", "ObjectRef", audioInletID);
        }

        /**
         * ExportMediaClipTrack
         */

        private void ExportMediaClipTrack(ref XmlElement eltMediaClipTrack, ref string mediaClipTrackID, string mediaType, TrackEvent trackEvent)
        {
            // mediaType is compared to the exact string "Video". Any other value, including
            // "Audio", takes the audio index, the audio media type ID and the audio class ID.
            int trackIdx = mediaType == "Video" ? this.videoTrackIdx : this.audioTrackIdx;
            string mediaTypeID = (mediaType == "Video" ? PrmVideoMediaTypeID : PrmAudioMediaTypeID);

            // Creates the outer VideoClipTrack or AudioClipTrack element, whose element and ID
            // reach the caller through the refs.
            AddEltWithObjectID(ref eltMediaClipTrack, mediaType + "ClipTrack", ref mediaClipTrackID, mediaType == "Video" ? PrmVideoClipTrackID : PrmAudioClipTrackID);

            XmlElement eltClipTrack = AddChild(eltMediaClipTrack, "ClipTrack");

            XmlElement eltTrack = AddChild(eltClipTrack, "Track");
            XmlHelper.ChildString(eltTrack, "MediaType", mediaTypeID);
            XmlHelper.ChildString(eltTrack, "Index", trackIdx.ToString());
            // Mute comes from the whole track here, while the clip item's IsMuted comes from the
            // event itself.
            XmlHelper.ChildString(eltTrack, "IsMuted", (trackEvent.Track.Mute ? "true" : "false"));

            if (mediaType == "Audio")
            {
                XmlElement eltTrackNode = AddChild(eltTrack, "Node");
                XmlElement eltTrackNodeProperties = AddChild(eltTrackNode, "Properties");
                // Only audio tracks get a name, and it is one-based: trackIdx 0 gives "Audio 1".
                XmlHelper.ChildString(eltTrackNodeProperties, "MZ.TrackName", "Audio " + (trackIdx + 1).ToString());
            }

            // TransitionItems and ClipItems each get an empty TrackItems child, and nothing in
            // this method fills them.
            XmlElement eltTransitionItems = AddChild(eltClipTrack, "TransitionItems");
            XmlElement eltTransitionItemsTrackItems = AddChild(eltTransitionItems, "TrackItems");
            XmlElement eltClipItems = AddChild(eltClipTrack, "ClipItems");
            XmlElement eltClipItemsTrackItems = AddChild(eltClipItems, "TrackItems");
            // ClipItems repeats the Index and MediaType already written on the Track element.
            XmlHelper.ChildString(eltClipItems, "Index", trackIdx.ToString());
            XmlHelper.ChildString(eltClipItems, "MediaType", mediaTypeID);
        }

        /**
         * ExportVideoClipTrack
         */

        private void ExportVideoClipTrack(ref XmlElement eltVideoClipTrack, ref string videoClipTrackID, TrackEvent trackEvent)
        {
            this.ExportMediaClipTrack(ref eltVideoClipTrack, ref videoClipTrackID, "Video", trackEvent);
            // Registers the new track's ID in the video group. SelectSingleNode returns null when
            // ./TrackGroup/Tracks is absent, so the group must be built before this is called.
            AddItem((XmlElement)eltVideoTrackGroup.SelectSingleNode("./TrackGroup/Tracks"), "Track", videoClipTrackID, false);
        }

        /**
         * AddAudioTrack
         */

        private void AddAudioTrack(XmlElement parent, string panID, string volume, string channelType)
        {
            // Builds an AudioTrack under parent. A fresh component chain is created on each call
            // for the given volume, while the Panner refers by panID to a pan object that exists
            // elsewhere.
            XmlElement eltAudioTrack = AddChild(parent, "AudioTrack");

            XmlElement eltComponentOwner = AddChild(eltAudioTrack, "ComponentOwner");
            string audioCompChainID = null;

            // The chain ID comes back through the ref and is then referenced from ComponentOwner.
            this.ExportAudioComponentChain(ref audioCompChainID, volume);
            AddChildWithAttribute(eltComponentOwner, "Components", "ObjectRef", audioCompChainID);

            XmlHelper.ChildString(eltAudioTrack, "FrameRate", AudioFrameRate.ToString());
            XmlHelper.ChildString(eltAudioTrack, "ChannelType", channelType);

            AddChildWithAttribute(eltAudioTrack, "Panner", "ObjectRef", panID);
        }

        /**
         * ExportAudioClipTrack
         */

        private void ExportAudioClipTrack(ref XmlElement eltAudioClipTrack, ref string audioClipTrackID, TrackEvent trackEvent)
        {
            // Unlike the video variant, this adds the track to no group; only the clip track
            // itself is built.
            this.ExportMediaClipTrack(ref eltAudioClipTrack, ref audioClipTrackID, "Audio", trackEvent);
        }

        /**
         * ExportMediaClipTrackItem
         */

        private void ExportMediaClipTrackItem(ref TrackItemInfo trackItemInfo, string mediaType, TrackEvent trackEvent, long start, long end, int index)
        {
            string mediaPath = trackEvent.ActiveTake.MediaPath;
            MediaStream mediaStream = trackEvent.ActiveTake.MediaStream;

            // The element and its ID are stored in the TrackItemInfo passed by ref. The caller
            // sees eltTrackItem, trackItemID and later eltComponentChain after the call.
            AddEltWithObjectID(ref trackItemInfo.eltTrackItem, mediaType + "ClipTrackItem", ref trackItemInfo.trackItemID, (mediaType == "Video" ? PrmVideoClipTrackItemID : PrmAudioClipTrackItemID));

            XmlElement eltClipTrackItem = AddChild(trackItemInfo.eltTrackItem, "ClipTrackItem");
            XmlElement eltTI = AddChild(eltClipTrackItem, "TrackItem");

            // Start and End are written as given, in the caller's time units, with End written
            // before Start.
            XmlHelper.ChildString(eltTI, "End", end.ToString());
            XmlHelper.ChildString(eltTI, "Start", start.ToString());
            XmlHelper.ChildString(eltTI, "TrackRefCount", "1");

            // Mute here is the event's own flag, not the track's.
            XmlHelper.ChildString(eltClipTrackItem, "IsMuted", (trackEvent.Mute ? "true" : "false"));

            XmlElement eltSubClip = null;
            string subClipID = null;

            // index selects the sub clip's source: 0 for video, and for audio the one-based source
            // track number worked out by ExportAudioClipTrackItem.
            this.ExportSubClip(ref eltSubClip, ref subClipID, trackEvent, mediaType, index);
            AddChildWithAttribute(eltClipTrackItem, "SubClip", "ObjectRef", subClipID);

            XmlElement eltComponentOwner = AddChild(eltClipTrackItem, "ComponentOwner");
            string trackCompChainID = null;
            // Video items get an empty video component chain, and audio items get a track item
            // audio chain.
            if (mediaType == "Video")
            {
                this.ExportVideoComponentChain(ref trackItemInfo.eltComponentChain, ref trackCompChainID);
            }
            else
            {
                this.ExportAudioComponentChainForTrackItem(ref trackItemInfo.eltComponentChain, ref trackCompChainID);
                // The ComponentChain/Components pair matches the ./ComponentChain/Components path
                // that ExportAudioVolumeEnvelope searches under its parent to attach the volume
                // filter.
                XmlElement eltTrackCompChain = AddChild(trackItemInfo.eltComponentChain, "ComponentChain");
                XmlElement eltComponents = AddChild(eltTrackCompChain, "Components");
            }
            // ComponentOwner links to the chain only by ID, so the chain element itself lives
            // wherever the chain export placed it.
            AddChildWithAttribute(eltComponentOwner, "Components", "ObjectRef", trackCompChainID);
        }

        /**
         * ExportVideoClipTrackItem
         */

        private void ExportVideoClipTrackItem(ref TrackItemInfo trackItemInfo, TrackEvent trackEvent, long start, long end)
        {
            // The cast requires the active take's stream to be a VideoStream; its size is needed
            // for FrameRect.
            VideoStream vidStream = (VideoStream)trackEvent.ActiveTake.MediaStream;

            // The item is built first with sub clip index 0, then FrameRect "0,0,width,height" is
            // appended to it; a 1920 by 1080 stream gives "0,0,1920,1080".
            this.ExportMediaClipTrackItem(ref trackItemInfo, "Video", trackEvent, start, end, 0);

            // FrameRect
            XmlHelper.ChildString(trackItemInfo.eltTrackItem, "FrameRect", "0,0," + vidStream.Width.ToString() + "," + vidStream.Height.ToString());
        }

        /// <summary>
        /// Maps a flat channel index to the first channel of the source track that holds it,
        /// treating clipInfo.channels as consecutive ranges. With channels {2,1,2}, index 3 falls
        /// in [3,5) and gives 3, and index 1 gives 0.
        /// </summary>
        private int GetTrack1stChanIdx(ClipInfo clipInfo, int channelIdx)
        {
            int chanIdx = channelIdx;
            // A trackCount of -1 skips the walk and returns the index unchanged. An index beyond
            // every range also falls through unchanged.
            if (clipInfo.trackCount != -1)
            {
                int idx;
                int startIdx;

                idx = 0;
                startIdx = 0;
                while (idx < clipInfo.trackCount)
                {
                    if (channelIdx >= startIdx &&
                        channelIdx < startIdx + clipInfo.channels[idx])
                    {
                        chanIdx = startIdx;
                        break;
                    }
                    // startIdx is the first flat channel of the next track, the running sum of the
                    // earlier channel counts.
                    startIdx += clipInfo.channels[idx];

                    idx++;
                }
            }

            return chanIdx;
        }

        /// <summary>
        /// Uses the same range walk as GetTrack1stChanIdx but returns the zero-based track number.
        /// With channels {2,1,2}, channel 3 gives 2 and channel 2 gives 1.
        /// </summary>
        private int GetTrackIdxForChannel(ClipInfo clipInfo, int channelIdx)
        {
            // The default result is the channel index itself. It is kept when trackCount is -1 or
            // when no range contains the channel.
            int trackIdx = channelIdx;
            if (clipInfo.trackCount != -1)
            {
                int idx;
                int startIdx;

                idx = 0;
                startIdx = 0;
                while (idx < clipInfo.trackCount)
                {
                    if (channelIdx >= startIdx &&
                        channelIdx < startIdx + clipInfo.channels[idx])
                    {
                        trackIdx = idx;
                        break;
                    }
                    startIdx += clipInfo.channels[idx];

                    idx++;
                }
            }

            return trackIdx;
        }

        /**
         * ExportAudioClipTrackItem
         */

        private void ExportAudioClipTrackItem(ref TrackItemInfo trackItemInfo, TrackEvent trackEvent, long start, long end)
        {
            // Per-media channel layout is looked up by the take's path and read by
            // GetTrackIdxForChannel.
            ClipInfo clipInfo = this.FindClipInfo(trackEvent.ActiveTake.MediaPath);
            // The cast requires the event to be an AudioEvent.
            int channelIdx = VegasCommon.GetAudioEventFirstChannelIndex((AudioEvent)trackEvent);
            int soundTrackIdx = GetTrackIdxForChannel(clipInfo, channelIdx);

            // The track number plus one becomes the sub clip index; channel 3 with channels
            // {2,1,2} gives track 2 and index 3. The pan goes on eltTrackItem, which only exists
            // once this call has filled trackItemInfo.
            this.ExportMediaClipTrackItem(ref trackItemInfo, "Audio", trackEvent, start, end, soundTrackIdx + 1);

            // Panner
            CreateAudioPan(trackItemInfo.eltTrackItem, trackEvent);
        }

        /**
         * ExportVideoComponentChain
         */

        private void ExportVideoComponentChain(ref XmlElement eltVCompChain, ref string vCompChainID)
        {
            // Creates a video chain with an empty ComponentChain/Components list.
            // ExportVideoMotionFilter and ExportVideoCropFilter later append filter IDs to it
            // through that path.
            AddEltWithObjectID(ref eltVCompChain, "VideoComponentChain", ref vCompChainID, PrmVideoComponentChainID);
            XmlElement eltComponentChain = AddChild(eltVCompChain, "ComponentChain");
            XmlElement eltComponents = AddChild(eltComponentChain, "Components");
        }

        /**
         * ExportVideoFilterComponent
         */

        private void ExportVideoFilterComponent(ref XmlElement eltFilter, ref string filterID, string filterName, string filterClassID)
        {
            // The empty Component/Params child is where AddKeyFrame, AddPointParam and
            // AddStartFrameToVideo list their Param references, using the ./Component/Params path.
            AddEltWithObjectID(ref eltFilter, "VideoFilterComponent", ref filterID, filterClassID);

            XmlHelper.ChildString(eltFilter, "MatchName", filterName);

            XmlElement eltComp = AddChild(eltFilter, "Component");
            AddChild(eltComp, "Params");
        }

        /**
         * ExportAudioFilterComponent
         */

        private void ExportAudioFilterComponent(ref XmlElement eltFilter, ref string filterID, string filterName, string filterClassID)
        {
            // Audio counterpart of ExportVideoFilterComponent. Here Params sits one level deeper,
            // under AudioComponent/Component, which is the path ExportAudioVolumeEnvelope queries.
            AddEltWithObjectID(ref eltFilter, "AudioFilterComponent", ref filterID, filterClassID);

            XmlHelper.ChildString(eltFilter, "FilterMatchName", filterName);

            XmlElement eltAudioComp = AddChild(eltFilter, "AudioComponent");
            XmlElement eltComp = AddChild(eltAudioComp, "Component");
            AddChild(eltComp, "Params");
            XmlHelper.ChildString(eltComp, "Intrinsic", "true");

            XmlHelper.ChildString(eltAudioComp, "ChannelType", "0"); // fcChannelType_Mono
            // The channel layout goes on AudioComponent, next to the channel type.
            AddAudioChannelLayout(eltAudioComp);
        }

        /**
         * GetAudioPan
         */

        private string GetAudioPan(AudioEvent trackEvent)
        {
            // Builds the pan keyframe string from the track's Pan envelope, limited to the event.
            // With no envelope the result is a single keyframe at time 0 with value 0.5.
            string audioPan = "";

            Envelope envPan = trackEvent.Track.Envelopes.FindByType(EnvelopeType.Pan);

            if (envPan != null)
            {
                // When the master is not stereo, the envelope is dropped with a log line and the
                // same single 0.5 keyframe is returned.
                if (!isMasterStereo)
                {
                    log("Ignoring Audio Pan Automation (Track " + trackEvent.Track.DisplayIndex + ").");
                    return "0," + ToString(0.5) + KeyFrameEnd;
                }

                // Boundary keyframes come from helpers called before and after the loop, so the
                // loop only emits points that lie inside the event.
                AddTrackEventStartKeyFrame(ref audioPan, trackEvent, envPan.Points, -0.5, 0.5);
                foreach (EnvelopePoint ep in envPan.Points)
                {
                    // The range is half-open: for an event over [10s, 20s), a point at 10s is kept
                    // and a point at 20s is skipped.
                    if (ep.X < trackEvent.Start || ep.X >= trackEvent.End)
                        continue;

                    // Envelope Y maps as 0.5 - Y/2: Y of -1 gives 1.0, 0 gives 0.5 and 1 gives
                    // 0.0.
                    double volume = 0.5 - ep.Y / 2;
                    // The time is measured from the event start and shifted by the take offset. A
                    // point at frame 130, an event starting at frame 100 and an offset of 10 give
                    // 40 frames, times videoFrameRate.
                    long frame = (ep.X.FrameCount - trackEvent.Start.FrameCount + trackEvent.ActiveTake.Offset.FrameCount) * this.videoFrameRate;

                    audioPan += frame.ToString() + "," + ToString(volume) + KeyFrameEnd;
                }
                AddTrackEventEndKeyFrame(ref audioPan, trackEvent, envPan.Points, -0.5, 0.5);
            }
            else
                audioPan = "0," + ToString(0.5) + KeyFrameEnd;

            return audioPan;
        }

        /**
         * ExportAudioVolumeEnvelope
         */

        private void ExportAudioVolumeEnvelope(TrackEvent trackEvent, XmlElement parent)
        {
            // An empty or null string means the track has no Volume envelope. The parent is then
            // marked DefaultVol with channel type 0, and no filter is added.
            string audioVolume = GetAudioVolume(trackEvent);

            if (audioVolume == null || audioVolume == "")
            {
                XmlHelper.ChildString(parent, "DefaultVol", "true");
                XmlHelper.ChildString(parent, "ChannelType", "0");
                return;
            }

            XmlElement eltFilter2 = null;
            string filter2ID = null;

            // The volume filter is referenced from parent's ./ComponentChain/Components, so parent
            // must hold that path, as the audio item chain built in ExportMediaClipTrackItem does.
            this.ExportAudioFilterComponent(ref eltFilter2, ref filter2ID, "Internal Volume Mono", PrmAudioFilterComponentID);
            AddItem((XmlElement)parent.SelectSingleNode("./ComponentChain/Components"), "Component", filter2ID, false);

            XmlElement element = null;
            string id = null;
            // Two params are listed in a fixed order: first the fixed FaderStartKeyframe2 start
            // string, then the computed volume keyframes.
            this.ExportAudioComponentParam(ref element, ref id, PrmAudioParam2ID, FaderStartKeyframe2);
            AddItem((XmlElement)eltFilter2.SelectSingleNode("./AudioComponent/Component/Params"), "Param", id, false);

            // element and id are reused as ref outputs for the second param after the first
            // param's ID has already been listed.
            this.CreateAudioComponentParam(ref element, ref id, PrmAudioParam1ID);
            XmlHelper.ChildString(element, "Keyframes", audioVolume);
            AddItem((XmlElement)eltFilter2.SelectSingleNode("./AudioComponent/Component/Params"), "Param", id, false);
        }

        /**
         * AddStartFrameToVideo
         */
        private void AddStartFrameToVideo(XmlElement parent, string classID, string keyValue, string name)
        {
            XmlElement element = null;
            string id = null;
            // Adds a VideoComponentParam with the given class ID and a fixed StartKeyframe string.
            // parent must be a filter built by ExportVideoFilterComponent, since the ID is listed
            // under its ./Component/Params.
            AddEltWithObjectID(ref element, "VideoComponentParam", ref id, classID);

            XmlHelper.ChildString(element, "StartKeyframe", keyValue);
            XmlHelper.ChildString(element, "Name", name);

            AddItem((XmlElement)parent.SelectSingleNode("./Component/Params"), "Param", id, false);
        }

        /**
         * AddPointParam
         */

        private void AddPointParam(XmlElement parent, string keyValue, string name, string paramType)
        {
            XmlElement eltElement = null;
            string strElement = null;

            // Each keyframe record in keyValue holds an x:y pair, such as "0,0.5:0.5" followed by
            // the suffix.
            AddEltWithObjectID(ref eltElement, "PointComponentParam", ref strElement, PrmPointParamID);

            XmlHelper.ChildString(eltElement, "Keyframes", keyValue);
            XmlHelper.ChildString(eltElement, "ParameterControlType", paramType);
            XmlHelper.ChildString(eltElement, "Name", name);

            AddItem((XmlElement)parent.SelectSingleNode("./Component/Params"), "Param", strElement, false);
        }

        /**
         * AddKeyFrame
         */

        private void AddKeyFrame(XmlElement parent, string keysValue, string name, string paramType)
        {
            XmlElement eltElement = null;
            string strElement = null;

            // Every param made here uses the same class ID, PrmVideoParam1ID; only Name and
            // ParameterControlType tell Scale, Rotation and the crop edges apart.
            AddEltWithObjectID(ref eltElement, "VideoComponentParam", ref strElement, PrmVideoParam1ID);

            XmlHelper.ChildString(eltElement, "Keyframes", keysValue);
            XmlHelper.ChildString(eltElement, "ParameterControlType", paramType);
            XmlHelper.ChildString(eltElement, "Name", name);

            AddItem((XmlElement)parent.SelectSingleNode("./Component/Params"), "Param", strElement, false);
        }

        /**
         * GetAudioVolume
         */
        private string GetAudioVolume(TrackEvent trackEvent)
        {
            // The method returns "" when the track has no Volume envelope, and
            // ExportAudioVolumeEnvelope treats that as default volume.
            string volume = "";
            // The event's fade-in gain scales every point, and the result is halved: a gain of 1.0
            // and a Y of 0.8 give 0.4.
            double startingVolume = trackEvent.FadeIn.Gain;
            Envelope volumeEnv = trackEvent.Track.Envelopes.FindByType(EnvelopeType.Volume);

            if (volumeEnv != null)
            {
                AddTrackEventStartKeyFrame(ref volume, trackEvent, volumeEnv.Points, startingVolume / 2, 0.0);

                // Scale every point in the envelope by the fade in gain, halved
                foreach (EnvelopePoint ep in volumeEnv.Points)
                {
                    double ptVegasVol = startingVolume * ep.Y / 2;

                    // The same half-open range as in GetAudioPan applies; points outside it are
                    // still scaled but never emitted.
                    if (ep.X < trackEvent.Start || ep.X >= trackEvent.End)
                        continue;

                    // The time is relative to the event start plus the take offset, in frames. At
                    // a videoFrameRate of 1000, 40 frames is written as "40000".
                    long frame = ep.X.FrameCount - trackEvent.Start.FrameCount + trackEvent.ActiveTake.Offset.FrameCount;
                    string envPoint = (frame * this.videoFrameRate).ToString() + "," + ToString(ptVegasVol) + KeyFrameEnd;
                    volume += envPoint;
                }
                AddTrackEventEndKeyFrame(ref volume, trackEvent, volumeEnv.Points, startingVolume / 2, 0.0);
            }

            return volume;
        }

        /// <summary>
        /// Get line length
        /// </summary>
        /// <param name="A"></param>
        /// <param name="B"></param>
        /// <returns></returns>
        private float GetLineLength(VideoMotionVertex A, VideoMotionVertex B)
        {
            // This is the Euclidean distance, so (0,0) and (3,4) give 5.
            return (float)Math.Sqrt(Math.Pow(A.X - B.X, 2.0f) + Math.Pow(A.Y - B.Y, 2.0f));
        }


        /**
         * ExportVideoMotionFilter
         */

        private void ExportVideoMotionFilter(XmlElement parent, string pos, string scale, string rotation)
        {
            XmlElement eltFilter = null;
            string filterID = null;
            // The motion filter is appended to parent's chain before its params are listed. The
            // params then follow in a fixed order: Position, Scale, Scale Width, a start frame,
            // Rotation, Anchor Point and anti-flicker.
            this.ExportVideoFilterComponent(ref eltFilter, ref filterID, "AE.ADBE Motion", PrmVideoFilterComponentID);
            AddItem((XmlElement)parent.SelectSingleNode("./ComponentChain/Components"), "Component", filterID, false);

            // Position
            this.AddPointParam(eltFilter, pos, "Position", "6");

            // Scale
            this.AddKeyFrame(eltFilter, scale, "Scale", "2");
            // Scale Width reuses the scale string, so width and height always get the same
            // keyframes.
            this.AddKeyFrame(eltFilter, scale, "Scale Width", "2");
            // A fixed start frame is written with an empty name; the anchor added after it is
            // fixed at the centre, 0.5:0.5, at time 0.
            this.AddStartFrameToVideo(eltFilter, PrmVideoParam2ID, "0,true,0,0,0,0,0,0;", "");

            // Rotation
            this.AddKeyFrame(eltFilter, rotation, "Rotation", "3");

            // Anchor point
            this.AddPointParam(eltFilter, "0," + ToString(0.5) + ":" + ToString(0.5) + KeyFrameEnd, "Anchor Point", "6");

            //StartFrame
            this.AddStartFrameToVideo(eltFilter, PrmAntiFlickerFilterComponentID, "0,0,0,0,0,0,0,0;", "Anti-flicker Filter");
        }

        /**
         * ExportVideoCropFilter
         */

        private void ExportVideoCropFilter(XmlElement parent, string left, string right, string top, string bottom)
        {
            XmlElement eltFilter = null;
            string filterID = null;
            // Each of the four edge strings becomes its own keyframed param, with control types 1
            // to 4 in the order Left, Top, Right, Bottom.
            this.ExportVideoFilterComponent(ref eltFilter, ref filterID, "AE.ADBE AECrop", PrmVideoFilterComponentID);
            AddItem((XmlElement)parent.SelectSingleNode("./ComponentChain/Components"), "Component", filterID, false);

            // Left
            this.AddKeyFrame(eltFilter, left, "Left", "1");

            // Top
            this.AddKeyFrame(eltFilter, top, "Top", "2");

            // Right
            this.AddKeyFrame(eltFilter, right, "Right", "3");

            // Bottom
            this.AddKeyFrame(eltFilter, bottom, "Bottom", "4");

            // StartFrame
            this.AddStartFrameToVideo(eltFilter, PrmVideoParam2ID, FaderStartKeyframe2, "");
        }


        /**
         * ExportPanCropCrop
         */

        private void ExportPanCropCrop(XmlElement parent, VideoEvent trackEvent)
        {
            // Each pan/crop keyframe's box is turned into four crop percentages of the source
            // size. The centre offset moves left and top one way and right and bottom the other.
            // Half of the clipped share is then added to each side, and each value is clamped to
            // [0,100].
            float originalWidth = ((VideoStream)trackEvent.ActiveTake.MediaStream).Width;
            float originalHeight = ((VideoStream)trackEvent.ActiveTake.MediaStream).Height;
            float centerX = ((VideoStream)trackEvent.ActiveTake.MediaStream).Width / 2;
            float centerY = ((VideoStream)trackEvent.ActiveTake.MediaStream).Height / 2;

            string lefts = "";
            string rights = "";
            string tops = "";
            string bottoms = "";

            foreach (VideoMotionKeyframe kf in trackEvent.VideoMotion.Keyframes)
            {
                // Scale and rotation in a keyframe are only logged; the crop below uses just the
                // box size and centre.
                if (VegasCommon.IsPanCropScale(trackEvent, kf))
                {
                    log(String.Format(Fcp7ExportRes.IgnoreLogEventScaleAfterCrop, (trackEvent.Start + kf.Position).ToString(), trackEvent.Track.DisplayIndex));
                }

                if (VegasCommon.IsPanCropRotate(trackEvent, kf))
                {
                    log(String.Format(Fcp7ExportRes.IgnoreLogEventRotateAfterCrop, (trackEvent.Start + kf.Position).ToString(), trackEvent.Track.DisplayIndex));
                }

                // The keyframe position is relative to the event, so no take offset is added here,
                // unlike in the audio envelopes.
                long frame = kf.Position.FrameCount * this.videoFrameRate;

                // Width is measured along the bottom edge and height along the left edge, so a
                // rotated box is measured by its side lengths.
                float pointHorizSize = GetLineLength(kf.BottomRight, kf.BottomLeft);
                float pointVertSize = GetLineLength(kf.BottomLeft, kf.TopLeft);

                VideoMotionVertex point = new VideoMotionVertex(
                  (kf.TopLeft.X + kf.BottomRight.X) / 2,
                  (kf.TopLeft.Y + kf.BottomRight.Y) / 2);

                float crLeft = 0;
                float crRight = 0;
                float crTop = 0;
                float crBottom = 0;

                // Shift of the box centre as a percentage of the width: a centre at 600 on a
                // 1000-wide source with centerX 500 gives 10.
                float posX = (kf.Center.X - centerX) / originalWidth * 100;
                crLeft += posX;
                crRight -= posX;

                float posY = (kf.Center.Y - centerY) / originalHeight * 100;
                crTop += posY;
                crBottom -= posY;

                // The share of the width outside the box: a 500-wide box on a 1000-wide source
                // gives 50. With posX 10 this leads to left 35 and right 15.
                float clippedHorizPx = (originalWidth - pointHorizSize) / originalWidth * 100;
                float clippedVertPx = (originalHeight - pointVertSize) / originalHeight * 100;

                crLeft += (clippedHorizPx / 2);
                // Out-of-range values are pinned, so -5 becomes 0 and 120 becomes 100. The other
                // three edges are clamped the same way.
                crLeft = (crLeft < 0 || crLeft > 100) ? (crLeft < 0 ? 0 : 100) : crLeft;
                crRight += (clippedHorizPx / 2);
                crRight = (crRight < 0 || crRight > 100) ? (crRight < 0 ? 0 : 100) : crRight;
                crTop += (clippedVertPx / 2);
                crTop = (crTop < 0 || crTop > 100) ? (crTop < 0 ? 0 : 100) : crTop;
                crBottom += (clippedVertPx / 2);
                crBottom = (crBottom < 0 || crBottom > 100) ? (crBottom < 0 ? 0 : 100) : crBottom;

                // One record per keyframe is appended to each edge string, all four sharing the
                // same time.
                lefts = lefts + frame.ToString() + "," + ToString(crLeft) + KeyFrameEnd;
                rights = rights + frame.ToString() + "," + ToString(crRight) + KeyFrameEnd;
                tops = tops + frame.ToString() + "," + ToString(crTop) + KeyFrameEnd;
                bottoms = bottoms + frame.ToString() + "," + ToString(crBottom) + KeyFrameEnd;
            }

            // The crop filter is written once, after every keyframe has been collected.
            ExportVideoCropFilter(parent, lefts, rights, tops, bottoms);
        }

        /**
         * ExportPanCropScale
         */

        private void ExportPanCropScale(XmlElement parent, VideoEvent trackEvent)
        {
            // Position, scale and a zero rotation are built per keyframe for the motion filter,
            // and any crop or rotation found in a keyframe is only logged.
            float originalWidth = ((VideoStream)trackEvent.ActiveTake.MediaStream).Width;
            float originalHeight = ((VideoStream)trackEvent.ActiveTake.MediaStream).Height;
            float centerX = ((VideoStream)trackEvent.ActiveTake.MediaStream).Width / 2;
            float centerY = ((VideoStream)trackEvent.ActiveTake.MediaStream).Height / 2;

            string pos = "";
            string scale = "";
            string rotation = "";

            foreach (VideoMotionKeyframe kf in trackEvent.VideoMotion.Keyframes)
            {
                if (VegasCommon.IsPanCropCrop(trackEvent, kf))
                {
                    log(String.Format(Fcp7ExportRes.IgnoreLogEventCropAfterScale, (trackEvent.Start + kf.Position).ToString(), trackEvent.Track.DisplayIndex));
                }

                if (VegasCommon.IsPanCropRotate(trackEvent, kf))
                {
                    log(String.Format(Fcp7ExportRes.IgnoreLogEventRotateAfterScale, (trackEvent.Start + kf.Position).ToString(), trackEvent.Track.DisplayIndex));
                }

                float pointHorizSize = GetLineLength(kf.BottomRight, kf.BottomLeft);
                float pointVertSize = GetLineLength(kf.BottomLeft, kf.TopLeft);
                VideoMotionVertex point = new VideoMotionVertex(
                    (kf.TopLeft.X + kf.BottomRight.X) / 2,
                    (kf.TopLeft.Y + kf.BottomRight.Y) / 2);
                // Position is the box midpoint mirrored around 0.5. A centred box gives 0.5, and a
                // midpoint 100 px right of centre on a 1000-wide source gives 0.4.
                float normPosX = 0.5f + (centerX - point.X) / originalWidth;
                float normPosY = 0.5f + (centerY - point.Y) / originalHeight;

                string frame = ((kf.Position.FrameCount) * this.videoFrameRate).ToString();
                pos = pos + frame + "," + ToString(normPosX) + ":" + ToString(normPosY) + KeyFrameEnd;

                // Calculate resize
                float sourceRatio = originalWidth / originalHeight;
                float newRatio = pointHorizSize / pointVertSize;
                float newWidth, newHeight;
                // When the ratios are equal, the else branch is taken. A 1920x1080 source with a
                // 960x540 box gives 1920 / 960 * 100 = 200.
                if (newRatio > sourceRatio)
                {
                    // Clip horizontally
                    newWidth = originalHeight;
                    newHeight = pointVertSize;
                }
                else
                {
                    // Clip vertically
                    newWidth = originalWidth;
                    newHeight = pointHorizSize;
                }
                // A negative size ends the whole method after a log line, before
                // ExportVideoMotionFilter runs, so no motion filter is written for the event.
                if (pointHorizSize < 0 || pointVertSize < 0)
                {
                    log("Encountered negative values for width and/or height. Ignoring scale (Track event start : " + trackEvent.Start.ToString() + ").");
                    return;
                }
                float newPointPerc = newWidth / newHeight * 100.0f;
                scale = scale + frame + "," + ToString(newPointPerc) + KeyFrameEnd;
                // Rotation is written as 0 at each keyframe time.
                rotation = rotation + frame + ",0,0,0,0,0,0,0;";
            }

            ExportVideoMotionFilter(parent, pos, scale, rotation);
        }

        /**
         * ExportPanCropRotate
         */

        private void ExportPanCropRotate(XmlElement parent, VideoEvent trackEvent)
        {
            // Builds position and rotation per keyframe with a fixed scale of 100, and only logs
            // any scale or crop found in a keyframe.
            float originalWidth = ((VideoStream)trackEvent.ActiveTake.MediaStream).Width;
            float originalHeight = ((VideoStream)trackEvent.ActiveTake.MediaStream).Height;
            float centerX = ((VideoStream)trackEvent.ActiveTake.MediaStream).Width / 2;
            float centerY = ((VideoStream)trackEvent.ActiveTake.MediaStream).Height / 2;

            string pos = "";
            string scale = "";
            string rotation = "";

            foreach (VideoMotionKeyframe kf in trackEvent.VideoMotion.Keyframes)
            {
                if (VegasCommon.IsPanCropScale(trackEvent, kf))
                {
                    log(String.Format(Fcp7ExportRes.IgnoreLogEventScaleAfterRotate, (trackEvent.Start + kf.Position).ToString(), trackEvent.Track.DisplayIndex));
                }

                if (VegasCommon.IsPanCropCrop(trackEvent, kf))
                {
                    log(String.Format(Fcp7ExportRes.IgnoreLogEventCropAfterRotate, (trackEvent.Start + kf.Position).ToString(), trackEvent.Track.DisplayIndex));
                }

                long frame = kf.Position.FrameCount * this.videoFrameRate;

                float pointHorizSize = GetLineLength(kf.BottomRight, kf.BottomLeft);
                float pointVertSize = GetLineLength(kf.BottomLeft, kf.TopLeft);
                VideoMotionVertex point = new VideoMotionVertex(
                    (kf.TopLeft.X + kf.BottomRight.X) / 2,
                    (kf.TopLeft.Y + kf.BottomRight.Y) / 2);

                // Unlike the scale path, position here comes from kf.Center rather than from the
                // box midpoint.
                float normPosX = 0.5f + (centerX - kf.Center.X) / originalWidth;
                float normPosY = 0.5f + (centerY - kf.Center.Y) / originalHeight;

                pos = pos + frame.ToString() + "," + ToString(normPosX) + ":" + ToString(normPosY) + KeyFrameEnd;

                // Convert back from radians to degrees
                double degRotation = 360.0 - kf.Rotation / 0.01745;
                // A rotation of 0.01745 gives 360 - 1 = 359 degrees, and a rotation of 0 gives
                // 360.
                rotation = rotation + frame.ToString() + "," + ToString(degRotation) + KeyFrameEnd;

                // Scale is fixed at 100 for every keyframe.
                scale = scale + frame.ToString() + ",100,0,0,0,0,0,0;";
            }
            ExportVideoMotionFilter(parent, pos, scale, rotation);
        }

        //
        // Methods
        //

        /// <summary>
        /// ExportPanCrop
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="trackEvent"></param>
        private void ExportPanCrop(XmlElement parent, VideoEvent trackEvent)
        {
            // Picks one exporter for the event's pan/crop type. Scale, Crop and Rotate each have
            // their own; Mixed is logged and skipped, and any other value returns without output.
            PanCropExport panCropType = VegasCommon.GetPanCropExportType(trackEvent);

            // DefaultMotion is written before the switch, so it is kept even for ExportNotSet,
            // which then returns from the default branch. The crop path writes only a crop filter
            // and no motion filter.
            if (panCropType == PanCropExport.ExportNotSet || panCropType == PanCropExport.Crop)
            {
                XmlHelper.ChildString(parent, "DefaultMotion", "true");
            }

            PanCropExportDelegate panCropFilterExport = null;

            switch (panCropType)
            {
                default:
                    // Don't do anything!
                    return;
                case PanCropExport.Scale:
                    panCropFilterExport = ExportPanCropScale;
                    break;
                case PanCropExport.Crop:
                    panCropFilterExport = ExportPanCropCrop;
                    break;
                case PanCropExport.Rotate:
                    panCropFilterExport = ExportPanCropRotate;
                    break;
                case PanCropExport.Mixed:
                    log(String.Format(Fcp7ExportRes.IgnoreLogEventPanCropMixed, trackEvent.Start, trackEvent.Track.DisplayIndex));
                    // There is no simple filter to support concurrent scale, crop & rotate.
                    return;
            }

            // This runs only for the three types that assign the delegate; every other path has
            // already returned.
            panCropFilterExport(parent, trackEvent);
        }


        //
        // Utilities
        //

        /// <summary>
        /// FindFirstPointBeforeEvent
        /// </summary>
        /// <param name="points"></param>
        /// <param name="start"></param>
        /// <returns></returns>
        private EnvelopePoint FindFirstPointBeforeEvent(EnvelopePoints points, Timecode start)
        {
            // The result is the last point, in enumeration order, whose X is before start, because
            // each match overwrites the previous one. It is null when no point qualifies.
            EnvelopePoint selectedPoint = null;

            foreach (EnvelopePoint ep in points)
            {
                if (ep.X < start)
                {
                    selectedPoint = ep;
                }
            }

            return selectedPoint;
        }

        /// <summary>
        /// FindFirstPointAfterEvent
        /// </summary>
        /// <param name="points"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        private EnvelopePoint FindFirstPointAfterEvent(EnvelopePoints points, Timecode end)
        {
            // Returns the first point in enumeration order whose X is strictly after end; a point
            // exactly at end is not returned. The result is null when none qualifies.
            EnvelopePoint selectedPoint = null;

            foreach (EnvelopePoint ep in points)
            {
                if (ep.X > end)
                {
                    selectedPoint = ep;
                    break;
                }
            }

            return selectedPoint;
        }

        /// <summary>
        /// FindEventFirstPointEnv
        /// </summary>
        /// <param name="points"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        private EnvelopePoint FindEventFirstPointEnv(EnvelopePoints points, Timecode start, Timecode end)
        {
            // Returns the first point from start up to the frame before end's frame: with an end
            // at frame 200, frame 199 qualifies and frame 200 does not. The result is null if none
            // qualifies.
            EnvelopePoint selectedPoint = null;

            foreach (EnvelopePoint ep in points)
            {
                if (ep.X >= start && ep.X.FrameCount <= end.FrameCount - 1)
                {
                    selectedPoint = ep;
                    break;
                }
            }
            return selectedPoint;
        }

        /// <summary>
        /// FindEventLastPointEnv
        /// </summary>
        /// <param name="points"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        private EnvelopePoint FindEventLastPointEnv(EnvelopePoints points, Timecode start, Timecode end)
        {
            // Uses the same range as FindEventFirstPointEnv, but every match overwrites the
            // previous one, so the last qualifying point in enumeration order is returned.
            EnvelopePoint selectedPoint = null;

            foreach (EnvelopePoint ep in points)
            {
                if (ep.X >= start && ep.X.FrameCount <= end.FrameCount - 1)
                {
                    selectedPoint = ep;
                }
            }
            return selectedPoint;
        }
    }
}
