/*
 * Builds an XML project interchange document in memory from a CalsaVel.Vegas.Project and writes it
 * to a file. The constructor creates the document root, the project, the root bin and the
 * workspace settings. Callers then add bins, media items, sequence events and markers, and call
 * Export last. Objects are appended as flat children of root and linked to each other either by
 * ObjectRef to a numeric ObjectID from a running counter, or by ObjectURef to a new GUID. Much
 * state is shared. eltMasterClip is the master clip created most recently, and the last entry in
 * listClipInfo is the media item being exported, so one media item's clips must be finished before
 * the next item starts. Times are frame counts multiplied by the per-frame constant chosen for the
 * project's frame rate.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Text;
using CalsaVel.Vegas;
using VegasScripts;
using System.Globalization;
using ProjectInterchange;
using ProjectInterchange.Resources.AEExport;

namespace VegasScripts
{
    public partial class AEExporter : IExporter
    {
        // converts double to a string using custom culture info
        private string ToString(double val)
        {
            // Formats with ci, the invariant-culture clone whose decimal separator the constructor
            // forces to ".", so 29.97 becomes "29.97" on any machine. GetFrameRate's string cases
            // depend on this format.
            return val.ToString(ci);
        }

        public void Export()
        {
            // Writes whatever doc holds when called, so every Add call must come before Export.
            // The output is UTF-8, indented one tab per nesting level.
            XmlTextWriter textWriter = new XmlTextWriter(outputFile, System.Text.Encoding.UTF8);
            textWriter.Formatting = Formatting.Indented;
            textWriter.Indentation = 1;
            textWriter.IndentChar = '\t';
            // write document to file
            doc.WriteTo(textWriter);
            // Closing flushes the buffered XML to outputFile and releases the file.
            textWriter.Close();
        }

        // Class IDs and frame rates, as AEImporter reads them.
        private const long FrameRate23_98 = 10594584000;
        private const long FrameRate24 = 10584000000;
        private const long FrameRate25 = 10160640000;
        private const long FrameRate29_97 = 8475667200;
        private const long FrameRate30 = 8467200000;
        private const long FrameRate50 = 5080320000;
        private const long FrameRate59_94 = 4237833600;
        private const long FrameRate60 = 4233600000;
        /// <summary>
        /// Each of these is written as the ClassID attribute of the element created with it. Where
        /// a Video and an Audio variant exist, the caller picks one by testing mediaType ==
        /// "Video".
        /// </summary>
        private const string PrmAudioClipID = "b8830d03-de02-41ee-84ec-fe566dc70cd9";
        private const string PrmAudioComponentChainID = "3cb131d1-d3c0-47ae-a19a-bdf75ea11674";
        private const string PrmAudioFaderID = "1a38c583-ed5c-11d5-abc4-c1cbf61ec590";
        private const string PrmAudioMediaSourceID = "f588da05-fc2a-4fbc-9383-74d653b379e3";
        private const string PrmAudioMeterID = "72ea4700-f615-11d5-abc4-c186585e63e0";
        private const string PrmAudioMixTrackID = "4b1d8400-e89e-11d5-abc4-a1a13b1e80a0";
        private const string PrmAudioSequenceSourceID = "e8d4cc83-38cb-491f-9d94-e5f7e3b205ee";
        private const string PrmAudioStreamID = "0b5cf52f-2b85-4863-890b-8844b64ecfe9";
        private const string PrmAudioTrackGroupID = "9b9238b9-53a8-4cc3-b03f-b36246d052e6";
        private const string PrmAudioTrackInletID = "be3af080-e8c6-11d5-abc4-a1c6d5dee670";
        private const string PrmAudioTransitionTrackItemID = "23f687b6-9c5a-42f4-bea1-e7b3e28e7082";
        private const string PrmBinProjectItemID = "dbfd6653-24da-480e-a35e-ba45e9504e4b";
        private const string PrmChildClipIDSerializerID = "4e5c7474-0c8b-4b51-908f-1f5b607dc751";
        private const string PrmClipChannelGroupVectorSerializerID = "a3127a8c-95d4-456e-a7f5-171b3f922426";
        private const string PrmClipChannelSerializerID = "5c89aa7a-89a6-4483-becd-f2b1def42316";
        private const string PrmClipChannelVectorSerializerID = "333d203b-3a53-4195-8894-fc7523ff3dc7";
        private const string PrmClipProjectItemID = "cb4e0ed7-aca1-4171-8525-e3658dec06dd";
        private const string PrmDVDMarkersID = "efb6b9f5-5b1c-4eaa-83ef-d6f93b0cac79";
        private const string PrmDefaultPanProcessorID = "33a94282-ee2c-11d5-abc4-c1cd7f9e3c10";
        private const string PrmMarkerID = "a45508e0-3ff7-4d04-90a7-2e0dfff4c910";
        private const string PrmMarkersID = "bee50706-b524-416c-9f03-b596ce5f6866";
        private const string PrmMasterClipID = "fb11c33a-b0a9-4465-aa94-b6d5db2628cf";
        private const string PrmMediaID = "7a5c103e-f3ac-4391-b6b4-7cc3d2f9a7ff";
        private const string PrmMonoToStereoPanProcessorID = "33a94283-ee2c-11d5-abc4-c1cd7f9e3c10";
        private const string PrmRootProjectItemID = "1c307a89-9318-47d7-a583-bf2553736543";
        private const string PrmSecondaryContentItemID = "f9d004b5-cb04-4e2f-af6f-64fadc2c4be9";
        private const string PrmSequenceID = "6a15d903-8739-11d5-af2d-9b7855ad8974";
        private const string PrmStereoTo51PanProcessorID = "52454004-efca-11d5-abc4-c1cf8f1e2ca0";
        private const string PrmStereoToStereoPanProcessorID = "7bf86a01-efbe-11d5-abc4-c1ce2b1e9090";
        private const string PrmSubClipID = "e0c58dc9-dbdd-4166-aef7-5db7e3f22e84";
        private const string PrmVideoClipID = "9308dbef-2440-4acb-9ab2-953b9a4e82ec";
        private const string PrmVideoMediaSourceID = "e64ddf74-8fac-4682-8aa8-0e0ca2248949";
        private const string PrmVideoSequenceSourceID = "4752dfa9-7a7e-4a3b-a25b-cafde1a8d036";
        private const string PrmVideoStreamID = "a36e4719-3ec6-4a0c-ab11-8b4aab377aa5";
        private const string PrmVideoTrackGroupID = "9e9abf7a-0918-49c2-91ae-991b5dde77bb";
        private const string PrmVideoTransitionTrackItemID = "3eeaed31-f78e-4144-b8e8-077656517181";
        /// <summary>
        /// Alias of PrmPersistentGroupID. A C# const may refer to a const declared below it.
        /// </summary>
        private const string PrmPersistentGroup = PrmPersistentGroupID;
        private const string PrmPersistentGroupID = "6700f4ad-0996-4378-a60c-df97367023a6";
        // Class ids no importer here reads: fixed ids of this exporter's own.
        private const string PrmProjectID = "5b2e8d0c-0f6e-4a53-9a0f-2f6c5a1e7d01";
        private const string PrmWorkspaceSettingsID = "5b2e8d0c-0f6e-4a53-9a0f-2f6c5a1e7d02";
        private const string WorkspaceDefinition = "";
        // A keyframe at the start of time, as the start keyframes written beside it.
        private const string KeyFrameStart = "-91445760000000000,";
        /// <summary>
        /// Concatenated at compile time: KeyFrameStart, then the value 1, then KeyFrameEnd.
        /// </summary>
        private const string FaderStartKeyframe1 = KeyFrameStart + "1" + KeyFrameEnd;

        private CalsaVel.Vegas.Project vegasProj;
        private string outputFile;
        private string sequenceName;
        /// <summary>
        /// ExportSequenceSource writes this as the Sequence ObjectURef of every sequence source it
        /// creates.
        /// </summary>
        private string sequenceGuid;
        /// <summary>
        /// Parsed in the constructor from "01:00:00;00" using the project's own timecode format.
        /// </summary>
        private Timecode sequenceStartTimecode;
        private XmlProcessingInstruction xmlPI;
        /// <summary>
        /// Stays null until the first AddSequenceItem. That method uses the null test to decide
        /// when to build the sequence's master clip, project item and channel groups.
        /// </summary>
        private XmlElement eltSequence;
        /// <summary>
        /// Overwritten by every ExportMasterClip call. AddClipToSequence, ExportClip,
        /// ExportClipChannelGroupSerializer and ExportChildClipIDs all fill whichever master clip
        /// was exported last.
        /// </summary>
        private XmlElement eltMasterClip;
        /// <summary>
        /// Parent element to which AddSequenceMarker and AddSequenceRegion append their Marker
        /// entries.
        /// </summary>
        private XmlElement eltSeqMarkers;
        private XmlElement eltGroups;
        /// <summary>
        /// Overwritten by each ExportClipProjectItem call, so it holds only the latest clip project
        /// item.
        /// </summary>
        private XmlElement eltClipProjectItem;
        /// <summary>
        /// Starts at 1, so the first getUniqueID call returns "1". IDs stay unique within one
        /// exporter instance.
        /// </summary>
        private int uniqueID = 1;

        private XmlElement[] arrClipTracks = new XmlElement[100];
        int videoTrackIdx = -1;
        int audioTrackIdx = -1;

        /// <summary>
        /// Defaults to true, then CreateProject overwrites it from the master bus mode.
        /// AddSequenceItem uses it to choose 2 or 6 channels for the sequence's channel group.
        /// </summary>
        bool isMasterStereo = true;

        /// <summary>
        /// Reorders a 5.1 channel index for surround clips in ExportClipForSource: source index i
        /// becomes mappingVeg51ToPrem[i]. For example, 2 maps to 4 and 4 maps to 2, while 0 and 1
        /// stay put. Indexes must lie in 0..5.
        /// </summary>
        private readonly int[] mappingVeg51ToPrem = new int[6] { 0, 1, 4, 5, 2, 3 };

        /// <summary>
        /// Cloned because CultureInfo.InvariantCulture is read-only; the clone can have its
        /// NumberFormat changed in the constructor.
        /// </summary>
        private CultureInfo ci = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        private List<XmlElement> eltSeqTracks = new List<XmlElement>();
        private List<TrackItemInfo> listTrackItems = new List<TrackItemInfo>();
        /// <summary>
        /// Holds one entry per media item accepted by AddMediaItem, in call order. ExportClip
        /// writes into the last entry, and FindClipInfo looks entries up by path when timeline
        /// events are exported.
        /// </summary>
        private List<ClipInfo> listClipInfo = new List<ClipInfo>();
        private List<GroupInfo> listGroups = new List<GroupInfo>();

        private List<string> exportedFiles = new List<string>();

        /// <summary>
        /// Maps bin path keys built by AddBin to their BinProjectItem elements.
        /// </summary>
        private Dictionary<string, XmlElement> dictProjectItems = new Dictionary<string, XmlElement>();

        public AEExporter(string outputFile, Vegas vegas, CalsaVel.Vegas.Project project, LogCallback log, Action createUndoBlock, Action disposeUndoBlock)
        {

            // The order of the following steps matters. The separator must be set before ToString
            // formats the frame rate. doc and root must exist before CreateProject appends under
            // root. videoFrameRate must be known before any time value is computed.
            vegasProj = project;
            ci.NumberFormat.NumberDecimalSeparator = ".";
            sequenceStartTimecode = ProjectTimecode.FromString(vegasProj, "01:00:00;00");
            // create new xml doc
            doc = new XmlDocument();
            // create xml processor instruction
            xmlPI = doc.CreateProcessingInstruction("xml", "version=\"1.0\"");
            // append processor instruction to document
            doc.AppendChild(xmlPI);

            // create the PremiereData root element
            root = doc.CreateElement("PremiereData");
            doc.AppendChild(root);

            // A project with an empty title gets the sequence name "Sequence 1".
            sequenceName = vegasProj.Summary.Title.Length == 0 ? "Sequence 1" : vegasProj.Summary.Title;
            // Rounds to two decimals and formats invariantly. For example, 29.97002997 becomes
            // "29.97", 23.976 becomes "23.98", and 30.0 becomes "30", because double formatting
            // drops trailing zeros.
            string frameRate = ToString(Math.Round(vegasProj.Video.FrameRate, 2));
            videoFrameRate = GetFrameRate(frameRate);
            // Runs before log and outputFile are assigned, so nothing called from CreateProject
            // can log.
            CreateProject();
            this.log = log;
            this.outputFile = outputFile;
        }

        /// <summary>
        /// Maps the formatted rate string to its per-frame constant. Any string not listed, such as
        /// "12.5" or "48", throws with the import resource's no-frame-rate message. The constructor
        /// therefore fails for unsupported project rates.
        /// </summary>
        private long GetFrameRate(string vegasFrameRate)
        {
            long frameRate = 0;
            switch (vegasFrameRate)
            {
                case "29.97":
                    frameRate = FrameRate29_97;
                    break;
                case "30":
                    frameRate = FrameRate30;
                    break;
                case "25":
                    frameRate = FrameRate25;
                    break;
                case "59.94":
                    frameRate = FrameRate59_94;
                    break;
                case "60":
                    frameRate = FrameRate60;
                    break;
                case "50":
                    frameRate = FrameRate50;
                    break;
                case "23.98":
                    frameRate = FrameRate23_98;
                    break;
                case "24":
                    frameRate = FrameRate24;
                    break;
                default:
                    throw new Exception(ProjectInterchange.Resources.AEImport.AEImportRes.ErrorNoFrameRate);
            }
            return frameRate;
        }

        public void AddSequenceItem(int trackEventIndex, TrackEvents trackEvents)
        {
            TrackEvent trackEvent = trackEvents[trackEventIndex];
            // Sequence setup runs before the offline check. The sequence therefore exists even
            // when the first event passed in is offline and gets skipped.
            if (eltSequence == null)
            {
                string seqProjectItemGuid = null;
                string masterClipID = null;
                ExportMasterClip(sequenceName, ref masterClipID);
                ExportClipProjectItem(ref seqProjectItemGuid, sequenceName, masterClipID);
                // A null parent bin is passed for the sequence's project item, unlike media items
                // and bins, which pass the caller's parentBin.
                AddRefToParent(null, seqProjectItemGuid);
                int[] channels = new int[1];
                // The sequence gets a single channel group: 2 channels when the master bus is not
                // surround, otherwise 6.
                channels[0] = isMasterStereo ? 2 : 6;
                ExportClipChannelGroupSerializer(channels, 1);
                CreateSequence(trackEvents, trackEventIndex);
            }
            // clips which are offline should be skipped
            if (trackEvent.ActiveTake.Media.IsOffline())
            {
                // The log entry gives the event's start and its track's display index. Nothing is
                // added for this event.
                log(string.Format(AEExportRes.IgnoreLogEventOffline, trackEvent.Start, trackEvent.Track.DisplayIndex));
                return;
            }
            // Each trackEvent is exported separately.
            // And also each trackEvent can be a group of events. Which will be exported as separate events.
            ExportSequenceItem(trackEventIndex, trackEvents);
            // Runs after the event's elements are appended, so the master clip's position is set
            // relative to those new elements.
            MoveEltAtTheEnd(eltMasterClip);
        }

        public void AddBin(string parentBin, MediaBin bin)
        {
            XmlElement eltBinProjectItem = null;
            string binProjectItemID = null;
            AddEltWithObjectGuid(ref eltBinProjectItem, "BinProjectItem", ref binProjectItemID, PrmBinProjectItemID);
            // The key extends the parent's path; for example, parentBin "Footage/" with bin "Day1"
            // gives "Footage/Day1/". Dictionary.Add throws if two bins produce the same key.
            dictProjectItems.Add(parentBin + bin.Name + "/", eltBinProjectItem);
            XmlElement eltProjectItemContainer = AddChild(eltBinProjectItem, "ProjectItemContainer");
            // The Items list starts empty; children placed in this bin are added to it afterwards.
            AddChild(eltProjectItemContainer, "Items");
            XmlElement eltProjectItem = AddChild(eltBinProjectItem, "ProjectItem");
            XmlHelper.ChildString(eltProjectItem, "Name", bin.Name);
            AddRefToParent(parentBin, binProjectItemID);
        }

        public void AddMediaItem(string parentBin, Media mediaItem)
        {
            // clips which are offline should be skipped
            if (mediaItem.IsOffline())
            {
                // An offline item is logged with its path and returns before a ClipInfo is
                // created, so it has no entry in listClipInfo.
                log(string.Format(AEExportRes.IgnoreLogMediaOffline, mediaItem.FilePath));
                return;
            }
            // The entry is appended first because ExportClip and its per-stream overload read and
            // fill listClipInfo's last entry.
            ClipInfo info = new ClipInfo(mediaItem.FilePath);
            listClipInfo.Add(info);
            string cliProjectItemGuid = null;
            string masterClipID = null;
            // Only the file name is used as the display name; for example, "D:\\clips\\a.mov"
            // becomes "a.mov".
            string name = Path.GetFileName(mediaItem.FilePath);
            // Sets eltMasterClip to this item's master clip, which ExportClip then fills with one
            // clip per stream track.
            ExportMasterClip(name, ref masterClipID);
            listClipInfo[listClipInfo.Count - 1].masterClipID = masterClipID;
            ExportClipProjectItem(ref cliProjectItemGuid, name, masterClipID);
            AddRefToParent(parentBin, cliProjectItemGuid);
            ExportClip(mediaItem);
        }

        public void AddSequenceMarker(CalsaVel.Vegas.Marker marker)
        {
            ExportMarker(eltSeqMarkers, marker);
        }

        public void AddSequenceRegion(CalsaVel.Vegas.Region region)
        {
            ExportRegion(eltSeqMarkers, region);
        }

        //----------------------------------------------------------------------------------

        private string getUniqueID()
        {
            // Post-increment returns the current value and then advances it. The first call
            // returns "1" and leaves the field at 2.
            return uniqueID++.ToString();
        }

        /// <summary>
        /// The element is created but not attached. Callers either use AddEltWithObjectID or append
        /// it to root themselves later.
        /// </summary>
        private void CreateEltWithObjectID(ref XmlElement elt, string name, ref string objectID, string classID)
        {
            objectID = getUniqueID();
            elt = doc.CreateElement(name);
            elt.SetAttribute("ObjectID", objectID);
            elt.SetAttribute("ClassID", classID);
        }

        private void AddEltWithObjectID(ref XmlElement elt, string name, ref string objectID, string classID)
        {
            CreateEltWithObjectID(ref elt, name, ref objectID, classID);
            AddChildElem(root, elt);
        }

        /// <summary>
        /// GUID-identified elements carry ObjectUID instead of ObjectID, and references to them are
        /// written as ObjectURef.
        /// </summary>
        private void CreateEltWithObjectGuid(ref XmlElement elt, string name, ref string objectGuid, string classID)
        {
            objectGuid = Guid.NewGuid().ToString();
            elt = doc.CreateElement(name);
            elt.SetAttribute("ObjectUID", objectGuid);
            elt.SetAttribute("ClassID", classID);
        }

        private void AddEltWithObjectGuid(ref XmlElement elt, string name, ref string objectGuid, string classID)
        {
            CreateEltWithObjectGuid(ref elt, name, ref objectGuid, classID);
            AddChildElem(root, elt);
        }

        private void AddItem(XmlElement eltParent, string name, string objectID)
        {
            AddItem(eltParent, name, objectID, false);
        }

        private void AddItem(XmlElement eltParent, string name, string objectID, bool isGuid)
        {
            // Catches a missing container, for example when SelectSingleNode("./Clips") finds no
            // Clips child under the current master clip.
            if (eltParent == null)
            {
                throw new Exception("no parent found");
            }
            // add new element
            string Index = eltParent.ChildNodes.Count.ToString();
            XmlElement eltChild = AddChild(eltParent, name);
            eltChild.SetAttribute("Index", Index);
            eltChild.SetAttribute(isGuid ? "ObjectURef" : "ObjectRef", objectID);
        }

        private void ExportSecondaryContent(ref string contentID, string contentRef, int channelIdx)
        {
            XmlElement eltSecondaryContent = null;
            // Creates a root-level SecondaryContent that points at contentRef for one channel.
            // contentID is returned through the ref parameter for the caller to list.
            AddEltWithObjectID(ref eltSecondaryContent, "SecondaryContent", ref contentID, PrmSecondaryContentItemID);
            XmlHelper.ChildString(eltSecondaryContent, "ChannelIndex", channelIdx.ToString());
            AddChildWithAttribute(eltSecondaryContent, "Content", "ObjectRef", contentRef);
        }

        private void CreatePrmClip(ref XmlElement eltClip, string mediaType, ref string clipID)
        {
            // Any mediaType other than "Video" gets the audio class ID and version "8".
            AddEltWithObjectID(ref eltClip, mediaType + "Clip", ref clipID, mediaType == "Video" ? PrmVideoClipID : PrmAudioClipID);
            eltClip.SetAttribute("Version", mediaType == "Video" ? "9" : "8");
        }

        /// <summary>
        /// Exports AVClip for sources IDs (referred to by each timeline clip)
        /// </summary>
        private void ExportClipForSource(ref XmlElement eltClip, ref string clipID, string mediaType, int trackIdx, TrackEvent trackEvent)
        {
            string markersID = null;
            string timelineMediaPath = trackEvent.ActiveTake.MediaPath;

            // Looks up the ClipInfo that AddMediaItem recorded for the take's media path.
            ClipInfo info = FindClipInfo(timelineMediaPath);

            // mediaSourceIDs was filled by ExportClip: index 0 holds the video source and indexes
            // from 1 hold the audio track sources.
            string sourceID = info.mediaSourceIDs[trackIdx];

            // Points are frame counts times the rate constant. With a take offset of 10 frames, an
            // event length of 50 and rate constant R, the in point is 10R and the out point is
            // 60R.
            long outPoint = (trackEvent.ActiveTake.Offset.FrameCount + trackEvent.Length.FrameCount) * videoFrameRate;
            long inPoint = (trackEvent.ActiveTake.Offset.FrameCount) * videoFrameRate;

            // export prm video/audio clip
            CreatePrmClip(ref eltClip, mediaType, ref clipID);

            if (mediaType == "Audio")
            {
                // export dva audio clip
                double gain = trackEvent.FadeIn.Gain;
                if (((AudioEvent)trackEvent).Normalize)
                {
                    gain *= ((AudioEvent)trackEvent).NormalizeGain;
                }
                XmlHelper.ChildString(eltClip, "Gain", ToString(gain));

                // link secondary content
                XmlElement eltSecondaryContents = AddChild(eltClip, "SecondaryContents");
                string contentID = null;
                int channelCount = VegasCommon.GetAudioEventChannelCount((AudioEvent)trackEvent);
                // Adds one SecondaryContent per event channel, each pointing at the source of the
                // media track that holds that channel.
                for (int ch = 0; ch < channelCount; ch++)
                {
                    // Absolute channel index within the media, which is remapped first when the
                    // clip is 5.1.
                    int cIdx = VegasCommon.GetAudioEventFirstChannelIndex((AudioEvent)trackEvent) + ch;
                    if (info.is51surround)
                    {
                        cIdx = mappingVeg51ToPrem[cIdx];
                    }
                    int track1stChanIdx = GetTrack1stChanIdx(info, cIdx);
                    int curTrackIdx = GetTrackIdxForChannel(info, cIdx);
                    // Adds 1 because audio track sources start at index 1 in mediaSourceIDs, after
                    // the video source at index 0.
                    string contentRef = info.mediaSourceIDs[curTrackIdx + 1];
                    // The channel index written is relative to its track. For example, absolute
                    // channel 3 in a track whose first channel is 2 is written as 1.
                    ExportSecondaryContent(ref contentID, contentRef, cIdx - track1stChanIdx);
                    AddItem(eltSecondaryContents, "SecondaryContentItem", contentID, false);
                }
            }

            // eltClip is replaced by the inner Clip element, so the caller receives the inner Clip
            // rather than the outer VideoClip or AudioClip.
            eltClip = AddChild(eltClip, "Clip");
            // export markers
            ExportMarkers(ref markersID);
            XmlElement eltMarkerOwner = AddChild(eltClip, "MarkerOwner");
            AddChildWithAttribute(eltMarkerOwner, "Markers", "ObjectRef", markersID);
            AddChildWithAttribute(eltClip, "Source", "ObjectRef", sourceID);
            XmlHelper.ChildInt64(eltClip, "FrameRate", mediaType == "Video" ? videoFrameRate : AudioFrameRate);
            XmlHelper.ChildInt64(eltClip, "OutPoint", outPoint);
            XmlHelper.ChildInt64(eltClip, "InPoint", inPoint);
        }

        /// <summary>
        /// Builds a clip whose source is a new sequence source rather than a media file, then lists
        /// it in the current master clip's Clips.
        /// </summary>
        private void AddClipToSequence(ref XmlElement eltClip, string mediaType, long duration, long startTime)
        {
            XmlElement eltPRMClip = null;
            string clipID = null;
            string markersID = null;
            string AVSeqSourceID = null;
            CreatePrmClip(ref eltPRMClip, mediaType, ref clipID);
            eltClip = AddChild(eltPRMClip, "Clip");
            if (mediaType == "Audio")
            {
                // Audio clips get a fixed channel layout string with two channel entries.
                XmlHelper.ChildString(eltPRMClip, "AudioChannelLayout", "{\"SerializerWrappedObject\": [{\"channellabel\": 100}, {\"channellabel\": 101}]}");
            }
            // duration goes in as the third argument, which ExportSequenceSource writes as
            // OriginalDuration.
            ExportSequenceSource(ref AVSeqSourceID, mediaType, duration.ToString());
            ExportMarkers(ref markersID);
            XmlElement eltMarkerOwner = AddChild(eltClip, "MarkerOwner");
            AddChildWithAttribute(eltMarkerOwner, "Markers", "ObjectRef", markersID);
            AddChildWithAttribute(eltClip, "Source", "ObjectRef", AVSeqSourceID);
            XmlHelper.ChildInt64(eltClip, "FrameRate", mediaType == "Video" ? videoFrameRate : AudioFrameRate);
            XmlElement eltClips = (XmlElement)eltMasterClip.SelectSingleNode("./Clips");
            AddItem(eltClips, "Clip", clipID, false);
        }

        /// <summary>
        /// Exports one stream track of a media file. It creates a clip, a media stream, a
        /// GUID-identified Media and a media source, then records the source ID in listClipInfo's
        /// last entry at trackIdx, where 0 is video and audio tracks start at 1. eltClip returns as
        /// the inner Clip element.
        /// </summary>
        private void ExportClip(ref XmlElement eltClip, string mediaType, string filePath, MediaStream stream,
            long startTimecode, long endOff, long startOff,
            int streamNumber,
            int trackIdx)
        {
            XmlElement eltPRMClip = null;
            string clipID = null;
            string sourceID = null;
            // Duration is the stream's frame count times the video rate constant, even for audio
            // streams.
            long duration = stream.Length.FrameCount * videoFrameRate;
            CreatePrmClip(ref eltPRMClip, mediaType, ref clipID);
            eltClip = AddChild(eltPRMClip, "Clip");

            string mediaStreamID = null;
            string mediaGuid = null;
            XmlElement eltMediaStream = null;
            XmlElement eltMedia = null;
            XmlElement eltAVMediaSource = null;
            // Created before the audio branch because the branch's SecondaryContent elements point
            // at mediaStreamID.
            CreateMediaStream(ref eltMediaStream, ref mediaStreamID, mediaType, stream);

            if (mediaType == "Audio")
            {
                ClipInfo clipInfo = FindClipInfo(stream.Parent.FilePath);
                // eltClip is already the inner Clip here, so SecondaryContents is attached to its
                // parent, the outer AudioClip.
                XmlElement eltSecondaryContents = AddChild((XmlElement)eltClip.ParentNode, "SecondaryContents");
                // trackIdx - 1 converts the 1-based audio track index into an index into channels.
                // Each channel of the track refers to the same media stream, with channel indexes
                // 0..n-1.
                for (int ch = 0; ch < clipInfo.channels[trackIdx - 1]; ch++)
                {
                    XmlElement eltSecondaryContent = null;
                    string contetntID = null;
                    AddEltWithObjectID(ref eltSecondaryContent, "SecondaryContent", ref contetntID, PrmSecondaryContentItemID);
                    XmlHelper.ChildInt32(eltSecondaryContent, "ChannelIndex", ch);
                    AddChildWithAttribute(eltSecondaryContent, "Content", "ObjectRef", mediaStreamID);
                    AddItem(eltSecondaryContents, "SecondaryContentItem", contetntID, false);
                }
                // "2" is used for 5.1 clips, "1" for a two-channel track and "0" otherwise. For
                // example, a stereo track gives "1" and a mono track gives "0".
                XmlHelper.ChildString(eltMediaStream, "ChannelType",
                    (clipInfo.is51surround ? "2" : clipInfo.channels[trackIdx - 1] == 2 ? "1" : "0"));
            }

            CreateMedia(ref eltMedia, ref mediaGuid, filePath, startTimecode, mediaType, streamNumber, mediaStreamID);
            CreateMediaSource(ref eltAVMediaSource, ref sourceID, mediaType, duration.ToString(), mediaGuid, endOff, startOff);
            // Writes into the last ClipInfo, so this must run while the current AddMediaItem call
            // is in progress.
            listClipInfo[listClipInfo.Count - 1].mediaSourceIDs[trackIdx] = sourceID;
            // These three elements were only created, not attached, so they are appended to root
            // here in the order source, stream, media, after the clip that CreatePrmClip already
            // attached.
            AddChildElem(root, eltAVMediaSource);
            AddChildElem(root, eltMediaStream);
            AddChildElem(root, eltMedia);
            AddChildWithAttribute(eltClip, "Source", "ObjectRef", sourceID);
            XmlHelper.ChildInt64(eltClip, "FrameRate", mediaType == "Video" ? videoFrameRate : AudioFrameRate);
            XmlElement eltClips = (XmlElement)eltMasterClip.SelectSingleNode("./Clips");
            AddItem(eltClips, "Clip", clipID, false);
        }

        private void CreateMediaStream(ref XmlElement eltMediaStream, ref string mediaStreamID, string mediaType, MediaStream stream)
        {
            long duration = stream.Length.FrameCount * videoFrameRate;
            CreateEltWithObjectID(ref eltMediaStream, mediaType + "Stream", ref mediaStreamID, mediaType == "Video" ? PrmVideoStreamID : PrmAudioStreamID);
            XmlHelper.ChildInt64(eltMediaStream, "Duration", duration);
            XmlHelper.ChildInt64(eltMediaStream, "FrameRate", mediaType == "Video" ? videoFrameRate : AudioFrameRate);

            if (mediaType == "Video")
            {
                VideoStream videoStream = (VideoStream)stream;
                string frameRect = "0,0," + videoStream.Width.ToString() + "," + videoStream.Height.ToString();
                // OriginalPAR is the width scaled by the pixel aspect ratio, followed by the
                // width. For example, 720 with a ratio of 0.9091 gives "654.552,720".
                string par = ToString(videoStream.Width * videoStream.PixelAspectRatio) + "," + videoStream.Width.ToString();
                XmlHelper.ChildString(eltMediaStream, "FrameRect", frameRect);
                XmlHelper.ChildString(eltMediaStream, "OriginalPAR", par);
            }
            else
            {
                // Audio streams carry SingleChannel "-1" instead of frame geometry.
                XmlHelper.ChildString(eltMediaStream, "SingleChannel", "-1");
            }
        }


        private void ExportRegion(XmlElement parent, CalsaVel.Vegas.Region region) {
            // Both start and duration are frame counts times the rate constant, written as tick
            // values in the marker JSON.
            string start = (region.Position.FrameCount * videoFrameRate).ToString();
            string duration = (region.Length.FrameCount * videoFrameRate).ToString();
            // Prm marker
            AddMarker(parent, region.Label, start, duration);
        }

        /// <summary>
        /// Exports project or clip marker
        /// </summary>
        private void AddMarker(XmlElement parent, string name, string start, string duration) {
            // The doubled braces are literal braces under string.Format; only {0}, {1} and {2} are
            // filled in.
            const string dvaMarkerTemplate = "{{\"DVAMarker\": " +
                    "{{" +
                    "\"mName\":\"{0}\", " +
                    "\"mStartTime\": {{\"ticks\":{1}}}, " +
                    "\"mDuration\": {{\"ticks\":{2}}}" +
                    "}}" +
                    "}}";

            XmlElement eltPRMMarker = null;
            string prmMarkerID = null;
            string dvaMarker = "";

            AddEltWithObjectID(ref eltPRMMarker, "Marker", ref prmMarkerID, PrmMarkerID);
            // Backslashes are escaped before quotes, so the backslashes added for quotes are not
            // doubled again. For example, say "hi" becomes say \"hi\". A null name stays null and
            // string.Format renders it as empty.
            string escapedName = name == null ? name : name.Replace("\\", "\\\\").Replace("\"", "\\\"");
            dvaMarker += string.Format(dvaMarkerTemplate, escapedName, start, duration);
            XmlHelper.ChildString(eltPRMMarker, "DVAMarker", dvaMarker);

            // Adds a pair entry to parent: Second references the root-level Marker and First
            // receives a new GUID.
            XmlElement eltChildMarker = AddChild(parent, "Marker");
            AddChildWithAttribute(eltChildMarker, "Second", "ObjectRef", prmMarkerID);
            XmlHelper.ChildString(eltChildMarker, "First", Guid.NewGuid().ToString());
        }

        private void ExportMarker(XmlElement parent, CalsaVel.Vegas.Marker marker)
        {
            string start = (marker.Position.FrameCount * videoFrameRate).ToString();
            // A point marker is written with a duration of "1".
            AddMarker(parent, marker.Label, start, "1");
        }

        /// <summary>
        /// Exports markers owner
        /// </summary>
        private void ExportMarkers(ref string markersID)
        {
            XmlElement eltMarkers = null;
            // Creates an empty root-level Markers object; ExportClipForSource and
            // AddClipToSequence each reference a new one from their MarkerOwner.
            AddEltWithObjectID(ref eltMarkers, "Markers", ref markersID, PrmMarkersID);
            XmlHelper.ChildString(eltMarkers, "LastMetadataState", "00000000-0000-0000-0000-000000000000");
        }

        /// <summary>
        /// Exports all of the media item's markers and regions into a new Markers object owned by
        /// parent. Calling this once per clip gives each clip its own copy.
        /// </summary>
        private void ExportClipMarkersRegions(XmlElement parent, Media mediaItem)
        {
            string markersID = null;
            XmlElement eltPRMMarkers = null;
            AddEltWithObjectID(ref eltPRMMarkers, "Markers", ref markersID, PrmMarkersID);
            XmlElement eltMarkers = AddChild(eltPRMMarkers, "Markers");

            // Creates marker owner for markers and regions
            XmlElement eltMarkerOwner = AddChild(parent, "MarkerOwner");
            AddChildWithAttribute(eltMarkerOwner, "Markers", "ObjectRef", markersID);

            foreach (CalsaVel.Vegas.Marker marker in mediaItem.Markers) {
                ExportMarker(eltMarkers, marker);
            }

            foreach (CalsaVel.Vegas.Region region in mediaItem.Regions) {
                ExportRegion(eltMarkers, region);
            }
        }

        private void CreateMediaSource(ref XmlElement eltAVMediaSource, ref string mediaSourceID, string mediaType, string duration,
            string mediaGuid, long endOff, long startOff)
        {
            // Created without attaching; ExportClip appends it to root.
            CreateEltWithObjectID(ref eltAVMediaSource, mediaType + "MediaSource", ref mediaSourceID, mediaType == "Video" ? PrmVideoMediaSourceID : PrmAudioMediaSourceID);
            XmlElement eltMediaSource = AddChild(eltAVMediaSource, "MediaSource");
            AddChildWithAttribute(eltMediaSource, "Media", "ObjectURef", mediaGuid);
            XmlElement eltContent = AddChild(eltMediaSource, "Content");
            // The boundaries come from ExportClip(Media). They are subclip start and end ticks, or
            // the shared default constant for other media.
            XmlHelper.ChildLong(eltContent, "EndBoundary", endOff);
            XmlHelper.ChildLong(eltContent, "StartBoundary", startOff);
            XmlHelper.ChildString(eltAVMediaSource, "OriginalDuration", duration);
        }

        private void ExportSequenceSource(ref string seqSourceID, string mediaType, string startTimecode)
        {
            XmlElement eltAVMediaSource = null;
            AddEltWithObjectID(ref eltAVMediaSource, mediaType + "SequenceSource", ref seqSourceID, mediaType == "Video" ? PrmVideoSequenceSourceID : PrmAudioSequenceSourceID);
            XmlElement eltMediaSource = AddChild(eltAVMediaSource, "SequenceSource");
            AddChildWithAttribute(eltMediaSource, "Sequence", "ObjectURef", sequenceGuid);
            // The parameter named startTimecode is written as OriginalDuration; AddClipToSequence
            // passes the clip duration here.
            XmlHelper.ChildString(eltAVMediaSource, "OriginalDuration", startTimecode);
        }

        private void CreateMedia(ref XmlElement eltMedia, ref string mediaGuid, string filePath, long startTimecode,
            string mediaType, int StreamNumber, string mediaStreamID)
        {
            // Media uses a GUID so that media sources can reference it by ObjectURef.
            CreateEltWithObjectGuid(ref eltMedia, "Media", ref mediaGuid, PrmMediaID);
            XmlHelper.ChildInt32(eltMedia, "StreamNumber", StreamNumber);
            AddChildWithAttribute(eltMedia, mediaType + "Stream", "ObjectRef", mediaStreamID);
            XmlHelper.ChildString(eltMedia, "FilePath", filePath);
            XmlHelper.ChildInt64(eltMedia, "Start", startTimecode);
        }

        private void ExportMasterClip(string name, ref string masterClipID)
        {
            // Overwrites eltMasterClip. The empty Clips and ChildClipIDs containers are later
            // found by XPath and filled through AddItem.
            AddEltWithObjectGuid(ref eltMasterClip, "MasterClip", ref masterClipID, PrmMasterClipID);
            AddChild(eltMasterClip, "Clips");
            AddChild(eltMasterClip, "ChildClipIDs");
            XmlHelper.ChildString(eltMasterClip, "Name", name);
        }

        private void ExportClipProjectItem(ref string clipProjectItemGuid, string name, string masterClipID)
        {
            AddEltWithObjectGuid(ref eltClipProjectItem, "ClipProjectItem", ref clipProjectItemGuid, PrmClipProjectItemID);
            // The project item references its master clip by GUID.
            AddChildWithAttribute(eltClipProjectItem, "MasterClip", "ObjectURef", masterClipID);
            XmlElement eltProjectItem = AddChild(eltClipProjectItem, "ProjectItem");
            XmlHelper.ChildString(eltProjectItem, "Name", name);
        }

        private void CreateRootProjectItem(ref string rootProjectItemGuid)
        {
            // Sets the eltRootProjectItem field and creates its Items list empty, named "Root
            // Bin".
            AddEltWithObjectGuid(ref eltRootProjectItem, "RootProjectItem", ref rootProjectItemGuid, PrmRootProjectItemID);
            XmlElement eltProjectItemContainer = AddChild(eltRootProjectItem, "ProjectItemContainer");
            XmlElement eltItems = AddChild(eltProjectItemContainer, "Items");
            XmlElement eltProjectItem = AddChild(eltRootProjectItem, "ProjectItem");
            XmlHelper.ChildString(eltProjectItem, "Name", "Root Bin");
        }

        private void ExportWorkspaceSettings(ref string workspaceSettingsID)
        {
            XmlElement eltWorkspaceSettings = null;
            AddEltWithObjectID(ref eltWorkspaceSettings, "WorkspaceSettings", ref workspaceSettingsID, PrmWorkspaceSettingsID);
            XmlHelper.ChildString(eltWorkspaceSettings, "WorkspaceName", "Editing");
            XmlHelper.ChildString(eltWorkspaceSettings, "WorkspaceDefinition", WorkspaceDefinition);
        }

        private void CreateProject()
        {
            XmlElement eltProject = null;
            string projectID = null;
            // CreateProject is the first caller of getUniqueID, so the Project gets ObjectID "1"
            // and the workspace settings get "2".
            AddEltWithObjectID(ref eltProject, "Project", ref projectID, PrmProjectID);
            eltProject.SetAttribute("Version", "25");
            // root also receives a top-level Project reference element that points to the Project
            // object.
            AddChildWithAttribute(root, "Project", "ObjectRef", projectID);

            string rootProjectItemGuid = null;
            CreateRootProjectItem(ref rootProjectItemGuid);
            AddChildWithAttribute(eltProject, "RootProjectItem", "ObjectURef", rootProjectItemGuid);

            string workspaceSettingsID = null;
            ExportWorkspaceSettings(ref workspaceSettingsID);
            AddChildWithAttribute(eltProject, "ProjectWorkspace", "ObjectRef", workspaceSettingsID);

            // Set here in the constructor so it is known before any AddSequenceItem call.
            isMasterStereo = vegasProj.Audio.MasterBusMode != AudioBusMode.Surround;
        }

        /// <summary>
        /// Builds one channel-group vector, referenced from the current master clip, holding one
        /// channel vector per track and one channel serializer per channel. For example, channels
        /// {2,2} with numTracks 2 gives two vectors with channel indexes 0 and 1, SourceClipIndex 0
        /// and 1. channels must have at least numTracks entries; numTracks 0 yields an empty vector
        /// list.
        /// </summary>
        private void ExportClipChannelGroupSerializer(int[] channels, int numTracks)
        {
            XmlElement eltClipChannelGroupVectorSerializer = null;
            string clipChannelGroupVectorSerializerID = null;
            AddEltWithObjectID(ref eltClipChannelGroupVectorSerializer, "ClipChannelGroupVectorSerializer", ref clipChannelGroupVectorSerializerID, PrmClipChannelGroupVectorSerializerID);
            XmlElement eltClipChannelVectors = AddChild(eltClipChannelGroupVectorSerializer, "ClipChannelVectors");
            AddChildWithAttribute(eltMasterClip, "AudioClipChannelGroups", "ObjectRef", clipChannelGroupVectorSerializerID);

            for (int track = 0; track < numTracks; track++)
            {
                XmlElement eltClipChannelVectorSerializer = null;
                string vectorSerID = null;
                XmlElement eltClipChannelSerializer = null;
                string serID = null;
                AddEltWithObjectID(ref eltClipChannelVectorSerializer, "ClipChannelVectorSerializer", ref vectorSerID, PrmClipChannelVectorSerializerID);
                XmlElement eltClipChannels = AddChild(eltClipChannelVectorSerializer, "ClipChannels");
                AddItem(eltClipChannelVectors, "ClipChannelVectorItem", vectorSerID, false);
                for (int ch = 0; ch < channels[track]; ch++)
                {
                    AddEltWithObjectID(ref eltClipChannelSerializer, "ClipChannelSerializer", ref serID, PrmClipChannelSerializerID);
                    XmlHelper.ChildInt32(eltClipChannelSerializer, "mSourceChannelIndex", ch);
                    XmlHelper.ChildInt32(eltClipChannelSerializer, "SourceClipIndex", track);
                    AddItem(eltClipChannels, "ClipChannelItem", serID, false);
                }
            }
        }

        /// <summary>
        /// Adds numTracks child clip ID serializers, each holding a new GUID, to the current master
        /// clip's ChildClipIDs.
        /// </summary>
        private void ExportChildClipIDs(int numTracks)
        {
            XmlElement eltChildClipIDs = (XmlElement)eltMasterClip.SelectSingleNode("./ChildClipIDs");
            for (int i = 0; i < numTracks; i++)
            {
                XmlElement eltChildClipIDSerializer = null;
                string childClipIDSerializerID = null;
                AddEltWithObjectID(ref eltChildClipIDSerializer, "ChildClipIDSerializer", ref childClipIDSerializerID, PrmChildClipIDSerializerID);
                XmlHelper.ChildString(eltChildClipIDSerializer, "ID", Guid.NewGuid().ToString());
                AddItem(eltChildClipIDs, "ChildClipID", childClipIDSerializerID, false);
            }
        }

        /// <summary>
        /// Counts only audio streams and returns 0 for media without any.
        /// </summary>
        private int GetNumAudioStreams(MediaStreams streams)
        {
            int num = 0;
            for (int j = 0; j < streams.Count; j++)
            {
                MediaStream stream2 = streams[j];
                if (stream2.MediaType == CalsaVel.Vegas.MediaType.Audio)
                {
                    num++;
                }
            }
            return num;
        }

        /// <summary>
        /// Returns the first audio stream with exactly six channels, or null when no such stream
        /// exists.
        /// </summary>
        private AudioStream Find51Stream(Media media)
        {
            AudioStream s = null;
            foreach (MediaStream stream in media.Streams)
            {
                if (stream.MediaType != CalsaVel.Vegas.MediaType.Audio)
                    continue;
                if (((AudioStream)stream).Channels == 6)
                {
                    s = (AudioStream)stream;
                    break;
                }
            }
            return s;
        }

        /// <summary>
        /// Exports one media item's streams as clips of the current master clip. Video uses track
        /// index 0. Audio gets one clip per detected track, with track indexes from 1. The method
        /// then writes the channel groups from the last ClipInfo.
        /// </summary>
        private void ExportClip(Media media)
        {
            bool is51surround = false;
            VideoStream videoStream = null;
            AudioStream audioStream = null;
            // Both bounds keep this same default unless the media is a subclip.
            long start = -101606400000000000L;
            long end = -101606400000000000L;
            // A subclip is exported with its parent media's file path.
            string path = media.IsSubclip() ? ((Subclip)media).ParentMedia.FilePath : media.FilePath;

            if (media.HasVideo())
            {
                videoStream = media.GetVideoStreamByIndex(0);
            }
            if (media.HasAudio())
            {
                audioStream = media.GetAudioStreamByIndex(0);
                // The 5.1 case is detected from the stream info text. The first six-channel stream
                // then replaces stream 0, and the method throws if there is none.
                if (audioStream.StreamInfoText.Contains(", 5.1"))
                {
                    is51surround = true;
                    // InfoText warns that there are 5.1 audio, but in fact there can be a case
                    // when first stream is made of 0, 6, 1 channels. For exporting such cases we need to find another stream
                    audioStream = Find51Stream(media);
                    if (audioStream == null)
                    {
                        throw new Exception(AEExportRes.ErrorNo51Stream);
                    }
                }
            }

            XmlElement eltClip = null;
            if (videoStream != null)
            {
                if (media.IsSubclip())
                {
                    // end is computed from the frame values before start is scaled. For example,
                    // start 100 and length 50 give end 150R and start 100R.
                    start = ((Subclip)videoStream.Parent).Start.FrameCount;
                    end = (start + ((Subclip)videoStream.Parent).Length.FrameCount) * videoFrameRate;
                    start *= videoFrameRate;
                }
                // Video is stream number 0 at track index 0, so its source lands in
                // mediaSourceIDs[0].
                ExportClip(ref eltClip, "Video", path, videoStream, media.TimecodeIn.FrameCount * videoFrameRate, end, start, 0, 0);
                // workaround for subclips
                if (!media.IsSubclip() && videoStream.Length.FrameCount > 0)
                {
                    // For non-subclips with a length, in and out points are written from the
                    // stream's offset and length, as in ExportClipForSource.
                    XmlHelper.ChildInt64(eltClip, "OutPoint", (videoStream.Offset.FrameCount + videoStream.Length.FrameCount) * videoFrameRate);
                    XmlHelper.ChildInt64(eltClip, "InPoint", (videoStream.Offset.FrameCount) * videoFrameRate);
                }
                ExportClipMarkersRegions(eltClip, media);
            }
            int numChannels = 0;

            // This entry was appended by AddMediaItem just before this call.
            ClipInfo info = listClipInfo[listClipInfo.Count - 1];
            if (audioStream != null)
            {
                info = listClipInfo[listClipInfo.Count - 1];
                // The result is used as the number of audio tracks, and info.channels is read per
                // track afterwards. -1 is handled below as unknown.
                numChannels = VegasCommon.GetTrackChannels(audioStream, info.channels);
                string extension = System.IO.Path.GetExtension(path).ToLower();
                // correction: even if is51surround it doesn't mean that first stream is 51
                // For mov and mp4 it can be so.
                // But for formats like mxf that are simple containters (and even if there are different rates) it doesn't.
                if (is51surround && (extension != ".mov") && (extension != ".mp4"))
                {
                    numChannels = 1;
                    info.channels[0] = audioStream.Channels;
                    info.is51surround = is51surround;
                }
                // workaround for cases when track number couldn't be found. see: CountCommonTrackChannels
                if (numChannels == -1)
                {
                    numChannels = audioStream.Channels;
                    if (audioStream.StreamInfoText.Contains("Stereo"))
                    {
                        numChannels = audioStream.Channels / 2;
                        for (int ch = 0; ch < numChannels; ch++)
                        {
                            info.channels[ch] = 2;
                        }
                    }
                }
                info.trackCount = numChannels;
                for (int idx = 0; idx < numChannels; idx++)
                {
                    if (media.IsSubclip())
                    {
                        start = ((Subclip)audioStream.Parent).Start.FrameCount;
                        end = (start + ((Subclip)audioStream.Parent).Length.FrameCount) * videoFrameRate;
                        start *= videoFrameRate;
                    }
                    // The stream number is idx + 1 for .mxf files, 0 for 5.1 in other containers,
                    // and idx otherwise. For example, the third track of an .mxf gets 3 and of a
                    // stereo .mov gets 2.
                    ExportClip(ref eltClip, "Audio", path, audioStream, media.TimecodeIn.FrameCount * videoFrameRate, end, start,
                        (System.IO.Path.GetExtension(path).ToLower() == ".mxf") ? idx + 1 : (is51surround ? 0 : idx),
                        idx + 1);
                    // workaround for subclips
                    if (!media.IsSubclip() && audioStream.Offset.FrameCount > 0)
                    {
                        XmlHelper.ChildInt64(eltClip, "OutPoint", (audioStream.Offset.FrameCount + audioStream.Length.FrameCount) * videoFrameRate);
                        XmlHelper.ChildInt64(eltClip, "InPoint", (audioStream.Offset.FrameCount) * videoFrameRate);
                    }
                    // Each audio clip gets its own copy of the media's markers and regions.
                    ExportClipMarkersRegions(eltClip, media);
                }
            }

            // For media without audio, numChannels stays 0 and an empty channel group is written.
            ExportClipChannelGroupSerializer(info.channels, numChannels);
            MoveEltAtTheEnd(eltMasterClip);
        }

        private void ExportMediaTrackGroup(ref XmlElement eltMediaTrackGroup, ref string mediaTrackGroupID, string mediaType)
        {
            // Creates a VideoTrackGroup or AudioTrackGroup with an empty Tracks list. The local is
            // named for video but holds either type.
            AddEltWithObjectID(ref eltMediaTrackGroup, mediaType + "TrackGroup", ref mediaTrackGroupID, mediaType == "Video" ? PrmVideoTrackGroupID : PrmAudioTrackGroupID);
            XmlElement eltVideoTrackGroup = AddChild(eltMediaTrackGroup, "TrackGroup");
            XmlElement eltTracks = AddChild(eltVideoTrackGroup, "Tracks");
            XmlHelper.ChildInt64(eltVideoTrackGroup, "FrameRate", mediaType == "Video" ? videoFrameRate : AudioFrameRate);
        }

        private void ExportVideoTrackGroup(ref string videoTrackGroupID, string width, string height)
        {
            // Fills the eltVideoTrackGroup field, then adds aspect ratio, field order and the
            // "0,0,width,height" frame rectangle to it.
            ExportMediaTrackGroup(ref eltVideoTrackGroup, ref videoTrackGroupID, "Video");
            ExportPAR(eltVideoTrackGroup);
            ExportFieldOrder(eltVideoTrackGroup);
            XmlHelper.ChildString(eltVideoTrackGroup, "FrameRect", "0,0," + width + "," + height);
        }
    }
}
