/*
 * Turns a project file (plain XML or gzip-compressed XML) into the open target project. First it
 * rebuilds the file's bin and clip tree in the media pool, then it walks one sequence to make
 * tracks, events, fades, envelopes, pan/crop keyframes, markers, regions and groups. Elements
 * point at each other through ObjectRef, which is matched to an element with the same ObjectID and
 * an expected ClassID, or through ObjectURef, which is matched to ObjectUID; both are found by
 * XPath over the whole document. The media pass fills the tables the sequence pass reads, such as
 * media by UID, channel layouts per master clip and the sequence element itself, so the two passes
 * must run in that order. Every tick time is divided by the sequence frame rate value to get whole
 * frames.
 */
using CalsaVel.Vegas;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using ProjectInterchange.Resources.AEImport;
using ProjectInterchange.Resources.Fcp7Import;

// Plug-in main entry point

namespace VegasScripts {
/// <summary>
/// Importer whose only public member is Import; all other members are private helpers that share
/// the per-import state held in the fields below.
/// </summary>
public class AEImporter : IImporter
		{
			
		  #region XML ClassIDs  Definitions

      // Property's values of XML project.
      private const string PrmVideoClipID = "9308dbef-2440-4acb-9ab2-953b9a4e82ec";
		  /// <summary>
		  /// These ClassID strings, this one and the ones around it, are compared with an element's
		  /// ClassID attribute by GetElt, so that a reference resolves only to an element of the
		  /// kind the caller expects. When a list of them is passed, they are tried in the order
		  /// given and the first match wins.
		  /// </summary>
		  private const string PrmAudioClipID = "b8830d03-de02-41ee-84ec-fe566dc70cd9";
		  private const string PrmVideoMediaSourceID = "e64ddf74-8fac-4682-8aa8-0e0ca2248949";
		  private const string PrmAudioMediaSourceID = "f588da05-fc2a-4fbc-9383-74d653b379e3";
		  private const string PrmVideoStreamID = "a36e4719-3ec6-4a0c-ab11-8b4aab377aa5";
		  private const string PrmAudioStreamID = "0b5cf52f-2b85-4863-890b-8844b64ecfe9";
		  private const string PrmMarkersID = "bee50706-b524-416c-9f03-b596ce5f6866";
			private const string PrmClipChannelGroupVectorSerializerID = "a3127a8c-95d4-456e-a7f5-171b3f922426";
		  private const string PrmClipChannelVectorSerializerID = "333d203b-3a53-4195-8894-fc7523ff3dc7";
		  private const string PrmClipChannelSerializerID = "5c89aa7a-89a6-4483-becd-f2b1def42316";
		  private const string PrmMediaID = "7a5c103e-f3ac-4391-b6b4-7cc3d2f9a7ff";
		  private const string PrmChildClipIDSerializerID = "4e5c7474-0c8b-4b51-908f-1f5b607dc751";
		  private const string PrmVideoSequenceSourceID = "4752dfa9-7a7e-4a3b-a25b-cafde1a8d036";
		  private const string PrmAudioSequenceSourceID = "e8d4cc83-38cb-491f-9d94-e5f7e3b205ee";
		  private const string PrmLinkID = "149d4ea5-a7d4-4b34-9bb7-16d783904bf2";
		  private const string PrmVideoClipTrackItemID = "368b0406-29e3-4923-9fcd-094fbf9a1089";
		  private const string PrmAudioClipTrackItemID = "064ec682-9ba6-11d5-af2d-9ca32c7d6164";
		  private const string PrmSubClipID = "e0c58dc9-dbdd-4166-aef7-5db7e3f22e84";
		  private const string PrmVideoComponentChainID = "0970e08a-f58f-4108-b29a-1a717b8e12e2";
          private const string PrmAudioComponentChainID = "3cb131d1-d3c0-47ae-a19a-bdf75ea11674";
		  private const string PrmVideoTrackGroupID = "9e9abf7a-0918-49c2-91ae-991b5dde77bb";
		  private const string PrmAudioTrackGroupID = "9b9238b9-53a8-4cc3-b03f-b36246d052e6";
		  private const string PrmAudioClipTrackID = "097f6203-99ae-11d5-84f2-8cf14bde7040";
		  private const string PrmVideoClipTrackID = "f68dcd81-8805-11d5-af2d-9bfa89d4ddd4";
		  private const string PrmAudioFaderID = "1a38c583-ed5c-11d5-abc4-c1cbf61ec590";
		  private const string PrmAudioMeterID = "72ea4700-f615-11d5-abc4-c186585e63e0";
		  private const string PrmAudioParam1ID = "a714635e-a628-4b27-9d59-77eba47dbc1a";
		  private const string PrmAudioParam2ID = "32657501-3aa4-445f-a49b-d09ecb9fa1ae";
		  private const string PrmDefaultProcessorID = "33a94282-ee2c-11d5-abc4-c1cd7f9e3c10";
		  private const string PrmMonoToStereoPanProcessorID = "33a94283-ee2c-11d5-abc4-c1cd7f9e3c10";
		  private const string PrmStereoToStereoPanProcessorID = "7bf86a01-efbe-11d5-abc4-c1ce2b1e9090";
		  private const string PrmStereoTo51PanProcessorID = "52454004-efca-11d5-abc4-c1cf8f1e2ca0";
		  private const string PrmStereoTo51PanProcessorID1 = "52454000-efca-11d5-abc4-c1cf8f1e2ca0";
		  private const string PrmAudioMixTrackID = "4b1d8400-e89e-11d5-abc4-a1a13b1e80a0";
		  private const string PrmAudioTrackInletID = "be3af080-e8c6-11d5-abc4-a1c6d5dee670";
		  private const string PrmDefaultPanProcessorID = "33a94282-ee2c-11d5-abc4-c1cd7f9e3c10";
		  private const string PrmSequenceID = "6a15d903-8739-11d5-af2d-9b7855ad8974";
		  private const string PrmRootProjectItemID = "1c307a89-9318-47d7-a583-bf2553736543";
		  private const string PrmMasterClipID = "fb11c33a-b0a9-4465-aa94-b6d5db2628cf";
		  private const string PrmClipProjectItemID = "cb4e0ed7-aca1-4171-8525-e3658dec06dd";
		  private const string PrmBinProjectItemID = "dbfd6653-24da-480e-a35e-ba45e9504e4b";
		  private const string PrmDVDMarkersID = "efb6b9f5-5b1c-4eaa-83ef-d6f93b0cac79";
		  private const string PrmMarkerID = "a45508e0-3ff7-4d04-90a7-2e0dfff4c910";
		  private const string PrmPersistentGroupID = "6700f4ad-0996-4378-a60c-df97367023a6";
		  private const string PrmSecondaryContentItemID = "f9d004b5-cb04-4e2f-af6f-64fadc2c4be9";
		  private const string PrmVideoTransitionTrackItemID = "3eeaed31-f78e-4144-b8e8-077656517181";
		  private const string PrmAudioTransitionTrackItemID = "23f687b6-9c5a-42f4-bea1-e7b3e28e7082";
		  private const string PrmVideoFilterComponentID = "d10da199-beea-4dd1-b941-ed3a78766d50";
                  private const string PrmAudioFilterComponentID = "d77a90a0-6c9e-44bf-9b20-de8c21168fe1";
		  private const string PrmVideoParam1ID = "fe47129e-6c94-4fc0-95d5-c056a517aaf3";
		  private const string PrmPointParamID = "ca81d347-309b-44d2-acc7-1c572efb973c";
		  private const string PrmVideoMediaTypeID = "228cda18-3625-4d2d-951e-348879e4ed93";
		  private const string PrmAudioMediaTypeID = "80b8e3d5-6dca-4195-aefb-cb5f407ab009";

		  #endregion

		  #region Frame rates

		  /// <summary>
		  /// SetFrameRate compares the sequence FrameRate value with these constants exactly. The
		  /// same raw value is kept in videoFrameRate and every tick count in the file is divided
		  /// by it with integer division. For example, with FrameRate25 a Start of 30481920000
		  /// becomes frame 3, and any remainder is dropped.
		  /// </summary>
		  private const long FrameRate25 = 10160640000;
		  private const long FrameRate29_97 = 8475667200;
		  private const long FrameRate30 = 8467200000;
		  private const long FrameRate50 = 5080320000;
		  private const long FrameRate59_94 = 4237833600;
		  private const long FrameRate60 = 4233600000;
		  private const long FrameRate23_98 = 10594584000;
		  private const long FrameRate24 = 10584000000;

		  #endregion

		  #region Fields

			/// <summary>
			/// Target project, set at the start of Import; every created media item, track, event,
			/// marker and group is added to it.
			/// </summary>
			private CalsaVel.Vegas.Project myProject;
			/// <summary>
			/// Callback used to report items that could not be imported as they were, such as
			/// ignored transitions or pan/crop on offline media.
			/// </summary>
			private LogCallback log;
            /// <summary>
            /// Maps a media source ObjectUID to the Media object made for it. ReadChildren fills it
            /// from the bin tree and GetTrackItemMedia adds entries for media met only in the
            /// sequence.
            /// </summary>
            private Hashtable mediaReferences = new Hashtable();
            /// <summary>
            /// Maps the ObjectID of a track item element to every event made from it, including
            /// extra events from a channel split; ImportTrackEventGroups reads it.
            /// </summary>
            private Hashtable hashTrackEvents = new Hashtable();
            /// <summary>
            /// Per master clip ObjectUID, the ObjectIDs of the media sources whose clips carry
            /// SecondaryContents, in clip order; it runs parallel to clipChannels.
            /// </summary>
            private Hashtable audioClipSources = new Hashtable();
            /// <summary>
            /// Per master clip ObjectUID, the number of secondary content entries of each clip, at
            /// the same positions as audioClipSources. GetClipInfo sums these to turn a per-source
            /// channel index into an index across the whole clip.
            /// </summary>
            private Hashtable clipChannels = new Hashtable();
            /// <summary>
            /// Cache of parsed track items, so that the neighbour lookups made for transitions do
            /// not parse the same item again.
            /// </summary>
            private List<ClipTrackItemInfo> listTrackItems = new List<ClipTrackItemInfo>();
            /// <summary>
            /// Tracks taking part in a multichannel split, keyed by track index, each with the
            /// events already placed on it and the ObjectID of the source track it serves.
            /// </summary>
            private Dictionary<int, TrackInfo> tracksDict = new Dictionary<int, TrackInfo>();
            /// <summary>
            /// eltDoc is the document root searched by every lookup. eltSequence stays null until
            /// FindMediaPath meets the first clip whose source is a sequence; ImportSequence does
            /// nothing while it is null.
            /// </summary>
            private XmlElement eltDoc, eltSequence;
            /// <summary>
            /// Raw FrameRate value of the sequence, used as the divisor for every tick-to-frame
            /// conversion. It is zero until ImportSequence sets it, so no time may be parsed before
            /// then.
            /// </summary>
            private long videoFrameRate;
  
		  #endregion

		  #region IImporter Members

      /// <summary>
      /// Loads the file, rebuilds the media pool from the root project items, then imports the
      /// sequence. The undo block callbacks and the vegas argument are not used in this method.
      /// </summary>
      public void Import(string fileName,
                         CalsaVel.Vegas.Vegas vegas,
                         CalsaVel.Vegas.Project project,
                         LogCallback log,
                         Action createUndoBlock,
                         Action disposeUndoBlock)
      {
          myProject = project;
          this.log=log;
          // Open the file as XML formatted data...
          XmlDocument doc = new XmlDocument();
          // A plain XML load is tried first; if it throws for any reason, the file is opened again
          // as a gzip stream. If that load fails too, its exception leaves Import.
          try
          {
              doc.Load(fileName);
          }
          catch
          {
              // try to open file as compressed data
              using (FileStream fileStream = new FileStream(fileName, FileMode.Open))
              using (GZipStream compressionStream = new GZipStream(fileStream, CompressionMode.Decompress))
                  doc.Load(compressionStream);
          }
          
          XmlElement eltRoot = (XmlElement)doc.DocumentElement.SelectSingleNode("project/children");
          // All later XPath lookups run against this root element, so it must be set before the
          // first GetUIDElt or GetElt call.
          eltDoc = doc.DocumentElement;

          // Retrieves RootProjectItem source items
          XmlNodeList rootProjItems = this.eltDoc.SelectNodes("//RootProjectItem/ProjectItemContainer/Items/Item");

          // Rebuild MediaPool structure
          try
          {
              // Iterate On MediaPool items
              foreach (XmlElement eltRootProjItem in rootProjItems)
              {
                  // Each root item holds only an ObjectURef, which is resolved by ObjectUID to the
                  // real clip or bin project item.
                  string objID = eltRootProjItem.GetAttribute("ObjectURef");
                  XmlElement eltProjItem = GetUIDElt(objID);
                  
                  // Child items exists under a root item element
                  ReadChildren(eltProjItem, null);
              }

              // Runs after the media pool pass because that pass records eltSequence and fills
              // mediaReferences and the per master clip channel tables the sequence import reads.
              ImportSequence(eltDoc);
          }
          catch (Exception e)
          {
              // An exception whose message is exactly "cancelled" ends the import quietly, leaving
              // whatever was already added. Every other exception is rethrown unchanged.
              if (e.Message == "cancelled")
                  return;
              else
                  throw;
          }
      }

      #endregion

      #region Helpers

      /// <summary>
      /// Follows a clip project item to its master clip and walks the master clip's clips. For a
      /// media source, it collects the file path and the media UID; for a sequence source, it
      /// records the sequence instead. It returns the path of the last media clip handled, or null
      /// when the first clip is a sequence source. As a side effect, it stores the
      /// SecondaryContents layout under the master clip UID. Every broken link along the way throws
      /// through ValidateElt.
      /// </summary>
      private string FindMediaPath(XmlElement eltClipProjItem, XmlElement docElt, List<string> mediaIDs)
      {
          string mediaPath = null;
          List<uint> secondaryeContentsChannelSources = new List<uint>();
          List<int> clipChannelsList = new List<int>();

          XmlElement eltMasterClipItem = (XmlElement)eltClipProjItem["MasterClip"];
          ValidateElt(eltMasterClipItem);
          XmlElement eltMasterClip = GetUIDElt(eltMasterClipItem.GetAttribute("ObjectURef"));

          ValidateElt(eltMasterClip);
          XmlNodeList eltClips = eltMasterClip["Clips"].ChildNodes;
          foreach(XmlElement eltClip in eltClips)
          {
              // The clip may be a video clip or an audio clip; the video ClassID is tried first.
              XmlElement eltClipItem = GetElt(eltClip.GetAttribute("ObjectRef") , new string[] { PrmVideoClipID, PrmAudioClipID });
              ValidateElt(eltClipItem);

              // Retrieve 'Source' property
              XmlElement eltClipSource = (XmlElement)eltClipItem.SelectSingleNode("Clip/Source");
              ValidateElt(eltClipSource);

              // Retrieve 'Media' property
              XmlElement eltMediaClip = GetElt(eltClipSource.GetAttribute("ObjectRef") , new string[] { PrmVideoMediaSourceID, PrmAudioMediaSourceID });

              // A source that is not a media source is taken to be a sequence source. Only the
              // first sequence found is kept, because once eltSequence is set any later sequence
              // clip just ends the loop. In both cases no file path is taken from this clip.
              if (eltMediaClip == null)
              {
                  if (this.eltSequence != null)
                      break;

                  eltMediaClip = GetElt(eltClipSource.GetAttribute("ObjectRef") , new string[] { PrmVideoSequenceSourceID, PrmAudioSequenceSourceID });
                  ValidateElt(eltMediaClip);

                  XmlElement eltSequence = (XmlElement)eltMediaClip.SelectSingleNode("SequenceSource/Sequence");
                  ValidateElt(eltSequence);
                  this.eltSequence = GetUIDElt(eltSequence.GetAttribute("ObjectURef"));
                  break;
              }

              // For each clip with SecondaryContents, its entry count and the ObjectID of its
              // media source are appended at the same position of two lists. For example, clips
              // with 2 and then 4 entries give counts [2, 4] and sources [idA, idB].
              XmlElement eltSecondaryContents = eltClipItem["SecondaryContents"];
              if (eltSecondaryContents != null)
              {
                  clipChannelsList.Add(eltSecondaryContents.ChildNodes.Count);
                  // The ObjectID is parsed as an unsigned number, so a non-numeric value throws
                  // here.
                  secondaryeContentsChannelSources.Add(uint.Parse(eltMediaClip.GetAttribute("ObjectID")));
              }
              
              XmlElement eltMedia = (XmlElement)eltMediaClip.SelectSingleNode("MediaSource/Media");
              ValidateElt(eltMedia);
              XmlElement eltMediaSource = GetUIDElt(eltMedia.GetAttribute("ObjectURef"));

              ValidateElt(eltMediaSource);
              // Each loop pass overwrites the path, so the last media clip wins. The UIDs of every
              // clip are collected, so all of them later map to the same Media object.
              XmlElement eltFilePath = (XmlElement)eltMediaSource["FilePath"];
              ValidateElt(eltFilePath);

              // returns a path to the media file.
              mediaPath = eltFilePath.InnerText;
              mediaIDs.Add(eltMediaSource.GetAttribute("ObjectUID"));
          }

          // Stored under the master clip UID; GetEltClipForTrackItem records the same UID in
          // masterUID, which is how GetClipInfo finds these lists again.
          audioClipSources[eltMasterClip.GetAttribute("ObjectUID")] = secondaryeContentsChannelSources;
          clipChannels[eltMasterClip.GetAttribute("ObjectUID")] = clipChannelsList;
          return mediaPath;
      }
      
      /// <summary>
      /// The same list is handed to every VegasCommon.GetImportMediaPath call during the import,
      /// both from the bin pass and from GetTrackItemMedia.
      /// </summary>
      private List<string> mediaLocations = new List<string>();

      /// <summary>
      /// Rebuilds one project item under a parent bin, where a null parent means the top level. A
      /// clip item becomes one Media object; a bin item becomes a MediaBin and is walked
      /// recursively. Any other ClassID is skipped without error.
      /// </summary>
      private void ReadChildren(XmlElement elt, MediaBin parent)
      {
          // Gets the value of ClassID attribute of each media node.
          string eltTypeStr = elt.GetAttribute("ClassID");
          if (eltTypeStr == PrmClipProjectItemID)
          { // Clip item

              List<string> mediaIDs = new List<string>();
              // mediaIDs is filled by FindMediaPath; a null path means the master clip leads to a
              // sequence, so no media is added for it.
              string eltClipFilePathStr = FindMediaPath(elt, eltDoc, mediaIDs);
              Media mediaObj = null;

              // Determine if it is a media file, do not import SEQUENCES
              if (eltClipFilePathStr != null)
              {
                  eltClipFilePathStr = VegasCommon.GetImportMediaPath(eltClipFilePathStr, mediaLocations);
                  // Top-level clips go straight into the media pool, while clips inside a bin are
                  // created and then added to that bin.
                  if (parent == null)
                  {
                      mediaObj = myProject.MediaPool.AddMedia(eltClipFilePathStr);
                      
                  } else {
                      mediaObj = Media.CreateInstance(myProject, eltClipFilePathStr);
                      parent.Add(mediaObj);
                  }

                  // Every media UID gathered for the master clip points at the same Media object,
                  // so track items that reach any of them reuse it.
                  foreach (string mediaID in mediaIDs)
                  {
                      mediaReferences[mediaID] = mediaObj;
                  }
              }
          }

          if (eltTypeStr == PrmBinProjectItemID)
          { // Bin item

              // A bin with no ProjectItem/Name element gets an empty name instead of failing.
              string binName = "";
              XmlElement eltProjItem = (XmlElement)elt.SelectSingleNode("ProjectItem/Name");
              if (eltProjItem != null)
              {
                  binName = eltProjItem.InnerText;
              }

              MediaBin bin = new MediaBin(myProject, binName);

              if (parent == null)
                  myProject.MediaPool.RootMediaBin.Add(bin);
              else
                  parent.Add(bin);

              // Children are references, each resolved by ObjectUID before the recursion; a
              // reference that cannot be resolved aborts the import.
              XmlNodeList childProjItemNodes = elt.SelectNodes("ProjectItemContainer/Items/Item");
              
              // Next level of folders
              foreach (XmlElement eltChild in childProjItemNodes)
              {
                  string childObjID = eltChild.GetAttribute("ObjectURef");

                  // Retrieve the ProjectItem element, which can be of type: ClipProjectItem or BinProjectItem
                  XmlElement eltProjectItem = GetUIDElt(childObjID);
                  ValidateElt(eltProjectItem);

                  ReadChildren(eltProjectItem, bin);
              }
          }
      }

      /// <summary>
      /// Structural check used all over the import. A missing element throws the localized
      /// invalid-project message, which Import passes on because it is not "cancelled".
      /// </summary>
      private void ValidateElt(XmlElement elt)
      {
          if (elt == null)
          {
              throw new Exception(ProjectInterchange.Resources.AEImport.AEImportRes.ErrorInvalidProject);
          }
      }

      /// <summary>
      /// Same check for strings; only null is rejected, and an empty string passes.
      /// </summary>
      private void ValidateString(string str)
      {
          if (str == null)
          {
              throw new Exception(ProjectInterchange.Resources.AEImport.AEImportRes.ErrorInvalidProject);
          }
      }

      private string GetObjIDClassIDExp(string objID, string classID)
      {
          string xptExpression = null;
          if (objID != null && classID != null)
          {
              xptExpression = "//*[@ObjectID=\"" + objID + "\" and (@ClassID=\"" + classID + "\")]";
          }

          return xptExpression;
      }

      /// <summary>
      /// Two-ClassID form of the expression above, matching an element whose ClassID equals either
      /// value; it returns null when any argument is null.
      /// </summary>
      private string GetObjIDClassIDsExp(string objID, string classID1, string classID2)
      {
          string xptExpression = null;
          if (objID != null && classID1 != null && classID2 != null)
          {
              xptExpression = "//*[@ObjectID=\"" + objID + "\" and (@ClassID=\"" + classID1 + "\" or @ClassID=\"" + classID2 + "\")]";
          }

          return xptExpression;
      }

      /// <summary>
      /// Bookkeeping for a track used by the multichannel split: the events placed on it and the
      /// ObjectID of the source track for which it was first made.
      /// </summary>
      private class TrackInfo
      {
          private List<TrackEvent> events;
          public readonly int trackID;
          public readonly Track track;

          public TrackInfo(Track track, int trackID)
          {   
              events = new List<TrackEvent>();
              this.track = track;
              this.trackID = trackID;
          }
          
          /// <summary>
          /// An event counts as overlapping only when it intersects a stored event in time and this
          /// track was made for a different source track. Events from the same source track never
          /// block it. The test is strict, so [10,20) and [20,30) do not overlap, while [10,20) and
          /// [15,25) do.
          /// </summary>
          public bool EventOverlaps(TrackEvent trackEvent, int trackID)
          {
              foreach(TrackEvent ev in events)
              {
                  if (trackEvent.Start < ev.End && trackEvent.End > ev.Start && this.trackID != trackID)
                      return true;
              }
              return false;
          }

          public void AddEvent(TrackEvent trackEvent)
          {
              events.Add(trackEvent);
          }
      }

      /// <summary>
      /// Linear search of the parsed-item cache by both stored indices; it returns null when
      /// nothing matches.
      /// </summary>
      private ClipTrackItemInfo FindTrackItem(int clipIdx, int trackIdx)
      {
          foreach (ClipTrackItemInfo itemInfo in listTrackItems)
          {
              if (itemInfo.clipIdx == clipIdx && itemInfo.trackIdx == trackIdx)
              {
                  return itemInfo;
              }
          }

          return null;
      }

      /// <summary>
      /// Returns null when the index is outside the list, which is how the transition code sees
      /// that there is no neighbour at a track edge. An index inside the list must resolve to a
      /// clip track item with a ClipTrackItem child, or it throws.
      /// </summary>
      private XmlElement GetClipTrackItem(XmlNodeList trackItems, int itemIdx)
      {
          XmlElement eltClipTrackItem = null;
          if (itemIdx >= 0 && itemIdx < trackItems.Count)
          {
              XmlElement trackItem = (XmlElement)trackItems[itemIdx];
              XmlElement eltTrackItem = GetElt(trackItem.GetAttribute("ObjectRef"), PrmVideoClipTrackItemID, PrmAudioClipTrackItemID);
              ValidateElt(eltTrackItem);

              // Retrieves the ClipTrackItem element
              eltClipTrackItem = (XmlElement)eltTrackItem["ClipTrackItem"];
              ValidateElt(eltClipTrackItem);
          }

          return eltClipTrackItem;
      }

      /// <summary>
      /// Parses one ClipTrackItem into a ClipTrackItemInfo: timeline start and end in frames, then,
      /// through the subclip, the source clip's in point, out point, duration, media path, media
      /// UID and channels. Gain falls back to 1.0 when the clip has none. A null element returns
      /// null so the caller can tell that no neighbour exists.
      /// </summary>
      private ClipTrackItemInfo ParseTrackItem(XmlElement eltClipTrackItem, int clipIdx, int trackIdx)
      {
          if (eltClipTrackItem == null)
          {
              return null;
          }
          
          ClipTrackItemInfo itemInfo = new ClipTrackItemInfo(myProject, clipIdx, trackIdx);
          XmlElement eltStart = (XmlElement)eltClipTrackItem.SelectSingleNode("TrackItem/Start");
          XmlElement eltEnd = (XmlElement)eltClipTrackItem.SelectSingleNode("TrackItem/End");
          ValidateElt(eltStart);
          ValidateElt(eltEnd);
          // Integer division rounds toward zero, so a time between two frame boundaries falls back
          // to the earlier frame.
          itemInfo.start = long.Parse(eltStart.InnerText)/videoFrameRate;
          itemInfo.end = long.Parse(eltEnd.InnerText)/videoFrameRate;
          itemInfo.eltClipTrackItem = eltClipTrackItem;
          // Must run before GetClipInfo, because it sets masterUID, which GetClipInfo uses to find
          // the channel tables.
          XmlElement elt_Clip = GetEltClipForTrackItem(eltClipTrackItem, itemInfo);
          ValidateElt(elt_Clip);
          GetClipInfo(elt_Clip, itemInfo);
          itemInfo.gain = (elt_Clip["Gain"] != null) ? float.Parse(elt_Clip["Gain"].InnerText) : 1.0f;

          return itemInfo;
      }

      /// <summary>
      /// Parses a keyframe string of the form "ticks,value;ticks,value;" into frame index to value
      /// text. Empty pieces, such as the one after a trailing semicolon, are skipped. When two
      /// ticks fall on the same frame the first one is kept. For example, "0,100;10160640000,50;"
      /// with FrameRate25 gives {0: "100", 1: "50"}. Only the first two comma fields of each piece
      /// are read.
      /// </summary>
      private Dictionary<long, string> ParseKeyFrames(string keyFrames)
      {
          Dictionary<long, string> dict = new Dictionary<long, string>();

          string[] keyframesLst = keyFrames.Split(new char[] { ';' });
          foreach (string strKeyframe in keyframesLst)
          {
              if (strKeyframe != "")
              {
                  string[] keyframe = strKeyframe.Split(new char[] { ',' });
                  long frameIndex = long.Parse(keyframe[0]) / videoFrameRate;
                  if(!dict.ContainsKey(frameIndex))
                    dict.Add(frameIndex, keyframe[1]);
              }
          }

          return dict;
      }

      /// <summary>
      /// Gives a two-point default, frame 0 and the event's last frame, both set to the same value.
      /// For an event ending at frame 250 the keys are 0 and 249. SetEnvelopeKeyFrames then places
      /// them relative to the take offset and keeps those inside the event.
      /// </summary>
      private Dictionary<long, string> GetDefaultStartAndEndKeyFrames(TrackEvent trackEvent, double defaultValue)
      {
          Dictionary<long, string> dict = new Dictionary<long, string>();
          dict.Add(0, defaultValue.ToString());
          dict.Add(trackEvent.End.FrameCount - 1, defaultValue.ToString());

          return dict;
      }

      /// <summary>
      /// Handles only a filter whose MatchName is "AE.ADBE Opacity": its first parameter's
      /// keyframes become composite level automation and it returns 1. Every other filter returns 0
      /// and changes nothing.
      /// </summary>
      private uint ImportVideoEffect(XmlElement eltFilter, VideoEvent trackEvent)
      {
          uint retVal = 0;
          XmlElement eltParams = (XmlElement)eltFilter.SelectSingleNode("Component/Params");
          ValidateElt(eltParams);
          
          string strMatchName = eltFilter["MatchName"].InnerText;
          string strKeyFrames = "";
          XmlElement eltParam = null;
          if (strMatchName == "AE.ADBE Opacity")
          {
              retVal = 1;
              eltParam = GetElt(((XmlElement)eltParams.ChildNodes[0]).GetAttribute("ObjectRef") , new string[] { PrmVideoParam1ID });
              ValidateElt(eltParam);

              strKeyFrames = GetKeyFrames(eltParam);
              Dictionary<long, string> dict = ParseKeyFrames(strKeyFrames);
              ImportCompositeLevelAutomation(trackEvent, dict);
          }
          
          return retVal;
      }
      /// <summary>
      /// ORs the results of every video filter in the clip's component chain. If no filter set bit
      /// 1, opacity is given a flat 100 at both ends, which the 0.01 factor turns into a level of
      /// 1.0.
      /// </summary>
      private void ImportVideoEffects(ClipTrackItemInfo itemInfo, TrackEvent trackEvent)
      {
          uint effIndicator = 0;
          XmlElement eltClipTrackItem = itemInfo.eltClipTrackItem;
          XmlElement eltComponentOwner = (XmlElement)eltClipTrackItem.SelectSingleNode("ComponentOwner/Components");
          ValidateElt(eltComponentOwner);
          
          // ComponentChain
          XmlElement eltComponentChain = GetElt(eltComponentOwner.GetAttribute("ObjectRef") , new string[] { PrmVideoComponentChainID });
          if (eltComponentChain != null)
          {
              XmlElement eltComponenttChainComponents = (XmlElement)eltComponentChain.SelectSingleNode("ComponentChain/Components");
              if (eltComponenttChainComponents != null)
              {
                  // Iterate on filters
                  XmlNodeList nodeList = eltComponenttChainComponents.ChildNodes;
                  foreach (XmlElement eltComponent in nodeList)
                  {
                      // Retrieves the Filter element
                      XmlElement eltFilter = GetElt(eltComponent.GetAttribute("ObjectRef"), new string[] { PrmVideoFilterComponentID });
                      ValidateElt(eltFilter);

                      effIndicator |= ImportVideoEffect(eltFilter, (VideoEvent)trackEvent);
                  }
              }
          }
          
          // Default composite level importing
          if ((effIndicator & 1) != 1)
              ImportCompositeLevelAutomation((VideoEvent)trackEvent, GetDefaultStartAndEndKeyFrames(trackEvent, 100.0));
      }

      /// <summary>
      /// Handles a filter whose match name contains "Internal Volume", reading its second parameter
      /// (index 1) as volume keyframes and returning 2. Other filters return 0.
      /// </summary>
      private uint ImportAudioEffect(XmlElement eltFilter, AudioEvent trackEvent)
      {
          uint retVal = 0;
          XmlElement eltParams = (XmlElement)eltFilter.SelectSingleNode("AudioComponent/Component/Params");
          ValidateElt(eltParams);
          
          string strMatchName = eltFilter["FilterMatchName"].InnerText;
          string strKeyFrames = "";
          XmlElement eltParam = null;
          if (strMatchName.Contains("Internal Volume"))
          {
              retVal = 2;
              eltParam = GetElt(((XmlElement)eltParams.ChildNodes[1]).GetAttribute("ObjectRef") , new string[] { PrmAudioParam1ID });
              ValidateElt(eltParam);

              strKeyFrames = GetKeyFrames(eltParam);
              Dictionary<long, string> dict = ParseKeyFrames(strKeyFrames);
              ImportVolumeAutomation(trackEvent, dict);
          }
          
          return retVal;
      }
      /// <summary>
      /// Imports per-event pan from the Panner sibling of the ClipTrackItem when it resolves to one
      /// of the pan processor kinds, then volume from the filter chain. When no volume filter
      /// reported bit 2, volume gets a flat 0.5 at both ends; with a FadeIn.Gain of 1, the
      /// multiplier 2.0 turns that into 1.0.
      /// </summary>
      private void ImportAudioEffects(ClipTrackItemInfo itemInfo, TrackEvent trackEvent)
      {
          uint effIndicator = 0;
          XmlElement eltClipTrackItem = itemInfo.eltClipTrackItem;

          XmlElement eltPanProcessor = (XmlElement)eltClipTrackItem.SelectSingleNode("../Panner");
          ValidateElt(eltPanProcessor);
          XmlElement eltPanAudioComponent = GetElt(eltPanProcessor.GetAttribute("ObjectRef") , new string[] { PrmMonoToStereoPanProcessorID, PrmStereoToStereoPanProcessorID, PrmStereoTo51PanProcessorID, PrmStereoTo51PanProcessorID1, PrmDefaultProcessorID });
          if (eltPanAudioComponent != null)
          {
              XmlElement eltPanComponent = (XmlElement)eltPanAudioComponent.SelectSingleNode("PanProcessor/AudioComponent/Component/Params/Param");
              if (eltPanComponent != null)
              {
                  XmlElement eltPanParam = GetElt(eltPanComponent.GetAttribute("ObjectRef") , new string[] { PrmAudioParam1ID });
                  ValidateElt(eltPanParam);

                  string strKeyFrames = GetKeyFrames(eltPanParam);
                  Dictionary<long, string> dict = ParseKeyFrames(strKeyFrames);
                  ImportPanAutomation((AudioEvent)trackEvent, dict);
              }
          }

          XmlElement eltComponentOwner = (XmlElement)eltClipTrackItem.SelectSingleNode("ComponentOwner/Components");
          ValidateElt(eltComponentOwner);
          
          // ComponentChain
          XmlElement eltComponentChain = GetElt(eltComponentOwner.GetAttribute("ObjectRef"), new string[] { PrmAudioComponentChainID });
          
          if (eltComponentChain != null)
          {
              XmlElement eltComponenttChainComponents = (XmlElement)eltComponentChain.SelectSingleNode("ComponentChain/Components");
              if (eltComponenttChainComponents != null)
              {
                  // Iterate on filters
                  XmlNodeList nodeList = eltComponenttChainComponents.ChildNodes;
                  foreach (XmlElement eltComponent in nodeList)
                  {
                      // Retrieves the Filter element
                      XmlElement eltFilter = GetElt(eltComponent.GetAttribute("ObjectRef"), new string[] { PrmAudioFilterComponentID });
                      ValidateElt(eltFilter);

                      effIndicator |= ImportAudioEffect(eltFilter, (AudioEvent)trackEvent);
                  }
              }
          }
          
          // Event Volume Level Filter importing
          if ((effIndicator & 2) != 2)
          {
              ImportVolumeAutomation((AudioEvent)trackEvent, GetDefaultStartAndEndKeyFrames(trackEvent, 0.5));
          }
      }

      /// <summary>
      /// Writes keyframes into an envelope taken from the event's track, so every event on a track
      /// adds to the same point list. Keys are source frames and become timeline frames as key
      /// minus take offset plus event start. For example, a key at 30 with offset 20 on an event
      /// starting at 100 lands on 110. Only frames inside [Start, End) are used, and each value
      /// becomes value times mult plus addition. The first and last frames of the event are written
      /// at the end with the values of the earliest and latest keys used, or with the given
      /// defaults when no key lands inside.
      /// </summary>
      private void SetEnvelopeKeyFrames(Envelope env, TrackEvent trackEvent, Dictionary<long, string> dict, double startKeyValue, double endKeyValue, double mult, double addition)
      {
          long endFrameCount = trackEvent.End.FrameCount;
          long startFrameCount = trackEvent.Start.FrameCount;

          foreach (KeyValuePair<long, string> pair in dict)
          {
              double keyValue = double.Parse(pair.Value);
              // Negative source frames are treated as frame 0 before being moved onto the
              // timeline.
              long keyIndex = pair.Key > 0 ? pair.Key : 0;
              long eventKeyFrame = keyIndex - trackEvent.ActiveTake.Offset.FrameCount + trackEvent.Start.FrameCount;
              
              if (eventKeyFrame >= trackEvent.Start.FrameCount && eventKeyFrame < trackEvent.End.FrameCount)
              {
                  Timecode tcKeyFrame = ProjectTimecode.FromFrames(myProject, eventKeyFrame);
                  double y_coordinate = keyValue * mult + addition;
                  EnvelopePoint p = env.Points.GetPointAtX(tcKeyFrame);
                  // Interior keys are added at once. Frame 0, the event's first frame and its last
                  // frame are skipped here because the code below writes those points.
                  if (tcKeyFrame.FrameCount > 0 && tcKeyFrame.FrameCount != trackEvent.Start.FrameCount && tcKeyFrame.FrameCount != trackEvent.End.FrameCount - 1)
                  {
                      EnvelopePoint newPoint = new EnvelopePoint(tcKeyFrame, y_coordinate, CurveType.Fast);
                      env.Points.AddSafe(newPoint);
                  }

                  // endFrameCount starts at the event end and only ever moves down, so
                  // startKeyValue ends up holding the value of the earliest in-range key.
                  if (endFrameCount >= tcKeyFrame.FrameCount)
                  {
                      endFrameCount = tcKeyFrame.FrameCount;
                      startKeyValue = y_coordinate;
                  }

                  // startFrameCount starts at the event start and only ever moves up, so
                  // endKeyValue ends up holding the value of the latest in-range key.
                  if (startFrameCount <= tcKeyFrame.FrameCount)
                  {
                      startFrameCount = tcKeyFrame.FrameCount;
                      endKeyValue = y_coordinate;
                  }
              }
          }

          // For an event that does not start at frame 0, a start point is added only if no point
          // already sits on that frame.
          if (trackEvent.Start.FrameCount > 0)
          {
              EnvelopePoint firstPoint = new EnvelopePoint(ProjectTimecode.FromFrames(myProject, trackEvent.Start.FrameCount), startKeyValue, CurveType.Fast);
              if (env.Points.GetPointAtX(ProjectTimecode.FromFrames(myProject, trackEvent.Start.FrameCount)) == null)
                  env.Points.Add(firstPoint);
          }

          // At frame 0 the envelope's existing first point is overwritten instead of a new one
          // being added; this expects the envelope to already hold at least one point.
          if (trackEvent.Start.FrameCount == 0)
              env.Points[0].Y = startKeyValue;
          // The closing point sits on End minus 1, the last frame inside the event, and is added
          // only if that frame is still free.
          EnvelopePoint lastPoint = new EnvelopePoint(ProjectTimecode.FromFrames(myProject, trackEvent.End.FrameCount - 1), endKeyValue, CurveType.Fast);

          if (env.Points.GetPointAtX(ProjectTimecode.FromFrames(myProject, trackEvent.End.FrameCount - 1)) == null)
              env.Points.Add(lastPoint);
      }
      
      /// <summary>
      /// Composite level keys arrive as 0 to 100 and are scaled by 0.01, so 50 becomes 0.5; the
      /// default is 1.0 at both ends.
      /// </summary>
      private void ImportCompositeLevelAutomation(VideoEvent trackEvent, Dictionary<long, string> keyFrames)
      {
          Envelope env = VegasCommon.GetTrackEnvelope(trackEvent.Track, EnvelopeType.CompositeLevel);
          SetEnvelopeKeyFrames(env, trackEvent, keyFrames, 1.0, 1.0, 0.01, 0.0);
      }

      /// <summary>
      /// Volume values are multiplied by 2 divided by the event's FadeIn.Gain, with 1.0 at both
      /// ends when no key lands inside the event.
      /// </summary>
      private void ImportVolumeAutomation(AudioEvent trackEvent, Dictionary<long, string> keyFrames)
      {
          Envelope env = VegasCommon.GetTrackEnvelope(trackEvent.Track, EnvelopeType.Volume);
          SetEnvelopeKeyFrames(env, trackEvent, keyFrames, 1.0, 1.0, 2.0f/trackEvent.FadeIn.Gain, 0.0);
      }

      /// <summary>
      /// Pan values map through y = 1 minus 2 times value, so 0 becomes 1, 0.5 becomes 0 and 1
      /// becomes -1.
      /// </summary>
      private void ImportPanAutomation(AudioEvent trackEvent, Dictionary<long, string> dict)
      {
          Envelope env = VegasCommon.GetTrackEnvelope(trackEvent.Track, EnvelopeType.Pan);
          SetEnvelopeKeyFrames(env, trackEvent, dict, 0.0, 0.0, -2.0, 1.0);
      }

      /// <summary>
      /// Works out where the new event goes and how long it is, writing start, length, fade-in,
      /// fade-out and start alignment into the FrameCount of the Timecode objects passed in. Head
      /// and tail transitions stretch the event and set its fades, which may mean parsing the
      /// neighbouring items as well. The result is a bit set: 1 when the head transition is not
      /// taken over as a fade, 2 when the tail transition is not.
      /// </summary>
      private uint GetClipTrackItemStartAndLen(
          XmlNodeList trackItems, 
          int itemIdx, 
          CalsaVel.Vegas.Track track,
          Timecode tcStart,
          Timecode tcLength, 
          Timecode tcFadeInLen,
          Timecode tcFadeOutLen,
          Timecode tcStartAlign )
      {
          Timecode tcIncomingTransStart = ProjectTimecode.FromNanos(myProject, 0);
          Timecode tcIncomingTransEnd = ProjectTimecode.FromNanos(myProject, 0);
          Timecode tcIncomingTransAlign = ProjectTimecode.FromNanos(myProject, 0);
          Timecode tcOutgoingTransStart = ProjectTimecode.FromNanos(myProject, 0);
          Timecode tcOutgoingTransEnd = ProjectTimecode.FromNanos(myProject, 0);
          Timecode tcOutgoingTransAlign = ProjectTimecode.FromNanos(myProject, 0);
          uint transFlag = 0;
          // The cache key is (track index, position of the next event on the track). It is passed
          // in this same order wherever the cache is read or written, including the lookup in
          // ImportClipTrackItem after the event is added.
          int nTrackIdx = track.Index;
          int nClipIdx = track.Events.Count;
          
          ClipTrackItemInfo itemInfo = FindTrackItem(nTrackIdx, nClipIdx);
          // The item may already be cached because it was parsed earlier as the right neighbour of
          // the previous item.
          if (itemInfo == null)
          {
              XmlElement eltClipTrackItem = GetClipTrackItem(trackItems, itemIdx);
              ValidateElt(eltClipTrackItem);

              itemInfo = ParseTrackItem(eltClipTrackItem, nTrackIdx, nClipIdx);
              
			  if (itemInfo == null)
			  {
				  throw new Exception("Unknown error.");
			  }
   
              listTrackItems.Add(itemInfo);
          }

          // Without transitions the event covers exactly the item's Start to End frames.
          tcStart.FrameCount = itemInfo.start;
          tcLength.FrameCount = itemInfo.end - tcStart.FrameCount;

          // Headtransition
          XmlElement eltHeadTrans = itemInfo.eltClipTrackItem["HeadTransition"];
          // The transition element holds its own start, end and alignment frames, and the previous
          // item is fetched from the cache or parsed so that both sides of a shared transition can
          // be compared.
          if (eltHeadTrans != null)
          {
              XmlElement eltVidAudTrans = GetElt(eltHeadTrans.GetAttribute("ObjectRef") , new string[] 
              {
                  PrmVideoTransitionTrackItemID,
                  PrmAudioTransitionTrackItemID
              });
              ValidateElt(eltVidAudTrans);

              XmlElement eltHeadTransName = (XmlElement)eltVidAudTrans.SelectSingleNode("TransitionTrackItem/MatchName");
              ValidateElt(eltHeadTransName);

              GetTransitionStartEndAndAlign(eltVidAudTrans, tcIncomingTransStart, tcIncomingTransEnd, tcIncomingTransAlign);

              ClipTrackItemInfo tailItemInfo = FindTrackItem(nTrackIdx, nClipIdx - 1);
              XmlElement eltClipTrkTailTrans = null;
              if (tailItemInfo == null)
              {
                  XmlElement eltClipTrackItem = GetClipTrackItem(trackItems, itemIdx - 1);
                  tailItemInfo = ParseTrackItem(eltClipTrackItem, nTrackIdx, nClipIdx - 1);
                  if(tailItemInfo != null)
                  {
                      listTrackItems.Add(tailItemInfo);
                      eltClipTrkTailTrans = tailItemInfo.eltClipTrackItem["TailTransition"];
                  }
              }
              else
              {
                  eltClipTrkTailTrans = tailItemInfo.eltClipTrackItem["TailTransition"];
              }

              // Crossfade
              if (tailItemInfo == null
                  || eltClipTrkTailTrans == null
                  || eltClipTrkTailTrans.GetAttribute("ObjectRef") != eltHeadTrans.GetAttribute("ObjectRef") 
                  || (eltClipTrkTailTrans.GetAttribute("ObjectRef") == eltHeadTrans.GetAttribute("ObjectRef")
                      && itemInfo.inPoint.FrameCount - tcIncomingTransAlign.FrameCount >= 0
                      && tcIncomingTransEnd.FrameCount - tcIncomingTransAlign.FrameCount <= tailItemInfo.duration.FrameCount))
              {
                  // The transition is turned into a fade-in when there is no previous item, the
                  // previous item has no tail transition or a different one, or the shared
                  // transition fits the media on both sides. In that case the event starts at the
                  // transition start, the fade-in spans the transition, and the alignment is added
                  // to the length and kept for the take offset. For example, item at 100,
                  // transition 90 to 110 with alignment 10 and in point 30 gives start 90, fade-in
                  // 20 and take offset 20.
                  tcStartAlign.FrameCount = tcIncomingTransAlign.FrameCount;
                  tcStart.FrameCount = tcIncomingTransStart.FrameCount;
                  tcFadeInLen.FrameCount = tcIncomingTransEnd.FrameCount - tcIncomingTransStart.FrameCount;
                  tcLength.FrameCount += tcIncomingTransAlign.FrameCount;
              }

              // Head transitions that end up with no fade, or that are neither of the two dissolve
              // names, set bit 1 so the caller logs them.
              if (tcFadeInLen.FrameCount == 0
                  || (eltHeadTransName.InnerText != "ADBE Cross Dissolve"
                      && eltHeadTransName.InnerText != "Constant Power"))
              {
                  transFlag |= 1;
              }
          }

          // TailTransition
          XmlElement eltCurTailTrans = itemInfo.eltClipTrackItem["TailTransition"];
          // The tail transition is measured the same way. Its neighbour is looked up or parsed,
          // which also puts it into the cache for the next call.
          if (eltCurTailTrans != null)
          {
              XmlElement eltVidAudTrans = GetElt(eltCurTailTrans.GetAttribute("ObjectRef") , new string[] 
              {
                  PrmVideoTransitionTrackItemID,
                  PrmAudioTransitionTrackItemID
              });
              ValidateElt(eltVidAudTrans);

              XmlElement eltTailTransName = (XmlElement)eltVidAudTrans.SelectSingleNode("TransitionTrackItem/MatchName");
              ValidateElt(eltTailTransName);

              GetTransitionStartEndAndAlign(eltVidAudTrans, tcOutgoingTransStart, tcOutgoingTransEnd, tcOutgoingTransAlign);
              // Length grows by the transition length minus its alignment when there is no next
              // item or the next item has enough media before its in point. For example, a tail
              // transition from 190 to 210 with alignment 10 adds 10 frames.
              ClipTrackItemInfo headItemInfo = FindTrackItem(nTrackIdx, nClipIdx + 1);
              XmlElement eltClipTrkHeadTrans = null;
              if (headItemInfo == null)
              {
                  XmlElement eltClipTrackItem = GetClipTrackItem(trackItems, itemIdx + 1);
                  headItemInfo = ParseTrackItem(eltClipTrackItem, nTrackIdx, nClipIdx + 1);
                  if (headItemInfo != null)
                  {
                      listTrackItems.Add(headItemInfo);
                      eltClipTrkHeadTrans = headItemInfo.eltClipTrackItem["HeadTransition"];
                  }
              }
              else
              {
                  eltClipTrkHeadTrans = headItemInfo.eltClipTrackItem["HeadTransition"];
              }

              // Update the length by comparing to the following clip.
              if (headItemInfo == null 
                  || (headItemInfo.inPoint.FrameCount - tcOutgoingTransAlign.FrameCount >= 0 &&
                  tcOutgoingTransEnd.FrameCount - tcOutgoingTransAlign.FrameCount <= itemInfo.duration.FrameCount))
                  tcLength.FrameCount += tcOutgoingTransEnd.FrameCount - tcOutgoingTransStart.FrameCount - tcOutgoingTransAlign.FrameCount;

              XmlElement eltHasInClip = (XmlElement)eltVidAudTrans.SelectSingleNode("TransitionTrackItem/HasIncomingClip");
              XmlElement eltHasOutClip = (XmlElement)eltVidAudTrans.SelectSingleNode("TransitionTrackItem/HasOutgoingClip");

              ValidateElt(eltHasInClip);
              ValidateElt(eltHasOutClip);
              // A fade-out is made only when the transition has an outgoing clip and no incoming
              // clip; otherwise the fade-out length stays as it was.
              if (!bool.Parse(eltHasInClip.InnerText) && bool.Parse(eltHasOutClip.InnerText))
              {
                  tcFadeOutLen.FrameCount += tcOutgoingTransEnd.FrameCount - tcOutgoingTransStart.FrameCount;
              }

              // Bit 2 is set only for a non-zero fade-out whose transition is not one of the two
              // dissolve names.
              if (tcFadeOutLen.FrameCount > 0
                  && (eltTailTransName.InnerText != "ADBE Cross Dissolve"
                      && eltTailTransName.InnerText != "Constant Power"))
              {
                  transFlag |= 2;
              }
          }

          return transFlag;
      }

      /// <summary>
      /// Follows ClipTrackItem to SubClip and on to the video or audio clip it plays. It also
      /// stores the subclip's MasterClip ObjectURef in masterUID, which later links the item to its
      /// media pool entry and channel tables.
      /// </summary>
      private XmlElement GetEltClipForTrackItem(XmlElement eltClipTrackItem, ClipTrackItemInfo trackItem)
      {
          XmlElement eltClip = null;

          // Retreive 'SubClip' property 
          XmlElement eltSubClipItem = (XmlElement)eltClipTrackItem.SelectSingleNode("SubClip");
          ValidateElt(eltSubClipItem);

          // Retrieve'SubClip' element 
          XmlElement eltSubClip = GetElt(eltSubClipItem.GetAttribute("ObjectRef") , new string[] { PrmSubClipID });
          ValidateElt(eltSubClip);

          // Retrieve 'Clip' property
          XmlElement eltClipItem = (XmlElement)eltSubClip["Clip"];
          ValidateElt(eltClipItem);

          eltClip = GetElt(eltClipItem.GetAttribute("ObjectRef") , new string[] { PrmVideoClipID, PrmAudioClipID });
          ValidateElt(eltClip);

          // Retrieve 'MasterClip' property
          XmlElement eltMasterClipItem = (XmlElement)eltSubClip["MasterClip"];
          trackItem.masterUID = eltMasterClipItem.GetAttribute("ObjectURef");
          return eltClip;
      }

      /// <summary>
      /// Adds channels[fromIdx] through channels[numChannels], with both ends included. With counts
      /// [2, 4], a call with (0, 0) gives 2, and an end index below fromIdx gives 0.
      /// </summary>
      private int GetChannelsCount(List<int> channels, int fromIdx, int numChannels)
      {
          int countChannel = 0;
          for (int i = fromIdx; i <= numChannels; i++)
          {
              countChannel += channels[i];                    
          }

          return countChannel;
      }

      /// <summary>
      /// Fills a ClipTrackItemInfo from its clip. In and out points default to frame 0 when
      /// missing. Duration comes from the media source's OriginalDuration, and media path and UID
      /// come from the media element. Each secondary content entry then adds one absolute channel
      /// index to the channels list.
      /// </summary>
      private void GetClipInfo(XmlElement eltClip, ClipTrackItemInfo itemInfo)
      {
          // Retrieve 'InPoint' property, if missing default to 0
          // throw an exception in case of missing parameters
          if (eltClip == null || itemInfo == null)
          {
              throw new Exception("Bad pointer.");
          }

          XmlElement eltInTime = (XmlElement)eltClip.SelectSingleNode("Clip/InPoint");
          itemInfo.inPoint.FrameCount =
             (eltInTime == null)? 0: long.Parse(eltInTime.InnerText) / videoFrameRate;

          XmlElement eltOutTime = (XmlElement)eltClip.SelectSingleNode("Clip/OutPoint");
          itemInfo.outPoint.FrameCount =
             (eltOutTime == null) ? 0 : long.Parse(eltOutTime.InnerText) / videoFrameRate;

          // Retrieve 'Source' property
          XmlElement eltClipSource = (XmlElement)eltClip.SelectSingleNode("Clip/Source");
          ValidateElt(eltClipSource);
          XmlElement eltMtSourceElt = GetElt(eltClipSource.GetAttribute("ObjectRef") , new string[] { PrmVideoMediaSourceID, PrmAudioMediaSourceID });
          ValidateElt(eltMtSourceElt);

          XmlElement eltDuration = eltMtSourceElt["OriginalDuration"];
          ValidateElt(eltDuration);

          itemInfo.duration.FrameCount = long.Parse(eltDuration.InnerText) / videoFrameRate;

          // Retrieve 'Media' property
          XmlElement eltMedia = (XmlElement)eltMtSourceElt.SelectSingleNode("MediaSource/Media");
          ValidateElt(eltMedia);

          string mediaID = eltMedia.GetAttribute("ObjectURef");

          XmlElement elt = GetUIDElt(mediaID);
          ValidateElt(elt);

          // Retrieve 'FilePath' property inside 'MediaSource' element
          XmlElement eltFilePath = (XmlElement)elt["FilePath"];
          ValidateElt(eltFilePath);
          // returns a path to the media file.
          itemInfo.mediaPath = eltFilePath.InnerText;
          itemInfo.mediaUID = elt.GetAttribute("ObjectUID");

          // StreamNumber must be present; its text is checked but not stored.
          string strAudioStreamNumber = elt["StreamNumber"].InnerText;
          ValidateString(strAudioStreamNumber);
         
          // secondary stream channels
          XmlElement eltSecondaryContent = eltClip["SecondaryContents"];
          if(eltSecondaryContent != null)
          {
              List<uint> channelSources = (List<uint>)audioClipSources[itemInfo.masterUID];
              List<int> clipChannelsList = (List<int>)clipChannels[itemInfo.masterUID];
              foreach(XmlNode node in eltSecondaryContent.ChildNodes)
              {
                  XmlElement eltSecContent = GetElt(((XmlElement)node).GetAttribute("ObjectRef"), new string[] { PrmSecondaryContentItemID });
                  if(eltSecContent["Content"] != null && eltSecContent["ChannelIndex"] != null)
                  {
                      // The absolute index is the sum of the channel counts of the clips before
                      // the matching source, plus the entry's own ChannelIndex. For example,
                      // sources [7, 9], counts [2, 4], Content 9 and ChannelIndex 1 give 2 plus 1
                      // = 3. A source that is not found gives position -1, so only ChannelIndex is
                      // used.
                      int idx = channelSources.FindIndex(channelIdx => channelIdx == uint.Parse(eltSecContent["Content"].GetAttribute("ObjectRef")));
                      itemInfo.channels.Add(GetChannelsCount(clipChannelsList, 0, idx - 1) + int.Parse(eltSecContent["ChannelIndex"].InnerText));
                  }
              }
          }
      }

      /// <summary>
      /// Reads a transition's TrackItem Start and End and its Alignment, all converted to frames,
      /// into the three Timecodes passed in.
      /// </summary>
      private void GetTransitionStartEndAndAlign(XmlElement eltTransition,
          Timecode start, Timecode end, Timecode align)
      {
          XmlElement eltTransitionTrackItem = eltTransition["TransitionTrackItem"];
          ValidateElt(eltTransitionTrackItem);

          XmlElement eltAlign = eltTransitionTrackItem["Alignment"];
          ValidateElt(eltAlign);
          XmlElement eltTrackItem = eltTransitionTrackItem["TrackItem"];
          ValidateElt(eltTrackItem);
          XmlElement eltTrckItemEnd = eltTrackItem["End"];
          XmlElement eltTrckItemStart = eltTrackItem["Start"];

          ValidateElt(eltTrckItemEnd);
          ValidateElt(eltTrckItemStart);
          end.FrameCount = long.Parse(eltTrckItemEnd.InnerText) / videoFrameRate;
          start.FrameCount = long.Parse(eltTrckItemStart.InnerText) / videoFrameRate;
          align.FrameCount = long.Parse(eltAlign.InnerText) / videoFrameRate;
      }

      /// <summary>
      /// Returns the first six-channel audio stream of the media, or null when it has none.
      /// </summary>
      private AudioStream Find51Stream(Media media)
      {
          AudioStream streamProper = null;
          foreach (MediaStream stream in media.Streams)
          {
              if (stream.MediaType == MediaType.Audio && ((AudioStream)stream).Channels == 6)
              {
                  streamProper = (AudioStream)stream;
                  break;
              }
          }
          return streamProper;
      }

      /// <summary>
      /// Chooses the stream for a new take. Video uses the first video stream. Audio uses the first
      /// audio stream, unless its info text contains ", 5.1"; then the first six-channel stream is
      /// used instead, and having none throws. When no stream is found, an offline stream of the
      /// right type is created so the event can still be placed.
      /// </summary>
      private MediaStream GetMediaStream(Media media, bool isVideo)
      {
          AudioStream stereo_mediaStream = (!isVideo)? media.GetAudioStreamByIndex(0):null;
          if(stereo_mediaStream != null && stereo_mediaStream.StreamInfoText.Contains(", 5.1"))
          {
              stereo_mediaStream = Find51Stream(media);
              if(stereo_mediaStream == null)
              {
                  throw new Exception("Could not find 5.1 media stream");
              }
          }
          
          MediaStream mediaStream = (isVideo)? (MediaStream)media.GetVideoStreamByIndex(0) : stereo_mediaStream;
          if(mediaStream == null)
              mediaStream = media.CreateOfflineStream((isVideo)? MediaType.Video : MediaType.Audio);
          return mediaStream;
      }

      /// <summary>
      /// Creates an empty event of the track's kind and appends it; its take is added later by the
      /// caller.
      /// </summary>
      private TrackEvent AddEvent(Track track, Timecode tcStart, Timecode tcLength, bool isVideo)
      {
          TrackEvent newEvent = (!isVideo)?new AudioEvent(myProject, tcStart, tcLength, null): 
                                         (TrackEvent)new VideoEvent(myProject, tcStart, tcLength, null);
          track.Events.Add(newEvent);
          return newEvent;
      }
      
      /// <summary>
      /// New tracks always go at the end of the project's track list.
      /// </summary>
      private Track AddTrack(bool isVideo)
      {
          int trackIdx = myProject.Tracks.Count;
          Track newTrack = (!isVideo)? (Track)new AudioTrack(myProject, trackIdx, ""):
                                       (Track)new VideoTrack(myProject, trackIdx, "");
          myProject.Tracks.Add(newTrack);
          return newTrack;
      }

      private void SetAudioTrackParams(AudioTrack track, bool solo, bool mute, float volume)
      {
          track.Solo = solo;
          track.Mute = mute;
          track.Volume = volume;
      }

      /// <summary>
      /// Copies the primary event's take, offset, fades, normalize gain and mute onto a split
      /// event. It must be called after the primary event has its active take.
      /// </summary>
      private void CopyAudioEventParams(TrackEvent firstEvent, TrackEvent secondEvent)
      {
          firstEvent.AddTake(secondEvent.ActiveTake.MediaStream);
          firstEvent.ActiveTake.Offset = secondEvent.ActiveTake.Offset;
          firstEvent.FadeIn.Length = secondEvent.FadeIn.Length;
          firstEvent.FadeOut.Length = secondEvent.FadeOut.Length;
          ((AudioEvent)firstEvent).NormalizeGain = ((AudioEvent)secondEvent).NormalizeGain;
          firstEvent.Mute = secondEvent.Mute;
      }

      /// <summary>
      /// Reuses the Media made during the bin pass. Media reached only through the sequence is
      /// added to the pool on first use and cached under its UID, so later items share it.
      /// </summary>
      private Media GetTrackItemMedia(ClipTrackItemInfo trackItem)
      {
          Media media = (Media)mediaReferences[trackItem.mediaUID];
          if (media == null)
          {
              // Obtains a path to the destination file.
              string srcWavPath = VegasCommon.GetImportMediaPath(trackItem.mediaPath, mediaLocations);
              media = myProject.MediaPool.AddMedia(srcWavPath);
              // add new media to the references
              mediaReferences[trackItem.mediaUID] = media;
          }

          return media;
      }

      /// <summary>
      /// For a source with more than two channels, the take is narrowed to the given channel range.
      /// For a stereo source asked for fewer than two channels, the event is mapped to Left when
      /// the first index is 0 and to Right otherwise. Mono sources and matching counts are left as
      /// they are.
      /// </summary>
      private void SetAudioEventChannels(MediaStream stream, TrackEvent trackEvent, int firstChannelIdx, int numChannels)
      {
          // Exclude from processing stereo file
          if (((AudioStream)stream).Channels > 2)
          {
              // Set single channels from multichannels
              trackEvent.ActiveTake.SetAudioChannels(firstChannelIdx, numChannels);
          }
          else
          {
              if (((AudioStream)stream).Channels > numChannels)
              {
                  ((AudioEvent)trackEvent).Channels = (firstChannelIdx == 0) ? ChannelRemapping.Left : ChannelRemapping.Right;
              }
          }
      }

      /// <summary>
      /// Pan position by channel index: 0 gives X -1 and Y 1, 1 gives X 1 and Y 1, 2 and 3 give X 0
      /// and Y 0, 4 gives X -1 and Y -1, and any higher index gives X 1 and Y -1. Center is always
      /// 1.
      /// </summary>
      private void SetTrackPan(AudioTrack track, int channelIdx, int numChannels)
      {
          track.PanX = (channelIdx == 0 || channelIdx == 4) ? -1.0f :
                  (channelIdx == 2 || channelIdx == 3) ? 0.0f : 1.0f;

          track.PanY = (channelIdx < 2) ? 1.0f : (channelIdx > 3) ? -1.0f : 0.0f;
          track.PanCenter = 1.0f;
      }

      /// <summary>
      /// Builds the event or events for one track item. It works out the timing, adds the event,
      /// then looks up the parsed item under the key the timing step cached it with. It sets fades,
      /// logs ignored transitions, attaches the media take and then applies video effects and
      /// pan/crop, or audio gain, channel mapping and split. trackID is the ObjectID of the source
      /// track and is used only to tell split tracks apart.
      /// </summary>
      private void ImportClipTrackItem(Track track, XmlNodeList trackItems, int trackItemIdx, int trackID, bool is51surround)
      {
          StringBuilder strPath = new StringBuilder();
          Timecode tcStart = ProjectTimecode.FromNanos(myProject, 0);
          Timecode tcFadeInLen = ProjectTimecode.FromNanos(myProject, 0);
          Timecode tcLength = ProjectTimecode.FromNanos(myProject, 0);
          Timecode tcFadeOutLen = ProjectTimecode.FromNanos(myProject, 0);
          Timecode tcStartAlign = ProjectTimecode.FromNanos(myProject, 0);
          Timecode tcSourceInPoint = ProjectTimecode.FromNanos(myProject, 0);

          bool isVideo = track.IsVideo();
          
          uint transFlag = GetClipTrackItemStartAndLen(trackItems, trackItemIdx, 
              track, tcStart, tcLength, tcFadeInLen, tcFadeOutLen, tcStartAlign);
          TrackEvent mediaEvent = AddEvent(track, tcStart, tcLength, isVideo);

          // Found under (track index, event index). This matches the key
          // GetClipTrackItemStartAndLen used, which was the track's event count before AddEvent.
          ClipTrackItemInfo arrayItem = FindTrackItem(track.Index, mediaEvent.Index);
          List<TrackEvent> trackEvents = new List<TrackEvent>();
          trackEvents.Add(mediaEvent);
          mediaEvent.FadeIn.Length = tcFadeInLen;
          mediaEvent.FadeOut.Length = tcFadeOutLen;

          // Both transition bits log the same message with the event start and the track's display
          // number.
          if((transFlag & 1) == 1)
              log(string.Format(Fcp7ImportRes.LogTransitionEffectIgnored, mediaEvent.Start, mediaEvent.Track.DisplayIndex));

          if ((transFlag & 2) == 2)
              log(string.Format(Fcp7ImportRes.LogTransitionEffectIgnored, mediaEvent.Start, mediaEvent.Track.DisplayIndex));

          // IsMuted is optional and defaults to unmuted.
          bool isMuted = (arrayItem.eltClipTrackItem["IsMuted"] != null) ? 
              bool.Parse(arrayItem.eltClipTrackItem["IsMuted"].InnerText) : false;

          Media media = GetTrackItemMedia(arrayItem);
          // The stream becomes the active take, and its offset is the item's in point minus the
          // start alignment. This way a transition that moved the event earlier still shows the
          // same source frame at the original cut.
          MediaStream stream = GetMediaStream(media, isVideo);

          // set active take to the trackEvent
          mediaEvent.AddTake(stream, true);

          // set media inPoint
          mediaEvent.ActiveTake.Offset = ProjectTimecode.FromFrames(myProject, 
              arrayItem.inPoint.FrameCount - tcStartAlign.FrameCount);
          mediaEvent.Mute = isMuted;

          // Pan/crop needs the real video stream size, so it runs only for online media. Offline
          // media gets a log line, and only when its chain would have produced a pan/crop.
          if (isVideo)
          {
              ImportVideoEffects(arrayItem, mediaEvent);
              XmlElement eltVideoChain = GetElt(((XmlElement)arrayItem.eltClipTrackItem.SelectSingleNode("ComponentOwner/Components")).GetAttribute("ObjectRef"), PrmVideoComponentChainID);
              if (!media.IsOffline())
              {
                ImportPanCrop((VideoEvent)mediaEvent, arrayItem.eltClipTrackItem);
              }
              else if(eltVideoChain != null && GetPanCropImportType(eltVideoChain) != PanCropExport.ExportNotSet)
              {
                log(String.Format(Fcp7ImportRes.LogPanCropOfflineIgnored, mediaEvent.Start.ToString(), mediaEvent.Track.DisplayIndex));
              }
          }
          else
          {
              // Gain and channel handling need a real audio stream, so offline audio keeps only
              // the take, offset, fades and mute set above.
              if(!media.IsOffline())
              {
                   ((AudioEvent)mediaEvent).NormalizeGain = arrayItem.gain;

                  {
                      // Splitting happens for more than two channels, or for two channels that are
                      // not next to each other. For example, [0,1] stays on one event, while [0,2]
                      // or [0,1,2] becomes one single-channel event per entry.
                      if(arrayItem.channels.Count > 2 || (arrayItem.channels.Count == 2 && 
                          arrayItem.channels[1] - arrayItem.channels[0] != 1))
                      {
                          // exported from a clip to a multi-channel track
                          SetAudioEventChannels(stream, mediaEvent, arrayItem.channels[0], 1);

                          // Only tracks from a 5.1 source track get a fixed pan position from
                          // their channel index.
                          if (is51surround)
                              SetTrackPan((AudioTrack)track, arrayItem.channels[0], 1);

                          ImportAudioEffects(arrayItem, mediaEvent);

                          // The original track is registered under its own index with the source
                          // track's ObjectID before any split track is searched for.
                          if (!tracksDict.ContainsKey(track.Index))
                              tracksDict[track.Index] = new TrackInfo(track, trackID);

                          tracksDict[track.Index].AddEvent(mediaEvent);

                          // clone tracks and events to the desired amount
                          for (int i = 1; i < arrayItem.channels.Count; i++)
                          {
                              Track newTrack = null;
                              int trkIdx = track.Index + i;
                              // Starting at the original index plus i, the loop skips registered
                              // tracks that already have an overlapping event from another source
                              // track or hold the wrong media type. It stops at the first index
                              // not yet in tracksDict.
                              for (; tracksDict.ContainsKey(trkIdx) &&
                                      (tracksDict[trkIdx].EventOverlaps(mediaEvent, trackID) ||
                                      tracksDict[trkIdx].track.MediaType != mediaEvent.MediaType); trkIdx++)
                                      ;

                              // When the search runs off the registered tracks, a new audio track
                              // is appended with the original's solo, mute and volume and
                              // registered under trkIdx.
                              if (!tracksDict.ContainsKey(trkIdx))
                              {
                                  newTrack = AddTrack(isVideo);
                                  SetAudioTrackParams((AudioTrack)newTrack, track.Solo, track.Mute, ((AudioTrack)track).Volume);

                                  if (is51surround)
                                      SetTrackPan((AudioTrack)newTrack, arrayItem.channels[i], 1);

                                  tracksDict[trkIdx] = new TrackInfo(newTrack, trackID);
                              }
                              else
                              {
                                  newTrack = tracksDict[trkIdx].track;
                              }

                              // Each split event has the same timing as the original, copies its
                              // take settings, is then narrowed to its own single channel and gets
                              // the clip's audio effects again.
                              TrackEvent newEvent = AddEvent(newTrack, tcStart, tcLength, isVideo);
                              CopyAudioEventParams(newEvent, mediaEvent);
                              SetAudioEventChannels(stream, newEvent, arrayItem.channels[i], 1);
                              trackEvents.Add(newEvent);
                              tracksDict[trkIdx].AddEvent(newEvent);
                              ImportAudioEffects(arrayItem, newEvent);
                          }
                      }
                      else
                      {
                          // Without a split, the take's channels are changed only when the clip's
                          // list differs in count or first index from what the take already uses.
                          if (arrayItem.channels.Count > 0 &&
                              (mediaEvent.ActiveTake.AudioChannelCount != arrayItem.channels.Count ||
                              mediaEvent.ActiveTake.FirstAudioChannelIndex != arrayItem.channels[0]))
                          {
                              SetAudioEventChannels(stream, mediaEvent, arrayItem.channels[0], arrayItem.channels.Count);
                          }

                          ImportAudioEffects(arrayItem, mediaEvent);
                      }
                  }
              }
          }

          // Keyed by the ObjectID of the track item element that wraps the ClipTrackItem, which is
          // the ID that group TrackItem references use.
          hashTrackEvents[((XmlElement)arrayItem.eltClipTrackItem.ParentNode).GetAttribute("ObjectID")] = trackEvents;
      }

      /// <summary>
      /// Reads the value from a StartKeyframe text such as "ticks,value"; a text without a comma
      /// gives 0.
      /// </summary>
      private float GetParamValue(XmlElement eltParam)
      {
          float panVal = 0;
          string strKeyFrames = eltParam["StartKeyframe"].InnerText;
          if (strKeyFrames != null)
          {
              if (strKeyFrames.Contains(","))
              {
                  string[] keyframe = strKeyFrames.Split(new char[] { ',' });
                  panVal = float.Parse(keyframe[1]);
              }
          }

          return panVal;
      }

      /// <summary>
      /// Sets track pan from the track's panner parameters. The first parameter value v gives PanX
      /// = (v - 0.5) * 2, so 0.25 becomes -0.5. On a 5.1 master bus with exactly four parameters,
      /// the second gives PanY = (0.5 - v) * 2 and the third is used as PanCenter unchanged.
      /// </summary>
      private void ImportTrackAudioPan(XmlElement eltTrack, AudioTrack track)
      {
          XmlElement eltPannerTrack = (XmlElement)eltTrack.SelectSingleNode("AudioTrack/Panner");
          if(eltPannerTrack != null)
          {
              XmlElement eltPanAudioComponent = GetElt(eltPannerTrack.GetAttribute("ObjectRef") , new string[] { PrmStereoToStereoPanProcessorID, PrmMonoToStereoPanProcessorID, PrmStereoTo51PanProcessorID, PrmStereoTo51PanProcessorID1, PrmDefaultProcessorID });
              if(eltPanAudioComponent != null)
              {
                  XmlElement eltPanComponent = (XmlElement)eltPanAudioComponent.SelectSingleNode("PanProcessor/AudioComponent/Component/Params");
                  if(eltPanComponent != null)
                  {
                      int paramsLen = eltPanComponent.ChildNodes.Count;
                      List<float> panVals = new List<float>();
                      foreach (XmlElement eltChild in eltPanComponent)
                      {
                          float panVal = GetParamValue(GetElt(eltChild.GetAttribute("ObjectRef") , new string[] { PrmAudioParam1ID }));
                          panVals.Add(panVal);
                      }

                      track.PanX = (panVals[0] - 0.5f)*2.0f;

                      // MasterBusMode is set by ImportSequence from the audio group's master track
                      // before that group's tracks are imported, so it is already valid here.
                      if (myProject.Audio.MasterBusMode == AudioBusMode.FivePointOneSurround && panVals.Count == 4)
                      {
                          track.PanY = (0.5f - panVals[1]) * 2.0f;
                          track.PanCenter = panVals[2];
                      }
                  }
                  else if (eltTrack.SelectSingleNode("AudioTrack/ChannelType").InnerText == "2")
                  {
                      // A panner with no Params on a track whose ChannelType is "2" gets X 0, Y 1
                      // and center 1.
                      track.PanX = 0.0f;
                      track.PanY = 1.0f;
                      track.PanCenter = 1.0f;
                  }
              }
          }
      }

      /// <summary>
      /// Takes the first fader in the track's component chain and uses the value in its
      /// StartKeyframe as the track volume. The loop stops at that first fader even when it has no
      /// usable value, and later faders are ignored.
      /// </summary>
      private void ImportVolumeLevel(XmlElement eltTrack, AudioTrack track)
      {
          XmlElement eltComponentOwner = (XmlElement)eltTrack.SelectSingleNode("AudioTrack/ComponentOwner/Components");
          if (eltComponentOwner != null)
          {
              // ComponentChain
              XmlElement eltComponentChain = GetElt(eltComponentOwner.GetAttribute("ObjectRef") , new string[] { PrmAudioComponentChainID });
              ValidateElt(eltComponentChain);

              XmlNodeList entComponents = eltComponentChain.SelectNodes("ComponentChain/Components/Component");
              foreach (XmlElement eltChild in entComponents)
              {
                  // Retrieves the Filter element
                  XmlElement eltFader = GetElt(eltChild.GetAttribute("ObjectRef") , new string[] { PrmAudioFaderID });
                  if (eltFader != null)
                  {
                     XmlElement eltFaderComponent = (XmlElement)eltFader.SelectSingleNode("AudioComponent/Component/Params/Param");
                     ValidateElt(eltFaderComponent);
                     XmlElement eltFaderParam = GetElt(eltFaderComponent.GetAttribute("ObjectRef") , new string[] { PrmAudioParam1ID });
                     ValidateElt(eltFaderParam);

                     string strKeyFrames = eltFaderParam["StartKeyframe"].InnerText;
                     if (strKeyFrames == null || !strKeyFrames.Contains(","))
                         break;

                     string[] keyframe = strKeyFrames.Split(new char[] { ',' });
                     track.Volume = float.Parse(keyframe[1]);
                     break;
                  }
              }
          }
      }

      /// <summary>
      /// Creates one project track per source track that has TrackItems; a track with none is
      /// skipped entirely and gets no project track. Audio tracks also get their 5.1 flag, solo,
      /// volume and pan. Items are then imported in document order, each tagged with the source
      /// track's ObjectID.
      /// </summary>
      private void ImportTrack(XmlElement eltTrack)
      {
          XmlElement eltClipItems = (XmlElement)eltTrack.SelectSingleNode("ClipTrack/ClipItems/TrackItems");
          
          if (eltClipItems == null)
              return;

          bool is51audio = false;
          // The video clip track ClassID decides the kind; any other ClassID makes an audio track.
          bool isVideo = (eltTrack.GetAttribute("ClassID") == PrmVideoClipTrackID); 
          Track newTrack = AddTrack(isVideo);
          XmlElement eltTrackInfo = (XmlElement)eltTrack.SelectSingleNode("ClipTrack/Track/IsMuted");
          newTrack.Mute = (eltTrackInfo != null) ? bool.Parse(eltTrackInfo.InnerText) : false;
          if(!isVideo)
          {
              XmlElement eltAudio = eltTrack["AudioTrack"];
              ValidateElt(eltAudio);
              // FCP7 -or AE- specific
              is51audio = (eltAudio["ChannelType"].InnerText == "2") ? true : false;

              XmlElement eltSolo = eltAudio["Solo"];
              // Solo is set only when Solo is "1" and MutedBySolo is "0", and both elements must
              // be present.
              XmlElement eltIsMuted = eltAudio["MutedBySolo"];
              ((AudioTrack)newTrack).Solo = (eltSolo != null && eltIsMuted != null && eltSolo.InnerText == "1"
                                                && eltIsMuted.InnerText == "0") ? true : false;
              ImportVolumeLevel(eltTrack, (AudioTrack)newTrack);
              ImportTrackAudioPan(eltTrack, (AudioTrack)newTrack);
          }
          XmlNodeList trackItems = eltClipItems.ChildNodes;
          for (int i = 0; i < trackItems.Count; i++)
          {
              ImportClipTrackItem(newTrack, trackItems, i, int.Parse(eltTrack.GetAttribute("ObjectID")), is51audio);
          }
      }

      /// <summary>
      /// FrameRect is read as four comma-separated numbers; width is the third minus the first and
      /// height is the fourth minus the second. For example, "0,0,1920,1080" gives 1920 by 1080.
      /// </summary>
      private void SetFrameSize(XmlElement eltVideoGroup)
      {
          XmlElement eltFrameRect = (XmlElement)eltVideoGroup["FrameRect"];
          ValidateElt(eltFrameRect);
          string[] cropVals = eltFrameRect.InnerText.Split(new char[] { ',' });

          //set resolution
          myProject.Video.Width = int.Parse(cropVals[2]) - int.Parse(cropVals[0]);
          myProject.Video.Height = int.Parse(cropVals[3]) - int.Parse(cropVals[1]);
      }

      private void SetFieldOrder(XmlElement eltVideoGroup)
      {
          // FieldType "1" maps to upper field first, "2" to lower field first, and any other value
          // to progressive.
          XmlElement elt_FieldType = (XmlElement)eltVideoGroup["FieldType"];
          ValidateElt(elt_FieldType);

          //set field order
          myProject.Video.FieldOrder = elt_FieldType.InnerText == "1" ? VideoFieldOrder.UpperFieldFirst :
                                           elt_FieldType.InnerText == "2" ? VideoFieldOrder.LowerFieldFirst : VideoFieldOrder.ProgressiveScan;
      }

      /// <summary>
      /// Maps the raw FrameRate value to a project frame rate by exact comparison with the
      /// constants. An unlisted value throws the localized no-frame-rate error and stops the
      /// import.
      /// </summary>
      private void SetFrameRate(long frameRate)
      {
          if(frameRate == FrameRate29_97)
              myProject.Video.FrameRate = 29.97;
          else if(frameRate == FrameRate25)
              myProject.Video.FrameRate = 25.0;
          else if (frameRate == FrameRate59_94)
              myProject.Video.FrameRate = 59.94;
          else if (frameRate == FrameRate50)
              myProject.Video.FrameRate = 50.0;
          else if (frameRate == FrameRate23_98)
              myProject.Video.FrameRate = 23.98;
          else if (frameRate == FrameRate24)
              myProject.Video.FrameRate = 24.0;
          else if (frameRate == FrameRate30)
              myProject.Video.FrameRate = 30.0;
          else if (frameRate == FrameRate60)
              myProject.Video.FrameRate = 60.0;
          else
              throw new Exception(AEImportRes.ErrorNoFrameRate);
      }

      private void SetPixelAspectRatio(XmlElement eltVideoGroup)
      {
          XmlElement elt_PixelAspectRatio = (XmlElement)eltVideoGroup["PixelAspectRatio"];

          //set pixel aspect ratio
          myProject.Video.PixelAspectRatio = 1.0;
         // PixelAspectRatio is optional. When it is present with a comma, it is read as
         // numerator,denominator; for example, "10,11" gives about 0.909. The pair 768,702 is
         // special-cased to a fixed value instead of the plain quotient.
         if (elt_PixelAspectRatio != null && elt_PixelAspectRatio.InnerText.Contains(","))
          {
              string[] rAr = elt_PixelAspectRatio.InnerText.Split(new char[] { ',' });

              myProject.Video.PixelAspectRatio = (double.Parse(rAr[0]) == 768 && double.Parse(rAr[1]) == 702) ? 1.0925925925925926 : double.Parse(rAr[0]) / double.Parse(rAr[1]);
          }
      }

      /// <summary>
      /// Applies frame size, field order and pixel aspect ratio from one video track group; the
      /// frame rate is set separately in ImportSequence.
      /// </summary>
      private void ImportVideoFormat(XmlElement eltVideoGroup)
      {
          SetFrameSize(eltVideoGroup);

          SetFieldOrder(eltVideoGroup);

          SetPixelAspectRatio(eltVideoGroup);
      }

      /// <summary>
      /// Pulls the name from marker text shaped like "mName": "Intro", ... by matching up to the
      /// first comma, then removing the key, the colon and any surrounding quotes or spaces, which
      /// here gives Intro. No match gives an empty name.
      /// </summary>
      private string GetMarkerName(string marker)
      {
          string strName = "";
          Regex regex_mName = new Regex(@"""mName""\s*:\s*[^,]*");
          Match match_Name = regex_mName.Match(marker);
          if (match_Name.Success)
          {
              if (match_Name.Groups.Count != 1)
              {
                  throw new Exception(AEImportRes.ErrorIncorrectMarkerName);
              }
                           
              strName = Regex.Replace(match_Name.Value, @"^""mName""\s*:\s*""?|""?\s*$", "");
          }
          return strName;
      }

      /// <summary>
      /// Finds "&lt;timeProp&gt;": {"ticks": N} in the marker text, where N must begin with a
      /// non-zero digit. A zero or missing value leaves the result at 0. The first digit run in the
      /// match is N, which is then divided into frames; for example, 2 times FrameRate25 gives
      /// frame 2.
      /// </summary>
      private long GetMarkerTimeValue(string marker, string timeProp)
      {
          long timeValue = 0;
          Regex regex = new Regex(@"""" + timeProp + @"""" + @"\s*:\s*{""ticks""\s*:\s*[1-9]\d*}");
          Match match = regex.Match(marker);
          if (match.Success)
          {
              if (match.Groups.Count != 1)
              {
                  throw new Exception(AEImportRes.ErrorIncorrectMarkerTime);
              }

              Regex regex2 = new Regex(@"[1-9]\d*");
              Match match2 = regex2.Match(match.Value);
              if(!match2.Success)
                  throw new Exception(AEImportRes.ErrorIncorrectMarkerTime);

              timeValue = long.Parse(match2.Value)/videoFrameRate;
          }
          return timeValue;
      }

      /// <summary>
      /// Creates a marker or region for each entry in the sequence's marker list. A duration above
      /// 1 frame makes a region with that start and length, and 0 or 1 frame makes a marker at the
      /// start. A reference that does not resolve to a marker element is skipped.
      /// </summary>
      private void ImportMarkersAndRegions()
      {
          XmlElement eltMarkerOwner = (XmlElement)eltSequence.SelectSingleNode("MarkerOwner/Markers");
          if (eltMarkerOwner == null)
              return;

          XmlElement eltMarkers = GetElt(eltMarkerOwner.GetAttribute("ObjectRef"), new string[] { PrmMarkersID });
          ValidateElt(eltMarkers);

          XmlNodeList eltMarkersList = eltMarkers.SelectNodes("Markers/Marker/Second");
          foreach (XmlElement marker in eltMarkersList)
          {
              XmlElement markerRef = GetElt(marker.GetAttribute("ObjectRef"), new string[] { PrmMarkerID });
              XmlElement markerRefProp = markerRef;
              if (markerRefProp != null)
              {
                  string strMarker = markerRefProp.InnerText;
                  string strMkName = GetMarkerName(strMarker);
                  long mkStartTime = GetMarkerTimeValue(strMarker, "mStartTime");
                  long mkDuration = GetMarkerTimeValue(strMarker, "mDuration");

                  if (mkDuration > 1)
                  {
                      Region newRegion = new Region(ProjectTimecode.FromFrames(myProject, mkStartTime), 
                          ProjectTimecode.FromFrames(myProject, mkDuration), strMkName);
                      myProject.Regions.Add(newRegion);
                  }
                  else
                  {
                      Marker newMarker = new Marker(ProjectTimecode.FromFrames(myProject, mkStartTime), strMkName);
                      myProject.Markers.Add(newMarker);
                  }
              }
          }
      }

      private void ImportTrackEventGroups()
      {
          XmlElement eltPersistentGroupContainer = (XmlElement)eltSequence.SelectSingleNode("PersistentGroupContainer/Groups");
          if (eltPersistentGroupContainer != null)
          {
              foreach (XmlElement eltGroupItem in eltPersistentGroupContainer)
              {
                  // GroupID
                  TrackEventGroup vegasGroup = new TrackEventGroup(myProject);
                  // The group is added to the project before its members are known, so a group
                  // whose items have no events stays empty.
                  myProject.Groups.Add(vegasGroup);

                  XmlElement eltGroup = GetElt(eltGroupItem.GetAttribute("ObjectRef"), new string[] { PrmPersistentGroupID });
                  ValidateElt(eltGroup);
                  XmlNodeList eltTrackItemsItems = eltGroup.SelectNodes("TrackItemGroup/TrackItems/TrackItem");

                  foreach(XmlElement eltTrackItemsItem in eltTrackItemsItems)
                  {
                      string trackItemID = eltTrackItemsItem.GetAttribute("ObjectRef");
                      ValidateString(trackItemID);
                      // Every event recorded for the track item is added, so all the events of a
                      // channel split land in the same group. This needs ImportTrack to have run
                      // for every track first.
                      List<TrackEvent> trackEvents = (List<TrackEvent>)hashTrackEvents[trackItemID];

                      foreach (TrackEvent trackEvent in trackEvents)
                      {
                          vegasGroup.Add(trackEvent);
                      }
                  }
              }
          }
      }

      /// <summary>
      /// Imports the sequence found during the media pass, and does nothing if none was found. It
      /// sets the frame rate first, since every later time conversion divides by it. Then it
      /// handles each track group, applying the video format or setting a 5.1 master bus from the
      /// audio master track, and imports the group's tracks. Markers and groups come last because
      /// groups need the events already made.
      /// </summary>
      private void ImportSequence(XmlElement eltDoc)
      {
          if (eltSequence == null)
              return;

          XmlNodeList eltTrackgroups = eltSequence["TrackGroups"].ChildNodes;
          XmlElement eltFrameRate = (XmlElement)eltDoc.SelectSingleNode("VideoTrackGroup/TrackGroup/FrameRate");
          // The frame rate is read from the first VideoTrackGroup directly under the document
          // root, not from the sequence's own groups.
          ValidateElt(eltFrameRate);

          videoFrameRate = long.Parse(eltFrameRate.InnerText);
          SetFrameRate(videoFrameRate);
          foreach (XmlElement eltTrakGrp in eltTrackgroups)
          {
              // Each TrackGroups entry holds the media type in First and the track group reference
              // in Second; only the video media type counts as video.
              bool isVideo = (eltTrakGrp["First"].InnerText == PrmVideoMediaTypeID);
              XmlElement eltTrackGroup = GetElt(eltTrakGrp["Second"].GetAttribute("ObjectRef"),
                  new string[] { (isVideo) ? PrmVideoTrackGroupID : PrmAudioTrackGroupID});
              ValidateElt(eltTrackGroup);
              if(isVideo)
              {
                    ImportVideoFormat(eltTrackGroup);
              }
              else
              {
                  XmlElement eltTrackMaster = (XmlElement)eltTrackGroup["MasterTrack"];
                  ValidateElt(eltTrackMaster);

                  XmlElement eltAudioMixTrack = GetElt(eltTrackMaster.GetAttribute("ObjectRef"), new string[] { PrmAudioMixTrackID });
                  ValidateElt(eltAudioMixTrack);

                  XmlElement eltChanelType = (XmlElement)eltAudioMixTrack.SelectSingleNode("AudioTrack/ChannelType");
                  ValidateElt(eltChanelType);

                  // ChannelType "2" on the audio master track switches the project to a 5.1 master
                  // bus; any other value leaves the bus mode unchanged.
                  if (eltChanelType.InnerText == "2")
                  {
                      myProject.Audio.MasterBusMode = AudioBusMode.FivePointOneSurround;
                  }
              }

              XmlElement eltTracks = (XmlElement)eltTrackGroup.SelectSingleNode("TrackGroup/Tracks");
              ValidateElt(eltTracks);
              XmlNodeList childTrackNodes = eltTracks.ChildNodes;

              // Iterate On tracks
              foreach (XmlElement eltChild in childTrackNodes)
              {

                  // Retrieves the Track element, which can be of type: AudioClipTrack or VideoClipTrack
                  XmlElement eltTrack = GetElt(eltChild.GetAttribute("ObjectRef"),
                      new string[] { (isVideo) ? PrmVideoClipTrackID : PrmAudioClipTrackID});

                  ValidateElt(eltTrack);
                  ImportTrack(eltTrack);
              }
          }

          // Import Markers
          ImportMarkersAndRegions();

          // Import track event groups
          ImportTrackEventGroups();             
      }

      /// <summary>
      /// Returns the first element anywhere in the document whose ObjectUID equals the given value,
      /// or null for a null input or no match.
      /// </summary>
      private XmlElement GetUIDElt(string objUID)
      {
          XmlElement eltElement = null;
          if (objUID != null)
          {
              eltElement = (XmlElement)eltDoc.SelectSingleNode("//*[@ObjectUID=\"" + objUID + "\"]");
          }
          return eltElement;
      }

      /// <summary>
      /// Resolves an ObjectRef by trying each ClassID in order and returning the first element with
      /// that ObjectID and ClassID. It returns null for a null ID or when no ClassID matches.
      /// </summary>
      private XmlElement GetElt(string objID, params string[] args)
      {
          XmlElement eltElement = null;
          if (objID != null)
          {
              foreach(string classID in args)
              {
                  string exp = GetObjIDClassIDExp(objID, classID);
                  if (exp != null)
                  {
                      eltElement = (XmlElement)eltDoc.SelectSingleNode(exp);
                      if (eltElement != null)
                          break;
                  }
              }
          }

          return eltElement;
      }

      /// <summary>
      /// Prefers the Keyframes text and falls back to StartKeyframe when that is missing or empty.
      /// It returns "" when neither has text or the parameter is null.
      /// </summary>
      private string GetKeyFrames(XmlElement eltParam)
      {
          string strKeyFrames = "";
          if (eltParam != null)
          {
              XmlElement eltKeyFrames = eltParam["Keyframes"];
              if(eltKeyFrames != null && eltKeyFrames.InnerText != "")
              {
                  strKeyFrames = eltKeyFrames.InnerText;
              }
              else if(eltParam["StartKeyframe"] != null && eltParam["StartKeyframe"].InnerText != "")
              {
                  strKeyFrames = eltParam["StartKeyframe"].InnerText;
              }
          }

          return strKeyFrames;
      }

      /// <summary>
      /// Returns the value of the keyframe with the smallest frame index, or the given default when
      /// the parameter is null or has no keyframes. For example, {3: "80", 0: "50"} gives "50".
      /// </summary>
      private string GetParamValue(XmlElement eltParam, string defaultVal)
      {
          long nFirstframe = -1;
          string paramVal = defaultVal;
          if (eltParam == null)
              return paramVal;

          string strKeyFrames = GetKeyFrames(eltParam);
          if(strKeyFrames != null && strKeyFrames != "")
          {
              Dictionary<long, string> dict = ParseKeyFrames(strKeyFrames);
              if (dict.Count >= 1)
              {
                  Dictionary<long, string>.Enumerator enumerator = dict.GetEnumerator();
                  enumerator.MoveNext(); nFirstframe = enumerator.Current.Key; paramVal = enumerator.Current.Value;
                  while (enumerator.MoveNext())
                  {
                      if (enumerator.Current.Key < nFirstframe)
                      {
                          nFirstframe = enumerator.Current.Key;
                          paramVal = enumerator.Current.Value;
                      }
                  }
              }
          }

          return paramVal;
      }

      /// <summary>
      /// Returns the smallest frame above 0 whose value differs from the default, or -1 when there
      /// is none. A key at frame 0 is never counted. For example, with default 100 and keys {0:
      /// "120", 5: "100", 8: "90"}, the result is 8.
      /// </summary>
      private long GetFirstKeyframe(XmlElement eltParam, double defaultVal)
      {
          long nFirstframe = -1;
          if (eltParam == null)
              return nFirstframe;

          string strKeyFrames = GetKeyFrames(eltParam);
          if (strKeyFrames != null && strKeyFrames != "")
          {
              Dictionary<long, string> dict = ParseKeyFrames(strKeyFrames);
              foreach(KeyValuePair<long, string> pair in dict)
              {
                  if ((double.Parse(pair.Value) != defaultVal) && pair.Key > 0)
                  {
                      if (nFirstframe == -1 || pair.Key < nFirstframe)
                      {
                          nFirstframe = pair.Key;
                      }
                  }
              }
          }

          return nFirstframe;
      }

      /// <summary>
      /// True when the parameter exists and its earliest value is not 100, meaning a scale
      /// different from the default.
      /// </summary>
      private bool DefaultParamComparisonDelegate(XmlElement eltParam)
      {
          return (eltParam != null && (double.Parse(GetParamValue(eltParam, "100")) == 100.0) == false);
      }

      /// <summary>
      /// True when the parameter exists and its earliest value is not 0; it is used for crop sides
      /// as well as rotation.
      /// </summary>
      private bool DefaultRotateComparisonDelegate(XmlElement eltParam)
      {
          return (eltParam != null && (double.Parse(GetParamValue(eltParam, "0")) == 0.0) == false);
      }

      /// <summary>
      /// The one kind of pan/crop taken from a clip: ExportNotSet means none, and only one of
      /// Scale, Crop or Rotate is ever imported.
      /// </summary>
      private enum PanCropExport
      {
          ExportNotSet = 0,
          Scale,
          Crop,
          Rotate
      };

      /// <summary>
      /// Picks which single pan/crop effect to import from a video component chain. A crop filter
      /// must have exactly 5 parameters and a motion filter exactly 7, or it throws. A non-default
      /// value with no animated change is chosen first, checked in this order: scale, then crop
      /// sides left, top, right, bottom, then rotation. Otherwise the effect whose first animated
      /// keyframe comes earliest wins; on a tie scale beats both others and crop beats rotation.
      /// </summary>
      private PanCropExport GetPanCropImportType(XmlElement eltCompChain)
      {
          long firstScaleKeyframe = -1;
          long firstCropKeyframe = -1;
          long firstRotateKeyframe = -1;
          
          // Check existence
          XmlNodeList compChainComps = null;
          XmlNodeList motionVideoEffectsParams = null;
          XmlNodeList panCropComps = eltCompChain.SelectNodes("ComponentChain/Components/Component");
          foreach(XmlElement panCropComp in panCropComps)
          {
              XmlElement eltCompChain2 = GetElt(panCropComp.GetAttribute("ObjectRef"), new string[] { PrmVideoFilterComponentID });
              if (eltCompChain2 != null)
              {
                  // When several filters share a match name, the last one found is the one whose
                  // parameters are checked.
                  if (eltCompChain2["MatchName"] != null && eltCompChain2["MatchName"].InnerText == "AE.ADBE AECrop")
                  {
                      compChainComps = eltCompChain2.SelectNodes("Component/Params/Param");
                      if (compChainComps.Count != 5)
                      {
                          throw new Exception("invalid project");
                      }                    
                  }
                  
                  if (eltCompChain2["MatchName"] != null && eltCompChain2["MatchName"].InnerText == "AE.ADBE Motion")
                  {
                      motionVideoEffectsParams = eltCompChain2.SelectNodes("Component/Params/Param");
                      if (motionVideoEffectsParams.Count != 7)
                      {
                          throw new Exception(AEImportRes.ErrorInvalidProject);
                      }
                  }
              }
          }

          // With no motion filter, the scale parameter stays null, so the static scale check below
          // is false.
          XmlElement eltUniformScaleParam = null;
          if (motionVideoEffectsParams != null)
          {
              // UniformScaleValue
              eltUniformScaleParam = GetElt(((XmlElement)motionVideoEffectsParams[1]).GetAttribute("ObjectRef") , new string[] { PrmVideoParam1ID });
              ValidateElt(eltUniformScaleParam);

              firstScaleKeyframe = GetFirstKeyframe(eltUniformScaleParam, 100.0);
          }

          if (firstScaleKeyframe == -1 && DefaultParamComparisonDelegate(eltUniformScaleParam))
          {
              // There is no specified the first keyframe and the result is false for checks of default values
              return PanCropExport.Scale;
          }

          // Check "Cropping"
          if (compChainComps != null)
          {
              // Crop parameter positions are 0 left, 1 right, 2 top and 3 bottom.
              XmlElement eltCropLeft = null;
              XmlElement eltCropTop = null;
              XmlElement eltCropRight = null;
              XmlElement eltCropBottom = null;

              long firstCropLeftKeyframe = -1;
              long firstCropTopKeyframe = -1;
              long firstCropRightKeyframe = -1;
              long firstCropBottomKeyframe = -1;
              
              // Left
              eltCropLeft = GetElt(((XmlElement)compChainComps[0]).GetAttribute("ObjectRef") , new string[] { PrmVideoParam1ID });
              // Right
              eltCropRight = GetElt(((XmlElement)compChainComps[1]).GetAttribute("ObjectRef") , new string[] { PrmVideoParam1ID });
              // Top
              eltCropTop = GetElt(((XmlElement)compChainComps[2]).GetAttribute("ObjectRef") , new string[] { PrmVideoParam1ID });
              // Bottom
              eltCropBottom = GetElt(((XmlElement)compChainComps[3]).GetAttribute("ObjectRef") , new string[] { PrmVideoParam1ID });

              // A side that never changes over time but sits away from 0 returns Crop at once.
              firstCropLeftKeyframe = GetFirstKeyframe(eltCropLeft, 0);
              if(firstCropLeftKeyframe == -1 && DefaultRotateComparisonDelegate(eltCropLeft))
              {
                  // There is no specified the first keyframe and the result is false for checks of default values
                  return PanCropExport.Crop;
              }
              
              firstCropTopKeyframe = GetFirstKeyframe(eltCropTop, 0);
              if(firstCropTopKeyframe == -1 && DefaultRotateComparisonDelegate(eltCropTop))
              {
                  // There is no specified the first keyframe and the result is false for checks of default values
                  return PanCropExport.Crop;
              }

              firstCropRightKeyframe = GetFirstKeyframe(eltCropRight, 0);
              if(firstCropRightKeyframe == -1 && DefaultRotateComparisonDelegate(eltCropRight))
              {
                  // There is no specified the first keyframe and the result is false for checks of default values
                  return PanCropExport.Crop;
              }

              firstCropBottomKeyframe = GetFirstKeyframe(eltCropBottom, 0);
              if(firstCropBottomKeyframe == -1 && DefaultRotateComparisonDelegate(eltCropBottom))
              {
                  // There is no specified the first keyframe and the result is false for checks of default values
                  return PanCropExport.Crop;
              }

              // The four sides are merged into one earliest crop frame from the values that are
              // not -1. For example, left 12, right -1, top 7 and bottom 9 give 12 and 7, so the
              // crop frame is 7.
              long minLeftRight = -1;
              if (firstCropRightKeyframe == -1 || firstCropLeftKeyframe == -1)
              {
                  minLeftRight = (firstCropRightKeyframe == -1) ? firstCropLeftKeyframe : firstCropRightKeyframe;
              }
              else
              {
                  minLeftRight = Math.Min(firstCropLeftKeyframe, firstCropRightKeyframe);
              }

              long minBottomTop = -1;
              if (firstCropTopKeyframe == -1 || firstCropBottomKeyframe == -1)
              {
                  minBottomTop = (firstCropTopKeyframe == -1) ? firstCropBottomKeyframe : firstCropTopKeyframe;
              }
              else
              {
                  minBottomTop = Math.Min(firstCropTopKeyframe, firstCropBottomKeyframe);
              }

              if (minLeftRight != -1 && minBottomTop != -1)
                firstCropKeyframe = Math.Min(minLeftRight, minBottomTop);
              else
                firstCropKeyframe = (minLeftRight == -1) ? minBottomTop : minLeftRight;
          }

          // Check "Rotation"
          XmlElement eltRotationParam = null;
          if (motionVideoEffectsParams != null)
          {
              // Rotation is the motion filter's fifth parameter (index 4), with 0 as its default
              // value.
              eltRotationParam = GetElt(((XmlElement)motionVideoEffectsParams[4]).GetAttribute("ObjectRef") , new string[] { PrmVideoParam1ID });
              firstRotateKeyframe = GetFirstKeyframe(eltRotationParam, 0);
          }
          
          if (firstRotateKeyframe == -1 && DefaultRotateComparisonDelegate(eltRotationParam))
          {
              // There is no specified the first keyframe and the result is false for checks of default values
              return PanCropExport.Rotate;
          }

          if (firstScaleKeyframe == -1 && firstCropKeyframe == -1 && firstRotateKeyframe == -1)
          {
              // There is no PanCrop effect
              return PanCropExport.ExportNotSet;
          }

          // Ties go to Scale because it is compared with less-or-equal against both others; Crop
          // beats Rotation on a tie for the same reason.
          if (firstScaleKeyframe != -1 && 
               (firstCropKeyframe == -1 || firstScaleKeyframe <= firstCropKeyframe) && 
               (firstRotateKeyframe == -1 || firstScaleKeyframe <= firstRotateKeyframe)
              )
          {
              return PanCropExport.Scale;
          }
          else if (firstCropKeyframe != -1 &&
                  (firstScaleKeyframe == -1 || firstCropKeyframe < firstScaleKeyframe) &&
                  (firstRotateKeyframe == -1 || firstCropKeyframe <= firstRotateKeyframe)
                  )
          {
              return PanCropExport.Crop;
          }
          else if (firstRotateKeyframe != -1 &&
              (firstScaleKeyframe == -1 || firstRotateKeyframe < firstScaleKeyframe) &&
              (firstCropKeyframe == -1 || firstRotateKeyframe < firstCropKeyframe)
              )
          {
              return PanCropExport.Rotate;
          }
          else
              return PanCropExport.ExportNotSet;
      }

      /// <summary>
      /// Euclidean distance between two vertices, used to measure the current pan/crop rectangle's
      /// side lengths.
      /// </summary>
      private float GetLineLength(VideoMotionVertex A, VideoMotionVertex B)
      {
          return (float)Math.Sqrt(Math.Pow(A.X - B.X, 2) + Math.Pow(A.Y - B.Y, 2));
      }

      /// <summary>
      /// Signature shared by the pan/crop setters: the current keyframe value, the previous one
      /// (null when there is none), and the fraction between them at this motion keyframe.
      /// </summary>
      private delegate void PanCropKeyframeSetter(VideoEvent trackEvent, VideoMotionKeyframe keyframe, string eltValue, string eltPrevValue, float intermediateCoeficient);
      /// <summary>
      /// Converts a scale percentage into pan/crop bounds. The value is interpolated from the
      /// previous one when given, and the rectangle becomes the stream size divided by scale/100
      /// while its old center is kept. For example, a 1920x1080 stream at 200 gives a 960x540
      /// rectangle centered where the old one was.
      /// </summary>
      private void ScaleKeyframeSetter(VideoEvent trackEvent, VideoMotionKeyframe keyframe, string scaleValue, string prevScaleValue, float intermediateCoeficient)
      {
          float scale = float.Parse(scaleValue);
          if (prevScaleValue != null)
          {
              float prevScale = float.Parse(prevScaleValue);
              scale = prevScale + (scale - prevScale) * intermediateCoeficient;
          }
                      
          //Set keyframes scale
          float scaleCoef = 1.0f / (scale / 100);
          float width = ((VideoStream)trackEvent.ActiveTake.MediaStream).Width;
          float height = ((VideoStream)trackEvent.ActiveTake.MediaStream).Height;

          // The old center is taken before the bounds are replaced, because the new rectangle is
          // first placed at the origin and then moved back by the difference.
          VideoMotionVertex oldCenterPoint = new VideoMotionVertex((keyframe.TopLeft.X + keyframe.BottomRight.X) / 2,
                                                                  (keyframe.TopLeft.Y + keyframe.BottomRight.Y) / 2);
          keyframe.Bounds = new VideoMotionBounds(0, 0, width * scaleCoef, 0, width * scaleCoef, height * scaleCoef, 0, height * scaleCoef);
          VideoMotionVertex tempCenterPoint = new VideoMotionVertex((keyframe.TopLeft.X + keyframe.BottomRight.X) / 2,
                                                                    (keyframe.TopLeft.Y + keyframe.BottomRight.Y) / 2);
          
          float offsetX = oldCenterPoint.X - tempCenterPoint.X;
          float offsetY = oldCenterPoint.Y - tempCenterPoint.Y;
          
          // Set to the center of the frame
          keyframe.Bounds = new VideoMotionBounds(
                  keyframe.TopLeft.X + offsetX, keyframe.TopLeft.Y + offsetY,
                  keyframe.TopRight.X + offsetX, keyframe.TopRight.Y + offsetY,
                  keyframe.BottomRight.X + offsetX, keyframe.BottomRight.Y + offsetY,
                  keyframe.BottomLeft.X + offsetX, keyframe.BottomLeft.Y + offsetY
                  );
      }
      /// <summary>
      /// Reads a center value "x:y", where 0.5:0.5 means centered, interpolating from the previous
      /// value when one is given. It moves the whole rectangle so its center sits at the frame
      /// center minus (x - 0.5) times the rectangle width, and likewise for y. For example, x 0.75
      /// with a 1920-wide stream and rectangle gives center X 960 - 480 = 480. A value without a
      /// colon leaves the keyframe as it was.
      /// </summary>
      private void CenterKeyFrameSetter(VideoEvent trackEvent, VideoMotionKeyframe keyframe, string strCenterValue, string strPrevCenterValue, float intermediateCoeficient)
      {
          if (strCenterValue != null && strCenterValue.Contains(":"))
          {
              float x_coord = float.Parse((strCenterValue).Split(new char[] { ':' })[0]);
              float y_coord = float.Parse((strCenterValue).Split(new char[] { ':' })[1]);

              if (strPrevCenterValue != null && strPrevCenterValue.Contains(":"))
              {
                  float prevXCoord = float.Parse((strPrevCenterValue).Split(new char[] { ':' })[0]);
                  float prevYCoord = float.Parse((strPrevCenterValue).Split(new char[] { ':' })[1]);

                  x_coord = prevXCoord + (x_coord - prevXCoord) * intermediateCoeficient;
                  y_coord = prevYCoord + (y_coord - prevYCoord) * intermediateCoeficient;
              }

              float centerX = ((VideoStream)trackEvent.ActiveTake.MediaStream).Width/2;
              float centerY = ((VideoStream)trackEvent.ActiveTake.MediaStream).Height/2;
              // Width and height are taken from the rectangle as it stands now, which is why the
              // scale setter must run before this one.
              float width = GetLineLength(keyframe.BottomRight, keyframe.BottomLeft); 
              float height = GetLineLength(keyframe.BottomLeft, keyframe.TopLeft); 
              float horToCenter = centerX - (x_coord - 0.5f) * width;
              float vertToCenter = centerY - (y_coord - 0.5f) * height;

              // Set keyframes center
              VideoMotionVertex oldCenterPoint = new VideoMotionVertex((keyframe.TopLeft.X + keyframe.BottomRight.X) / 2,
                                                                  (keyframe.TopLeft.Y + keyframe.BottomRight.Y) / 2);
              float offsetX = horToCenter - oldCenterPoint.X;
              float offsetY = vertToCenter - oldCenterPoint.Y;

              // Set to the center of the frame
              keyframe.Bounds = new VideoMotionBounds(
               keyframe.TopLeft.X + offsetX, keyframe.TopLeft.Y + offsetY,
                keyframe.TopRight.X + offsetX, keyframe.TopRight.Y + offsetY,
                keyframe.BottomRight.X + offsetX, keyframe.BottomRight.Y + offsetY,
                keyframe.BottomLeft.X + offsetX, keyframe.BottomLeft.Y + offsetY
               );
          }
      }
      
      /// <summary>
      /// Linear interpolation of a crop percentage, prev + (cur - prev) * fraction. For example, 10
      /// to 30 at 0.5 gives 20. Without a previous value the current value is used as is.
      /// </summary>
      private float GetGropValue(string strCropValue, string strPrevCropValue, float intermediateCoeficient)
      {
          float cropLeft = float.Parse(strCropValue);
          if(strPrevCropValue != null)
          {
              float prevC = float.Parse(strPrevCropValue);
              cropLeft = prevC + (cropLeft - prevC) * intermediateCoeficient;
          }

          return cropLeft;
      }
      /// <summary>
      /// Moves only the left edge, to width times crop/100; for example, 25 on a 1920-wide stream
      /// puts it at 480. The other edges keep what earlier setters wrote.
      /// </summary>
      private void CropKeyframeSetterLeft(VideoEvent trackEvent, VideoMotionKeyframe keyframe, string strCropValue, string strPrevCropValue, float intermediateCoeficient)
      {
          float width = ((VideoStream)trackEvent.ActiveTake.MediaStream).Width;
          float height = ((VideoStream)trackEvent.ActiveTake.MediaStream).Height;

          float cropLeft = GetGropValue(strCropValue, strPrevCropValue, intermediateCoeficient);

          VideoMotionBounds bounds = keyframe.Bounds;
          bounds.TopLeft.X = width * (cropLeft / 100);
          bounds.BottomLeft.X = width * (cropLeft / 100);
          keyframe.Bounds = bounds;
      }
      /// <summary>
      /// Moves only the right edge, to width times (1 - crop/100); for example, 25 on 1920 puts it
      /// at 1440.
      /// </summary>
      private void CropKeyframeSetterRight(VideoEvent trackEvent, VideoMotionKeyframe keyframe, string strCropValue, string strPrevCropValue, float intermediateCoeficient)
      {
          float width = ((VideoStream)trackEvent.ActiveTake.MediaStream).Width;
          float height = ((VideoStream)trackEvent.ActiveTake.MediaStream).Height;
          float cropRight = GetGropValue(strCropValue, strPrevCropValue, intermediateCoeficient);
          
          VideoMotionBounds bounds = keyframe.Bounds;
          bounds.TopRight.X = width * (1.0f - cropRight / 100);
          bounds.BottomRight.X = width * (1.0f - cropRight / 100);
          keyframe.Bounds = bounds;
      }
      /// <summary>
      /// Moves only the top edge, to height times crop/100.
      /// </summary>
      private void CropKeyframeSetterTop(VideoEvent trackEvent, VideoMotionKeyframe keyframe, string strCropValue, string strPrevCropValue, float intermediateCoeficient)
      {
          float width = ((VideoStream)trackEvent.ActiveTake.MediaStream).Width;
          float height = ((VideoStream)trackEvent.ActiveTake.MediaStream).Height;
          float cropTop = GetGropValue(strCropValue, strPrevCropValue, intermediateCoeficient);

          VideoMotionBounds bounds = keyframe.Bounds;
          bounds.TopLeft.Y = height * (cropTop / 100);
          bounds.TopRight.Y = height * (cropTop / 100);
          keyframe.Bounds = bounds;
      }
      /// <summary>
      /// Moves only the bottom edge, to height times (1 - crop/100).
      /// </summary>
      private void CropKeyframeSetterBottom(VideoEvent trackEvent, VideoMotionKeyframe keyframe, string strCropValue, string strPrevCropValue, float intermediateCoeficient)
      {
          float width = ((VideoStream)trackEvent.ActiveTake.MediaStream).Width;
          float height = ((VideoStream)trackEvent.ActiveTake.MediaStream).Height;
          float cropBottom = GetGropValue(strCropValue, strPrevCropValue, intermediateCoeficient);

          VideoMotionBounds bounds = keyframe.Bounds;
          bounds.BottomLeft.Y = height * (1.0f - cropBottom / 100);
          bounds.BottomRight.Y = height * (1.0f - cropBottom / 100);
          keyframe.Bounds = bounds;
      }
      /// <summary>
      /// The value is in degrees and becomes -value * pi / 180 radians, so 90 gives -pi/2 and
      /// rotates the keyframe by that angle. When a previous value is given, only (current -
      /// previous) times the fraction is used.
      /// </summary>
      private void RotateKeyframeSetter(VideoEvent trackEvent, VideoMotionKeyframe keyframe, string strRotateValue, string strPrevRotateValue, float intermediateCoeficient)
      {
          double next_rotateVal = double.Parse(strRotateValue);
          if (strPrevRotateValue != null)
          {
              double prevRotateVal = double.Parse(strPrevRotateValue);
              next_rotateVal = (next_rotateVal - prevRotateVal) * intermediateCoeficient;
          }

          double angle = -next_rotateVal/36000*(2 * Math.PI*100);
          keyframe.RotateBy(angle);
      }

      /// <summary>
      /// Works out which single pan/crop kind applies, finds the motion and crop filters in the
      /// chain (the last of each kind wins), and runs the matching import. ExportNotSet leaves the
      /// event's pan/crop untouched.
      /// </summary>
      private void ImportPanCrop(VideoEvent trackEvent, XmlElement eltClipItem)
      {
          XmlElement eltComponentOwner = (XmlElement)eltClipItem.SelectSingleNode("ComponentOwner/Components");
          ValidateElt(eltComponentOwner);
          XmlElement eltCompositeChain = GetElt(eltComponentOwner.GetAttribute("ObjectRef"), new string[] { PrmVideoComponentChainID });
          ValidateElt(eltCompositeChain);

          PanCropExport panCropImportType = GetPanCropImportType(eltCompositeChain);
          
          XmlNodeList panCropComps = eltCompositeChain.SelectNodes("ComponentChain/Components/Component");
          XmlElement motionEffectElt = null;
          XmlElement AECropEffectElt = null;

          // Check existance
          foreach (XmlElement eltComponent in panCropComps)
          {
              XmlElement eltCompChain = GetElt(eltComponent.GetAttribute("ObjectRef"), new string[] { PrmVideoFilterComponentID });
              if (eltCompChain != null)
              {
                  if (eltCompChain["MatchName"] != null && eltCompChain["MatchName"].InnerText == "AE.ADBE AECrop")
                  {
                      AECropEffectElt = eltCompChain;
                  }

                  if (eltCompChain["MatchName"] != null && eltCompChain["MatchName"].InnerText == "AE.ADBE Motion")
                  {
                      motionEffectElt = eltCompChain;
                  }
              }
          }
          
          if (panCropImportType == PanCropExport.Scale)
          {
              ImportPanCropScale(trackEvent, motionEffectElt);
          }
          else if(panCropImportType == PanCropExport.Crop)
          {
              ImportPanCropCrop(trackEvent, AECropEffectElt);
          }
          else if (panCropImportType == PanCropExport.Rotate)
          {
              ImportPanCropRotate(trackEvent, motionEffectElt);
          }
      }

      private void ImportPanCropScale(VideoEvent trackEvent, XmlElement eltMotion)
      {
          // Scale import turns on ScaleToFill and turns off MaintainAspectRatio before any
          // keyframe is written.
          trackEvent.VideoMotion.ScaleToFill = true;
          trackEvent.MaintainAspectRatio = false;

          XmlNodeList motionVideoEffectsParams = eltMotion.SelectNodes("Component/Params/Param");
          if(motionVideoEffectsParams != null)
          { 
              // Center
              XmlElement eltCenter = GetElt(((XmlElement)motionVideoEffectsParams[0]).GetAttribute("ObjectRef"), new string[] { PrmPointParamID });

              // UniformScaleValue
              XmlElement eltUniformScaleParam = GetElt(((XmlElement)motionVideoEffectsParams[1]).GetAttribute("ObjectRef") , new string[] { PrmVideoParam1ID });
              ValidateElt(eltUniformScaleParam);
              ValidateElt(eltCenter);
              // Scale runs before center because the center setter measures the rectangle that the
              // scale setter has just sized.
              ImportPanCropKeyframes(trackEvent, eltUniformScaleParam, ScaleKeyframeSetter);
              ImportPanCropKeyframes(trackEvent, eltCenter, CenterKeyFrameSetter);
          }
      }

      private void ImportPanCropCrop(VideoEvent trackEvent, XmlElement eltMotion)
      {
          // Crop import turns off both ScaleToFill and MaintainAspectRatio.
          trackEvent.VideoMotion.ScaleToFill = false;
          trackEvent.MaintainAspectRatio = false;

          XmlNodeList compChainComps = eltMotion.SelectNodes("Component/Params/Param");
          if (compChainComps != null)
          {              
              // Left
              XmlElement eltCropLeft = GetElt(((XmlElement)compChainComps[0]).GetAttribute("ObjectRef"), new string[] { PrmVideoParam1ID });
              // Right
              XmlElement eltCropRight = GetElt(((XmlElement)compChainComps[1]).GetAttribute("ObjectRef"), new string[] { PrmVideoParam1ID });
              // Top
              XmlElement eltCropTop = GetElt(((XmlElement)compChainComps[2]).GetAttribute("ObjectRef"), new string[] { PrmVideoParam1ID });
              // Bottom
              XmlElement eltCropBottom = GetElt(((XmlElement)compChainComps[3]).GetAttribute("ObjectRef"), new string[] { PrmVideoParam1ID });
             
              ValidateElt(eltCropLeft);
              ValidateElt(eltCropRight);
              ValidateElt(eltCropTop);
              ValidateElt(eltCropBottom);
              
              // Each side setter writes only its own two corners, so the four passes add up to one
              // rectangle.
              ImportPanCropKeyframes(trackEvent, eltCropLeft, CropKeyframeSetterLeft);
              ImportPanCropKeyframes(trackEvent, eltCropTop, CropKeyframeSetterTop);
              ImportPanCropKeyframes(trackEvent, eltCropRight, CropKeyframeSetterRight);
              ImportPanCropKeyframes(trackEvent, eltCropBottom, CropKeyframeSetterBottom);
          }
      }

      private void ImportPanCropRotate(VideoEvent trackEvent, XmlElement eltMotion)
      {
          // Rotation import keeps both ScaleToFill and MaintainAspectRatio on.
          trackEvent.VideoMotion.ScaleToFill = true;
          trackEvent.MaintainAspectRatio = true;

          XmlNodeList motionVideoEffectsParams = eltMotion.SelectNodes("Component/Params/Param");
          if (motionVideoEffectsParams != null)
          {
              // Center
              XmlElement eltCenter = GetElt(((XmlElement)motionVideoEffectsParams[0]).GetAttribute("ObjectRef"), new string[] { PrmPointParamID });
              // Rotation
              XmlElement eltRotationParam = GetElt(((XmlElement)motionVideoEffectsParams[4]).GetAttribute("ObjectRef"), new string[] { PrmVideoParam1ID });

              ValidateElt(eltCenter);
              ValidateElt(eltRotationParam);
              // Center is placed first, then rotation is applied to the moved rectangle.
              ImportPanCropKeyframes(trackEvent, eltCenter, CenterKeyFrameSetter);
              ImportPanCropKeyframes(trackEvent, eltRotationParam, RotateKeyframeSetter);
          }
      }

      /// <summary>
      /// Drives one setter across all of the event's motion keyframes. Keyframes with frame 0 or
      /// above are handled in turn. For each, the motion keyframe index for that frame is found,
      /// keyframes before it are interpolated from the previous key, and keyframes at or after it
      /// get the key's value. Later keys therefore overwrite the tail, and each keyframe ends up
      /// shaped by the keys around it. If no key has frame 0 or above, the earliest value is
      /// applied to every keyframe.
      /// </summary>
      private void ImportPanCropKeyframes(VideoEvent trackEvent, XmlElement elt, PanCropKeyframeSetter setter)
      {
          bool firstKeyframeReceived = false;
          string strKeyFrames = GetKeyFrames(elt);
          // Fallback value per setter: "0" for rotation, "0.5:0.5" for center, and "100" for any
          // other setter.
          string strParamVal = GetParamValue(elt, (setter == RotateKeyframeSetter) ? "0" : (setter == CenterKeyFrameSetter) ? "0.5:0.5" : "100");
          if (strKeyFrames != null && strKeyFrames != "")
          {
              Dictionary<long, string> dict = ParseKeyFrames(strKeyFrames);
              // A key of -1 marks that no previous keyframe has been handled yet.
              KeyValuePair<long, string> prevPair = new KeyValuePair<long, string>(-1, null);
              foreach(KeyValuePair<long, string> pair in dict)
              {
                  if (pair.Key >= 0)
                  {
                      firstKeyframeReceived = true;
                      long endIndex = VegasCommon.GetKeyframeIndex(trackEvent, pair.Key);
                      for(int i = 0; i < trackEvent.VideoMotion.Keyframes.Count; i++)
                      {
                          VideoMotionKeyframe frame = trackEvent.VideoMotion.Keyframes[i];
                          long prevFrameFrameCount = frame.Position.FrameCount;
                          // A keyframe between the previous key and this key gets a fraction from
                          // its position. For example, a previous key at 10, this key at 30 and a
                          // keyframe at 20 give 0.5.
                          if (prevPair.Key >= 0 && prevPair.Key < frame.Position.FrameCount && i < endIndex)
                          {
                              long leftFrameCount = prevPair.Key;
                              long rightFrameCount = pair.Key;
                              float intermediateCoeficient = (float)(frame.Position.FrameCount - leftFrameCount) / (float)(rightFrameCount - leftFrameCount);
                              setter(trackEvent, frame, pair.Value, prevPair.Value, intermediateCoeficient);
                          }
                          else if (i >= endIndex)
                          {
                              // At or after this key's index, the setter gets a fraction of 1, so
                              // the result is this key's value. The previous value is passed only
                              // when the previous key is above frame 0.
                              string prevValue = (prevPair.Key <= 0) ? null : prevPair.Value;
                              setter(trackEvent, frame, pair.Value, prevValue, 1.0f);
                          }
                          else if (prevPair.Key < 0 && i < endIndex)
                          {
                              // Before the first handled key, the left edge is the keyframe's own
                              // position, so the fraction is 0 and there is no previous value. The
                              // setter then uses this key's value unchanged.
                              long leftFrameCount = trackEvent.VideoMotion.Keyframes[i].Position.FrameCount;
                              long rightFrameCount = pair.Key;
                              float intermediateCoeficient = (float)(frame.Position.FrameCount - leftFrameCount) / (float)(rightFrameCount - leftFrameCount);
                              setter(trackEvent, frame, pair.Value, prevPair.Value, intermediateCoeficient);
                          }

                          // If the setter moved the keyframe to another frame, the loop index is
                          // reset to the keyframe that now sits at the old frame, so the walk
                          // continues from the right place.
                          if (prevFrameFrameCount != frame.Position.FrameCount)
                          {
                              for (int j = 0; j < trackEvent.VideoMotion.Keyframes.Count; j++)
                              {
                                  VideoMotionKeyframe checkFrame = trackEvent.VideoMotion.Keyframes[j];
                                  if (checkFrame.Position.FrameCount == prevFrameFrameCount)
                                      i = j;
                              }
                          }
                      }

                      // Prev item image point
                      prevPair = pair;
                  }
              }

              // Reached only when every key had a negative frame; then the earliest value found by
              // GetParamValue is applied flat to every motion keyframe.
              if (!firstKeyframeReceived)
              {
                  foreach (VideoMotionKeyframe frame in trackEvent.VideoMotion.Keyframes)
                  {
                      setter(trackEvent, frame, strParamVal, null, 0);
                  }
              }    
          }
      }

      #endregion
}
}//end of plug-in namespace
