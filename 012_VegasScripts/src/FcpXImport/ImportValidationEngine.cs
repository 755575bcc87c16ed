/*
 * Checks an already imported project and records what it finds in a diagnostics report instead of
 * throwing. Validate runs the track check first and the media check second; both only read the
 * project. The track check warns when the project has no tracks and otherwise reports how many
 * tracks hold no events. The media check counts clips whose media is gone and emits a single
 * warning with a re-link hint.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using CalsaVel.Vegas;
using VegasScripts.FcpX;
using VegasScripts.Import.FcpX;

namespace VegasScripts.FcpXImport
{
    public sealed class ImportValidationEngine
    {
        private readonly Project _project;
        private readonly ImportDiagnosticsReport _diag;

        public ImportValidationEngine(Project project, ImportDiagnosticsReport diag)
        {
            _project = project ?? throw new ArgumentNullException("project");
            _diag = diag ?? throw new ArgumentNullException("diag");
        }

        public void Validate()
        {
            ValidateTracks();
            ValidateMedia();
        }

        private void ValidateTracks()
        {
            // With no tracks at all, the warning is the only finding and the empty-track count is
            // skipped.
            if (_project.Tracks.Count == 0)
            {
                _diag.Warning("Timeline", "No tracks were created during import.");
                return;
            }
            int emptyTracks = 0;
            foreach (Track track in _project.Tracks)
            {
                if (track.Events.Count == 0)
                    emptyTracks++;
            }
            if (emptyTracks > 0)
                _diag.Info("Timeline", emptyTracks + " empty track(s) were created.");
        }

        private void ValidateMedia()
        {
            int missing = 0;
            foreach (Track track in _project.Tracks)
            {
                foreach (TrackEvent evt in track.Events)
                {
                    // Events without an active take are neither checked nor counted.
                    if (evt.ActiveTake == null) continue;
                    Media media = evt.ActiveTake.Media;
                    // A clip counts as missing when its take has no media, or when its file path
                    // is rooted but absent on disk. A relative path is never checked against the
                    // file system.
                    if (media == null || (Path.IsPathRooted(media.FilePath) && !File.Exists(media.FilePath)))
                        missing++;
                }
            }

            if (missing > 0)
                _diag.Warning("Media", missing + " clip(s) reference missing or offline media files.", "Use VEGAS Media Manager to re-link media before editing.");
        }
    }
}
