/*
 * Adds or removes a tracking video effect on the media behind the selected video event, and
 * declares the enums and native entry points the tracker code shares. AddFX and RemoveFX both
 * route into AddRemoveFX, which resolves the event, take, media and plug-in in turn and stops
 * quietly if any step yields null. Changes are grouped into one undo block. NativeMethods calls
 * into an OFX plug-in binary for homography and transformation math.
 */
using CalsaVel.Vegas;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;


namespace MotionTrackWindow
{
    internal static class MotionTrackerScript
    {
        internal static void AddFX(Vegas vegas) { AddRemoveFX(vegas, true, false); }
        internal static void RemoveFX(Vegas vegas) { AddRemoveFX(vegas, false, true); }

            /// <summary>
            /// add and remove are independent flags, so passing both would add an instance and then
            /// remove the last matching one in the list.
            /// </summary>
            private static void AddRemoveFX(Vegas vegas, bool add, bool remove)
            {
                VideoEvent ve = Utilities.GetVideoSelectedVideoEvent(vegas, false);
                // Ensure there's an actual source event
                if (ve != null && ve.ActiveTake != null)
                {
                    // Get the media out of the media pool
                    Media m = vegas.Project.MediaPool[ve.ActiveTake.Media.KeyString] as Media;
                    // The pool lookup is cast with as, so a key that maps to something other than
                    // Media ends here with no change.
                    if (m != null)
                    {
                        // Locate the plug-in
                        PlugInNode moTrackFx = vegas.VideoFX.FindChildByUniqueID(Utilities.moTrackFxId);
                        if (moTrackFx != null)
                        {
                            // The using block closes the undo group even if adding or removing
                            // throws, so the edit stays one undo step.
                            using (new UndoBlock(vegas.Project, Utilities.LRZ("Tracking")))
                            {
                                // Add it to the source
                                if (add) m.Effects.AddEffect(moTrackFx);
                                // Remove the last one
                                if (remove)
                                {
                                    // Matching uses Contains on the UniqueID, so any plug-in whose
                                    // ID includes moTrackFxId as a substring counts; with no
                                    // match, LastOrDefault gives null and nothing is removed.
                                    IEnumerable<Effect> trackerEffects = from x in m.Effects where x.PlugIn.UniqueID.Contains(Utilities.moTrackFxId) select x;
                                    Effect last = trackerEffects.LastOrDefault();
                                    if (last != null) m.Effects.Remove(last);
                                }
                            }
                       }
                   }
                }
            }
    }
    internal enum AddFX
    {
        /// <summary>
        /// None is -1, so the rest number from zero: AddPiP is 0, AddStabilze 1, through
        /// UseMochaShape at 9.
        /// </summary>
        None = -1,
        AddPiP,
        AddStabilze,
        AddBzMask,
        UseBzMask1,
        UseBzMask2,
        UseBzMask3,
        UseBzMask4,
        UseBzMask5,
        UseMochaTxt,
        UseMochaShape
    }
    /// <summary>
    /// Values are explicit: names of failures sit below RC_Ok at 0 and other outcomes above it, so
    /// keep the numbers fixed when editing.
    /// </summary>
    internal enum ReturnCode
        {
            /// <summary>
            /// RC_Undefined has its own value, distinct from every code the tracker returns.
            /// </summary>
            RC_Undefined=-6,
            RC_UnknownError=-5,
            RC_WrongImageFormat=-4,
            RC_NoImageData=-3,
            RC_LowTrackCount=-2,
            RC_UnableToFindModel=-1,
            RC_Ok=0,
            RC_UserCancel=1,
            RC_OkButModelSwitch=2,
            RC_StartTracking=3,
            RC_ReuseMotionTracks=4
        }
    /// <summary>
    /// Values are explicit and skip numbers, so casting an in-between value such as 2 gives no
    /// named member.
    /// </summary>
    internal enum GtModelAlgorithm
    {
        Translation=1,
        RigidMotion=3,
        Similarity=4,
        Affine=6,
        Homography=8,
        Undefined=9
    }
    internal enum TrackerAlgorithm
    {
        LK,
        SAD,
        Hybrid,
        Undefined
    }

    internal enum FrameStatus
    {
        NotAnalyzed,
        NoMotionVectors,
        LowPrecision,
        HasMotionVectors,
        ManuallyAdjusted
    }

    internal static class NativeMethods
    {
        /// <summary>
        /// Both imports return void, so results come back by writing into caller-allocated arrays
        /// such as homographyData and sixParams; their lengths are not checked here.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("OFX Video Plug-Ins\\VegasCVFx.ofx.bundle\\Contents\\Win64\\VegasCVFx.ofx",
            CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        internal static extern void calcHomography(float[] source4Points, float[] target4Points, float[] homographyData, int pointCount);


        [System.Runtime.InteropServices.DllImport("OFX Video Plug-Ins\\VegasCVFx.ofx.bundle\\Contents\\Win64\\VegasCVFx.ofx",
    CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        internal static extern void calcTransformationParameter(int width, int height, float[] source4PointData, float[] originCenterOfSourcePoints, float[] target4PointData, float[] sixParams);

    }

}
