/*
 * Writes timeline markers, regions and project summary fields into FCPXML elements. Positions and
 * lengths are frame counts converted by FcpXSequence.GetDuration against the one frame duration
 * fixed at construction, so every time assumes that rate. Version profile flags decide whether
 * regions become chapter markers and whether comments are copied into a note. A region downgraded
 * to a plain marker is reported as a lossy conversion.
 */
using System;
using System.Xml;
using CalsaVel.Vegas;

namespace VegasScripts
{
    public sealed class MetadataMapper
    {
        private readonly FcpxmlVersionProfile _version;
        private readonly ExportDiagnosticsReport _diag;
        /// <summary>
        /// A rational per-frame duration, which is also written directly as the duration of every
        /// plain marker.
        /// </summary>
        private readonly string _frameDuration;

        public MetadataMapper(FcpxmlVersionProfile version, ExportDiagnosticsReport diag, string frameDuration)
        {
            _version = version ?? throw new System.ArgumentNullException("version");
            _diag = diag ?? throw new System.ArgumentNullException("diag");
            _frameDuration = frameDuration ?? throw new System.ArgumentNullException("frameDuration");
        }

        public void ExportMarker(XmlElement eltParent, Marker marker)
        {
            // Null markers are skipped silently. Point markers last one frame and get an explicit
            // empty value when unlabeled.
            if (marker == null) return;
            var eltMarker = XmlHelper.AddChild(eltParent, "marker");
            eltMarker.SetAttribute("start", FcpXSequence.GetDuration(marker.Position.FrameCount, _frameDuration));
            eltMarker.SetAttribute("duration", _frameDuration);
            eltMarker.SetAttribute("completed", "0");
            var value = string.IsNullOrEmpty(marker.Label) ? string.Empty : marker.Label;
            eltMarker.SetAttribute("value", value);
        }

        public void ExportRegion(XmlElement eltParent, Region region)
        {
            if (region == null) return;
            // Both branches write the region's start and length. The fallback marker also carries
            // completed="0", and an unlabeled region gets the value "Region" in either case.
            if (_version.HasChapterMarkers)
            {
                var eltChapter = XmlHelper.AddChild(eltParent, "chapter-marker");
                eltChapter.SetAttribute("start", FcpXSequence.GetDuration(region.Position.FrameCount, _frameDuration));
                eltChapter.SetAttribute("duration", FcpXSequence.GetDuration(region.Length.FrameCount, _frameDuration));
                eltChapter.SetAttribute("value", string.IsNullOrEmpty(region.Label) ? "Region" : region.Label);
            }
            else
            {
                _diag.LossyConversion("Metadata", "Region '" + region.Label + "' exported as <marker> because version " + _version.Version + " does not support <chapter-marker>.", null);
                var eltMarker = XmlHelper.AddChild(eltParent, "marker");
                eltMarker.SetAttribute("start", FcpXSequence.GetDuration(region.Position.FrameCount, _frameDuration));
                eltMarker.SetAttribute("duration", FcpXSequence.GetDuration(region.Length.FrameCount, _frameDuration));
                eltMarker.SetAttribute("completed", "0");
                eltMarker.SetAttribute("value", string.IsNullOrEmpty(region.Label) ? "Region" : region.Label);
            }
        }

        public void ExportProjectMetadata(XmlElement eltProject, Project project)
        {
            if (project == null)
                return;

            var title = project.Summary.Title;
            var artist = project.Summary.Artist;
            var comments = project.Summary.Comments;

            // No metadata element is added when all three summary fields are empty; otherwise only
            // the non-empty fields get entries.
            if (string.IsNullOrEmpty(title) && string.IsNullOrEmpty(artist) && string.IsNullOrEmpty(comments))
                return;

            var eltMeta = XmlHelper.AddChild(eltProject, "metadata");
            if (!string.IsNullOrEmpty(title))
                AppendMetadataEntry(eltMeta, "com.apple.proapps.studio.reel", title);
            if (!string.IsNullOrEmpty(artist))
                AppendMetadataEntry(eltMeta, "com.apple.proapps.studio.director", artist);
            if (!string.IsNullOrEmpty(comments))
                AppendMetadataEntry(eltMeta, "com.apple.proapps.studio.comment", comments);

            // The note is a second copy of the comments. It is placed directly under the project
            // after the metadata element, and only when the version supports note.
            if (_version.HasNoteElement && !string.IsNullOrEmpty(comments))
            {
                var eltNote = XmlHelper.AddChild(eltProject, "note");
                eltNote.InnerText = comments;
            }
        }

        private static void AppendMetadataEntry(XmlElement eltMeta, string key, string value)
        {
            XmlHelper.AddMetadataElement(eltMeta, key, value);
        }
    }
}
