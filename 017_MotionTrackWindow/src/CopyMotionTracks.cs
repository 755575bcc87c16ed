/*
 * Converts four tracked corner positions into keyframes on the parameters of other video effects:
 * picture-in-picture, the masking effect, the stabilizer and a generic corner-based effect. The
 * instance methods get their pixel geometry from the constructor. CopyKeyframesParametric breaks
 * each tracked frame into location, rotation, scale, Y scale and shear through the native
 * calcTransformationParameter call. CopyKeyframesPerHomography instead maps target points through
 * a per-frame homography from calcHomography. The static entry points find the named parameters on
 * an effect, choose one or both paths from the tracking model and the effect's mode choice, and
 * then set that effect's mode choices.
 */
using CalsaVel.Vegas;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MotionTrackWindow
{
    /// <summary>
    /// Instances hold two sizes: the size of the target effect's space and the size of the
    /// tracker's space. Normalized coordinates are multiplied by these sizes to get pixels before
    /// the native calls, and pixel results are divided by the target size when written back.
    /// </summary>
    class CopyMotionTracks
    {
        /// <summary>
        /// Multiplier that turns tracker corner values into pixels. It is 1 when the tracker values
        /// are already in pixels, so they pass through unchanged.
        /// </summary>
        private int widthTracker;
        /// <summary>
        /// Target pixel width. The native calls receive it, and results are divided by it to
        /// normalize them.
        /// </summary>
        private int width;
        private int heightTracker;
        private int height;

        /// <summary>
        /// Indices into the six-element array that calcTransformationParameter fills: location X
        /// and Y, rotation, scale, Y scale and shear. Both branches of CopyKeyframesParametric read
        /// the array through these indices.
        /// </summary>
        private const int iLocationX = 0;
        private const int iLocationY = 1;
        private const int iRotation = 2;
        private const int iScale = 3;
        private const int iScaleY = 4;
        private const int iShear = 5;
        /// <summary>
        /// A tracker size of zero means the tracker shares the target size. For example, new
        /// CopyMotionTracks(1920, 1080) gives tracker 1920x1080, while (1920, 1080, 1, 1)
        /// multiplies tracker values by 1 and so treats them as pixels already.
        /// </summary>
        internal CopyMotionTracks(int width, int height, int widthTracker = 0, int heightTracker = 0)
        {
            this.width = width;
            this.height = height;
            this.widthTracker = widthTracker == 0 ? width : widthTracker; // e.g. Screen project size that does not correspond to project size
            this.heightTracker = heightTracker == 0 ? height : heightTracker;
        }

        /// <summary>
        /// Collects the keyframe times of all the given parameters into one ascending set, and the
        /// SortedSet drops duplicates. For example, corner keys at frames 0 and 5 plus keys at
        /// frames 5 and 10 give {0, 5, 10}. Callers then read every corner at each of these times,
        /// so a corner with no key at a time is read through GetValueAtTime.
        /// </summary>
        private SortedSet<Timecode> GetTimes(OFXDouble2DParameter[] positions)
        {
            SortedSet<Timecode> times = new SortedSet<Timecode>();

            foreach (OFXDouble2DParameter param in positions)
            {
                foreach (OFXDouble2DKeyframe key in param.Keyframes)
                {
                    times.Add(key.Time);
                }
            }

            return times;
        }

        /// <summary>
        /// Writes one keyframe per tracked time to each non-null target parameter. Each frame's
        /// value is the transform from the corners at offsetTracker to the corners at that time,
        /// combined with a start value. The start value is either read from the target's current
        /// value or, with overrideInitValues, computed as the transform from the full target frame
        /// to the tracked quad. Passing null for a parameter switches that channel off. It returns
        /// false on bad input or when a native call throws, and keyframes already written by then
        /// stay in place.
        /// </summary>
        internal bool CopyKeyframesParametric(OFXDouble2DParameter[] cornersOfTracker, Timecode offsetTracker, Timecode offsetTargetEvent,
                        ref OFXDouble2DParameter locationParams,
                        ref OFXDoubleParameter rotationParams,
                        ref OFXDoubleParameter scaleParams,
                        ref OFXDoubleParameter scaleYParams,
                        ref OFXDoubleParameter shearParams, bool overrideInitValues = false)
        {
            // Exactly four corners are required, because every loop below indexes corners 0 to 3
            // and fills eight-element coordinate arrays.
            if (cornersOfTracker is null || cornersOfTracker.Length != 4) return false;
            bool bLocation = locationParams != null;
            bool bRotation = rotationParams != null;
            bool bScale = scaleParams != null;
            bool bScaleY = scaleYParams != null;
            bool bShear = shearParams != null;

            // With every channel null there is nothing to write, so the method returns false
            // before any native call.
            if (!bLocation && !bRotation && !bScale && !bScaleY && !bShear) return false;

            // origin of moving picture
            float[] referencePointA = new float[] { 0f, 0f };

            // Tracker corners at offsetTracker, in pixels, interleaved as x0, y0, ... x3, y3.
            // Every frame's transform is measured from this pose.
            float[] pixelPositionsFrom = new float[8];

            // Start values. Location and the additive channels (rotation, shear) start at 0 and
            // the scale channels start at 1, so a frame's result passes unchanged unless a branch
            // below replaces them.
            OFXDouble2D transformLocation = new OFXDouble2D() { X = 0.0, Y = 0.0 };
            double transformRotation = 0.0;
            double transformScale = 1.0;
            double transformScaleY = 1.0;
            double transformShear = 0.0;


            // Both are fixed at 1.0, so the multiplications and divisions that use them leave
            // values unchanged.
            double scaleLocationX = 1.0;
            double scaleLocationY = 1.0;

            // Builds the reference pose and sums its corners. Dividing by four afterwards gives
            // the centroid, which is the pivot passed to the native call. Example: corners (0.25,
            // 0.25), (0.75, 0.25), (0.75, 0.75), (0.25, 0.75) at 1920x1080 become (480, 270) ...
            // (480, 810), with centroid (960, 540).
            for (int i = 0; i < 4; ++i)
            {
                pixelPositionsFrom[2 * i] = this.widthTracker * (float)cornersOfTracker[i].GetValueAtTime(offsetTracker).X;
                pixelPositionsFrom[2 * i + 1] = this.heightTracker * (float)cornersOfTracker[i].GetValueAtTime(offsetTracker).Y;

                referencePointA[0] += pixelPositionsFrom[2 * i];
                referencePointA[1] += pixelPositionsFrom[2 * i + 1];
            }

            referencePointA[0] /= 4;
            referencePointA[1] /= 4;

            // In override mode the start values describe the full target frame mapped onto the
            // tracked quad, in place of the target's current values. Only rotation, scale, Y scale
            // and shear are taken over. Location stays (0, 0), so the per-frame location alone
            // decides the position.
            if (overrideInitValues)
            {
                // The target frame's corners in pixels, in the order (0, h), (w, h), (w, 0), (0,
                // 0). This array is passed as the source pose, with the tracked corners as the
                // destination.
                float[] referencePointTarget = new float[] { 0f, height, width, height, width, 0f, 0f, 0f };

                float[] arrTransformationParameter = new float[6];

                try
                {
                    // Only the first failure of the native call matters here, because the method
                    // returns immediately after logging it.
                    NativeMethods.calcTransformationParameter(width, height, referencePointTarget, referencePointA, pixelPositionsFrom, arrTransformationParameter);
                }
                catch (Exception ex)
                {
                    Vegas.COM.LogEvent(String.Format(CultureInfo.CurrentCulture, "Failed: calcTransformationParameter ({0})", ex.Message));
                    return false;
                }

                // The location entries of this result are not used. Only the four shape channels
                // become start values.
                transformRotation = arrTransformationParameter[iRotation];
                transformScale = arrTransformationParameter[iScale];
                transformScaleY = arrTransformationParameter[iScaleY];
                transformShear = arrTransformationParameter[iShear];
            }
            else
            {
                // Each channel's current value is read at offsetTargetEvent before its keyframes
                // are cleared. Clearing first would change what GetValueAtTime returns.
                if (bLocation)
                {
                    // compute center of pixel, due to different project sizes!
                    OFXDouble2D transformShift = locationParams.GetValueAtTime(offsetTargetEvent);

                    // Subtracts the normalized tracker centroid from the current location, so that
                    // adding each frame's location result restores the original position. Example:
                    // location 0.5 with centroid 960 at width 1920 gives 0.5 - 0.5 = 0, so frame
                    // values are the native location result unchanged.
                    transformLocation.X = transformShift.X / scaleLocationX- (referencePointA[0]) / width;
                    transformLocation.Y = transformShift.Y / scaleLocationY- (referencePointA[1]) / height;

                    // Clearing removes old keys, so that after this call only the keyframes
                    // written below exist on the channel.
                    if (locationParams.Keyframes.Count > 0) locationParams.Keyframes.Clear();
                }

                if (bRotation)
                {
                    transformRotation = rotationParams.GetValueAtTime(offsetTargetEvent);
                    if (rotationParams.Keyframes.Count > 0) rotationParams.Keyframes.Clear();
                }

                if (bScale)
                {
                    transformScale = scaleParams.GetValueAtTime(offsetTargetEvent);
                    if (scaleParams.Keyframes.Count > 0) scaleParams.Keyframes.Clear();
                }

                if (bScaleY)
                {
                    transformScaleY = scaleYParams.GetValueAtTime(offsetTargetEvent);
                    if (scaleYParams.Keyframes.Count > 0) scaleYParams.Keyframes.Clear();
                }

                if (bShear)
                {
                    transformShear = shearParams.GetValueAtTime(offsetTargetEvent);
                    if (shearParams.Keyframes.Count > 0) shearParams.Keyframes.Clear();
                }
            }


            // Moves tracker time onto the target's timeline. Example: tracker offset 10 s and
            // target offset 2 s give a shift of 8 s, so a tracker key at 12 s lands at 4 s.
            Timecode timeShift = offsetTracker - offsetTargetEvent;

            // Every corner is evaluated at each keyframe time of any corner, so all four corners
            // are available at each frame.
            SortedSet<Timecode> times = GetTimes(cornersOfTracker);

            foreach (Timecode time in times)
            {
                float[] pixelPositionsTo = new float[8];

                for (int i = 0; i < 4; ++i)
                {
                    OFXDouble2D key = cornersOfTracker[i].GetValueAtTime(time);

                    pixelPositionsTo[2 * i] = (float)key.X * widthTracker;
                    pixelPositionsTo[2 * i + 1] = (float)key.Y * heightTracker;
                }

                // Times that fall before the target's start have a negative frame count and are
                // skipped. Example: a tracker key at 5 s with a shift of 8 s maps to -3 s and is
                // not written.
                Timecode timeKeyframeTarget = time - timeShift;

                if (timeKeyframeTarget.FrameCount >= 0)
                {
                    float[] arrTransformationParameter = new float[6];

                    try
                    {
                        // Source is the reference pose and destination is this frame's pose, both
                        // pivoting on the same centroid. The result is the motion relative to
                        // offsetTracker, so the frame at offsetTracker itself yields the identity
                        // relative to the start values.
                        NativeMethods.calcTransformationParameter(width, height, pixelPositionsFrom, referencePointA, pixelPositionsTo, arrTransformationParameter);
                    }
                    catch (Exception ex)
                    {
                        Vegas.COM.LogEvent(String.Format(CultureInfo.CurrentCulture, "Failed: calcTransformationParameter ({0})", ex.Message));
                        return false;
                    }

                    // Additive channels (location, rotation, shear) add the start value, and scale
                    // channels multiply by it. With default start values each keyframe is just the
                    // native result.
                    if (bLocation) 
                        locationParams.SetValueAtTime(timeKeyframeTarget, new OFXDouble2D()  {
                            X  =  scaleLocationX*(arrTransformationParameter[iLocationX] + transformLocation.X), 
                            Y  =  scaleLocationY*(arrTransformationParameter[iLocationY] + transformLocation.Y)});
                    if (bRotation) rotationParams.SetValueAtTime(timeKeyframeTarget, arrTransformationParameter[iRotation] + transformRotation);
                    if (bScale) scaleParams.SetValueAtTime(timeKeyframeTarget, arrTransformationParameter[iScale] * transformScale);
                    if (bScaleY) scaleYParams.SetValueAtTime(timeKeyframeTarget, arrTransformationParameter[iScaleY] * transformScaleY);
                    if (bShear) shearParams.SetValueAtTime(timeKeyframeTarget, arrTransformationParameter[iShear] + transformShear);
                }

            }

            // The tolerance for thinning location keys is a quarter pixel in normalized units,
            // capped at 0.0001. At 1920x1080 that gives min(0.00013, 0.0001) = 0.0001, and at 3840
            // wide it gives about 0.000065.
            double minDistance = Math.Min(0.25 / Math.Max(width, height), 0.0001);

            if (bLocation) locationParams.ReduceKeyframes(minDistance);
            // The other channels are not in normalized pixel units, so they use the fixed 0.0001
            // tolerance.
            minDistance = 0.0001;
            if (bRotation) rotationParams.ReduceKeyframes(minDistance);
            if (bScale) scaleParams.ReduceKeyframes(minDistance);
            if (bScaleY) scaleYParams.ReduceKeyframes(minDistance);
            if (bShear) shearParams.ReduceKeyframes(minDistance);
            return true;
        }

        // No Global transformation since Homography

        internal bool CopyKeyframesPerHomography(OFXDouble2DParameter[] cornersOfTracker, ref OFXDouble2DParameter[] cornersParams, Timecode offsetTracker, Timecode offsetTargetEvent, bool overrideInitValues = false, bool resetExistingKeyframes = true)
        {
            // Writes corner or point keyframes without splitting them into parameters. Normally
            // each target point at offsetTargetEvent is mapped through the homography from the
            // reference tracker pose to each frame's pose. With overrideInitValues, the tracked
            // corners (four targets) or their centroid (one target) are written directly. It needs
            // exactly four tracker corners and at least one target. It returns false when the
            // homography or key reduction throws.
            if (cornersOfTracker is null || cornersOfTracker.Length != 4 || cornersParams is null || cornersParams.Length == 0) return false;

            // store data normalized image upper left/upper right lower right/lower left
            // as a 3x3 matrix:
            //             | xAx   yAx    1 |
            // srcCoords = | xAy   yAy    1 |
            //             | xBx   yBx    1 |
            //              xBy   yBy    1 | 

            double scaleParamX = cornersParams[0] == null ? 1.0 : (double)cornersParams[0].DisplayMax.X - cornersParams[0].DisplayMin.X; // no scaling needed, but then donot use it like this!!
            // The parameter range (DisplayMax - DisplayMin) of the first target scales values in
            // and out of pixel space. A null first target uses a range of 1.
            double scaleParamY = cornersParams[0] == null ? 1.0 : (double)cornersParams[0].DisplayMax.Y - cornersParams[0].DisplayMin.Y;


            // Target points at offsetTargetEvent in pixels, two floats per target parameter. They
            // are read before clearing, which is why clearing happens inside the same loop after
            // the read.
            float[] pixelPositionsTarget = new float[2 * cornersParams.Length];
            float[] pixelPositionsFrom = new float[8];

            // if overrideInitValues - this is the only allowed mode;
            // target:
            for (int i = 0; i < cornersParams.Length; ++i)
            {
                // x, y in pixel
                pixelPositionsTarget[2 * i] = this.width * (float)(cornersParams[i].GetValueAtTime(offsetTargetEvent).X / scaleParamX);
                // Every entry of cornersParams is dereferenced here, so each one must be non-null.
                pixelPositionsTarget[2 * i + 1] = this.height * (float)(cornersParams[i].GetValueAtTime(offsetTargetEvent).Y / scaleParamY);

                // Uses the non-short-circuit &, so the count is evaluated even when
                // resetExistingKeyframes is false. The result is the same either way.
                if (cornersParams[i].Keyframes.Count > 0 & resetExistingKeyframes) cornersParams[i].Keyframes.Clear();
            }


            // tracker:
            for (int i = 0; i < 4; ++i)
            {
                // The reference tracker pose at offsetTracker. Each frame's homography maps from
                // this pose.
                pixelPositionsFrom[2 * i] = widthTracker * (float)cornersOfTracker[i].GetValueAtTime(offsetTracker).X;
                pixelPositionsFrom[2 * i + 1] = heightTracker * (float)cornersOfTracker[i].GetValueAtTime(offsetTracker).Y;
            }

            // The same time mapping as in CopyKeyframesParametric: target time = tracker time -
            // (offsetTracker - offsetTargetEvent). Negative results are skipped.
            Timecode timeShift = offsetTracker - offsetTargetEvent;

            SortedSet<Timecode> times = GetTimes(cornersOfTracker);

            foreach (Timecode time in times)
            {
                float[] pixelPositionsTo = new float[8];

                for (int i = 0; i < 4; ++i)
                {
                    OFXDouble2D key = cornersOfTracker[i].GetValueAtTime(time);

                    pixelPositionsTo[2 * i] = (float)key.X * widthTracker;
                    pixelPositionsTo[2 * i + 1] = (float)key.Y * heightTracker;
                }

                Timecode timeKeyframeTarget = time - timeShift;

                if (timeKeyframeTarget.FrameCount >= 0)
                {
                    // This branch copies tracked positions as they are, and no homography is
                    // computed.
                    if (overrideInitValues)
                    {
                        // A single target gets the corner centroid. For example, pixel corners
                        // averaging (960, 540) on a 1920x1080 target with range 0..1 are written
                        // as (0.5, 0.5) plus DisplayMin.
                        if (cornersParams.Length == 1)
                        {
                            float xs =  0.25f*(pixelPositionsTo[0] + pixelPositionsTo[2] + pixelPositionsTo[4] + pixelPositionsTo[6]);
                            float ys =  0.25f*(pixelPositionsTo[1] + pixelPositionsTo[3] + pixelPositionsTo[5] + pixelPositionsTo[7]);

                            cornersParams[0].SetValueAtTime(timeKeyframeTarget, new OFXDouble2D() 
                            { X  =   scaleParamX*xs/width + cornersParams[0].DisplayMin.X,
                              Y  =   scaleParamY*ys/height + cornersParams[0].DisplayMin.Y});
                        }
                        else
                        {
                            // Four targets take the four tracked corners in order. The offset
                            // comes from the first target's DisplayMin for all four.
                            if (cornersParams.Length == 4)
                            {
                                for (int i = 0; i < cornersParams.Length; ++i)
                                {
                                    cornersParams[i].SetValueAtTime(timeKeyframeTarget, new OFXDouble2D()
                                    { X  =   scaleParamX*pixelPositionsTo[2 * i]/width + cornersParams[0].DisplayMin.X,
                                      Y  =   scaleParamY *pixelPositionsTo[1 + 2 * i]/height + cornersParams[0].DisplayMin.Y});
                                }

                            }
                            else
                            {
                                // Other target counts write nothing in this mode, and the method
                                // still goes on to return true.
                                Vegas.COM.LogEvent("Error:  Failed: overrideInitValues: not implemented");
                            }

                        }
                    }
                    else
                    {
                        // get homography:
                        float[] homography = new float[9];

                        try
                        {
                            // The homography is estimated from four point pairs, reference pose to
                            // this frame's pose, and stored as a row-major 3x3 matrix in nine
                            // floats.
                            NativeMethods.calcHomography(pixelPositionsFrom, pixelPositionsTo, homography, 4);

                            for (int i = 0; i < cornersParams.Length; ++i)
                            {
                                float x0 = pixelPositionsTarget[2 * i], y0 = pixelPositionsTarget[2 * i + 1];

                                // Projective mapping: (x, y) = (h0·x0 + h1·y0 + h2, h3·x0 + h4·y0
                                // + h5) divided by (h6·x0 + h7·y0 + h8). The reciprocal is
                                // computed once and used for both coordinates.
                                float h33 = 1.0f / (homography[6] * x0 + homography[7] * y0 + homography[8]);
                                float x = h33 * (homography[0] * x0 + homography[1] * y0 + homography[2]);
                                float y = h33 * (homography[3] * x0 + homography[4] * y0 + homography[5]);

                                // Normalizes by the target size and parameter range.
                                cornersParams[i].SetValueAtTime(timeKeyframeTarget, new OFXDouble2D() {X   =   scaleParamX * x/width , Y  =   scaleParamY *y/height});
                            }
                        }
                        catch (Exception ex)
                        {
                            Vegas.COM.LogEvent(String.Format(CultureInfo.CurrentCulture, "Failed: calcHomography ({0})", ex.Message));
                            return false;
                        }
                    }

                }

            }

            // The same quarter-pixel tolerance capped at 0.0001 as for location in
            // CopyKeyframesParametric.
            double minDistance = Math.Min(0.25 / Math.Max(width, height), 0.0001);

            // Reduction is attempted for each target in turn. A failure stops the loop and returns
            // false, and targets after that one stay unreduced.
            foreach (OFXDouble2DParameter param in cornersParams)
            {
                try
                {
                    param.ReduceKeyframes(minDistance);
                }
                catch (Exception ex)
                {
                    Vegas.COM.LogEvent(String.Format(CultureInfo.CurrentCulture, "Reduction failed for ({0}, {1}):  ({2})", param.ToString(), minDistance, ex.Message));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Drives one 2D location either with perspective, as a one-point
        /// CopyKeyframesPerHomography, or through CopyKeyframesParametric with only the location
        /// channel.
        /// </summary>
        internal bool CopyToGenericLocation(OFXDouble2DParameter[] corners, Timecode offsetTracker, ref OFXDouble2DParameter locationParams, Timecode offsetTargetEvent,
            bool usePerspective = false, bool overrideInitValues = false)
        {
            bool ret = true;
            if (usePerspective)
            {
                // Wrapping the parameter in a one-element array makes the homography path treat it
                // as a single point. In override mode that point is the corner centroid.
                OFXDouble2DParameter[] cornersGeneric = new OFXDouble2DParameter[] { locationParams };
                
                ret = CopyKeyframesPerHomography(corners, ref cornersGeneric, offsetTracker, offsetTargetEvent, overrideInitValues);

                // Hands the array element back through the caller's ref argument.
                locationParams = cornersGeneric[0];
            }
            else
            {
                OFXDoubleParameter nullParam = null;
                // One null local fills all four unused ref slots. The callee only tests them for
                // null, so these channels are switched off.
                ret = CopyKeyframesParametric(corners, offsetTracker, offsetTargetEvent, ref locationParams, ref nullParam, ref nullParam, ref nullParam, ref nullParam, overrideInitValues);
            }
            return ret;
        }

        /// <summary>
        /// Drives only rotation by disabling location and the other shape channels in
        /// CopyKeyframesParametric.
        /// </summary>
        internal bool CopyToGenericRotation(OFXDouble2DParameter[] corners, Timecode offsetTracker, ref OFXDoubleParameter rotationParams, Timecode offsetTargetEvent,
            bool overrideInitValues = false)
        {
            OFXDouble2DParameter nullParam = null;
            OFXDoubleParameter nullParam2 = null;
            return CopyKeyframesParametric(corners, offsetTracker, offsetTargetEvent, ref nullParam, ref rotationParams, ref nullParam2, ref nullParam2, ref nullParam2, overrideInitValues);
        }

        /// <summary>
        /// Configures the stabilizer effect to use external motion data. The four tracker corners
        /// are copied into its four motion-data parameters as pixels, and its reference frame and
        /// mode parameters are set. The parameters are then announced as changed so the effect
        /// picks up the new values.
        /// </summary>
        internal static bool CopyToStabilize(OFXDouble2DParameter[] corners, GtModelAlgorithm transformation, 
                        Timecode reference, string sourceFx, Effect stabiFX, OFXInteger2D size2d)
        {
            // Wrong corner counts and effects other than the one whose plug-in ID equals
            // Utilities.stabilizeId are rejected before any parameter is touched.
            if (corners == null || corners.Length != 4 || stabiFX == null || stabiFX.PlugIn.UniqueID != Utilities.stabilizeId)
            {
                Vegas.COM.LogEvent("Warning: No Stabi FX or tracking data");
                return false;
            }

            OFXIntegerParameter stabiParamApplyMtd =  stabiFX.OFXEffect.FindParameterByName("ApplyExternalMotion") as OFXIntegerParameter;
            OFXInteger2DParameter stabiParamWindowSize =  stabiFX.OFXEffect.FindParameterByName("ExternalProjectSize") as OFXInteger2DParameter;
            OFXDouble2DParameter[] stabiParamMotionData =  new OFXDouble2DParameter[4];
            stabiParamMotionData[0] =   stabiFX.OFXEffect.FindParameterByName("ExternalMotionData1") as OFXDouble2DParameter;
            stabiParamMotionData[1] =   stabiFX.OFXEffect.FindParameterByName("ExternalMotionData2") as OFXDouble2DParameter;
            stabiParamMotionData[2] =   stabiFX.OFXEffect.FindParameterByName("ExternalMotionData3") as OFXDouble2DParameter;
            stabiParamMotionData[3] =   stabiFX.OFXEffect.FindParameterByName("ExternalMotionData4") as OFXDouble2DParameter;

            // Only the apply switch and the four motion-data parameters are checked here.
            if (  stabiParamApplyMtd == null || stabiParamMotionData[0] == null|| stabiParamMotionData[1] == null|| stabiParamMotionData[2] == null|| stabiParamMotionData[3] == null)
            {
                Vegas.COM.LogEvent("Warning: Inkompabile Stabi FX");
                return false;
            }

            stabiParamWindowSize.Value = size2d;
            // When Utilities.IsMocha reports the source, the multiplier is 1 and the values are
            // copied as they are. Otherwise normalized values are multiplied by the given size.
            // Example: x 0.25 with size 1920 becomes 480.
            int width = Utilities.IsMocha(sourceFx) ? 1 : size2d.X;
            int height = Utilities.IsMocha(sourceFx) ? 1 : size2d.Y;


            // Implementation:
            for (int i = 0; i < 4; ++i)
            {
                // Each motion-data parameter is cleared first, so only the tracker's keys remain.
                // Keys are copied at their own times, with no offset between events.
                stabiParamMotionData[i].Keyframes.Clear();
                for (int idx = 0; idx < corners[i].Keyframes.Count; ++idx)
                {
                    OFXDouble2DKeyframe key =  corners[i].Keyframes[idx];
                    Timecode tc = key.Time;

                    stabiParamMotionData[i].SetValueAtTime(tc, new OFXDouble2D() { X  =   key.Value.X * width, Y  =   key.Value.Y * height });
                }
            }
            // Turns on use of the external motion that was just written.
            stabiParamApplyMtd.Value = 1;

            // set other params:
            OFXIntegerParameter stabiParamStaticReference =  stabiFX.OFXEffect.FindParameterByName("StaticReference") as OFXIntegerParameter;
            // The reference timecode is stored as a frame count.
            stabiParamStaticReference.Value =  (int)reference.FrameCount;

            OFXIntegerParameter stabiParamRansac =  stabiFX.OFXEffect.FindParameterByName("Ransac") as OFXIntegerParameter;
            stabiParamRansac.Value = 0;

            OFXChoiceParameter stabiParamStabilizeMode =  stabiFX.OFXEffect.FindParameterByName("StabilizeMode") as OFXChoiceParameter;
            // Choices are picked by their Index value rather than by array position. Array.Find
            // returns null if no choice has that index.
            stabiParamStabilizeMode.Value =  Array.Find(stabiParamStabilizeMode.Choices, delegate (OFXChoice x) { return x.Index == 1; });

            OFXIntegerParameter stabiParamGeometricModel =  stabiFX.OFXEffect.FindParameterByName("GeometricModel") as OFXIntegerParameter;
            stabiParamGeometricModel.Value = 1;

            OFXChoiceParameter stabiParamMotionCompensation =  stabiFX.OFXEffect.FindParameterByName("MotionCompensation") as OFXChoiceParameter;
            // This choice is looked up in the MotionCompensation choices.
            stabiParamMotionCompensation.Value =  Array.Find(stabiParamMotionCompensation.Choices, delegate (OFXChoice x) { return x.Index == 0; });

            // update GUI - Parameters:
            stabiFX.OFXEffect.AllParametersChanged();

            return true;
        }

        /// <summary>
        /// Maps the tracker onto the picture-in-picture effect. Perspective is used when the
        /// tracking model is Homography or the effect's KeepProportions choice already has index 2;
        /// in that case the four corner parameters receive keyframes through
        /// CopyKeyframesPerHomography. Otherwise location, angle, scale and, for Affine, Y scale
        /// and shear receive keyframes through CopyKeyframesParametric, with fewer channels for
        /// simpler models.
        /// </summary>
        internal static bool CopyToPip(OFXDouble2DParameter[] corners, GtModelAlgorithm transformation,  Timecode offsetTracker,
                string sourceFx, Effect pipFX, Timecode offsetPipEvent, bool pipPositionShouldEqualTracker = false)
        {
            // The effect is identified by its plug-in unique ID. Any other effect is rejected.
            if (corners == null || corners.Length != 4 || pipFX == null || pipFX.PlugIn.UniqueID != "{Svfx:com.vegascreativesoftware:pictureinpicture}")
            {
                Vegas.COM.LogEvent("Warning: No PiP FX or tracking data");
                return false;
            }

            Timecode shift = offsetTracker - offsetPipEvent;

            OFXChoiceParameter pipKeepProportions =  pipFX.OFXEffect.FindParameterByName("KeepProportions") as OFXChoiceParameter;
            OFXDouble2DParameter pipOfsetPosition =  pipFX.OFXEffect.FindParameterByName("Location") as OFXDouble2DParameter;
            OFXDoubleParameter pipRotation =  pipFX.OFXEffect.FindParameterByName("Angle") as OFXDoubleParameter;
            OFXDoubleParameter pipScale =  pipFX.OFXEffect.FindParameterByName("Scale") as OFXDoubleParameter;
            OFXDoubleParameter pipScaleY =  pipFX.OFXEffect.FindParameterByName("DistortionScaleY") as OFXDoubleParameter;
            OFXDoubleParameter pipShear =  pipFX.OFXEffect.FindParameterByName("DistortionShear") as OFXDoubleParameter;

            // size
            OFXDouble2DParameter pipDistortionHgSize =  pipFX.OFXEffect.FindParameterByName("DistortionHgSize") as OFXDouble2DParameter;

            if (   pipKeepProportions == null || pipOfsetPosition == null || pipRotation == null || pipScale == null ||  pipScaleY == null
                || pipShear == null || pipDistortionHgSize is null)
            {
                Vegas.COM.LogEvent("Warning: Incompatible PiP FX");
                return false;
            }

            // Both the target and the tracker use the effect's DistortionHgSize, truncated to
            // integers, as pixel space.
            int screenWidth = (int)pipDistortionHgSize.Value.X;
            int screenHeight = (int)pipDistortionHgSize.Value.Y;
            int width = screenWidth;
            int height = screenHeight;

            CopyMotionTracks ctm = new CopyMotionTracks(screenWidth, screenHeight);

            // When the source is reported by IsMocha, tracker values are multiplied by 1, so they
            // are treated as pixels already. width and height drop to 1 to mark this case for the
            // seeding code below.
            if (Utilities.IsMocha(sourceFx))
            {
                ctm = new CopyMotionTracks(screenWidth, screenHeight, 1, 1);
                width = 1;
                height = 1;
            }

            OFXChoice indexChoice = pipKeepProportions.Value;

            // Index 2 of KeepProportions is the choice this method treats as already perspective.
            // It also switches the effect to that choice when the model demands perspective.
            bool homographySelected = indexChoice.Index == 2;



            // now set keyframes for corresponding parameter:
            bool usePerspective = transformation == GtModelAlgorithm.Homography | homographySelected;
            // The non-short-circuit | on two bools gives the same result as ||.
            if (usePerspective)
            {
                // switch FX parameter value:
                if (!homographySelected)
                {
                    // Switches the effect into the corner mode before corners are written.
                    pipKeepProportions.Value =  Array.Find(pipKeepProportions.Choices, delegate (OFXChoice x) { return x.Index == 2; });
                }

                // use corners not Location:
                string[] cornersStr = new string[] { "CornerTL", "CornerTR", "CornerBR", "CornerBL" };
                // The names are the corner parameters in the same TL, TR, BR, BL order as the
                // tracker corners.
                OFXDouble2DParameter[] pipCorners = new OFXDouble2DParameter[4];
                for (int i = 0; i < 4; ++i)
                {
                    pipCorners[i] =  pipFX.OFXEffect.FindParameterByName(cornersStr[i]) as OFXDouble2DParameter;

                    //start with 1st value:
                    if (pipPositionShouldEqualTracker)
                    {
                        // Optional seeding: each corner gets the tracker's corner value at
                        // offsetPipEvent. CopyKeyframesPerHomography then reads these seeded
                        // values as the points to map, so the corners follow the tracked quad from
                        // where it is. Without seeding, the effect's current corners are mapped.
                        if( screenWidth == width && screenHeight == height)
                            pipCorners[i].SetValueAtTime(offsetPipEvent, corners[i].GetValueAtTime(offsetTracker));
                        else
                        {
                            // In the case reported by IsMocha, tracker values are divided by the
                            // effect size before they are stored as normalized corners.
                            OFXDouble2D pt = corners[i].GetValueAtTime(offsetTracker);
                            pt.X /= screenWidth;
                            pt.Y /= screenHeight;
                            pipCorners[i].SetValueAtTime(offsetPipEvent, pt);
                        }
                    }
                }

                // Override is off and reset is on, so existing corner keys are read as targets and
                // then replaced.
                return ctm.CopyKeyframesPerHomography(corners, ref pipCorners, offsetTracker, offsetPipEvent, false, true);
            }

            // GOOD; also for affine transformation; 
            bool usePerspectiveOff  =   indexChoice.Index == 0;
            // Affine needs the Y scale and shear channels. If KeepProportions has index 0, it is
            // switched to index 1 first.
            if (transformation == GtModelAlgorithm.Affine) // Vegas use Perspective and this PiP FX does not support affine transformation...
            {
                // switch FX parameter value:
                if (usePerspectiveOff)
                {
                    pipKeepProportions.Value =  Array.Find(pipKeepProportions.Choices, delegate (OFXChoice x) { return x.Index == 1; });
                }

                // Each frame writes all five channels, combined with the effect's current values
                // as start values.
                return ctm.CopyKeyframesParametric(corners, offsetTracker, offsetPipEvent, ref pipOfsetPosition, ref pipRotation, ref pipScale, ref pipScaleY, ref pipShear);
            }

            // target fits here; for other models we estimate afterwards the closest fit to the given transformation model.

            OFXDoubleParameter nullParam = null;
            bool ok = false;
            // Translation writes location only. RigidMotion adds angle. Any other remaining model
            // writes location, angle and scale.
            if (transformation == GtModelAlgorithm.Translation)
            {
                ok = ctm.CopyKeyframesParametric(corners, offsetTracker, offsetPipEvent, ref pipOfsetPosition, ref nullParam, ref nullParam, ref nullParam, ref nullParam);
            }
            else if (transformation == GtModelAlgorithm.RigidMotion)
            {
                ok = ctm.CopyKeyframesParametric(corners, offsetTracker, offsetPipEvent, ref pipOfsetPosition, ref pipRotation, ref nullParam, ref nullParam, ref nullParam);
            }
            else // A Similarity Transformation
            {
                ok = ctm.CopyKeyframesParametric(corners, offsetTracker, offsetPipEvent, ref pipOfsetPosition, ref pipRotation, ref pipScale, ref nullParam, ref nullParam);
            }

            // set yScale to zero:
            if (pipScaleY.Keyframes.Count > 0)
            {
                // Y scale and shear are not written by these models, so their old keys are removed
                // to keep them from acting on the result.
                pipScaleY.Keyframes.Clear();
            }
            if (pipShear.Keyframes.Count > 0)
            {
                pipShear.Keyframes.Clear();
            }

            return ok;
        }

        /// <summary>
        /// Copies the tracker corners unchanged onto an effect's four corner parameters, shifted in
        /// time. There is no geometry conversion, so both sides must use the same coordinate
        /// convention. Unlike the other static methods, this one does not check the plug-in ID.
        /// </summary>
        internal static bool Copy4MotionCompensation(OFXDouble2DParameter[] corners, Timecode offsetTracker, Effect fx, Timecode offsetFxEvent)
        {
            if (corners == null || corners.Length != 4 || fx == null)
            {
                Vegas.COM.LogEvent("Warning: No tracking data");
                return false;
            }

            // target time = tracker time - (offsetTracker - offsetFxEvent). Keys that land before
            // frame 0 are skipped.
            Timecode shift = offsetTracker - offsetFxEvent;

            string[] cornersStr = new string[] { "CornerTL", "CornerTR", "CornerBR", "CornerBL" };

            // insert motion event to corners position:
            OFXDouble2DParameter[] fxCorners = new OFXDouble2DParameter[4];
            for (int i = 0; i < 4; ++i)
            {
                fxCorners[i] =  (fx.OFXEffect.FindParameterByName(cornersStr[i]) as OFXDouble2DParameter);

                // Returns without logging. Corners processed before the missing one keep the keys
                // just written.
                if (fxCorners[i] == null) 
                    return false;
                // Insert
                fxCorners[i].SetValueAtTime(offsetFxEvent, corners[i].GetValueAtTime(offsetTracker));

                // After the value at the event offset is set, each tracker key is copied to its
                // shifted time. Existing keys on the effect are not cleared first.
                for (int idx = 0; idx < corners[i].Keyframes.Count; ++idx)
                {
                    OFXDouble2DKeyframe key =  corners[i].Keyframes[idx];
                    Timecode tc = key.Time - shift;

                    if (tc.FrameCount >= 0)
                        fxCorners[i].SetValueAtTime(tc, key.Value);
                }
            }

            return true;
        }

        /// <summary>
        /// Fills the tracking parameters of one mask slot, 0 to 4, in the masking effect. The four
        /// transform points always get keyframes through CopyKeyframesPerHomography. Then location,
        /// angle, width, height and shear get keyframes through CopyKeyframesParametric, as far as
        /// the tracking model allows. Last, the slot's ModeTrk choice is set to match the model.
        /// </summary>
        internal static bool CopyToBzMasking(OFXDouble2DParameter[] corners, GtModelAlgorithm transformation, Timecode offsetTracker, OFXInteger2D size,
            string sourceFx, Effect bzMaskFX, int maskNumber,Timecode offsetBzMaskEvent, bool BzMaskValuesShouldEqualTracker = false, bool resetExistingKeyframes = true)
        {
            // maskNumber selects the parameter name suffix. For example, mask 2 uses
            // "TrkTransformPoints_20", "_21", "_23", "_22" and "Angle_2".
            if (corners.Length != 4 || bzMaskFX == null || bzMaskFX.PlugIn.UniqueID != "{Svfx:com.vegascreativesoftware:bzmasking}" || maskNumber < 0 || maskNumber > 4)
            {
                Vegas.COM.LogEvent("Warning: No BzMasking FX or tracking data");
                return false;
            }

            // Unlike the other static methods, this one does not check corners for null before
            // reading its length.
            Timecode shift = offsetTracker - offsetBzMaskEvent;

            // Tonkeying
            string[] trackStr = new string[] { "TrkTransformPoints_" + maskNumber.ToString() + "0", "TrkTransformPoints_" + maskNumber.ToString() + "1", "TrkTransformPoints_" + maskNumber.ToString() + "3", "TrkTransformPoints_" + maskNumber.ToString() + "2" };
            // The names are filled with suffixes 0, 1, 3, 2, so tracker corner order TL, TR, BR,
            // BL lines up with the effect's point numbering.
            OFXDouble2DParameter[] bzMaskCorners = new OFXDouble2DParameter[4];
            for (int i = 0; i < 4; ++i)
            {
                bzMaskCorners[i] =  bzMaskFX.OFXEffect.FindParameterByName(trackStr[i]) as OFXDouble2DParameter;
            }

            OFXBooleanParameter bzMaskTrEna =  bzMaskFX.OFXEffect.FindParameterByName("Enable_" + maskNumber.ToString()) as OFXBooleanParameter;
            OFXDouble2DParameter bzMaskOfsetPos =  bzMaskFX.OFXEffect.FindParameterByName("Location_" + maskNumber.ToString()) as OFXDouble2DParameter;
            OFXDoubleParameter bzMaskRot =  bzMaskFX.OFXEffect.FindParameterByName("Angle_" + maskNumber.ToString()) as OFXDoubleParameter;
            OFXDoubleParameter bzMaskWidth =  bzMaskFX.OFXEffect.FindParameterByName("Width_" + maskNumber.ToString()) as OFXDoubleParameter;
            OFXDoubleParameter bzMaskHeigth =  bzMaskFX.OFXEffect.FindParameterByName("Height_" + maskNumber.ToString()) as OFXDoubleParameter;
            OFXDoubleParameter bzMaskShear =  bzMaskFX.OFXEffect.FindParameterByName("TrkShear_" + maskNumber.ToString()) as OFXDoubleParameter;
            OFXChoiceParameter bzMaskModeTrk =  bzMaskFX.OFXEffect.FindParameterByName("ModeTrk_" + maskNumber.ToString()) as OFXChoiceParameter;

            // The transform points and ModeTrk are not part of this check.
            if (bzMaskTrEna == null || bzMaskOfsetPos == null || bzMaskRot == null || bzMaskWidth == null|| bzMaskHeigth == null || bzMaskShear == null)
            {
                Vegas.COM.LogEvent("Warning: Inkompabile BzMasing FX");
                return false;
            }

            // The mask's pixel space comes from the size passed in by the caller, not from an
            // effect parameter.
            int bzMaskWidthPx = size.X;
            int bzMaskHeightPx = size.Y;
            int width = bzMaskWidthPx;
            int height = bzMaskHeightPx;

            // incoming data is already normed.....
            CopyMotionTracks ctm = new CopyMotionTracks(bzMaskWidthPx, bzMaskHeightPx);

            if (Utilities.IsMocha(sourceFx))
            {
                ctm = new CopyMotionTracks(bzMaskWidthPx, bzMaskHeightPx, 1, 1);
                width = 1;
                height = 1;
            }

            // Starts true and is chained with &&, so after a failed copy the later copy calls are
            // skipped. Mode choices are still set afterwards.
            bool ok = true;
            // start value needed by all transforms
            if (BzMaskValuesShouldEqualTracker)
            {
                for (int i = 0; i < 4; ++i)
                {
                    // The same seeding as in CopyToPip. In the case reported by IsMocha, values
                    // are divided by the size to normalize them; otherwise they are copied
                    // directly.
                    if (bzMaskWidthPx == width && bzMaskHeightPx == height)
                        bzMaskCorners[i].SetValueAtTime(offsetBzMaskEvent, corners[i].GetValueAtTime(offsetTracker));
                    else
                    {
                        OFXDouble2D pt = corners[i].GetValueAtTime(offsetTracker);
                        pt.X /= bzMaskWidthPx;
                        pt.Y /= bzMaskHeightPx;
                        bzMaskCorners[i].SetValueAtTime(offsetBzMaskEvent, pt);
                    }
                }
            }

            // The points are written first for every model, because later steps only add the
            // parametric channels and the mode.
            ok = ok && ctm.CopyKeyframesPerHomography(corners, ref bzMaskCorners, offsetTracker, offsetBzMaskEvent,false,resetExistingKeyframes);

            // we need the correct value at start in all cases:
            if (transformation >= GtModelAlgorithm.Affine) // Definition Sony {similarity; affine; homography}
            {
                // Taken for Affine and any model with a higher enum value. The flag that seeds the
                // points also switches the parametric start values to the full-frame-to-quad
                // transform.
                ok = ok && ctm.CopyKeyframesParametric(corners, offsetTracker, offsetBzMaskEvent, ref bzMaskOfsetPos, ref bzMaskRot, ref bzMaskWidth, ref bzMaskHeigth, ref bzMaskShear, BzMaskValuesShouldEqualTracker);

                bzMaskModeTrk.Value =  Array.Find(bzMaskModeTrk.Choices, delegate (OFXChoice x) { return x.Index == 2; });
            }
            else if (transformation == GtModelAlgorithm.Similarity)
            {
                // Similarity writes location, angle and width. The height and shear keys left over
                // from earlier runs are cleared below.
                OFXDoubleParameter nullParam = null;
                ok = ok && ctm.CopyKeyframesParametric(corners, offsetTracker, offsetBzMaskEvent, ref bzMaskOfsetPos, ref bzMaskRot, ref bzMaskWidth, ref nullParam, ref nullParam, BzMaskValuesShouldEqualTracker);

                // remove possible old keyframes:
                if (bzMaskHeigth.Keyframes.Count > 0)
                {
                    bzMaskHeigth.Keyframes.Clear();
                }
                if (bzMaskShear.Keyframes.Count > 0)
                {
                    bzMaskShear.Keyframes.Clear();
                }

                bzMaskModeTrk.Value =  Array.Find(bzMaskModeTrk.Choices, delegate (OFXChoice x) { return x.Index == 2; });
            }
            else if (transformation == GtModelAlgorithm.RigidMotion)
            {
                // RigidMotion writes location and angle only and clears the width, height and
                // shear channels.
                OFXDoubleParameter nullParam = null;
                ok = ok && ctm.CopyKeyframesParametric(corners, offsetTracker, offsetBzMaskEvent, ref bzMaskOfsetPos, ref bzMaskRot, ref nullParam, ref nullParam, ref nullParam, BzMaskValuesShouldEqualTracker);

                // remove possible old keyframes:
                if (bzMaskWidth.Keyframes.Count > 0)
                {
                    bzMaskWidth.Keyframes.Clear();
                }
                if (bzMaskHeigth.Keyframes.Count > 0)
                {
                    bzMaskHeigth.Keyframes.Clear();
                }
                if (bzMaskShear.Keyframes.Count > 0)
                {
                    bzMaskShear.Keyframes.Clear();
                }
                bzMaskModeTrk.Value =  Array.Find(bzMaskModeTrk.Choices, delegate (OFXChoice x) { return x.Index == 1; });
            }
            else if (transformation == GtModelAlgorithm.Translation)
            {
                // Translation writes location only and clears every shape channel.
                OFXDoubleParameter nullParam = null;
                ok = ok && ctm.CopyKeyframesParametric(corners, offsetTracker, offsetBzMaskEvent, ref bzMaskOfsetPos, ref nullParam, ref nullParam, ref nullParam, ref nullParam, BzMaskValuesShouldEqualTracker);

                // remove possible old keyframes:
                if (bzMaskRot.Keyframes.Count > 0)
                {
                    bzMaskRot.Keyframes.Clear();
                }
                if (bzMaskWidth.Keyframes.Count > 0)
                {
                    bzMaskWidth.Keyframes.Clear();
                }
                if (bzMaskHeigth.Keyframes.Count > 0)
                {
                    bzMaskHeigth.Keyframes.Clear();
                }
                if (bzMaskShear.Keyframes.Count > 0)
                {
                    bzMaskShear.Keyframes.Clear();
                }
                bzMaskModeTrk.Value =  Array.Find(bzMaskModeTrk.Choices, delegate (OFXChoice x) { return x.Index == 0; });
            }


            // no transform means we copy the non normed corners values:
            if (transformation == GtModelAlgorithm.Homography)
            {
                // homography is n/A
                bzMaskModeTrk.Value =  Array.Find(bzMaskModeTrk.Choices, delegate (OFXChoice x) { return x.Index == 3; });
            }

              // For Homography, the ModeTrk choice set above is replaced by index 3, because this
              // check runs after the model branches.
              return ok;

        }

        /// <summary>
        /// Reads a mask slot's four transform points back into the tracker's corner parameters. A
        /// point without keyframes gives its static value, and a point with keyframes gives each
        /// key at its own time. The size parameter is then set to 1x1 so later steps treat the
        /// values as already normalized.
        /// </summary>
        internal static bool CopyFromBzMasking(ref OFXDouble2DParameter[] corners, ref OFXInteger2DParameter size, Effect bzMaskFX, int maskNumber)
        {
            if (corners.Length != 4 || bzMaskFX == null || bzMaskFX.PlugIn.UniqueID != "{Svfx:com.vegascreativesoftware:bzmasking}" 
                || maskNumber < 0 || maskNumber > 4)
            {
                Vegas.COM.LogEvent("Warning: No BzMasking FX or tracking data");
                return false;
            }

            // Tonkeying
            string[] trackStr = new string[] { "TrkTransformPoints_" + maskNumber.ToString() + "0", "TrkTransformPoints_" + maskNumber.ToString() + "1", 
                "TrkTransformPoints_" + maskNumber.ToString() + "3", "TrkTransformPoints_" + maskNumber.ToString() + "2" };

            // The loop stops at the first missing point, and corners filled before that one keep
            // their new values.
            OFXDouble2DParameter[] bzMaskCorners = new OFXDouble2DParameter[4];
            for (int i = 0; i < 4; ++i)
            {
                bzMaskCorners[i] =  bzMaskFX.OFXEffect.FindParameterByName(trackStr[i]) as OFXDouble2DParameter;
                if (bzMaskCorners[i] == null)
                {
                    Vegas.COM.LogEvent("Warning: Inkompabile BzMasing FX");
                    return false;
                }

                // A point with no keys sets the corner's static Value instead of a keyframe.
                if (bzMaskCorners[i].Keyframes.Count == 0)
                {
                    corners[i].Value = new OFXDouble2D() { X  =   bzMaskCorners[i].Value.X, Y  =   bzMaskCorners[i].Value.Y};
                }
                else
                {
                    foreach (OFXDouble2DKeyframe key in bzMaskCorners[i].Keyframes)
                    {
                        corners[i].SetValueAtTime(key.Time, key.Value);
                    }
                }
               
            }
            // THIS IS THE ONLY SAVE IMPLEMENTATION:
            // FX REASON:
            // Data is already normed;
            // Color Keying FX does not know about it.
            // This means that we need to scale back to 1 for all Bzmask FX


            size.Value = new OFXInteger2D() { X  =   1, Y  =   1 };

            return true;
        }

        /// <summary>
        /// Copies time-remap keys into the tracker's custom parameter. Each key moves one frame
        /// earlier and is kept only if it falls within startTime to endTime inclusive. It fails
        /// only when either parameter is null or the source has no keys.
        /// </summary>
        internal static bool CopyFromSloMotion(ref OFXCustomParameter slowMotionData, ref OFXCustomParameter motionTrackerData, Timecode startTime, Timecode endTime)
        {
            if (slowMotionData == null || motionTrackerData == null || slowMotionData.Keyframes.Count == 0)
            {
                Vegas.COM.LogEvent("Warning: No TimeWarp FX or tracking data");
                return false;
            }

            for (int i = 0; i < slowMotionData.Keyframes.Count; ++i)
            {
                OFXCustomKeyframe key =  slowMotionData.Keyframes[i];

                // Example: a key at frame 101 becomes j = 100 and is written at frame 100 when 100
                // lies in the range.
                Int64 j = key.Time.FrameCount - 1;
                if (j >= startTime.FrameCount && j <= endTime.FrameCount)
                {
                    motionTrackerData.SetValueAtTime(Timecode.FromFrames(j), key.Value);
                }
                else
                {
                    // safe?
                    if (j> endTime.FrameCount)
                    {
                        // The scan ends at the first key past endTime. Keys stored after it are
                        // not visited, even if they fall inside the range.
                        break;
                    };
                }             
            }

            return true;
        }
    }
}
