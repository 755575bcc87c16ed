/*
 * Media generator browser: the transition browser's view and logic over the host's generator
 * pool, which also picks the generators' favorites file. A double-clicked generator preset goes on
 * the timeline through MediaGeneratorPreset, which needs no WPF.
 */
using System.Linq;
using CalsaVel.Vegas;

namespace TransitionWPFLibrary
{
    public class MediaGeneratorWPF : TransitionWPF
    {
        public MediaGeneratorWPF(Vegas vegas, DockableControl view)
            : base(vegas, view, VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGIN_GENERATOR)
        {
        }
    }

    public static class MediaGeneratorPreset
    {
        /// <summary>
        /// Puts the generator's preset on the timeline as the host's generated media: a new event at
        /// the cursor on the first selected video track, as long as the media, in one undo step.
        /// With no selected video track nothing is added and null comes back.
        /// </summary>
        public static VideoEvent AddAtCursor(Vegas vegas, PlugInNode generator, string presetName)
        {
            Project project = vegas.Project;
            if (generator == null || !(project.Tracks.FirstOrDefault(t => t.IsVideo() && t.Selected) is VideoTrack track))
                return null;

            using (new UndoBlock(project, generator.Name + ": " + presetName))
            {
                Media media = new Media(generator, presetName);
                VideoEvent videoEvent = track.AddVideoEvent(vegas.Transport.CursorPosition, media.Length);
                videoEvent.AddTake(media.GetVideoStreamByIndex(0));
                return videoEvent;
            }
        }
    }
}
