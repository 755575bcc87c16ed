/*
 * Reports each distinct feature-usage value to Vegas.COM.VATrack at most once, under a fixed
 * category and action, until ClearTrackedEvents empties the record of what was sent. The named
 * Track methods only pass fixed values into Track. The record is static, so it is shared by every
 * caller in the process.
 */
using System.Collections.Generic;

namespace CalsaVel.Vegas.Ai.TextBasedEditing
{
    public static class Analytics
    {
        private const string Category = "Feature";

        private const string Action = "TextBasedEditing";

        /// <summary>
        /// Holds each value already reported. Track checks it first, so repeated calls with the
        /// same value reach VATrack once.
        /// </summary>
        private static readonly List<string> TrackedEvents = new();

        public static void Track(string value)
        {
            // Null or empty values are neither reported nor recorded.
            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            // The value is recorded only after VATrack returns, so if VATrack throws, a later call
            // tries again.
            if (!TrackedEvents.Contains(value))
            {
                Vegas.COM.VATrack(Category, Action, value, "");
                TrackedEvents.Add(value);
            }
        }

        public static void TrackAnalyze()
        {
            Track("Analyze");
        }

        public static void TrackEditing()
        {
            Track("Editing");
        }

        public static void TrackSubtitleExport()
        {
            Track("SubtitleExport");
        }

        public static void TrackSubtitleGeneration()
        {
            Track("SubtitleGeneration");
        }

        public static void ClearTrackedEvents()
        {
            TrackedEvents.Clear();
        }
    }
}
