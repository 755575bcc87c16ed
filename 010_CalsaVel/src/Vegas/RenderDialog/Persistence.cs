/*
 * The settings of the four render dialogs and the shared favourites, held for the session. Load and
 * Save raise LoadTriggered / SaveTriggered; the module hooks PersistenceLoadSave to them, which
 * reads and writes the settings files.
 */
using System;
using System.Collections.Generic;

namespace CalsaVel.Vegas.RenderDialog
{
    public static class Persistence
    {
        public static RenderDialogSettings Settings { get; set; } = DefaultSettings.CreateForDefault();
        public static RenderDialogSettings NewTrackSettings { get; set; } = DefaultSettings.CreateForTrack();
        public static RenderDialogSettings NewTakeSettings { get; set; } = DefaultSettings.CreateForTake();
        public static RenderDialogSettings PrerenderSettings { get; set; } = DefaultSettings.CreateForPrerender();
        public static List<string> Favorites { get; set; } = new List<string>();

        public static event Action LoadTriggered;
        public static event Action SaveTriggered;

        public static void Load() => LoadTriggered?.Invoke();
        public static void Save() => SaveTriggered?.Invoke();
    }
}
