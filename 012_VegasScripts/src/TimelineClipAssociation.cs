using System;
using System.Globalization;
using System.Xml;

namespace VegasScripts
{
    public static class TimelineClipAssociation
    {
        public const string VegasEventGroupMetadataKey = "vegas.event.groupId";
        public const string NormalizedSyncClipIdentityAttribute = "vegasImport.syncClipIdentity";

        public static string FormatVegasEventGroupId(int projectGroupIndex)
        {
            if (projectGroupIndex < 0) throw new ArgumentOutOfRangeException(nameof(projectGroupIndex));
            return "g" + projectGroupIndex.ToString(CultureInfo.InvariantCulture);
        }

        public static string ReadVegasEventGroupId(XmlElement timelineElement)
        {
            if (timelineElement == null) return null;
            XmlElement metadata = timelineElement["metadata"];
            if (metadata == null) return null;
            foreach (XmlNode child in metadata.ChildNodes)
            {
                var element = child as XmlElement;
                if (element == null || element.Name != "md" ||
                    element.GetAttribute("key") != VegasEventGroupMetadataKey) continue;
                string value = element.GetAttribute("value");
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }
            return null;
        }

        public static bool CanRepresentAsStandardAvClip(int videoMemberCount, int sameSourceAudioMemberCount)
        {
            // Multi-video/cutaway timelines are emitted nested in a sync-clip, where every angle owns its covering
            // sources.  Do not capture companion tracks for those compounds: relative offsets inside each angle as well
            // as the gaps between angles must remain structural container dependencies.
            return videoMemberCount == 1 && sameSourceAudioMemberCount > 0;
        }

        public static string ReadNormalizedSyncClipIdentity(XmlElement timelineElement)
        {
            if (timelineElement == null) return null;
            string value = timelineElement.GetAttribute(NormalizedSyncClipIdentityAttribute);
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
    }
}
