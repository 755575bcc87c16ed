/*
 * Converts a Vegas video event's Pan/Crop keyframes to and from the adjust-conform,
 * adjust-transform and adjust-crop elements of an FCPXML clip, leaving the spatial maths to
 * FcpXmlSpatialGeometry. Export validates the event, turns each keyframe into an FcpXmlTransform
 * through TryBuildTransforms, then WriteTransform writes the first value as static attributes and,
 * for two or more keys, one animated param per property. Import reads every transform and crop
 * channel into time-sorted string values, merges their keyframe times, samples each channel at
 * each time with easing, and rebuilds the event's keyframes from the resulting bounds. Times are
 * nanoseconds: export adds the clip start, and import subtracts it unless the legacy heuristic
 * says the times are already event-relative.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using CalsaVel.Vegas;

namespace VegasScripts.FcpX
{
    public static class FcpXmlSpatialInterop
    {
        /// <summary>
        /// Every number is formatted and parsed with this culture, so the decimal separator is '.'
        /// whatever the machine's locale is.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Same as the overload below, but the failure reason is discarded.
        /// </summary>
        public static bool Export(XmlElement clip, VideoEvent videoEvent, Project project, Func<long, string> formatTime)
        {
            string ignored;
            return Export(clip, videoEvent, project, formatTime, out ignored);
        }

        /// <summary>
        /// Fails with a reason on missing arguments, or when any keyframe cannot be expressed as a
        /// shear-free transform; in those cases the clip is not touched.
        /// </summary>
        public static bool Export(XmlElement clip, VideoEvent videoEvent, Project project, Func<long, string> formatTime, out string failureReason)
        {
            failureReason = null;
            if (clip == null)
            {
                failureReason = "The destination clip element is missing.";
                return false;
            }
            if (formatTime == null)
            {
                failureReason = "The FCPXML time formatter is missing.";
                return false;
            }

            List<FcpXmlTransform> values;
            List<VideoMotionKeyframe> keys;
            if (!TryBuildTransforms(videoEvent, project, out values, out keys, out failureReason))
                return false;

            // Identity holds only if every keyframe has zero position, rotation and anchor and
            // unit scale, within the 1e-8 tolerance of Near.
            bool identity = true;
            foreach (var v in values)
                identity &= Near(v.PositionX, 0) && Near(v.PositionY, 0) && Near(v.ScaleX, 1) && Near(v.ScaleY, 1) && Near(v.Rotation, 0) && Near(v.AnchorX, 0) && Near(v.AnchorY, 0);
            // An all-identity motion leaves a bare clip unchanged, but an existing conform or
            // transform element is still rewritten so that stale values do not survive.
            if (identity && clip["adjust-conform"] == null && clip["adjust-transform"] == null)
                return true;

            // Conform goes before adjust-transform and transform before adjust-blend; when neither
            // sibling exists, both are appended in that order, so conform still comes first.
            var conform = clip["adjust-conform"] ?? InsertAdjustment(clip, "adjust-conform", "adjust-transform");
            // "fit" matches the conform type passed to DecomposeForFcpxml, so the written values
            // are read in the same space they were computed in.
            conform.SetAttribute("type", "fit");
            var transform = clip["adjust-transform"] ?? InsertAdjustment(clip, "adjust-transform", "adjust-blend");
            // Key positions are event-relative, so the clip start is added: with a start of 3600
            // s, a key at 2 s is written at 3602 s.
            long clipStart = GetClipStartNanos(clip);
            var times = new List<long>();
            var types = new List<string>();
            foreach (var key in keys)
            {
                times.Add(ToFcpXmlLocalTime(clipStart, key.Position.Nanos));
                // The enum name, for example "Smooth", is what MapInterpolation later turns into
                // interp and curve attributes.
                types.Add(key.Type.ToString());
            }
            WriteTransform(transform, values, times, types, formatTime);
            return true;
        }

        /// <summary>
        /// Runs the same validation and decomposition as Export without writing any XML, so a
        /// caller can test a clip before changing it.
        /// </summary>
        public static bool CanExport(VideoEvent videoEvent, Project project)
        {
            List<FcpXmlTransform> values;
            List<VideoMotionKeyframe> keys;
            string ignored;
            return TryBuildTransforms(videoEvent, project, out values, out keys, out ignored);
        }

        /// <summary>
        /// Fills values and keys as parallel, index-aligned lists, one entry per Pan/Crop keyframe,
        /// and stops at the first failure, so on false the lists may be partly filled.
        /// </summary>
        private static bool TryBuildTransforms(VideoEvent videoEvent, Project project,
            out List<FcpXmlTransform> values, out List<VideoMotionKeyframe> keys, out string failureReason)
        {
            values = new List<FcpXmlTransform>();
            keys = new List<VideoMotionKeyframe>();
            failureReason = null;
            if (videoEvent == null) { failureReason = "The video event is missing."; return false; }
            if (project == null) { failureReason = "The owning project is missing."; return false; }
            if (videoEvent.ActiveTake == null) { failureReason = "The video event has no active take."; return false; }
            var source = videoEvent.ActiveTake.MediaStream as VideoStream;
            if (source == null) { failureReason = "The active take does not expose a video stream."; return false; }
            if (source.Width <= 0 || source.Height <= 0) { failureReason = "The source video dimensions are invalid."; return false; }
            if (videoEvent.VideoMotion.Keyframes.Count == 0) { failureReason = "The event exposes no Pan/Crop keyframes."; return false; }
            // A non-positive pixel aspect ratio is treated as square, 1.
            double sourcePar = source.PixelAspectRatio > 0 ? source.PixelAspectRatio : 1;
            double projectPar = project.Video.PixelAspectRatio > 0 ? project.Video.PixelAspectRatio : 1;
            // FCPXML's conform fit size uses PAR-adjusted frame height, so display-width
            // proportions and display-height Y proportions coincide with that space.
            double projectWidth = project.Video.Width * projectPar;
            double projectHeight = project.Video.Height;
            // The rotation flag is computed once over all keyframes, so every key is decomposed
            // with the same flag, even a key that has no rotation of its own.
            bool rotation = false;
            foreach (VideoMotionKeyframe k in videoEvent.VideoMotion.Keyframes)
                if (Math.Abs(k.Rotation) > 1e-8) { rotation = true; break; }

            foreach (VideoMotionKeyframe key in videoEvent.VideoMotion.Keyframes)
            {
                // Only InvalidOperationException from the geometry code becomes a failure reason;
                // any other exception propagates to the caller.
                try
                {
                    // Preserving non-rectangular Vegas V1-V4 affine overshoot requires source crop
                    // and object distortion; conform-scale/positivity would clamp it into a different shape.
                    bool allowObjectDistortion = videoEvent.VideoMotion.ScaleToFill && !videoEvent.MaintainAspectRatio;
                    var matrix = FcpXmlSpatialGeometry.FromVegasBounds(P(key.TopLeft), P(key.TopRight),
                        P(key.BottomRight), P(key.BottomLeft), source.Width, source.Height,
                        sourcePar, projectWidth, projectHeight, allowObjectDistortion);
                    var t = FcpXmlSpatialGeometry.DecomposeForFcpxml(matrix, P(key.Center),
                        source.Width, source.Height, sourcePar, projectWidth, projectHeight,
                        "fit", rotation);
                    // One sheared keyframe rejects the whole event, because adjust-transform has
                    // no shear term.
                    if (t.HasShear)
                    {
                        failureReason = "The Pan/Crop viewport requires shear, which adjust-transform cannot represent.";
                        return false;
                    }
                    values.Add(t);
                    keys.Add(key);
                }
                catch (InvalidOperationException ex)
                {
                    failureReason = ex.Message;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Throws when the counts differ or are zero. Every existing param child is removed,
        /// including params other than the four written here, so the element holds only the new
        /// animation.
        /// </summary>
        public static void WriteTransform(XmlElement transform, IList<FcpXmlTransform> values,
            IList<long> times, IList<string> vegasTypes, Func<long, string> formatTime)
        {
            if (transform == null || values == null || values.Count == 0 || times == null || vegasTypes == null ||
                times.Count != values.Count || vegasTypes.Count != values.Count)
                throw new ArgumentException("Transform values, times, and interpolation types must have equal nonzero counts.");
            SetTransformAttributes(transform, values[0]);
            RemoveParams(transform);
            // A single keyframe is fully described by the static attributes already set.
            if (values.Count <= 1) return;
            AddAnimatedParam(transform, "position", values, times, vegasTypes, formatTime,
                v => Pair(v.PositionX, v.PositionY));
            AddAnimatedParam(transform, "scale", values, times, vegasTypes, formatTime,
                v => Pair(v.ScaleX, v.ScaleY));
            AddAnimatedParam(transform, "rotation", values, times, vegasTypes, formatTime,
                v => Number(v.Rotation));
            AddAnimatedParam(transform, "anchor", values, times, vegasTypes, formatTime,
                v => Pair(v.AnchorX, v.AnchorY));
        }

        /// <summary>
        /// Returns false without changing the event when there is nothing to read or the clip uses
        /// corner pinning; otherwise it replaces all of the event's Pan/Crop keyframes.
        /// </summary>
        public static bool Import(XmlElement clip, VideoEvent videoEvent, Project project)
        {
            if (clip == null || videoEvent == null || project == null || videoEvent.ActiveTake == null) return false;
            var source = videoEvent.ActiveTake.MediaStream as VideoStream;
            if (source == null || source.Width <= 0 || source.Height <= 0) return false;
            var t = clip["adjust-transform"];
            var crop = clip["adjust-crop"];
            var corners = clip["adjust-corners"];
            var conform = clip["adjust-conform"];
            if (t == null && crop == null && corners == null && conform == null) return false;
            // An adjustment with enabled="0" is treated as absent and falls back to identity
            // values.
            if (t != null && t.GetAttribute("enabled") == "0") t = null;
            if (crop != null && crop.GetAttribute("enabled") == "0") crop = null;
            // Any adjust-corners element aborts the import unless it is explicitly disabled, even
            // one with no enabled attribute; this happens before any keyframe is modified.
            if (corners != null && corners.GetAttribute("enabled") != "0") return false;
            // A missing conform element or an empty type attribute both fall back to "fit".
            string conformType = conform == null ? "fit" : conform.GetAttribute("type");
            if (string.IsNullOrEmpty(conformType)) conformType = "fit";
            double sourcePar = source.PixelAspectRatio > 0 ? source.PixelAspectRatio : 1;
            double projectPar = project.Video.PixelAspectRatio > 0 ? project.Video.PixelAspectRatio : 1;
            // FCPXML's conform fit size uses PAR-adjusted frame height, so display-width
            // proportions and display-height Y proportions coincide with that space.
            double projectWidth = project.Video.Width * projectPar;
            double projectHeight = project.Video.Height;
            long clipStart = GetClipStartNanos(clip);
            long clipDuration = GetClipDurationNanos(clip);
            // Both dictionaries map a channel name to its time-sorted values; an absent element
            // gives an empty dictionary.
            var transformChannels = ReadTransformChannels(t, clipStart);
            var cropChannels = ReadCropChannels(crop, clipStart, clipDuration);
            // The SortedSet merges transform and crop times without duplicates and in ascending
            // order; values that are not keyframes add no times, so a static clip gets a single
            // key at the clip start.
            var allTimes = CollectTimes(transformChannels);
            foreach (long time in CollectTimes(cropChannels)) allTimes.Add(time);
            if (allTimes.Count == 0) allTimes.Add(clipStart);
            // Decided once for the whole clip, so every key time is converted the same way.
            bool legacyClipRelative = UsesEventRelativeLegacyTimes(allTimes, clipStart, clipDuration);

            // Vegas keeps VideoMotion spatially faithful across Maintain Aspect Ratio; enabling it
            // here would rescale the imported bounds and alter the clip appearance on open.
            videoEvent.VideoMotion.ScaleToFill = true;
            // Together with the ScaleToFill assignment above, this makes an export of these keys
            // take the object-distortion path in TryBuildTransforms.
            videoEvent.MaintainAspectRatio = false;
            // After Clear the loop still reads Keyframes[0] for the first time, so the code relies
            // on the event keeping one keyframe.
            videoEvent.VideoMotion.Keyframes.Clear();
            int i = 0;
            // Crop-only corner data uses identity source geometry; fit conform is the rectangular default.
            foreach (long time in allTimes)
            {
                // Each transform property is sampled on its own at this time, interpolating
                // between that channel's keys when it has none here.
                FcpXmlTransform tv = ReadTransformAt(t, transformChannels, time);
                SpatialMatrix m = FcpXmlSpatialGeometry.FromFcpxmlTransform(tv, source.Width, source.Height, sourcePar, projectWidth, projectHeight, conformType);
                // Crop is applied after the transform matrix is built, so crop edges act on the
                // already placed image.
                if (crop != null)
                {
                    string cropMode = crop.GetAttribute("mode");
                    double left = ReadNumberAt(cropChannels, "left", time, 0);
                    double top = ReadNumberAt(cropChannels, "top", time, 0);
                    double right = ReadNumberAt(cropChannels, "right", time, 0);
                    double bottom = ReadNumberAt(cropChannels, "bottom", time, 0);
                    m = FcpXmlSpatialGeometry.ApplyCrop(m, left, top, right, bottom,
                        source.Width, source.Height, sourcePar, projectWidth, projectHeight, cropMode);
                }
                SpatialPoint[] bounds = FcpXmlSpatialGeometry.ToVegasBounds(m, source.Width, source.Height, sourcePar, projectWidth, projectHeight);
                // In legacy mode the key time is used as is; otherwise the clip start is
                // subtracted, and times before the start are clamped to 0.
                long eventTime = legacyClipRelative ? time : ToVegasEventTime(clipStart, time);
                Timecode timecode = ProjectTimecode.FromNanos(project, eventTime);
                VideoMotionKeyframe key;
                // The first sampled time reuses the surviving keyframe and moves it; every later
                // time adds a new keyframe.
                if (i++ == 0)
                {
                    key = videoEvent.VideoMotion.Keyframes[0];
                    key.Position = timecode;
                }
                else
                {
                    key = new VideoMotionKeyframe(project, timecode);
                    videoEvent.VideoMotion.Keyframes.Add(key);
                }
                ApplyRectangularBounds(key, bounds);
                // The anchor is computed from the transform alone, so crop does not move the Vegas
                // center.
                SpatialPoint anchor = FcpXmlSpatialGeometry.FcpxmlAnchorToVegas(tv, source.Width, source.Height, sourcePar, projectWidth, projectHeight, conformType);
                key.Center = V(anchor);
                // Only transform channels are searched, so crop keyframe easing does not reach the
                // Vegas keyframe type.
                ApplyInterpolation(key, FindInterpolation(transformChannels, time));
            }
            return true;
        }

        // Vegas rotates bounds without preserving edge lengths, so the common fill
        // rectangle it can represent is the canonical axis rectangle's bounding box.
        private static void ApplyRectangularBounds(VideoMotionKeyframe key, SpatialPoint[] b)
        {
            // The center is the average of the four corners; width is the first edge (corners 0 to
            // 1) and height is the edge from corner 0 to corner 3.
            double cx = (b[0].X + b[1].X + b[2].X + b[3].X) / 4.0;
            double cy = (b[0].Y + b[1].Y + b[2].Y + b[3].Y) / 4.0;
            double width = Dist(b[0], b[1]);
            double height = Dist(b[0], b[3]);
            double e1x = b[1].X - b[0].X, e1y = b[1].Y - b[0].Y;
            double e2x = b[3].X - b[0].X, e2y = b[3].Y - b[0].Y;
            double dot = e1x * e2x + e1y * e2y;
            // The edges count as perpendicular when their dot product is under 1e-5 of width times
            // height (at least 1e-5): for a 1920 by 1080 box the tolerance is about 20.7.
            if (Math.Abs(dot) <= Math.Max(1.0, width * height) * 1e-5)
            {
                // Perpendicular edges are rebuilt as an axis-aligned box around the center, and
                // the tilt moves into Rotation as the angle of the first edge, as Math.Atan2
                // returns it.
                key.Bounds = new VideoMotionBounds((float)(cx - width / 2), (float)(cy - height / 2),
                    (float)(cx + width / 2), (float)(cy - height / 2), (float)(cx + width / 2), (float)(cy + height / 2),
                    (float)(cx - width / 2), (float)(cy + height / 2));
                key.Rotation = Math.Atan2(b[1].Y - b[0].Y, b[1].X - b[0].X);
            }
            else
            {
                // Non-perpendicular corners are kept as given, with no rotation, since no rotated
                // rectangle reproduces them.
                key.Bounds = new VideoMotionBounds(V(b[0]), V(b[1]), V(b[2]), V(b[3]));
                key.Rotation = 0;
            }
        }

        /// <summary>
        /// Reads all four transform properties; a property with no keyframes, param value or
        /// attribute gets an empty list, which the readers treat as their default.
        /// </summary>
        private static Dictionary<string, List<TimedValue>> ReadTransformChannels(XmlElement transform, long defaultTime)
        {
            var result = new Dictionary<string, List<TimedValue>>(StringComparer.Ordinal);
            if (transform == null) return result;
            foreach (string name in new[] { "position", "scale", "rotation", "anchor" })
                result[name] = ReadChannel(transform, name, transform.GetAttribute(name), defaultTime);
            return result;
        }

        /// <summary>
        /// In pan mode exactly two pan-rect children become a two-key eased animation from the clip
        /// start to the clip end; any other count gives no crop channels. Other modes read
        /// crop-rect for "crop" and trim-rect otherwise, falling back to whichever of the two
        /// exists.
        /// </summary>
        private static Dictionary<string, List<TimedValue>> ReadCropChannels(XmlElement crop, long clipStart, long clipDuration)
        {
            var result = new Dictionary<string, List<TimedValue>>(StringComparer.Ordinal);
            if (crop == null) return result;
            string mode = crop.GetAttribute("mode");
            if (mode == "pan")
            {
                XmlNodeList rects = crop.SelectNodes("pan-rect");
                if (rects.Count == 2)
                {
                    // With no usable duration, the end rect is placed one second (1e9 ns) after
                    // the start.
                    long end = clipDuration > 0 ? clipDuration : 1000000000L;
                    foreach (string name in new[] { "left", "top", "right", "bottom" })
                        result[name] = new List<TimedValue>
                        {
                            new TimedValue { Time = clipStart, Value = ((XmlElement)rects[0]).GetAttribute(name), Interp = "ease", Curve = "smooth", IsKeyframe = true },
                            new TimedValue { Time = clipStart + end, Value = ((XmlElement)rects[1]).GetAttribute(name), Interp = "ease", Curve = "smooth", IsKeyframe = true }
                        };
                }
                return result;
            }
            XmlElement rect = crop[mode == "crop" ? "crop-rect" : "trim-rect"];
            if (rect == null) rect = crop["crop-rect"] ?? crop["trim-rect"];
            if (rect == null) return result;
            foreach (string name in new[] { "left", "top", "right", "bottom" })
                result[name] = ReadChannel(rect, name, rect.GetAttribute(name), clipStart);
            return result;
        }

        /// <summary>
        /// Keyframes of the named param win, whether nested under keyframeAnimation or direct; next
        /// comes the param's own value, then the parent's attribute. The fallback values carry
        /// defaultTime and are not marked as keyframes.
        /// </summary>
        private static List<TimedValue> ReadChannel(XmlElement parent, string name, string attributeValue, long defaultTime)
        {
            var values = new List<TimedValue>();
            // The name is pasted into the XPath literal; the callers here pass only fixed names
            // without quotes.
            var param = parent.SelectSingleNode("param[@name='" + name + "']") as XmlElement;
            if (param != null)
            {
                XmlNodeList nodes = param.SelectNodes("keyframeAnimation/keyframe|keyframe");
                foreach (XmlNode node in nodes)
                {
                    var kf = node as XmlElement;
                    // Keyframes with an empty value are skipped, as are times that parse to a
                    // negative number.
                    if (kf == null || string.IsNullOrEmpty(kf.GetAttribute("value"))) continue;
                    long time = FcpXCommon.ParsePreciseDurationNanos(kf.GetAttribute("time"));
                    if (time >= 0) values.Add(new TimedValue { Time = time, Value = kf.GetAttribute("value"),
                        Interp = kf.GetAttribute("interp"), Curve = kf.GetAttribute("curve"), IsKeyframe = true });
                }
                if (values.Count == 0 && !string.IsNullOrEmpty(param.GetAttribute("value")))
                    values.Add(new TimedValue { Time = defaultTime, Value = param.GetAttribute("value") });
            }
            if (values.Count == 0 && !string.IsNullOrEmpty(attributeValue))
                values.Add(new TimedValue { Time = defaultTime, Value = attributeValue });
            // List.Sort is not stable, so keys that share a time may end up in either order.
            values.Sort((a, b) => a.Time.CompareTo(b.Time));
            return values;
        }

        /// <summary>
        /// With no transform element the result keeps its constructed field values; otherwise
        /// missing or unparsable channels fall back to position 0 0, scale 1 1, rotation 0 and
        /// anchor 0 0.
        /// </summary>
        private static FcpXmlTransform ReadTransformAt(XmlElement transform, Dictionary<string, List<TimedValue>> channels, long time)
        {
            var result = new FcpXmlTransform();
            if (transform == null) return result;
            double[] position = ReadPairAt(channels, "position", time, 0, 0);
            result.PositionX = position[0]; result.PositionY = position[1];
            double[] scale = ReadPairAt(channels, "scale", time, 1, 1);
            result.ScaleX = scale[0]; result.ScaleY = scale[1];
            result.Rotation = ReadNumberAt(channels, "rotation", time, 0);
            double[] anchor = ReadPairAt(channels, "anchor", time, 0, 0);
            result.AnchorX = anchor[0]; result.AnchorY = anchor[1];
            return result;
        }

        /// <summary>
        /// Needs at least two numeric tokens; if either is unparsable, both defaults are used, and
        /// tokens after the second are ignored.
        /// </summary>
        private static double[] ReadPairAt(Dictionary<string, List<TimedValue>> channels, string name, long time, double dx, double dy)
        {
            string raw = ValueAt(channels, name, time);
            string[] parts = (raw ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            double x, y;
            if (parts.Length < 2 || !double.TryParse(parts[0], NumberStyles.Float, Inv, out x) ||
                !double.TryParse(parts[1], NumberStyles.Float, Inv, out y)) return new[] { dx, dy };
            return new[] { x, y };
        }

        private static double ReadNumberAt(Dictionary<string, List<TimedValue>> channels, string name, long time, double defaultValue)
        {
            double value;
            return double.TryParse(ValueAt(channels, name, time), NumberStyles.Float, Inv, out value) ? value : defaultValue;
        }

        /// <summary>
        /// Before the first key this returns the first value and after the last key the last value;
        /// in between it eases the fraction, using the earlier key's interp and curve when set,
        /// else the later key's.
        /// </summary>
        private static string ValueAt(Dictionary<string, List<TimedValue>> channels, string name, long time)
        {
            List<TimedValue> values;
            if (!channels.TryGetValue(name, out values) || values.Count == 0) return null;
            if (time <= values[0].Time) return values[0].Value;
            for (int i = 1; i < values.Count; i++)
            {
                // Keys that share a time are skipped here, so the divisor below is never zero.
                if (time > values[i].Time) continue;
                TimedValue a = values[i - 1], b = values[i];
                if (time == b.Time) return b.Value;
                double factor = (double)(time - a.Time) / (b.Time - a.Time);
                string interp = string.IsNullOrEmpty(a.Interp) ? b.Interp : a.Interp;
                string curve = string.IsNullOrEmpty(a.Curve) ? b.Curve : a.Curve;
                // easeIn squares the fraction, easeOut mirrors that, and ease or a smooth curve
                // uses smoothstep: at 0.5 these give 0.25, 0.75 and 0.5, and at 0.25 smoothstep
                // gives 0.15625.
                if (interp == "easeIn") factor *= factor;
                else if (interp == "easeOut") factor = 1 - (1 - factor) * (1 - factor);
                else if (interp == "ease" || curve == "smooth") factor = factor * factor * (3 - 2 * factor);
                return InterpolateValue(a.Value, b.Value, factor);
            }
            return values[values.Count - 1].Value;
        }

        /// <summary>
        /// Interpolates token by token: "0 0" to "10 20" at 0.5 gives "5 10". A token-count
        /// mismatch or a non-numeric token returns a, which steps at the next key.
        /// </summary>
        private static string InterpolateValue(string a, string b, double f)
        {
            string[] av = (a ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            string[] bv = (b ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (av.Length != bv.Length || av.Length == 0) return a;
            var result = new string[av.Length];
            for (int i = 0; i < av.Length; i++)
            {
                double x, y;
                if (!double.TryParse(av[i], NumberStyles.Float, Inv, out x) ||
                    !double.TryParse(bv[i], NumberStyles.Float, Inv, out y)) return a;
                result[i] = Number(x + (y - x) * f);
            }
            return string.Join(" ", result);
        }

        /// <summary>
        /// Only explicit keyframes give times; static fallback values are ignored.
        /// </summary>
        private static SortedSet<long> CollectTimes(Dictionary<string, List<TimedValue>> channels)
        {
            var set = new SortedSet<long>();
            foreach (List<TimedValue> list in channels.Values)
                foreach (TimedValue item in list) if (item.IsKeyframe) set.Add(item.Time);
            return set;
        }

        /// <summary>
        /// Overflow throws OverflowException instead of wrapping around.
        /// </summary>
        public static long ToFcpXmlLocalTime(long clipStartNanos, long eventRelativeNanos)
        {
            return checked(clipStartNanos + eventRelativeNanos);
        }

        /// <summary>
        /// Times before the clip start clamp to the event start.
        /// </summary>
        public static long ToVegasEventTime(long clipStartNanos, long fcpXmlLocalNanos)
        {
            return Math.Max(0, fcpXmlLocalNanos - clipStartNanos);
        }

        /// <summary>
        /// Counts the keys that fit inside [start, start+duration] and those inside [0, duration];
        /// the times are event-relative only when strictly more fit the second range. With start 10
        /// s, duration 5 s and keys at 0, 2 and 5 s, local is 0 and eventRelative is 3, so it
        /// returns true. Ties, and a zero start or duration, return false.
        /// </summary>
        public static bool UsesEventRelativeLegacyTimes(IEnumerable<long> keyTimes,
            long clipStartNanos, long clipDurationNanos)
        {
            if (clipStartNanos <= 0 || clipDurationNanos <= 0 || keyTimes == null) return false;
            int local = 0;
            int eventRelative = 0;
            int total = 0;
            foreach (long time in keyTimes)
            {
                total++;
                if (time >= clipStartNanos && time <= clipStartNanos + clipDurationNanos) local++;
                if (time >= 0 && time <= clipDurationNanos) eventRelative++;
            }
            return total > 0 && eventRelative > local;
        }

        private static long GetClipStartNanos(XmlElement clip)
        {
            // A missing start reads as 0 and a negative parse result is clamped to 0.
            if (clip == null || string.IsNullOrEmpty(clip.GetAttribute("start"))) return 0;
            return Math.Max(0, FcpXCommon.ParsePreciseDurationNanos(clip.GetAttribute("start")));
        }

        private static long GetClipDurationNanos(XmlElement clip)
        {
            // A missing duration reads as 0, which turns the legacy check off and gives pan crops
            // their one-second end.
            if (clip == null || string.IsNullOrEmpty(clip.GetAttribute("duration"))) return 0;
            return Math.Max(0, FcpXCommon.ParsePreciseDurationNanos(clip.GetAttribute("duration")));
        }

        /// <summary>
        /// Returns "interp/curve" from the first value, in dictionary enumeration order, that sits
        /// exactly at this time and has either attribute set; otherwise "linear/linear".
        /// </summary>
        private static string FindInterpolation(Dictionary<string, List<TimedValue>> channels, long time)
        {
            foreach (List<TimedValue> values in channels.Values)
                foreach (TimedValue value in values)
                    if (value.Time == time && (!string.IsNullOrEmpty(value.Interp) || !string.IsNullOrEmpty(value.Curve)))
                        return value.Interp + "/" + value.Curve;
            return "linear/linear";
        }

        private static void ApplyInterpolation(VideoMotionKeyframe key, string value)
        {
            string raw = value ?? "";
            // easeIn and easeOut must be tested before the bare "ease" prefix, which both share. A
            // smooth curve with any other interp also maps to Smooth, so an exported Sharp
            // (ease/linear) comes back as Smooth.
            string enumName = raw.StartsWith("easeIn", StringComparison.Ordinal) ? "Slow" :
                raw.StartsWith("easeOut", StringComparison.Ordinal) ? "Fast" :
                raw.StartsWith("ease", StringComparison.Ordinal) || raw.EndsWith("/smooth", StringComparison.Ordinal) ? "Smooth" : "Linear";
            VideoKeyframeType parsed;
            // When the chosen name is not a member of VideoKeyframeType, the key keeps its current
            // type.
            if (Enum.TryParse(enumName, out parsed)) key.Type = parsed;
        }

        /// <summary>
        /// Builds param/keyframeAnimation with one keyframe per value, all sharing the times and
        /// interpolation of the parallel lists, and appends it after the transform's existing
        /// children.
        /// </summary>
        private static void AddAnimatedParam(XmlElement transform, string name,
            IList<FcpXmlTransform> values, IList<long> times, IList<string> vegasTypes,
            Func<long, string> formatTime, Func<FcpXmlTransform, string> formatter)
        {
            XmlElement param = transform.OwnerDocument.CreateElement("param");
            param.SetAttribute("name", name);
            XmlElement kfAnim = transform.OwnerDocument.CreateElement("keyframeAnimation");
            param.AppendChild(kfAnim);
            for (int i = 0; i < values.Count; i++)
            {
                XmlElement kf = transform.OwnerDocument.CreateElement("keyframe");
                kf.SetAttribute("time", formatTime(times[i]));
                kf.SetAttribute("value", formatter(values[i]));
                string[] mapped = MapInterpolation(vegasTypes[i]);
                kf.SetAttribute("interp", mapped[0]);
                kf.SetAttribute("curve", mapped[1]);
                kfAnim.AppendChild(kf);
            }
            transform.AppendChild(param);
        }

        /// <summary>
        /// Returns the interp and curve pair for a Vegas keyframe type name; null and unknown names
        /// map to linear/linear, the same as Hold.
        /// </summary>
        public static string[] MapInterpolation(string vegasType)
        {
            string value = vegasType ?? "";
            switch (value)
            {
                case "Fast": return new[] { "easeOut", "smooth" };
                case "Slow": return new[] { "easeIn", "smooth" };
                case "Smooth": return new[] { "ease", "smooth" };
                case "Sharp": return new[] { "ease", "linear" };
                case "Hold": return new[] { "linear", "linear" };
                default: return new[] { "linear", "linear" };
            }
        }

        /// <summary>
        /// The first keyframe supplies the static attributes, which also serve as the value when
        /// there is no animation.
        /// </summary>
        private static void SetTransformAttributes(XmlElement e, FcpXmlTransform v)
        {
            e.SetAttribute("position", Pair(v.PositionX, v.PositionY));
            e.SetAttribute("scale", Pair(v.ScaleX, v.ScaleY));
            e.SetAttribute("rotation", Number(v.Rotation));
            e.SetAttribute("anchor", Pair(v.AnchorX, v.AnchorY));
        }

        private static void RemoveParams(XmlElement e)
        {
            // Walks backwards so that removing a child does not shift the indexes still to be
            // visited.
            for (int i = e.ChildNodes.Count - 1; i >= 0; i--)
                if (e.ChildNodes[i].Name == "param") e.RemoveChild(e.ChildNodes[i]);
        }

        /// <summary>
        /// Creates the element in the clip's document and inserts it before the named sibling when
        /// that exists, otherwise at the end.
        /// </summary>
        private static XmlElement InsertAdjustment(XmlElement clip, string name, string before)
        {
            XmlElement a = clip.OwnerDocument.CreateElement(name);
            XmlElement b = clip[before];
            if (b == null) clip.AppendChild(a); else clip.InsertBefore(a, b);
            return a;
        }

        private static string Pair(double x, double y) { return Number(x) + " " + Number(y); }
        /// <summary>
        /// Up to nine decimals with trailing zeros dropped: 0.5 becomes "0.5" and 1.0 becomes "1",
        /// and magnitudes under 5e-10 print as "0".
        /// </summary>
        private static string Number(double v) { return v.ToString("0.#########", Inv); }
        /// <summary>
        /// An absolute tolerance of 1e-8, the same threshold used for the rotation check in
        /// TryBuildTransforms.
        /// </summary>
        private static bool Near(double a, double b) { return Math.Abs(a - b) < 1e-8; }
        private static SpatialPoint P(VideoMotionVertex v) { return new SpatialPoint(v.X, v.Y); }
        /// <summary>
        /// Narrows to float, the precision of Vegas vertices, so the double geometry loses
        /// precision here.
        /// </summary>
        private static VideoMotionVertex V(SpatialPoint p) { return new VideoMotionVertex((float)p.X, (float)p.Y); }
        private static double Dist(SpatialPoint a, SpatialPoint b) { double x = b.X - a.X, y = b.Y - a.Y; return Math.Sqrt(x * x + y * y); }

        /// <summary>
        /// Value stays the raw attribute string and is parsed only when sampled; IsKeyframe is set
        /// for explicit keyframes and pan rects, and CollectTimes uses only those.
        /// </summary>
        private sealed class TimedValue
        {
            public long Time;
            public string Value;
            public string Interp;
            public string Curve;
            public bool IsKeyframe;
        }
    }
}
