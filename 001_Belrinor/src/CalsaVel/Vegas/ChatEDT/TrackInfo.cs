/*
 * Describes the five named assistant tracks and remembers where each was last found on the
 * timeline. TrackInfoManager holds one static table indexed by the TrackType enum value. Every
 * manager instance therefore reads and writes the same TimelineIndex values.
 */
using log4net.Repository.Hierarchy;
using System;

namespace CalsaVel.Vegas.ChatEDT
{

    public class TrackInfo
    {
        public string Name { get; }
        public bool IsVideo { get; }
        public bool IsAudio { get; }
        public int TimelineIndex { get; set; }  // Index in Vegas Timeline tracks or -1 if not present

        public TrackInfo(string name, bool isVideo)
        {
            Name = name;
            IsVideo = isVideo;
            // IsAudio is always the opposite of IsVideo, so each entry is exactly one of the two
            // kinds.
            IsAudio = !isVideo;
            TimelineIndex = -1;
        }
    }

    public class TrackInfoManager
    {
        private static readonly TrackInfo[] TrackTypes = new TrackInfo[]
        {
            new TrackInfo("AI Assistant - Titles", true),  // Index order from TrackType
            new TrackInfo("AI Assistant - TTS", false),
            new TrackInfo("AI Assistant - Stock Video", true),
            new TrackInfo("AI Assistant - Audio for Stock Video", false),
            new TrackInfo("AI Assistant - Stock Audio", false),
        };

        public TrackInfo this[TrackType trackTypeEnum]
        {
            // The enum value is used directly as an array index, so its order must match the
            // table; any value outside 0 to 4 throws IndexOutOfRangeException.
            get { return TrackTypes[(int)trackTypeEnum]; }
        }

        public bool AnyTrackPresentOnTimeline()
        {
            // Only cached indexes are checked, so this reports what the last scan recorded, not
            // the live project.
            for (int trackTypeIndex = 0; trackTypeIndex < TrackTypes.Length; trackTypeIndex++)
            {
                if (TrackTypes[trackTypeIndex].TimelineIndex != -1)
                {
                    return true;
                }
            }
            return false;
        }

    }
}
