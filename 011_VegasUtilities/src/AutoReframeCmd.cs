/*
 * Drives a Vegas video plug-in found by a fixed unique ID. One instance sits on the project video
 * bus as the master, and further instances sit on compatible video events. Do looks up the plug-in
 * and the bus instance, then branches on the current Mode: it adds or removes event instances,
 * resizes the project to a requested aspect, wraps the project as a nested project at a new size,
 * or copies keyframes and settings between the bus instance and the event instances through
 * UpdateFx. Parameters are reached by name with FindParameterByName, and a missing or wrongly
 * typed parameter makes most steps return or skip. Edits run inside UndoBlock scopes.
 */
#region

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CalsaVel.Vegas;

#endregion

public class AutoReframeCmd
{
    /// <summary>
    /// Unique ID used both to find the plug-in node in VideoFX and to recognise existing instances
    /// on the bus and on events, always compared with StringComparison.CurrentCulture.
    /// </summary>
    internal static readonly string fxId = "{Svfx:com.vegascreativesoftware:autoframe}";
    static readonly string fxName = "Auto ReFrame";
    /// <summary>
    /// The remaining names are passed to FindParameterByName, so each must match a parameter name
    /// exposed by the plug-in, and the cast at each lookup fixes the expected parameter type.
    /// </summary>
    static readonly string posParamName = "Position";
    static readonly string aspectParamName = "PreviewAspect";
    static readonly string srcAspectParamName = "SourceAspect";
    static readonly string srcPosMinLimits = "SourcePosMinLimits";
    static readonly string srcPosMaxLimits = "SourcePosMaxLimits";
    static readonly string analysisParamName = "AnalysisBtn";
    static readonly string analysisResName = "AnalysisRes";
    static readonly string analysisFollow = "AnalysisFollow";
    static readonly string analysisManual = "AnalysisManual";
    static readonly string previewChoiceParamName = "Preview";
    static readonly string adjustParamName = "AdjustParam";
    /// <summary>
    /// Integer 2D parameter on the bus instance; UpdateFx stores the number of events carrying an
    /// event instance in X and the number of compatible events in Y.
    /// </summary>
    static readonly string countParamName = "CountEventFXs";
    static readonly string smoothingParam = "AnalysisSmoothing";
    static readonly string shotBoundariesParam = "ShotBoundaries";

    readonly Vegas myVegas;
    /// <summary>
    /// Bus-level instance acting as master; Do reassigns it on every call, and the
    /// instance-dependent modes do nothing while it is null.
    /// </summary>
    Effect myProjEffect;
    /// <summary>
    /// Selected by the second constructor or SetMode and read only by Do, so it must be set before
    /// Do is called.
    /// </summary>
    Mode myMode;


    /// <summary>
    /// ApplyToAllEvents, RemoveAllEvents, RunAdjustmentForEvents and the modes handled by UpdateFx
    /// need an existing bus instance; AddProjectFX, AdjustProjectSettings and RenderProject run
    /// without one.
    /// </summary>
    public enum Mode { AddProjectFX, ApplyToAllEvents, RemoveAllEvents,
                       AdjustProjectSettings, UpdateProjectFx, UpdateEventFxs,
                       RunAdjustmentForEvents, SetManual, RenderProject
    }

    /// <summary>
    /// Leaves the mode at its default value (AddProjectFX, the first member), so callers choose a
    /// mode with SetMode and then call Do with the sizes that mode needs.
    /// </summary>
    public AutoReframeCmd(Vegas vegas)
    {
        myVegas = vegas;
    }

    /// <summary>
    /// Runs Do at once with zero width and height, so only the aspect and size limits reach the
    /// chosen mode.
    /// </summary>
    public AutoReframeCmd(Vegas vegas, Mode mode = Mode.ApplyToAllEvents, double aspect = 1.0, int minSize = 0, int maxSize = 0)
    {
        myVegas = vegas;
        myMode = mode;

        Do(0, 0, aspect, minSize, maxSize);
    }

    /// <summary>
    /// Width and height are read only by RenderProject; aspect, minSize and maxSize are read only
    /// by AdjustProjectSettings.
    /// </summary>
    public void Do(int projWidth = 0, int projHeight = 0, double projAspect = 0.0, int minSize = 0, int maxSize = 0)
    {
        // Without the installed plug-in no mode can run, so the failure is logged and nothing else
        // happens.
        var fxPlug = myVegas.VideoFX.FindChildByUniqueID(fxId);
        if (fxPlug is null)
        {
            Vegas.COM.LogEvent("Error: " + string.Format(CultureInfo.CurrentCulture, "Effect {0} not found.", fxName));
            return;
        }

        try
        {
            // Any exception from the cast or the lookup is swallowed, and myProjEffect then keeps
            // its previous value.
            myProjEffect = ((BusTrack)myVegas.Project.VideoBus).Effects.FirstOrDefault(x => x.PlugIn.UniqueID.Equals(fxId, StringComparison.CurrentCulture));
        }
        catch
        {
            // no effect found
        }
        // The order of these checks matters: the first three modes are skipped silently when no
        // bus instance exists, and the final branch sends UpdateProjectFx, UpdateEventFxs and
        // SetManual to UpdateFx only when one exists.
        if (myMode == Mode.ApplyToAllEvents && myProjEffect != null)
        {
            AddFxToAllEvents(fxPlug);
        }
        else if (myMode == Mode.RemoveAllEvents && myProjEffect != null)
        {
            RemoveFxFromAllEvents(fxPlug);
        }
        else if (myMode == Mode.RunAdjustmentForEvents && myProjEffect != null)
        {
            RunAdjustment();
        }
        else if (myMode == Mode.RenderProject)
        {
            RenderProjectWithDifferentResolution(fxPlug, projWidth, projHeight);
        }
        else if (myMode == Mode.AdjustProjectSettings)
        {
            AdjustProjectSetting(fxPlug, projAspect, minSize, maxSize);
        }
        else if (myMode == Mode.AddProjectFX)
        {
            AddProjectFX(fxPlug);
        }
        else if (myProjEffect != null)
        {
            UpdateFx(myMode);
        }
    }

    public void SetMode(Mode mode)
    {
        myMode = mode;
    }

    /// <summary>
    /// Acts only when the bus has no instance yet, so repeated calls do not stack instances on the
    /// bus.
    /// </summary>
    void AddProjectFX(PlugInNode fxPlug)
    {
        if (myProjEffect == null)
        {
            using var undoBlock = new UndoBlock(myVegas.Project, fxName);

            // Effect display is switched on in preferences before the instance is added.
            myVegas.SetPreference(TPreferenceBOOLType.TPreferenceBOOL_VIDEOPREFS_DISPLAYEFFECTS, true);
            myProjEffect = ((BusTrack)myVegas.Project.VideoBus).Effects.AddEffect(fxPlug);

            // Runs inside the same undo block, so adding the bus instance and the event instances
            // undoes as one step.
            AddFxToAllEvents(fxPlug);
        }
    }

    /// <summary>
    /// Width is scaled to reach the requested aspect with height unchanged, then both sides are
    /// scaled together to meet the optional limits. For example, 1920x1080 with a request of 1.0
    /// gives a scale of 0.5625 and 1080x1080; a maxSize of 720 then scales both sides by 0.667 to
    /// 720x720. A request of 0.5625 gives 607.5x1080, which rounds to 608x1080.
    /// </summary>
    void AdjustProjectSetting(PlugInNode fxPlug, double requestAspect, int minSize, int maxSize)
    {
        double curAspect = (double)myVegas.Project.Video.Width / myVegas.Project.Video.Height;
        // When the aspect already matches within 0.01, the min and max limits are not applied
        // either.
        if (Math.Abs(curAspect - requestAspect) > 0.01)
        {
            double aspectScale = requestAspect / curAspect;
            double projWidth   = (myVegas.Project.Video.Width * aspectScale);
            double projHeight  = (myVegas.Project.Video.Height);

            if (minSize != 0)
            {
                // minSize raises the smaller side to the limit; a zero value disables this check,
                // and the maxSize check below then works on the already scaled sizes.
                double minExent = Math.Min(projHeight, projWidth);
                if (minExent < minSize)
                {
                    double scale = minSize / minExent;
                    projWidth  *= scale;
                    projHeight *= scale;
                }
            }
            if (maxSize != 0)
            {
                double maxExent = Math.Max(projHeight, projWidth);
                if (maxExent > maxSize)
                {
                    double scale = maxSize / maxExent;
                    projWidth  *= scale;
                    projHeight *= scale;
                }
            }

            SetProjectSize(fxPlug, (int)Math.Round(projWidth), (int)Math.Round(projHeight));
        }
    }

    /// <summary>
    /// Width and height are set and CloneProject is called inside one undo block named after the
    /// plug-in.
    /// </summary>
    void SetProjectSize(PlugInNode fxPlug, int projWidth, int projHeight)
    {
        using var undoBlock = new UndoBlock(myVegas.Project, fxPlug.Name);

        myVegas.Project.Video.Width = projWidth;
        myVegas.Project.Video.Height = projHeight;
        myVegas.Project.CloneProject((string)null);
    }

    /// <summary>
    /// With a bus instance present, the project is only resized. Otherwise the start times of
    /// compatible events become shot boundaries. When the project is not a single nested-project
    /// event, it is saved and imported into a new project of the requested size. Either way, each
    /// nested-project event then gets an event instance seeded with those boundaries.
    /// </summary>
    void RenderProjectWithDifferentResolution(PlugInNode fxPlug, int projWidth, int projHeight)
    {
        if (myProjEffect != null)
        {
            SetProjectSize(fxPlug, projWidth, projHeight);
            return;
        }
        // The boundaries are collected before any new project is created, so they describe the
        // original timeline, while the steps that follow act on whichever project is current
        // afterwards.
        var boundaries   = GetEventBoundaries(out var nestedEvents);
        // True only when all compatible events share one start time and exactly one of them is a
        // nested project.
        var allBoundaryMatch = boundaries.Count == 1 && nestedEvents.Count == 1;
        if (!allBoundaryMatch)
        {
            // add event without FX on new project with requested dimensions
            PutCurrentProjectInNewAsNested(projWidth, projHeight);
        }
        else
        {
            // just update resolution if single event wraps all project
            SetProjectSize(fxPlug, projWidth, projHeight);
        }
        // add ReframeFX to all new Nested events with project boundares as parameters
        PutReFrameOnAllNestedProjects(fxPlug, boundaries);
    }
        

    /// <summary>
    /// Event instances are touched only when at least one follow flag differs from the bus flag. In
    /// that case every event instance gets the bus value and has its adjust flag raised with
    /// ParameterChanged.
    /// </summary>
    void RunAdjustment()
    {
        if (myProjEffect.OFXEffect.FindParameterByName(analysisFollow) is OFXBooleanParameter masterFollow)
        {
            var propagateChanges          = false;
            // The total count is not needed here; only the list of event instances is used.
            var allReFrameEventFxs        = GetAllReFrameEventFx(out var dummyCount);
            foreach (var eventFx in allReFrameEventFxs)
            {
                var effect = eventFx.Item1;
                if (effect.OFXEffect.FindParameterByName(analysisFollow) is OFXBooleanParameter follow)
                    propagateChanges = propagateChanges || (follow.Value != masterFollow.Value);
            }
            if (propagateChanges)
            {
                using var undoBlock = new UndoBlock(myVegas.Project, fxName);

                foreach (var eventFx in allReFrameEventFxs)
                {
                    var effect = eventFx.Item1;
                    if (effect.OFXEffect.FindParameterByName(analysisFollow) is OFXBooleanParameter follow)
                        follow.Value = masterFollow.Value;
                    if (effect.OFXEffect.FindParameterByName(adjustParamName) is OFXBooleanParameter adjust) 
                    {
                        adjust.Value = true;
                        adjust.ParameterChanged();
                    }
                }
            }
        }
    }
 
    /// <summary>
    /// Collects in track order every event that passes IsCompatible; GetAllReFrameEventFx and
    /// AddFxToAllEvents depend on this list.
    /// </summary>
    List<TrackEvent> GetAllCompatibleEvents()
    {
        var trackEvents = new List<TrackEvent>();

        foreach (Track track in myVegas.Project.Tracks)
            foreach (TrackEvent trackEvent in track.Events)
                if (IsCompatible(trackEvent))
                    trackEvents.Add(trackEvent);

        return trackEvents;
    }

    /// <summary>
    /// An event qualifies only if it is a video event that is not an adjustment event and has an
    /// active take that is not a generator.
    /// </summary>
    static bool IsCompatible(TrackEvent trackEvent)
    {
        // not applicable for non-video events, events without take, generators, adjustment events
        if (!trackEvent.IsVideo() || trackEvent.IsAdjustmentEvent)
            return false;
        if (trackEvent is not VideoEvent videoEvent || videoEvent.ActiveTake is not Take take ||
            take.IsGenerator)
            return false;

        return true;
    }

    /// <summary>
    /// Adds an instance to each compatible event that has none, copies the bus follow and smoothing
    /// values into it, and triggers its analysis. Events that already carry an instance are left
    /// untouched.
    /// </summary>
    void AddFxToAllEvents(PlugInNode fxPlug)
    {
        // get control elements from the Project Effect
        if (myProjEffect.OFXEffect.FindParameterByName(analysisFollow) is not OFXBooleanParameter follow ||
            myProjEffect.OFXEffect.FindParameterByName(smoothingParam) is not OFXDoubleParameter smoothing)
            return;
        var propagateChanges = true;
        // Default preview size passed to the analysis trigger.
        var mode = default(VideoPreviewSize);
        var allEvents = GetAllCompatibleEvents();

        using var undoBlock = new UndoBlock(myVegas.Project, fxPlug.Name);

        foreach (TrackEvent trackEvent in allEvents)
        {
            if (!IsCompatible(trackEvent))
                continue;
            if (trackEvent is VideoEvent videoEvent)
            {
                // check if reframe event FX already exists for event
                var allReFrameEventFx = videoEvent.Effects.Where(x => x.PlugIn.UniqueID.Equals(fxId, StringComparison.CurrentCulture)).ToList();
                var currentEventFx    = allReFrameEventFx.FirstOrDefault();
                if (currentEventFx == null)
                {
                    // add FX for currents events
                    currentEventFx = videoEvent.Effects.AddEffect(fxPlug);
                    // Must be set, because GetAllReFrameEventFx ignores event instances that are
                    // not applied before pan/crop.
                    currentEventFx.ApplyBeforePanCrop = true;
                    // update all parameters as per project fx
                    if (propagateChanges)
                    {
                        if (currentEventFx.OFXEffect.FindParameterByName(analysisFollow)   is OFXBooleanParameter eventFollow)
                            eventFollow.Value   = follow.Value;
                        if (currentEventFx.OFXEffect.FindParameterByName(smoothingParam)   is OFXDoubleParameter eventSm)
                            eventSm.Value       = smoothing.Value;

                        // Analysis is triggered right after the follow and smoothing values are
                        // copied, so it runs with the bus settings.
                        if (currentEventFx.OFXEffect.FindParameterByName(analysisParamName) is OFXPushButtonParameter analysis)
                            analysis.Trigger(mode);
                        if (currentEventFx.OFXEffect.FindParameterByName(analysisResName) is OFXIntegerParameter analysisRes)
                        {
                            // A negative analysis result removes the just-added instance and
                            // returns, which also stops the loop for all later events.
                            if (analysisRes.Value < 0)
                            {
                                videoEvent.Effects.Remove(currentEventFx);
                                return;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Removes every matching instance, not only the first, from each compatible video event.
    /// </summary>
    void RemoveFxFromAllEvents(PlugInNode fxPlug)
    {
        using var undoBlock = new UndoBlock(myVegas.Project, fxPlug.Name);

        foreach (Track track in myVegas.Project.Tracks)
        {
            foreach (TrackEvent trackEvent in track.Events)
            {
                if (!IsCompatible(trackEvent))
                    continue;
                if (trackEvent is VideoEvent videoEvent)
                {
                    // check if reframe event FX already exists for event
                    var allReFrameEventFx = videoEvent.Effects.Where(x => x.PlugIn.UniqueID.Equals(fxId, StringComparison.CurrentCulture)).ToList();
                    foreach (var eventFx in allReFrameEventFx)
                        videoEvent.Effects.Remove(eventFx);
                }
            }
        }
    }

    /// <summary>
    /// Syncs the bus instance and the event instances in the direction the mode selects. Counts and
    /// adjustment-event sizes are refreshed first. UpdateProjectFx then rebuilds the bus Position
    /// keys from the events, UpdateEventFxs pushes bus keys and settings down into the events, and
    /// SetManual copies only the manual flag.
    /// </summary>
    void UpdateFx(Mode mode)
    {
        if (myProjEffect.OFXEffect.FindParameterByName(aspectParamName) is not OFXInteger2DParameter pAspect ||
            myProjEffect.OFXEffect.FindParameterByName(countParamName)  is not OFXInteger2DParameter pCount  ||
            myProjEffect.OFXEffect.FindParameterByName(smoothingParam)  is not OFXDoubleParameter pSmoothing)
            return;

        var allReFrameEventFx = GetAllReFrameEventFx(out var totalCount);

        // The count parameter is written only when it changed, in its own short undo block.
        if (pCount.Value.X != allReFrameEventFx.Count ||
            pCount.Value.Y != totalCount)
        {
            using var undoBlock = new UndoBlock(myVegas.Project, fxName);
            pCount.Value = new OFXInteger2D { X = allReFrameEventFx.Count, Y = totalCount };
        }
        // With no event instances there is nothing to sync, so the later parameter checks and undo
        // block are skipped.
        if (allReFrameEventFx.Count == 0)
            return;
        // May be null. The SetManual branch and the settings loop in the UpdateEventFxs branch
        // read its value without a null check.
        var pManual = myProjEffect.OFXEffect.FindParameterByName(analysisManual) as OFXBooleanParameter;
        if (myProjEffect.OFXEffect.FindParameterByName(posParamName)  is not OFXDouble2DParameter pPosition  ||
            myProjEffect.OFXEffect.FindParameterByName(srcAspectParamName) is not OFXDoubleParameter pSrcAspect ||
            myProjEffect.OFXEffect.FindParameterByName(srcPosMinLimits) is not OFXDouble2DParameter pSrcPosMin  ||
            myProjEffect.OFXEffect.FindParameterByName(srcPosMaxLimits) is not OFXDouble2DParameter pSrcPosMax)
            return;
        using var undoBlock2 = new UndoBlock(myVegas.Project, fxName);

        var projVideo = myVegas.Project.Video;
        var adjEvents = GetAllAdjustmentEvents();
        // ensure Adjusment events are up to date
        foreach (var adjEvent in adjEvents)
        {
            // Adjustment events whose frame size differs from the project are resized to the
            // project width, height and pixel aspect.
            if (adjEvent.FrameHeight != projVideo.Height ||
                adjEvent.FrameWidth  != projVideo.Width)
                adjEvent.UpdateDimensions(projVideo.Width, projVideo.Height, projVideo.PixelAspectRatio);
        }
        if (mode == Mode.SetManual)
        {
            foreach (var eventFx in allReFrameEventFx)
            {
                var effect = eventFx.Item1;
                if (effect.OFXEffect.FindParameterByName(analysisManual) is OFXBooleanParameter manual &&
                    manual.Value != pManual.Value)
                {
                    manual.Value = pManual.Value;
                    // ParameterChanged is raised only when manual mode is switched on, not when it
                    // is switched off.
                    if (manual.Value)
                        manual.ParameterChanged();
                }
            }
        }
        if (mode == Mode.UpdateProjectFx)
        {
            // Position keys on the bus are rebuilt from scratch, while the source aspect and limit
            // parameters keep earlier keys and receive new ones.
            pPosition.Keyframes.Clear();
            // Frame numbers already holding a bus Position key; this stops two events from writing
            // a key to the same frame.
            var currentKeyframes = new HashSet<long>();
            foreach (var eventFx in allReFrameEventFx)
            {
                var effect = eventFx.Item1;
                var eEvent = eventFx.Item2;
                if (effect.OFXEffect.FindParameterByName(posParamName) is  OFXDouble2DParameter eventPos &&
                    effect.OFXEffect.FindParameterByName(srcAspectParamName) is OFXDoubleParameter      eventAspect &&
                    effect.OFXEffect.FindParameterByName(srcPosMinLimits)  is OFXDouble2DParameter      srcPosMin &&
                    effect.OFXEffect.FindParameterByName(srcPosMaxLimits)  is OFXDouble2DParameter      srcPosMax)
                {
                    var isManual = pManual != null && pManual.Value;

                    var timeIn = eEvent.Start.FrameCount;
                    // When the previous event left a key at this event's first frame, that key
                    // moves back one frame so this event can own the boundary. For example, an
                    // event ending at frame 100 followed by one starting at 100 leaves the earlier
                    // key at 99.
                    if (currentKeyframes.Contains(timeIn))
                    {
                        var timeInKeyframe = pPosition.Keyframes.FirstOrDefault(x => x.Time.FrameCount == timeIn);
                        if (timeInKeyframe != null)
                        {
                            timeInKeyframe.Time = Timecode.FromFrames(timeInKeyframe.Time.FrameCount - 1);
                            currentKeyframes.Remove(timeIn);
                            currentKeyframes.Add(timeInKeyframe.Time.FrameCount);
                        }
                    }
                    if (eventPos.IsAnimated)
                    {
                        for (var i = 0; i < eventPos.Keyframes.Count; i++)
                        {
                            var keyframe = eventPos.Keyframes[i];
                            var timeAbs  = (eEvent.Start + keyframe.Time).FrameCount;
                            // The first event key is pinned to the event start. A Hold key there
                            // becomes Linear on the event instance itself, because Hold is kept
                            // for the closing key of an event.
                            if (i == 0)
                            {
                                timeAbs = eEvent.Start.FrameCount;
                                if (keyframe.Interpolation == OFXInterpolationType.Hold)
                                    keyframe.Interpolation = OFXInterpolationType.Linear;
                            }
                            if (currentKeyframes.Contains(timeAbs))
                                continue;
                            var ktype = keyframe.Interpolation;
                            // The last event key, or any key within one frame of the event end, is
                            // written as Hold, so the value does not blend into the next event's
                            // first key.
                            if (i == eventPos.Keyframes.Count - 1 || Math.Abs(eEvent.End.FrameCount - timeAbs) < 2)
                                ktype = OFXInterpolationType.Hold;
                            pPosition.SetValueAtTime(Timecode.FromFrames(timeAbs), keyframe.Value, ktype);
                            currentKeyframes.Add(timeAbs);
                        }
                    }
                    else
                    {
                        var timeOut = eEvent.End.FrameCount;
                        // In manual mode a static position becomes two Linear keys with the same
                        // value at the event start and end. Otherwise it becomes one Hold key at
                        // the start, which lasts until the next event's key.
                        if (isManual)
                        {
                            if (currentKeyframes.Contains(timeIn))
                            {
                                var timeInKeyframe = pPosition.Keyframes.FirstOrDefault(x => x.Time.FrameCount == timeIn);
                                if (timeInKeyframe != null)
                                    timeInKeyframe.Time = Timecode.FromFrames(timeInKeyframe.Time.FrameCount - 1);
                            }
                            else
                            {
                                pPosition.SetValueAtTime(Timecode.FromFrames(timeIn), eventPos.Value, OFXInterpolationType.Linear);
                                currentKeyframes.Add(timeIn);
                            }
                            pPosition.SetValueAtTime(Timecode.FromFrames(timeOut), eventPos.Value, OFXInterpolationType.Linear);
                            currentKeyframes.Add(timeOut);
                        }
                        else
                        {
                            pPosition.SetValueAtTime(Timecode.FromFrames(timeIn), eventPos.Value, OFXInterpolationType.Hold);
                            currentKeyframes.Add(timeIn);
                        }
                    }
                    // Source aspect and position limits change only at event starts, so Hold keys
                    // keep each event's values until the next event.
                    pSrcAspect.SetValueAtTime(Timecode.FromFrames(timeIn), eventAspect.Value, OFXInterpolationType.Hold);
                    pSrcPosMin.SetValueAtTime(Timecode.FromFrames(timeIn), srcPosMin.Value, OFXInterpolationType.Hold);
                    pSrcPosMax.SetValueAtTime(Timecode.FromFrames(timeIn), srcPosMax.Value, OFXInterpolationType.Hold);
                }
            }
        }
        else if (mode == Mode.UpdateEventFxs)
        {
            // Each bus Position key is handed to one event whose inclusive start-to-end range
            // contains it, and the event gets a key at the matching relative time.
            if (pPosition.IsAnimated)
            {
                var updatedEvents = new List<TrackEvent>();
                for (var index = 0; index < pPosition.Keyframes.Count; index++)
                {
                    var keyframe = pPosition.Keyframes[index];
                    // Both ends are inclusive, so a key on a shared boundary frame matches both
                    // the ending and the starting event.
                    var eventFxsAtKeyframe = allReFrameEventFx.FindAll(x => (x.Item2.Start.FrameCount <= keyframe.Time.FrameCount) &&
                                                                           (x.Item2.End.FrameCount >= keyframe.Time.FrameCount));
                    var eventFxAtKeyframe  = eventFxsAtKeyframe.FirstOrDefault();
                    foreach (var eventFx in eventFxsAtKeyframe)
                    {
                        var eEvent = eventFx.Item2;
                        var isEventStart = (eEvent.Start.FrameCount == keyframe.Time.FrameCount);
                        // The first match is the default, but a non-Hold key sitting exactly on an
                        // event start goes to that starting event, because a Hold key on a
                        // boundary marks the end of the earlier event.
                        if (isEventStart && keyframe.Interpolation != OFXInterpolationType.Hold)
                            eventFxAtKeyframe = eventFx;
                    }
                    if (eventFxAtKeyframe is not null)
                    {
                        var effect = eventFxAtKeyframe.Item1;
                        var eEvent = eventFxAtKeyframe.Item2;
                        if (effect.OFXEffect.FindParameterByName(posParamName) is OFXDouble2DParameter eventPos)
                        {
                            // on first key of an event, clean all its keys
                            if (!updatedEvents.Contains(eEvent))
                            {
                                updatedEvents.Add(eEvent);
                                eventPos.Keyframes.Clear();
                            }
                            var relativeTime = keyframe.Time - eEvent.Start;
                            // When the previous bus key lies outside this event, or this is the
                            // first key, the event gets a key at relative time 0 holding the bus
                            // value at the event start.
                            var timeInBounds = index > 0 && pPosition.Keyframes[index - 1].Time >= eEvent.Start &&
                                                            pPosition.Keyframes[index - 1].Time <= eEvent.End;
                            if (!timeInBounds)
                            {
                                // add initial key if not present
                                var prevValue = pPosition.GetValueAtTime(eEvent.Start);
                                eventPos.SetValueAtTime(Timecode.FromFrames(0), prevValue);
                            }
                            // transfer keyframes between project FX and corresponding event FX.
                            eventPos.SetValueAtTime(relativeTime, keyframe.Value, keyframe.Interpolation);
                            // Bezier handles are copied onto the event's last keyframe for manual
                            // and split interpolation, since SetValueAtTime takes only time, value
                            // and interpolation.
                            if (keyframe.Interpolation == OFXInterpolationType.Manual ||
                                keyframe.Interpolation == OFXInterpolationType.Split)
                            {
                                var trackKeyframe = eventPos.Keyframes.Last();
                                trackKeyframe.NextControlPointX = keyframe.NextControlPointX;
                                trackKeyframe.NextControlPointY = keyframe.NextControlPointY;
                                trackKeyframe.PrevControlPointX = keyframe.PrevControlPointX;
                                trackKeyframe.PrevControlPointY = keyframe.PrevControlPointY;
                            }
                            // When no later bus key falls inside the event, a closing key at the
                            // event length holds the bus value at the event end, so the event
                            // animation covers its whole range.
                            var nextTimeInBounds = index + 1 < pPosition.Keyframes.Count &&
                                                   pPosition.Keyframes[index + 1].Time >= eEvent.Start &&
                                                   pPosition.Keyframes[index + 1].Time <= eEvent.End;
                            if (!nextTimeInBounds)
                            {
                                // add last key if not present
                                var prevValue = pPosition.GetValueAtTime(eEvent.End);
                                eventPos.SetValueAtTime(eEvent.End - eEvent.Start, prevValue);
                            }
                        }
                    }
                }
            }
            else
            {
                // clean animations in the event fxs to get the static position on project fx
                foreach (var eventFx in allReFrameEventFx)
                {
                    var effect = eventFx.Item1;
                    if (effect.OFXEffect.FindParameterByName(posParamName) is OFXDouble2DParameter eventPos)
                    {
                        eventPos.Keyframes.Clear();
                        eventPos.Value = pPosition.Value;
                    }
                }
            }
            var followChanged = false;
            if (myProjEffect.OFXEffect.FindParameterByName(analysisFollow) is OFXBooleanParameter masterFollow)
            {
                // check all event FX settings are up to date
                foreach (var eventFx in allReFrameEventFx)
                {
                    var effect = eventFx.Item1;
                    if (effect.OFXEffect.FindParameterByName(analysisManual) is OFXBooleanParameter manual)
                        manual.Value = pManual.Value;
                    if (effect.OFXEffect.FindParameterByName(analysisFollow) is OFXBooleanParameter follow)
                    {
                        var valueChanged = follow.Value != masterFollow.Value;
                        follow.Value = masterFollow.Value;
                        // followChanged is set when follow is turned off on an event, or when the
                        // preview choice or the preview aspect differs, but not for smoothing or
                        // manual changes.
                        if (valueChanged && follow.Value == false)
                            followChanged = true;
                    }
                    if (myProjEffect.OFXEffect.FindParameterByName(previewChoiceParamName) is OFXChoiceParameter preview &&
                        effect.OFXEffect.FindParameterByName(previewChoiceParamName)      is OFXChoiceParameter eventPreview)
                    {
                        var preValueChanged = eventPreview.Value != preview.Value;
                        eventPreview.Value = preview.Value;
                        if (preValueChanged)
                            followChanged = true;
                    }
                }
                foreach (var eventFx in allReFrameEventFx)
                {
                    var effect = eventFx.Item1;
                    // put parameters from project FX into event FX
                    if (effect.OFXEffect.FindParameterByName(aspectParamName) is  OFXInteger2DParameter eventAspect)
                    {
                        var valueChanged = eventAspect.Value.X != pAspect.Value.X ||
                                           eventAspect.Value.Y != pAspect.Value.Y;
                        eventAspect.Value = pAspect.Value;
                        if (valueChanged)
                            followChanged = true;
                    }
                    if (effect.OFXEffect.FindParameterByName(smoothingParam) is OFXDoubleParameter sm)
                        sm.Value = pSmoothing.Value;
                }
                // run solver on all events after project fx change
                if (followChanged)
                {
                    // When a relevant setting changed, every event instance is told to re-adjust
                    // through its adjust flag.
                    foreach (var eventFx in allReFrameEventFx)
                    {
                        var effect = eventFx.Item1;
                        if (effect.OFXEffect.FindParameterByName(adjustParamName) is OFXBooleanParameter adjust)
                        {
                            adjust.Value = true;
                            adjust.ParameterChanged();
                        }
                    }
                }
            }
        }
        // Runs for every mode that reaches this point, including SetManual.
        myVegas.Project.UpdateVideoFxUI();
    }

    void UpdateProjectFx()
    {
        // Calls UpdateFx directly, so neither the stored mode nor the bus-instance check in Do
        // applies, and myProjEffect must already be set.
        UpdateFx(Mode.UpdateProjectFx);
    }

    void UpdateEventFxs()
    {
        UpdateFx(Mode.UpdateEventFxs);
    }

    // auxiliary 
    SortedSet<Timecode> GetEventBoundaries(out List<TrackEvent> nestedEvents)
    {
        // The SortedSet keeps start times ordered and unique. For example, starts at 0, 0 and 250
        // frames give two boundaries, {0, 250}.
        var boundaries   = new SortedSet<Timecode>();
        nestedEvents = new List<TrackEvent>();

        foreach (Track track in myVegas.Project.Tracks)
        {
            foreach (TrackEvent trackEvent in track.Events)
            {
                if (!IsCompatible(trackEvent))
                    continue;
                if (trackEvent is VideoEvent videoEvent)
                {
                    boundaries.Add(videoEvent.Start);
                    // Only compatible events with a nested-project active take are listed, and
                    // they also add their start to the boundaries.
                    if (trackEvent.ActiveTake.Media is NestedProject nestedProject)
                        nestedEvents.Add(trackEvent);
                }
            }
        }
        return boundaries;
    }

    void PutCurrentProjectInNewAsNested(int projWidth, int projHeight)
    {
        // A path of three or more characters is kept; any other project is saved to a
        // new_project.veg file in the temp folder.
        var origFile = myVegas.Project.FilePath != null && myVegas.Project.FilePath.Length > 2
                          ? myVegas.Project.FilePath
                          : Path.GetTempPath() + @"new_project.veg";
        var fileInfo = new FileInfo(origFile);

        // Saving first makes the file on disk match the current timeline before it is imported.
        if (myVegas.Project.FilePath == null || myVegas.Project.FilePath.Length < 3 || myVegas.Project.IsModified)
            myVegas.Project.SaveProject(origFile);

        // Once a new project is opened, myVegas.Project refers to it in all later calls.
        myVegas.NewProject(false, false);
        var media = myVegas.Project.MediaPool.AddMedia(fileInfo.ToString());
        // Tracks are cleared and the file is imported, and the new size is set, only when the file
        // was added as nested-project media; otherwise the new project stays empty.
        if (media is NestedProject nestedProject)
        {
            using var undoBlock = new UndoBlock(myVegas.Project, "Ai Reframe");
            myVegas.Project.Tracks.Clear();
            myVegas.ImportFile(fileInfo.ToString(), false, false);
            myVegas.Project.Video.Width  = projWidth;
            myVegas.Project.Video.Height = projHeight;
        }
    }

    /// <summary>
    /// Every video event whose active take is a nested project either gets a new instance that is
    /// seeded with the boundaries and analysed, or, when it already has one, is only told to
    /// re-adjust.
    /// </summary>
    void PutReFrameOnAllNestedProjects(PlugInNode fxPlug, SortedSet<Timecode> boundaries)
    {
        using var undoBlock = new UndoBlock(myVegas.Project, fxPlug.Name);

        foreach (Track track in myVegas.Project.Tracks)
        {
            foreach (TrackEvent trackEvent in track.Events)
            {
                if (trackEvent.ActiveTake.Media is not NestedProject nestedProject)
                    continue;
                if (trackEvent.IsVideo())
                {
                    // add reframe event FX
                    var videoEvent = (VideoEvent)trackEvent;
                    var allReFrameEventFx = videoEvent.Effects.Where(x => x.PlugIn.UniqueID.Equals(fxId, StringComparison.CurrentCulture)).ToList();
                    var eventFx = allReFrameEventFx.FirstOrDefault();
                    var alreadyHasFx    = eventFx != null;
                    if (!alreadyHasFx)
                    {
                        eventFx = videoEvent.Effects.AddEffect(fxPlug);
                        eventFx.ApplyBeforePanCrop = true;
                        // Each boundary becomes a key of the integer parameter numbered by order.
                        // For example, boundaries at 0s and 10s give value 0 at 0s and value 1 at
                        // 10s. A null boundary set writes no keys.
                        if (eventFx.OFXEffect.FindParameterByName(shotBoundariesParam) is OFXIntegerParameter boundaryParm && boundaries != null)
                        {
                            int sceneIdx = 0;
                            foreach (var boundary in boundaries)
                            {
                                boundaryParm.SetValueAtTime(boundary, sceneIdx);
                                ++sceneIdx;
                            }
                        }
                        if (eventFx.OFXEffect.FindParameterByName(analysisParamName) is OFXPushButtonParameter analysis)
                            analysis.Trigger();
                    }
                    else
                    {
                        // just adjust
                        if (eventFx.OFXEffect.FindParameterByName(adjustParamName) is OFXBooleanParameter adjust)
                        {
                            adjust.Value = true;
                            adjust.ParameterChanged();
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns each compatible event paired with its first matching effect, but only when that
    /// effect is applied before pan/crop. totalCount reports every compatible event, with or
    /// without an instance.
    /// </summary>
    List<Tuple<Effect, TrackEvent>> GetAllReFrameEventFx(out int totalCount)
    {
        var allEventFx    = new List<Tuple<Effect, TrackEvent>>();
        var allEvents     = GetAllCompatibleEvents();
        totalCount        = allEvents.Count;

        foreach (TrackEvent trackEvent in allEvents)
        {
            // The cast cannot fail here, because IsCompatible has already required a VideoEvent.
            var videoEvent = (VideoEvent)trackEvent;
            try
            {
                // First throws when the event has no matching effect, and the empty catch turns
                // that into skipping the event.
                var reFrameEventFx = videoEvent.Effects.First(x => x.PlugIn.UniqueID.Equals(fxId, StringComparison.CurrentCulture));
                if (reFrameEventFx.ApplyBeforePanCrop)
                    allEventFx.Add(new Tuple<Effect, TrackEvent>(reFrameEventFx, trackEvent));
            }
            catch
            {
            }
        }
        return allEventFx;
    }


    /// <summary>
    /// Lists only video adjustment events, which UpdateFx resizes to the project frame.
    /// </summary>
    List<VideoAdjustmentEvent> GetAllAdjustmentEvents()
    {
        var adjEvents = new List<VideoAdjustmentEvent>();

        foreach (Track track in myVegas.Project.Tracks)
        {
            foreach (TrackEvent trackEvent in track.Events)
            {
                if (trackEvent.IsVideo() && trackEvent.IsAdjustmentEvent)
                {
                    var videoAdjustment = trackEvent as VideoAdjustmentEvent;
                    if (videoAdjustment != null)
                        adjEvents.Add(videoAdjustment);
                }
            }
        }
        return adjEvents;
    }
}
