/*
 * Adds events and tracks to a Vegas project and keeps the assistant's five named tracks in a fixed
 * order. GetTrackOfType does most of the work. It tries the cached TimelineIndex from the shared
 * TrackInfoManager table first, and rescans the project by name and kind when that cache is stale.
 * If the track is still missing, it creates the track at the position of the next assistant track
 * that should follow it. CreatePredefinedTracksForTimeline clears the project and builds all five
 * tracks in order. The other methods pick a selected or first track of one kind, or collect events
 * that share a group.
 */
using log4net;
using Microsoft.WindowsAPICodePack.Shell;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalsaVel.Vegas.ChatEDT
{
    class VegasUtils
    {
        private static readonly string[] TrackNames = new string[]
        {
            "AI Video: Titles",          // Titles track
            "AI Audio: TTS",             // TTS track
            "AI Video: Stock",           // Stock video track
            "AI Audio: For Stock Video", // Audio corresponding to stock video track
            "AI Audio: Stock",           // Stock audio B track
        };

        private readonly Vegas _vegas;
        private readonly ILog _logger;
        /// <summary>
        /// The indexer on this manager reaches the static table, so cached timeline indexes are
        /// shared with every other VegasUtils instance.
        /// </summary>
        private TrackInfoManager _trackTypeManager;

        public VegasUtils(Vegas vegas, ILog logger)
        {
            _vegas = vegas;
            _logger = logger;
            _trackTypeManager = new TrackInfoManager();
        }

        public VideoEvent AddVideoEvent(VideoTrack videoTrack, Timecode startTime, Timecode length, string name)
        {
            // The event is built against the current project, attached to the given track, and
            // returned so the caller can set it up further.
            VideoEvent e = new VideoEvent(_vegas.Project, startTime, length, name);
            videoTrack.Events.Add(e);
            return e;
        }

        public AudioEvent AddAudioEvent(AudioTrack audioTrack, Timecode startTime, Timecode length, string name)
        {
            AudioEvent e = new AudioEvent(_vegas.Project, startTime, length, name);
            audioTrack.Events.Add(e);
            return e;
        }

        public VideoTrack GetSelectedVideoTrack(Project project)
        {
            // The order of preference is the first selected video track, then the first video
            // track in timeline order, then a new track named "V1".
            foreach (Track t in project.Tracks)
            {
                if (t.IsVideo() && t.Selected)
                {
                    return (VideoTrack)t;
                }
            }
            foreach (Track t in project.Tracks)
            {
                if (t.IsVideo())
                {
                    return (VideoTrack)t;
                }
            }
            // Using Tracks.Count as the index places the new track after all existing ones.
            VideoTrack newTrack = new VideoTrack(project.Tracks.Count, "V1");
            project.Tracks.Add(newTrack);
            return newTrack;
        }

        public int CreatePredefinedTracksForTimeline(Project project)
        {
            try
            {
                // remove all tracks
                while (project.Tracks.Count > 0)
                {
                    // Removing index 0 until the list is empty avoids enumerating a collection
                    // while it changes; each removal is logged as a warning.
                    Track track = project.Tracks[0];
                    _logger.Warn($"Removing track at index {track.Index} with name '{track.Name}'");
                    project.Tracks.Remove(track);
                }

                // Tracks are requested in display order. The project is now empty, so each call
                // appends: Titles lands at 0, then TTS at 1, and so on up to StockAudio at 4.
                VideoTrack trackTitles = GetOrCreateVideoTrackOfType(project, TrackType.Titles);
                AudioTrack trackTTS = GetOrCreateAudioTrackOfType(project, TrackType.TTS);
                VideoTrack trackStockVideo = GetOrCreateVideoTrackOfType(project, TrackType.StockVideo);
                AudioTrack trackStockVideoAudio = GetOrCreateAudioTrackOfType(project, TrackType.AudioForStockVideo);
                AudioTrack trackStockAudio = GetOrCreateAudioTrackOfType(project, TrackType.StockAudio);
            }
            catch (Exception e)
            {
                // Only the message is logged, and the method still returns the current count,
                // which may be below five.
                _logger.Error($"Error in CreatePredefinedTracksForTimeline. Exception: {e.Message}");
            }
            // The result is 5 when all five tracks were created, and lower when a creation failed.
            return project.Tracks.Count;
        }

        public bool HasTrackGroupedEvents(Track track)
        {
            // Returns true at the first grouped event found; a track with no events returns false.
            foreach (TrackEvent trackEvent in track.Events)
            {
                if (trackEvent.IsGrouped)
                {
                    return true;
                }
            }
            return false;
        }

        public AudioTrack GetOrCreateAudioTrack(Project project, bool reuseGroupedTrack)
        {
            foreach (Track t in project.Tracks)
            {
                // A selected audio track wins even if it holds grouped events; reuseGroupedTrack
                // only affects the fallback scan below.
                if (t.IsAudio() && t.Selected)
                {
                    return (AudioTrack)t;
                }
            }
            foreach (Track t in project.Tracks)
            {
                // With reuseGroupedTrack false, a track holding grouped events is skipped. For
                // example, if the first audio track has a grouped clip, the next audio track
                // without one is returned instead.
                if (reuseGroupedTrack || !HasTrackGroupedEvents(t))
                {
                    if (t.IsAudio())
                    {
                        return (AudioTrack)t;
                    }
                }
            }
            // A new track named "A1" is added at the end when no audio track qualifies.
            AudioTrack newTrack = new AudioTrack(project.Tracks.Count, "A1");
            project.Tracks.Add(newTrack);
            return newTrack;
        }

        public int FindTimelineIndexForTrackType(Project project, TrackType trackTypeEnum)
        {
            TrackInfo trackInfo = _trackTypeManager[trackTypeEnum];
            for (int trackIndex = 0; trackIndex < project.Tracks.Count; trackIndex++)
            {
                Track track = project.Tracks[trackIndex];
                // A track matches only when both its name and its video or audio kind equal the
                // table entry. The first match in timeline order wins, and -1 means there is none.
                if (track.Name == trackInfo.Name && track.IsVideo() == trackInfo.IsVideo)
                {
                    return trackIndex;
                }
            }
            return -1;
        }

        public int FirstTrackOnTimelineAfter(TrackType trackTypeEnum)
        {
            // Returns the cached index of the nearest assistant track that should come after the
            // given type, checking later types in fixed order. The result is -1 when none of them
            // is cached, and always for StockAudio, which has nothing after it. For example,
            // adding TTS with StockVideo at -1 and AudioForStockVideo at 3 gives 3.
            int index = -1;
            if (trackTypeEnum == TrackType.Titles)
            {
                if (_trackTypeManager[TrackType.TTS].TimelineIndex != -1)
                {
                    index = _trackTypeManager[TrackType.TTS].TimelineIndex;
                }
                else if (_trackTypeManager[TrackType.StockVideo].TimelineIndex != -1)
                {
                    index = _trackTypeManager[TrackType.StockVideo].TimelineIndex;
                }
                else if (_trackTypeManager[TrackType.AudioForStockVideo].TimelineIndex != -1)
                {
                    index = _trackTypeManager[TrackType.AudioForStockVideo].TimelineIndex;
                }
                else if (_trackTypeManager[TrackType.StockAudio].TimelineIndex != -1)
                {
                    index = _trackTypeManager[TrackType.StockAudio].TimelineIndex;
                }
            }
            else if (trackTypeEnum == TrackType.TTS)
            {
                if (_trackTypeManager[TrackType.StockVideo].TimelineIndex != -1)
                {
                    index = _trackTypeManager[TrackType.StockVideo].TimelineIndex;
                }
                else if (_trackTypeManager[TrackType.AudioForStockVideo].TimelineIndex != -1)
                {
                    index = _trackTypeManager[TrackType.AudioForStockVideo].TimelineIndex;
                }
                else if (_trackTypeManager[TrackType.StockAudio].TimelineIndex != -1)
                {
                    index = _trackTypeManager[TrackType.StockAudio].TimelineIndex;
                }
            }
            else if (trackTypeEnum == TrackType.StockVideo)
            {
                if (_trackTypeManager[TrackType.AudioForStockVideo].TimelineIndex != -1)
                {
                    index = _trackTypeManager[TrackType.AudioForStockVideo].TimelineIndex;
                }
                else if (_trackTypeManager[TrackType.StockAudio].TimelineIndex != -1)
                {
                    index = _trackTypeManager[TrackType.StockAudio].TimelineIndex;
                }
            }
            else if (trackTypeEnum == TrackType.AudioForStockVideo)
            {
                if (_trackTypeManager[TrackType.StockAudio].TimelineIndex != -1)
                {
                    index = _trackTypeManager[TrackType.StockAudio].TimelineIndex;
                }
            }
            return index;
        }

        public Track GetTrackOfType(Project project, TrackType trackTypeEnum)
        {
            TrackInfo trackInfo = _trackTypeManager[trackTypeEnum];

            // if TimelineIndex isn't -1 and less than the track count of the project's tracks list
            if (trackInfo.TimelineIndex != -1 && trackInfo.TimelineIndex < project.Tracks.Count)
            {
                // Get the track at index TimelineIndex
                Track track = project.Tracks[trackInfo.TimelineIndex];
            
                // if the track name is the same as trackInfo.Name and the track type is the same as trackInfo.IsVideo, return it
                if (track.Name == trackInfo.Name && track.IsVideo() == trackInfo.IsVideo)
                {
                    return track;
                }

                // The cached index points at some other track, for instance after tracks were
                // moved or deleted, so it is cleared before the full rescan.
                _trackTypeManager[trackTypeEnum].TimelineIndex = -1;
            }

            // Find the index of each type of track on the timeline...
            _trackTypeManager[TrackType.Titles].TimelineIndex = FindTimelineIndexForTrackType(project, TrackType.Titles);
            // All five indexes are refreshed, not only the requested one, because
            // FirstTrackOnTimelineAfter reads the cached indexes of the other types.
            _trackTypeManager[TrackType.TTS].TimelineIndex = FindTimelineIndexForTrackType(project, TrackType.TTS);
            _trackTypeManager[TrackType.StockVideo].TimelineIndex = FindTimelineIndexForTrackType(project, TrackType.StockVideo);
            _trackTypeManager[TrackType.AudioForStockVideo].TimelineIndex = FindTimelineIndexForTrackType(project, TrackType.AudioForStockVideo);
            _trackTypeManager[TrackType.StockAudio].TimelineIndex = FindTimelineIndexForTrackType(project, TrackType.StockAudio);

            if (_trackTypeManager[trackTypeEnum].TimelineIndex != -1)
            {
                // The rescan found the track, so the existing one is reused and nothing is
                // created.
                return project.Tracks[_trackTypeManager[trackTypeEnum].TimelineIndex];
            }

            // Given what's already on the timeline...
            // Add the track in the order that we want it to be, i.e., Titles, TTS, Stock Video, Audio for Stock Video, Stock Audio
            int indexToInsertTrack = -1;
            string trackName = trackInfo.Name;

            // If any assistant track exists, the new track takes the index of the next one that
            // should follow it. For example, with Titles at 0 and StockAudio at 3, adding
            // StockVideo uses index 3.
            if (_trackTypeManager.AnyTrackPresentOnTimeline())
            {
                // We know at least one track is present on the timeline, so we can find the first track after the one we're trying to add
                indexToInsertTrack = FirstTrackOnTimelineAfter(trackTypeEnum); 

                // -1 here means no later-ordered assistant track is cached, so the track is
                // appended at the end.
                if (indexToInsertTrack == -1)
                {
                    // No next track, add to the end
                    indexToInsertTrack = project.Tracks.Count;
                }
            }
            else
            {
                // Add to the end
                indexToInsertTrack = project.Tracks.Count;
            }

            // Create and add the track
            try
            {
                Track newTrack;
                // IsAudio picks the concrete track class, and the name comes from the shared
                // table, so a later FindTimelineIndexForTrackType can match it.
                if (trackInfo.IsAudio)
                {
                    newTrack = new AudioTrack(indexToInsertTrack, trackName);
                }
                else
                {
                    newTrack = new VideoTrack(indexToInsertTrack, trackName);
                }
                project.Tracks.Add(newTrack);
                // Cached indexes of the other types are not adjusted here; the name-and-kind check
                // at the start of the next call catches any entry that no longer matches.
                _trackTypeManager[trackTypeEnum].TimelineIndex = indexToInsertTrack;
                return newTrack;
            }
            catch (Exception e)
            {
                // On failure the message is logged and null is returned, and the typed wrappers
                // below pass that null on to their callers.
                _logger.Error($"Error creating track of type {trackTypeEnum}, exception = {e.Message}");
                return null;
            }
        }

        public VideoTrack GetOrCreateVideoTrackOfType(Project project, TrackType trackTypeEnum)
        {
            // The cast throws InvalidCastException if the table marks this type as audio; a null
            // result passes through as null.
            return (VideoTrack)GetTrackOfType(project, trackTypeEnum);
        }

        public AudioTrack GetOrCreateAudioTrackOfType(Project project, TrackType trackTypeEnum)
        {
            // The cast throws InvalidCastException if the table marks this type as video.
            return (AudioTrack)GetTrackOfType(project, trackTypeEnum);
        }

        public  TrackEvent[] FindCorrespondingGroupedEvents(Project project, TrackEvent groupedTrackEvent)
        {
            List<TrackEvent> correspondingEvents = new List<TrackEvent>();
            
            // An event that is not grouped yields an empty array, not null.
            if (groupedTrackEvent.IsGrouped)
            {
                TrackEventGroup group = groupedTrackEvent.Group;
                foreach (Track track in project.Tracks)
                {
                    foreach (TrackEvent trackEvent in track.Events)
                    {
                        // Every event on every track is checked. The source event is excluded by
                        // reference, so the result holds only the other members of its group.
                        if (trackEvent.IsGrouped && trackEvent.Group == group && trackEvent != groupedTrackEvent)
                        {
                            correspondingEvents.Add(trackEvent);
                        }
                    }
                }
            }
            return correspondingEvents.ToArray();
        }

        public static string LRZ(string id)
        {
            // The id gets the "VEGASHub." prefix before it is passed to Vegas.LRZ, so "Title"
            // becomes "VEGASHub.Title".
            return Vegas.LRZ(string.Format("VEGASHub.{0}", id));
        }
    }
}
