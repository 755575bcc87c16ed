/*
 * For every selected video event on every track, finds the first effect whose plug-in ID matches
 * the given ID wrapped as "{Svfx:...}" and makes it apply before pan/crop. Each change gets its
 * own undo entry, named after the plug-in. Audio events and events without that effect are left
 * untouched.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;

using CalsaVel.Vegas;


public class MoveFxCmd
{
    private Vegas myVegas;

    public MoveFxCmd(Vegas vegas, string fxUniqueId = "")
    {
        myVegas = vegas;

        // Matching below is an exact string comparison against this wrapped form, so the caller
        // passes the bare ID.
        string fxId = "{Svfx:" + fxUniqueId + "}";

        foreach (Track track in myVegas.Project.Tracks)
        {
            foreach (TrackEvent currentEvent in track.Events)
            {
                if (currentEvent.Selected)
                {
                    VideoEvent vEvent = currentEvent as VideoEvent;
                    if (vEvent == null)
                    {
                        continue;
                    }

                    var myEffects = vEvent.Effects.Where(x => x.PlugIn.UniqueID.Equals(fxId, StringComparison.CurrentCulture)).ToList();
                    Effect myEffect = myEffects.FirstOrDefault(); // in case there is more, this will take the first one

                    
                    if (myEffect != null)
                    {
                        using (UndoBlock undo = new UndoBlock(myVegas.Project, myEffect.PlugIn.Name))
                        {
                            myEffect.ApplyBeforePanCrop = true;
                        }
                    }
                }
            }
        }



    }
}
