/*
 * Reads marker and chapter-marker elements anywhere below a given element and adds them to a Vegas
 * project. Plain markers become Marker objects and chapter markers become Region objects. Each
 * start is first parsed from FCPXML rational seconds, then shifted into timeline time through
 * every enclosing element's offset and start. Entries with unparseable timing are skipped with a
 * warning.
 */
using System;
using System.Globalization;
using System.Xml;
using CalsaVel.Vegas;

namespace VegasScripts.FcpXImport
{
    /// <summary>
    /// Reads marker and chapter-marker metadata from an &lt;sequence&gt; (or &lt;spine&gt;) element and
    /// applies it to a Vegas Project.
    /// </summary>
    public sealed class MetadataReader
    {
        private readonly Project _project;
        private readonly ImportDiagnosticsReport _diag;

        public MetadataReader(Project project, ImportDiagnosticsReport diag)
        {
            _project = project ?? throw new ArgumentNullException(nameof(project));
            _diag = diag ?? throw new ArgumentNullException(nameof(diag));
        }

        /// <summary>
        /// GetElementsByTagName finds every descendant "marker", not just direct children, so
        /// markers nested inside clips are picked up.
        /// </summary>
        public void ImportMarkers(XmlElement eltParent)
        {
            if (eltParent == null) return;
            foreach (XmlElement eltMarker in eltParent.GetElementsByTagName("marker"))
            {
                ImportMarker(eltMarker);
            }
        }

        public void ImportChapterMarkers(XmlElement eltParent)
        {
            if (eltParent == null) return;
            foreach (XmlElement eltChapter in eltParent.GetElementsByTagName("chapter-marker"))
            {
                ImportChapterMarker(eltChapter);
            }
        }

        private void ImportMarker(XmlElement elt)
        {
            var start = elt.GetAttribute("start");
            var value = elt.GetAttribute("value");

            var startTC = ParseTime(start);
            // ParseTime gives -1 frames for text it cannot read, so a negative frame count marks a
            // bad start.
            if (startTC.FrameCount < 0)
            {
                _diag.Warning("Marker", "Marker has invalid start time; skipped.");
                return;
            }
            startTC = ToTimeline(elt, startTC);

            // A missing or empty value falls back to the label "Marker".
            var label = string.IsNullOrEmpty(value) ? "Marker" : value;
            var marker = new Marker(startTC, label);
            _project.Markers.Add(marker);
            _diag.Info("Marker", "Imported marker at " + startTC + ": " + label);
        }

        private void ImportChapterMarker(XmlElement elt)
        {
            var start = elt.GetAttribute("start");
            var duration = elt.GetAttribute("duration");
            var value = elt.GetAttribute("value");

            var startTC = ParseTime(start);
            var durTC = ParseTime(duration);
            // A chapter needs a readable start and a strictly positive duration; "0s" or an empty
            // duration parses to zero frames and is skipped.
            if (startTC.FrameCount < 0 || durTC.FrameCount <= 0)
            {
                _diag.Warning("ChapterMarker", "Chapter marker has invalid timing; skipped.");
                return;
            }
            // Only the start is mapped to the timeline; the duration is used as parsed.
            startTC = ToTimeline(elt, startTC);

            var label = string.IsNullOrEmpty(value) ? "Chapter" : value;
            var region = new Region(startTC, durTC, label);
            _project.Regions.Add(region);
            _diag.Info("Region", "Imported region at " + startTC + " length " + durTC + ": " + label);
        }

        // A marker's start is in its clip's own (source) time: each enclosing element maps it by its offset less its start.
        private Timecode ToTimeline(XmlElement elt, Timecode startTC)
        {
            // Example: a marker at start 5s inside a clip with offset 10s and start 3s lands at 5
            // + 10 - 3 = 12s. Ancestors that lack these attributes parse to zero and leave the
            // time unchanged.
            for (var parent = elt.ParentNode as XmlElement; parent != null; parent = parent.ParentNode as XmlElement)
                startTC = startTC + ParseTime(parent.GetAttribute("offset")) - ParseTime(parent.GetAttribute("start"));
            return startTC;
        }

        /// <summary>
        /// Turns FCPXML time text into a project Timecode: either "num/dens" rational seconds or
        /// plain decimal seconds ending in 's'.
        /// </summary>
        private Timecode ParseTime(string expr)
        {
            // A missing attribute reads as zero, which lets ToTimeline walk through elements that
            // have no offset or start.
            if (string.IsNullOrEmpty(expr))
                return ProjectTimecode.FromFrames(_project, 0);

            if (expr == "0s")
                return ProjectTimecode.FromFrames(_project, 0);

            if (expr.EndsWith("s"))
            {
                var numStr = expr.Substring(0, expr.Length - 1);
                var parts = numStr.Split('/');
                if (parts.Length == 2 &&
                    long.TryParse(parts[0], out var num) &&
                    long.TryParse(parts[1], out var den) &&
                    den > 0)
                {
                    // Example: "3003/30000s" becomes 0.1001 seconds before conversion against the
                    // project.
                    double seconds = (double)num / den;
                    return ProjectTimecode.FromSeconds(_project, seconds);
                }
                // A value without a slash, such as "2s" or "1.5s", is read as decimal seconds in
                // invariant culture.
                if (parts.Length == 1 &&
                    double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var wholeSeconds))
                {
                    return ProjectTimecode.FromSeconds(_project, wholeSeconds);
                }
            }

            // Anything else, including a zero denominator or a missing 's', yields -1 frames,
            // which callers test for.
            return ProjectTimecode.FromFrames(_project, -1);
        }
    }
}
