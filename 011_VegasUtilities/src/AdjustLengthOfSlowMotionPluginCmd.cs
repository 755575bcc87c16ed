/*
 * Resizes the selected video event so that its length accounts for the slow-motion effect applied
 * to it. The constructor does all the work: it picks an event, finds the TimeWarp plug-in in the
 * media's effects and then in the event's own, and reads the effect's ratio and computation mode.
 * It then derives a new length in milliseconds and moves the event end inside one undo block. A
 * missing event or effect ends the command with a dialog and no change.
 */
using CalsaVel.Vegas;
using System;
using System.Linq;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

public class AdjustLengthOfSlowMotionPluginCmd
{
  private Vegas myVegas;

  internal string fxName = "Vegas Slow Motion";

  /// <summary>
  /// Compared against each effect's PlugIn.UniqueID with a current-culture comparison to locate the
  /// slow-motion effect.
  /// </summary>
  internal string fxId = "{Svfx:com.vegascreativesoftware:TimeWarp}";

  public AdjustLengthOfSlowMotionPluginCmd(Vegas vegas)
  {
    myVegas = vegas;

    // The cast yields null when the chosen event is not a VideoEvent, and that case is reported
    // the same as no event at all.
    CalsaVel.Vegas.VideoEvent selectedEvent = FindFirstSelectedEventUnderCursor() as CalsaVel.Vegas.VideoEvent;
    if (selectedEvent == null)
    {
      // display error
      var message = Vegas.LRZ("VegasUtilities.SmartEdit.Warning.NoTrackSelected.Text");
      var title = Vegas.LRZ("VegasUtilities.SmartEdit.Warning.NoTrackSelected.Title");
      CalsaVel.Vegas.VegasUtilities.InformationDialogBridge.ShowDialogOk(title, message);
      return;
    }

    var media = myVegas.Project.MediaPool[selectedEvent.ActiveTake.Media.KeyString];
    var activeTakeFX_List = media.Effects.Count > 0 ?
      media.Effects.Where(x => x.PlugIn.UniqueID.Equals(fxId, StringComparison.CurrentCulture)).ToList()
      : null;

    CalsaVel.Vegas.Effect fx = null;
    if (activeTakeFX_List != null) {
      fx = activeTakeFX_List.Count > 0 ? activeTakeFX_List[0] : null;
    }

    // check both - It appears that Slow Motion FX may be in Media FX or Track FX

    var trackFX_List = selectedEvent.Effects.Count > 0 ?
      selectedEvent.Effects.Where(x => x.PlugIn.UniqueID.Equals(fxId, StringComparison.CurrentCulture)).ToList()
      : null;

    // An event-level match overrides any media-level match, so the event's own effect wins when
    // both exist.
    if (trackFX_List != null && trackFX_List.Count > 0) {
      fx = trackFX_List[0];
    }

    // display error
    if (fx == null)
    {
      // display error
      var message = Vegas.LRZ("VegasUtilities.SlowMotion.Warning.NoSlowMotionFX.Text");
      var title = Vegas.LRZ("VegasUtilities.SlowMotion.Warning.NoSlowMotionFX.Title");
      CalsaVel.Vegas.VegasUtilities.InformationDialogBridge.ShowDialogOk(title, message);
      return;
    }

    using (new UndoBlock(myVegas.Project, Vegas.LRZ("VegasUtilities.SlowMotion.Undo.Text")))
    {
      var slowMotionRatio = fx.OFXEffect.FindParameterByName("Slow Motion Ratio")
          as OFXDoubleParameter;

      Timecode length = null;
      if (slowMotionRatio != null)
      {
        var computation = fx.OFXEffect.FindParameterByName("Computation")
          as OFXChoiceParameter;

        // Frame-based mode means the current choice is the one at index 0; any other choice takes
        // its base length from getLengthFromEvent.
        var isOptionFramebased = computation.Value == Array.Find(
          computation.Choices,
          x => x.Index == 0);

        var ratio = 0.0;
        if (isOptionFramebased)
        {
          // need to store the existing length before we trim the event
          //  so that we set the length to the original event length
          var originalClipRange = fx.OFXEffect.FindParameterByName("Original Clip Range") as OFXDouble2DParameter;
          var originalClipStart = originalClipRange.Value.X;
          var originalClipEnd = originalClipRange.Value.Y;
          // Counts frames in the stored clip range, e.g. start 0 and end 99.6 give 1 +
          // Math.Round(99.35) - 0 = 100 frames.
          var originalFrameCount = 1 + Math.Round(originalClipEnd - 0.25) - Math.Round(originalClipStart);
          var frameRate = selectedEvent.Length.FrameRate;
          // At 25 fps, 100 frames become 100 / 25 * 1000 = 4000 ms.
          var eventDuration = new Timecode((originalFrameCount / frameRate) * 1000);

          // Double check that the slow motion ratio is not animated (keyframes)
          if (slowMotionRatio.IsAnimated)
          {
            // calcuate the number of frames to add to the end of the event
            // in order to preserve the slow motion

            double avgRatio = 0;
            double ratioAtFrame = 1;
            // avgRatio ends as the sum of per-frame ratios, not their mean, and ratioAtFrame keeps
            // the last frame's value, which divides the shortfall in framesToAdd.
            for (int i = 0; i < selectedEvent.Length.FrameCount; i++)
            {
              ratioAtFrame = slowMotionRatio.GetValueAtTime(Timecode.FromFrames(i));
              avgRatio += ratioAtFrame;
            }

            var framesToAdd = (int)Math.Floor((originalFrameCount - avgRatio) / ratioAtFrame);
            ratio = ((selectedEvent.Length.FrameCount + framesToAdd) / frameRate * 1000);

          }
          else
          {
            // E.g. 4000 ms with a ratio of 0.5 gives 8000 ms.
            ratio = eventDuration.ToMilliseconds() / slowMotionRatio.Value;
          }
        }
        else
        {
          var newLength = getLengthFromEvent(fx, selectedEvent);

          if (slowMotionRatio.IsAnimated)
          {
            // Each frame's ratio is read by moving the cursor to that frame and reading Value, so
            // the cursor is left on the event's last frame; the sum is then averaged over the
            // frame count.
            for (int i = 0; i < selectedEvent.Length.FrameCount; i++)
            {
              myVegas.Cursor = selectedEvent.Start + Timecode.FromFrames(i);
              ratio += slowMotionRatio.Value;
            }
            ratio = newLength.ToMilliseconds() / (ratio / selectedEvent.Length.FrameCount);
          }
          else
          {
            ratio = newLength.ToMilliseconds() / slowMotionRatio.Value;
          }
        }

        // ratio holds milliseconds at this point in every branch.
        length = new Timecode(ratio);
      }
      // Only the end moves; the start stays fixed.
      selectedEvent.End = selectedEvent.Start + length;
    }
  }

  /// <summary>
  /// Uses one frame per BufferPoints keyframe as the length, e.g. 50 keyframes at 25 fps give 2000
  /// ms; a null fx, a missing parameter or zero keyframes fall back to the event's current length.
  /// </summary>
  private Timecode getLengthFromEvent(Effect fx, VideoEvent selectedEvent)
  {

    if (fx != null)
    {
      var bufferPoints = fx.OFXEffect.FindParameterByName("BufferPoints");
      if (bufferPoints != null)
      {
        var nKeyframes = (bufferPoints as OFXCustomParameter).Keyframes.Count;
        if (nKeyframes > 0)
        {
          var frameRate = selectedEvent.Length.FrameRate;
          return new Timecode(nKeyframes / frameRate * 1000);
        }
      }
    }

    return selectedEvent.Length;
  }

  // precious code from SmartEdit
  private CalsaVel.Vegas.TrackEvent FindFirstSelectedEventUnderCursor()
  {
    // First prioirty is finding the first selected event under the cursor
    foreach (var track in myVegas.Project.Tracks)
    {
      // Get the sorted list of selected events in order of closest to cursor
      var query = from trackEvent in track.Events
                  where trackEvent.Selected
                      && trackEvent.IsVideo()
                  select trackEvent;
      // Orders by whichever edge, start or end, is nearer the cursor, so the chosen event need not
      // contain the cursor; the first track holding any selected video event wins.
      query = query.OrderBy(trackEvent => Math.Min(Math.Abs((trackEvent.Start - myVegas.Transport.CursorPosition).Nanos),
                                                   Math.Abs((trackEvent.End - myVegas.Transport.CursorPosition).Nanos)));

      if (query.Count() > 0)
      {
        return query.First();
      }
    }

    // Second priority is finding the first unmuted event below the cursor
    foreach (var track in myVegas.Project.Tracks)
    {
      // This fallback ignores selection and takes the first event on an unmuted video track whose
      // span includes the cursor, with both edges inclusive.
      if (!track.Mute && track.IsVideo() )
      {
        foreach (var trackEvent in track.Events)
        {
          if (trackEvent.Start <= myVegas.Transport.CursorPosition && trackEvent.End >= myVegas.Transport.CursorPosition)
          {
            return trackEvent;
          }
        }
      }
    }

    // Null here makes the constructor show the no-track dialog.
    return null;
  }
}
