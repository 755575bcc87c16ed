/*
 * Writes crossfade transitions for exported track events into an XML project document, and
 * provides small helpers for building that document. ExportTransitionItem checks an event's
 * fade-in and fade-out. For each fade it gets a transition element and its UID from
 * ExportMediaTransitionItem. It then links that UID from the clip items through HeadTransition or
 * TailTransition children and adds it to the track's TransitionItems list. The helpers share the
 * doc, root and eltRootProjectItem fields and the dictProjectItems lookup, so these must be set
 * before any helper runs.
 */
#region Namespaces

using System;
using System.Runtime.Remoting.Contexts;
using CalsaVel.Vegas;
using System.Windows.Forms;
using CalsaVel.RaldaVo;
using System.IO;
using CalsaVel.Common.Console.Graph;
using System.Xml;
using Microsoft.Win32;
using static VegasUtilities.InterpolationGenerator;
using static System.Net.Mime.MediaTypeNames;
using System.Security.Cryptography;
using CalsaVel.RaldaVo.Coresystems.Support;
using File = System.IO.File;
using VegasUtilities;

#endregion

namespace VegasScripts
{
    public partial class AEExporter : IExporter
    {
        /// <summary>
        /// doc creates new elements, root is the element that MoveEltAtTheEnd reorders, and
        /// eltRootProjectItem is the fallback parent for project items.
        /// </summary>
        private XmlDocument doc;
        private XmlElement root;
        private XmlElement eltRootProjectItem;

        private delegate void PanCropExportDelegate(XmlElement eltClipItem, VideoEvent trackEvent);

        // transitions

        private void ExportTransitionItem(int trackEventIdx, TrackEvents trackEvents, Effect transition, XmlElement track, XmlElement trackItem, string mediaType)
        {
            // Both branches reuse these locals. The alignment stays "0" for a fade-in and is set
            // to the fade length for a fade-out.
            XmlElement transitionItem = null;
            string transitionUID = null;
            string transitionAlignment = "0";
            string transitionMatchName = "";
            long transitionStart = 0;
            long transitionEnd = 0;
            int transitionTrackIndex = 0;

            var trackEvent = trackEvents[trackEventIdx];
            bool hasDissolveAtStart = TrackHasDissolve(trackEventIdx - 1, trackEvents); // true if the event is dissolving in against an event in the preceding track event index
            if (trackEvent.FadeIn.Length.FrameCount > 0) // handle dissolving in
            {
                // Frame counts are scaled by videoFrameRate. Example: an event starting at frame
                // 100 with a 30-frame fade-in gives a start of 100 times the rate and an end of
                // 130 times the rate.
                transitionStart = trackEvent.Start.FrameCount * videoFrameRate;
                transitionEnd = (trackEvent.Start.FrameCount + trackEvent.FadeIn.Length.FrameCount) * videoFrameRate;
                var trackIdx = trackEvent.Track.Index;
                // Returning here also skips the fade-out handling below, so such an event gets no
                // transitions at all.
                if (hasDissolveAtStart && FindTrackItem(trackEventIdx - 1, trackIdx) == null) // skip if the associated track item is missing
                {
                    return;
                }

                if (mediaType == "Video")
                {
                    transitionMatchName = "ADBE Cross Dissolve";
                    transitionTrackIndex = videoTrackIdx;
                    // When this fade-in overlaps the previous event, the given transition effect
                    // is only reported in the log, and the exported transition is still a cross
                    // dissolve.
                    if (hasDissolveAtStart && transition != null)
                    {
                        log(string.Format(ProjectInterchange.Resources.Fcp7Export.Fcp7ExportRes.IgnoreLogEventTransitionEffect,
                            transition.Description, trackEvent.Start, trackEvent.Track.DisplayIndex));
                    }
                }
                else if (mediaType == "Audio")
                {
                    transitionMatchName = "Constant Power";
                    transitionTrackIndex = audioTrackIdx;
                } else throw new Exception("Unkown transition type");
                // This is "true" only when the fade-in dissolves against the previous event, so
                // the transition also refers to a preceding track item.
                string secondTrackItemRef = hasDissolveAtStart ? "true" : "false";
                // ExportMediaTransitionItem must fill transitionItem and transitionUID through the
                // ref parameters, because both are dereferenced right after this call.
                ExportMediaTransitionItem(
                    ref transitionItem
                    , ref transitionUID
                    , transitionStart.ToString()    // start of transition
                    , transitionEnd.ToString()
                    , transitionAlignment           // alignment of transition
                    , "true"
                    , secondTrackItemRef            // second track item ref
                    , mediaType
                    );

                // A shared dissolve links the same UID as the tail transition of the previous item
                // and as the head transition of this one.
                if (hasDissolveAtStart)
                {
                    TrackItemInfo trackItemInfo = FindTrackItem(trackEventIdx - 1, trackIdx);
                    if (trackItemInfo.eltTrackItem != null)
                    {
                        AddChildWithAttribute(
                            (XmlElement)trackItemInfo.eltTrackItem.SelectSingleNode("ClipTrackItem"),
                            "TailTransition",
                            "ObjectRef",
                            transitionUID);
                    }
                }

                AddChildWithAttribute(
                    (XmlElement)trackItem.SelectSingleNode("ClipTrackItem"),
                    "HeadTransition",
                    "ObjectRef",
                    transitionUID);

                XmlHelper.ChildString(
                    (XmlElement)transitionItem.SelectSingleNode("TransitionTrackItem"),
                    "MatchName",
                    transitionMatchName);

                AddItem(
                    (XmlElement)track.SelectSingleNode("./ClipTrack/TransitionItems/TrackItems"),
                    "TrackItem",
                    transitionUID,
                    false);

                // Records the transition index that goes with the chosen media type on the track's
                // TransitionItems element.
                XmlHelper.ChildString(
                    (XmlElement)track.SelectSingleNode("./ClipTrack/TransitionItems"),
                    "Index",
                    transitionTrackIndex.ToString());
            }

            hasDissolveAtStart = TrackHasDissolve(trackEventIdx, trackEvents); // true if the event is dissolving out against an event in the following track event index
            // If the next event dissolves in against this one, that event's own fade-in pass
            // exports the shared transition, so the fade-out is skipped here to avoid a duplicate.
            if (trackEvent.FadeOut.Length.FrameCount > 0 && !hasDissolveAtStart) // handle dissolving out
            {
                transitionStart = (trackEvent.End.FrameCount - trackEvent.FadeOut.Length.FrameCount) * videoFrameRate;
                transitionEnd = trackEvent.End.FrameCount * videoFrameRate;
                // The alignment is the fade length in scaled units. Example: end frame 200 with a
                // 20-frame fade-out gives a start of 180 times the rate, an end of 200 times the
                // rate and an alignment of 20 times the rate.
                transitionAlignment = (transitionEnd - transitionStart).ToString();
                if (mediaType == "Video")
                {
                    transitionMatchName = "ADBE Cross Dissolve";
                    transitionTrackIndex = videoTrackIdx;
                }
                else if (mediaType == "Audio")
                {
                    transitionMatchName = "Constant Power";
                    transitionTrackIndex = audioTrackIdx;
                } else throw new Exception("Unkown transition type");
                // The flags are the reverse of a fade-in: "false" for the head flag and "true" for
                // the second-item reference.
                ExportMediaTransitionItem(
                    ref transitionItem,
                    ref transitionUID,
                    transitionStart.ToString(),
                    transitionEnd.ToString(),
                    transitionAlignment,
                    "false",
                    "true",
                    mediaType);


                AddChildWithAttribute(
                    (XmlElement)trackItem.SelectSingleNode("ClipTrackItem"),
                    "TailTransition",
                    "ObjectRef",
                    transitionUID);

                XmlHelper.ChildString(
                    (XmlElement)transitionItem.SelectSingleNode("TransitionTrackItem"),
                    "MatchName",
                    transitionMatchName);


                // As in the fade-in branch, the UID is registered in the track's TransitionItems
                // list so the track refers to this fade-out transition.
                AddItem(
                    (XmlElement)track.SelectSingleNode("./ClipTrack/TransitionItems/TrackItems"),
                    "TrackItem",
                    transitionUID,
                    false);


                AddItem(
                    (XmlElement)track.SelectSingleNode("./ClipTrack/TransitionItems"),
                    "Index",
                    transitionTrackIndex.ToString(),
                    false);
            }
        }

        #region XmlHelpers

        private void AddChildElem(XmlElement parent, XmlElement child)
        {
            parent.AppendChild(child);
        }

        private XmlElement AddChild(XmlElement parent, string childName)
        {
            return XmlHelper.ChildString(parent, childName, null);
        }

        /// <summary>
        /// Creates the element from doc and inserts it before the first element named refChildName
        /// under parent. If there is no match, the indexer yields null and InsertBefore appends the
        /// new child at the end.
        /// </summary>
        private XmlElement AddChildBefore(XmlElement parent, string newChildName, string refChildName)
        {
            var newChild = doc.CreateElement(newChildName);
            var refChild = (XmlElement)parent.GetElementsByTagName(refChildName)[0];
            parent.InsertBefore(newChild, refChild);
            return newChild;
        }


        /// <summary>
        /// Links clip items to transitions through an ObjectRef attribute that holds the transition
        /// UID.
        /// </summary>
        private XmlElement AddChildWithAttribute(XmlElement parent, string childName, string childAttr, string childAttrValue)
        {
            XmlElement child = AddChild(parent, childName);
            child.SetAttribute(childAttr, childAttrValue);
            return child;
        }

        /// <summary>
        /// Moves an element of root to the last position. elt must be a direct child of root, or
        /// RemoveChild throws.
        /// </summary>
        private void MoveEltAtTheEnd(XmlElement elt)
        {
            root.RemoveChild(elt);
            root.AppendChild(elt);
        }

        /// <summary>
        /// A null path, or one that is not in dictProjectItems, falls back to the root project
        /// item.
        /// </summary>
        private XmlElement FindParentElem(string parentPath)
        {
            XmlElement parent = eltRootProjectItem;
            if (parentPath != null && dictProjectItems.ContainsKey(parentPath))
            {
                parent = dictProjectItems[parentPath];
            }
            return parent;
        }

        /// <summary>
        /// Registers childGuid as an Item in the ProjectItemContainer/Items list of the parent that
        /// FindParentElem resolves.
        /// </summary>
        private void AddRefToParent(string parentPath, string childGuid)
        {
            XmlElement parent = FindParentElem(parentPath);

            AddItem((XmlElement)parent.SelectSingleNode("./ProjectItemContainer/Items"), "Item", childGuid, true);
        }
        #endregion
    }
}
