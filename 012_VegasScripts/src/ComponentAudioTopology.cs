using System;
using System.Globalization;
using System.Linq;
using System.Xml;
using CalsaVel.Vegas;

namespace VegasScripts
{
    /// <summary>One exchange-neutral decode selection.  Separate takes remain separate sources; their explicit
    /// channel lists are not interpreted as one combined source's "all channels".</summary>
    public sealed class AudioChannelSelection
    {
        private readonly int[] sourceChannels;

        /// <summary>One-based source/take identity as exposed by FCPXML srcID.</summary>
        public int SourceId { get; private set; }
        /// <summary>One-based source channels for this take only; empty means the native meaning of the attribute is absent.</summary>
        public System.Collections.Generic.IReadOnlyList<int> SourceChannels => sourceChannels;
        public string OutputChannels { get; private set; }
        public bool HasExplicitChannels => sourceChannels.Length != 0;
        /// <summary>True when the selection is the canonical mapping for Mono/Stereo grouping/splitting.</summary>
        public bool IsExactStandardMapping { get; private set; }

        private AudioChannelSelection(int sourceId, System.Collections.Generic.IEnumerable<int> sourceChannels,
            string outputChannels, bool isExactStandardMapping)
        {
            SourceId = Math.Max(1, sourceId);
            this.sourceChannels = (sourceChannels ?? Enumerable.Empty<int>()).ToArray();
            OutputChannels = outputChannels ?? string.Empty;
            IsExactStandardMapping = isExactStandardMapping;
        }

        public static AudioChannelSelection Parse(string srcId, string srcCh, string outCh)
        {
            if (!int.TryParse(srcId, NumberStyles.Integer, CultureInfo.InvariantCulture, out int sourceId) || sourceId < 1)
                sourceId = 1;
            var channels = new System.Collections.Generic.List<int>();
            if (!string.IsNullOrWhiteSpace(srcCh))
            {
                foreach (string raw in srcCh.Split(','))
                {
                    if (int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int channel) && channel > 0)
                        channels.Add(channel);
                }
            }
            return new AudioChannelSelection(sourceId, channels, outCh, isExactStandardMapping: true);
        }

        /// <summary>
        /// Convert a Vegas event/take selection into the exchange selection.
        /// Stereo remappings select fixed source channels; the normal mapping keeps the take's channel range.
        /// Any other remapping keeps the range but is marked as not being a canonical 1:1 mapping.
        /// </summary>
        public static AudioChannelSelection FromVegas(int zeroBasedStreamIndex, int zeroBasedFirstChannel,
            int channelCount, ChannelRemapping remapping)
        {
            int sourceFirst = Math.Max(0, zeroBasedFirstChannel) + 1;
            int sourceCount = Math.Max(1, channelCount);
            bool exact = true;
            int[] mapped;
            switch (remapping)
            {
                case ChannelRemapping.StereoToMonoRight:
                    mapped = new[] { 2 };
                    break;
                case ChannelRemapping.StereoToMonoLeft:
                    mapped = new[] { 1 };
                    break;
                case ChannelRemapping.StereoToStereo:
                    mapped = new[] { 2, 1 };
                    break;
                case ChannelRemapping.All:
                    mapped = Enumerable.Range(sourceFirst, sourceCount).ToArray();
                    break;
                default:
                    mapped = Enumerable.Range(sourceFirst, sourceCount).ToArray();
                    exact = false;
                    break;
            }
            return new AudioChannelSelection(zeroBasedStreamIndex + 1, mapped, string.Empty, exact);
        }

        public string ToSourceChannelAttribute()
        {
            return string.Join(", ", sourceChannels.Select(channel => channel.ToString(CultureInfo.InvariantCulture)));
        }

        public ChannelRemapping GetStereoRemapping()
        {
            if (sourceChannels.Length == 1)
                return sourceChannels[0] == 2 ? ChannelRemapping.StereoToMonoRight : ChannelRemapping.StereoToMonoLeft;
            if (sourceChannels.Length == 2 && sourceChannels[0] == 2 && sourceChannels[1] == 1)
                return ChannelRemapping.StereoToStereo;
            return ChannelRemapping.All;
        }
    }

    public sealed class AudioClipIdentity : IEquatable<AudioClipIdentity>
    {
        public string TimelineInstance { get; private set; }
        public string MediaIdentity { get; private set; }
        public int SourceId { get; private set; }
        public string SourceChannels { get; private set; }
        public string OutputChannels { get; private set; }
        public string Role { get; private set; }
        public string Lane { get; private set; }
        public string Offset { get; private set; }
        public string Duration { get; private set; }

        public AudioClipIdentity(string timelineInstance, string mediaIdentity, AudioChannelSelection channels,
            string role, string lane, string offset, string duration)
        {
            TimelineInstance = timelineInstance ?? string.Empty;
            MediaIdentity = mediaIdentity ?? string.Empty;
            SourceId = channels == null ? 1 : channels.SourceId;
            SourceChannels = channels == null ? string.Empty : channels.ToSourceChannelAttribute();
            OutputChannels = channels == null ? string.Empty : channels.OutputChannels;
            Role = role ?? string.Empty;
            Lane = lane ?? "0";
            Offset = offset ?? "0s";
            Duration = duration ?? "0s";
        }

        public bool Equals(AudioClipIdentity other)
        {
            return other != null &&
                string.Equals(TimelineInstance, other.TimelineInstance, StringComparison.Ordinal) &&
                string.Equals(MediaIdentity, other.MediaIdentity, StringComparison.OrdinalIgnoreCase) &&
                SourceId == other.SourceId &&
                string.Equals(SourceChannels, other.SourceChannels, StringComparison.Ordinal) &&
                string.Equals(OutputChannels, other.OutputChannels, StringComparison.Ordinal) &&
                string.Equals(Role, other.Role, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(Lane, other.Lane, StringComparison.Ordinal) &&
                string.Equals(Offset, other.Offset, StringComparison.Ordinal) &&
                string.Equals(Duration, other.Duration, StringComparison.Ordinal);
        }

        public override bool Equals(object obj) => Equals(obj as AudioClipIdentity);

        public override int GetHashCode()
        {
            int hash = StringComparer.Ordinal.GetHashCode(TimelineInstance);
            hash = unchecked(hash * 397 ^ StringComparer.OrdinalIgnoreCase.GetHashCode(MediaIdentity));
            hash = unchecked(hash * 397 ^ SourceId);
            hash = unchecked(hash * 397 ^ StringComparer.Ordinal.GetHashCode(SourceChannels));
            hash = unchecked(hash * 397 ^ StringComparer.Ordinal.GetHashCode(OutputChannels));
            hash = unchecked(hash * 397 ^ StringComparer.OrdinalIgnoreCase.GetHashCode(Role));
            hash = unchecked(hash * 397 ^ StringComparer.Ordinal.GetHashCode(Lane));
            hash = unchecked(hash * 397 ^ StringComparer.Ordinal.GetHashCode(Offset));
            return unchecked(hash * 397 ^ StringComparer.Ordinal.GetHashCode(Duration));
        }
    }

    public sealed class ResolveAudioComponentGeometry
    {
        public long ParentLocalOffsetFrames { get; private set; }
        public long DurationFrames { get; private set; }
        public long SourceStartFrames { get; private set; }

        private ResolveAudioComponentGeometry(long parentLocalOffsetFrames, long durationFrames, long sourceStartFrames)
        {
            ParentLocalOffsetFrames = parentLocalOffsetFrames;
            DurationFrames = Math.Max(0L, durationFrames);
            SourceStartFrames = sourceStartFrames;
        }

        public static ResolveAudioComponentGeometry Create(long videoTimelineStartFrames, long videoLocalStartFrames,
            long audioTimelineStartFrames, long audioDurationFrames, long audioSourceStartFrames)
        {
            return new ResolveAudioComponentGeometry(
                videoLocalStartFrames + audioTimelineStartFrames - videoTimelineStartFrames,
                audioDurationFrames,
                audioSourceStartFrames);
        }
    }

    /// <summary>Shared VEG/XML rules that avoid Resolve audio mixdown and preserve true channel lists.</summary>
    public static class AudioTopology
    {
        /// <summary>Validation decides whether a *source* imports implicit/all audio.  It does not make the
        /// visible video node a component of itself: the parent remains spec srcEnable="video".</summary>
        public static bool SourceIncludesImplicitAudio(string srcEnable)
        {
            return string.IsNullOrWhiteSpace(srcEnable) ||
                string.Equals(srcEnable, "all", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(srcEnable, "audio", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Only a source that does not already include implicit audio may emit ordinary connected audio
        /// components.</summary>
        public static bool IsExplicitCompanionChannelSource(string parentSrcEnable)
        {
            return !SourceIncludesImplicitAudio(parentSrcEnable);
        }

        /// <summary>
        /// Counts companion child elements that must be placed in addition to the parent component.
        /// Implicit audible-source mixdown and explicit removable audio both use normal connected children, so both
        /// need an independent Resolve audio item for each destination channel.
        /// </summary>
        public static int GetAudioCompanionCount(bool includeImplicitAudio, int connectedAudioCount)
        {
            int normalizedCount = Math.Max(0, connectedAudioCount);
            int implicitCount = includeImplicitAudio ? 1 : 0;
            return implicitCount + normalizedCount;
        }

        /// <summary>
        /// The track index directly after the visual-owning track, where the first companion is inserted.
        /// </summary>
        public static int GetCompanionTrackInsertionIndex(int sourceVideoTrackIndex)
        {
            return checked(sourceVideoTrackIndex + 1);
        }

        /// <summary>
        /// Placement order for companions, from the highest requested child order down to the lowest.
        /// </summary>
        public static int[] GetCompanionTrackCreationOrder(int companionCount)
        {
            int normalizedCount = Math.Max(0, companionCount);
            var order = new int[normalizedCount];
            for (int offset = 0; offset < normalizedCount; offset++)
            {
                order[offset] = normalizedCount - offset - 1;
            }
            return order;
        }

        public static long ResolveCompanionTimelineStartNanos(long parentTimelineStartNanos, long componentRelativeStartNanos)
        {
            return checked(parentTimelineStartNanos + componentRelativeStartNanos);
        }

        public static AudioChannelSelection FromVegas(AudioEvent audioEvent)
        {
            if (audioEvent == null || audioEvent.ActiveTake == null) throw new ArgumentNullException(nameof(audioEvent));
            return AudioChannelSelection.FromVegas(audioEvent.ActiveTake.StreamIndex,
                audioEvent.ActiveTake.FirstAudioChannelIndex, audioEvent.ActiveTake.AudioChannelCount,
                audioEvent.Channels);
        }

        public static AudioChannelSelection FromFcpxml(XmlElement element)
        {
            if (element == null) return AudioChannelSelection.Parse(null, null, null);
            return AudioChannelSelection.Parse(element.GetAttribute("srcID"), element.GetAttribute("srcCh"), element.GetAttribute("outCh"));
        }

        public static bool IsConnectedTimelineItem(XmlElement element)
        {
            if (element == null || !element.HasAttribute("lane")) return false;
            return int.TryParse(element.GetAttribute("lane"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int lane) && lane != 0;
        }

        /// <summary>Resolve's validated XML uses active="0"/false to keep source metadata while omitting the item.</summary>
        public static bool IsComponentActive(XmlElement element)
        {
            if (element == null || !element.HasAttribute("active")) return true;
            string value = element.GetAttribute("active").Trim();
            return value != "0" && !value.Equals("false", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True only for an audio element nested below the currently rebuilt asset-clip/video owner.
        /// A source's default/all audio has no such connected container and remains embedded in the parent.</summary>
        public static bool IsExplicitTimelineAudioForParent(XmlElement audioElement, XmlElement parentTimelineElement)
        {
            if (audioElement == null || parentTimelineElement == null || !IsComponentActive(audioElement)) return false;
            bool isParentTimelineElement = parentTimelineElement.Name == "video" || parentTimelineElement.Name == "asset-clip" ||
                parentTimelineElement.Name == "ref-clip";
            return isParentTimelineElement && IsConnectedDescendant(audioElement, parentTimelineElement);
        }

        public static bool IsConnectedDescendant(XmlElement element, XmlElement root)
        {
            for (XmlElement parent = element; parent != null && parent != root; parent = parent.ParentNode as XmlElement)
            {
                if (IsConnectedTimelineItem(parent)) return true;
            }
            return false;
        }

        public static XmlElement FindSynchronizedClipOwner(XmlElement element)
        {
            for (XmlElement parent = element == null ? null : element.ParentNode as XmlElement;
                 parent != null; parent = parent.ParentNode as XmlElement)
            {
                if (parent.Name == "sync-clip") return parent;
            }
            return null;
        }
    }
}
