/*
 * Runs pre-export checks on a VEGAS project and records its findings on a shared
 * ExportDiagnosticsReport. Validate calls five passes in a fixed order: project frame rate, audio
 * sample rate, timecode format, each track with its events, and then unique media files. Each pass
 * only adds entries, so none stops the others. The compatibility mode changes the severity for
 * soloed tracks and the wording for generated media and grouped events. The result is whether the
 * report holds no errors after the passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VegasScripts.FcpX;
using CalsaVel.Vegas;

namespace VegasScripts
{
    /// <summary>
    /// Pre-export diagnostic passes. Walks tracks/events and records diagnostics
    /// for constraints that will affect the exported file. Errors block export;
    /// warnings and lossy-conversion info messages do not.
    /// </summary>
    public sealed class ValidationEngine
    {
        private readonly FcpxmlVersionProfile _version;
        private readonly ExportDiagnosticsReport _diag;
        private readonly FcpXmlCompatibilityMode _mode;

        /// <summary>
        /// Mode defaults to Balanced. Only VegasMode and ResolveSafe are tested for, so any other
        /// mode takes the default branches.
        /// </summary>
        public ValidationEngine(FcpxmlVersionProfile version, ExportDiagnosticsReport diag,
            FcpXmlCompatibilityMode mode = FcpXmlCompatibilityMode.Balanced)
        {
            if (version == null) throw new ArgumentNullException("version");
            if (diag == null) throw new ArgumentNullException("diag");
            _version = version;
            _diag = diag;
            _mode = mode;
        }

        public bool Validate(Project project)
        {
            CheckFrameRate(project);
            CheckAudioRate(project);
            CheckTimecodeFormat(project);
            CheckTracks(project);
            CheckMedia(project);
            // HasErrors is read from the shared report, so errors recorded there before this call
            // also make the result false.
            return !_diag.HasErrors;
        }

        private void CheckFrameRate(Project project)
        {
            // A null frame duration means the rate has no FCPXML mapping. This is the only check
            // in this class that records an error and so can block export.
            string fd = FcpXCommon.GetFrameDuration(project.Video.FrameRate, project.Video.FieldOrder);
            if (fd == null)
            {
                _diag.Error("FrameRate",
                    "Project frame rate " + project.Video.FrameRate + " has no FCPXML mapping.",
                    "Change the project frame rate to a supported value before exporting.");
            }
        }

        private void CheckAudioRate(Project project)
        {
            // The comparison is strict: 32000 Hz passes, while 22050 Hz gets a warning, not an
            // error.
            if (project.Audio.SampleRate < 32000)
            {
                _diag.Warning("AudioRate",
                    "Project audio sample rate " + project.Audio.SampleRate + " Hz is below the "
                    + "FCPXML minimum of 32000 Hz. FCP X will reject the file; "
                    + "Resolve will resample.",
                    "Change the project audio sample rate in Project Properties before exporting to FCP X.");
            }
        }

        private void CheckTimecodeFormat(Project project)
        {
            // Exactly one info entry is always added. Only SmpteDrop is treated as drop-frame;
            // every other ruler format is reported as NDF.
            if (project.Ruler.Format == RulerFormat.SmpteDrop)
            {
                _diag.Info("Timecode",
                    "Project uses drop-frame timecode (DF). Resolve will receive tcFormat=\"DF\".");
            }
            else
            {
                _diag.Info("Timecode",
                    "Project uses non-drop-frame timecode (NDF). Resolve will receive tcFormat=\"NDF\".");
            }
        }

        private void CheckTracks(Project project)
        {
            // A track can add to both counters. The warning fires only when no track reported
            // video or audio, which includes a project with no tracks at all.
            int videoTracks = 0, audioTracks = 0;
            foreach (Track track in project.Tracks)
            {
                if (track.IsVideo()) videoTracks++;
                if (track.IsAudio()) audioTracks++;
                CheckTrack(track);
            }
            if (videoTracks == 0 && audioTracks == 0)
                _diag.Warning("Timeline", "The project contains no tracks.");
        }

        private void CheckTrack(Track track)
        {
            // In VegasMode the solo state is reported as info; in every other mode it becomes a
            // warning with advice.
            if (track.Solo)
            {
                if (_mode == FcpXmlCompatibilityMode.VegasMode)
                {
                    _diag.Info("Track",
                        "Track " + track.DisplayIndex + " (" + track.Name + ") is soloed. "
                        + "Solo state is preserved in VegasMode metadata and will be restored on import.");
                }
                else
                {
                    _diag.Warning("Track",
                        "Track " + track.DisplayIndex + " (" + track.Name + ") is soloed. "
                        + "Solo state has no FCPXML equivalent and will be lost.",
                        "Unsolo before exporting if you want all tracks active in the target host.");
                }
            }

            // Envelope notes depend on track type: a composite envelope is noted only on video
            // tracks and a volume envelope only on audio tracks.
            if (track.Envelopes.FindByType(EnvelopeType.Composite) != null && track.IsVideo())
            {
                _diag.Info("Track",
                    "Video track " + track.DisplayIndex + " has a composite envelope; "
                    + "exported as <adjust-blend> keyframes.");
            }
            if (track.Envelopes.FindByType(EnvelopeType.Volume) != null && track.IsAudio())
            {
                _diag.Info("Track",
                    "Audio track " + track.DisplayIndex + " has a volume envelope; "
                    + "exported as <adjust-volume> keyframes.");
            }

            foreach (TrackEvent ev in track.Events)
                CheckTrackEvent(ev);
        }

        private void CheckTrackEvent(TrackEvent trackEvent)
        {
            // An event without an active take gets one warning and no further checks, since every
            // later check reads the take's media.
            if (trackEvent.ActiveTake == null)
            {
                _diag.Warning("Clip",
                    "Event at " + trackEvent.Start + " on track " + trackEvent.Track.DisplayIndex
                    + " has no active take and will be skipped.");
                return;
            }

            Media media = trackEvent.ActiveTake.Media;
            // Generated media ends the event's checks after a dropped-feature note. The
            // placeholder wording depends on whether the mode is ResolveSafe.
            if (VegasCommon.IsMediaGenerated(media))
            {
                string generatedTreatment = _mode == FcpXmlCompatibilityMode.ResolveSafe
                    ? "a standard offline media placeholder so the timeline event is retained"
                    : "a timing-preserving gap placeholder";
                _diag.DroppedFeature("Clip",
                    "Event at " + trackEvent.Start + " on track " + trackEvent.Track.DisplayIndex
                    + " uses a generated media source and will be exported as " + generatedTreatment + ".",
                    "Render the generator to a file first for visible picture in Resolve.");
                return;
            }

            if (trackEvent.Takes.Count > 1)
            {
                _diag.Warning("Clip",
                    "Event at " + trackEvent.Start + " on track " + trackEvent.Track.DisplayIndex
                    + " has multiple takes; only the active take will be exported.");
            }

            if (VegasCommon.IsEventLooped(trackEvent))
            {
                _diag.LossyConversion("Clip",
                    "Event at " + trackEvent.Start + " on track " + trackEvent.Track.DisplayIndex
                    + " is looped or extends past the source end. Resolve may not reproduce the loop.");
            }

            // A null group or an empty group is treated as ungrouped.
            if (trackEvent.Group != null && trackEvent.Group.Count > 0)
            {
                _diag.Info("Clip",
                    "Event at " + trackEvent.Start + " on track " + trackEvent.Track.DisplayIndex
                    + (_mode == FcpXmlCompatibilityMode.VegasMode
                        ? " is in a group. Exact membership will be stored in VEGAS private metadata."
                        : " is in a group. Only a one-video/same-source-audio association has a standard FCPXML clip representation; arbitrary membership is not exported."));
            }

            // The cast is reached only when IsAudio is true, because && short-circuits.
            if (trackEvent.IsAudio() && ((AudioEvent)trackEvent).Normalize)
            {
                _diag.DroppedFeature("Clip",
                    "Event at " + trackEvent.Start + " on track " + trackEvent.Track.DisplayIndex
                    + " has audio normalization enabled. Normalization values will not be exported.");
            }

            // This note is added once per audio event, not once per project, so a project with
            // many audio events repeats it.
            if (!_version.HasAudioRoleSource && trackEvent.IsAudio())
            {
                _diag.Info("AudioRole",
                    "Target version " + _version.Version + " does not support <audio-role-source>. "
                    + "Audio roles will be omitted.");
            }
        }

        private void CheckMedia(Project project)
        {
            // Paths are deduplicated case-insensitively, so each file is checked once however many
            // events use it.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Track track in project.Tracks)
            {
                foreach (TrackEvent ev in track.Events)
                {
                    if (ev.ActiveTake == null) continue;
                    Media media = ev.ActiveTake.Media;
                    // Subclips resolve to their parent media first, so a subclip and its parent
                    // share one path entry.
                    if (media.IsSubclip())
                        media = ((Subclip)media).ParentMedia;
                    if (VegasCommon.IsMediaGenerated(media)) continue;

                    string path = media.FilePath;
                    if (seen.Contains(path)) continue;
                    seen.Add(path);

                    // A missing file only produces a warning; the frame-rate check below still
                    // runs for it.
                    if (!File.Exists(path))
                    {
                        _diag.Warning("Media",
                            "Source file not found: " + path,
                            "The clip will be exported as offline. Re-link in Resolve after import.");
                    }

                    if (media.HasVideo())
                    {
                        // Only the first video stream is checked.
                        VideoStream vs = media.GetVideoStreamByIndex(0);
                        if (vs != null)
                        {
                            string mediaFd = FcpXCommon.GetFrameDuration(vs.FrameRate, vs.FieldOrder);
                            if (mediaFd == null)
                            {
                                _diag.Warning("Media",
                                    "Media " + Path.GetFileName(path)
                                    + " has frame rate " + vs.FrameRate
                                    + " with no FCPXML mapping. The format element will use UndefinedFormat.");
                            }
                        }
                    }
                }
            }
        }
    }
}
