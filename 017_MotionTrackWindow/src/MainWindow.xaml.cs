/*
 * Lists the trackable masks on the selected video event and its media, tracks them over frame
 * ranges and copies their tracked corners to other effects and parameters. Host notifications call
 * UpdateControlValues to rebuild cbMasks, and MaskSelectionChanged then loads the chosen entry's
 * settings, overlay and progress bar. The track buttons call DoTracking, which writes effect
 * parameters inside undo blocks and paints the 100-segment progress bar. Attach-menu entries,
 * clicked or dragged onto the host, reach the bAttach_Click handlers, which copy corners through
 * CopyMotionTracks. mCurrentClip, currentMediaId and the numbering maps carry state between these
 * calls.
 */
using System;
using System.Text;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using CalsaVel.Vegas;
using System.Windows.Media;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Windows.Shapes;
using System.Globalization;
using static MotionTrackWindow.Utilities;

namespace MotionTrackWindow
{
    public partial class MainWindow : UserControl
    {
        /// <summary>
        /// Localized title, used as the undo block name for preview-quality changes and for the
        /// invert and motion-vector checkbox edits.
        /// </summary>
        static private string scriptName = LRZ("Title");


        // Track Event Delegates, Used to bubble up Undo/Redo commands to execute at the timeline level
        public delegate void PerformUndoEventHandler();
        /// <summary>
        /// Raised by KeyDownPress on Ctrl+Z. The constructor attaches HandlePerformUndo and the
        /// Unloaded handler detaches it, so while the control is loaded the event has a subscriber
        /// and each raise undoes one step of mProj.
        /// </summary>
        public event PerformUndoEventHandler PerformUndo;

        /// <summary>
        /// Counterpart of PerformUndo for Ctrl+Y, wired to HandlePerformRedo in the same way.
        /// </summary>
        public delegate void PerformRedoEventHandler();
        public event PerformRedoEventHandler PerformRedo;


        /// <summary>
        /// Decides whether a parameter may receive tracked motion. An OFXDouble2DParameter
        /// qualifies when its name or label contains one of the position words; only when
        /// lookForRotationalParams is true, an OFXDoubleParameter qualifies when it contains one of
        /// the rotation words. For example a 2D parameter named "CenterPoint" matches on "Center",
        /// while a 1D "Angle" parameter matches only in the rotational search.
        /// </summary>
        internal static bool validParameter(OFXParameter parameter, bool lookForRotationalParams)
        {
            var name = parameter.Name;
            // A null label becomes empty so the Contains checks below can run on it; a match can
            // then only come from the name.
            var label = parameter.Label ?? "";
            // The localized word is appended as its own needle. Contains is case sensitive, so
            // "position" does not match "Position".
            var paramsNeedle = "Position,Location,Point,Center,XY,Corner," + LRZ("Position");
            var paramsHaystack = paramsNeedle.Split(',');

            // The type test is exact, so only parameters whose runtime type is
            // OFXDouble2DParameter itself are searched here, not types derived from it.
            if (parameter.GetType() == typeof(OFXDouble2DParameter))
                foreach (var needle in paramsHaystack)
                    if (name.Contains(needle) || label.Contains(needle))
                        return true;

            // PopulateAttachMenu passes true for every model except Translation, so angle
            // parameters are offered only then.
            if (lookForRotationalParams)
            {
                var paramsNeedleRot = "Rotation,Angle," + LRZ("Rotation");
                var paramsHaystackRot = paramsNeedleRot.Split(',');

                if (parameter.GetType() == typeof(OFXDoubleParameter))
                    foreach (var needle in paramsHaystackRot)
                        if (name.Contains(needle) || label.Contains(needle))
                            return true;
            }

            return false;
        }

        /// <summary>
        /// The order of this array is relied on elsewhere: SetupStrings selects index 4
        /// (Homography) as the default, and DoTracking treats indices 0 and 1 as Translation and
        /// RigidMotion and remaps only higher indices.
        /// </summary>
        static private GeomModelUi[] GetTransformations()
        {
            var items = new GeomModelUi[]
            {
                new GeomModelUi(GtModelAlgorithm.Translation),
                new GeomModelUi(GtModelAlgorithm.RigidMotion),
                new GeomModelUi(GtModelAlgorithm.Similarity),
                new GeomModelUi(GtModelAlgorithm.Affine),
                new GeomModelUi(GtModelAlgorithm.Homography)
            };
            return items;
        }

        /// <summary>
        /// SetupStrings selects index 1, Hybrid, as the default. For bezier masks DoTracking maps
        /// index 0 to choice 0 and every other index to choice 1.
        /// </summary>
        static private TrackerUi[] GetTracker()
        {
            var items = new TrackerUi[]
            {
                new TrackerUi(TrackerAlgorithm.SAD),
                new TrackerUi(TrackerAlgorithm.Hybrid),
                new TrackerUi(TrackerAlgorithm.LK)
            };
            return items;
        }

        /// <summary>
        /// Gathers every (effect, parameter) pair on the event whose parameter passes
        /// validParameter, for the generic entries of the attach menu. Effects without an OFX
        /// interface and those whose id is in the skip list are passed over; the bzMaskingFxId,
        /// pipFxId and flickerFxId effects in that list get their own entries from
        /// GetKnownVideoEffectsAsTarget. A null event yields an empty array.
        /// </summary>
        static private Tuple<Effect, OFXParameter>[] GetValidGenericVideoEffects(VideoEvent evnt, bool lookForRotationalParams)
        {
            List<Tuple<Effect, OFXParameter>> theItems = new List<Tuple<Effect, OFXParameter>>();

            var skip = new List<string>();
            skip.Add(bzMaskingFxId);
            skip.Add(pipFxId);
            skip.Add(meshWarpFxId);
            skip.Add(flickerFxId);
            skip.Add(moTrackFxId);
            skip.Add(stabilizeId);

            if (evnt == null)
                return theItems.ToArray();

            // Effects are visited in chain order, and within one effect the parameters in their
            // listed order, which becomes the order of the menu entries.
            foreach (var fx in evnt.Effects)
            {
                if (fx.OFXEffect != null && !skip.Contains(fx.PlugIn.UniqueID))
                {
                    foreach (OFXParameter param in fx.OFXEffect.Parameters)
                    {
                        if (validParameter(param, lookForRotationalParams))
                        {
                            theItems.Add(new Tuple<Effect, OFXParameter>(fx, param));
                        }
                    }
                }
            }

            return theItems.ToArray();
        }

        /// <summary>
        /// Same search as GetValidGenericVideoEffects, but over the generator of the event's active
        /// take. Each pair carries the generator effect itself.
        /// </summary>
        static private Tuple<Effect, OFXParameter>[] GetValidGenericMediaGenerators(VideoEvent evnt, bool lookForRotationalParams)
        {
            List<Tuple<Effect, OFXParameter>> theItems = new List<Tuple<Effect, OFXParameter>>();
            // All three links must exist; a take without media generator or a generator without
            // OFX interface gives the empty array.
            if (evnt.ActiveTake != null && evnt.ActiveTake.Media.Generator != null && evnt.ActiveTake.Media.Generator.OFXEffect != null)
                foreach (OFXParameter param in evnt.ActiveTake.Media.Generator.OFXEffect.Parameters)
                    if (validParameter(param, lookForRotationalParams))
                        theItems.Add(new Tuple<Effect, OFXParameter>(evnt.ActiveTake.Media.Generator, param));
            return theItems.ToArray();
        }

        /// <summary>
        /// Returns the bzMaskingFxId, pipFxId and flickerFxId effects of the event in their chain
        /// order; PopulateAttachMenu turns each into a direct target entry. A null event gives an
        /// empty array.
        /// </summary>
        static private Effect[] GetKnownVideoEffectsAsTarget(VideoEvent evnt)
        {
            List<Effect> theItems = new List<Effect>();

            if (evnt == null)
                return theItems.ToArray();

            foreach (var fx in evnt.Effects)
            {
                if (fx.PlugIn.UniqueID == bzMaskingFxId)
                    theItems.Add(fx);
                else
                    if (fx.PlugIn.UniqueID == pipFxId)
                    theItems.Add(fx);
                else
                        if (fx.PlugIn.UniqueID == flickerFxId) //contain motion compensation
                    theItems.Add(fx);
            }
            return theItems.ToArray();
        }
        /// <summary>
        /// Returns the bzMaskingFxId and pipFxId effects in the given list. PopulateAddMenu calls
        /// it for the event's effects and again for its media's effects and lists each result as a
        /// source a new tracker mask can start from.
        /// </summary>
        static private List<Effect> GetKnownVideoEffectsAsSource(Effects fxList)
        {
            List<Effect> theItems = new List<Effect>();

            foreach (var fx in fxList)
            {
                if (fx.PlugIn.UniqueID == bzMaskingFxId)
                    theItems.Add(fx);
                else
                    if (fx.PlugIn.UniqueID == pipFxId)
                    theItems.Add(fx);
            }

            return theItems;
        }

        /// <summary>
        /// Corner coordinates are normalized, so a point counts as outside when either axis leaves
        /// [0, 1]; the bounds themselves are inside. (1, 0.5) is inside, while (1.01, 0.5) and
        /// (0.5, -0.2) are outside.
        /// </summary>
        static private bool PointIsOutside(OFXDouble2D point)
        {
            return point.X < 0 || point.X > 1 || point.Y < 0 || point.Y > 1;
        }

        /// <summary>
        /// A mask counts as outside only when all four corners are; one corner still in the frame
        /// keeps it inside.
        /// </summary>
        static private bool MaskIsOutside(OFXDouble2D tl, OFXDouble2D tr, OFXDouble2D br, OFXDouble2D bl)
        {
            return PointIsOutside(tl) && PointIsOutside(tr) && PointIsOutside(br) && PointIsOutside(bl);
        }

        /// <summary>
        /// Reads each corner at the given time. Returns null instead of false when any corner
        /// parameter is null, so DoTracking can tell this unknown state apart; it treats null like
        /// not outside.
        /// </summary>
        static private bool? MaskIsOutside(OFXDouble2DParameter tl, OFXDouble2DParameter tr, OFXDouble2DParameter br, OFXDouble2DParameter bl, Timecode time)
        {
            if (tl == null || tr == null || br == null || bl == null)
                return null;

            return PointIsOutside(tl.GetValueAtTime(time)) && PointIsOutside(tr.GetValueAtTime(time)) && PointIsOutside(br.GetValueAtTime(time)) && PointIsOutside(bl.GetValueAtTime(time));
        }

        /// <summary>
        /// removes the keyframes between the first and the last keyframe of the range
        /// </summary>
        /// <returns>number of removed keyframes</returns>
        static private int DeleteMaskKeyframes(OFXDouble2DParameter tl, OFXDouble2DParameter tr, OFXDouble2DParameter br, OFXDouble2DParameter bl, long startTimelineFrame, long endTimelineFrame, Timecode trackerOffset)
        {
            // Both bounds are turned from timeline frames into tracker-local time by subtracting
            // the event offset, and ordered with Min/Max so forward and backward ranges work
            // alike. Example: frames 120 and 100 with an offset of 100 frames give start 0 and end
            // 20.
            Timecode start = Timecode.FromFrames(Math.Min(startTimelineFrame, endTimelineFrame)) - trackerOffset;
            Timecode end = Timecode.FromFrames(Math.Max(startTimelineFrame, endTimelineFrame)) - trackerOffset;

            // First and Last throw an InvalidOperationException when no keyframe lies at or after
            // start, or at or before end, so the range must hold keyframes; DoTracking calls this
            // right after writing a keyframe for every frame of the range.
            var firstKeyframe = tl.Keyframes.First(k => k.Time >= start);
            var lastKeyframe = tl.Keyframes.Last(k => k.Time <= end);

            // Indices are taken from the top-left corner only and reused for the other three
            // corners, so all four parameters must hold keyframes at the same times in the same
            // order.
            int firstIndex = tl.Keyframes.IndexOf(firstKeyframe);
            int lastIndex = tl.Keyframes.IndexOf(lastKeyframe);

            // Walking downward keeps the indices still to be removed valid after each RemoveAt,
            // and the loop bounds keep the first and last keyframes. Example: firstIndex 2 and
            // lastIndex 6 remove indices 5, 4 and 3, and the method returns 3.
            for (int idx = lastIndex - 1; idx > firstIndex; idx--)
            {
                tl.Keyframes.RemoveAt(idx);
                tr.Keyframes.RemoveAt(idx);
                bl.Keyframes.RemoveAt(idx);
                br.Keyframes.RemoveAt(idx);
            }

            return lastIndex - firstIndex - 1;
        }

        /// <summary>
        /// Writes the point (maskOutsidePoint, maskOutsidePoint) into all four corners at the
        /// tracker-local time projectTime minus trackerOffset. Since -100 lies outside [0, 1] on
        /// both axes, PointIsOutside holds for every corner afterwards and MaskIsOutside reports
        /// the mask as outside.
        /// </summary>
        static private void SetMaskKeyframesToOutside(OFXDouble2DParameter tl, OFXDouble2DParameter tr, OFXDouble2DParameter br, OFXDouble2DParameter bl, Timecode projectTime, Timecode trackerOffset)
        {
            Timecode trackerTime = projectTime - trackerOffset;

            // All four corners get the same point, so the mask collapses to a single spot outside
            // the frame.
            tl.SetValueAtTime(trackerTime, new OFXDouble2D() { X = maskOutsidePoint, Y = maskOutsidePoint });
            tr.SetValueAtTime(trackerTime, new OFXDouble2D() { X = maskOutsidePoint, Y = maskOutsidePoint });
            bl.SetValueAtTime(trackerTime, new OFXDouble2D() { X = maskOutsidePoint, Y = maskOutsidePoint });
            br.SetValueAtTime(trackerTime, new OFXDouble2D() { X = maskOutsidePoint, Y = maskOutsidePoint });
        }

        /// <summary>
        /// Cleared on LostFocus, on Unload and for the duration of RefreshEffects;
        /// MotionTrackWindow_MouseEnter rebuilds the panel when it finds it false and then sets it
        /// again.
        /// </summary>
        bool isFocused = true;

        /// <summary>
        /// With a null host the constructor returns at once, so no handler is attached,
        /// InitializeComponent never runs and every field keeps its default value.
        /// </summary>
        internal MainWindow(Vegas vegas)
        {
            if (vegas == null)
                return;

            // Every subscription here has a matching removal in MotionTrackWindow_Unloaded; a
            // handler added here has to be removed there too, or the host keeps calling into the
            // unloaded control.
            vegas.TrackEventDataChanged += HandleEventChange;
            vegas.TrackEventStateChanged += HandleEventChange;
            vegas.ProjectOpened += HandleEventChange;

            // A project property change resets the list and both numbering maps in
            // HandleProjectPropsChange, not just the selection.
            vegas.ProjectPropsChanged += HandleProjectPropsChange;

            vegas.PlaybackStarted += HandleEnableButtons;
            vegas.PlaybackStopped += HandleEnableButtons;
            vegas.ProjectClosed += ProjectClosed;
            // Multicast handlers run in subscription order, so ProjectClosed clears cbMasks before
            // HandleEnableButtons looks at it and finds no tracker entry, leaving the track
            // buttons disabled.
            vegas.ProjectClosed += HandleEnableButtons;

            PerformUndo += HandlePerformUndo;
            PerformRedo += HandlePerformRedo;

            mVegas = vegas;
            mProj = mVegas.Project;

            // Initial preview settings; ChangePreviewSize overwrites them before tracking and
            // DoTracking writes them back afterwards.
            selectedPreviewSize = mProj.Preview.PreviewSize;
            selectedPreviewQuality = mProj.Preview.RenderQuality;

            // The user's own overlay preference. UpdateControlValues and DoTracking force it on
            // while masks exist, and it is written back when the list is empty and on Unload.
            userKeyframeCursorSetting = mVegas.GetPreference(TPreferenceBOOLType.MediaTrackerOverlayOnMouseMove);

            // Must run before SetupSkins, SetupStrings and the button and grid access below, which
            // all use elements created by the markup.
            InitializeComponent();

            SetupSkins();
            SetupStrings();

            // disable track buttons at the beginning
            bBackOne.IsEnabled = false;
            // The track buttons stay disabled until MaskSelectionChanged or HandleEnableButtons
            // finds an entry that can be tracked.
            bBackTrack.IsEnabled = false;
            bTrackAll.IsEnabled = false;
            bForwardOne.IsEnabled = false;
            bForTrack.IsEnabled = false;

            // numbering sets as dictionaries are bound to event
            regionNumbering = new Dictionary<int, int>();
            // regionNumbering maps an event hash to the next free tracker number; bezierNumbering
            // maps an event hash to a map from bezier effect hash to that effect's number.
            // HandleProjectPropsChange replaces both with empty maps.
            bezierNumbering = new Dictionary<int, Dictionary<int, int>>();
            maxBezierNumber = 0;

            // progress bar segments and number segments of progress bar
            rectProgress = new Rectangle[100];

            // Builds exactly 100 equal star columns with one rectangle each, so a rectangle's
            // index is its percentage of the clip. UpdateProgressBar and seekOnProgressBar both
            // assume indices 0 to 99.
            for (int idx = 0; idx < 100; idx++)
            {
                rectProgress[idx] = new Rectangle()
                {
                    Fill = AppColors.ColorBackground,
                    MinWidth = 1,
                    Margin = new Thickness(0)
                };

                ColumnDefinition newColDef = new ColumnDefinition();
                newColDef.Width = new GridLength(1, GridUnitType.Star);
                gProgress.ColumnDefinitions.Add(newColDef);
                gProgress.Children.Add(rectProgress[idx]);
                Grid.SetColumn(rectProgress[idx], idx);
            }

            // populates control values
            UpdateControlValues(true);

            // variable to handle when undo of "stabilize" and "pan and crop" effect back to slow motion
            if (mCurrentClip != null)
            {
                // Remembers the last effect with slowMotionId on the clip; while it is set,
                // DoTracking copies that effect's BufferPoints into the tracker instead of running
                // the tracker. AddMask refreshes it.
                fxHavingMotionData = mCurrentClip.Effects.LastOrDefault(x => x.PlugIn.UniqueID.Equals(slowMotionId, StringComparison.CurrentCulture));
            }
        }

        #region window/wpf methods

        /// <summary>
        /// Detaches every handler the constructor attached, marks the control unfocused and then,
        /// inside one try block, restores the overlay preference, leaves motion-tracking mode and
        /// stops forcing the overlay on each listed entry. A failure in that block is only logged,
        /// so the steps after it in the block are skipped.
        /// </summary>
        internal void MotionTrackWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unhookup Events
            mVegas.TrackEventDataChanged -= HandleEventChange;
            mVegas.TrackEventStateChanged -= HandleEventChange;
            mVegas.ProjectOpened -= HandleEventChange;
            mVegas.ProjectPropsChanged -= HandleProjectPropsChange;
            mVegas.PlaybackStarted -= HandleEnableButtons;
            mVegas.PlaybackStopped -= HandleEnableButtons;
            mVegas.ProjectClosed -= ProjectClosed;
            mVegas.ProjectClosed -= HandleEnableButtons;
            PerformUndo -= HandlePerformUndo;
            PerformRedo -= HandlePerformRedo;

            isFocused = false;

            try
            {
                // Written back only when it differs, so an unchanged preference causes no write.
                if (mVegas.GetPreference(TPreferenceBOOLType.MediaTrackerOverlayOnMouseMove) != userKeyframeCursorSetting)
                    mVegas.SetPreference(TPreferenceBOOLType.MediaTrackerOverlayOnMouseMove, userKeyframeCursorSetting);

                // Leaves the motion-tracking mode that UpdateControlValues switches on whenever
                // its rebuilt list has entries.
                Vegas.COM.SetMotionTrackingMode(false);

                // Every item in cbMasks is a MaskTrackingEffect, since UpdateControlValues adds
                // nothing else.
                if (cbMasks.HasItems)
                    foreach (var item in cbMasks.Items)
                    {
                        var maskTrackingEffect = item as MaskTrackingEffect;
                        maskTrackingEffect.Effect.ForceShowingOverlayInteract = false;
                    }
            }
            catch (Exception e1)
            {
                Vegas.COM.LogEvent("Warning: Close " + e1.Message);
            }

        }

        internal void Close()
        {
        }

        /// <summary>
        /// passes the colors of the current skin to the resources of the window
        /// </summary>
        private void SetupSkins()
        {
            // Must precede the reads below so the brushes belong to the current skin.
            AppColors.SetupSkins();

            this.Resources["ColorBG"] = AppColors.ColorBackground;
            this.Resources["ColorD"] = AppColors.ColorDark;
            this.Resources["ColorM"] = AppColors.ColorMedium;
            this.Resources["ColorL"] = AppColors.ColorLight;
            // ColorEdge reuses the light color rather than a color of its own.
            this.Resources["ColorEdge"] = AppColors.ColorLight;
            this.Resources["HoverColor"] = AppColors.ColorHover;
            this.Resources["FocusColor"] = AppColors.ColorFocus;
            this.Resources["TextColor"] = AppColors.ColorText;
            this.Resources["TextColorGrey"] = AppColors.ColorTextGrey;
            this.Resources["IconOutline"] = AppColors.ColorIconOutline;
            this.Resources["IconBase"] = AppColors.ColorIconBase;
            this.Resources["IconGray"] = AppColors.ColorIconGray;
        }

        /// <summary>
        /// fills the selection lists and the localized texts of the controls
        /// </summary>
        private void SetupStrings()
        {
            // ItemsSource replaces the item lists with the arrays from GetTracker and
            // GetTransformations; the default indices pick Hybrid and Homography by their
            // positions there.
            cbPrecision.ItemsSource = GetTracker();
            cbPrecision.SelectedIndex = 1;

            cbMode.ItemsSource = GetTransformations();
            cbMode.SelectedIndex = 4;

            tbGuiName.Text = LRZ("Title");

            bAddTipHeader.Text = LRZ("HeaderAddRegion");
            bAddTipText.Text = LRZ("TipAddRegion");
            bRemoveTipHeader.Text = LRZ("HeaderRemoveRegion");
            bRemoveTipText.Text = LRZ("TipRemoveRegion");

            chkMaskInvert.Content = LRZ("MaskInvert");
            chkShowFeatures.Content = LRZ("ShowVectors");
            lOptionPrecision.Text = LRZ("Precision");
            lOptionMode.Text = LRZ("Mode");
            tbProgressbar.Text = LRZ("Progressbar");

            bAttachTipHeader.Text = LRZ("HeaderMotionTrackTransfer");
            bAttachTipText.Text = LRZ("TipMotionTrackTransfer");
            bAttachDragTipHeader.Text = LRZ("HeaderMotionTrackTransferDrag");
            bAttachDragTipText.Text = LRZ("TipMotionTrackTransferDrag");

            bBackTrackTipHeader.Text = LRZ("HeaderBackwardTrack");
            bBackTrackTipText.Text = LRZ("TipBackwardTrack");
            bBackOneTipHeader.Text = LRZ("HeaderTrackOneFrameBack");
            bBackOneTipText.Text = LRZ("TipTrackOneFrameBack");
            bTrackAllTipHeader.Text = LRZ("HeaderTrackBothDirections");
            bTrackAllTipText.Text = LRZ("TipTrackBothDirections");
            bForwardOneTipHeader.Text = LRZ("HeaderTrackOneFrameForward");
            bForwardOneTipText.Text = LRZ("TipTrackOneFrameForward");
            bForTrackTipHeader.Text = LRZ("HeaderForwardTrack");
            bForTrackTipText.Text = LRZ("TipForwardTrack");

            sbStatusText.Text = "";
        }

        /// <summary>
        /// Opens the attach submenu as it stands; its items are not rebuilt here but by
        /// bAttach_PreviewMouseDown and HandleDrag.
        /// </summary>
        internal void openAttachMenu()
        {
            bAttach.IsSubmenuOpen = true;
        }

        /// <summary>
        /// Every key press first brings back the selected mask's overlay. Left and Right move the
        /// cursor by one frame, Ctrl+Z and Ctrl+Y raise PerformUndo and PerformRedo and mark the
        /// key handled so it goes no further.
        /// </summary>
        void KeyDownPress(object sender, System.Windows.Input.KeyEventArgs e)
        {
            showCurrentMotionTrackerOverlay(true);

            switch (e.Key)
            {
                case Key.Left:
                    // At frame 0 Left does nothing; Right has no upper bound here.
                    if (mVegas.Transport.CursorPosition.FrameCount > 0)
                        mVegas.Transport.CursorPosition = Timecode.FromFrames(mVegas.Transport.CursorPosition.FrameCount - 1);
                    break;
                case Key.Right:
                    mVegas.Transport.CursorPosition = Timecode.FromFrames(mVegas.Transport.CursorPosition.FrameCount + 1);
                    break;
                case Key.Z:
                    if ((Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) && PerformUndo != null)
                    {
                        PerformUndo();
                        e.Handled = true;
                    }
                    break;
                case Key.Y:
                    if ((Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) && PerformRedo != null)
                    {
                        PerformRedo();
                        e.Handled = true;
                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Makes the host show the selected mask's on-screen controls: it selects that effect in
        /// the host and sets ForceShowingOverlayInteract, unless the effect is already interacting
        /// or already forced. Entries whose fxType is one that Utilities.IsMocha accepts are left
        /// alone.
        /// </summary>
        private void showCurrentMotionTrackerOverlay(bool bForceEventSelection)
        {
            if (cbMasks.SelectedItem == null)
                return;

            // Workaround to make sure MotionTracker's parameter OverlayInteract is toggled correctly
            var mtfx = cbMasks.SelectedItem as MaskTrackingEffect;

            if (Utilities.IsMocha(mtfx.fxType))
                return;

            bool currentFxIsInteracting = false;

            try
            {
                // ActiveInteract throws when the effect no longer exists; the handler rebuilds the
                // list with RefreshEffects and continues with whatever is selected afterwards.
                currentFxIsInteracting = mtfx.Effect.ActiveInteract;
            }
            catch (Exception e)
            {
                Vegas.COM.LogEvent("Error: " + e.Message + "(current FX might be removed)");
                RefreshEffects();
                // If nothing is selected after the refresh, mtfx is null and the next block's
                // handler logs the resulting exception.
                mtfx = cbMasks.SelectedItem as MaskTrackingEffect;
            }

            try
            {
                // Both conditions keep the overlay from being requested twice for an effect that
                // already shows it.
                if (!currentFxIsInteracting && !mtfx.Effect.ForceShowingOverlayInteract)
                {
                    Vegas.COM.SetSelectedEventFxId(mtfx.Effect.Index);
                    mtfx.Effect.ForceShowingOverlayInteract = true;
                }
            }
            catch (Exception e)
            {
                // unable to set the selected event is usually a bug in Vegas and happens when the GUI is closed,
                // this might occur due to a timing of changing GUI controls and then closing down the dialog
                Vegas.COM.LogEvent("Error: " + e.Message + "(current FX might be removed)");
            }
        }

        /// <summary>
        /// populates all variables that controls the ui are bound to
        /// </summary>
        /// <param name="firstStart">rebuilt track selector dropdown if project has changed</param>
        private void UpdateControlValues(bool firstStart = false)
        {
            // Rebuilds the panel from the event currently selected in the host. It collects the
            // tracker, bezier, mochaFxId and compatible mochaProFxId effects on the event,
            // trackers also from its media, counts the entries they yield and refills cbMasks only
            // when the event changed or that count differs from the list. It then refreshes the
            // add menu and the overlay preference. Any exception ends up in the status field and
            // the log.
            try
            {
                // Adjustment events are treated as no selection, so masks are never listed for
                // them.
                mCurrentClip = GetVideoSelectedVideoEvent(mVegas);

                if (mCurrentClip != null && mCurrentClip.IsAdjustmentEvent)
                {
                    mCurrentClip = null;
                }

                bool mediaChanged = false;

                List<Effect> BzMasksInMedia = new List<Effect>();
                List<Effect> EffectsInMedia = new List<Effect>();
                List<Effect> MochaEffects = new List<Effect>();
                List<Effect> CompatibleMochaProEffects = new List<Effect>();

                // With no usable event the previously selected entry stops forcing its overlay,
                // and the finally block resets the panel even when that step throws.
                if (mCurrentClip == null)
                {
                    var oldMtFx = cbMasks.SelectedItem as MaskTrackingEffect;
                    try
                    {
                        if (oldMtFx != null && oldMtFx.Effect.ActiveInteract)
                        {
                            oldMtFx.Effect.ForceShowingOverlayInteract = false;
                        }
                    }
                    catch (Exception e1)
                    {
                        Vegas.COM.LogEvent("Error: " + e1.Message + "(current FX might be removed)");
                    }
                    finally
                    {
                        // Setting SelectedIndex to -1 runs MaskSelectionChanged, which clears the
                        // progress bar.
                        cbMasks.SelectedIndex = -1;
                        lClipName.Text = LRZ("NoClip");
                        // int.MaxValue marks no event, so the next selected event compares as
                        // changed unless its hash code happens to be int.MaxValue.
                        currentMediaId = int.MaxValue;
                        bAttach.IsEnabled = false;
                        chkMaskInvert.IsChecked = false;
                        chkShowFeatures.IsChecked = false;
                    }
                }
                else
                {
                    var activeTake = mCurrentClip.ActiveTake;
                    lClipName.Text = activeTake != null ? activeTake.Name : "";

                    // Event identity is judged by GetHashCode, and the same hash keys the
                    // numbering maps below.
                    mediaChanged = currentMediaId != mCurrentClip.GetHashCode();

                    currentMediaId = mCurrentClip.GetHashCode();

                    // The Count guards make an event without effects give empty lists;
                    // mochaProFxId effects are kept only when Utilities.IsCompatibleMochaPro
                    // accepts them.
                    MochaEffects = mCurrentClip.Effects.Count > 0 ? mCurrentClip.Effects.Where(x => x.PlugIn.UniqueID.Equals(Utilities.mochaFxId, StringComparison.CurrentCulture)).ToList() : new List<Effect>();
                    List<Effect> MochaProEffects = mCurrentClip.Effects.Count > 0 ? mCurrentClip.Effects.Where(x => x.PlugIn.UniqueID.Equals(Utilities.mochaProFxId, StringComparison.CurrentCulture)).ToList() : new List<Effect>();
                    foreach (Effect mochaPro in MochaProEffects)
                        if (Utilities.IsCompatibleMochaPro(mochaPro))
                            CompatibleMochaProEffects.Add(mochaPro);
                    BzMasksInMedia = mCurrentClip.Effects.Count > 0 ? mCurrentClip.Effects.Where(x => x.PlugIn.UniqueID.Equals(bzMaskingFxId, StringComparison.CurrentCulture)).ToList() : new List<Effect>();
                    EffectsInMedia = mCurrentClip.Effects.Count > 0 ? mCurrentClip.Effects.Where(x => x.PlugIn.UniqueID.Equals(moTrackFxId, StringComparison.CurrentCulture)).ToList() : new List<Effect>();

                    String mediaKey = mCurrentClip.ActiveTake != null ? mCurrentClip.ActiveTake.Media.KeyString : "";
                    // The media is looked up in the pool by its key string, with an empty key when
                    // the event has no active take.
                    Object objBaseMedia = mVegas.Project.MediaPool[mediaKey];

                    if (objBaseMedia != null)
                    {
                        Media media = objBaseMedia as Media;
                        // Media effects are matched with Contains on the id rather than Equals,
                        // and every tracker found there is appended after the event's own
                        // trackers.
                        Effect[] efList = media.Effects.Count > 0 ? media.Effects.Where(x => x.PlugIn.UniqueID.Contains(moTrackFxId)).ToArray() : new Effect[] { };
                        EffectsInMedia.AddRange(efList);
                    }
                }

                // Disables the whole control, and with it every child, when there is no event.
                this.IsEnabled = mCurrentClip != null;
                bAdd.IsEnabled = mCurrentClip != null;
                bAddMenu.IsEnabled = mCurrentClip != null;

                // count number of masks inside a BzMask
                int numBzMaskInBzMasking = 0;
                // Each bezier masking effect holds five mask slots, Enable_0 to Enable_4, and each
                // enabled slot becomes its own list entry. Two effects, one with slots 0 and 2
                // enabled and one with slot 1, give 3.
                for (int idx = 0; idx < BzMasksInMedia.Count; idx++)
                    for (int idx2 = 0; idx2 < 5; idx2++)
                    {
                        OFXBooleanParameter oFXBooleanParam = BzMasksInMedia[idx].OFXEffect.FindParameterByName("Enable_" + idx2) as OFXBooleanParameter;
                        if (oFXBooleanParam != null && oFXBooleanParam.Value)
                            numBzMaskInBzMasking++;
                    }

                int numBzMasks = EffectsInMedia.Count + numBzMaskInBzMasking;
                // numFx must equal the number of entries the rebuild below adds: one per tracker,
                // one per enabled bezier slot, one per mochaFxId effect and one per compatible
                // mochaProFxId effect. Otherwise the count check would call for a rebuild on every
                // call.
                int numFx = numBzMasks + MochaEffects.Count + CompatibleMochaProEffects.Count;

                // look if updates are needed
                bool updateMaskSelection = mediaChanged || cbMasks.Items.Count != numFx;

                // The list is refilled only when the event changed or the count differs, so
                // replacing one effect by another on the same event without changing the count
                // keeps the old entries. Mode and precision apply only to tracker and bezier
                // entries.
                cbMasks.IsEnabled = numFx > 0;
                cbMode.IsEnabled = numBzMasks > 0;
                cbPrecision.IsEnabled = numBzMasks > 0;

                // Bezier numbers restart at 0 for each newly selected event. Existing entries are
                // kept, and the loop below skips numbers already taken.
                if (mediaChanged)
                {
                    // The attach buttons are set here only when the event changed; otherwise
                    // MaskSelectionChanged decides them per entry.
                    bAttach.IsEnabled = numFx > 0;
                    bAttachDrag.IsEnabled = bAttach.IsEnabled;

                    maxBezierNumber = 0;
                    // An event seen for the first time gets a tracker counter at 0 and an empty
                    // bezier map; an event seen before keeps its maps, so its numbers survive
                    // switching away and back.
                    if (!regionNumbering.ContainsKey(currentMediaId))
                        regionNumbering[currentMediaId] = 0;
                    if (!bezierNumbering.ContainsKey(currentMediaId))
                        bezierNumbering[currentMediaId] = new Dictionary<int, int>();
                }

                if (updateMaskSelection)
                {
                    // isValidated stays false while the list is cleared and refilled, so the
                    // selection changes this causes stop early in MaskSelectionChanged; it is set
                    // true again just before the final SelectedIndex assignment, which then runs
                    // the full handler.
                    isValidated = false;
                    cbMasks.SelectedIndex = -1;
                    cbMasks.Items.Clear();

                    for (int fxIndex = 0; fxIndex < EffectsInMedia.Count; fxIndex++)
                    {
                        // A tracker with a non-negative Identifier keeps that number, and the
                        // counter is raised past it: counter 2 and Identifier 5 give 6, while
                        // counter 7 and Identifier 5 leave 7.
                        var identifier = EffectsInMedia[fxIndex].OFXEffect.FindParameterByName("Identifier") as OFXIntegerParameter;

                        if (identifier != null && identifier.Value > -1)
                        {
                            cbMasks.Items.Add(new MaskTrackingEffect(identifier.Value, EffectsInMedia[fxIndex]));
                            regionNumbering[currentMediaId] = regionNumbering[currentMediaId] > identifier.Value ? regionNumbering[currentMediaId] : identifier.Value + 1;
                        }
                        else
                            cbMasks.Items.Add(new MaskTrackingEffect(regionNumbering[currentMediaId]++, EffectsInMedia[fxIndex]));

                        // Only on the first call, from the constructor, the tracker the host is
                        // already interacting with becomes the selection; an effect that throws on
                        // ActiveInteract is ignored.
                        if (firstStart)
                        {
                            try
                            {
                                if (EffectsInMedia[fxIndex].ActiveInteract)
                                    selectedMask = cbMasks.Items.Count - 1;
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                    // Trackers are added first, so this is the index of the last tracker entry, or
                    // -1 when there is none; AddMask selects it after adding a tracker.
                    lastTrackerMask = cbMasks.Items.Count - 1;

                    for (int idxFx = 0; idxFx < BzMasksInMedia.Count; idxFx++)
                    {
                        // Bezier effects are keyed by their own hash code, so an effect keeps its
                        // number across rebuilds, and a new effect takes the lowest number at or
                        // above maxBezierNumber that is not taken. With 0 and 1 taken and
                        // maxBezierNumber at 0, the loop stops at 2.
                        int fxhashcode = BzMasksInMedia[idxFx].GetHashCode();
                        if (!bezierNumbering[currentMediaId].ContainsKey(fxhashcode))
                        {
                            // Skips numbers already assigned to other effects and takes the next
                            // free one.
                            while (bezierNumbering[currentMediaId].ContainsValue(maxBezierNumber))
                                maxBezierNumber++;
                            bezierNumbering[currentMediaId][fxhashcode] = maxBezierNumber++;
                        }

                        // check if multiple-selection has been used from tracker (mask-selection has been switched off here)
                        bool useMultiSelection = BzMasksInMedia[idxFx].ActiveInteract;
                        int multiSelectionIndex = -1;
                        // An interacting bezier effect whose StartIntTrk_0 is above 9 holds the
                        // marker that MaskSelectionChanged writes as 10 plus the slot; subtracting
                        // 10 gives the slot back, so 12 selects slot 2.
                        if (useMultiSelection)
                        {
                            OFXIntegerParameter bzMasksLastMaskIdx = BzMasksInMedia[idxFx].OFXEffect.FindParameterByName("StartIntTrk_0") as OFXIntegerParameter;
                            // A value of 9 or less leaves multiSelectionIndex at -1, and then the
                            // loop below does not move selectedMask.
                            if (bzMasksLastMaskIdx != null && bzMasksLastMaskIdx.Value > 9)
                                multiSelectionIndex = bzMasksLastMaskIdx.Value - 10; // mask in BzMask was used with multi-selection, select this insteadof the BzMask
                        }

                        for (int idx3 = 0; idx3 < 5; idx3++)
                        {
                            OFXBooleanParameter oFXBooleanParam = BzMasksInMedia[idxFx].OFXEffect.FindParameterByName("Enable_" + idx3) as OFXBooleanParameter;
                            if (oFXBooleanParam != null && oFXBooleanParam.Value)
                            {
                                cbMasks.Items.Add(new MaskTrackingEffect(bezierNumbering[currentMediaId][fxhashcode], BzMasksInMedia[idxFx], idx3));
                                // selectedMask follows each enabled slot up to the marked one,
                                // after which useMultiSelection is false and later slots leave it
                                // alone. With slots 0 to 3 enabled and slot 2 marked, it ends on
                                // slot 2's entry.
                                if (useMultiSelection && multiSelectionIndex > -1)
                                {
                                    if (multiSelectionIndex == idx3)
                                        useMultiSelection = false;
                                    selectedMask = cbMasks.Items.Count - 1;
                                }
                            }
                        }
                    }

                    // Both mochaFxId and compatible mochaProFxId entries use the effect's chain
                    // index as their number.
                    for (int idxFx = 0; idxFx < MochaEffects.Count; idxFx++)
                    {
                        cbMasks.Items.Add(new MaskTrackingEffect(MochaEffects[idxFx].Index, MochaEffects[idxFx]));
                    }

                    foreach (var item in CompatibleMochaProEffects)
                    {
                        cbMasks.Items.Add(new MaskTrackingEffect(item.Index, item));
                    }

                    isValidated = true;
                    // selectedMask is the index remembered from the last selection, the
                    // first-start pick or the multi-selection marker above.
                    cbMasks.SelectedIndex = selectedMask;

                    // Motion-tracking mode in the host is on exactly when the rebuilt list has
                    // entries.
                    Vegas.COM.SetMotionTrackingMode(cbMasks.HasItems);
                }

                // The add menu is rebuilt on every call while it is enabled, so it follows the
                // event's current effects.
                if (bAddMenu.IsEnabled)
                    PopulateAddMenu();

                // While any entry exists the overlay-on-mouse-move preference is forced on; with
                // none, the user's remembered value is put back if it differs.
                if (cbMasks.HasItems)
                {
                    mVegas.SetPreference(TPreferenceBOOLType.MediaTrackerOverlayOnMouseMove, true);
                }
                else if (mVegas.GetPreference(TPreferenceBOOLType.MediaTrackerOverlayOnMouseMove) != userKeyframeCursorSetting)
                {
                    mVegas.SetPreference(TPreferenceBOOLType.MediaTrackerOverlayOnMouseMove, userKeyframeCursorSetting);
                }
            }
            catch (Exception e1)
            {
                MessageText("UpdateValues failed: " + e1.Message);
                Vegas.COM.LogEvent("Warning: UpdateValues failed: " + e1.Message);
            }
        }

        /// <summary>
        /// updates progress bar
        /// </summary>
        /// <param name="rangeStart">left bound of range</param>
        /// <param name="rangeEnd">right bound of range</param>
        /// <param name="status">status value of the progress bar</param>
        /// <param name="setAllValues">ignore range and update complete progress bar</param>
        private void UpdateProgressBar(int rangeStartFrame, int rangeEndFrame, FrameStatus status, bool setAllValues = false)
        {
            // Maps a frame range onto the 100 progress segments and fills them with the status
            // color. A frame maps to round(frame × 100 / clip length) and the end segment is
            // exclusive. With a 250-frame clip, frames 50 to 100 map to 20 and 40 and fill
            // segments 20 to 39. Without a clip the length is taken as 100, so frames and segments
            // coincide.
            long clipLength = 100;
            if (mCurrentClip != null)
                clipLength = mCurrentClip.End.FrameCount - mCurrentClip.Start.FrameCount;

            // Example: a 250-frame clip gives 0.4 here, so frame 50 maps to segment 20.
            double framesPerSegment = 100 / (double)clipLength;

            // Negative starts are raised to 0; setAllValues ignores both bounds and covers the
            // whole bar.
            int rangeStart = (int)Math.Round(rangeStartFrame * framesPerSegment);
            if (rangeStart < 0 || setAllValues)
                rangeStart = 0;

            // An end above 99 becomes 100, the length of rectProgress.
            int rangeEnd = (int)Math.Round(rangeEndFrame * framesPerSegment);
            if (rangeEnd > 99 || setAllValues)
                rangeEnd = 100;

            // Gray is only the initial value; each status replaces it, and HasMotionVectors and
            // ManuallyAdjusted share green.
            Brush newColor = Brushes.Gray;
            switch (status)
            {
                case FrameStatus.NoMotionVectors:
                    newColor = Brushes.Red;
                    break;
                case FrameStatus.LowPrecision:
                    newColor = Brushes.Yellow;
                    break;
                case FrameStatus.HasMotionVectors:
                    newColor = Brushes.Green;
                    break;
                case FrameStatus.ManuallyAdjusted:
                    newColor = Brushes.Green;
                    break;
                case FrameStatus.NotAnalyzed:
                default:
                    newColor = AppColors.ColorBackground;
                    break;
            }

            // rangeEnd is exclusive, so a range whose ends round to the same segment fills
            // nothing.
            for (int i = rangeStart; i < rangeEnd; i++)
            {
                rectProgress[i].Fill = newColor;
            }
        }

        /// <summary>
        /// updates the status box
        /// </summary>
        /// <param name="rc">returned tracking status</param>
        /// <param name="additionalText">text appended to the status</param>
        private void UpdateStatusBox(ReturnCode rc, string additionalText = "")
        {
            // A code without a case, such as RC_WrongImageFormat, leaves the previous text in
            // place and only appends additionalText; MaskSelectionChanged uses that to add a note
            // to the existing status.
            switch (rc)
            {
                case ReturnCode.RC_OkButModelSwitch:
                    sbStatusText.Text = LRZ("RC_OkButModelSwitch");
                    break;

                case ReturnCode.RC_UserCancel:
                    sbStatusText.Text = LRZ("RC_UserCancel");
                    break;

                case ReturnCode.RC_Ok:
                    sbStatusText.Text = LRZ("RC_Ok");
                    break;

                case ReturnCode.RC_UnableToFindModel:
                    sbStatusText.Text = LRZ("RC_UnableToFindModel");
                    break;

                case ReturnCode.RC_LowTrackCount:
                    sbStatusText.Text = LRZ("RC_LowTrackCount");
                    break;

                case ReturnCode.RC_NoImageData:
                    sbStatusText.Text = LRZ("RC_NoImageData");
                    break;

                case ReturnCode.RC_UnknownError:
                    sbStatusText.Text = LRZ("RC_UnknownError");
                    break;

                default:
                    break;
            }

            // additionalText is appended after any replacement, so a known code gets its own text
            // followed by the note.
            sbStatusText.Text += additionalText;
        }

        /// <summary>
        /// write a text into the status field
        /// </summary>
        /// <param name="text">text to write</param>
        private void MessageText(string text)
        {
            sbStatusText.Text = text;
        }

        /// <summary>
        /// returns videoevents that might be suitable 
        /// </summary>
        /// <returns>viable video events</returns>
        private Tuple<VideoEvent, bool>[] GetValidVideoEvents()
        {
            // Collects every video event on any video track that overlaps the current clip in
            // time, the current clip included, paired with whether the cursor lies inside it. No
            // current clip gives an empty array.
            List<Tuple<VideoEvent, bool>> theItems = new List<Tuple<VideoEvent, bool>>();

            if (mVegas.Project.Tracks != null)
                foreach (Track track in mVegas.Project.Tracks)
                {
                    if (track.IsVideo())
                        foreach (VideoEvent ev in track.Events)
                        {
                            // The comparison is strict, so an event ending exactly where the clip
                            // starts is left out: a clip from 100 to 200 excludes an event from 50
                            // to 100 but includes one from 50 to 101.
                            var valid = mCurrentClip != null && 
                                        ev.Start < mCurrentClip.End && 
                                        ev.End > mCurrentClip.Start;
                            if (valid)
                            {
                                // Both ends count as under the cursor; the flag becomes
                                // PresentAtCursor on each menu item.
                                var eventUnderCursor = ev.Start <= mVegas.Transport.CursorPosition && ev.End >= mVegas.Transport.CursorPosition;
                                theItems.Add(new Tuple<VideoEvent, bool>(ev, eventUnderCursor));
                            }
                        }
                }

            return theItems.ToArray();
        }

        /// <summary>
        /// fills the menu to add masks from known effects, files or as empty mask
        /// </summary>
        private void PopulateAddMenu()
        {
            // Rebuilds the add menu: one entry per bzMaskingFxId or pipFxId source on the event
            // and its media, where a bezier source lists a sub-entry per enabled mask, plus three
            // fixed entries on top. A failed media lookup is ignored and leaves only the event's
            // sources.
            bAddMenu.Items.Clear();

            if (mCurrentClip == null)
                return;

            Media media = null;
            try
            {
                if (mCurrentClip.ActiveTake != null)
                    media = mVegas.Project.MediaPool[mCurrentClip.ActiveTake.Media.KeyString] as Media;
            }
            catch (Exception)
            {
            }

            // Sources from the event come before those from its media.
            List<Effect> sourceFxItems = GetKnownVideoEffectsAsSource(mCurrentClip.Effects);
            if (media != null)
                sourceFxItems.AddRange(GetKnownVideoEffectsAsSource(media.Effects));

            foreach (var fx in sourceFxItems)
            {
                // Source entries carry the effect but no click handler; only the mask sub-entries
                // below and the fixed entries act on a click.
                FxMenuItem theMenu = new FxMenuItem(-1, fx.OFXEffect.Label, fx, null);

                if (fx.PlugIn.UniqueID == bzMaskingFxId)
                {
                    // pIdx counts only parameters whose name contains "Enable", in their listed
                    // order, and becomes both the shown mask number (pIdx + 1) and the code
                    // AddBzMask + 1 + pIdx.
                    List<OFXParameter> oFXBooleanParams = fx.OFXEffect.Parameters.ToList().Where(x => x.Name.Contains("Enable")).ToList();
                    for (int pIdx = 0; pIdx < oFXBooleanParams.Count; pIdx++)
                    {
                        OFXBooleanParameter oFXBooleanParam = (OFXBooleanParameter)oFXBooleanParams[pIdx];
                        if (oFXBooleanParam != null && oFXBooleanParam.Value)
                        {
                            // AddMask turns the code back into pIdx: for pIdx 2 the code is
                            // AddBzMask + 3, and subtracting AddBzMask + 1 gives 2.
                            FxMenuItem maskItem = new FxMenuItem(-1, string.Format(CultureInfo.CurrentCulture, "{0} {1}", LRZ("Mask"), pIdx + 1), fx, AddFX.AddBzMask + 1 + pIdx);

                            maskItem.FX = fx;
                            maskItem.Type = FxMenuItem.EventAction.AddMask;
                            maskItem.Click += AddMask;

                            theMenu.Items.Add(maskItem);
                        }
                    }
                }

                // The submenu template is applied only to entries that have sub-entries.
                if (theMenu.HasItems)
                    theMenu.Template = this.FindResource("SubMenuItemButton") as ControlTemplate;

                bAddMenu.Items.Add(theMenu);
            }

            // The file-import entries carry their AddFX code as Data so their handlers can check
            // which entry was clicked.
            FxMenuItem addItem = new FxMenuItem(-1, LRZ("ImportMochaShape"), null, AddFX.UseMochaShape);
            addItem.Type = FxMenuItem.EventAction.AddMask;
            addItem.Click += AddMaskMochaShape;
            // Each fixed entry is inserted at index 0, so the last one inserted, the empty mask,
            // ends up first, followed by the .txt import and then the shape import.
            bAddMenu.Items.Insert(0, addItem);
            bAddMenu.Visibility = Visibility.Visible;

            addItem = new FxMenuItem(-1, LRZ("ImportMochaTxt"), null, AddFX.UseMochaTxt);
            addItem.Type = FxMenuItem.EventAction.AddMask;
            addItem.Click += AddMaskMocha;
            bAddMenu.Items.Insert(0, addItem);
            bAddMenu.Visibility = Visibility.Visible;

            addItem = new FxMenuItem(-1, LRZ("AddEmptyMask"), null, null);
            addItem.Type = FxMenuItem.EventAction.AddMask;
            addItem.Click += AddMask;
            bAddMenu.Items.Insert(0, addItem);
            bAddMenu.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Rebuilds the attach menu: one top entry per overlapping video event, holding entries
        /// that add a pipFxId, bezier or stabilize effect, entries for the known target effects and
        /// entries for every position parameter, plus rotation parameters outside Translation.
        /// menuCounter gives each entry an Id unique across the whole menu; HandleDrag matches the
        /// host's reply against these Ids.
        /// </summary>
        private void PopulateAttachMenu()
        {
            bAttach.Items.Clear();

            var validEvents = GetValidVideoEvents();

            // rotationIsValid follows the mode combobox at the moment the menu is built.
            bool rotationIsValid = ((GeomModelUi)cbMode.SelectedItem).Algorithm != GtModelAlgorithm.Translation;
            // Pre-increment makes Ids start at 1; top entries consume Ids too.
            int menuCounter = 0;
            foreach (var eventItem in validEvents)
            {
                var evnt = eventItem.Item1;
                var isInFocus = eventItem.Item2;

                // A failure on one event is logged and only that event is left out of the menu.
                try
                {
                    // get target fx
                    Effect[] theFxItems = GetKnownVideoEffectsAsTarget(evnt);
                    //get parameters of different fx
                    Tuple<Effect, OFXParameter>[] moreFxItems = GetValidGenericVideoEffects(evnt, rotationIsValid);
                    //get parameters of generators 
                    Tuple<Effect, OFXParameter>[] mediaFxItems = GetValidGenericMediaGenerators(evnt, rotationIsValid);

                    // The label falls back from the take name to the event name and then to a
                    // localized empty or adjustment event label followed by the track name, or the
                    // track's display index when it has no name.
                    string takeName = "";
                    if (evnt.ActiveTake != null)
                    {
                        takeName = evnt.ActiveTake.Name;
                    }
                    else
                    {
                        takeName = evnt.Name ?? "";
                        if (takeName == "")
                        {
                            string newEvent = evnt.IsAdjustmentEvent ? LRZ("AdjustmentEventOn") : LRZ("EmptyEventOn");
                            string trackName = evnt.Track.Name;
                            if (trackName == null)
                                trackName = evnt.Track.DisplayIndex.ToString();
                            takeName = newEvent + " " + trackName;
                        }
                    }

                    // The top entry carries the event, which HandleDrag reads for the track and
                    // event indices.
                    var menuTop = new FxMenuItem(++menuCounter, takeName);
                    menuTop.Event = evnt;

                    // Add menu-entry, pimp effect
                    bool isPip = theFxItems.ToList().Find(fx => fx.PlugIn.UniqueID == pipFxId) != null;
                    bool isBzMasking = theFxItems.ToList().Find(fx => fx.PlugIn.UniqueID == bzMaskingFxId) != null;
                    bool isStabilized = theFxItems.ToList().Find(fx => fx.PlugIn.UniqueID == stabilizeId) != null;

                    // A new pipFxId effect is offered only on other events that lack one, while
                    // adding a bezier or a stabilize effect is offered only on the current clip.
                    if (!isPip && evnt != mCurrentClip)
                    {
                        FxMenuItem theMenu = new FxMenuItem(++menuCounter, LRZ("AddPiP"), null, AddFX.AddPiP);
                        theMenu.Event = evnt;
                        theMenu.PresentAtCursor = isInFocus;
                        theMenu.Type = FxMenuItem.EventAction.ProcessEvent;
                        theMenu.Click += bAttach_ClickEvent;
                        menuTop.Items.Add(theMenu);
                    }

                    if (!isBzMasking && evnt == mCurrentClip)
                    {
                        FxMenuItem theMenu = new FxMenuItem(++menuCounter, LRZ("AddBezier"), null, AddFX.AddBzMask);
                        theMenu.Event = evnt;
                        theMenu.PresentAtCursor = isInFocus;
                        theMenu.Type = FxMenuItem.EventAction.ProcessEvent;
                        theMenu.Click += bAttach_ClickEvent;
                        menuTop.Items.Add(theMenu);
                    }

                    if (!isStabilized && evnt == mCurrentClip)
                    {
                        FxMenuItem theMenu = new FxMenuItem(++menuCounter, LRZ("AddStabilize"), null, AddFX.AddStabilze);
                        theMenu.Event = evnt;
                        theMenu.PresentAtCursor = isInFocus;
                        theMenu.Type = FxMenuItem.EventAction.ProcessEvent;
                        theMenu.Click += bAttach_ClickEvent;
                        menuTop.Items.Add(theMenu);
                    }

                    // Each known target gets a ProcessEffect entry; a bezier target instead gets a
                    // sub-entry per enabled mask, with the same code scheme as the add menu.
                    foreach (var fx in theFxItems)
                    {
                        try
                        {
                            FxMenuItem theMenu = new FxMenuItem(++menuCounter, fx.OFXEffect.Label, fx, null);

                            if (fx.PlugIn.UniqueID == bzMaskingFxId)
                            {
                                // Slots are counted as in PopulateAddMenu, by position among the
                                // parameters whose names contain "Enable".
                                OFXParameter[] oFXBooleanParams = fx.OFXEffect.Parameters.ToList().Where(x => x.Name.Contains("Enable")).ToList().ToArray();
                                for (int pIdx = 0; pIdx < oFXBooleanParams.Length; pIdx++)
                                {
                                    OFXBooleanParameter oFXBooleanParam = (OFXBooleanParameter)oFXBooleanParams[pIdx];
                                    if (oFXBooleanParam != null && oFXBooleanParam.Value)
                                    {
                                        FxMenuItem fxItem2 = new FxMenuItem(++menuCounter, string.Format(CultureInfo.CurrentCulture, "{0} {1}", LRZ("Mask"), pIdx + 1), fx, AddFX.AddBzMask + 1 + pIdx);

                                        fxItem2.Event = evnt;
                                        fxItem2.PresentAtCursor = isInFocus;
                                        fxItem2.Type = FxMenuItem.EventAction.ProcessEffect;
                                        fxItem2.Click += bAttach_ClickEffect;

                                        theMenu.Items.Add(fxItem2);
                                    }
                                }

                                // With fewer than two enabled masks the submenu is replaced by a
                                // single direct item. It is AddBzMask when no mask is enabled,
                                // otherwise the code of the one enabled mask.
                                if (theMenu.Items.Count < 2)
                                {
                                    theMenu = new FxMenuItem(++menuCounter, fx.OFXEffect.Label, fx, theMenu.Items.IsEmpty ? AddFX.AddBzMask : ((FxMenuItem)theMenu.Items[0]).Data);
                                    theMenu.Event = evnt;
                                    theMenu.PresentAtCursor = isInFocus;
                                    theMenu.Type = FxMenuItem.EventAction.ProcessEffect;
                                    theMenu.Click += bAttach_ClickEffect;
                                }
                            }
                            else
                            {
                                theMenu.Event = evnt;
                                theMenu.PresentAtCursor = isInFocus;
                                theMenu.Type = FxMenuItem.EventAction.ProcessEffect;
                                theMenu.Click += bAttach_ClickEffect;
                            }

                            // An entry replaced above has no sub-entries and keeps the default
                            // template.
                            if (theMenu.HasItems)
                                theMenu.Template = this.FindResource("SubMenuItemButton") as ControlTemplate;

                            menuTop.Items.Add(theMenu);

                        }
                        catch (Exception e)
                        {
                            string errorText = string.Format(CultureInfo.CurrentCulture, "Failed to process current event ({0}, Error: {1}", fx.PlugIn.Name, e.Message);
                            Vegas.COM.LogEvent("Error: " + errorText);
                        }
                    }

                    // Generator parameters are listed by their own label, while effect parameters
                    // below get the label effect.parent.parameter when they have a parent.
                    if (mediaFxItems.Length > 0)
                    {
                        for (int idx = 0; idx < mediaFxItems.Length; idx++)
                        {
                            var fxItem = new FxMenuItem(++menuCounter, mediaFxItems[idx].Item2.Label, null, mediaFxItems[idx].Item2);

                            fxItem.Event = evnt;
                            fxItem.PresentAtCursor = isInFocus;
                            fxItem.Type = FxMenuItem.EventAction.ProcessParameter;
                            fxItem.Click += bAttach_ClickParameter;
                            menuTop.Items.Add(fxItem);
                        }
                    }

                    // Generic effect parameters come last among each event's entries.
                    for (int idx = 0; idx < moreFxItems.Length; idx++)
                    {
                        var fx = moreFxItems[idx].Item1.OFXEffect;
                        var param = moreFxItems[idx].Item2;

                        // set name of parent's parameter
                        string labelStr = fx.Label + ".";
                        if (param.ParentName != null)
                        {
                            // The parent is the first parameter whose name contains ParentName.
                            var currParent = param.ParentName;
                            var parentParam = fx.Parameters.ToList().Where(x => x.Name.Contains(currParent)).ToList().FirstOrDefault();
                            labelStr += parentParam.Label + ".";
                        }
                        labelStr += param.Label;

                        var fxItem = new FxMenuItem(++menuCounter, labelStr, null, param);

                        fxItem.Event = evnt;
                        fxItem.PresentAtCursor = isInFocus;
                        fxItem.Type = FxMenuItem.EventAction.ProcessParameter;
                        fxItem.Click += bAttach_ClickParameter;
                        menuTop.Items.Add(fxItem);
                    }

                    // Events that offer nothing are left out of the menu.
                    if (menuTop.HasItems)
                    {
                        menuTop.Template = this.FindResource("SubMenuItemButton") as ControlTemplate;
                        bAttach.Items.Add(menuTop);
                    }

                }
                catch (Exception e)
                {
                    string errorText = string.Format(CultureInfo.CurrentCulture, "Failed to process current FX ({0}, Error: {1}", evnt.ActiveTake != null ? evnt.ActiveTake.Name : "", e.Message);
                    Vegas.COM.LogEvent("Error: " + errorText);
                }
            }
        }

        /// <summary>
        /// Tracks the selected entry between two timeline frames, with the direction given by the
        /// sign of endTimelineFrame − startTimelineFrame. Returns false when there is no selection
        /// or clip, or when a required parameter is null; otherwise it returns true and reports the
        /// tracker's outcome through the status field and progress bar, even when tracking failed.
        /// Bezier slots and tracker effects are driven through different parameters in the two
        /// branches.
        /// </summary>
        private bool DoTracking(long startTimelineFrame, long endTimelineFrame, bool resetPreviewSetting = true)
        {
            // Cleared on entry; ChangePreviewSize sets it so HandleProjectPropsChange skips its
            // rebuild while tracking is prepared.
            isTracking = false;
            
            if (cbMasks.SelectedItem == null || mCurrentClip == null)
                return false;

            MaskTrackingEffect mtEffect = cbMasks.SelectedItem as MaskTrackingEffect;

            var theFx = mtEffect.Effect;
            var fx = theFx.OFXEffect;

            // Timeline cursor at the start of the run, before the effect's time is subtracted.
            Timecode currentCursorTime = mVegas.Transport.CursorPosition;

            try
            {
                // Leaves the distance between the timeline cursor and the effect's own time, so
                // the cursor can follow the effect afterwards. Example: cursor at 150 and effect
                // time 50 give 100; when the effect ends at 80, the cursor is placed at 180.
                currentCursorTime -= fx.CurrentTime;
            }
            catch (Exception e)
            {
                string errorText = string.Format(CultureInfo.CurrentCulture, "Failed to get current time of FX ({0}), retry", e.Message);
                Vegas.COM.LogEvent("Error: " + errorText);
                RefreshEffects();
                // An effect that no longer answers triggers a rebuild of the list and a retry with
                // the same arguments on whatever is then selected.
                return DoTracking(startTimelineFrame, endTimelineFrame, resetPreviewSetting);
            }

            //Decide tracking direction based on the values set in the track buttons
            ReturnCode returnCode = ReturnCode.RC_WrongImageFormat;

            // Bezier entries are tracked through the per-slot parameters of the masking effect,
            // selected by identifer2nd.
            if (mtEffect.fxType.Equals(bzMaskingFxId))
            {
                int bzTrkIndex = mtEffect.identifer2nd;

                // get parameters
                OFXBooleanParameter oFXBooleanParam = fx.FindParameterByName("Enable_" + bzTrkIndex) as OFXBooleanParameter;
                bool isEnabled = oFXBooleanParam != null && oFXBooleanParam.Value;

                OFXChoiceParameter oFXChoicenDirection = fx.FindParameterByName("DirectionTrk_" + bzTrkIndex) as OFXChoiceParameter;
                OFXIntegerParameter oFXIntegerInterval = fx.FindParameterByName("KFIntervalTrk_" + bzTrkIndex) as OFXIntegerParameter;
                OFXIntegerParameter oFXTrackingStatus = fx.FindParameterByName("StartIntTrk_" + bzTrkIndex) as OFXIntegerParameter;
                OFXChoiceParameter oFXChoiceModel = fx.FindParameterByName("ModeTrk_" + bzTrkIndex) as OFXChoiceParameter;
                OFXChoiceParameter oFXChoicePrecision = fx.FindParameterByName("PrecisionTrk_" + bzTrkIndex) as OFXChoiceParameter;

                // A disabled slot or any null control parameter returns false, which the track
                // handlers report as TrackingFails.
                if (!isEnabled || oFXTrackingStatus == null || oFXIntegerInterval == null || oFXChoicenDirection == null || oFXChoiceModel == null || oFXChoicePrecision == null)
                    return false;

                // Forward and single-frame are decided from the timeline frames: 100 to 101 is a
                // forward single step, 100 to 90 a backward range.
                bool isForwardTracking = endTimelineFrame > startTimelineFrame;
                bool isSimpleTracking = Math.Abs(endTimelineFrame - startTimelineFrame) == 1;

                //this changes the effect status but doesn't initialize anything; have to call AllParametersChange
                using (var undoBlock = new UndoBlock(mVegas.Project, LRZ("Tracking")))
                {
                    try
                    {
                        // set parameters
                        var timeStart = fx.CurrentTime;

                        // Choice indices written: 0 forward range, 3 forward single frame, 1
                        // backward range, 4 backward single frame.
                        int trackIndex = 0;
                        if (isForwardTracking)
                        {
                            trackIndex = 0;
                            if (isSimpleTracking)
                                trackIndex = 3;
                        }
                        else
                        {
                            trackIndex = 1;
                            if (isSimpleTracking)
                                trackIndex = 4;
                        }

                        // Each choice is located by its Index field, not by its position in the
                        // array.
                        oFXChoicenDirection.Value = Array.Find(oFXChoicenDirection.Choices, x => x.Index == trackIndex);

                        oFXIntegerInterval.Value = 1;

                        // Indices 0 and 1 of cbMode pass through unchanged; Similarity, Affine and
                        // Homography map to choices 4, 2 and 3. MaskSelectionChanged reads choice
                        // 2 back as Affine and any choice above 2 as Homography.
                        int modelIndex = cbMode.SelectedIndex; // translation, isometry, [affine, perspective]

                        if (modelIndex > 1) //translation, isometry
                        {
                            var modelItem = ((GeomModelUi)cbMode.SelectedItem);
                            switch (modelItem.Algorithm)
                            {
                                case GtModelAlgorithm.Similarity:
                                    modelIndex = 4; //only drop for menu 2, not for the others
                                    break;
                                case GtModelAlgorithm.Affine:
                                    modelIndex = 2;
                                    break;
                                case GtModelAlgorithm.Homography:
                                    modelIndex = 3;
                                    break;
                                default:
                                    break;
                            }

                        }

                        oFXChoiceModel.Value = Array.Find(oFXChoiceModel.Choices, x => x.Index == modelIndex);

                        // Precision index 0 maps to choice 0 and every other index to choice 1.
                        oFXChoicePrecision.Value = Array.Find(oFXChoicePrecision.Choices, x => x.Index == (cbPrecision.SelectedIndex == 0 ? 0 : 1));

                        //Toggling this on starts the tracking
                        oFXTrackingStatus.Value = 3;
                        // Writing 3 and signalling the change starts the run; the value is read
                        // back right after the call as the return code.
                        oFXTrackingStatus.ParameterChanged(true);

                        // The status value after the run doubles as the ReturnCode.
                        returnCode = (ReturnCode)oFXTrackingStatus.Value;
                    }
                    catch (Exception e)
                    {
                        string errorText = string.Format(CultureInfo.CurrentCulture, "Failed ({0})", e.Message);
                        Vegas.COM.LogEvent("Error: " + errorText);
                    }
                }

                // progress bar update 
                oneCornerParameter = fx.FindParameterByName("TrkTransformPoints_" + bzTrkIndex + "0") as OFXDouble2DParameter;
                // Paints the progress bar from the sorted keyframe frames of the slot's first
                // corner, one call per run of consecutive frames. Keyframes 10, 11, 12, 20, 21
                // give the calls (10, 12) and (20, 21); Count > 1 guarantees the idx − 1 access
                // below.
                if (oneCornerParameter != null && oneCornerParameter.IsAnimated && oneCornerParameter.Keyframes.Count > 1)
                {
                    List<int> keyframe_list = new List<int>();
                    foreach (OFXDouble2DKeyframe keyfr in oneCornerParameter.Keyframes)
                    {
                        keyframe_list.Add((int)keyfr.Time.FrameCount);
                    }
                    // Sorting makes the run scan independent of the order in which keyframes are
                    // stored.
                    keyframe_list.Sort();

                    int start = keyframe_list[0];
                    int previous = start;
                    int idx = 0;

                    // The loop ends once the scan has reached the last frame in the list.
                    while (previous != keyframe_list.Last())
                    {
                        // Advances while keyframe frames are consecutive, then paints the run from
                        // start to its last consecutive frame.
                        for (int previous2 = previous; previous == previous2 && idx < keyframe_list.Count - 1; idx++, previous = keyframe_list[idx], previous2++) ;
                        // The end is previous when the scan stopped inside a consecutive run at
                        // the list end, as with 20, 21, and otherwise the frame before the gap, as
                        // with 12 before 20.
                        UpdateProgressBar(start, keyframe_list[idx] == keyframe_list[idx - 1] + 1 ? previous : keyframe_list[idx - 1], FrameStatus.ManuallyAdjusted);
                        start = previous;
                    }
                }
            }
            else
            {
                // get parameters
                OFXIntegerParameter directionParam = fx.FindParameterByName("Direction") as OFXIntegerParameter;
                OFXInteger2DParameter toEndParam = fx.FindParameterByName("DetectionRange") as OFXInteger2DParameter;
                OFXIntegerParameter statusParam = fx.FindParameterByName("Status") as OFXIntegerParameter;
                OFXIntegerParameter modelParam = fx.FindParameterByName("MotionModel") as OFXIntegerParameter;
                OFXIntegerParameter precisionParam = fx.FindParameterByName("Tracker") as OFXIntegerParameter;

                // All five control parameters are required; the corner parameters below may be
                // null, which MaskIsOutside reports as null.
                if (statusParam == null || toEndParam == null || directionParam == null || modelParam == null || precisionParam == null)
                    return false;

                OFXDouble2DParameter oneCorner = fx.FindParameterByName("CornerTL") as OFXDouble2DParameter;
                OFXDouble2DParameter twoCorner = fx.FindParameterByName("CornerTR") as OFXDouble2DParameter;
                OFXDouble2DParameter threeCorner = fx.FindParameterByName("CornerBR") as OFXDouble2DParameter;
                OFXDouble2DParameter fourCorner = fx.FindParameterByName("CornerBL") as OFXDouble2DParameter;

                bool? isOutside;

                // Only the sign of the range matters here; its length goes in through
                // DetectionRange.
                bool isForwardTracking = endTimelineFrame > startTimelineFrame;

                // Start tracking using Undo
                //this changes the effect status but doesn't initialize anything; have to call AllParametersChange
                using (var undoBlock = new UndoBlock(mVegas.Project, LRZ("Tracking")))
                {
                    // set parameters
                    var startTime = fx.CurrentTime;

                    directionParam.Value = isForwardTracking ? 1 : -1; //starts the tracking forwards (1) or backwards (-1)
                    long numFrames = endTimelineFrame - startTimelineFrame;
                    // DetectionRange runs from the effect's current frame by the signed length of
                    // the timeline range. Tracking from frame 100 to 90 with the effect at frame
                    // 40 gives (40, 30).
                    toEndParam.Value = new OFXInteger2D(){ X = (int)startTime.FrameCount, Y = (int)(startTime.FrameCount + numFrames)};
                    // Evaluated at the effect's current time, before any keyframe is written.
                    isOutside = MaskIsOutside(oneCorner, twoCorner, threeCorner, fourCorner, startTime);

                    // When the mask is not inverted and already lies fully outside the frame, no
                    // tracking runs: every frame of the range gets an outside keyframe and the
                    // interior ones are removed again, leaving outside keyframes at both ends.
                    // Range 100 to 110 with the clip at 90 writes tracker frames 10 to 20 and
                    // removes 9 of them.
                    if (!chkMaskInvert.IsChecked.Value && isOutside.HasValue && isOutside.Value)
                    {
                        // Both ends of the range are included.
                        for (long frame = Math.Min(startTimelineFrame, endTimelineFrame); frame <= Math.Max(startTimelineFrame, endTimelineFrame); frame++)
                            SetMaskKeyframesToOutside(oneCorner, twoCorner, threeCorner, fourCorner, Timecode.FromFrames(frame), mCurrentClip.Start);
                        // Leaves only the two boundary keyframes of the range, both outside.
                        DeleteMaskKeyframes(oneCorner, twoCorner, threeCorner, fourCorner, startTimelineFrame, endTimelineFrame, mCurrentClip.Start);
                    }
                    else
                    {
                        // The enum values of the selected model and tracker are written as the
                        // effect's integer codes, so their numbering must match the effect's
                        // encoding; MaskSelectionChanged casts the codes back the same way.
                        modelParam.Value = (int)((GeomModelUi)cbMode.SelectedItem).Algorithm;
                        TrackerUi precisionMode = (TrackerUi)cbPrecision.SelectedItem;
                        precisionParam.Value = (int)precisionMode.Algorithm;

                        // Without an effect carrying slowMotionId data the tracker is started by
                        // setting the status; with one, its data is copied instead and the status
                        // marks the frames as adjusted.
                        if (fxHavingMotionData == null)
                        {
                            statusParam.Value = (int)FrameStatus.HasMotionVectors; //Toggling this on starts the tracking
                        }
                        else
                        {
                            // BufferPoints of the slowMotionId effect are the source and
                            // MotionVectors of the tracker the target, over startTime to startTime
                            // + numFrames.
                            OFXCustomParameter vecParamFrom = fxHavingMotionData.OFXEffect.FindParameterByName("BufferPoints") as OFXCustomParameter;
                            OFXCustomParameter vecParamTo = fx.FindParameterByName("MotionVectors") as OFXCustomParameter;

                            CopyMotionTracks.CopyFromSloMotion(ref vecParamFrom, ref vecParamTo, startTime, Timecode.FromFrames(startTime.FrameCount + numFrames));
                            statusParam.Value = (int)FrameStatus.ManuallyAdjusted;
                        }
                        // Signalling the change is what makes the effect act on the new status.
                        statusParam.ParameterChanged(true);
                    }

                    // The effect moves to the end of the detection range as read after the run.
                    fx.CurrentTime = Timecode.FromFrames(toEndParam.Value.Y);

                    // Uses the offset computed at the start, so the timeline cursor ends where the
                    // effect ended.
                    mVegas.Transport.CursorPosition = fx.CurrentTime + currentCursorTime; //Edit event's cursor without offset
                }
                // Read after the undo block closes; the progress colors below depend on it.
                returnCode = (ReturnCode)statusParam.Value;

                // The range is painted red when the mask was outside and green otherwise; low
                // track count, unable to find model and model switch then repaint it yellow.
                UpdateProgressBar(Math.Min(toEndParam.Value.X, toEndParam.Value.Y), Math.Max(toEndParam.Value.X, toEndParam.Value.Y), isOutside.HasValue && isOutside.Value ? FrameStatus.NoMotionVectors : FrameStatus.ManuallyAdjusted);

                //try to track with lowest precision if track has been lost with better precision
                if (returnCode == ReturnCode.RC_LowTrackCount || returnCode == ReturnCode.RC_UnableToFindModel || returnCode == ReturnCode.RC_OkButModelSwitch)
                    UpdateProgressBar(Math.Min(toEndParam.Value.X, toEndParam.Value.Y), Math.Max(toEndParam.Value.X, toEndParam.Value.Y), FrameStatus.LowPrecision);

                // When an outside mask could not be modelled, tracking restarts one frame past the
                // detection range end in the tracking direction, turned back into a timeline frame
                // by adding the clip start: end 30 with the clip at 90 restarts forward at 121
                // towards the same endTimelineFrame.
                if (returnCode == ReturnCode.RC_UnableToFindModel && isOutside.HasValue && isOutside.Value)
                {
                    if (isForwardTracking)
                        DoTracking(toEndParam.Value.Y + 1 + mCurrentClip.Start.FrameCount, endTimelineFrame, true);
                    else
                        DoTracking(toEndParam.Value.Y - 1 + mCurrentClip.Start.FrameCount, endTimelineFrame, true);
                }

                // at end of track there is no image data left
                if (returnCode == ReturnCode.RC_NoImageData && toEndParam.Value.Y + 3 > endTimelineFrame)
                    returnCode = ReturnCode.RC_Ok;
            }

            // Shown for both branches; RC_WrongImageFormat remains when a bezier run threw before
            // its status was read.
            UpdateStatusBox(returnCode);


            // reset preview setting
            if (resetPreviewSetting)
            {
                // Restores the preview settings ChangePreviewSize stored; TrackAll passes false
                // for its first leg so this happens once after both legs. Only the render quality
                // change is inside an undo block.
                mProj.Preview.PreviewSize = selectedPreviewSize;
                using (var undoBlock = new UndoBlock(mVegas.Project, scriptName))
                {
                    mProj.Preview.RenderQuality = selectedPreviewQuality;
                }
                // The overlay preference is forced on after tracking, whatever the user had set;
                // Unload or an empty list restores it.
                mVegas.SetPreference(TPreferenceBOOLType.MediaTrackerOverlayOnMouseMove, true);
            }

            return true;
        }

        /// <summary>
        /// Returns the pixel size the corners are measured against: the ClipSize parameter for
        /// tracker entries, the project frame size for others. A tracker without ClipSize triggers
        /// a rebuild and another attempt; any exception gives 1 × 1 after a rebuild.
        /// </summary>
        private OFXInteger2D GetClipSize()
        {
            try
            {
                // With no selection the cast yields null and the next line throws, which the
                // handler below turns into 1 × 1.
                var mtEffect = (MaskTrackingEffect)cbMasks.SelectedItem;
                if (mtEffect.fxType == moTrackFxId)
                {
                    var fx = ((MaskTrackingEffect)cbMasks.SelectedItem).Effect.OFXEffect;

                    OFXInteger2DParameter clipSize = fx.FindParameterByName("ClipSize") as OFXInteger2DParameter;
                    if (clipSize == null)
                    {
                        RefreshEffects();
                        return GetClipSize();
                    }
                    return clipSize.Value;
                }
                else
                    return new OFXInteger2D() { X = mVegas.Project.Video.Width, Y = mVegas.Project.Video.Height };

            }
            catch (Exception e)
            {
                string errorText = string.Format(CultureInfo.CurrentCulture, "Failed to get Parameter(ClipSize) ({0}), retry", e.Message);
                Vegas.COM.LogEvent("Error: " + errorText);
                RefreshEffects();
                return new OFXInteger2D() { X = 1, Y = 1 };

            }
        }

        /// <summary>
        /// returns the four corners parameters of the mask
        /// </summary>
        /// <returns></returns>
        private OFXDouble2DParameter[] GetCorners()
        {
            // Returns the four corner parameters of the selected entry in the order top-left,
            // top-right, bottom-right, bottom-left, or null when nothing is selected. A disabled
            // bezier slot yields an array of four nulls, and a parameter not found leaves its slot
            // null.
            if (cbMasks.SelectedItem == null)
                return null;

            var mtEffect = (MaskTrackingEffect)cbMasks.SelectedItem;
            var fx = mtEffect.Effect.OFXEffect;
            // All four slots start null and stay so unless a branch below fills them.
            OFXDouble2DParameter[] corners = new OFXDouble2DParameter[4];
            if (mtEffect.fxType.Equals(bzMaskingFxId))
            {
                int bzTrkIndex = mtEffect.identifer2nd;

                OFXBooleanParameter oFXBooleanParam = fx.FindParameterByName("Enable_" + bzTrkIndex) as OFXBooleanParameter;
                bool isEnabled = oFXBooleanParam != null && oFXBooleanParam.Value;
                if (isEnabled)
                {
                    corners[0] = fx.FindParameterByName("TrkTransformPoints_" + bzTrkIndex + "0") as OFXDouble2DParameter;
                    corners[1] = fx.FindParameterByName("TrkTransformPoints_" + bzTrkIndex + "1") as OFXDouble2DParameter;
                    corners[2] = fx.FindParameterByName("TrkTransformPoints_" + bzTrkIndex + "3") as OFXDouble2DParameter; // these two are in other order because of export
                    corners[3] = fx.FindParameterByName("TrkTransformPoints_" + bzTrkIndex + "2") as OFXDouble2DParameter; // also
                }
            }
            else if (mtEffect.fxType.Equals(Utilities.mochaFxId) || Utilities.IsCompatibleMochaPro(mtEffect.Effect))
            {
                corners[0] = fx.FindParameterByName("surfaceTopLeft") as OFXDouble2DParameter;
                corners[1] = fx.FindParameterByName("surfaceTopRight") as OFXDouble2DParameter;
                corners[2] = fx.FindParameterByName("surfaceBottomRight") as OFXDouble2DParameter;
                corners[3] = fx.FindParameterByName("surfaceBottomLeft") as OFXDouble2DParameter;
            }
            else
            {
                corners[0] = fx.FindParameterByName("CornerTL") as OFXDouble2DParameter;
                corners[1] = fx.FindParameterByName("CornerTR") as OFXDouble2DParameter;
                corners[2] = fx.FindParameterByName("CornerBR") as OFXDouble2DParameter;
                corners[3] = fx.FindParameterByName("CornerBL") as OFXDouble2DParameter;
            }
            return corners;
        }

        /// <summary>
        /// Cursor position relative to the current clip's start, the time base of the tracker's
        /// keyframes; a default Timecode without a clip.
        /// </summary>
        private Timecode GetTrackerTime()
        {
            if (mCurrentClip == null)
                return new Timecode();

            return mVegas.Transport.CursorPosition - mCurrentClip.Start;
        }

        private bool copyExternalMotion(Effect fx, OFXDouble2DParameter[] fourCorners, GtModelAlgorithm algorithm, string sourceFx)
        {
            // Copies the corners into a stabilize effect at the current tracker time, scaled by
            // GetClipSize.
            var clipSize = GetClipSize();
            return CopyMotionTracks.CopyToStabilize(fourCorners, algorithm, GetTrackerTime(), sourceFx, fx, clipSize);
        }

        private bool copyPiP(Effect fx, OFXDouble2DParameter[] fourCorners, GtModelAlgorithm algorithm, Timecode eventTime, string sourceFx, bool useExactCopies = false)
        {
            // The target's DistortionHgSize is set to the source clip size before the corners are
            // copied.
            OFXDouble2DParameter distortionSizeParam = fx.OFXEffect.FindParameterByName("DistortionHgSize") as OFXDouble2DParameter;
            var clipSize = GetClipSize();
            distortionSizeParam.Value = new OFXDouble2D(){X = clipSize.X, Y = clipSize.Y};

            return CopyMotionTracks.CopyToPip(fourCorners, algorithm, GetTrackerTime(), sourceFx, fx, eventTime, useExactCopies);
        }

        private bool copyBzMask(Effect fx, OFXDouble2DParameter[] fourCorners, GtModelAlgorithm algorithm, Timecode eventTime, string sourceFx, int targetMask, bool useExactCopies = false)
        {
            // targetMask picks the bezier slot that receives the corners; useExactCopies is passed
            // through unchanged.
            return CopyMotionTracks.CopyToBzMasking(fourCorners, algorithm, GetTrackerTime(), GetClipSize(), sourceFx, fx, targetMask, eventTime, useExactCopies);
        }

        #endregion

        #region window events

        /// <summary>
        /// prepares drag and drop menu for the clip
        /// </summary>
        private void HandleDrag()
        {
            // Starts a drag of the attach menu onto the host: the menu is rebuilt, its
            // second-level entries are serialized as TransferInfo XML and handed to DoDragDrop,
            // and after the drop the Id chosen in the host is read back and dispatched like a
            // click. Without a start point from bAttach_DropCursor only the menu is rebuilt.
            if (bAttach.IsEnabled)
                PopulateAttachMenu();

            if (dragStartPoint.HasValue)
            {
                DataObject dataObject = new DataObject();

                TransferInfo transferInfo = new TransferInfo();

                List<TransferInfo.eventMenu> tiEventMenu = new List<TransferInfo.eventMenu>();
                // Only direct children of each event entry are sent, with their track and event
                // indices and menu Id; bezier slot sub-entries stay local.
                for (int eventMenuIndex = 0; eventMenuIndex < bAttach.Items.Count; eventMenuIndex++)
                {
                    var eventMenuItem = bAttach.Items[eventMenuIndex] as FxMenuItem;
                    if (eventMenuItem != null)
                    {
                        var trackIndex = eventMenuItem.Event.Track.Index;
                        var eventIndex = eventMenuItem.Event.Index;

                        // Each entry's Id is sent so the host can report which one was chosen.
                        for (int menuIndex = 0; menuIndex < eventMenuItem.Items.Count; menuIndex++)
                        {
                            var menuItem = eventMenuItem.Items[menuIndex] as FxMenuItem;
                            tiEventMenu.Add(new TransferInfo.eventMenu(menuItem.Header.ToString(), trackIndex, eventIndex, menuItem.Id));
                        }
                    }
                }
                transferInfo.EventMenu = tiEventMenu.ToArray();

                // The XmlWriter writes Unicode into the memory stream that becomes the drag
                // payload.
                XmlSerializer s = new XmlSerializer(typeof(TransferInfo));
                Stream m = new MemoryStream();

                XmlWriter mw = XmlWriter.Create(m, new XmlWriterSettings { Encoding = Encoding.Unicode });
                s.Serialize(mw, transferInfo);

                m.WriteByte(0); // this is the key to have it read in Unicode format
                m.WriteByte(0);

                // The serialized menu travels under this named data format.
                dataObject.SetData("com.vegascreativesoftware.vegas.PopupMenu", m);

                // Registered only for the duration of this drag.
                DragDrop.AddQueryContinueDragHandler(this, QueryContinueDragHandler);

                // DoDragDrop blocks until the drop or cancel; the handler registered just before
                // keeps the drag alive while a mouse button is held and is removed right after.
                DragDrop.DoDragDrop(this, dataObject, DragDropEffects.Copy);

                DragDrop.RemoveQueryContinueDragHandler(this, QueryContinueDragHandler);

                try
                {
                    IDataExchange data = null;
                    // After the drop the host reports the chosen menu Id under MTP:SelectedMenu; a
                    // negative value, an entry without event or an unknown type throws and ends in
                    // the CopyFailed message.
                    Vegas.COM.GetData(out data);
                    if (data != null)
                    {
                        int rc;
                        data.GetAndRemoveInt("MTP:SelectedMenu", out rc);
                        if (rc < 0)
                            throw new Exception(string.Format("Something wrong with menu item{0}", rc));

                        // The search covers the same second-level entries that were sent and
                        // dispatches by the entry's Type to the matching click handler.
                        foreach (FxMenuItem eventMenuItem in bAttach.Items)
                        {
                            foreach (FxMenuItem menuItem in eventMenuItem.Items)
                            {
                                if (menuItem.Id == rc)
                                {
                                    if (menuItem.Event == null)
                                        throw new Exception(string.Format("Something wrong with menu item{0}", rc));
                                    // Type was set when the menu was built and names the click
                                    // handler that performs the copy.
                                    switch (menuItem.Type)
                                    {
                                        case FxMenuItem.EventAction.ProcessEffect:
                                            bAttach_ClickEffect(menuItem, new RoutedEventArgs());
                                            break;

                                        case FxMenuItem.EventAction.ProcessEvent:
                                            bAttach_ClickEvent(menuItem, new RoutedEventArgs());
                                            break;

                                        case FxMenuItem.EventAction.ProcessParameter:
                                            bAttach_ClickParameter(menuItem, new RoutedEventArgs());
                                            break;

                                        default:
                                            throw new Exception(string.Format("Something wrong with trackIndex{0}, eventIndex{1}, menu item{2}", menuItem.Event.Track.Index, menuItem.Event.Index, rc));
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e1)
                {
                    Vegas.COM.LogEvent("Warning: Drag&Drop failed: " + e1.Message);
                    MessageText(LRZ("CopyFailed"));
                }
                // The cursor is reset on every path past the drag, including a failed dispatch.
                mouseNormalCursor(null, null);
            }
            // Cleared on every call, so the next press starts from nothing.
            dragStartPoint = null;
        }

        /// <summary>
        /// Handles case when bAttach menu is opened
        /// </summary>
        private void bAttach_PreviewMouseDown(object sender, MouseEventArgs e)
        {
            // Rebuilding on each press keeps the menu in step with the event overlaps and the
            // current mode.
            if (bAttach.IsEnabled)
                PopulateAttachMenu();
        }

        /// <summary>
        /// Sets count for both menu lists to null to prevent any interaction or UpdateValues call
        /// </summary>
        private void ProjectClosed(object sender, EventArgs e)
        {
            // Runs before HandleEnableButtons on ProjectClosed, so that handler sees an empty list
            // and disables the track buttons; isValidated false stops MaskSelectionChanged after
            // it clears the progress bar.
            cbMasks.SelectedIndex = -1;
            cbMasks.Items.Clear();
            isValidated = false;
        }

        private void AddMaskMochaShape(object sender, RoutedEventArgs e)
        {
            // Acts only on the entry whose Data is AddFX.UseMochaShape; the chosen .shape4ae file
            // goes to AddShape4BzMask, which builds a new bezier mask from it.
            var fxItem = sender as FxMenuItem;
            if (fxItem != null && fxItem.Data != null && fxItem.Data.Equals(AddFX.UseMochaShape))
            {
                var customDlg = new Microsoft.Win32.OpenFileDialog();
                customDlg.Filter = "Mocha Pro shape data (.shape4ae)|*.shape4ae";
                if (customDlg.ShowDialog().GetValueOrDefault())
                {
                    string filename = customDlg.FileName;
                    string msgText = LRZ("ImportFailed");
                    // The dialog offers a single filter, so FilterIndex is 1 whenever a file is
                    // chosen.
                    if (customDlg.FilterIndex == 1 && AddShape4BzMask(filename))
                        msgText = LRZ("ImportShapeSuccessful");
                    MessageText(msgText);
                }
            }
        }

        private void AddMaskMocha(object sender, RoutedEventArgs e)
        {
            // Acts only on the entry whose Data is AddFX.UseMochaTxt and offers two filters.
            var fxItem = sender as FxMenuItem;
            if (fxItem != null && fxItem.Data != null && fxItem.Data.Equals(AddFX.UseMochaTxt))
            {
                var customDlg = new Microsoft.Win32.OpenFileDialog();
                customDlg.Filter = "Mocha Pro tracking data (.txt)|*.txt";
                customDlg.Filter += "|Mocha Pro shape data (.shape4ae)|*.shape4ae";
                if (customDlg.ShowDialog().GetValueOrDefault())
                {
                    string filename = customDlg.FileName;
                    string msgText = LRZ("ImportFailed");
                    // FilterIndex counts from 1: 1 is the .txt filter, whose file AddMask imports
                    // into a new tracker, and 2 the .shape4ae filter, handled by AddMask4BzMask.
                    if (customDlg.FilterIndex == 1)
                    {
                        // After this the Data is a path, not UseMochaTxt, which AddMask takes as a
                        // file to import.
                        fxItem.Data = filename;
                        AddMask(fxItem, e);
                    }
                    else
                    {
                        if (customDlg.FilterIndex == 2 && AddMask4BzMask(filename))
                            msgText = LRZ("ImportShapeSuccessful");
                        MessageText(msgText);
                    }
                }
            }
        }
        private bool AddShape4BzMask(string shapeFile)
        {
            // we are using current clip, not the one under the cursor to prevent placing the mask at a wrong position (e.g. 2 clips selected, and each play different media)
            if (mCurrentClip == null)
            {
                // Falls back to the event selected in the host when no clip is current, and fails
                // with a message when there is none.
                mCurrentClip = GetVideoSelectedVideoEvent(mVegas);
                if (mCurrentClip == null)
                {
                    Vegas.COM.LogEvent("Error: Failed to add a mask: no current clip");
                    MessageText("Failed to add a mask: no current clip");
                    return false;
                }
            }

            Media media = null;
            try
            {
                if (mCurrentClip.ActiveTake != null)
                    media = mVegas.Project.MediaPool[mCurrentClip.ActiveTake.Media.KeyString] as Media;
            }
            catch (Exception e1)
            {
                string message = string.Format(CultureInfo.CurrentCulture, "Failed to get media({0}) - {1}", mCurrentClip.ActiveTake != null ? mCurrentClip.ActiveTake.Media.KeyString : "", e1.Message);
                Vegas.COM.LogEvent("Error: " + message);
                MessageText(message);
                return false;
            }

            // The bezier masking plug-in has to be installed; otherwise the import stops before
            // anything is added.
            PlugInNode motionTracking = mVegas.VideoFX.FindChildByUniqueID(bzMaskingFxId);
            if (motionTracking == null)
            {
                Vegas.COM.LogEvent("Error: " + string.Format(CultureInfo.CurrentCulture, "Effect not found: {0}", bzMaskingFxId));
                MessageText(string.Format(CultureInfo.CurrentCulture, "Effect not found: {0}", bzMaskingFxId));
                return false;
            }

            // Adding the effect, filling it and removing it again on failure all happen in one
            // undo block.
            using (var undoBlock = new UndoBlock(mVegas.Project, LRZ("AddMask")))
            {
                Effect newMask = null;
                try
                {
                    //add the motion tracker to the current event as default
                    newMask = mCurrentClip.Effects.AddEffect(motionTracking);

                    // Slot 0 of the new effect receives the animated shape; a parameter not found
                    // arrives in the importer as null.
                    var anchorList = newMask.OFXEffect.FindParameterByName("AnchorList_0") as OFXCustomParameter;
                    var maskWidth = newMask.OFXEffect.FindParameterByName("Width_0") as OFXDoubleParameter;
                    var maskHeight = newMask.OFXEffect.FindParameterByName("Height_0") as OFXDoubleParameter;
                    var location = newMask.OFXEffect.FindParameterByName("Location_0") as OFXDouble2DParameter;
                    var anchorScale = newMask.OFXEffect.FindParameterByName("AnchorScale_0") as OFXDouble2DParameter;
                    OFXInteger2D clipSize;
                    // The importer fills location, size, anchor scale and anchor list by
                    // reference; a false result sends the method to the removal below.
                    if (MochaExchange.AnimatedCopyFromMochaShapeFile(ref location, ref maskWidth, ref maskHeight, ref anchorScale, ref anchorList, shapeFile, out clipSize))
                    {
                        OFXBooleanParameter enableParam = newMask.OFXEffect.FindParameterByName("Enable_0") as OFXBooleanParameter;
                        if (enableParam != null)
                            enableParam.Value = true;

                        OFXBooleanParameter cuveAnimParam = newMask.OFXEffect.FindParameterByName("CurveAnimation_0") as OFXBooleanParameter;
                        if (cuveAnimParam != null)
                            cuveAnimParam.Value = true;

                        // Slot 0 is enabled with curve animation, its type set to choice 3 and
                        // edit mode left, each only when its parameter exists.
                        OFXChoiceParameter maskTypeParam = newMask.OFXEffect.FindParameterByName("Type_0") as OFXChoiceParameter;
                        if (maskTypeParam != null)
                            maskTypeParam.Value = Array.Find(maskTypeParam.Choices, x => x.Index == 3);

                        OFXBooleanParameter maskEditModeParam = newMask.OFXEffect.FindParameterByName("EditMode_0") as OFXBooleanParameter;
                        if (maskEditModeParam != null)
                            maskEditModeParam.Value = false;

                        // Returning inside the using block still closes the undo block.
                        return true;
                    }
                }
                catch (Exception e1)
                {
                    MessageText("AddMask failed: " + e1.Message);
                    Vegas.COM.LogEvent("Warning: AddMask failed: " + e1.Message);
                }

                // Reached when the importer returned false or anything threw; the half-built
                // effect is removed so no empty mask stays on the event.
                if (newMask != null) // remove incomplete mask when not already removed
                    mCurrentClip.Effects.Remove(newMask);
            }
            return false;
        }

        private bool AddMask4BzMask(string shapeFile)
        {
            // we are using current clip, not the one under the cursor to prevent placing the mask at a wrong position (e.g. 2 clips selected, and each play different media)
            if (mCurrentClip == null)
            {
                mCurrentClip = GetVideoSelectedVideoEvent(mVegas);
                if (mCurrentClip == null)
                {
                    Vegas.COM.LogEvent("Error: Failed to add a mask: no current clip");
                    MessageText("Failed to add a mask: no current clip");
                    return false;
                }
            }

            Media media = null;
            try
            {
                if (mCurrentClip.ActiveTake != null)
                    media = mVegas.Project.MediaPool[mCurrentClip.ActiveTake.Media.KeyString] as Media;
            }
            catch (Exception e1)
            {
                string message = string.Format(CultureInfo.CurrentCulture, "Failed to get media({0}) - {1}", mCurrentClip.ActiveTake != null ? mCurrentClip.ActiveTake.Media.KeyString : "", e1.Message);
                Vegas.COM.LogEvent("Error: " + message);
                MessageText(message);
                return false;
            }

            PlugInNode motionTracking = mVegas.VideoFX.FindChildByUniqueID(bzMaskingFxId);
            if (motionTracking == null)
            {
                Vegas.COM.LogEvent("Error: " + string.Format(CultureInfo.CurrentCulture, "Effect not found: {0}", bzMaskingFxId));
                MessageText(string.Format(CultureInfo.CurrentCulture, "Effect not found: {0}", bzMaskingFxId));
                return false;
            }

            using (var undoBlock = new UndoBlock(mVegas.Project, LRZ("AddMask")))
            {
                Effect newMask = null;
                try
                {
                    bool isPerspectiveMotion = false;

                    //add the bezier masking to the current event as default
                    newMask = mCurrentClip.Effects.AddEffect(motionTracking);

                    // The tracking corners of slot 0 are gathered as top-left, top-right,
                    // bottom-right, bottom-left, which with the suffixes 00, 01, 03, 02 matches
                    // the order GetCorners uses for bezier slots.
                    var topleft = newMask.OFXEffect.FindParameterByName("TrkTransformPoints_00") as OFXDouble2DParameter;
                    var topright = newMask.OFXEffect.FindParameterByName("TrkTransformPoints_01") as OFXDouble2DParameter;
                    var bottomleft = newMask.OFXEffect.FindParameterByName("TrkTransformPoints_02") as OFXDouble2DParameter;
                    var bottomright = newMask.OFXEffect.FindParameterByName("TrkTransformPoints_03") as OFXDouble2DParameter;
                    var fourCorners = new OFXDouble2DParameter[] { topleft, topright, bottomright, bottomleft };
                    var anchorList = newMask.OFXEffect.FindParameterByName("AnchorList_0") as OFXCustomParameter;
                    var maskWidth = newMask.OFXEffect.FindParameterByName("Width_0") as OFXDoubleParameter;
                    var maskHeight = newMask.OFXEffect.FindParameterByName("Height_0") as OFXDoubleParameter;
                    var location = newMask.OFXEffect.FindParameterByName("Location_0") as OFXDouble2DParameter;
                    var anchorScale = newMask.OFXEffect.FindParameterByName("AnchorScale_0") as OFXDouble2DParameter;
                    OFXInteger2D clipSize;
                    // The importer fills the corners and shape and reports the clip size and
                    // whether the motion is perspective; the perspective flag is overridden below.
                    if (MochaExchange.CopyFromMochaShapeFile(ref fourCorners,ref location, ref maskWidth, ref maskHeight, ref anchorScale, ref anchorList, shapeFile, out clipSize, out isPerspectiveMotion))
                    {
                        // Both time arguments of the conversion below are frame 0 of the mask.
                        Timecode trackerTime = Timecode.FromFrames(0);

                        OFXChoiceParameter maskTypeParam = newMask.OFXEffect.FindParameterByName("Type_0") as OFXChoiceParameter;
                        OFXBooleanParameter maskEditModeParam = newMask.OFXEffect.FindParameterByName("EditMode_0") as OFXBooleanParameter;

                        OFXBooleanParameter enableParam = newMask.OFXEffect.FindParameterByName("Enable_0") as OFXBooleanParameter;
                        OFXDouble2DParameter posParam = newMask.OFXEffect.FindParameterByName("Location_0") as OFXDouble2DParameter;
                        OFXDoubleParameter scaleParam = newMask.OFXEffect.FindParameterByName("Angle_0") as OFXDoubleParameter;
                        OFXDoubleParameter shearParam = newMask.OFXEffect.FindParameterByName("TrkShear_0") as OFXDoubleParameter;
                        OFXChoiceParameter modelParam = newMask.OFXEffect.FindParameterByName("ModeTrk_0") as OFXChoiceParameter;
                        // The corner keyframes are converted into Location_0, Angle_0, width,
                        // height and shear keyframes of the mask, measured against the clip size
                        // read from the file.
                        CopyMotionTracks copyClass = new CopyMotionTracks(clipSize.X, clipSize.Y, 0, 0);
                        copyClass.CopyKeyframesParametric(fourCorners, trackerTime, trackerTime, ref posParam, ref scaleParam, ref maskWidth, ref maskHeight, ref shearParam, false);

                        enableParam.Value = true;
                        isPerspectiveMotion = false; // motion of a bezier mask seems to be very good approximated in linear motion
                        // With isPerspectiveMotion false, choice 2 is written and cbMode is set to
                        // the Affine entry; true would pick choice 3 and Homography.
                        modelParam.Value = Array.Find(modelParam.Choices, x => x.Index == (isPerspectiveMotion ? 3 : 2));
                        maskTypeParam.Value = Array.Find(maskTypeParam.Choices, x => x.Index == 3);
                        maskEditModeParam.Value = false;

                        // IndexOf compares a newly built GeomModelUi with the items, so the lookup
                        // depends on GeomModelUi's equality; no match gives -1 and clears the
                        // selection.
                        cbMode.SelectedIndex = cbMode.Items.IndexOf(new GeomModelUi(isPerspectiveMotion ? GtModelAlgorithm.Homography : GtModelAlgorithm.Affine));

                        return true;
                    }
                }
                catch (Exception e1)
                {
                    MessageText("AddMask failed: " + e1.Message);
                    Vegas.COM.LogEvent("Warning: AddMask failed: " + e1.Message);
                }

                if (newMask != null) // remove incomplete mask when not already removed
                    mCurrentClip.Effects.Remove(newMask);
            }
            return false;
        }

        /// <summary>
        /// adds a track motion mask on track motion mask sensitive clips
        /// </summary>
        private void AddMask(object sender, RoutedEventArgs e)
        {
            // we are using current clip, not the one under the cursor to prevent placing the mask at a wrong position (e.g. 2 clips selected, and each play different media)
            if (mCurrentClip == null)
            {
                // With no current clip the host's selected event is used; without one nothing is
                // added.
                mCurrentClip = GetVideoSelectedVideoEvent(mVegas);
                if (mCurrentClip == null)
                {
                    Vegas.COM.LogEvent("Error: Failed to add a mask: no current clip");
                    MessageText("Failed to add a mask: no current clip");
                    return;
                }
            }

            Media media = null;
            try
            {
                if (mCurrentClip.ActiveTake != null)
                    media = mVegas.Project.MediaPool[mCurrentClip.ActiveTake.Media.KeyString] as Media;
            }
            catch (Exception e1)
            {
                string message = string.Format(CultureInfo.CurrentCulture, "Failed to get media({0}) - {1}", mCurrentClip.ActiveTake != null ? mCurrentClip.ActiveTake.Media.KeyString : "", e1.Message);
                Vegas.COM.LogEvent("Error: " + message);
                MessageText(message);
                return;
            }

            // The tracker plug-in has to be installed, otherwise nothing is added.
            PlugInNode motionTracking = mVegas.VideoFX.FindChildByUniqueID(moTrackFxId);
            if (motionTracking == null)
            {
                Vegas.COM.LogEvent("Error: " + string.Format(CultureInfo.CurrentCulture, "Effect not found: {0}", moTrackFxName));
                MessageText(string.Format(CultureInfo.CurrentCulture, "Effect not found: {0}", moTrackFxName));
                return;
            }

            // Both are refreshed on every add; fxHavingMotionData makes later DoTracking calls
            // copy data instead of tracking. The new tracker is added at the end of the chain
            // either way.
            fxToInsertAfter = mCurrentClip.Effects.LastOrDefault(x => x.PlugIn.UniqueID.Equals(lensCorrectionId, StringComparison.CurrentCulture) || x.PlugIn.UniqueID.Equals(stabilizeId, StringComparison.CurrentCulture));
            fxHavingMotionData = mCurrentClip.Effects.LastOrDefault(x => x.PlugIn.UniqueID.Equals(slowMotionId, StringComparison.CurrentCulture));

            try
            {
                using (var undoBlock = new UndoBlock(mVegas.Project, LRZ("AddMask")))
                {
                    Effect newMask;

                    if (fxToInsertAfter != null)
                    {
                        newMask = mCurrentClip.Effects.AddEffect(motionTracking);
                    }
                    else
                    {
                        //add the motion tracker to the current event as default
                        newMask = mCurrentClip.Effects.AddEffect(motionTracking);
                        // ApplyBeforePanCrop is set only when no effect with lensCorrectionId or
                        // stabilizeId was found.
                        newMask.ApplyBeforePanCrop = true;
                    }

                    // return when error
                    if (newMask == null)
                    {
                        // The return leaves the undo block, which closes with nothing added.
                        MessageText("Effect \"Vegas Motion Tracker\"could not be instantiated.");
                        return;
                    }

                    // select track motion mask
                    try
                    {
                        // Selecting the new effect in the host is attempted, but a failure only
                        // logs.
                        Vegas.COM.SetSelectedEventFxId(newMask.Index);
                    }
                    catch (Exception e1)
                    {
                        Vegas.COM.LogEvent("Warning: FX selection failed: " + e1.Message);
                    }

                    // The four corners are looked up by name on the new effect and seeded below.
                    OFXDouble2DParameter topLeft = newMask.OFXEffect.FindParameterByName("CornerTL") as OFXDouble2DParameter;
                    OFXDouble2DParameter topRight = newMask.OFXEffect.FindParameterByName("CornerTR") as OFXDouble2DParameter;
                    OFXDouble2DParameter bottomRight = newMask.OFXEffect.FindParameterByName("CornerBR") as OFXDouble2DParameter;
                    OFXDouble2DParameter bottomLeft = newMask.OFXEffect.FindParameterByName("CornerBL") as OFXDouble2DParameter;

                    // use own corners
                    FxMenuItem copyWhat = sender as FxMenuItem;
                    // The corners are seeded in one of three ways: an entry with FX set copies
                    // them from that bezier slot, an entry whose Data is a non-empty string
                    // imports that file, and any other entry gets a default square.
                    if (copyWhat != null && copyWhat.FX != null)
                    {
                        var intParam = newMask.OFXEffect.FindParameterByName("ClipSize") as OFXInteger2DParameter;

                        var copyFxType = copyWhat.Data as AddFX?;
                        // Decodes the slot from the menu code AddBzMask + 1 + slot; a value below
                        // 0 is clamped to slot 0.
                        int identifier2nd = copyFxType.Value - AddFX.AddBzMask - 1;

                        OFXDouble2DParameter[] twoCorners = { topLeft, topRight, bottomRight, bottomLeft };
                        // The new tracker's ClipSize is filled along with the corners.
                        CopyMotionTracks.CopyFromBzMasking(ref twoCorners, ref intParam, copyWhat.FX, identifier2nd < 0 ? 0 : identifier2nd);
                    }
                    else if (copyWhat != null && copyWhat.Data != null && copyWhat.Data.ToString().Length > 0)
                    {
                        // The file importer takes the corners as top-left, top-right, bottom-left,
                        // bottom-right, unlike the bezier copy above.
                        OFXDouble2DParameter[] twoCorners = { topLeft, topRight, bottomLeft, bottomRight };
                        OFXInteger2DParameter clipMotionSize = newMask.OFXEffect.FindParameterByName("ClipSize") as OFXInteger2DParameter;
                        string msgText = LRZ("ImportFailed");
                        // The status reports success only when the keyframe file was read; the
                        // tracker stays on the event either way.
                        if (MochaExchange.CopyFromMochaKeyframeFile(ref twoCorners, ref clipMotionSize, copyWhat.Data.ToString()))
                            msgText = LRZ("ImportTrackingSuccessful");
                        MessageText(msgText);
                    }
                    // set initial corners
                    else
                    {
                        // A square of side 0.2 centred at (0.5, 0.5) in normalized coordinates, so
                        // PointIsOutside is false for every corner.
                        topLeft.Value = new OFXDouble2D(){ X = 0.4, Y = 0.6 };
                        topRight.Value = new OFXDouble2D(){ X = 0.6, Y = 0.6 };
                        bottomRight.Value = new OFXDouble2D(){ X = 0.6, Y = 0.4 };
                        bottomLeft.Value = new OFXDouble2D(){ X = 0.4, Y = 0.4 };
                    }
                    
                    OFXIntegerParameter identifier = newMask.OFXEffect.FindParameterByName("Identifier") as OFXIntegerParameter;
                    if (identifier != null)
                    {
                        // Stores the next tracker number and advances the counter; regionNumbering
                        // must already hold currentMediaId, which UpdateControlValues ensures when
                        // it first sees the event.
                        identifier.Value = regionNumbering[currentMediaId]++;
                    }

                    // ensure refresh of parameters
                    newMask.OFXEffect.AllParametersChanged();

                    // The rebuild sees the new effect, and lastTrackerMask then points at the last
                    // tracker entry.
                    UpdateControlValues();

                    cbMasks.SelectedIndex = lastTrackerMask;
                    var effect = cbMasks.SelectedItem as MaskTrackingEffect;
                    // The overlay is requested only when it is not forced already.
                    if (effect != null && !effect.Effect.ForceShowingOverlayInteract) // don't add OverlayInteract twice
                    {
                        Vegas.COM.SetSelectedEventFxId(effect.Effect.Index);
                        effect.Effect.ForceShowingOverlayInteract = true;
                    }
                }
            }
            catch (Exception e1)
            {
                MessageText("AddMask failed: " + e1.Message);
                Vegas.COM.LogEvent("Warning: AddMask failed: " + e1.Message);
            }
        }

        /// <summary>
        /// Clearing the items makes Items.Count 0, so the next UpdateControlValues rebuilds
        /// whenever the event has any entry; isFocused is false meanwhile and the previous index is
        /// reapplied afterwards.
        /// </summary>
        private void RefreshEffects()
        {
            int previousIndex = cbMasks.SelectedIndex;
            isFocused = false;
            cbMasks.Items.Clear();
            UpdateControlValues();
            isFocused = true;
            cbMasks.SelectedIndex = previousIndex;
        }
        /// <summary>
        /// remove the TrackMotion Mask
        /// </summary>
        private void RemoveMask(object sender, RoutedEventArgs e)
        {
            // Removes the selected entry's effect inside an undo block and rebuilds the list;
            // bezier entries have bRemove disabled by MaskSelectionChanged.
            VideoEvent evnt = GetVideoSelectedVideoEvent(mVegas);
            if (evnt != null)
            {
                Media media = null;
                if (mCurrentClip.ActiveTake != null)
                    media = mVegas.Project.MediaPool[evnt.ActiveTake.Media.KeyString] as Media;

                PlugInNode motionTracking = mVegas.VideoFX.FindChildByUniqueID(moTrackFxId);
                if (motionTracking == null)
                {
                    MessageText(string.Format(CultureInfo.CurrentCulture, "Effect not found: {0}", moTrackFxName));
                    return;
                }

                if (cbMasks.SelectedItem == null)
                {
                    MessageText(string.Format(CultureInfo.CurrentCulture, "No Effect \"{0}\" to remove.", moTrackFxName));
                    return;
                }

                // remove track motion mask
                using (var undoBlock = new UndoBlock(mVegas.Project, LRZ("RemoveMask")))
                {
                    // The overlay is released before the effect is removed.
                    MaskTrackingEffect effect = (MaskTrackingEffect)cbMasks.SelectedItem;
                    effect.Effect.ForceShowingOverlayInteract = false;
                    // When media is found, removal is tried on the media's effects first and on
                    // the event's effects only if that returns false.
                    if (media != null && !media.Effects.Remove(effect.Effect))
                        evnt.Effects.Remove(effect.Effect);
                    // The remembered selection moves back by one, not below 0, before the rebuild
                    // selects it.
                    selectedMask--;
                    if (selectedMask < 0) selectedMask = 0;
                    UpdateControlValues();

                }
            }

            // Motion-tracking mode ends once no entries remain.
            if (!cbMasks.HasItems)
            {
                Vegas.COM.SetMotionTrackingMode(false);
            }
        }

        /// <summary>
        /// prepare drag and drop menu and detect if drop event started
        /// </summary>
        private void bAttach_DropCursor(object sender, MouseButtonEventArgs e)
        {
            dragStartPoint = e.GetPosition(null);

            // Both axes must lie strictly inside this control's width and height; a press outside
            // drops the start point and HandleDrag then only rebuilds the menu.
            bool mouseInView = dragStartPoint.Value.X > 0 && dragStartPoint.Value.X < this.ActualWidth && dragStartPoint.Value.Y > 0 && dragStartPoint.Value.Y < this.ActualHeight;

            if (!mouseInView)
                dragStartPoint = null;

            // The drag cursor is built from an embedded resource and overrides the cursor until
            // mouseNormalCursor resets it.
            using (MemoryStream cursorStream = new MemoryStream(global::MotionTrackWindow.Properties.Resources.drag_4x))
            {
                Cursor cursorHand = new Cursor(cursorStream, true);
                Mouse.OverrideCursor = cursorHand;
            }

            // HandleDrag runs synchronously from the mouse press, including the blocking drag.
            HandleDrag();
        }

        /// <summary>
        /// track from current position to next event
        /// </summary>
        private void TrackForward(object sender, RoutedEventArgs e)
        {
            // The start is the cursor's timeline frame; for a tracker entry DoTracking uses only
            // the sign and length of the range.
            long startPosition = mVegas.Transport.CursorPosition.FrameCount;

            long endPosition = mCurrentClip.End.FrameCount + 1; // +1 to make the last frame of the clip cross-faded with two versions of the clip

            if (!DoTracking(startPosition, endPosition))
                MessageText(LRZ("TrackingFails"));
        }

        /// <summary>
        /// track one frame ahead of current position
        /// </summary>
        private void TrackNextFrame(object sender, RoutedEventArgs e)
        {
            long startPosition = mVegas.Transport.CursorPosition.FrameCount;

            // One frame ahead makes DoTracking treat the range as a single forward step.
            long endPosition = startPosition + 1;

            if (!DoTracking(startPosition, endPosition))
                MessageText(LRZ("TrackingFails"));
        }

        /// <summary>
        /// track one frame before current position
        /// </summary>
        private void TrackPreviousFrame(object sender, RoutedEventArgs e)
        {
            long startPosition = mVegas.Transport.CursorPosition.FrameCount;

            // One frame back gives a single backward step.
            long endPosition = startPosition - 1;

            if (!DoTracking(startPosition, endPosition))
                MessageText(LRZ("TrackingFails"));
        }

        /// <summary>
        /// track from current position to the start of the event
        /// </summary>
        private void TrackBackward(object sender, RoutedEventArgs e)
        {
            long startPosition = mVegas.Transport.CursorPosition.FrameCount;

            // The clip's first frame, so the backward run covers the clip up to the cursor.
            long endPosition = mCurrentClip.Start.FrameCount;

            if (!DoTracking(startPosition, endPosition))
                MessageText(LRZ("TrackingFails"));
        }


        /// <summary>
        /// track from current position to the end of the event, then from current position to the start of the event
        /// </summary>
        private void TrackAll(object sender, RoutedEventArgs e)
        {
            // Runs forward to the clip end, then backward to the clip start, both from the saved
            // cursor frame; a failed first leg skips the second.
            Timecode saveCursorPosition = mVegas.Transport.CursorPosition;

            long startPosition = saveCursorPosition.FrameCount;

            long endPosition = mCurrentClip.End.FrameCount + 1; // +1 to make the last frame of the clip cross-faded with two versions of the clip
            // resetPreviewSetting false keeps the tracking preview for the backward leg; the
            // second call restores it.
            if (!DoTracking(startPosition, endPosition, false))
            {
                MessageText(LRZ("TrackingFails"));
                return;
            }

            // The forward leg moves the cursor to where it ended, so it is put back before the
            // backward leg.
            mVegas.Transport.CursorPosition = saveCursorPosition;

            // The backward leg ends at the clip's first frame.
            endPosition = mCurrentClip.Start.FrameCount;
            if (!DoTracking(startPosition, endPosition) )
            {
                MessageText(LRZ("TrackingFails"));
            }
        }

        /// <summary>
        /// stores the preview settings and changes them for tracking
        /// </summary>
        private void ChangePreviewSize(object sender, MouseButtonEventArgs e)
        {
            // do tracking changes editing so mark DoTracking is running, so no update of the GUI is done
            isTracking = true;

            // Saves the user's preview size and quality and switches to a fixed size and best
            // quality; DoTracking restores both when resetPreviewSetting is true.
            selectedPreviewSize = mProj.Preview.PreviewSize;
            selectedPreviewQuality = mProj.Preview.RenderQuality;

            mProj.Preview.PreviewSize = VideoPreviewSize.Auto1024x576;
            using (var undoBlock = new UndoBlock(mVegas.Project, scriptName))
            {
                mProj.Preview.RenderQuality = VideoRenderQuality.BestQuality;
            }
        }

        /// <summary>
        /// Toggle whether the masking of the effect is inverted (e.g. negative mask)
        /// </summary>
        private void ToggleMaskInvert(object sender, RoutedEventArgs e)
        {
            // Writes the checkbox state into the first parameter whose name contains MaskInvert,
            // inside an undo block; no selection or no such parameter is only logged.
            if (cbMasks.SelectedItem == null)
            {
                Vegas.COM.LogEvent("Warning: No mask selected");
                return;
            }

            MaskTrackingEffect mtEffect = (MaskTrackingEffect)cbMasks.SelectedItem;

            var fx = mtEffect.Effect.OFXEffect;
            var fxParams = fx.Parameters.ToList();
            // Find returns the first parameter whose name contains the text.
            OFXBooleanParameter maskInvert = fxParams.Find(x => x.Name.Contains("MaskInvert")) as OFXBooleanParameter;
            if (maskInvert == null)
            {
                Vegas.COM.LogEvent("Warning: No parameter 'MaskInvert'");
                return;
            }

            using (var undoBlock = new UndoBlock(mVegas.Project, scriptName))
            {
                // An indeterminate checkbox leaves the value as it is and only signals the change.
                if (chkMaskInvert.IsChecked.HasValue)
                    maskInvert.Value = chkMaskInvert.IsChecked.Value;
                // ParameterChanged lets the effect react to the new value.
                maskInvert.ParameterChanged();
            }
        }

        private void ShowMotionVectors(object sender, RoutedEventArgs e)
        {
            // Without a selection the checkbox is only greyed out.
            if (cbMasks.SelectedItem == null) // parameter 'Show Motion Vectors' doesn't exist
            {
                chkShowFeatures.Foreground = AppColors.ColorTextGrey;
                return;
            }

            MaskTrackingEffect mtEffect = (MaskTrackingEffect)cbMasks.SelectedItem;

            var fx = mtEffect.Effect.OFXEffect;
            var fxParams = fx.Parameters.ToList();
            // Both searches use Contains, so each returns the first parameter whose name includes
            // the text.
            OFXBooleanParameter showVectors = fxParams.Find(x => x.Name.Contains("ShowMotionVectors")) as OFXBooleanParameter;
            OFXCustomParameter motionVectors = fxParams.Find(x => x.Name.Contains("MotionVectors")) as OFXCustomParameter;

            // Motion vectors exist only once MotionVectors has keyframes; checking the box before
            // that reverts it and shows a message.
            bool disableCheckBox = motionVectors == null || motionVectors.Keyframes.Count == 0;

            // An indeterminate checkbox skips this check.
            if (chkShowFeatures.IsChecked.HasValue && disableCheckBox)
            {
                if (chkShowFeatures.IsChecked.Value)
                {
                    MessageText(LRZ("NoMotionVectors"));
                    chkShowFeatures.IsChecked = false;
                    chkShowFeatures.Foreground = AppColors.ColorTextGrey;
                    return;
                }
            }

            // An effect without a ShowMotionVectors parameter is left untouched.
            if (showVectors == null)
                return;

            using (var undoBlock = new UndoBlock(mVegas.Project, scriptName))
            {
                if (chkShowFeatures.IsChecked.HasValue)
                    showVectors.Value = chkShowFeatures.IsChecked.Value;
                showVectors.ParameterChanged();
            }
        }

        private void MaskSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Every selection change, including those during a rebuild, first clears the progress
            // bar; with isValidated false the handler stops here.
            UpdateProgressBar(0, 100, FrameStatus.NotAnalyzed, true);

            if (!isValidated)
                return;

            try
            {
                // Only a single removed or added entry is handled; the old entry's overlay is
                // released and the new one's forced, with failures only logged.
                if (e.RemovedItems.Count == 1)
                {
                    var removedFx = (MaskTrackingEffect)e.RemovedItems[0];
                    removedFx.Effect.ForceShowingOverlayInteract = false;
                }
            }
            catch (Exception e1)
            {
                Vegas.COM.LogEvent("Warning OverlayInteract (" + e.RemovedItems[0]?.ToString() + "): " + e1.Message);
            }

            try
            {
                // The newly selected entry is forced only when it is not forced already.
                if (e.AddedItems.Count == 1)
                {
                    var addedFx = (MaskTrackingEffect)e.AddedItems[0];
                    if (!addedFx.Effect.ForceShowingOverlayInteract)
                    {
                        addedFx.Effect.ForceShowingOverlayInteract = true;
                    }
                }
            }
            catch (Exception e1)
            {
                Vegas.COM.LogEvent("Warning OverlayInteract (" + e.AddedItems[0]?.ToString() + "): " + e1.Message);
            }

            // A cleared selection stops after the overlay bookkeeping.
            if (cbMasks.SelectedItem == null)
            {
                return;
            }

            // isFocused is passed along with the overlay request.
            showCurrentMotionTrackerOverlay(isFocused);

            var mtEffect = (MaskTrackingEffect)cbMasks.SelectedItem;
            // Remembered so the next rebuild of the list reselects this index.
            selectedMask = cbMasks.SelectedIndex;

            var theFx = mtEffect.Effect;
            var fx = theFx.OFXEffect;

            // Defaults kept when the entry stores no model or precision: Homography and LK.
            GtModelAlgorithm currentAlgorithm = GtModelAlgorithm.Homography;
            TrackerAlgorithm currentPrecision = TrackerAlgorithm.LK;
            bool maskEnabled = true;

            // Bezier slots cannot be removed, inverted, shown as vectors or attached from here;
            // they can only be tracked.
            if (mtEffect.fxType.Equals(bzMaskingFxId))
            {
                int bzTrkIndex = mtEffect.identifer2nd;

                OFXBooleanParameter oFXBooleanParam = fx.FindParameterByName("Enable_" + bzTrkIndex) as OFXBooleanParameter;
                maskEnabled = oFXBooleanParam != null && oFXBooleanParam.Value;
                bRemove.IsEnabled = false;
                chkMaskInvert.IsEnabled = false;
                chkShowFeatures.IsEnabled = false;
                bAttach.IsEnabled = false;
                bAttachDrag.IsEnabled = false;

                // Only an enabled slot stores the marker and reads model, precision and first
                // corner.
                if (maskEnabled)
                {
                    using (var undoBlock = new UndoBlock(mVegas.Project, scriptName))
                    {
                        // restore selection state of this effect
                        OFXIntegerParameter modelParam = fx.FindParameterByName("StartIntTrk_" + bzTrkIndex) as OFXIntegerParameter;
                        // Writes 10 plus the slot into the slot's StartIntTrk parameter;
                        // UpdateControlValues reads a value above 9 as this marker and subtracts
                        // 10, so slot 3 stores 13. AllParametersChanged inside the undo block lets
                        // the effect pick it up.
                        modelParam.Value = 10 + bzTrkIndex;
                        fx.AllParametersChanged();
                    }

                    // get value of model to calculate perspective mesh
                    OFXChoiceParameter modelParam2 = fx.FindParameterByName("ModeTrk_" + bzTrkIndex) as OFXChoiceParameter;
                    // No ModeTrk parameter keeps the Homography default.
                    if (modelParam2 != null)
                    {
                        // Choice to model: 0 Translation, 1 RigidMotion, 2 Affine, anything else
                        // Homography; DoTracking writes Similarity as 4, which reads back here as
                        // Homography.
                        switch (modelParam2.Value.Index)
                        {
                            case 0: currentAlgorithm = GtModelAlgorithm.Translation;
                                break;
                            case 1: currentAlgorithm = GtModelAlgorithm.RigidMotion;
                                break;
                            case 2: currentAlgorithm = GtModelAlgorithm.Affine;
                                break;
                            default: currentAlgorithm = GtModelAlgorithm.Homography;
                                break;
                        }
                    }

                    // get value of precrecision to set precision of next tracking
                    modelParam2 = fx.FindParameterByName("PrecisionTrk_" + bzTrkIndex) as OFXChoiceParameter;
                    if (modelParam2 != null)
                    {
                        int val = modelParam2.Value.Index;
                        // Only the choice equal to TrackerAlgorithm.SAD maps to SAD; every other
                        // value selects LK.
                        if (val == (int)TrackerAlgorithm.SAD)
                        {
                            currentPrecision = TrackerAlgorithm.SAD;
                        }
                        else
                        {
                            currentPrecision = TrackerAlgorithm.LK;
                        }
                    }

                    // populate numbers of first top-left corner parameter
                    oneCornerParameter = fx.FindParameterByName("TrkTransformPoints_" + bzTrkIndex + "0") as OFXDouble2DParameter;
                }
                else
                { // there is a disabled bezier mask although none of the populated parameters indicates an enabled bezier mask
                    // A disabled slot appends a note to the current status and leaves before the
                    // track buttons and progress bar are updated.
                    UpdateStatusBox(ReturnCode.RC_WrongImageFormat, LRZ("NoBzMaskEnabled"));
                    return;
                }
            }
            else if (mtEffect.fxType.Equals(Utilities.mochaFxId) || Utilities.IsCompatibleMochaPro(mtEffect.Effect))
            {
                // mochaFxId and compatible mochaProFxId entries can be removed and attached but
                // not tracked, so maskEnabled false disables the track buttons.
                maskEnabled = false;
                bRemove.IsEnabled = true;
                chkMaskInvert.IsEnabled = false;
                chkShowFeatures.IsEnabled = false;
                bAttach.IsEnabled = true;
                bAttachDrag.IsEnabled = true;

                // Only the first corner is taken, for the progress bar and for seeking on it.
                oneCornerParameter = fx.FindParameterByName("surfaceTopLeft") as OFXDouble2DParameter;
            }
            else // track motion is selected with type I
            {
                // Tracker entries enable every control; model and tracker are read back as the
                // integer codes DoTracking writes.
                maskEnabled = true;
                bRemove.IsEnabled = true;
                chkMaskInvert.IsEnabled = true;
                chkShowFeatures.IsEnabled = true;
                bAttach.IsEnabled = true;
                bAttachDrag.IsEnabled = true;

                // get value of model to calculate perspective mesh
                OFXIntegerParameter modelParam = fx.FindParameterByName("MotionModel") as OFXIntegerParameter;
                if (modelParam != null)
                    currentAlgorithm = (GtModelAlgorithm)modelParam.Value;

                // get value of precrecision to set precision of next tracking
                modelParam = fx.FindParameterByName("Tracker") as OFXIntegerParameter;
                if (modelParam != null)
                    currentPrecision = (TrackerAlgorithm)modelParam.Value;

                OFXBooleanParameter maskInvert = fx.FindParameterByName("MaskInvert") as OFXBooleanParameter;
                // The checkboxes mirror the effect's stored values; a parameter not found reads as
                // unchecked.
                chkMaskInvert.IsChecked = maskInvert != null && maskInvert.Value;

                OFXBooleanParameter showVectors = fx.FindParameterByName("ShowMotionVectors") as OFXBooleanParameter;
                OFXCustomParameter motionVectors = fx.FindParameterByName("MotionVectors") as OFXCustomParameter;
                // The vectors checkbox is offered only once MotionVectors has keyframes.
                chkShowFeatures.IsEnabled = motionVectors != null && motionVectors.Keyframes.Count > 0;
                chkShowFeatures.IsChecked = showVectors != null && showVectors.Value;

                // populate numbers of first top-left corner parameter
                oneCornerParameter = fx.FindParameterByName("CornerTL") as OFXDouble2DParameter;
            }

            // enables/disables the track buttons
            bBackOne.IsEnabled = maskEnabled;
            bBackTrack.IsEnabled = maskEnabled;
            bTrackAll.IsEnabled = maskEnabled;
            bForwardOne.IsEnabled = maskEnabled;
            bForTrack.IsEnabled = maskEnabled;

            // Disabled checkboxes are greyed through their text color.
            chkMaskInvert.Foreground = chkMaskInvert.IsEnabled ? AppColors.ColorText : AppColors.ColorTextGrey;
            chkShowFeatures.Foreground = chkShowFeatures.IsEnabled ? AppColors.ColorText : AppColors.ColorTextGrey;

            // Both lookups compare freshly built items with the list entries, so they depend on
            // value equality of GeomModelUi and TrackerUi; no match clears the selection.
            cbMode.SelectedIndex = cbMode.Items.IndexOf(new GeomModelUi(currentAlgorithm));
            cbPrecision.SelectedIndex = cbPrecision.Items.IndexOf(new TrackerUi(currentPrecision));

            //update ProgressBar
            if (oneCornerParameter != null && oneCornerParameter.IsAnimated && oneCornerParameter.Keyframes.Count > 1)
            {

                // Paints one range per run of consecutive keyframe frames, in the order the
                // keyframes are stored, without sorting. With a 100-frame clip, keyframes at 5, 6,
                // 7 and 15 produce the calls (5, 7) and (15, 15), and the first fills segments 5
                // and 6.
                long start = oneCornerParameter.Keyframes[0].Time.FrameCount;
                long previous = start;
                for (int idx = 1; idx < oneCornerParameter.Keyframes.Count; idx++)
                {
                    long trackerframe = oneCornerParameter.Keyframes[idx].Time.FrameCount;

                    // print every range individually
                    if (trackerframe != previous + 1)
                    {
                        // A gap closes the current run and starts a new one at this frame.
                        UpdateProgressBar((int)start, (int)previous, FrameStatus.ManuallyAdjusted);
                        start = trackerframe;
                        previous = trackerframe;
                    }
                    else
                    {
                        previous = trackerframe;
                    }
                }
                // The last run is painted after the loop.
                UpdateProgressBar((int)start, (int)previous, FrameStatus.ManuallyAdjusted);

            }
        }

        /// <summary>
        /// Handles the entries that add a new effect to an event. The target id follows the entry's
        /// code: AddStabilze picks stabilizeId, codes at or above AddBzMask then override to
        /// bzMaskingFxId, and other codes leave pipFxId. An event lacking that effect gets a new
        /// one before the corners are copied; the status shows CopyFailed unless a copy succeeds.
        /// </summary>
        private void bAttach_ClickEvent(object sender, RoutedEventArgs e)
        {
            MessageText(LRZ("CopyFailed"));

            FxMenuItem fxItem = sender as FxMenuItem;
            if (fxItem == null) // happens when something is selected in the Add menu
                return;

            VideoEvent ev = fxItem.Event;
            // Data holds the AddFX code when the entry was built with one, otherwise null.
            var copyWhat = fxItem.Data as AddFX?;

            if (ev == null || ev.Effects == null)
                return;

            // Cursor offset inside the target event, which may start elsewhere than the source
            // clip.
            Timecode evCursor = mVegas.Transport.CursorPosition - ev.Start;

            using (var undoBlock = new UndoBlock(mVegas.Project, LRZ("CopyEffect")))
            {
                var theFxItem = ev.Effects.ToList();

                // Example: code AddBzMask + 3 selects bzMaskingFxId here and slot 2 in the switch
                // below.
                string appendFxId = copyWhat != null && copyWhat.Value == AddFX.AddStabilze ? stabilizeId : pipFxId;
                if (copyWhat != null && copyWhat.Value >= AddFX.AddBzMask)
                    appendFxId = bzMaskingFxId;

                // An existing effect of the chosen kind is reused rather than added a second time.
                Effect theFx = theFxItem.Find(x => x.PlugIn != null && x.PlugIn.UniqueID == appendFxId);

                OFXDouble2DParameter[] fourCorners;
                GeomModelUi? modelParam;
                bool isValid;

                MaskTrackingEffect source;

                PlugInNode motionTracking;
                if (theFx == null)
                {
                    // The plug-in has to be installed; otherwise the message names the id and
                    // nothing is added.
                    motionTracking = mVegas.VideoFX.FindChildByUniqueID(appendFxId);
                    if (motionTracking == null)
                    {
                        MessageText("Effect " + appendFxId + " not found");
                        return;
                    }

                    // when effect not found the effect is instantiated, for further properties there is a seperate check
                    theFx = new Effect(motionTracking);
                    ev.Effects.Add(theFx);
                }

                // Reloaded so the Find calls below see an effect added just now.
                theFxItem = ev.Effects.ToList(); // reinitialize list after new effect was added
                modelParam = cbMode.SelectedItem as GeomModelUi?;
                isValid = modelParam != null;
                // The selected entry supplies the source fxType passed to the copy helpers.
                source = (MaskTrackingEffect)cbMasks.SelectedItem;

                switch (copyWhat)
                {
                    case AddFX.AddPiP:
                        theFx = theFxItem.Find(x => x.PlugIn.UniqueID == pipFxId);
                        fourCorners = GetCorners();
                        // The pipFxId target gets useExactCopies true, whatever PresentAtCursor
                        // says.
                        isValid = isValid && copyPiP(theFx, fourCorners, modelParam.Value.Algorithm, evCursor, source.fxType, true);
                        if (isValid)
                        {
                            MessageText(LRZ("CopySuccessful"));
                            return;
                        }

                        break;

                    case AddFX.AddStabilze:
                        //stabilize motion
                        theFx = theFxItem.Find(x => x.PlugIn.UniqueID == stabilizeId);
                        fourCorners = GetCorners();
                        // The stabilize copy receives the clip size through copyExternalMotion.
                        isValid = isValid && copyExternalMotion(theFx, fourCorners, modelParam.Value.Algorithm, source.fxType);
                        if (isValid)
                        {
                            MessageText(LRZ("CopySuccessful"));
                            return;
                        }
                        break;

                    default:
                        // AddBzMask itself decodes to -1 and is clamped to slot 0.
                        if (copyWhat >= AddFX.AddBzMask)
                        {
                            theFx = theFxItem.Find(x => x.PlugIn.UniqueID == bzMaskingFxId);
                            fourCorners = GetCorners();
                            int identifier = copyWhat.Value - AddFX.AddBzMask - 1;

                            isValid = isValid && copyBzMask(theFx, fourCorners, modelParam.Value.Algorithm, evCursor, source.fxType, identifier < 0 ? 0 : identifier, true);
                            if (isValid)
                                MessageText(LRZ("CopySuccessful"));
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Handles entries that target an existing effect: pipFxId, a bezier slot, or flickerFxId
        /// for motion compensation. The selected entry's corners are copied at the event's cursor
        /// offset inside one undo block.
        /// </summary>
        private void bAttach_ClickEffect(object sender, RoutedEventArgs e)
        {
            // Failure text first, replaced only after a successful copy.
            MessageText(LRZ("CopyFailed"));

            FxMenuItem attachFxItem = sender as FxMenuItem;
            if (attachFxItem == null)
                return;

            VideoEvent ev = attachFxItem.Event;
            bool isPresentAtCursor = attachFxItem.PresentAtCursor;
            var copyWhat = attachFxItem.Data as AddFX?;
            Effect theFx = attachFxItem.FX;

            // Entries without effect, event or OFX interface leave only the failure text.
            if (theFx == null || ev == null || theFx.OFXEffect == null)
                return;

            Timecode evCursor = mVegas.Transport.CursorPosition - ev.Start;

            using (var undoBlock = new UndoBlock(mVegas.Project, LRZ("CopyParameter")))
            {
                // The corners are read once and shared by all three target kinds.
                OFXDouble2DParameter[] fourCorners = GetCorners();
                GeomModelUi? modelParam = cbMode.SelectedItem as GeomModelUi?;
                bool isValid = modelParam != null;

                MaskTrackingEffect source = (MaskTrackingEffect)cbMasks.SelectedItem;

                if (theFx.PlugIn.UniqueID == pipFxId)
                {
                    // Exact copies are used when the target event is not under the cursor.
                    isValid = isValid && copyPiP(theFx, fourCorners, modelParam.Value.Algorithm, evCursor, source.fxType, !isPresentAtCursor);
                }
                else if (theFx.PlugIn.UniqueID == bzMaskingFxId)
                {
                    if (copyWhat.HasValue)
                    {
                        int identifier2nd = copyWhat.Value - AddFX.AddBzMask - 1;
                        // Replacement applies for the whole-effect entry (AddBzMask) or when the
                        // target event is not under the cursor; the slot is decoded as in the add
                        // menu.
                        bool replace = copyWhat.Value == AddFX.AddBzMask || !isPresentAtCursor;
                        isValid = isValid && copyBzMask(theFx, fourCorners, modelParam.Value.Algorithm, evCursor, source.fxType, identifier2nd < 0 ? 0 : identifier2nd, replace);
                    }
                }
                else if (theFx.PlugIn.UniqueID == flickerFxId) // motion compensation
                {
                    // After a successful copy UseMotion is switched on, if present, and all
                    // parameters are signalled.
                    isValid = isValid && CopyMotionTracks.Copy4MotionCompensation(fourCorners, GetTrackerTime(), theFx, evCursor);

                    if (isValid)
                    {
                        OFXBooleanParameter useMotion = theFx.OFXEffect.FindParameterByName("UseMotion") as OFXBooleanParameter;
                        if (useMotion != null)
                            useMotion.Value = true;
                        theFx.OFXEffect.AllParametersChanged();
                    }
                }

                if (isValid)
                    MessageText(LRZ("CopySuccessful"));
            }
        }

        /// <summary>
        /// Copies the corners into the single parameter carried as the entry's Data: a 1D double
        /// receives rotation, a 2D double receives location. The copier is built with the clip size
        /// and the last two arguments 0, 0, or 1, 1 for mochaFxId and compatible mochaProFxId
        /// sources.
        /// </summary>
        private void bAttach_ClickParameter(object sender, RoutedEventArgs e)
        {
            MessageText(LRZ("CopyFailed"));

            FxMenuItem attachFxItem = sender as FxMenuItem;
            if (attachFxItem == null)
                return;

            OFXParameter ofxpRotation = attachFxItem.Data as OFXParameter;
            VideoEvent evnt = attachFxItem.Event;
            bool isPresentAtCursor = attachFxItem.PresentAtCursor;

            if (ofxpRotation == null || evnt == null)
                return;

            Timecode evCursor = mVegas.Transport.CursorPosition - evnt.Start;

            // After an error GetClipSize returns 1 × 1, which then becomes the copier's size.
            OFXInteger2D clipSize = GetClipSize();

            MaskTrackingEffect source = (MaskTrackingEffect)cbMasks.SelectedItem;
            CopyMotionTracks ct = new CopyMotionTracks(clipSize.X, clipSize.Y, 0, 0);
            if (source.fxType == Utilities.mochaFxId || Utilities.IsCompatibleMochaPro(source.Effect))
            {
                ct = new CopyMotionTracks(clipSize.X, clipSize.Y, 1, 1); // mocha values seem to be normalized, so don't scale
            }

            OFXDouble2DParameter[] fourCorners = GetCorners();

            using (var undoBlock = new UndoBlock(mVegas.Project, LRZ("CopyParameter")))
            {
                //copy tracks to rotation parameter
                OFXDoubleParameter floatParam = ofxpRotation as OFXDoubleParameter;
                // A successful rotation copy returns at once; otherwise the location copy is tried
                // when the parameter is 2D.
                if (floatParam != null && ct.CopyToGenericRotation(fourCorners, GetTrackerTime(), ref floatParam, evCursor, !isPresentAtCursor))
                {
                    MessageText(LRZ("CopySuccessful"));
                    return;
                }

                //copy tracks to position parameter
                OFXDouble2DParameter vec2Param = ofxpRotation as OFXDouble2DParameter;
                if (vec2Param != null && ct.CopyToGenericLocation(fourCorners, GetTrackerTime(), ref vec2Param, evCursor, true, !isPresentAtCursor))
                {
                    MessageText(LRZ("CopySuccessful"));
                }

            }
        }

        #endregion

        #region inner workings

        /// <summary>
        /// Far outside [0, 1], so corners set to it count as outside in PointIsOutside.
        /// </summary>
        private const double maskOutsidePoint = -100d;
        private const int ID_TOOLS_VIDEO_MOTIONTRACKING = 33537;

        /// <summary>
        /// Set only in the constructor, after the null check.
        /// </summary>
        private readonly Vegas mVegas;
        private Project mProj;

        // preview settings to restore after tracking
        private VideoPreviewSize selectedPreviewSize;
        /// <summary>
        /// Stored by the constructor and ChangePreviewSize, restored by DoTracking.
        /// </summary>
        private VideoRenderQuality selectedPreviewQuality;

        // user setting of the tracker overlay preference
        private bool userKeyframeCursorSetting;

        // event currently handled
        private VideoEvent mCurrentClip;

        /// <summary>
        /// Effect with slowMotionId on the clip, or null; set in the constructor and AddMask and
        /// read by DoTracking.
        /// </summary>
        private Effect fxHavingMotionData;
        /// <summary>
        /// Last effect with lensCorrectionId or stabilizeId; AddMask sets ApplyBeforePanCrop on a
        /// new tracker only when this is null.
        /// </summary>
        private Effect fxToInsertAfter;

        // first corner of the selected mask, used for the progress bar
        private OFXDouble2DParameter oneCornerParameter;

        /// <summary>
        /// When true, the next host notification skips its rebuild; HandleEventChange and
        /// HandleProjectPropsChange both clear it.
        /// </summary>
        private bool ignoreNextUpdate;

        /// <summary>
        /// False while cbMasks is being cleared or refilled; MaskSelectionChanged then does nothing
        /// beyond clearing the progress bar.
        /// </summary>
        private bool isValidated = false;
        /// <summary>
        /// Set by ChangePreviewSize and cleared by DoTracking; HandleProjectPropsChange skips its
        /// rebuild while it is set.
        /// </summary>
        private bool isTracking = false;

        // Event the track motion mask applies to 
        private int currentMediaId;

        // mask currently selected
        private int selectedMask;

        // used for setting selection after mask was added
        private int lastTrackerMask;

        // assign new masks a number
        Dictionary<int, int> regionNumbering;

        // assign beziers of bezier masking fx a number
        Dictionary<int, Dictionary<int, int>> bezierNumbering;

        // number of bezier masks in the project
        int maxBezierNumber;

        /// <summary>
        /// For Drag and Drop
        /// </summary>
        Point? dragStartPoint = null;

        /// <summary>
        /// visual representation of track progress bar; 
        /// track progress bar from 0% till 100% percent (= each segment), gray = track motion mask is not present, yellow = Motion Tracking failed and there is no motion mask, green = tracking successful, red = there invalid tracking
        /// </summary>
        private Rectangle[] rectProgress;

        /// <summary>
        /// name of track motion mask plugin
        /// </summary>
        private static readonly string moTrackFxName = "Vegas Motion Tracker";

        /// <summary>
        /// effects to be treated as masks
        /// </summary>
        internal static readonly string bzMaskingFxId = "{" + "Svfx:com.vegascreativesoftware:bzmasking" + "}";
        /// <summary>
        /// Each id is compared with PlugIn.UniqueID to sort effects into sources, targets and
        /// skipped ones.
        /// </summary>
        internal static readonly string pipFxId = "{" + "Svfx:com.vegascreativesoftware:pictureinpicture" + "}";
        internal static readonly string meshWarpFxId = "{" + "Svfx:com.vegascreativesoftware:MeshWarp" + "}";
        internal static readonly string flickerFxId = "{" + "Svfx:com.vegascreativesoftware:FlickerReducer" + "}";
        internal static readonly string slowMotionId = "{" + "Svfx:com.vegascreativesoftware:TimeWarp" + "}";
        internal static readonly string lensCorrectionId = "{" + "Svfx:com.vegascreativesoftware:LensCorrection" + "}";

        #endregion

        #region events from vegas

        /// <summary>
        /// Handle enabling/disabling tracker buttons when project is opened or closed, or player started/stopped since Tracker manipulates project stated
        /// </summary>
        private void HandleEnableButtons(object sender, EventArgs args)
        {
            // Track buttons are enabled only when the host is not playing and the list holds at
            // least one tracker or bezier entry. A list of only mochaFxId entries leaves them
            // disabled.
            bool enabled;
            try
            {
                // A failing IsPlaying query counts as playing.
                enabled = !mVegas.Transport.IsPlaying;
            }
            catch (Exception) {
                enabled = false;
            }
            if (enabled)
            {
                enabled = false;
                // The first tracker or bezier entry found is enough.
                foreach (var item in cbMasks.Items)
                {
                    var maskTrackingEffect = item as MaskTrackingEffect;
                    if (maskTrackingEffect != null)
                    {
                        if (maskTrackingEffect.fxType == moTrackFxId || maskTrackingEffect.fxType == bzMaskingFxId)
                        {
                            enabled = true;
                            break;
                        }
                    }
                }
            }

            // The same value goes to all five track buttons.
            bBackOne.IsEnabled = enabled;
            bBackTrack.IsEnabled = enabled;
            bTrackAll.IsEnabled = enabled;
            bForwardOne.IsEnabled = enabled;
            bForTrack.IsEnabled = enabled;
        }

        /// <summary>
        /// There is a new clip selected to handle
        /// </summary>
        private void HandleEventChange(object sender, EventArgs args)
        {
            // Each data, state and project-open notification rebuilds the panel unless one update
            // was to be skipped.
            if (!ignoreNextUpdate)
                UpdateControlValues();

            // The flag is cleared after every notification, so it suppresses exactly one.
            ignoreNextUpdate = false;
        }

        /// <summary>
        /// Project properties have changed
        /// </summary>
        private void HandleProjectPropsChange(object sender, System.EventArgs args)
        {
            try
            {
                // While tracking is prepared nothing is rebuilt; otherwise the list, current clip
                // and both numbering maps are reset, and the previous index is reapplied after the
                // rebuild.
                if (isTracking || ignoreNextUpdate)
                {
                    if (ignoreNextUpdate)
                        ignoreNextUpdate = false;
                    return;
                }

                // The selection index survives the reset and is set again after the rebuild.
                int previousIndex = cbMasks.SelectedIndex;

                cbMasks.Items.Clear();
                // The next event compares as changed unless its hash code is 0.
                currentMediaId = 0;
                mCurrentClip = null;
                isValidated = false;

                // Fresh maps mean every tracker and bezier number is assigned again from 0.
                regionNumbering = new Dictionary<int, int>();
                bezierNumbering = new Dictionary<int, Dictionary<int, int>>();

                // mCurrentClip is null here, so the rebuild reads the event from the host afresh.
                UpdateControlValues();

                cbMasks.SelectedIndex = previousIndex;
            }
            catch (Exception e)
            {
                mVegas.LogEvent("Exception: MotionTrack Window HandleProjectPropsChange: " + e.Message);
            }
        }

        /// <summary>
        /// connect to undo command of parent window
        /// </summary>
        private void HandlePerformUndo()
        {
            // Undoes one step of the project, which also covers the undo blocks this control opens
            // on it.
            mProj.Undo();
        }

        /// <summary>
        /// connect to redo command of parent window
        /// </summary>
        private void HandlePerformRedo()
        {
            // Redoes one step of the project.
            mProj.Redo();
        }

        private void QueryContinueDragHandler(object source, QueryContinueDragEventArgs e)
        {
            // Takes over the drag loop: Escape cancels, a held left or right button keeps
            // dragging, and releasing both drops.
            e.Handled = true;
            if (e.EscapePressed)
            {
                e.Action = DragAction.Cancel;
            }
            else
            {
                e.Action = DragAction.Drop;
                if ((e.KeyStates & DragDropKeyStates.LeftMouseButton) != 0)
                    e.Action = DragAction.Continue;
                else
                {
                    if ((e.KeyStates & DragDropKeyStates.RightMouseButton) != 0)
                        e.Action = DragAction.Continue;
                }
            }
        }

        #endregion

        #region focus and drop handling of the window

        /// <summary>
        /// change overlay focus of the window
        /// </summary>
        private void MotionTrackWindow_GotFocus(object sender, RoutedEventArgs e)
        {
            // The overlay is not requested while the attach menu holds the mouse capture.
            if (!bAttachMenu.IsMouseCaptured)
                showCurrentMotionTrackerOverlay(true);
        }

        private void MotionTrackWindow_MouseEnter(object sender, RoutedEventArgs e)
        {
            // Returning after focus was lost rebuilds the panel from the host's current selection.
            if (!isFocused)
                UpdateControlValues();
            isFocused = true;
        }

        private void MotionTrackWindow_LostFocus(object sender, RoutedEventArgs e)
        {
            // MotionTrackWindow_MouseEnter uses this flag to rebuild the panel on return.
            isFocused = false;
        }

        /// <summary>
        /// handle cancel drag operation within window
        /// </summary>
        private void HandleCancelledDrop(object sender, MouseButtonEventArgs e)
        {
            // A mouse button event inside the control while a drag start is pending drops that
            // start point, restores the cursor and marks the event handled; outside, the event
            // stays unhandled.
            Point hitPoint = e.GetPosition(this);
            bool mouseInView = hitPoint.X > 0 && hitPoint.X < this.ActualWidth && hitPoint.Y > 0 && hitPoint.Y < this.ActualHeight;

            e.Handled = dragStartPoint != null && mouseInView;
            if (e.Handled)
            {
                dragStartPoint = null;
                mouseNormalCursor(null, null);
            }
        }
        #endregion

        #region event definitions related to gui

        /// <summary>
        /// mouse cursor graphics (default mouse cursor is a arrow, progress bar is better show with a pointer
        /// </summary>
        private void mouseCursor2Pointer(object sender, MouseEventArgs e)
        {
            // Sets the I-beam cursor over the progress bar; mouseNormalCursor restores the arrow.
            Mouse.OverrideCursor = System.Windows.Input.Cursors.IBeam;
        }

        private void mouseNormalCursor(object sender, MouseEventArgs e)
        {
            // Restores the arrow cursor; HandleDrag and HandleCancelledDrop call it with null
            // arguments.
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
        }

        /// <summary>
        /// moves the cursor to the position of the clicked segment of the progress bar
        /// </summary>
        private void seekOnProgressBar(object sender, MouseButtonEventArgs e)
        {
            // Moves the cursor into the clicked progress segment. By default the target is the
            // segment's centre: a 250-frame clip gives 2.5 frames per segment, so segment 40 maps
            // to frame 101. When a neighbouring segment has another color, the target becomes the
            // last first-corner keyframe before the centre of this segment (left neighbour) or of
            // the next one (right neighbour).
            if (mCurrentClip == null)
                return;

            // detect which segment the user has clicked on
            Rectangle toFind = e.Source as Rectangle;
            // IndexOf gives the segment number 0 to 99 for a rectangle of the bar.
            int percentage = Array.IndexOf<Rectangle>(rectProgress, toFind);

            // get start and end frame of the segment
            double framePerSegment = (mCurrentClip.End.FrameCount - mCurrentClip.Start.FrameCount) / 100d;
            long selectedFrame = (long)(framePerSegment * (0.5 + percentage)); // pick centre of segment

            // search for last tracked frame before current segment
            if (toFind != null)
            {
                // search in left segment, when not in first segment
                if (percentage != 0)
                {
                    int previousSegment = percentage - 1;
                    if (!rectProgress[previousSegment].Fill.Equals(toFind.Fill) && oneCornerParameter != null)
                    {
                        List<long> keyframe_list = new List<long>();
                        foreach (OFXDouble2DKeyframe keyfr in oneCornerParameter.Keyframes)
                        {
                            keyframe_list.Add(keyfr.Time.FrameCount);
                        }
                        keyframe_list.Sort();

                        // FindLast returns 0 when no keyframe qualifies, which puts the cursor at
                        // the clip start.
                        selectedFrame = keyframe_list.FindLast(f => f < framePerSegment * (0.5 + percentage));
                    }
                }

                // search in right segment, when not in last segment
                if (percentage != 99)
                {
                    int nextSegment = percentage + 1;
                    if (!rectProgress[nextSegment].Fill.Equals(toFind.Fill) && oneCornerParameter != null)
                    {
                        List<long> keyframe_list = new List<long>();
                        foreach (OFXDouble2DKeyframe keyfr in oneCornerParameter.Keyframes)
                        {
                            keyframe_list.Add(keyfr.Time.FrameCount);
                        }
                        keyframe_list.Sort();

                        // Runs after the left check and replaces its result when the right
                        // neighbour differs too.
                        selectedFrame = keyframe_list.FindLast(f => f < framePerSegment * (0.5 + nextSegment));
                    }
                }
            }

            // Segment frames are relative to the clip, so the clip start is added back.
            mVegas.Transport.CursorPosition = Timecode.FromFrames(mCurrentClip.Start.FrameCount + selectedFrame);
        }

        #endregion
    }
}
