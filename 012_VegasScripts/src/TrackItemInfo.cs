/*
 * TrackItemInfo holds a clip index, a track index and a start point, plus an ID and two XML
 * elements that the constructor leaves null. GroupInfo pairs a group ID with its first
 * TrackItemInfo.
 */
using System;
using System.Xml;

namespace VegasScripts
{
    public class TrackItemInfo
    {
        public int clipIdx;
        public int trackIdx;
        public Int64 start;
        public string trackItemID;
        public XmlElement eltTrackItem;
        public XmlElement eltComponentChain;
        /// <summary>
        /// Only the indices and start are set here, so trackItemID, eltTrackItem and
        /// eltComponentChain stay null until assigned.
        /// </summary>
        public TrackItemInfo(int clipIdx, int trackIdx, Int64 startPoint)
        {
            this.clipIdx = clipIdx;
            this.trackIdx = trackIdx;
            this.start = startPoint;
        }
    }

    public class GroupInfo
    {
        public string groupID;
        public TrackItemInfo firstItem;
        public GroupInfo(string groupID, TrackItemInfo firstItem)
        {
            this.groupID = groupID;
            this.firstItem = firstItem;
        }
    }
}
