/*
 * Copies mask shapes from an effect on the selected timeline event into a newly added
 * Bezier-masking effect on that same event. The first constructor takes the first matching source
 * effect and sets the source kind from its id. It reads the named parameter as a custom or string
 * parameter and sends it to a keyframed or a one-value copy, depending on whether the parameter is
 * animated. The second constructor reads four 2D corner parameters and passes them to
 * CopyMotionTracks.CopyToBzMasking with a homography model. Destination parameters are addressed
 * by a base name plus a slot suffix from 0 to 4.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalsaVel.Vegas;

namespace MotionTrackWindow
{
  internal class CopyShapeToBzMask
  {
    private Vegas                 myVegas;
    private VideoEvent            myEvent;
    /// <summary>
    /// The first constructor looks up one parameter and casts it two ways; the branch below tries
    /// this custom cast first and uses the string cast only when this one is null.
    /// </summary>
    private OFXCustomParameter    myCurveSource;
    private OFXStringParameter    myCurveString;

    /// <summary>
    /// Set only by the first constructor: false when no event or effect is found, or when the copy
    /// routine returns -1.
    /// </summary>
    internal bool success = false;

    /// <summary>
    /// The source kind picks the copy path; undefined makes copyShapeGlobal return -1 before it
    /// adds any effect, and makes copyShapeKeyframe return -1 after it has added one.
    /// </summary>
    internal enum Source
    {
      FromSmartMask,
      FromMocha,
      undefined,
    }

    /// <summary>
    /// When selectBzFx is true and the source is the smart-mask effect, the source effect is
    /// bypassed after the copy; the bypass is skipped for other sources.
    /// </summary>
    internal CopyShapeToBzMask(Vegas vegas, string sourceFx, string sourceParam, bool selectBzFx = true)
    {
      myVegas   = vegas;
      myEvent   = (VideoEvent) Utilities.GetSelectedEventNearestToCursor(vegas);
      if (myEvent == null)
      {
        Vegas.COM.LogEvent("No valid timeline event.");
        success = false;
        return;
      }
      // The comparison is CurrentCulture equality on the plug-in's unique id, and the first match
      // in the event's effect order is the one used.
      List<Effect> matchingEffects = myEvent.Effects.Where(x => x.PlugIn.UniqueID.Equals(sourceFx, StringComparison.CurrentCulture)).ToList();
      if (matchingEffects.Count < 1)
      {
        Vegas.COM.LogEvent("No valid FX on event.");
        success = false;
        return;
      }

      Effect      sourceFxObj   = matchingEffects[0];
      Source      fromWhichFx   = Source.undefined;
      long        maskCnt = 0;

      // Any id that is neither the smart-mask id nor accepted by IsMocha leaves the kind
      // undefined.
      if (sourceFx == Utilities.smartMaskFxId)
      {
        fromWhichFx = Source.FromSmartMask;
      }
      else if (Utilities.IsMocha(sourceFx))
      {
        fromWhichFx = Source.FromMocha;
      }

      myCurveSource = sourceFxObj.OFXEffect.FindParameterByName(sourceParam) as OFXCustomParameter;
      myCurveString = sourceFxObj.OFXEffect.FindParameterByName(sourceParam) as OFXStringParameter;
      if (myCurveSource != null)
      {
        if (myCurveSource.IsAnimated)
        {
          maskCnt = copyShapeKeyframe(fromWhichFx, myCurveSource, null);
        }
        else
        {
          maskCnt = copyShapeGlobal(fromWhichFx, myCurveSource, null);
        }
      }
      else if (myCurveString != null)
      {
        if (myCurveString.IsAnimated)
        {
          maskCnt = copyShapeKeyframe(fromWhichFx, null, myCurveString);
        }
        else
        {
          maskCnt = copyShapeGlobal(fromWhichFx, null, myCurveString);
        }
      }

      // Both copy routines return the new effect's Index or -1, so an index of 0 still counts as
      // success. If the parameter is neither custom nor string, maskCnt stays 0 and success
      // becomes true.
      success     = maskCnt == -1 ? false : true;
      
      if (selectBzFx)
      {
        try
        {
          if (sourceFx == Utilities.smartMaskFxId)
          {
            // The bypass gets its own undo block, separate from the one that added the mask
            // effect.
            using (UndoBlock ub = new UndoBlock(myVegas.Project, "Bypass Mask"))
            {
              sourceFxObj.Bypass = true;
            }
          }
        }
        catch (Exception ex)
        {
          Vegas.COM.LogEvent("Warning: FX selection failed: " + ex.Message);
        }
      }
    }

    /// <summary>
    /// The event is held in a local, so the fields and success are not set here. cornerParams must
    /// have at least four entries, and any name that is not found yields a null corner that is
    /// passed on as it is.
    /// </summary>
    internal CopyShapeToBzMask(Vegas vegas, string sourceFx, string[] cornerParams, bool selectBzFx = true)
    {
      VideoEvent myEvent = (VideoEvent)Utilities.GetSelectedEventNearestToCursor(vegas);
      if (myEvent == null)
      {
        Vegas.COM.LogEvent("No valid timeline event.");
        return;
      }
      List<Effect> matchingEffects = myEvent.Effects.Where(x => x.PlugIn.UniqueID.Equals(sourceFx, StringComparison.CurrentCulture)).ToList();
      if (matchingEffects.Count < 1)
      {
        Vegas.COM.LogEvent("No valid FX on event.");
        return;
      }

      Effect srcFx = matchingEffects[0];
      OFXEffect srcFxOfx = srcFx.OFXEffect;
      OFXDouble2DParameter[] corners = new OFXDouble2DParameter[4];
      for (int i = 0; i < 4; i++)
      {
        corners[i] = srcFxOfx.FindParameterByName(cornerParams[i]) as OFXDouble2DParameter;
      }

      using (UndoBlock ub = new UndoBlock(vegas.Project, "AddMask"))
      {
        PlugInNode node     = vegas.VideoFX.FindChildByUniqueID(Utilities.bzMaskingFxId);
        Effect destFx       = myEvent.Effects.AddEffect(node);
        // The frame size comes from the project video width and height, not from the event's
        // media.
        var size            = new OFXInteger2D { X = vegas.Project.Video.Width, Y = vegas.Project.Video.Height };
        
        // Corners are written into mask slot 0 of the new effect, with the event start passed as
        // both time arguments.
        int maskNumber      = 0;
        CopyMotionTracks.CopyToBzMasking(corners, GtModelAlgorithm.Homography, myEvent.Start, 
          size, sourceFx, destFx, maskNumber, myEvent.Start, true, true);
      }
    }

    /// <summary>
    /// Writes one mask slot, and maskNo becomes the name suffix, so 3 gives "Enable_3". With time
    /// null the values are set as static values; otherwise they are keyed at that time.
    /// AutoFitBezierCurve replaces the anchors and returns width, height and the shift used as
    /// Location. An empty anchor array writes an empty shape.
    /// </summary>
    private void copyToBzMask(Effect bzMaskFx, int maskNo, Utilities.AnchorData[] anchors, Timecode time = null)
    {
      string extn         = maskNo.ToString();
      OFXBooleanParameter paramEnable             = bzMaskFx.OFXEffect.FindParameterByName("Enable_" + extn) as OFXBooleanParameter;
      OFXBooleanParameter paramCurveAnimation     = bzMaskFx.OFXEffect.FindParameterByName("CurveAnimation_" + extn) as OFXBooleanParameter;
      OFXChoiceParameter  paramModeTrk            = bzMaskFx.OFXEffect.FindParameterByName("ModeTrk_" + extn) as OFXChoiceParameter;
      OFXChoiceParameter  paramType               = bzMaskFx.OFXEffect.FindParameterByName("Type_" + extn) as OFXChoiceParameter;
      OFXCustomParameter  paramAnchorList         = bzMaskFx.OFXEffect.FindParameterByName("AnchorList_" + extn) as OFXCustomParameter;
      OFXDoubleParameter  paramWidth              = bzMaskFx.OFXEffect.FindParameterByName("Width_" + extn) as OFXDoubleParameter;
      OFXDoubleParameter  paramHeight             = bzMaskFx.OFXEffect.FindParameterByName("Height_" + extn) as OFXDoubleParameter;
      OFXDouble2DParameter paramLocation          = bzMaskFx.OFXEffect.FindParameterByName("Location_" + extn) as OFXDouble2DParameter;
      OFXDouble2DParameter paramAnchorScale       = bzMaskFx.OFXEffect.FindParameterByName("AnchorScale_" + extn) as OFXDouble2DParameter;
      double width; double height; OFXDouble2D shift = new OFXDouble2D();
      anchors = Utilities.AutoFitBezierCurve(anchors, out width, out height, out shift.X, out shift.Y);
      if (time == null)
      {
        paramAnchorList.Value   = Utilities.EncodeAnchorData4BzmaskingPlugin(anchors);
        paramWidth.Value        = width;
        paramHeight.Value       = height;
        paramAnchorScale.Value  = new OFXDouble2D() { X = width, Y = height };
        paramLocation.Value     = shift;
      }
      else
      {
        paramAnchorList.SetValueAtTime(time, Utilities.EncodeAnchorData4BzmaskingPlugin(anchors), (OFXInterpolationType)6);
        paramWidth.SetValueAtTime(time, width);
        paramHeight.SetValueAtTime(time, height);
        paramAnchorScale.SetValueAtTime(time, new OFXDouble2D() { X = width, Y = height });
        paramLocation.SetValueAtTime(time, shift);
      }

      // These four values are set statically even when the shape is keyed, and CurveAnimation is
      // true only when a time was given.
      paramEnable.Value               = true;
      paramModeTrk.Value              = Array.Find(paramModeTrk.Choices, x => x.Index == (int)Utilities.BzMaskTrackMode.Master);
      paramType.Value                 = Array.Find(paramType.Choices, x => x.Index == (int)Utilities.BzMaskType.BezierFree);          // mask type
      paramCurveAnimation.Value       = (time != null) ? true : false;
    }

    /// <summary>
    /// Adds one Bezier-masking effect and keys shapes at each source keyframe's time. On the
    /// FromMocha path each keyframe's string is decoded with the project frame size. Each source
    /// mask index is given a slot in the order it is first seen: indices 2.0 and 7.0 in the first
    /// keyframe get slots 0 and 1, and a new index 5.0 later gets slot 2. The FromMocha path reads
    /// only curveString, and the FromSmartMask path reads only curveSource.
    /// </summary>
    private long copyShapeKeyframe(Source sourceEffect, OFXCustomParameter curveSource, OFXStringParameter curveString)
    {
      Effect bzMaskFx = null;
      using (UndoBlock ub = new UndoBlock(myVegas.Project, "AddMask"))
      {
        PlugInNode node = myVegas.VideoFX.FindChildByUniqueID(Utilities.bzMaskingFxId);
        bzMaskFx = myEvent.Effects.AddEffect(node);


        if (sourceEffect == Source.FromMocha)
        {
          Dictionary<float, int>  maskMap    = new Dictionary<float, int>();
          // Starts at -1 so the first new index gets slot 0.
          int                     maskCnt     = -1;
          foreach (OFXStringKeyframe kf in curveString.Keyframes)
          {
            List<Utilities.MochaMask> maskList = Utilities.DecodeJson4BzmaskingPlugin(kf.Value, myVegas.Project.Video.Width, myVegas.Project.Video.Height);
            foreach (Utilities.MochaMask mm in maskList)
            {
              if (!maskMap.ContainsKey(mm.index))
              {
                maskCnt++;
                maskMap.Add(mm.index, maskCnt);

                // Only when a source index is first seen: an empty keyframe one frame before its
                // first key keeps it hidden before it appears. At frame 0 no earlier frame exists,
                // and a slot past 4 does not exist, so these are skipped.
                if (kf.Time.FrameCount > 0 && maskCnt <= 4)
                {
                  copyToBzMask(bzMaskFx, maskCnt, new Utilities.AnchorData[] { }, Timecode.FromFrames(kf.Time.FrameCount - 1));
                }
              }

              // The slot comes from the map, not from the shape's position in this keyframe's
              // list, so a mask keeps its slot across keyframes even when the order or count
              // changes.
              int maskNo = maskMap[mm.index];
              // Slots run only from 0 to 4. A mask mapped to slot 5 or higher is skipped, and the
              // rest of this keyframe's list still goes to its slots.
              if (maskNo > 4) continue;

              // After the shape is keyed at its own frame, an empty anchor list is keyed one frame
              // later. A key at frame 10 therefore shows the shape at 10 and an empty mask at 11,
              // unless a later keyframe at frame 11 sets that time again.
              copyToBzMask(bzMaskFx, maskNo, mm.anchors, kf.Time);
              OFXCustomParameter paramAnchorList = bzMaskFx.OFXEffect.FindParameterByName("AnchorList_" + maskNo.ToString()) as OFXCustomParameter;
              if (paramAnchorList != null) paramAnchorList.SetValueAtTime(Timecode.FromFrames(kf.Time.FrameCount + 1), Utilities.EncodeAnchorData4BzmaskingPlugin(new Utilities.AnchorData[] { }), OFXInterpolationType.Unknown);
            }
          }          
        }
        else if (sourceEffect == Source.FromSmartMask)
        {
          // These arrays cache each slot's parameter lookups across keyframes, so enable, curve
          // animation, mode and type are set only once, by the first keyframe that reaches that
          // slot.
          OFXBooleanParameter[]   paramEnable           = new OFXBooleanParameter[5];
          OFXBooleanParameter[]   paramCurveAnimation   = new OFXBooleanParameter[5];
          OFXCustomParameter[]    paramAnchorList       = new OFXCustomParameter[5];
          OFXChoiceParameter[]    paramModeTrk          = new OFXChoiceParameter[5];
          OFXChoiceParameter[]    paramType             = new OFXChoiceParameter[5];
          OFXDoubleParameter[]    paramWidth            = new OFXDoubleParameter[5];
          OFXDoubleParameter[]    paramHeight           = new OFXDoubleParameter[5];
          OFXDouble2DParameter[]  paramLocation         = new OFXDouble2DParameter[5];
          OFXDouble2DParameter[]  paramAnchorScale      = new OFXDouble2DParameter[5];

          // maskCnt restarts at 0 for each keyframe, so the nth shape in a keyframe, counted
          // across all nested mask lists, always goes to slot n.
          foreach (OFXCustomKeyframe kf in curveSource.Keyframes)
          {
            var maskList = Utilities.DecodeAnchorData(kf.Value);
            int maskCnt  = 0;
            foreach (var mask in maskList)
            {
              foreach (var anchors in mask)
              {
                // The break leaves only the inner loop, but every later inner loop breaks on its
                // first item, so at most five shapes per keyframe are written.
                if (maskCnt == 5) break;

                // copy to BZ plugin
                if (paramEnable[maskCnt] == null)
                {
                  paramEnable[maskCnt]              = bzMaskFx.OFXEffect.FindParameterByName("Enable_" + maskCnt.ToString()) as OFXBooleanParameter;
                  paramEnable[maskCnt].Value        = true;
                }
                if (paramCurveAnimation[maskCnt] == null)
                {
                  paramCurveAnimation[maskCnt]       = bzMaskFx.OFXEffect.FindParameterByName("CurveAnimation_" + maskCnt.ToString()) as OFXBooleanParameter;
                  // Curve animation is turned on only when the source has more than one keyframe;
                  // with one keyframe the keyed values still exist, but the flag is false.
                  paramCurveAnimation[maskCnt].Value = (curveSource.Keyframes.Count > 1) ? true : false;
                }
                if (paramAnchorList[maskCnt] == null)
                {
                  paramAnchorList[maskCnt]          = bzMaskFx.OFXEffect.FindParameterByName("AnchorList_" + maskCnt.ToString()) as OFXCustomParameter;
                }
                if (paramModeTrk[maskCnt] == null)
                {
                  paramModeTrk[maskCnt]             = bzMaskFx.OFXEffect.FindParameterByName("ModeTrk_" + maskCnt.ToString()) as OFXChoiceParameter;
                  paramModeTrk[maskCnt].Value       = Array.Find(paramModeTrk[maskCnt].Choices, x => x.Index == (int)Utilities.BzMaskTrackMode.Master);
                }
                if (paramType[maskCnt] == null)
                {
                  paramType[maskCnt]                = bzMaskFx.OFXEffect.FindParameterByName("Type_" + maskCnt.ToString()) as OFXChoiceParameter;
                  paramType[maskCnt].Value          = Array.Find(paramType[maskCnt].Choices, x => x.Index == (int)Utilities.BzMaskType.BezierFree);          // mask type
                }
                if (paramWidth[maskCnt] == null)
                {
                  paramWidth[maskCnt]               = bzMaskFx.OFXEffect.FindParameterByName("Width_" + maskCnt.ToString()) as OFXDoubleParameter;
                }
                if (paramHeight[maskCnt] == null)
                {
                  paramHeight[maskCnt]              = bzMaskFx.OFXEffect.FindParameterByName("Height_" + maskCnt.ToString()) as OFXDoubleParameter;
                }
                if (paramLocation[maskCnt] == null)
                {
                  paramLocation[maskCnt]            = bzMaskFx.OFXEffect.FindParameterByName("Location_" + maskCnt.ToString()) as OFXDouble2DParameter;
                }
                if (paramAnchorScale[maskCnt] == null)
                {
                  paramAnchorScale[maskCnt]         = bzMaskFx.OFXEffect.FindParameterByName("AnchorScale_" + maskCnt.ToString()) as OFXDouble2DParameter;
                }

                double width; double height; OFXDouble2D shift = new OFXDouble2D();
                // Each keyframe's shape is fitted separately, so width, height and location are
                // keyed per frame along with the anchor list.
                Utilities.AnchorData[] fixedAnchors = Utilities.AutoFitBezierCurve(anchors.ToArray(), out width, out height, out shift.X, out shift.Y);
                paramAnchorList[maskCnt].SetValueAtTime(kf.Time, Utilities.EncodeAnchorData4BzmaskingPlugin(fixedAnchors));
                paramWidth[maskCnt].SetValueAtTime(kf.Time, width);
                paramHeight[maskCnt].SetValueAtTime(kf.Time, height);
                paramAnchorScale[maskCnt].SetValueAtTime(kf.Time, new OFXDouble2D() { X = width, Y = height });
                paramLocation[maskCnt].SetValueAtTime(kf.Time, shift);

                maskCnt++;
              }
            }
          }
        }
        else
        {
          return -1;
        }
      }

      // bzMaskFx is assigned inside the undo block, so -1 here means only that AddEffect returned
      // null.
      return (bzMaskFx == null) ? -1 : bzMaskFx.Index;
    }

    /// <summary>
    /// Copies the source's current static value into a new Bezier-masking effect as static slot
    /// values, with no keyframes. Shapes from all nested mask lists are flattened in order into
    /// slots 0 to 4, and any shape past the fifth is dropped.
    /// </summary>
    private long copyShapeGlobal(Source sourceEffect, OFXCustomParameter curveSource, OFXStringParameter curveString)
    {
      // Only the smart-mask source is handled here; for any other kind this returns -1 before an
      // effect is added.
      if (sourceEffect != Source.FromSmartMask) return -1;

      // The value is decoded before the undo block, so a decode failure stops the copy before the
      // new effect is added.
      var maskList  = Utilities.DecodeAnchorData(curveSource.Value);
      Effect bzMaskFx = null;
      using (UndoBlock ub = new UndoBlock(myVegas.Project, "AddMask"))
      {
        PlugInNode node = myVegas.VideoFX.FindChildByUniqueID(Utilities.bzMaskingFxId);
        bzMaskFx = myEvent.Effects.AddEffect(node);
        int maskCnt = 0;
        foreach (var mask in maskList)
        {
          foreach (var anchors in mask)
          {
            // As in the keyed path, the break ends only this inner loop, and every later inner
            // loop breaks on its first item, which caps the total at five slots.
            if (maskCnt == 5) break;

            OFXBooleanParameter paramEnable             = bzMaskFx.OFXEffect.FindParameterByName("Enable_" + maskCnt.ToString()) as OFXBooleanParameter;
            OFXCustomParameter  paramAnchorList         = bzMaskFx.OFXEffect.FindParameterByName("AnchorList_" + maskCnt.ToString()) as OFXCustomParameter;
            OFXChoiceParameter  paramModeTrk            = bzMaskFx.OFXEffect.FindParameterByName("ModeTrk_" + maskCnt.ToString()) as OFXChoiceParameter;
            OFXChoiceParameter  paramType               = bzMaskFx.OFXEffect.FindParameterByName("Type_" + maskCnt.ToString()) as OFXChoiceParameter;
            OFXDoubleParameter  paramWidth              = bzMaskFx.OFXEffect.FindParameterByName("Width_" + maskCnt.ToString()) as OFXDoubleParameter;
            OFXDoubleParameter  paramHeight             = bzMaskFx.OFXEffect.FindParameterByName("Height_" + maskCnt.ToString()) as OFXDoubleParameter;
            OFXDouble2DParameter paramLocation          = bzMaskFx.OFXEffect.FindParameterByName("Location_" + maskCnt.ToString()) as OFXDouble2DParameter;
            OFXDouble2DParameter paramAnchorScale       = bzMaskFx.OFXEffect.FindParameterByName("AnchorScale_" + maskCnt.ToString()) as OFXDouble2DParameter;
            OFXBooleanParameter paramCurveAnimation     = bzMaskFx.OFXEffect.FindParameterByName("CurveAnimation_" + maskCnt.ToString()) as OFXBooleanParameter;
            OFXBooleanParameter paramEditMode           = bzMaskFx.OFXEffect.FindParameterByName("EditMode_" + maskCnt.ToString()) as OFXBooleanParameter;
            OFXChoiceParameter  paramEditTool           = bzMaskFx.OFXEffect.FindParameterByName("EditTool_" + maskCnt.ToString()) as OFXChoiceParameter;
            double width; double height; OFXDouble2D shift = new OFXDouble2D();
            // The fit moves the anchors and reports the shift, which becomes the slot's Location,
            // while width and height go to both the size and AnchorScale parameters.
            Utilities.AnchorData[] fixedAnchors = Utilities.AutoFitBezierCurve(anchors.ToArray(), out width, out height, out shift.X, out shift.Y);

            paramAnchorList.Value             = Utilities.EncodeAnchorData4BzmaskingPlugin(fixedAnchors);
            paramModeTrk.Value                = Array.Find(paramModeTrk.Choices, x => x.Index == (int)Utilities.BzMaskTrackMode.Master);
            paramType.Value                   = Array.Find(paramType.Choices, x => x.Index == (int)Utilities.BzMaskType.BezierFree);          // mask type
            paramEnable.Value                 = true;
            paramWidth.Value                  = width;
            paramHeight.Value                 = height;
            paramAnchorScale.Value            = new OFXDouble2D() { X = width, Y = height };
            paramLocation.Value               = shift;
            maskCnt++;
          }
        }
      }
      
      return (bzMaskFx == null) ? -1 : bzMaskFx.Index;
    }
  }
}
