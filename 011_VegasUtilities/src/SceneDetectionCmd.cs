/*
 * Runs the shot-detector video effect and turns the cut times it reports into timeline splits,
 * region markers, or numbered subclips in a new media bin. The constructor looks up the plug-in
 * once and picks the mode. Every mode then calls doAnalysis, which reads the detector's boolean
 * keyframes and, if there are none, triggers an analysis and reads them again. All changes made in
 * one run fall under a single undo block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using CalsaVel.Vegas;
using CalsaVel.Vegas.VegasUtilities;

public class SceneDetectionCmd
{
    public enum Mode
    {
        SplitOnTimeLine,
        ApplyAsMediaFXAndGenerateSubclips,
        OnlyAddRegionMarkers
    }
    private Vegas myVegas;

    private string shotDetectorId = "{Svfx:com.vegascreativesoftware:ShotDetector}";

    private string shotDetectorName = "Shot Detector";

    public SceneDetectionCmd(Vegas vegas, Mode mode = Mode.SplitOnTimeLine)
    {
        myVegas = vegas;

        // If the detector is not installed, the command logs an error and returns before any undo
        // block or edit is made.
        PlugInNode fxShotPlug = myVegas.VideoFX.FindChildByUniqueID(shotDetectorId);
        if (fxShotPlug == null)
        {
            Vegas.COM.LogEvent("Error: " + string.Format(CultureInfo.CurrentCulture, "Effect {0} not found.", shotDetectorName));
            return;
        }

        // One undo entry, named after the plug-in, covers the effect insertion, splits, regions
        // and bins of the whole run, so a single undo reverts them together.
        using (UndoBlock undo = new UndoBlock(myVegas.Project, fxShotPlug.Name))
        {
            if (mode == Mode.SplitOnTimeLine)
            {
                doSplittingOnTimeline(fxShotPlug, doSplitting: true, addingMarker: false);
                return;
            }
            if (mode == Mode.ApplyAsMediaFXAndGenerateSubclips)
            {
                // Each selected media item in the pool gets its own detector media effect and its
                // own bin of subclips.
                Media[] medias = myVegas.Project.MediaPool.GetSelectedMedia();
                foreach (Media media in medias)
                {
                    doSubclipsFromMediaFX(fxShotPlug, media);
                }

                return;
            }
            if (mode == Mode.OnlyAddRegionMarkers)
            {
                doSplittingOnTimeline(fxShotPlug, doSplitting: false, addingMarker: true);
                return;
            }

            Vegas.COM.LogEvent("Error in SceneDetectionCmd: unknown mode (" + mode.ToString() +")");
        }
    }

    /// <summary>
    /// Cut times come back as offsets into the media. Start 0 and the media length are added as
    /// outer boundaries, so each adjacent pair of sorted times marks one candidate subclip.
    /// </summary>
    private void doSubclipsFromMediaFX(PlugInNode fxShotPlug, Media media)
    {
            var myEffects = media.Effects.Where(x => x.PlugIn.UniqueID.Equals(shotDetectorId, StringComparison.CurrentCulture)).ToList();
            Effect myEffect = myEffects.FirstOrDefault(); // in case there is more, this will take the first one

            // The existing detector is reused when present, so keyframes left by an earlier
            // analysis are read without running it again.
            if (myEffect == null)
            {
                // media does not have the effect, we add it

                myEffect = media.Effects.AddEffect(fxShotPlug);
                if (myEffect == null)
                {
                    Vegas.COM.LogEvent("Error: " + string.Format(CultureInfo.CurrentCulture, "Effect {0} could not added to current event.", shotDetectorName));
                    return;
                }

            }

            List<Timecode> splitPositons = doAnalysis(myEffect);
            splitPositons.Add(new Timecode(0));
            splitPositons.Add(media.Length);
            splitPositons = splitPositons.OrderBy(i => i).ToList();

            // Sets the zero-padding width from the boundary count. For example, 12 boundaries give
            // Log10(12)=1.08, so the width is 2 and names run ".01", ".02" and so on.
            int counterLength = 1 + (int)Math.Log10(splitPositons.Count);


            //create subclips
            string bin = media.Title;
            FileInfo fInfo = new FileInfo(media.FilePath);
            // Without a media title, the bin is named after the file name with its extension
            // removed.
            if (bin == null)
            {
                bin = fInfo.Name.Replace(fInfo.Extension, "");
            }

            MediaBin mediaBin = new MediaBin(myVegas.Project, bin);
            try
            {
                myVegas.Project.MediaPool.RootMediaBin.Add(mediaBin);                    
            }
            catch (Exception ex)
            {
                Vegas.COM.LogEvent("Error: " + string.Format(CultureInfo.CurrentCulture, "Media bin {0} could not be added: {1}", bin, ex.Message));
                return;
            }

            int counter = 1;
            for (int i = 1; i < splitPositons.Count; i++)
            {
                Timecode start = splitPositons[i - 1];
                Timecode end = splitPositons[i];


                Timecode dur = end - start;

                // Pieces of one second or less are skipped. The counter only advances for kept
                // pieces, so the numbers stay contiguous.
                if (dur > Timecode.FromSeconds(1))
                {
                    string subClipName = "." + counter.ToString("D" + counterLength.ToString());

                    if (media.Title != null)
                    {
                        subClipName = media.Title + subClipName;
                    }
                    else
                    {
                        // Replacing the extension with the numbered suffix gives, for example,
                        // "clip.mp4" becoming "clip.01".
                        subClipName = fInfo.Name.Replace(fInfo.Extension, subClipName);
                    }


                    Subclip subc = new Subclip(myVegas.Project, media.FilePath, start, dur, false, subClipName);

                    mediaBin.Add(subc);

                    counter++;
                }
            }

    }

    private void doSplittingOnTimeline(PlugInNode fxShotPlug, bool doSplitting, bool addingMarker)
    {
        // Only one event is processed: the selected event nearest the cursor. A null result here
        // means either nothing is selected or the chosen event is not video.
        VideoEvent vEvent = GetSelectedEventNearestToCursor() as VideoEvent;
        if (vEvent == null)
        {
            InformationDialogBridge.ShowDialogOk(Vegas.LRZ("VegasUtilities.SmartEdit.Warning.NoTrackSelected.Title", null),
                                           Vegas.LRZ("VegasUtilities.SmartEdit.Warning.NoTrackSelected.Text", null));
            return;
        }

        var myEffects = vEvent.Effects.Where(x => x.PlugIn.UniqueID.Equals(shotDetectorId, StringComparison.CurrentCulture)).ToList();
        Effect myEffect = myEffects.FirstOrDefault(); // in case there is more, this will take the first one
        if (myEffect == null)
        {
            myEffect = new Effect(fxShotPlug);
            if (myEffect == null)
            {
                Vegas.COM.LogEvent("Error: " + string.Format(CultureInfo.CurrentCulture, "Effect {0} could not added to current event.", shotDetectorName));
                return;
            }

            // Inserting at index 0 puts the detector first in the event's effect chain.
            vEvent.Effects.Insert(0, myEffect);
        }

        // do the actual analysis, this operation will take some time to run...
        List<Timecode> splitPositons = doAnalysis(myEffect);


        // maybe adding marker
        if (addingMarker)
        {
            // The event length is added as the final boundary so the last shot also gets a region.
            // Cut times are offsets from the event start.
            splitPositons.Add(vEvent.End - vEvent.Start);
            var iTimes = splitPositons.OrderBy(i => i);

            Timecode last = new Timecode(0);
            foreach (Timecode t in iTimes)
            {
                // For example, with an event at 10s, cuts at 2s and 2.3s, and a length of 5s, this
                // makes a region at 10s lasting 2s. The 0.3s gap is skipped, but last still moves
                // to 2.3s, so the next region starts at 12.3s and lasts 2.7s.
                Timecode diff = t - last;
                if (diff.ToMilliseconds() > 500)
                {
                    Region region = new Region(vEvent.Start + last, diff); 
                    if (!myVegas.Project.Regions.Contains(region))
                    {
                        myVegas.Project.Regions.Add(region);
                    }
                }
                last = t;
            }
        }


        if (doSplitting)
        {
            // The detector is only removed when splitting. In marker-only mode it stays on the
            // event along with its keyframes.
            vEvent.Effects.Remove(myEffect);
            if (vEvent.Effects.Count == 0)
            {
                Vegas.COM.CloseVideoEffectUiIfNoFilters();
            }


            // Splitting from the latest offset backwards keeps vEvent as the left piece with the
            // same start, so the remaining, smaller offsets still fall inside it.
            var times = splitPositons.OrderByDescending(i => i);

            foreach (Timecode position in times)
            {
                if (!vEvent.IsGrouped)
                {
                    vEvent.Split(position);
                }
                else
                {
                    // The group size is read before splitting, so only the original members are
                    // split at this offset.
                    int groupSize = vEvent.Group.Count;

                    for (int i = 0; i < groupSize; i++)
                    {
                        vEvent.Group[i].Split(position);
                    }

                    // After the split, the members are moved from vEvent's group into a fresh
                    // group.
                    SplitGroup(vEvent, groupSize);
                }
            }
        }
    }

    private List<Timecode> doAnalysis(Effect fx)
    {
        // Each of the three cut-type parameters holds keyframes whose true values mark detected
        // cut times. Parameters that are not found come back null and are skipped.
        List<OFXBooleanParameter> ofxParams = new List<OFXBooleanParameter>
        {
            fx.OFXEffect.FindParameterByName("HardCuts") as OFXBooleanParameter,
            fx.OFXEffect.FindParameterByName("Fades") as OFXBooleanParameter,
            fx.OFXEffect.FindParameterByName("Dissolves") as OFXBooleanParameter
        };

        // analyze keyframes
        List<Timecode> splitPositons = new List<Timecode>();
        foreach (var param in ofxParams)
        {
            if (param != null)
            {
                foreach (var keyframe in param.Keyframes)
                {
                    if (keyframe.Value == true)
                    {
                        splitPositons.Add(keyframe.Time);
                    }
                }
            }
        }

        // Times found by more than one parameter are added once per parameter; nothing removes
        // duplicates.
        if (splitPositons.Count == 0)
        {// try to trigger analysis
            var ofxParam = fx.OFXEffect.FindParameterByName("AnalysisScript") as OFXBooleanParameter;
            if (ofxParam == null)
            {
                Vegas.COM.LogEvent("Error: Parameter 'AnalysisScript' not found.");
                // Returns an empty list, so callers produce no splits or regions, while the
                // subclip mode still yields one piece spanning the whole media.
                return splitPositons;
            }

            // Setting the flag and raising ParameterChanged asks the effect to run its analysis.
            // The parameters are then looked up again and their keyframes re-read from scratch.
            ofxParam.Value = true;
            ofxParam.ParameterChanged(true);

            ofxParams = new List<OFXBooleanParameter>
            {
                fx.OFXEffect.FindParameterByName("HardCuts") as OFXBooleanParameter,
                fx.OFXEffect.FindParameterByName("Fades") as OFXBooleanParameter,
                fx.OFXEffect.FindParameterByName("Dissolves") as OFXBooleanParameter
            };

            splitPositons = new List<Timecode>();
            foreach (var param in ofxParams)
            {
                if (param != null)
                {
                    foreach (var keyframe in param.Keyframes)
                    {
                        if (keyframe.Value == true)
                        {
                            splitPositons.Add(keyframe.Time);
                        }
                    }
                }
            }
        }


        return splitPositons;
    }

    private TrackEvent GetSelectedEventNearestToCursor()
    {
        // Tracks are scanned in order, and the result comes from the first track that has any
        // selected event. A nearer selected event on a later track is never considered.
        foreach (Track track in myVegas.Project.Tracks)
        {
            IEnumerable<TrackEvent> trackEvents = track.Events.Where(trackEvent => trackEvent.Selected);
            // Distance is the smaller of the gaps from the cursor to the event's start or end. For
            // example, with the cursor at 5s, an event spanning 6–9s scores 1s and beats one
            // spanning 0–3s, which scores 2s.
            trackEvents = trackEvents.OrderBy(trackEvent => Math.Min(Math.Abs((trackEvent.Start - myVegas.Transport.CursorPosition).Nanos),
                                                                     Math.Abs((trackEvent.End - myVegas.Transport.CursorPosition).Nanos)));

            if (trackEvents.Count() > 0)
                return trackEvents.First();
        }

        return null;
    }

    private void SplitGroup(TrackEvent trackEvent, int groupSize)
    {
        //create a new media group
        TrackEventGroup group = new TrackEventGroup(myVegas.Project);
        // The new group must be registered with the project before events are added to it.
        myVegas.Project.TrackEventGroups.Add(group);

        //select event group
        TrackEventGroup selGroup = trackEvent.Group;

        //Add events to group
        for (int i = 0; i < groupSize; i++)
        {
            // Index 0 is taken groupSize times rather than stepping through the group, so each Add
            // is expected to move that member out of selGroup.
            group.Add(selGroup[0]);
        }
    }

}
