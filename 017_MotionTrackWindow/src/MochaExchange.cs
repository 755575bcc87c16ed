/*
 * Imports tracking data from tab-separated text exports into effect parameters, reading each file
 * one line at a time as a small state machine. Marker lines switch the current MochaSection: the
 * keyframe-data start and end markers, the source size headers, "Pin #" blocks that step through
 * the four corners, and a "Shape data" block whose rows each carry a frame and a Bezier string.
 * The corner-pin importer keyframes the four corner parameters with normalized positions. The two
 * shape importers set either a fixed curve plus homography-driven corner keyframes, or per-row
 * keyframes of the curve, size and location. Each reports success only if the end marker line
 * comes after the start marker line and the checked parameters got the same, non-zero number of
 * keyframes.
 */
using CalsaVel.Vegas;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

namespace MotionTrackWindow
{
    static class MochaExchange
    {
        /// <summary>
        /// Values 0 to 3 are used directly as indexes into the corners array, and the two negative
        /// values sort below TopLeft, so a test of iSection &gt;= TopLeft is true only inside a pin
        /// block.
        /// </summary>
        enum MochaSection
        {
            OutSide = -2,
            Header = -1,
            TopLeft = 0,
            TopRight = 1,
            BottomLeft = 2,
            BottomRight = 3,
            Shape = 10
        }

        /// <summary>
        /// Keeps only the digit characters, so a header such as "Source Width 1920" yields "1920";
        /// a line with no digits yields an empty string.
        /// </summary>
        static string GetNumbers(string input)
        {
            return new string(input.Where(c => char.IsDigit(c)).ToArray());
        }

        /// <summary>
        /// Reads one corner-track row of the form
        /// "&lt;field&gt;\t&lt;frame&gt;\t&lt;x&gt;\t&lt;y&gt;"; the first field is not read. The
        /// outputs are zeroed first, so they hold 0 whenever the row is rejected.
        /// </summary>
        static bool GetPosData(string input, out int frame, out double px, out double py)
        {
            frame = 0;
            px = 0;
            py = 0;
            bool success = false;
            string[] res = input.Split('\t');
            // Lines with any other field count, such as marker and header lines that fall through
            // to this check, are rejected without parsing.
            if (res.Length == 4)
            {
                // The && chain stops at the first failed parse, leaving the later outputs at 0 and
                // the result false.
                success = int.TryParse(res[1], out frame);
                success = success && double.TryParse(res[2], NumberStyles.Any, CultureInfo.InvariantCulture, out px);
                success = success && double.TryParse(res[3], NumberStyles.Any, CultureInfo.InvariantCulture, out py);
            }
            return success;
        }

        /// <summary>
        /// Parses text such as "Bezier(Point(0.1,0.2)Point(0.3,0.4))" into anchors whose tangents
        /// equal their position, which gives straight segments between anchors. Succeeds only with
        /// at least two entries, and a number that fails to parse aborts with false.
        /// </summary>
        static bool ParseAdobeBezierString(string bzString, out Utilities.AnchorData[] bzPoints, bool invertY)
        {
            bzPoints = new Utilities.AnchorData[0];
            if (bzString.StartsWith("Bezier"))
            {
                // Trace of the example: removing "Bezier(" leaves "Point(0.1,0.2)Point(0.3,0.4))",
                // and splitting on "Point" gives "(0.1,0.2)" and "(0.3,0.4))".
                bzString = bzString.Replace("Bezier(", "");
                string[] bzPointList = bzString.Split(new string[] { "Point" }, StringSplitOptions.RemoveEmptyEntries);
                bzPoints = new Utilities.AnchorData[bzPointList.Length];
                for (int i = 0; i < bzPointList.Length; ++i)
                {
                    // Stripping every parenthesis turns "(0.3,0.4))" into "0.3,0.4", ready for the
                    // comma split.
                    bzPointList[i] = bzPointList[i].Replace("(", "");
                    bzPointList[i] = bzPointList[i].Replace(")", "");
                    string[] pl = bzPointList[i].Split(',');
                    // An entry with fewer than two comma fields is skipped and its slot keeps its
                    // default value, yet it still counts toward the length test at the end. Only
                    // the first two fields are read.
                    if (pl.Length > 1)
                    {
                        double dPx, dPy;
                        if (!(double.TryParse(pl[0], NumberStyles.Any, CultureInfo.InvariantCulture, out dPx)
                           && double.TryParse(pl[1], NumberStyles.Any, CultureInfo.InvariantCulture, out dPy)))
                        {
                            return false;
                        }
                        // Flips y within a unit range, so 0.2 becomes 0.8. The callers in this
                        // class always pass false.
                        if (invertY)
                        {
                            dPy = 1.0 - dPy;
                        }
                        bzPoints[i] = new Utilities.AnchorData
                        {
                            pos = new Point(dPx, dPy),
                            tangentA = new Point(dPx, dPy),
                            tangentB = new Point(dPx, dPy)
                        };
                    }
                }
            }
            // Counts array slots, including skipped entries; a string not starting with "Bezier"
            // leaves the empty array and fails here.
            return bzPoints.Length > 1;
        }

        /// <summary>
        /// Reads one shape row of the form "&lt;field&gt;\t&lt;frame&gt;\t&lt;Bezier string&gt;";
        /// the first field is not read, and the frame is parsed before the Bezier text.
        /// </summary>
        static bool GetBezierPoints(string input, out int frame, out Utilities.AnchorData[] bzPoints, bool invertY)
        {
            frame = 0;
            bzPoints = new Utilities.AnchorData[0];
            bool success = false;
            string[] res = input.Split('\t');
            if (res.Length == 3)
            {
                success = int.TryParse(res[1], out frame);
                success = success && ParseAdobeBezierString(res[2], out bzPoints, invertY);
            }
            return success;
        }

        /// <summary>
        /// Each "Pin #" block in order fills corners[0] to corners[3] with keyframes at the row's
        /// frame. The source size is written to size even when the result is false, and keyframes
        /// already set stay in place after a later failure.
        /// </summary>
        internal static bool CopyFromMochaKeyframeFile(ref OFXDouble2DParameter[] corners,  ref OFXInteger2DParameter size,  string silhouetteFile)
        {
            FileInfo fi = new FileInfo(silhouetteFile);
            // Both checks run before any parameter is touched, so a missing file or a wrong corner
            // count changes nothing.
            if (corners.Length != 4 || !fi.Exists)
            {
                Vegas.COM.LogEvent("Warning: No Mocha file");
                return false;
            }
            // Width and height start at 1 so positions can be divided by them even when the size
            // headers are missing.
            MochaSection iSection = MochaSection.OutSide;
            bool bSucces = false;
            // Both marker indexes start at -1, so a file lacking the markers ends with -1 > -1,
            // which is false.
            int iKeyFrame = -1;
            int iEndKeyFrame = -1;
            int srcWidth = 1;
            int srcHeight = 1;
            try
            {
                // Read file
                using (StreamReader sr = File.OpenText(silhouetteFile))
                {
                    string s;
                    int iLine = 0;
                    while ((s = sr.ReadLine()) != null)
                    {
                        int iKeyPos = -1;
                        // The end marker is tested first because "End of Keyframe Data" also
                        // contains "Keyframe Data"; swapping the branches would treat the end line
                        // as a new start. When the start marker repeats, the last occurrence is
                        // the one stored.
                        if ((iKeyPos = s.IndexOf("End of Keyframe Data")) != -1)
                        {
                            iEndKeyFrame = iLine;
                            iSection = MochaSection.OutSide;
                        }
                        else if ((iKeyPos = s.IndexOf("Keyframe Data")) != -1)
                        {
                            iKeyFrame = iLine;
                            iSection = MochaSection.Header;
                        }
                        else if ((iKeyPos = s.IndexOf("Source Width")) != -1)
                        {
                            iSection = MochaSection.Header;
                            int.TryParse(GetNumbers(s), out srcWidth);
                        }
                        else if ((iKeyPos = s.IndexOf("Source Height")) != -1)
                        {
                            iSection = MochaSection.Header;
                            int.TryParse(GetNumbers(s), out srcHeight);
                        }
                        else if ((iKeyPos = s.IndexOf("Pin #")) != -1)
                        {
                            // Go to next section
                            if (iSection == MochaSection.Header)
                            {
                                // The first pin after the header opens corner 0 and each later pin
                                // moves to the next index. More than four pin blocks would index
                                // past corners; the resulting exception is caught below, logged,
                                // and gives false.
                                iSection = MochaSection.TopLeft;
                            }
                            else
                            {
                                iSection += 1;
                            }
                        }
                        // The marker line itself also reaches this check, but it is dropped by
                        // GetPosData unless it splits into four tab fields.
                        if (iSection >= MochaSection.TopLeft)
                        {
                            int idx = (int)iSection;
                            int frame;
                            double px;
                            double py;
                            if (GetPosData(s, out frame, out px, out py))
                            {
                                // Pixel positions are normalized and y is flipped. For example,
                                // with a 1920x1080 source and a row at (960, 270), X = 960 / 1920
                                // = 0.5 and Y = 1 − 270 / 1080 = 0.75.
                                corners[idx].SetValueAtTime(Timecode.FromFrames(frame), new OFXDouble2D { X = px / srcWidth, Y = 1 - py / srcHeight });
                            }
                        }
                        ++iLine;
                    }
                }
            }
            catch (Exception e)
            {
                Vegas.COM.LogEvent(String.Format(CultureInfo.CurrentCulture, "Mocha import Failed:  ({0})", e.Message));
                return false;
            }
            // Every pin row keyframes a single corner, so unequal counts mean the pin blocks
            // listed different frames.
            int count = corners[0].Keyframes.Count;
            bSucces = count > 0 && count == corners[1].Keyframes.Count && count == corners[2].Keyframes.Count && count == corners[3].Keyframes.Count;
            size.Value = new OFXInteger2D { X = srcWidth, Y = srcHeight };
            // Both conditions must hold: the end marker follows the start marker, and all four
            // corners have the same non-zero keyframe count.
            return iEndKeyFrame > iKeyFrame && bSucces;
        }

        /// <summary>
        /// The first valid shape row becomes the reference: it sets the fixed curve, size, scale
        /// and location, and places an axis-aligned rectangle on the four corners. Every later row
        /// moves those rectangle corners by the homography that maps the reference anchors onto the
        /// row's anchors. isPerspectiveMotion reports whether any fitted homography had a
        /// non-affine part.
        /// </summary>
        internal static bool CopyFromMochaShapeFile(ref OFXDouble2DParameter[] corners, ref OFXDouble2DParameter mLoc, ref OFXDoubleParameter mWidth, ref OFXDoubleParameter mHeight, ref OFXDouble2DParameter mScale, ref OFXCustomParameter mCurve, string shapeFile, out OFXInteger2D size, out bool isPerspectiveMotion)
        {
            size = new OFXInteger2D { X = 1, Y = 1 };
            isPerspectiveMotion = false;
            FileInfo fi = new FileInfo(shapeFile);
            if (corners.Length != 4 || !fi.Exists)
            {
                Vegas.COM.LogEvent("Warning: No Mocha file");
                return false;
            }
            MochaSection iSection = MochaSection.OutSide;
            bool bSucces = false;
            int iKeyFrame = -1;
            int iEndKeyFrame = -1;
            // Stays empty until the reference row is handled, so the test below picks out the
            // first valid row.
            string encodedPoints = "";
            int srcWidth = 1;
            int srcHeight = 1;
            // The reference anchors, flattened using the source size. Their count is taken as the
            // number of point pairs for every homography, so later rows should list the same
            // anchors in the same order.
            float[] srcPoints = null;
            // Holds the four rectangle corners from the reference row in pixel units, as x,y pairs
            // in corner order.
            float[] tgtPoints = new float[4 * 2];

            try
            {
                // Read file
                using (StreamReader sr = File.OpenText(shapeFile))
                {

                    string s;
                    int iLine = 0;
                    while ((s = sr.ReadLine()) != null)
                    {
                        int iKeyPos = -1;
                        if ((iKeyPos = s.IndexOf("End of Keyframe Data")) != -1)
                        {
                            iEndKeyFrame = iLine;
                            iSection = MochaSection.OutSide;
                        }
                        else if ((iKeyPos = s.IndexOf("Keyframe Data")) != -1)
                        {
                            iKeyFrame = iLine;
                            iSection = MochaSection.Header;
                        }
                        else if ((iKeyPos = s.IndexOf("Source Width")) != -1)
                        {
                            iSection = MochaSection.Header;
                            int.TryParse(GetNumbers(s), out srcWidth);
                        }
                        else if ((iKeyPos = s.IndexOf("Source Height")) != -1)
                        {
                            iSection = MochaSection.Header;
                            int.TryParse(GetNumbers(s), out srcHeight);
                        }
                        else if ((iKeyPos = s.IndexOf("Shape data")) != -1)
                        {
                            iSection = MochaSection.Shape;
                        }
                        // The "Shape data" line also falls through to this check; it is dropped
                        // because it does not split into three tab fields. The section stays Shape
                        // until another marker appears.
                        if (iSection == MochaSection.Shape)
                        {
                            int frame;
                            Utilities.AnchorData[] bzPoints;
                            if (GetBezierPoints(s, out frame, out bzPoints, false))
                            {
                                var keyframe = Timecode.FromFrames(frame);
                                if (encodedPoints == string.Empty)
                                {
                                    // Taken before AutoFitBezierCurve replaces bzPoints, so the
                                    // homography uses the anchors as they appear in the file.
                                    srcPoints = Utilities.AnchorData.flatPoints(bzPoints, srcWidth, srcHeight);
                                    double width, height, centerx, centery;
                                    // The returned width, height and center give the bounding
                                    // rectangle used for the corners below.
                                    bzPoints = Utilities.AutoFitBezierCurve(bzPoints, out width, out height, out centerx, out centery);
                                    encodedPoints = Utilities.EncodeAnchorData4BzmaskingPlugin(bzPoints);
                                    mCurve.Value = encodedPoints;
                                    mWidth.Value = width;
                                    mHeight.Value = height;
                                    mScale.Value = new OFXDouble2D { X = width, Y = height };
                                    mLoc.Value = new OFXDouble2D { X = centerx, Y = centery };
                                    // The corners run in this order: (cx−w/2, cy−h/2), (cx+w/2,
                                    // cy−h/2), (cx+w/2, cy+h/2), (cx−w/2, cy+h/2). For example,
                                    // with center (0.5, 0.5), w 0.2, h 0.4 and a 1920x1080 source,
                                    // corner 0 is (0.4, 0.3), and tgtPoints stores it as (768,
                                    // 324).
                                    OFXDouble2D pos = new OFXDouble2D
                                    {
                                        X = centerx - width * 0.5,
                                        Y = centery - height * 0.5
                                    };
                                    corners[0].SetValueAtTime(keyframe, pos);
                                    tgtPoints[0] = (float)pos.X * srcWidth;
                                    tgtPoints[1] = (float)pos.Y * srcHeight;
                                    pos = new OFXDouble2D
                                    {
                                        X = centerx + width * 0.5,
                                        Y = centery - height * 0.5
                                    };
                                    corners[1].SetValueAtTime(keyframe, pos);
                                    tgtPoints[2] = (float)pos.X * srcWidth;
                                    tgtPoints[3] = (float)pos.Y * srcHeight;
                                    pos = new OFXDouble2D
                                    {
                                        X = centerx + width * 0.5,
                                        Y = centery + height * 0.5
                                    };
                                    corners[2].SetValueAtTime(keyframe, pos);
                                    tgtPoints[4] = (float)pos.X * srcWidth;
                                    tgtPoints[5] = (float)pos.Y * srcHeight;
                                    pos = new OFXDouble2D
                                    {
                                        X = centerx + -width * 0.5,
                                        Y = centery + height * 0.5
                                    };
                                    corners[3].SetValueAtTime(keyframe, pos);
                                    tgtPoints[6] = (float)pos.X * srcWidth;
                                    tgtPoints[7] = (float)pos.Y * srcHeight;
                                }
                                else
                                {
                                    // Flattened the same way as the reference anchors, so both
                                    // point sets use the same scale for the fit.
                                    float[] fPoints = Utilities.AnchorData.flatPoints(bzPoints, srcWidth, srcHeight);
                                    float[] coeffs = new float[3 * 3];
                                    try
                                    {
                                        // Fills coeffs with a 3x3 matrix in row-major order that
                                        // maps the reference points to this row's points.
                                        NativeMethods.calcHomography(srcPoints, fPoints, coeffs, srcPoints.Length / 2);
                                        // Non-zero values in the bottom row's first two entries
                                        // mean perspective rather than affine motion, checked with
                                        // a 1e-6 tolerance. Once the flag is set it stays set for
                                        // the rest of the file.
                                        isPerspectiveMotion = Math.Abs(coeffs[6]) > 1E-06 || Math.Abs(coeffs[7]) > 1E-06 || isPerspectiveMotion;
                                        for (int i = 0; i < corners.Length; ++i)
                                        {
                                            float X = tgtPoints[2 * i];
                                            float Y = tgtPoints[2 * i + 1];
                                            // Projective mapping with a divide by the homogeneous
                                            // term. For example, with coeffs [1,0,10, 0,1,0,
                                            // 0,0,1] corner (768, 324) maps to (778, 324), which
                                            // is stored as X = 778 / 1920 ≈ 0.405 and Y = 0.3.
                                            float invCoeff = 1.0f / (coeffs[6] * X + coeffs[7] * Y + coeffs[8]);
                                            float sx = invCoeff * (coeffs[0] * X + coeffs[1] * Y + coeffs[2]);
                                            float sy = invCoeff * (coeffs[3] * X + coeffs[4] * Y + coeffs[5]);
                                            corners[i].SetValueAtTime(keyframe, new OFXDouble2D { X = sx / srcWidth, Y = sy / srcHeight });
                                        }
                                    }
                                    catch(Exception e)
                                    {
                                        Vegas.COM.LogEvent(String.Format(CultureInfo.CurrentCulture, "Failed: calcHomography ({0})", e.Message));
                                        // This return leaves size at its 1x1 default, because size
                                        // is assigned only after the loop ends.
                                        return false;
                                    }

                                }
                            }
                        }
                        ++iLine;
                    }
                }
            }
            catch (Exception e)
            {
                Vegas.COM.LogEvent(String.Format(CultureInfo.CurrentCulture, "Mocha import Failed:  ({0})", e.Message));
                return false;
            }
            // Each valid row keyframes all four corners, including the reference row, so the
            // counts match whenever at least one row was read.
            var count = corners[0].Keyframes.Count;
            bSucces = count > 0 && count == corners[1].Keyframes.Count && count == corners[2].Keyframes.Count && count == corners[3].Keyframes.Count;
            size = new OFXInteger2D { X = srcWidth, Y = srcHeight };

            return iEndKeyFrame > iKeyFrame && bSucces;
        }

        /// <summary>
        /// Every valid shape row becomes a keyframe at its frame on the curve, width, height, scale
        /// and location. There is no existence check here: a missing file makes File.OpenText
        /// throw, and the catch logs it and returns false.
        /// </summary>
        internal static bool AnimatedCopyFromMochaShapeFile(ref OFXDouble2DParameter mLoc, ref OFXDoubleParameter mWidth, ref OFXDoubleParameter mHeight, ref OFXDouble2DParameter mScale, ref OFXCustomParameter mCurve, string shapeFile, out OFXInteger2D size)
        {
            size = new OFXInteger2D { X = 1, Y = 1 };
            MochaSection iSection = MochaSection.OutSide;
            int iKeyFrame = -1;
            int iEndKeyFrame = -1;
            int srcWidth = 1;
            int srcHeight = 1;
            // Records the frame of the first valid row, which the single-keyframe case below reads
            // back.
            Timecode firstkeyframe = null;

            try
            {
                // Read file
                using (StreamReader sr = File.OpenText(shapeFile))
                {

                    string s;
                    int iLine = 0;
                    while ((s = sr.ReadLine()) != null)
                    {
                        int iKeyPos = -1;
                        if ((iKeyPos = s.IndexOf("End of Keyframe Data")) != -1)
                        {
                            iEndKeyFrame = iLine;
                            iSection = MochaSection.OutSide;
                        }
                        else if ((iKeyPos = s.IndexOf("Keyframe Data")) != -1)
                        {
                            iKeyFrame = iLine;
                            iSection = MochaSection.Header;
                        }
                        else if ((iKeyPos = s.IndexOf("Source Width")) != -1)
                        {
                            iSection = MochaSection.Header;
                            int.TryParse(GetNumbers(s), out srcWidth);
                        }
                        else if ((iKeyPos = s.IndexOf("Source Height")) != -1)
                        {
                            iSection = MochaSection.Header;
                            int.TryParse(GetNumbers(s), out srcHeight);
                        }
                        else if ((iKeyPos = s.IndexOf("Shape data")) != -1)
                        {
                            iSection = MochaSection.Shape;
                        }
                        // Unlike the corner-based import, every row is fitted on its own, with no
                        // reference shape and no homography.
                        if (iSection == MochaSection.Shape)
                        {
                            int frame;
                            Utilities.AnchorData[] bzPoints;
                            if (GetBezierPoints(s, out frame, out bzPoints, false))
                            {
                                Timecode keyframe = Timecode.FromFrames(frame);
                                double width, height, centerx, centery;
                                // The fit's bounding values are keyframed on width, height, scale
                                // and location at the row's frame.
                                bzPoints = Utilities.AutoFitBezierCurve(bzPoints, out width, out height, out centerx, out centery);
                                var encodedPoints = Utilities.EncodeAnchorData4BzmaskingPlugin(bzPoints);
                                mCurve.SetValueAtTime(keyframe, encodedPoints);
                                mWidth.SetValueAtTime(keyframe, width);
                                mHeight.SetValueAtTime(keyframe, height);
                                mScale.SetValueAtTime(keyframe, new OFXDouble2D { X = width, Y = height });
                                mLoc.SetValueAtTime(keyframe, new OFXDouble2D { X = centerx, Y = centery });
                                // Set only once, so it keeps the first valid row's frame.
                                if (firstkeyframe == (Timecode)null)
                                {
                                    firstkeyframe = keyframe;
                                }

                            }
                        }
                        ++iLine;
                    }
                }
            }
            catch (Exception e)
            {
                Vegas.COM.LogEvent(String.Format(CultureInfo.CurrentCulture, "Mocha import Failed:  ({0})", e.Message));
                return false;
            }
            // Scale is not part of this comparison, although it is keyframed on every row
            // alongside the others.
            var count = mCurve.Keyframes.Count;
            bool bSucces = count > 0 && count == mWidth.Keyframes.Count && count == mHeight.Keyframes.Count && count == mLoc.Keyframes.Count;
            // With exactly one keyframe, the value is copied out before animation is switched off,
            // so the keyframed value is not lost.
            if (count == 1)
            {
                // If there is only 1 keyframe, do not make it animated!
                mCurve.Value = mCurve.GetValueAtTime(firstkeyframe);
                mWidth.Value = mWidth.GetValueAtTime(firstkeyframe);
                mHeight.Value = mHeight.GetValueAtTime(firstkeyframe);
                mScale.Value = mScale.GetValueAtTime(firstkeyframe);
                mLoc.Value = mLoc.GetValueAtTime(firstkeyframe);
                mCurve.IsAnimated = false;
                mWidth.IsAnimated = false;
                mHeight.IsAnimated = false;
                mScale.IsAnimated = false;
                mLoc.IsAnimated = false;
            }
            // Here the size is assigned even when the keyframe counts differ; only the catch path
            // leaves it at 1x1.
            size = new OFXInteger2D { X = srcWidth, Y = srcHeight };

            // Both conditions must hold: the end marker follows the start marker, and the compared
            // parameters have the same non-zero keyframe count.
            return iEndKeyFrame > iKeyFrame && bSucces;
        }

    }
}
