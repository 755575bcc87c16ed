/*
 * Converts pan/crop data from imported XML into VEGAS video event motion. In VegasMode it reads
 * `md` key/value entries from a sequence's metadata, under a per-event key prefix, and applies
 * them in one of two ways: it restores an opaque base64 native state, or it rebuilds keyframes
 * from their corners, time, rotation, center, type and smoothness. In other modes it hands the
 * clip to FcpXmlSpatialInterop. RestoreAllPanCrop visits every video event and uses prefixes built
 * from track and event indexes. RestoreEventPanCrop handles one clip and finds its enclosing
 * sequence to read the metadata.
 */
using System;
using System.Globalization;
using System.Xml;
using CalsaVel.Vegas;
using VegasScripts.FcpX;

namespace VegasScripts.Import.FcpX
{
    /// <summary>
    /// Single public entry point for all XML → VEGAS Pan/Crop conversions.
    /// </summary>
    public sealed class PanCropImporter
    {
        /// <summary>
        /// Its Mode decides between the VegasMode metadata path and the standard FCPXML geometry
        /// path.
        /// </summary>
        private readonly ImportContext _context;
        /// <summary>
        /// Shared report that receives info and warning entries for each restored or degraded
        /// event.
        /// </summary>
        private readonly FcpXImport.ImportDiagnosticsReport _diag;

        public PanCropImporter(ImportContext context, FcpXImport.ImportDiagnosticsReport diag)
        {
            _context = context ?? throw new ArgumentNullException("context");
            _diag = diag ?? throw new ArgumentNullException("diag");
        }

        /// <summary>Restores pan/crop for ALL video events from sequence-level metadata (late-apply path).</summary>
        public void RestoreAllPanCrop(XmlElement eltSequence, Project project)
        {
            // The late-apply path only works in VegasMode and only from sequence-level metadata,
            // so any missing piece makes the whole call a no-op.
            if (eltSequence == null || project == null) return;
            if (_context.Mode != FcpXmlCompatibilityMode.VegasMode) return;
            XmlElement eltMetadata = eltSequence["metadata"];
            if (eltMetadata == null) return;

            // The zero-based indexes form the default prefix, e.g. track 2, event 0 gives
            // "vegas.pancrop.t2e0"; trackIdx counts every track, including skipped non-video ones.
            for (int trackIdx = 0; trackIdx < project.Tracks.Count; trackIdx++)
            {
                Track track = project.Tracks[trackIdx];
                if (track.MediaType != MediaType.Video) continue;
                for (int eventIdx = 0; eventIdx < track.Events.Count; eventIdx++)
                {
                    VideoEvent videoEvent = track.Events[eventIdx] as VideoEvent;
                    if (videoEvent == null) continue;
                    // Events with no matching keys are left untouched, because the restore returns
                    // early when neither nativeState nor keyframeCount is present.
                    TryRestoreEventPanCrop(eltMetadata, videoEvent, project, trackIdx, eventIdx);
                }
            }
        }

        /// <summary>Restores pan/crop for a single video event (per-event path after AppendChild).</summary>
        public void RestoreEventPanCrop(XmlElement clip, VideoEvent videoEvent, Project project, string legacyEventPrefix = null)
        {
            if (clip == null || videoEvent == null) return;

            // Outside VegasMode only standard geometry is imported; a corner-distortion warning is
            // logged only when that import reports no success and the clip has an adjust-corners
            // child.
            if (_context.Mode != FcpXmlCompatibilityMode.VegasMode)
            {
                if (FcpXmlSpatialInterop.Import(clip, videoEvent, project))
                    _diag.Info("pan/crop import", "Applied standard FCPXML conform, crop, and transform geometry.");
                else if (clip["adjust-corners"] != null)
                    _diag.Warning("Pan/Crop",
                        "FCPXML corner distortion is projective and cannot be represented by VEGAS Pan/Crop.",
                        "The clip was imported without the corner distortion.");
                return;
            }

            // Primary: VegasMode per-event metadata.
            string eventPrefix = ReadMd(clip["metadata"], "vegas.pancrop.ref");
            XmlElement sequence = clip;
            while (sequence != null && sequence.Name != "sequence") sequence = sequence.ParentNode as XmlElement;
            if (sequence == null) return;
            if (string.IsNullOrEmpty(eventPrefix))
                eventPrefix = legacyEventPrefix ?? ("vegas.pancrop.t" + videoEvent.Track.Index + "e" + videoEvent.Index);
            XmlElement sequenceMetadata = sequence["metadata"];
            // VegasMode state counts as present if either key exists; otherwise the clip falls
            // back to standard FCPXML geometry below.
            bool hasEventState = !string.IsNullOrEmpty(ReadMd(sequenceMetadata, eventPrefix + ".nativeState")) ||
                                 !string.IsNullOrEmpty(ReadMd(sequenceMetadata, eventPrefix + ".keyframeCount"));
            if (hasEventState)
            {
                TryRestoreEventPanCrop(sequenceMetadata, videoEvent, project, videoEvent.Track.Index, videoEvent.Index, eventPrefix);
                return;
            }

            FcpXmlSpatialInterop.Import(clip, videoEvent, project);
        }

        // ------------------------------------------------------------------
        // Core restore: reads VegasMode metadata and applies to a VEGAS event.
        // ------------------------------------------------------------------

        private void TryRestoreEventPanCrop(XmlElement eltMeta, VideoEvent ve, Project project, int trackIdx, int eventIdx, string eventPrefix = null)
        {
            // Callers that know the prefix pass it in; otherwise it is rebuilt from the indexes in
            // the same "t{track}e{event}" form.
            string prefix = eventPrefix ?? ("vegas.pancrop.t" + trackIdx + "e" + eventIdx);

            string nativeState = ReadMd(eltMeta, prefix + ".nativeState");
            if (!string.IsNullOrEmpty(nativeState))
            {
                // The native blob is accepted only with the exact format tag, and its text length
                // is capped before decoding; either failure throws rather than skipping.
                if (ReadMd(eltMeta, prefix + ".nativeStateFormat") != "vegas-pancrop-v1" || nativeState.Length > 22369624)
                    throw new FormatException("Unsupported or oversized Pan/Crop metadata.");
                // Native state takes precedence, so any keyframe keys under the same prefix are
                // ignored; invalid base64 makes Convert.FromBase64String throw a FormatException.
                ve.VideoMotion.SetNativeState(Convert.FromBase64String(nativeState));
                _diag.Info("pan/crop import", "Restored native Pan/Crop motion and mask state.");
                return;
            }

            string kfCountStr = ReadMd(eltMeta, prefix + ".keyframeCount");
            if (string.IsNullOrEmpty(kfCountStr)) return;

            int kfCount;
            // A non-numeric, zero or negative count silently leaves the event unchanged, while a
            // count above 65536 is treated as malformed and throws.
            if (!int.TryParse(kfCountStr, out kfCount) || kfCount <= 0) return;
            if (kfCount > 65536) throw new FormatException("Too many Pan/Crop keyframes.");

            // Validation pass that parses every keyframe time and all four corners before anything
            // is changed, so malformed data throws while the event's existing motion is still
            // intact.
            for (int i = 0; i < kfCount; i++)
            {
                string pfx = prefix + ".kf" + i;
                ParseTime(ReadMd(eltMeta, pfx + ".time"), project);
                foreach (string corner in new[] { ".tl", ".tr", ".br", ".bl" })
                    ParseVertex(ReadMd(eltMeta, pfx + corner));
            }

            // Flags are true only for the exact string "1"; a missing key reads as false.
            bool scaleToFill   = ReadMdBool(eltMeta, prefix + ".scaleToFill");
            bool maintainAspect = ReadMdBool(eltMeta, prefix + ".maintainAspect");
            ve.VideoMotion.ScaleToFill     = scaleToFill;
            ve.MaintainAspectRatio         = maintainAspect;
            // After clearing, the first restored keyframe reuses index 0 and only moves its
            // position; each later one is created and added.
            ve.VideoMotion.Keyframes.Clear();

            int restored = 0;
            for (int i = 0; i < kfCount; i++)
            {
                string pfx = prefix + ".kf" + i;
                string timeStr    = ReadMd(eltMeta, pfx + ".time");
                string tlStr      = ReadMd(eltMeta, pfx + ".tl");
                string trStr      = ReadMd(eltMeta, pfx + ".tr");
                string brStr      = ReadMd(eltMeta, pfx + ".br");
                string blStr      = ReadMd(eltMeta, pfx + ".bl");
                string rotStr     = ReadMd(eltMeta, pfx + ".rotation");

                if (string.IsNullOrEmpty(tlStr)) continue;

                Timecode pos  = ParseTime(timeStr, project);
                VideoMotionVertex tl = ParseVertex(tlStr);
                VideoMotionVertex tr = ParseVertex(trStr);
                VideoMotionVertex br = ParseVertex(brStr);
                VideoMotionVertex bl = ParseVertex(blStr);
                double rot = 0;
                // If the rotation is missing or unparsable, TryParse leaves rot at 0, so the
                // keyframe is restored unrotated.
                double.TryParse(rotStr, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out rot);

                VideoMotionKeyframe kf;
                if (restored == 0)
                {
                    kf = ve.VideoMotion.Keyframes[0];
                    kf.Position = pos;
                }
                else
                {
                    kf = new VideoMotionKeyframe(project, pos);
                    ve.VideoMotion.Keyframes.Add(kf);
                }

                // Bounds are stored with the rotation removed, and the rotation is set separately;
                // the stored corners are rotated back by rot around their centroid.
                kf.Bounds   = CreateUnrotatedBounds(tl, tr, br, bl, rot);
                kf.Rotation = rot;

                string centerStr = ReadMd(eltMeta, pfx + ".center");
                if (!string.IsNullOrEmpty(centerStr))
                    kf.Center = ParseVertex(centerStr);

                VideoKeyframeType kfType;
                // Enum.TryParse is case-sensitive here and returns false for a null string, so a
                // missing or unknown type keeps the keyframe's current type.
                if (Enum.TryParse(ReadMd(eltMeta, pfx + ".type"), out kfType))
                    kf.Type = kfType;

                float smooth;
                if (float.TryParse(ReadMd(eltMeta, pfx + ".smoothness"), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out smooth))
                    kf.Smoothness = smooth;

                restored++;
            }

            // The message numbers are one-based: trackIdx 0 and eventIdx 3 read as "track 1, event
            // 4".
            if (restored > 0)
                _diag.Info("pan/crop import", "Pan/Crop VideoMotion restored for track " + (trackIdx+1) + ", event " + (eventIdx+1) + " (" + restored + " keyframe(s) from VegasMode metadata).");
        }

        // ------------------------------------------------------------------
        // Public helpers
        // ------------------------------------------------------------------

        public static VideoMotionBounds CreateUnrotatedBounds(
            VideoMotionVertex tl, VideoMotionVertex tr,
            VideoMotionVertex br, VideoMotionVertex bl, double rotation)
        {
            // The centroid is the mean of the four corners, e.g. (0,0),(2,0),(2,2),(0,2) give
            // (1,1).
            double cx = ((double)tl.X + tr.X + br.X + bl.X) / 4.0;
            double cy = ((double)tl.Y + tr.Y + br.Y + bl.Y) / 4.0;
            double c  = Math.Cos(rotation);
            double s  = Math.Sin(rotation);
            // Rotates each corner by minus the rotation (in radians) around the centroid; with
            // rotation π/2 and centroid (1,1), (2,0) maps to (0,0).
            Func<VideoMotionVertex, VideoMotionVertex> inv = v => new VideoMotionVertex(
                (float)(cx + (v.X - cx) * c + (v.Y - cy) * s),
                (float)(cy - (v.X - cx) * s + (v.Y - cy) * c));
            return new VideoMotionBounds(inv(tl), inv(tr), inv(br), inv(bl));
        }

        /// <summary>
        /// Returns an existing keyframe only when its Nanos equal the position's exactly; otherwise
        /// it adds a new keyframe at that position.
        /// </summary>
        public static VideoMotionKeyframe GetOrAddKeyframe(VideoEvent videoEvent, Project project, Timecode position)
        {
            foreach (VideoMotionKeyframe k in videoEvent.VideoMotion.Keyframes)
                if (k.Position.Nanos == position.Nanos) return k;
            VideoMotionKeyframe kf = new VideoMotionKeyframe(project, position);
            videoEvent.VideoMotion.Keyframes.Add(kf);
            return kf;
        }

        // ------------------------------------------------------------------
        // Parsing primitives
        // ------------------------------------------------------------------

        private static string ReadMd(XmlElement parent, string key)
        {
            // Scans direct children only, and the first `md` whose key matches wins; a matching
            // element with no value attribute yields the empty string, while a missing parent or
            // key yields null.
            if (parent == null) return null;
            foreach (XmlNode node in parent.ChildNodes)
            {
                XmlElement el = node as XmlElement;
                if (el != null && el.Name == "md" && el.GetAttribute("key") == key)
                    return el.GetAttribute("value");
            }
            return null;
        }

        private static bool ReadMdBool(XmlElement parent, string key)
        {
            string v = ReadMd(parent, key);
            return v == "1";
        }

        /// <summary>
        /// A negative result from the duration parser is treated as an invalid time and throws
        /// instead of placing the keyframe.
        /// </summary>
        private static Timecode ParseTime(string expr, Project project)
        {
            long nanos = FcpXCommon.ParsePreciseDurationNanos(expr);
            if (nanos < 0) throw new FormatException("Invalid Pan/Crop keyframe time.");
            return ProjectTimecode.FromNanos(project, nanos);
        }

        private static VideoMotionVertex ParseVertex(string s)
        {
            // Expects "x y" separated by spaces in invariant culture, e.g. "0.5 -1.25"; extra
            // spaces are dropped, but any other count of parts, an unparsable number, NaN or
            // infinity throws.
            string[] p = (s ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            float x, y;
            if (p.Length != 2 || !float.TryParse(p[0], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out x) ||
                !float.TryParse(p[1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out y) ||
                float.IsNaN(x) ||
                float.IsInfinity(x) ||
                float.IsNaN(y) ||
                float.IsInfinity(y))
                throw new FormatException("Invalid Pan/Crop vertex.");
            return new VideoMotionVertex(x, y);
        }
    }
}
