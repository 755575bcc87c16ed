/*
 * Holds the facts read from one FCPXML timeline and compares two such readings for a Resolve
 * roundtrip. FcpxmlTimelineAnalysis carries lists of clip, gap, marker and transition records plus
 * sequence-level counts, timing and signatures. FcpxmlRoundtripStabilityComparer.Compare first
 * checks the counts, then sorts clips, transitions and markers into a fixed order and pairs them
 * by index, testing each pair's millisecond timing against a tolerance. Each mismatch is written
 * as a text line into an FcpxmlRoundtripComparison, which is stable only when no lines were added.
 * The comparison reads the analyses and never changes them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.XPath;
using CalsaVel.Vegas;
using VegasScripts.FcpX;

namespace VegasScripts.FcpXImport
{
    /// <summary>
    /// Result of analysing one timeline: the four lists are created empty and filled by callers,
    /// and the scalar properties stay at their defaults until something sets them.
    /// </summary>
    public sealed class FcpxmlTimelineAnalysis
    {
        /// <summary>
        /// Clip records that the comparer sorts and pairs by offset, lane, duration, name and ref.
        /// </summary>
        public List<FcpxmlClipInfo> Clips { get; } = new List<FcpxmlClipInfo>();
        public List<FcpxmlGapInfo> Gaps { get; } = new List<FcpxmlGapInfo>();
        public List<FcpxmlMarkerInfo> Markers { get; } = new List<FcpxmlMarkerInfo>();
        public List<FcpxmlTransitionInfo> Transitions { get; } = new List<FcpxmlTransitionInfo>();

        /// <summary>
        /// Timing values come in pairs, the raw attribute text and a double in milliseconds; the
        /// comparer reads only the millisecond half.
        /// </summary>
        public string Version { get; set; }
        public string SequenceDuration { get; set; }
        public double SequenceDurationMilliseconds { get; set; }
        public string TimecodeStart { get; set; }
        public double TimecodeStartMilliseconds { get; set; }
        public string TimecodeFormat { get; set; }
        public string FormatRef { get; set; }
        public int SequenceCount { get; set; }
        public int FormatCount { get; set; }
        public int AssetCount { get; set; }
        public int EffectCount { get; set; }
        public int MarkerCount { get; set; }
        public int ChapterMarkerCount { get; set; }
        public int TitleCount { get; set; }
        public int CaptionCount { get; set; }
        public int FileBackedAssetMissingMediaRepCount { get; set; }
        public int GeneratedMediaAssetUriCount { get; set; }
        public int GeneratedMediaRepCount { get; set; }
        public int VegasPrivateMetadataCount { get; set; }
        /// <summary>
        /// Compared directly as a count by the comparer, with no per-lane check.
        /// </summary>
        public int TrackLaneCount { get; set; }
        public string FrameDuration { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int NormalizedElementCount { get; set; }
        public int InvalidZeroDurationClipAnchorCount { get; set; }
        public ImportDiagnosticsReport Diagnostics { get; set; }
        public DiagnosticCollector NormalizationDiagnostics { get; set; }
        /// <summary>
        /// The two signature strings are set to "invalid" by FromDiagnostics; other values come
        /// from whoever fills the analysis.
        /// </summary>
        public string StabilitySignature { get; set; }
        public string EditIntentSignature { get; set; }

        public string SourcePath { get; set; }

        /// <summary>
        /// Builds an analysis that carries only a diagnostics report: every list is empty, every
        /// count is zero and both signatures are "invalid", so a caller still gets an object rather
        /// than null when a timeline could not be read.
        /// </summary>
        public static FcpxmlTimelineAnalysis FromDiagnostics(ImportDiagnosticsReport diagnostics)
        {
            return new FcpxmlTimelineAnalysis
            {
                Diagnostics = diagnostics,
                NormalizationDiagnostics = new DiagnosticCollector(),
                StabilitySignature = "invalid",
                EditIntentSignature = "invalid"
            };
        }
    }

    /// <summary>
    /// One clip as read from the timeline; OffsetMilliseconds, DurationMilliseconds, Lane, Name and
    /// Ref decide its sort position in the comparer.
    /// </summary>
    public sealed class FcpxmlClipInfo
    {
        public string ElementName { get; set; }
        public string Name { get; set; }
        public string Note { get; set; }
        public string Ref { get; set; }
        public string Lane { get; set; }
        public string Offset { get; set; }
        public double OffsetMilliseconds { get; set; }
        public string Duration { get; set; }
        public double DurationMilliseconds { get; set; }
        public string Start { get; set; }
        public double StartMilliseconds { get; set; }
        public bool ResourceExists { get; set; }
        public string SourcePath { get; set; }
        public bool IsOfflineMedia { get; set; }
        public bool IsGeneratedMedia { get; set; }
        public string Role { get; set; }
        public string SrcCh { get; set; }
        public bool HasCaption { get; set; }
        public bool HasTimeMap { get; set; }
        public bool HasConstantTimeMap { get; set; }
        public double TimeMapPlaybackRate { get; set; }
        public string TimeMapDiagnostic { get; set; }
        public bool HasAudio { get; set; }
        public bool HasVideo { get; set; }
        public bool IsAudioOnly { get; set; }
    }

    /// <summary>
    /// Compares normalized Resolve FCPXML roundtrip edit intent. Raw XML serialization is not stable
    /// across real Resolve exports, so we compare timing, lanes, assets, transitions and markers.
    /// </summary>
    public sealed class FcpxmlRoundtripStabilityComparer
    {
        /// <summary>
        /// Differences are appended in a fixed order: counts first, then clip, transition and
        /// marker timing, so the Summary text reads the same for the same pair of inputs.
        /// </summary>
        public FcpxmlRoundtripComparison Compare(
            FcpxmlTimelineAnalysis expected,
            FcpxmlTimelineAnalysis actual,
            double toleranceMilliseconds)
        {
            var result = new FcpxmlRoundtripComparison();
            // A null side ends the comparison at once with a single difference, and nothing else
            // is compared.
            if (expected == null)
            {
                result.AddDifference("Expected timeline analysis is null.");
                return result;
            }
            if (actual == null)
            {
                result.AddDifference("Actual timeline analysis is null.");
                return result;
            }

            // A negative tolerance is clamped to 0, so the timing checks then need exact equality.
            var tolerance = Math.Max(0, toleranceMilliseconds);
            // Marker count uses the MarkerCount property, while the per-marker loop below walks
            // the Markers list, so the two can disagree if they were filled differently.
            CompareCount("clip count", expected.Clips.Count, actual.Clips.Count, result);
            CompareCount("track lane count", expected.TrackLaneCount, actual.TrackLaneCount, result);
            CompareCount("asset count", expected.AssetCount, actual.AssetCount, result);
            CompareCount("transition count", expected.Transitions.Count, actual.Transitions.Count, result);
            CompareCount("marker count", expected.MarkerCount, actual.MarkerCount, result);

            // Sorting copies both lists so that pairing does not depend on document order; two
            // clips at the same offset on different lanes are paired by lane string.
            var expectedClips = SortClips(expected.Clips);
            var actualClips = SortClips(actual.Clips);
            // Only the shorter length is walked, so extra items on one side show up only through
            // the count difference above.
            var clipCount = Math.Min(expectedClips.Count, actualClips.Count);
            for (var i = 0; i < clipCount; i++)
            {
                // Index labels use invariant culture so the text does not change with the
                // machine's locale.
                CompareMilliseconds(
                    $"clip[{i.ToString(CultureInfo.InvariantCulture)}] offset",
                    expectedClips[i].OffsetMilliseconds,
                    actualClips[i].OffsetMilliseconds,
                    tolerance,
                    result);
                CompareMilliseconds(
                    $"clip[{i.ToString(CultureInfo.InvariantCulture)}] duration",
                    expectedClips[i].DurationMilliseconds,
                    actualClips[i].DurationMilliseconds,
                    tolerance,
                    result);
            }

            // Transitions get the same treatment as clips, but without a lane key.
            var expectedTransitions = SortTransitions(expected.Transitions);
            var actualTransitions = SortTransitions(actual.Transitions);
            var transitionCount = Math.Min(expectedTransitions.Count, actualTransitions.Count);
            for (var i = 0; i < transitionCount; i++)
            {
                CompareMilliseconds(
                    $"transition[{i.ToString(CultureInfo.InvariantCulture)}] offset",
                    expectedTransitions[i].OffsetMilliseconds,
                    actualTransitions[i].OffsetMilliseconds,
                    tolerance,
                    result);
                CompareMilliseconds(
                    $"transition[{i.ToString(CultureInfo.InvariantCulture)}] duration",
                    expectedTransitions[i].DurationMilliseconds,
                    actualTransitions[i].DurationMilliseconds,
                    tolerance,
                    result);
            }

            // Markers are ordered by start, then duration, then value text.
            var expectedMarkers = SortMarkers(expected.Markers);
            var actualMarkers = SortMarkers(actual.Markers);
            var markerCount = Math.Min(expectedMarkers.Count, actualMarkers.Count);
            for (var i = 0; i < markerCount; i++)
            {
                CompareMilliseconds(
                    $"marker[{i.ToString(CultureInfo.InvariantCulture)}] start",
                    expectedMarkers[i].StartMilliseconds,
                    actualMarkers[i].StartMilliseconds,
                    tolerance,
                    result);
                CompareMilliseconds(
                    $"marker[{i.ToString(CultureInfo.InvariantCulture)}] duration",
                    expectedMarkers[i].DurationMilliseconds,
                    actualMarkers[i].DurationMilliseconds,
                    tolerance,
                    result);
            }

            return result;
        }

        /// <summary>
        /// Returns a new sorted list and leaves the input untouched; ties fall through offset,
        /// lane, duration, name and ref in that order.
        /// </summary>
        private static List<FcpxmlClipInfo> SortClips(IReadOnlyList<FcpxmlClipInfo> clips)
        {
            var sorted = new List<FcpxmlClipInfo>(clips);
            sorted.Sort((left, right) =>
            {
                var comparison = left.OffsetMilliseconds.CompareTo(right.OffsetMilliseconds);
                if (comparison != 0)
                    return comparison;
                // Ordinal string comparison places a null lane before any text, so clips without a
                // lane sort first at a given offset.
                comparison = string.Compare(left.Lane, right.Lane, StringComparison.Ordinal);
                if (comparison != 0)
                    return comparison;
                comparison = left.DurationMilliseconds.CompareTo(right.DurationMilliseconds);
                if (comparison != 0)
                    return comparison;
                comparison = string.Compare(left.Name, right.Name, StringComparison.Ordinal);
                if (comparison != 0)
                    return comparison;
                return string.Compare(left.Ref, right.Ref, StringComparison.Ordinal);
            });
            return sorted;
        }

        /// <summary>
        /// Same ordering as clips, minus the lane key, for pairing transitions by index.
        /// </summary>
        private static List<FcpxmlTransitionInfo> SortTransitions(IReadOnlyList<FcpxmlTransitionInfo> transitions)
        {
            var sorted = new List<FcpxmlTransitionInfo>(transitions);
            sorted.Sort((left, right) =>
            {
                var comparison = left.OffsetMilliseconds.CompareTo(right.OffsetMilliseconds);
                if (comparison != 0)
                    return comparison;
                comparison = left.DurationMilliseconds.CompareTo(right.DurationMilliseconds);
                if (comparison != 0)
                    return comparison;
                comparison = string.Compare(left.Name, right.Name, StringComparison.Ordinal);
                if (comparison != 0)
                    return comparison;
                return string.Compare(left.Ref, right.Ref, StringComparison.Ordinal);
            });
            return sorted;
        }

        /// <summary>
        /// Start time is the primary key here, because markers carry a start rather than an offset.
        /// </summary>
        private static List<FcpxmlMarkerInfo> SortMarkers(IReadOnlyList<FcpxmlMarkerInfo> markers)
        {
            var sorted = new List<FcpxmlMarkerInfo>(markers);
            sorted.Sort((left, right) =>
            {
                var comparison = left.StartMilliseconds.CompareTo(right.StartMilliseconds);
                if (comparison != 0)
                    return comparison;
                comparison = left.DurationMilliseconds.CompareTo(right.DurationMilliseconds);
                if (comparison != 0)
                    return comparison;
                return string.Compare(left.Value, right.Value, StringComparison.Ordinal);
            });
            return sorted;
        }

        /// <summary>
        /// Adds one line when the two counts differ, for example "clip count: expected 4, got 3.".
        /// </summary>
        private static void CompareCount(
            string label,
            int expected,
            int actual,
            FcpxmlRoundtripComparison result)
        {
            if (expected != actual)
            {
                result.AddDifference(
                    $"{label}: expected {expected.ToString(CultureInfo.InvariantCulture)}, got {actual.ToString(CultureInfo.InvariantCulture)}.");
            }
        }

        /// <summary>
        /// Adds a line only when the gap is strictly greater than the tolerance, so a gap equal to
        /// it passes. For example, with expected 1000, actual 1001.5 and tolerance 1, delta 1.5
        /// &gt; 1 gives "expected 1000ms +/- 1ms, got 1001.5ms.".
        /// </summary>
        private static void CompareMilliseconds(
            string label,
            double expected,
            double actual,
            double tolerance,
            FcpxmlRoundtripComparison result)
        {
            var delta = Math.Abs(expected - actual);
            if (delta > tolerance)
            {
                result.AddDifference(
                    $"{label}: expected {FormatMilliseconds(expected)}ms +/- {FormatMilliseconds(tolerance)}ms, got {FormatMilliseconds(actual)}ms.");
            }
        }

        /// <summary>
        /// Prints at most three decimals with a '.' separator, so 41.70833 becomes "41.708" and
        /// 1000.0 becomes "1000".
        /// </summary>
        private static string FormatMilliseconds(double value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Collects difference lines; only the comparer can add them, because AddDifference is
    /// internal.
    /// </summary>
    public sealed class FcpxmlRoundtripComparison
    {
        private readonly List<string> _differences = new List<string>();

        /// <summary>
        /// Stable means that not a single difference line was recorded.
        /// </summary>
        public bool IsStable => _differences.Count == 0;
        /// <summary>
        /// Returns a read-only view over the live list, not a snapshot.
        /// </summary>
        public IReadOnlyList<string> Differences => _differences.AsReadOnly();
        /// <summary>
        /// The Summary joins all differences with the platform newline, or gives a fixed sentence
        /// when there are none.
        /// </summary>
        public string Summary => IsStable
            ? "Resolve roundtrip edit intent is stable."
            : string.Join(Environment.NewLine, _differences.ToArray());

        /// <summary>
        /// Null or empty text is ignored, so it can never make a comparison unstable.
        /// </summary>
        internal void AddDifference(string difference)
        {
            if (!string.IsNullOrEmpty(difference))
                _differences.Add(difference);
        }
    }

    /// <summary>
    /// A gap element's name and timing, both as raw text and as milliseconds.
    /// </summary>
    public sealed class FcpxmlGapInfo
    {
        public string Name { get; set; }
        public string Offset { get; set; }
        public double OffsetMilliseconds { get; set; }
        public string Duration { get; set; }
        public double DurationMilliseconds { get; set; }
    }

    /// <summary>
    /// A marker's start, duration and value; Value is the last tie-breaker when markers are sorted.
    /// </summary>
    public sealed class FcpxmlMarkerInfo
    {
        public string ElementName { get; set; }
        public string Start { get; set; }
        public double StartMilliseconds { get; set; }
        public string Duration { get; set; }
        public double DurationMilliseconds { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// A transition's timing plus flags for video and audio filters and whether its referenced
    /// effect was found.
    /// </summary>
    public sealed class FcpxmlTransitionInfo
    {
        public string Name { get; set; }
        public string Ref { get; set; }
        public string Offset { get; set; }
        public double OffsetMilliseconds { get; set; }
        public string Duration { get; set; }
        public double DurationMilliseconds { get; set; }
        public bool HasFilterVideo { get; set; }
        public bool HasFilterAudio { get; set; }
        public bool ReferencedEffectExists { get; set; }
        public string ReferencedEffectName { get; set; }
    }
}
