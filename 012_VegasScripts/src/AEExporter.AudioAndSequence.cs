/*
 * Builds the XML for the sequence, its track groups, its per-event track items, and the audio mix
 * track, panner, fader and meter objects, along with keyframe strings and groups, from the
 * project's track events. ExportSequenceItem handles each event. On a track's first event it
 * creates the clip track and, for audio, the panner and fader. It then adds a track item, its
 * component chain and its transition, and finally writes the group once every member has an item.
 * Elements are made with AddEltWithObjectID and linked by ID through ObjectRef children or AddItem
 * lists. CreateSequence must run before any item, because later steps look up eltSequence,
 * eltGroups and its TrackGroups child.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using ProjectInterchange.Resources.AEExport;
using ProjectInterchange.Resources.FCPXMLExport;
using ProjectInterchange.Scripts;
using Microsoft.Win32;
using CalsaVel.Vegas;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Color = System.Drawing.Color;

#endregion

namespace VegasScripts
{
    public partial class AEExporter : IExporter
    {
        #region Helper (Export) Methods

        /// <summary>
        /// Adds a keyframe at item time 0 holding the envelope value at the event's first frame. It
        /// interpolates between firstPointBefore and envPointA, which is the event's first inner
        /// point or, failing that, the first point after the event. Each Y is scaled as multiplier
        /// × Y + sum.
        /// </summary>
        private void AddTrackEventStartKeyFrame(ref string keyFrames, TrackEvent trackEvent, EnvelopePoints points,
            double multiplier, double sum)
        {
            string item = "";

            EnvelopePoint eventFirstPointEnv = FindEventFirstPointEnv(points, trackEvent.Start, trackEvent.End);
            EnvelopePoint firstPointBefore = FindFirstPointBeforeEvent(points, trackEvent.Start);
            EnvelopePoint firstPointAfter = FindFirstPointAfterEvent(points, trackEvent.End);
            // The trailing ": null" yields the same result as firstPointAfter, so envPointA is
            // null only when neither point exists.
            EnvelopePoint envPointA = eventFirstPointEnv != null ? eventFirstPointEnv :
                firstPointAfter != null ? firstPointAfter : null;

            // Points are compared by frame count, so a point anywhere within the event's first
            // frame already gives the value there.
            if (eventFirstPointEnv != null && eventFirstPointEnv.X.FrameCount == trackEvent.Start.FrameCount)
            {
                return; // an envelope point exists on the first frame of the event, no pad needed
            }

            // Without a point before the event, item stays empty and keyFrames is left unchanged.
            if (firstPointBefore != null)
            {
                var yOffset1 = multiplier * firstPointBefore.Y + sum;

                if (envPointA != null)
                {
                    var yOffset2 = multiplier * envPointA.Y + sum;
                    // Linear interpolation at the start frame. Example: a point before at frame 0
                    // with value 20, point A at frame 100 with value 80, and the event starting at
                    // frame 25 give 25/100 × (80 − 20) = 15, so the result is 35.
                    var  yDivision = ((double) (trackEvent.Start.FrameCount - firstPointBefore.X.FrameCount)) /
                                           ((double) (envPointA.X.FrameCount - firstPointBefore.X.FrameCount)) *
                                           (yOffset2 - yOffset1);
               
                    var yResult = yOffset1 + yDivision;

                    item = "0," + ToString(yResult) + KeyFrameEnd;
                }
                else
                {
                    // With no point inside or after the event, the value before the event is held
                    // from the start.
                    item = "0," + ToString(yOffset1) + KeyFrameEnd;
                }
            }

            keyFrames = keyFrames + item;
        }

        /// <summary>
        /// Mirrors the start pad at the event's end. It interpolates between envPointB, which is
        /// the event's last inner point or else firstPointBefore, and the first point after the
        /// event. It adds nothing unless a point after the event exists.
        /// </summary>
        private void AddTrackEventEndKeyFrame(ref string keyFrames, TrackEvent trackEvent, EnvelopePoints points,
            double multiplier, double sum)
        {
            string item = "";

            EnvelopePoint eventLastPointEnv =
                FindEventLastPointEnv(points, trackEvent.Start, trackEvent.End);
            EnvelopePoint firstPointBefore = FindFirstPointBeforeEvent(points, trackEvent.Start);
            EnvelopePoint firstPointAfter = FindFirstPointAfterEvent(points, trackEvent.End);
            EnvelopePoint envPointB = eventLastPointEnv != null ? eventLastPointEnv :
                firstPointBefore != null ? firstPointBefore : null;

            // End is exclusive, so End − 1 is the event's last frame; a point there makes the pad
            // unnecessary.
            if (eventLastPointEnv != null && eventLastPointEnv.X.FrameCount == trackEvent.End.FrameCount - 1)
            {
                return; // an envelope point exists on the last frame of the event, no pad needed
            }

            if (firstPointAfter != null && envPointB != null)
            {
                var  yOffset1 = multiplier * firstPointAfter.Y + sum;
                var  yOffset2 = multiplier * envPointB.Y + sum;
                // Example: B at frame 90 with value 40, the point after at frame 110 with value
                // 60, and End at frame 100 give (100 − 90)/(110 − 90) × (60 − 40) = 10, so the
                // result is 50.
                var  yDivision = ((double) (trackEvent.End.FrameCount - envPointB.X.FrameCount)) /
                                       ((double) (firstPointAfter.X.FrameCount - envPointB.X.FrameCount)) *
                                       (yOffset1 - yOffset2);

                var  yResult = yOffset2 + yDivision;

                // The keyframe time is Length − 1 frames from the item start, scaled by
                // videoFrameRate like every other time here.
                item = (((trackEvent.Length.FrameCount - 1)) * videoFrameRate).ToString() + "," + ToString(yResult) +
                       KeyFrameEnd;
            }

            keyFrames = keyFrames + item;
        }

        /// <summary>
        /// Writes the opacity component. With a composite envelope, the keyframes are a start pad,
        /// one keyframe per point within [Start, End), and an end pad. Without one, a single
        /// keyframe at time 0 holds the level.
        /// </summary>
        private void ExportVideoCompositeLevel(TrackEvent trackEvent, XmlElement parent)
        {
            XmlElement eltComponent = null;
            string componentID = null;
            string keyframes = "";
            ExportVideoFilterComponent(ref eltComponent, ref componentID, "AE.ADBE Opacity",
                PrmVideoFilterComponentID);
            // The parent must already contain ./ComponentChain/Components, or the cast lookup
            // returns null.
            AddItem((XmlElement) parent.SelectSingleNode("./ComponentChain/Components"), "Component", componentID);

            // Track composite level × fade-in gain × 100, so a level of 0.5 at full gain gives 50.
            double multiplier = ((VideoTrack) trackEvent.Track).CompositeLevel * trackEvent.FadeIn.Gain * 100f;
            Envelope opacityEnv = trackEvent.Track.Envelopes.FindByType(EnvelopeType.Composite);
            if (opacityEnv != null)
            {
                AddTrackEventStartKeyFrame(ref keyframes, trackEvent, opacityEnv.Points, multiplier, 0);

                foreach (EnvelopePoint point in opacityEnv.Points)
                {
                    var  yOffset = multiplier * point.Y;
                    if (point.X >= trackEvent.Start && point.X < trackEvent.End)
                    {
                        // The time counts from the event start and adds the take's offset. A point
                        // 10 frames into an event whose take starts 5 frames into its media lands
                        // at frame 15.
                        var  offset = point.X.FrameCount - trackEvent.Start.FrameCount +
                                            trackEvent.ActiveTake.Offset.FrameCount;

                        var  item = (offset * videoFrameRate).ToString() + "," + ToString(yOffset) + KeyFrameEnd;

                        keyframes = keyframes + item;
                    }
                }

                AddTrackEventEndKeyFrame(ref keyframes, trackEvent, opacityEnv.Points, multiplier, 0);
            }
            else
            {
                keyframes = "0," + ToString(multiplier) + KeyFrameEnd;
            }

            AddKeyFrame(eltComponent, keyframes, "", "2");
        }

        private void ExportAudioComponentChainForTrackItem(ref XmlElement eltACompChain, ref string aCompChainID)
        {
            AddEltWithObjectID(ref eltACompChain, "AudioComponentChain", ref aCompChainID,
                PrmAudioComponentChainID);
            AddAudioChannelLayout(eltACompChain);
        }

        /// <summary>
        /// Builds an audio component chain holding a fader with the given volume keyframes and then
        /// a meter, registered in that order.
        /// </summary>
        private void ExportAudioComponentChain(ref string aCompChainID, string volume)
        {
            XmlElement eltACompChain = null;
            ExportAudioComponentChainForTrackItem(ref eltACompChain, ref aCompChainID);
            XmlElement eltCompChain = AddChild(eltACompChain, "ComponentChain");
            XmlElement eltComponents = AddChild(eltCompChain, "Components");
            string faderID = null;
            string meterID = null;
            ExportAudioFader(ref faderID, volume);
            AddItem(eltComponents, "Component", faderID);
            ExportAudioMeter(ref meterID);
            AddItem(eltComponents, "Component", meterID);
        }

        /// <summary>
        /// Linear search by exact string equality of paths. It throws when no ClipInfo matches, so
        /// every media path must be registered in listClipInfo before its subclip is exported.
        /// </summary>
        private ClipInfo FindClipInfo(string filePath)
        {
            ClipInfo returnValue = null;
            foreach (ClipInfo clipInfo in listClipInfo)
            {
                if (clipInfo.filePath == filePath)
                {
                    returnValue = clipInfo;
                    break;
                }
            }
            if (returnValue == null)
            {
                throw new Exception("ClipInfo not found");
            }
            return returnValue;
        }

        /*
        *  Create a SubClip element (master clip type = source)
        */
        private void ExportSubClip(ref XmlElement eltSubClip, ref string subClipID, TrackEvent trackEvent, string mediaType, int streamNum)
        {
            string mediaPath = trackEvent.ActiveTake.MediaPath;
            MediaStream mediaStream = trackEvent.ActiveTake.MediaStream;
            ClipInfo clipInfo = FindClipInfo(mediaPath);

            XmlElement eltClip = null;
            string clipID = null;

            ExportClipForSource(ref eltClip, ref clipID, mediaType, streamNum, trackEvent);
            // PlayBackwards is "true" only when the take's media is a Subclip marked reversed.
            string playBackwards = (trackEvent.ActiveTake.Media.IsSubclip() &&
                                    ((Subclip) trackEvent.ActiveTake.Media).IsReversed)
                ? "true"
                : "false";
            XmlHelper.ChildString(eltClip, "PlayBackwards", playBackwards);

            AddEltWithObjectID(ref eltSubClip, "SubClip", ref subClipID, PrmSubClipID);
            // The SubClip refers to the shared master clip by ObjectURef and to its own new clip
            // by ObjectRef, and takes the media's file name as its name.
            AddChildWithAttribute(eltSubClip, "MasterClip", "ObjectURef", clipInfo.masterClipID);
            AddChildWithAttribute(eltSubClip, "Clip", "ObjectRef", clipID);
            XmlHelper.ChildString(eltSubClip, "Name", Path.GetFileName(mediaPath));
        }


        private void CreateAudioComponentParam(ref XmlElement eltACompParam, ref string aCompParamID, string classID)
        {
            AddEltWithObjectID(ref eltACompParam, "AudioComponentParam", ref aCompParamID, classID);
            eltACompParam.SetAttribute("Version", "9");
        }

        private void ExportAudioComponentParam(ref XmlElement eltACompParam, ref string aCompParamID, string classID, string startKeyframe)
        {
            CreateAudioComponentParam(ref eltACompParam, ref aCompParamID, classID);
            XmlHelper.ChildString(eltACompParam, "StartKeyframe", startKeyframe);
        }

        private void AddAudioChannelLayout(XmlElement parent)
        {
            XmlHelper.ChildString(parent, "FrameRate", AudioFrameRate.ToString());
            XmlHelper.ChildString(parent, "AudioChannelLayout",
                "{\"SerializerWrappedObject\": [{\"channellabel\": 100}, {\"channellabel\": 101}]}");
        }


        /// <summary>
        /// Creates the empty AudioComponent/Component/Params path that the fader, panner and 5.1
        /// code later find by XPath to append Param items.
        /// </summary>
        private void AddAudioComponent(XmlElement parent)
        {
            XmlElement eltACompNode = AddChild(parent, "AudioComponent");
            XmlElement eltCompNode = AddChild(eltACompNode, "Component");
            XmlElement eltParamsNode = AddChild(eltCompNode, "Params");
            AddAudioChannelLayout(eltACompNode);
        }

        /// <summary>
        /// The fader gets two params. The first carries the volume keyframes with an upper bound of
        /// "2.", and the second carries FaderStartKeyframe2.
        /// </summary>
        private void ExportAudioFader(ref string audioFaderID, string volume)
        {
            XmlElement eltAudioFader = null;
            AddEltWithObjectID(ref eltAudioFader, "AudioFader", ref audioFaderID, PrmAudioFaderID);
            AddAudioComponent(eltAudioFader);

            XmlElement eltParam = null;
            string paramID = null;
            ExportAudioComponentParam(ref eltParam, ref paramID, PrmAudioParam1ID, volume);
            XmlHelper.ChildString(eltParam, "UpperBound", "2.");
            AddItem((XmlElement) eltAudioFader.SelectSingleNode("./AudioComponent/Component/Params"), "Param",
                paramID);

            ExportAudioComponentParam(ref eltParam, ref paramID, PrmAudioParam2ID, FaderStartKeyframe2);
            AddItem((XmlElement) eltAudioFader.SelectSingleNode("./AudioComponent/Component/Params"), "Param",
                paramID);
        }

        private void AddPanProcessor(XmlElement parent)
        {
            XmlElement eltPan = AddChild(parent, "PanProcessor");
            AddAudioComponent(eltPan);
        }

        /// <summary>
        /// An event with exactly two channels gets a stereo-to-stereo panner; any other count gets
        /// mono-to-stereo. The pan element goes to root, and the parent holds only a Panner
        /// reference to its ID.
        /// </summary>
        private void CreateAudioPan(XmlElement parent, TrackEvent trackEvent)
        {
            XmlElement eltPan = null;
            string panID = null;
            int channelCount = VegasCommon.GetAudioEventChannelCount((AudioEvent) trackEvent);
            CreateEltWithObjectID(ref eltPan,
                channelCount == 2 ? "StereoToStereoPanProcessor" : "MonoToStereoPanProcessor", ref panID,
                channelCount == 2 ? PrmStereoToStereoPanProcessorID : PrmMonoToStereoPanProcessorID);

            AddPanProcessor(eltPan);

            XmlElement eltParam = null;
            string paramID = null;
            string keyframes = GetAudioPan((AudioEvent) trackEvent);

            CreateAudioComponentParam(ref eltParam, ref paramID, PrmAudioParam1ID);
            XmlHelper.ChildString(eltParam, "Keyframes", keyframes);
            XmlHelper.ChildString(eltParam, "ParameterControlType", "2");
            XmlHelper.ChildString(eltParam, "Name", "Pan");
            XmlHelper.ChildString(eltParam, "IsInverted", "true");
            AddItem((XmlElement)eltPan.SelectSingleNode("./PanProcessor/AudioComponent/Component/Params"), "Param", paramID);

            AddChildWithAttribute(parent, "Panner", "ObjectRef", panID);
            AddChildElem(root, eltPan);
        }

        /// <summary>
        /// panParams must have at least four entries. Entry i becomes the StartKeyframe of the
        /// param named panName[i], so the order is left-right, front-rear, center, LFE.
        /// </summary>
        private void SetPan51Params(ref XmlElement eltPan, string[] panParams)
        {
            string[] panName = { "Left-Right", "Front-Rear", "Center", "LFE" };
            for (int i = 0; i < 4; i++)
            {
                XmlElement eltParam = null;
                string paramID = null;

                CreateAudioComponentParam(ref eltParam, ref paramID, PrmAudioParam1ID);
                XmlHelper.ChildString(eltParam, "StartKeyframe", panParams[i]);
                XmlHelper.ChildString(eltParam, "ParameterControlType", "2");
                XmlHelper.ChildString(eltParam, "Name", panName[i]);
                XmlHelper.ChildString(eltParam, "IsInverted", "true");
                AddItem((XmlElement)eltPan.SelectSingleNode("./PanProcessor/AudioComponent/Component/Params"), "Param", paramID);
            }
        }

        private void CreatePan51(ref XmlElement eltPan, ref string panID, string[] paramsKeyframes)
        {
            CreateEltWithObjectID(ref eltPan, "StereoTo51PanProcessor", ref panID, PrmStereoTo51PanProcessorID);

            AddPanProcessor(eltPan);
            SetPan51Params(ref eltPan, paramsKeyframes);
        }

        private void CreateStereoPan(ref XmlElement eltStereoPan, ref string stereoPanID, string pan)
        {
            CreateEltWithObjectID(ref eltStereoPan, "StereoToStereoPanProcessor", ref stereoPanID,
                PrmStereoToStereoPanProcessorID);

            AddPanProcessor(eltStereoPan);

            XmlElement eltParam = null;
            string paramID = null;
            ExportAudioComponentParam(ref eltParam, ref paramID, PrmAudioParam1ID, pan);
            AddItem((XmlElement) eltStereoPan.SelectSingleNode("./PanProcessor/AudioComponent/Component/Params"), "Param",
                paramID);
        }

        private void CreateDefaultPan(ref XmlElement eltDefaultPan, ref string defaultPanID)
        {
            CreateEltWithObjectID(ref eltDefaultPan, "DefaultPanProcessor", ref defaultPanID,
                PrmDefaultPanProcessorID);

            AddPanProcessor(eltDefaultPan);
            // Both channel types are "1" for a stereo master and "2" otherwise; the meter below
            // likewise reports 2 or 6 channels.
            XmlHelper.ChildString(eltDefaultPan, "DefaultPannerOutputChannelType", isMasterStereo ? "1" : "2");
            XmlHelper.ChildString(eltDefaultPan, "DefaultPannerInputChannelType", isMasterStereo ? "1" : "2");
        }

        private void ExportAudioMeter(ref string audioMeterID)
        {
            XmlElement eltAudioMeter = null;
            AddEltWithObjectID(ref eltAudioMeter, "AudioMeter", ref audioMeterID, PrmAudioMeterID);
            XmlHelper.ChildString(eltAudioMeter, "NumChannels", isMasterStereo ? "2" : "6");
            AddAudioComponent(eltAudioMeter);
        }

        /// <summary>
        /// Builds the mix track with track ID 1 and a default panner. The panner element is
        /// appended to root after AddAudioTrack links it by ID.
        /// </summary>
        private void ExportAudioMixTrack(ref XmlElement eltAudioMixTrack, ref string audioMixTrackID)
        {
            AddEltWithObjectID(ref eltAudioMixTrack, "AudioMixTrack", ref audioMixTrackID, PrmAudioMixTrackID);

            var eltTrack = AddChild(eltAudioMixTrack, "Track");
            XmlHelper.ChildString(eltTrack, "ID", "1");

            XmlElement eltDefaultPan = null;
            string defaultPanID = null;
            CreateDefaultPan(ref eltDefaultPan, ref defaultPanID);
            AddAudioTrack(eltAudioMixTrack, defaultPanID, FaderStartKeyframe1, isMasterStereo ? "1" : "2");
            AddChildElem(root, eltDefaultPan);
        }


        /// <summary>
        /// Sources starts empty; ExportSequenceItem adds one Source per audio track on that track's
        /// first event.
        /// </summary>
        private void ExportAudioTrackInlet(ref XmlElement eltAudioTrackInlet, ref string audioTrackInletID)
        {
            AddEltWithObjectID(ref eltAudioTrackInlet, "AudioTrackInlet", ref audioTrackInletID,
                PrmAudioTrackInletID);
            AddAudioChannelLayout(eltAudioTrackInlet);
            AddChild(eltAudioTrackInlet, "Sources");
        }

        /*
        * Video information is stored as a child of the `<sequence> (= all information related to the EDL)`
        */
        private void AddVideoInfoToSequence()
        {
            // Adds the master clip named "Video" and a video track group sized to the project
            // frame, then references the group from the sequence's TrackGroups at index 0.
            XmlElement eltVideoClip = null;
            string videoTrackID = null;
            string frameSizeH = vegasProj.Video.Width.ToString();
            string frameSizeV = vegasProj.Video.Height.ToString();

            string masterClipName = "Video";
            AddClipToSequence(ref eltVideoClip, masterClipName, 0, 0);
            ExportVideoTrackGroup(ref videoTrackID, frameSizeH, frameSizeV);
            AddTrackGroupRefToSeq(videoTrackID, masterClipName);
        }

        /*
        * The following items are stored as children of `<sequence>`
        */
        private void AddAudioInfoToSequence()
        {
            // ExportAudioTrackGroup sets the eltAudioTrackGroup field, which ExportSequenceItem
            // later fills with one Track per audio track.
            XmlElement eltAudioClip = null;
            string audioTrackID = null;
            string masterClipName = "Audio";
            AddClipToSequence(ref eltAudioClip, masterClipName, 0, 0);
            ExportAudioTrackGroup(ref eltAudioTrackGroup, ref audioTrackID);
            AddTrackGroupRefToSeq(audioTrackID, masterClipName);
        }

        /*
        * This is the main sequence node. 
        */
        private void CreateSequence(TrackEvents trackEvents, int trackIdx)
        {
            // The order matters. The TrackGroups child must exist before AddVideoInfoToSequence
            // and AddAudioInfoToSequence, which look it up under eltSequence.
            AddEltWithObjectGuid(ref eltSequence, "Sequence", ref sequenceGuid, PrmSequenceID);

            // DVD Markers
            XmlElement eltDVDMarkers = null;
            string dvdMarkersID = null;
            AddEltWithObjectID(ref eltDVDMarkers, "DVDMarkers", ref dvdMarkersID, PrmDVDMarkersID);
            AddChild(eltDVDMarkers, "Node");

            XmlElement eltDVDMarkerOwner = AddChild(eltSequence, "DVDMarkerOwner");
            AddChildWithAttribute(eltDVDMarkerOwner, "DVDMarkers", "ObjectRef", dvdMarkersID);

            // Sequence Markers
            string sequenceMarkersID = null;
            XmlElement eltSeqMarkers0 = null;
            AddEltWithObjectID(ref eltSeqMarkers0, "Markers", ref sequenceMarkersID, PrmMarkersID);
            // eltSeqMarkers is the inner Markers element inside the Markers object, not the object
            // itself.
            eltSeqMarkers = AddChild(eltSeqMarkers0, "Markers");

            XmlElement eltMarkerOwner = AddChild(eltSequence, "MarkerOwner");
            AddChildWithAttribute(eltMarkerOwner, "Markers", "ObjectRef", sequenceMarkersID);

            XmlHelper.ChildString(eltSequence, "Name", sequenceName);

            AddChild(eltSequence, "TrackGroups");
            AddVideoInfoToSequence();
            AddAudioInfoToSequence();

            // Groups
            XmlElement eltPersistentGroupContainer = AddChild(eltSequence, "PersistentGroupContainer");
            // eltGroups is kept so ExportGroup can rewrite its children each time a group is
            // added.
            eltGroups = AddChild(eltPersistentGroupContainer, "Groups");
        }

        /// <summary>
        /// "Video" maps to index 0 and the video media type; any other string maps to index 1 and
        /// the audio media type.
        /// </summary>
        private void AddTrackGroupRefToSeq(string trackID, string mediaType)
        {
            XmlElement eltTrackGroup = AddChildWithAttribute(
                (XmlElement) eltSequence.SelectSingleNode("./TrackGroups"),
                "TrackGroup", "Index", mediaType == "Video" ? "0" : "1");
            AddChildWithAttribute(eltTrackGroup, "Second", "ObjectRef", trackID);
            XmlHelper.ChildString(eltTrackGroup, "First",
                mediaType == "Video" ? PrmVideoMediaTypeID : PrmAudioMediaTypeID);
        }

        private void ExportPAR(XmlElement parent)
        {
            var displayAspectRatio = vegasProj.Video.PixelAspectRatio;
            // The default pair is round(width × ratio) and width, so width 720 at ratio 1.0 gives
            // 720 and 720.
            var par = ToString(Math.Round(vegasProj.Video.Width * displayAspectRatio)) + "," + vegasProj.Video.Width.ToString();
            
            // Exact double comparisons: only these ratios get the fixed pairs, for example 59/54
            // or 4/3. Any other value keeps the computed pair.
            if (1.0925925925925926 == displayAspectRatio) //PAL
            {
                par = "59,54";
            }
            else if (1.4567901234567902 == displayAspectRatio) //PAL Widescreen
            {
                par = "118,81";
            }
            else if (0.9090909090909091 == displayAspectRatio) //NTSC
            {
                par = "10,11";
            }
            else if (1.2121212121212122 == displayAspectRatio) // NTSC Widescreen
            {
                par = "40,33";
            }
            else if (1.3333333333333333 == displayAspectRatio)
            {
                par = "4,3";
            }
            XmlHelper.ChildString(parent, "PixelAspectRatio", par);
        }

        private void ExportFieldOrder(XmlElement parent)
        {
            // Any field order other than upper-first (1) or lower-first (2) writes 0.
            var  fieldOrderValue = "0";
            var fOrder = vegasProj.Video.FieldOrder;
            switch (fOrder)
            {
                case VideoFieldOrder.UpperFieldFirst:
                    fieldOrderValue = "1";
                    break;
                case VideoFieldOrder.LowerFieldFirst:
                    fieldOrderValue = "2";
                    break;
            }

            XmlHelper.ChildString(parent, "FieldType", fieldOrderValue);
        }

        /// <summary>
        /// In-place exchange sort, O(n²), ordering by start and then by track index. Items at
        /// starts 50 on track 2, 10 on track 1 and 50 on track 0 end as 10/1, 50/0, 50/2.
        /// </summary>
        private void sortListItems(System.Collections.Generic.List<TrackItemInfo> listItems)
        {
            for (int i = 0; i < listItems.Count; i++)
            {
                for (int j = i + 1; j < listItems.Count; j++)
                {
                    if (listItems[j].start < listItems[i].start ||
                        (listItems[j].start == listItems[i].start && listItems[j].trackIdx < listItems[i].trackIdx))
                    {
                        TrackItemInfo temp = listItems[i];
                        listItems[i] = listItems[j];
                        listItems[j] = temp;
                    }
                }
            }
        }

        /// <summary>
        /// Keeps listGroups ordered by each group's first item, by start and then by track. The new
        /// group is appended and, if it precedes an existing group, inserted there with the
        /// appended copy removed.
        /// </summary>
        private void InsertNewGroup(TrackItemInfo newItem, string groupID)
        {
            GroupInfo newGroup = new GroupInfo(groupID, newItem);
            listGroups.Add(newGroup);
            // The bound skips the appended entry itself. Groups starting at 0 and 200 plus a new
            // one at 100 become [0, 200, new], then [0, new, 200, new] after the insert, then [0,
            // new, 200].
            for (int i = 0; i < listGroups.Count - 1; i++)
            {
                TrackItemInfo firstItem = listGroups[i].firstItem;
                if (newItem.start < firstItem.start ||
                    (newItem.start == firstItem.start && newItem.trackIdx < firstItem.trackIdx))
                {
                    listGroups.Insert(i, newGroup);
                    listGroups.RemoveAt(listGroups.Count - 1);
                    return;
                }
            }
        }

        /// <summary>
        /// Writes one PersistentGroup listing the group's track items by start and track, and marks
        /// each ClipTrackItem with GroupRefCount 1. The sequence's group list is then rebuilt in
        /// listGroups order.
        /// </summary>
        private void ExportGroup(TrackEvent trackEvent)
        {
            XmlElement eltPersistentGroup = null;
            string groupID = null;
            AddEltWithObjectID(ref eltPersistentGroup, "PersistentGroup", ref groupID, PrmPersistentGroup);
            XmlElement eltTrackItemGroup = AddChild(eltPersistentGroup, "TrackItemGroup");
            XmlElement eltTrackItems = AddChild(eltTrackItemGroup, "TrackItems");
            System.Collections.Generic.List<TrackItemInfo> listItems = new System.Collections.Generic.List<TrackItemInfo>();
            foreach (TrackEvent eventInGroup in trackEvent.Group)
            {
                TrackItemInfo trackItemInfo = FindTrackItem(eventInGroup.Index, eventInGroup.Track.Index);
                listItems.Add(trackItemInfo);
            }
            sortListItems(listItems);

            foreach (TrackItemInfo item in listItems)
            {
                AddItem(eltTrackItems, "TrackItem", item.trackItemID);
                XmlHelper.ChildString((XmlElement) item.eltTrackItem.SelectSingleNode("./ClipTrackItem"),
                    "GroupRefCount", "1");
            }

            // After sorting, listItems[0] is the group's earliest item, which decides the group's
            // place in listGroups.
            InsertNewGroup(listItems[0], groupID);
            // Clears eltGroups so the list is rewritten in full, in the order InsertNewGroup
            // maintains.
            eltGroups.RemoveAll();
            foreach (GroupInfo group in listGroups)
            {
                AddItem(eltGroups, "Group", group.groupID);
            }
        }

        /// <summary>
        /// True only for a grouped event with at least two members that all have track items
        /// already. This holds once the last member to be exported has its item, so each group is
        /// written at that point.
        /// </summary>
        private bool AllTrackItemsAvailable(TrackEvent trackEvent)
        {
            if (trackEvent.IsGrouped && trackEvent.Group != null && trackEvent.Group.Count > 1)
            {
                foreach (TrackEvent eventInGroup in trackEvent.Group)
                {
                    if (FindTrackItem(eventInGroup.Index, eventInGroup.Track.Index) == null)
                    {
                        return false;
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes nothing for a mute envelope; it only logs that the track's mute envelope is
        /// ignored, naming the track's display index.
        /// </summary>
        private void ExportTrackMuteEnvelope(TrackEvent trackEvent)
        {
            if (trackEvent.Track.Envelopes.FindByType(EnvelopeType.Mute) != null)
            {
                log(string.Format(ProjectInterchange.Resources.Fcp7Export.Fcp7ExportRes.IgnoreLogTrackMuteEnvelope,
                    trackEvent.Track.DisplayIndex));
            }
        }

        private void ExportSequenceItem(int trackEventIdx, TrackEvents trackEvents)
        {
            MediaStream mediaStream = null;
            TrackEvent trackEvent = trackEvents[trackEventIdx];
            int trackIdx = trackEvent.Track.Index;

            // When the next event overlaps this one and has a fade-in, this item ends that many
            // frames early. With End at frame 100 and a 10-frame fade-in, endValue is 90 ×
            // videoFrameRate.
            long overlapped =
                TrackHasDissolve(trackEventIdx, trackEvents) ? trackEvents[trackEventIdx + 1].FadeIn.Length.FrameCount : 0; // prevent the current clip from going to the end

            long startValue = trackEvent.Start.FrameCount * videoFrameRate;
            long endValue = ((trackEvent.End.FrameCount - overlapped) * videoFrameRate) ;

            if (trackEvent.MediaType == MediaType.Video)
            {
                mediaStream = trackEvent.ActiveTake.Media.GetVideoStreamByIndex(trackEvent.ActiveTake.StreamIndex);
                // arrClipTracks is indexed by track index, and null marks a track with no exported
                // event yet. The track-level elements are therefore made once, by the track's
                // first event.
                if (arrClipTracks[trackIdx] == null)
                {
                    string dummyID = null;

                    // First media clip being created for this track
                    videoTrackIdx++;

                    ExportVideoClipTrack(ref arrClipTracks[trackIdx], ref dummyID, trackEvent);

                    ExportTrackMuteEnvelope(trackEvent);
                }

                // The item is registered before the group check at the end, so
                // AllTrackItemsAvailable can find this event's own item.
                var trackItemInfo = new TrackItemInfo(trackEventIdx, trackIdx, startValue);
                listTrackItems.Add(trackItemInfo);

                ExportVideoClipTrackItem(ref trackItemInfo, trackEvent, startValue, endValue);
                ExportPanCrop(trackItemInfo.eltComponentChain, (VideoEvent) trackEvent);
                ExportVideoCompositeLevel(trackEvent, trackItemInfo.eltComponentChain);

                AddItem(
                    (XmlElement) arrClipTracks[trackIdx].SelectSingleNode("./ClipTrack/ClipItems/TrackItems"),
                    "TrackItem", trackItemInfo.trackItemID);

                // Export a transition element
                ExportTransitionItem(trackEventIdx, trackEvents, trackEvent.FadeIn.Transition,
                    arrClipTracks[trackIdx], trackItemInfo.eltTrackItem, "Video");
            }
            else if (trackEvent.MediaType == MediaType.Audio)
            {
                mediaStream = trackEvent.ActiveTake.Media.GetAudioStreamByIndex(trackEvent.ActiveTake.StreamIndex);
                if (arrClipTracks[trackIdx] == null)
                {
                    string trackID = null;

                    // First audio track item, create the tracks
                    audioTrackIdx++;
                    ExportAudioClipTrack(ref arrClipTracks[trackIdx], ref trackID, trackEvent);

                    XmlElement eltPanNode = null;
                    string audioPanID = null;
                    // PanX is mapped by x/2 + 0.5, so −1, 0 and 1 become 0, 0.5 and 1.
                    if (isMasterStereo)
                    {
                        var eventTrack = trackEvent.Track as AudioTrack;
                        var  keyframes = KeyFrameStart +
                                               ToString(eventTrack.PanX / 2.0 + 0.5) + KeyFrameEnd;
                        
                        CreateStereoPan(ref eltPanNode, ref audioPanID, keyframes);
                    }
                    else
                    {
                        var eventTrack = trackEvent.Track as AudioTrack;
                        var  panX = KeyFrameStart + ToString(eventTrack.PanX / 2.0 + 0.5) + KeyFrameEnd;
                        // PanY is mapped by 0.5 − y/2, so 1 becomes 0 and −1 becomes 1.
                        var  panY = KeyFrameStart + ToString(0.5 - eventTrack.PanY / 2.0) + KeyFrameEnd;
                        var  centerKey = KeyFrameStart + ToString(((AudioTrack) trackEvent.Track).PanCenter) +
                                               KeyFrameEnd;
                        // The LFE param gets a fixed keyframe string and takes nothing from the
                        // track.
                        string lfeKey = "-91445760000000000,0,0,0,0,0,0,0;";

                        string[] panParams = new[] {panX, panY, centerKey, lfeKey};
                        CreatePan51(ref eltPanNode, ref audioPanID, panParams);
                    }

                    var faderKeyframes = KeyFrameStart +
                                               ToString(((AudioTrack) trackEvent.Track).Volume) +
                                               KeyFrameEnd;

                    AddAudioTrack(arrClipTracks[trackIdx], audioPanID, faderKeyframes, "1");

                    // Solo state is set on the AudioTrack element that AddAudioTrack just added
                    // under the clip track.
                    var eltAudioTrack = (XmlElement) arrClipTracks[trackIdx].SelectSingleNode("AudioTrack");
                    SetSoloParams(trackEvent, eltAudioTrack);
                    AddChildElem(root, eltPanNode);

                    // Track and sequence
                    AddItem((XmlElement) eltAudioTrackGroup.SelectSingleNode("./TrackGroup/Tracks"), "Track",
                        trackID);
                    AddItem((XmlElement) eltAudioTrackInlet.SelectSingleNode("./Sources"), "Source", trackID);
                    ExportTrackMuteEnvelope(trackEvent);
                }


                TrackItemInfo trackItemInfo = new TrackItemInfo(trackEventIdx, trackIdx, startValue);
                listTrackItems.Add(trackItemInfo);

                // Clip and clip track
                ExportAudioClipTrackItem(ref trackItemInfo, trackEvent, startValue, endValue);

                AddItem(
                    (XmlElement) arrClipTracks[trackIdx].SelectSingleNode("./ClipTrack/ClipItems/TrackItems"),
                    "TrackItem", trackItemInfo.trackItemID);
                ExportAudioVolumeEnvelope(trackEvent, trackItemInfo.eltComponentChain);

                // Export a transition element
                ExportTransitionItem(trackEventIdx, trackEvents, trackEvent.FadeIn.Transition,
                    arrClipTracks[trackIdx], trackItemInfo.eltTrackItem, "Audio");
            }
            else
            {
                // An event that is neither video nor audio aborts the export.
                throw new Exception("Unexpected track event encountered!");
            }

            if (AllTrackItemsAvailable(trackEvent))
            {
                ExportGroup(trackEvent);
            }
        }

        /// <summary>
        /// True if any audio track is soloed; video tracks are not checked.
        /// </summary>
        private bool ContainSoloTrack()
        {
            bool contain = false;
            for (int i = 0; i < vegasProj.Tracks.Count; i++)
            {
                if (vegasProj.Tracks[i].IsAudio() && vegasProj.Tracks[i].Solo)
                {
                    contain = true;
                    break;
                }
            }

            return contain;
        }

        private void SetSoloParams(TrackEvent trackEvent, XmlElement eltAudioTrack)
        {
            // A track is "MutedBySolo" when it is not soloed itself but some audio track is. With
            // tracks A soloed and B not, B gets 1 and A gets 0.
            XmlHelper.ChildString(eltAudioTrack, "MutedBySolo",
                !trackEvent.Track.Solo && ContainSoloTrack() ? "1" : "0");
            XmlHelper.ChildString(eltAudioTrack, "Solo", trackEvent.Track.Solo ? "1" : "0");
        }

        private void ExportMediaTransitionItem(ref XmlElement eltTransition, ref string transitionID, string start,
            string end, string alignment, string hasIn, string hasOut, string mediaType)
        {
            var itemType = mediaType == "Video" ? PrmVideoTransitionTrackItemID : PrmAudioTransitionTrackItemID;
            // The element name is mediaType + "TransitionTrackItem". Any mediaType other than
            // "Video" gets the audio item type ID, but only "Audio" gets the channel layout.
            AddEltWithObjectID(ref eltTransition, mediaType + "TransitionTrackItem", ref transitionID, itemType);
            var eltTransItem = AddChild(eltTransition, "TransitionTrackItem");
            XmlHelper.ChildString(eltTransItem, "Alignment", alignment);
            var eltTrackItem = AddChild(eltTransItem, "TrackItem");
            XmlHelper.ChildString(eltTrackItem, "End", end);
            XmlHelper.ChildString(eltTrackItem, "Start", start);
            XmlHelper.ChildString(eltTransItem, "HasIncomingClip", hasIn);
            XmlHelper.ChildString(eltTransItem, "HasOutgoingClip", hasOut);
            if (mediaType == "Audio")
            {
                XmlHelper.ChildString(eltTransition, "AudioChannelLayout",
                    "{\"SerializerWrappedObject\": [{\"channellabel\": 100}, {\"channellabel\": 101}]}");
            }
        }

        /// <summary>
        /// The first argument is an event index, as ExportSequenceItem passes it. The result is
        /// true when a next event exists, starts before this one ends, and has a nonzero fade-in.
        /// </summary>
        private bool TrackHasDissolve(int trackIdx, TrackEvents events)
        {
            return trackIdx >= 0 && trackIdx < events.Count && trackIdx + 1 < events.Count &&
                   events[trackIdx].End > events[trackIdx + 1].Start &&
                   events[trackIdx + 1].FadeIn.Length.FrameCount > 0;
        }

        /// <summary>
        /// Returns the first item matching both the event index and the track index, or null while
        /// that event has not been exported.
        /// </summary>
        private TrackItemInfo FindTrackItem(int clipIdx, int trackIdx)
        {
            foreach (TrackItemInfo trackItem in listTrackItems)
            {
                if (trackItem.clipIdx == clipIdx && trackItem.trackIdx == trackIdx)
                {
                    return trackItem;
                }
            }

            return null;
        }

        #endregion
    }
    
}
