/*
 * Helpers for a motion-tracking script in the Vegas platform. It recognises effects by plug-in UID
 * and by parameter names, and finds the video event a user means from the cursor, the selection
 * and active effect interaction. It also converts bezier mask anchors between the in-memory
 * AnchorData form, a line-based text format, a blank-line-nested text format and a JSON mask
 * export. AnchorData stores each tangent as an absolute point, not an offset. The JSON path
 * normalises to 0..1 and flips Y before anchors are used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System.Windows;
using System.Windows.Documents;
using CalsaVel.Vegas;


namespace MotionTrackWindow
{
    /// <summary>
    /// helper of this script-plug-in
    /// </summary>
    static class Utilities
    {
        /// <summary>
        /// Ralrania Effects FX UID
        /// </summary>
        internal static readonly string mochaFxId = "{Svfx:com.borisfx.ofx.mochaVegas}";
        /// <summary>
        /// IsMocha treats this ID and mochaFxId as the same kind of effect.
        /// </summary>
        internal static readonly string mochaProFxId = "{Svfx:com.borisfx.ofx.mochaPro}";

        /// <summary>
        /// choice indices of the bezier mask's ModeTrk_n (0..3 are the motion models) and Type_n
        /// </summary>
        internal enum BzMaskTrackMode { Master = 4 }
        internal enum BzMaskType { BezierFree = 3 }

        /// <summary>
        /// check uid is either mocha or mochapro
        /// </summary>
        /// <param name="uid"></param>
        /// <returns></returns>
        internal static bool IsMocha(this string uid) => uid == mochaFxId || uid == mochaProFxId;

        /// <summary>
        /// following 4 point parameters uniquely belong to mocha pro
        /// corner tracking
        /// </summary>
        /// <param name="fx"></param>
        /// <returns></returns>
        internal static bool IsCompatibleMochaPro(this Effect fx)
        {
            // Every one of the four names must resolve, or the result is false.
            string[] pnames = { "surfaceTopLeft", "surfaceTopRight", "surfaceBottomLeft", "surfaceBottomRight" };
            foreach (string item in pnames)
            {
                // The as-cast gives null both when the name is missing and when the parameter
                // exists with another type, so either case returns false.
                OFXDouble2DParameter op = fx.OFXEffect.FindParameterByName(item) as OFXDouble2DParameter;
                if (op == null) return false;
            }
            return true;
        }

        /// <summary>
        /// Prefixes the id with "MotionTrackGui." before the lookup, so "Title" is looked up as
        /// "MotionTrackGui.Title".
        /// </summary>
        internal static string LRZ(string id)
        {
            return Vegas.LRZ(string.Format(CultureInfo.CurrentCulture, "MotionTrackGui.{0}", id));
        }

        /// <summary>
        /// returns a video event which the cursor is capable to interact with
        /// </summary>
        /// <param name="vegas">vegas</param>
        /// <returns>viable video event</returns>
        static internal VideoEvent GetVideoSelectedVideoEvent(Vegas vegas, bool getEventOfInteracts = false)
        {
            // One pass gathers three candidates under the cursor: the selected event, the first
            // event with an effect in active interaction, and the first event on an unmuted track.
            VideoEvent selEvent = null, eventOfActiveInteract = null, eventOfUnmuteTrack = null;

            // With no track collection, all candidates stay null and the method returns null.
            if (vegas.Project.Tracks != null)
                foreach (Track track in vegas.Project.Tracks)
                {
                    if (track.IsVideo())
                        foreach (TrackEvent ev in track.Events)
                        {
                            // Both ends are inclusive, so an event ending exactly at the cursor
                            // and the next one starting there both qualify.
                            var valid = ev.Start <= vegas.Transport.CursorPosition && ev.End >= vegas.Transport.CursorPosition;
                            if (valid)
                            {
                                var evc = (VideoEvent)ev;

                                // A later selected event on the same track overwrites an earlier
                                // one.
                                if (ev.Selected)
                                    selEvent = evc;

                                // Only the first event found with an interacting effect is kept.
                                // Later ones are not examined.
                                if (eventOfActiveInteract == null)
                                {
                                    var activeInteracts = evc.Effects.Where(eventFx => eventFx.ActiveInteract);

                                    var activeInteract = activeInteracts.FirstOrDefault();
                                    if (activeInteract != null)
                                        eventOfActiveInteract = evc;
                                }

                                if (eventOfUnmuteTrack == null && !track.Mute)
                                    eventOfUnmuteTrack = evc;
                            }
                        }
                    // The break runs only after the whole track is scanned, so it skips later
                    // tracks. In that case interact and unmuted candidates on those tracks are
                    // never gathered.
                    if (selEvent != null && !getEventOfInteracts) // searching for the selected event
                        break;
                }

            // Priority rule: without getEventOfInteracts, a selection beats an interacting event.
            // With it set, a selected event A and an interacting event B give B.
            if (!getEventOfInteracts && selEvent != null) // don't return a event of OverlayInteract, because there must be a selection on the timeline
                eventOfActiveInteract = null;

            // Fallback order is interacting event, then selection, then the first event on an
            // unmuted track. It is null if nothing lies under the cursor.
            if (selEvent == null && eventOfActiveInteract == null)
                return eventOfUnmuteTrack;
            else if (eventOfActiveInteract == null)
                return selEvent;
            else
                return eventOfActiveInteract;
        }

        /// <summary>
        /// find the nearest events from cursor
        /// </summary>
        /// <param name="myVegas"></param>
        /// <returns></returns>
        internal static TrackEvent GetSelectedEventNearestToCursor(Vegas myVegas)
        {
            // Tracks are visited in project order. The first track holding any selected event
            // decides the result, and nearness is compared only within that track.
            foreach (var tr in myVegas.Project.Tracks)
            {
                var selEvs = tr.Events.Where(trackEvent => trackEvent.Selected);
                // Distance is the smaller gap from the cursor to Start or End, in nanos. With the
                // cursor at 10s, an event from 2s to 9s and one from 11s to 20s both score 1s.
                // OrderBy is stable, so the earlier one wins.
                selEvs = selEvs.OrderBy(trackEvent => Math.Min(Math.Abs((trackEvent.Start - myVegas.Transport.CursorPosition).Nanos), 
                    Math.Abs((trackEvent.End - myVegas.Transport.CursorPosition).Nanos)));
                if (selEvs.Count() > 0)
                    return selEvs.First();
            }
            return null;
        }

        /// <summary>
        /// A point in MagicMask
        /// </summary>
        internal struct AnchorData
        {
            /// <summary>
            /// Anchor position. The two tangents below are absolute points in the same space, not
            /// offsets from it.
            /// </summary>
            internal Point pos;
            /// <summary>
            /// The JSON decoder fills this from tan_in.
            /// </summary>
            internal Point tangentA;
            /// <summary>
            /// The JSON decoder fills this from tan_out.
            /// </summary>
            internal Point tangentB;

            /// <summary>
            /// point array to float array for passing params to mediaopt
            /// </summary>
            /// <param name="anchorPoints"></param>
            /// <returns></returns>
            internal static float[] flatPoints(AnchorData[] anchorPoints, int width = 1, int height = 1)
            {
                // Only positions are emitted, as interleaved x,y floats, and tangents are dropped.
                // Position (0.5, 0.25) with width 1920 and height 1080 becomes 960, 270. The
                // defaults of 1 leave values unscaled.
                float[] mask = new float[2 * anchorPoints.Length];
                for (int pi = 0; pi < anchorPoints.Length; pi++)
                {
                    mask[2 * pi] = (float)anchorPoints[pi].pos.X * width;
                    mask[2 * pi + 1] = (float)anchorPoints[pi].pos.Y * height;
                }
                return mask;
            }

            /// <summary>
            /// Scales all three points per axis. The JSON decoder passes (1/width, 1/height) to
            /// turn pixels into 0..1 units.
            /// </summary>
            internal void multiply(Point mul)
            {
                pos.X *= mul.X;
                pos.Y *= mul.Y;
                tangentA.X *= mul.X;
                tangentA.Y *= mul.Y;
                tangentB.X *= mul.X;
                tangentB.Y *= mul.Y;
            }

            /// <summary>
            /// Flips within the unit square, so it only makes sense after normalising: 0.2 becomes
            /// 0.8. As a struct mutator, it must be called on a variable or array element, not on a
            /// copy.
            /// </summary>
            internal void mirrorY()
            {
                pos.Y = 1 - pos.Y;
                tangentA.Y = 1 - tangentA.Y;
                tangentB.Y = 1 - tangentB.Y;
            }
        }

        /// <summary>
        /// Takes the bounding box of all positions and tangents, then returns copies shifted so the
        /// box centre is the origin. Width and height are reported but not used to scale the
        /// points.
        /// </summary>
        internal static AnchorData[] AutoFitBezierCurve(AnchorData[] bzPoints, out double maskWidth, out double maskHeight,
            out double maskCx, out double maskCy)
        {
            AnchorData[] newBzPoints = new AnchorData[bzPoints.Length];
            maskWidth = 1;
            maskHeight = 1;
            maskCx = 0;
            maskCy = 0;
            // Empty input yields an empty array with width and height 1 and centre (0, 0).
            if (bzPoints.Length == 0) return newBzPoints;

            // Seeds the box from the first anchor so the loop only has to widen it.
            double xMin = Math.Min(bzPoints[0].pos.X, Math.Min(bzPoints[0].tangentA.X, bzPoints[0].tangentB.X));
            double xMax = Math.Max(bzPoints[0].pos.X, Math.Max(bzPoints[0].tangentA.X, bzPoints[0].tangentB.X));
            double yMin = Math.Min(bzPoints[0].pos.Y, Math.Min(bzPoints[0].tangentA.Y, bzPoints[0].tangentB.Y));
            double yMax = Math.Max(bzPoints[0].pos.Y, Math.Max(bzPoints[0].tangentA.Y, bzPoints[0].tangentB.Y));
            for (int i = 0; i < bzPoints.Length; i++)
            {
                xMin = Math.Min(bzPoints[i].pos.X, Math.Min(bzPoints[i].tangentA.X, Math.Min(bzPoints[i].tangentB.X, xMin)));
                xMax = Math.Max(bzPoints[i].pos.X, Math.Max(bzPoints[i].tangentA.X, Math.Max(bzPoints[i].tangentB.X, xMax)));
                yMin = Math.Min(bzPoints[i].pos.Y, Math.Min(bzPoints[i].tangentA.Y, Math.Min(bzPoints[i].tangentB.Y, yMin)));
                yMax = Math.Max(bzPoints[i].pos.Y, Math.Max(bzPoints[i].tangentA.Y, Math.Max(bzPoints[i].tangentB.Y, yMax)));
            }

            // Example: X spanning 0.2 to 0.6 gives centre 0.4 and width 0.4, and a point at X 0.2
            // moves to -0.2.
            maskCx = (xMax + xMin) * 0.5;
            maskCy = (yMax + yMin) * 0.5;
            maskWidth = xMax - xMin;
            maskHeight = yMax - yMin;
            for (int i = 0; i < newBzPoints.Length; i++)
            {
                newBzPoints[i].pos = new Point(bzPoints[i].pos.X - maskCx, bzPoints[i].pos.Y - maskCy);
                newBzPoints[i].tangentA = new Point(bzPoints[i].tangentA.X - maskCx, bzPoints[i].tangentA.Y - maskCy);
                newBzPoints[i].tangentB = new Point(bzPoints[i].tangentB.X - maskCx, bzPoints[i].tangentB.Y - maskCy);
            }
            return newBzPoints;
        }

        internal struct MochaMask
        {
            /// <summary>
            /// Holds the JSON bezier_mask index as read.
            /// </summary>
            internal float index;
            internal AnchorData[] anchors;

            internal MochaMask(float id, AnchorData[] points)
            {
                index = id;
                anchors = points;
            }
        }

        /// <summary>
        /// Writes the count on one line, then six lines per anchor: pos X, Y, tangentA X, Y,
        /// tangentB X, Y. One anchor produces seven lines. Invariant culture keeps '.' as the
        /// decimal mark for DecodeAnchorData4BzmaskingPlugin.
        /// </summary>
        internal static string EncodeAnchorData4BzmaskingPlugin(AnchorData[] anchorDataList)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(anchorDataList.Length.ToString());
            foreach (AnchorData anchorData in anchorDataList)
            {
                sb.AppendLine(anchorData.pos.X.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine(anchorData.pos.Y.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine(anchorData.tangentA.X.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine(anchorData.tangentA.Y.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine(anchorData.tangentB.X.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine(anchorData.tangentB.Y.ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        internal static readonly string bzMaskingFxId = "{Svfx:com.vegascreativesoftware:bzmasking}";
        internal static readonly string moTrackFxId = "{" + "Svfx:com.vegascreativesoftware:MotionTracker" + "}";
        internal static readonly string stabilizeId = "{" + "Svfx:com.vegascreativesoftware:Stabilize" + "}";

        /// <summary>
        /// Vegas Creative Software Smart Mask FX UID
        /// </summary>
        internal static readonly string smartMaskFxId = "{Svfx:com.vegascreativesoftware:smartmask}";

        /// <summary>
        /// Reads each entry of the JSON masks array. Tangents there are offsets from pos and are
        /// made absolute here. Example: pos (960, 270), tan_in (-10, 0), width 1920, height 1080
        /// gives pos (0.5, 0.75) after mirroring, and tangentA X 950/1920, about 0.495.
        /// </summary>
        internal static List<MochaMask> DecodeJson4BzmaskingPlugin(string strData, int width = 1, int height = 1)
        {
            var maskList = new List<MochaMask>();
            dynamic json = JObject.Parse(strData);
            // A missing masks key yields null through dynamic access, so the result is an empty
            // list.
            if (json.masks == null) return maskList;

            Point mul = new Point(1d / width, 1d / height);
            foreach (dynamic mask in json.masks)
            {
                float index = mask.bezier_mask["index"];
                var vertices = mask.bezier_mask.vertices;
                AnchorData[] anchors = new AnchorData[vertices.Count];
                for (int i = 0; i < anchors.Length; i++)
                {
                    anchors[i] = new AnchorData();
                    double x = vertices[i].pos.x;
                    double y = vertices[i].pos.y;
                    anchors[i].pos.X = x;
                    anchors[i].pos.Y = y;
                    double tanxin = vertices[i].tan_in.x;
                    double tanyin = vertices[i].tan_in.y;
                    anchors[i].tangentA.X = anchors[i].pos.X + tanxin;
                    anchors[i].tangentA.Y = anchors[i].pos.Y + tanyin;
                    double tanxout = vertices[i].tan_out.x;
                    double tanyout = vertices[i].tan_out.y;
                    anchors[i].tangentB.X = anchors[i].pos.X + tanxout;
                    anchors[i].tangentB.Y = anchors[i].pos.Y + tanyout;
                    // Order matters: mirrorY assumes 0..1 units, so normalising must come first.
                    anchors[i].multiply(mul);
                    anchors[i].mirrorY();
                }
                maskList.Add(new MochaMask(index, anchors));
            }
            return maskList;
        }

        /// <summary>
        /// Nesting is marked by runs of newlines: four between mask groups, three between masks,
        /// two between points, one between values. Splitting goes from the longest separator to the
        /// shortest, because each longer run contains the shorter ones. A mask with no valid points
        /// is still added as an empty list.
        /// </summary>
        internal static List<List<List<AnchorData>>> DecodeAnchorData(string strData)
        {
            strData = strData.Trim();
            string[] maskGroupSeperators = new string[] { "\n\n\n\n" };
            string[] maskSeperators = new string[] { "\n\n\n" };
            string[] pointSeperators = new string[] { "\n\n" };
            string[] valSeperators = new string[] { "\n" };
            var maskGroupList = new List<List<List<AnchorData>>>();
            string[] maskGroupStrList = strData.Split(maskGroupSeperators, StringSplitOptions.RemoveEmptyEntries);
            foreach (string strMaskGroup in maskGroupStrList)
            {
                string[] maskStrList = strMaskGroup.Split(maskSeperators, StringSplitOptions.RemoveEmptyEntries);
                var maskList = new List<List<AnchorData>>();
                foreach (string strMask in maskStrList)
                {
                    string[] pointStrList = strMask.Split(pointSeperators, StringSplitOptions.RemoveEmptyEntries);
                    var pointList = new List<AnchorData>();
                    foreach (string strPoint in pointStrList)
                    {
                        string[] values = strPoint.Split(valSeperators, StringSplitOptions.RemoveEmptyEntries);
                        var anchorData = new AnchorData();
                        // A point block without exactly six values is dropped silently rather than
                        // defaulted.
                        if (values.Length == 6)
                        {
                            double xx = 0, yy = 0;
                            // A pair that fails to parse leaves that point at (0, 0), while the
                            // other two pairs still load.
                            if (double.TryParse(values[0], NumberStyles.Any, CultureInfo.InvariantCulture, out xx) &&
                                double.TryParse(values[1], NumberStyles.Any, CultureInfo.InvariantCulture, out yy))
                            {
                                anchorData.pos = new Point(xx, yy);
                            }
                            if (double.TryParse(values[2], NumberStyles.Any, CultureInfo.InvariantCulture, out xx) &&
                                double.TryParse(values[3], NumberStyles.Any, CultureInfo.InvariantCulture, out yy))
                            {
                                anchorData.tangentA = new Point(xx, yy);
                            }
                            if (double.TryParse(values[4], NumberStyles.Any, CultureInfo.InvariantCulture, out xx) &&
                                double.TryParse(values[5], NumberStyles.Any, CultureInfo.InvariantCulture, out yy))
                            {
                                anchorData.tangentB = new Point(xx, yy);
                            }
                            pointList.Add(anchorData);
                        }
                    }
                    maskList.Add(pointList);
                }
                maskGroupList.Add(maskList); // a complete variable of mask consists of several mask;
            }

            return maskGroupList;
        }

        /// <summary>
        /// Reverses EncodeAnchorData4BzmaskingPlugin. Splitting with None keeps empty lines, so
        /// positions stay aligned. Input of two lines or fewer returns an empty array.
        /// </summary>
        internal static AnchorData[] DecodeAnchorData4BzmaskingPlugin(string strData)
        {
            string[] pointsSeperator = new string[] { "\n" };
            string[] values = strData.Split(pointsSeperator, StringSplitOptions.None);
            if (values.Length <= 2) return new AnchorData[0];

            int ptsCount = 0;
            int i = 0;
            // A non-numeric or negative count returns an empty array. int.TryParse accepts the
            // trailing carriage return that AppendLine can leave before each "\n".
            if (!int.TryParse(values[i], out ptsCount) || ptsCount < 0) return new AnchorData[0];

            i++;
            AnchorData[] anchorDataList = new AnchorData[ptsCount];
            // Each anchor consumes six lines. Example: "1\n0.5\n0.5\n0.4\n0.5\n0.6\n0.5" gives pos
            // (0.5, 0.5), tangentA (0.4, 0.5) and tangentB (0.6, 0.5).
            for (int pi = 0; pi < ptsCount; pi++)
            {
                double xx = 0, yy = 0;
                bool isOk = double.TryParse(values[i], NumberStyles.Any, CultureInfo.InvariantCulture, out xx);
                i++;
                // If X fails, Y is not parsed, yet i still advances by two. A bad pair leaves its
                // point at (0, 0) without shifting later values.
                isOk = isOk && double.TryParse(values[i], NumberStyles.Any, CultureInfo.InvariantCulture, out yy);
                i++;
                if (isOk)
                {
                    anchorDataList[pi].pos = new Point(xx, yy);
                }
                isOk = double.TryParse(values[i], NumberStyles.Any, CultureInfo.InvariantCulture, out xx);
                i++;
                isOk = isOk && double.TryParse(values[i], NumberStyles.Any, CultureInfo.InvariantCulture, out yy);
                i++;
                if (isOk)
                {
                    anchorDataList[pi].tangentA = new Point(xx, yy);
                }
                isOk = double.TryParse(values[i], NumberStyles.Any, CultureInfo.InvariantCulture, out xx);
                i++;
                isOk = isOk && double.TryParse(values[i], NumberStyles.Any, CultureInfo.InvariantCulture, out yy);
                i++;
                if (isOk)
                {
                    anchorDataList[pi].tangentB = new Point(xx, yy);
                }
            }
            return anchorDataList;
        }
    }
}
