/*
 * Edits Vegas timeline events for text-based speech editing. It builds CopyEvent snapshots (media,
 * track indices, selection length and offset, word list) and pastes them back by splitting or
 * shifting the target and adding new audio and video events. It also cuts or deletes a selected
 * span: the event and each grouped partner are split at the same relative boundaries through
 * SplitAndUngroup, the pieces are regrouped by position, and the selected piece is ripple-removed,
 * so a cut's CopyEvent is captured before that removal. Paste and cut/delete run inside a TbeUndo
 * block that is cancelled on exception, and they refresh the UI in finally.
 */
using CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers.Models;
using CalsaVel.Vegas.Ai.TextBasedEditing.Core;
using CalsaVel.Vegas.Ai.TextBasedEditing.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers.Services
{
    public static class SpeechEventService
    {
        #region Public Methods

        /// <summary>
        /// Creates a copy event from the selected track event within the specified time boundaries
        /// </summary>
        /// <param name="trackEvent">Input track event to copy from</param>
        /// <param name="selectionStart">Input selection start time (left boundary)</param>
        /// <param name="selectionEnd">Input selection end time (right boundary)</param>
        /// <param name="vegas">Input Vegas instance</param>
        /// <returns>Returns a new instance of CopyEvent containing the selected row contents and the audio/video stream. Returns NULL if the track event is invalid.</returns>
        public static CopyEvent CreateCopyEvent(TrackEvent trackEvent, TimeCode selectionStart, TimeCode selectionEnd, Vegas vegas)
        {
            if (trackEvent == null)
            {
                return null;
            }

            var videoIsGrouped = false;
            var audioIsGrouped = false;
            var audioTrackNumber = int.MinValue;
            var videoTrackNumber = int.MinValue;
            ObservableCollection<WordItem> wordList = null;

            // For a grouped event every member is scanned; if several members are video or audio,
            // the last one seen sets the track index, and the word list comes from the last audio
            // member. An ungrouped event that is not audio leaves both flags false and both track
            // numbers at int.MinValue.
            if (trackEvent.IsGrouped)
            {
                foreach (var evt in trackEvent.Group)
                {
                    if (evt.IsVideo())
                    {
                        videoIsGrouped = true;
                        videoTrackNumber = evt.Track.Index;
                    }

                    if (evt.IsAudio())
                    {
                        audioIsGrouped = true;
                        audioTrackNumber = evt.Track.Index;
                        wordList = ScriptEventService.LoadCustomData(evt);
                    }
                }
            }
            else if (trackEvent.IsAudio())
            {
                audioIsGrouped = true;
                audioTrackNumber = trackEvent.Track.Index;
                wordList = ScriptEventService.LoadCustomData(trackEvent);
            }

            // Offset and StartTime both take the absolute selection start, and Length is the
            // selection span; e.g. a selection from 12s to 15s gives Length 3s and Offset 12s.
            // Media comes from the passed event's active take.
            return new CopyEvent
            {
                Media = trackEvent.ActiveTake.Media,
                HasAudio = audioIsGrouped,
                HasVideo = videoIsGrouped,
                AudioTrackNumber = audioTrackNumber,
                VideoTrackNumber = videoTrackNumber,
                Length = selectionEnd - selectionStart,
                Offset = selectionStart,
                StartTime = selectionStart,
                WordList = wordList
            };
        }

        public static void PerformPaste(CopyEvent copiedEvent, TrackEvent targetTrackEvent, TimeCode pastePosition, Vegas vegas, string undoMessage)
        {
            // A missing copy, target or Vegas instance makes the paste a silent no-op, before any
            // undo block is opened.
            if(copiedEvent == null || targetTrackEvent == null || vegas == null)
            {
                return;
            }

            using (var undoBlock = TbeUndo.Begin(vegas.Project, undoMessage))
            {
                try
                {
                    // targetStart is the paste position relative to the target event's start, e.g.
                    // an event at 10s and a paste at 13s gives 3s.
                    Timecode targetTrackEventStart = Timecode.FromNanos(targetTrackEvent.Start.Nanos);
                    TimeCode targetStart = pastePosition - TimeCode.FromTimecode(targetTrackEventStart);

                    // When this preference is true, the code later opens room with
                    // Project.InsertTime; when it is false, only the target event, its right split
                    // piece or its group is shifted.
                    var rippleMode = vegas.GetPreference(TPreferenceBOOLType._LEAVE_GAP_WHEN_INSERTING_EDITOR_PASTE_MODE);

                    // Positions more than 10 ns into the event split it there. Anything at or
                    // under 10 ns, including negative offsets, counts as a paste at the event's
                    // start, and the whole event is shifted instead.
                    if (targetStart.Nanos > 10)
                    {
                        TrackEventSplitResult result = SplitTrackEvent(targetTrackEvent, targetStart, vegas);

                        // SplitPart is null when the split failed, and then nothing is moved.
                        if (!rippleMode && result.SplitPart != null)
                        {
                            if (result.SplitPart.IsGrouped)
                            {
                                // Grouped pieces are shifted together by the copied length so
                                // their members keep their relative positions.
                                MoveGroup(result.SplitPart.Group, copiedEvent.Length);
                            }
                            else
                            {
                                result.SplitPart.Start += Timecode.FromNanos(copiedEvent.Length.Nanos);
                            }
                        }
                    }
                    else
                    {
                        if (!rippleMode)
                        {
                            if (targetTrackEvent.IsGrouped)
                            {
                                MoveGroup(targetTrackEvent.Group, copiedEvent.Length);
                            }
                            else
                            {
                                targetTrackEvent.Start += Timecode.FromNanos(copiedEvent.Length.Nanos);
                            }
                        }
                    }

                    // The absolute paste time is recomputed from the target's Start after any
                    // shift above.
                    Timecode targetStartTimeCode = Timecode.FromNanos(targetStart.Nanos + targetTrackEvent.Start.Nanos);

                    // FCP paste adds behaviour when we are prepending the words at a video start.
                    // We check if the intended paste position is exactly at the start of the selected target event.
                    // Then we reduce the paste position by the length of the event which shall be pasted.
                    if (targetStart.Nanos == 0)
                    {
                        // Worked example: target at 10s, copied length 2s, paste at 10s. The
                        // target was moved to 12s above, so 0 + 12s − 2s puts the new event back
                        // at 10s, directly in front of the shifted event.
                        targetStartTimeCode = Timecode.FromNanos(targetStart.Nanos + targetTrackEvent.Start.Nanos - copiedEvent.Length.Nanos);
                    }

                    if (rippleMode)
                    {
                        var trackEvents = vegas.Project.Tracks.SelectMany((track) => track.Events);

                        foreach (var item in trackEvents)
                        {
                            item.Selected = false;
                        }

                        // In this mode the start-of-event adjustment is discarded: the new events
                        // go exactly at the paste position, and InsertTime opens a gap of the
                        // copied length there.
                        targetStartTimeCode = Timecode.FromNanos(targetStart.Nanos + targetTrackEvent.Start.Nanos);

                        vegas.Project.InsertTime(targetStartTimeCode, Timecode.FromNanos(copiedEvent.Length.Nanos));

                        vegas.UpdateUI();
                    }

                    VideoEvent videoEvent = null;

                    // Video is added only when the copy recorded a video member and its media has
                    // a video stream. The track is looked up by the stored index and cast, so that
                    // index must still refer to a video track.
                    if (copiedEvent.HasVideo && copiedEvent.Media.HasVideo())
                    {
                        VideoTrack videoTrack = (VideoTrack)vegas.Project.Tracks[copiedEvent.VideoTrackNumber];
                        videoEvent = videoTrack.AddVideoEvent(targetStartTimeCode, Timecode.FromNanos(copiedEvent.Length.Nanos));
                        // The new event gets a take on the media's first video stream, and the
                        // take offset is set to the copied offset.
                        videoEvent.Takes.Add(new Take(copiedEvent.Media.Streams.GetItemByMediaType(MediaType.Video, 0), true));
                        videoEvent.ActiveTake.Offset = Timecode.FromNanos(copiedEvent.Offset.Nanos);
                    }

                    AudioEvent audioEvent = null;

                    if (copiedEvent.HasAudio && copiedEvent.Media.HasAudio())
                    {
                        AudioTrack audioTrack = (AudioTrack)vegas.Project.Tracks[copiedEvent.AudioTrackNumber];
                        audioEvent = audioTrack.AddAudioEvent(targetStartTimeCode, Timecode.FromNanos(copiedEvent.Length.Nanos));
                        audioEvent.Takes.Add(new Take(copiedEvent.Media.Streams.GetItemByMediaType(MediaType.Audio, 0), true));
                        audioEvent.ActiveTake.Offset = Timecode.FromNanos(copiedEvent.Offset.Nanos);
                        // The copied word list is written onto the new audio event, so the
                        // transcript travels with the pasted audio.
                        if (copiedEvent.WordList != null)
                        {
                            ScriptEventService.SaveWordListToTrackEvent(copiedEvent.WordList, audioEvent, undoMessage);
                        }
                    }

                    // Only when both events exist are they linked in a new group; a paste of a
                    // single type stays ungrouped.
                    if (videoEvent != null && audioEvent != null)
                    {
                        TrackEventGroup group = new TrackEventGroup();
                        vegas.Project.Groups.Add(group);
                        group.Add(audioEvent);
                        group.Add(videoEvent);
                    }

                    // After a paste in this mode, only the newly added events remain selected.
                    if (rippleMode)
                    {
                        var trackEvents = vegas.Project.Tracks.SelectMany((track) => track.Events);

                        foreach (var item in trackEvents)
                        {
                            item.Selected = false;
                        }

                        if (videoEvent != null)
                        {
                            videoEvent.Selected = true;
                        }
                        if (audioEvent != null)
                        {
                            audioEvent.Selected = true;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Exceptions are logged and the undo block is cancelled instead of the
                    // exception being rethrown; the refresh in finally runs on both paths.
                    TbeUndo.Log("SpeechEventService.PerformPaste", e);
                    TbeUndo.Cancel(undoBlock);
                }
                finally
                {
                    TbeUndo.Run("SpeechEventService.PerformPaste UpdateUI", () => vegas.UpdateUI());
                }
            }
        }

        /// <summary>
        /// Performs the actual cut/delete operation on the selected track event
        /// </summary>
        /// <param name="trackEvent">Input track event to process</param>
        /// <param name="selectionStart">Selection start time</param>
        /// <param name="selectionEnd">Selection end time</param>
        /// <param name="isCut">Input boolean indicating is cut or delete is processed</param>
        /// <param name="vegas">Input Vegas instance for project access</param>
        /// <param name="undoMessage">Undo message for the operation</param>
        /// <returns>Returns a CopyEvent instance that builds up a copy event item (copy content of the selected event before deleting or moving it), only used for cut operations. Returns NULL if the cut/delete didn't succeed.</returns>
        public static CopyEvent PerformCutOrDelete(TrackEvent trackEvent, TimeCode selectionStart, TimeCode selectionEnd, bool isCut, Vegas vegas, string undoMessage)
        {
            // Returns null without opening an undo block when the event or the Vegas instance is
            // missing.
            if (trackEvent == null || vegas == null)
            {
                return null;
            }

            CopyEvent copiedEvent = null;

            using (var undoBlock = TbeUndo.Begin(vegas.Project, undoMessage))
            {
                try
                {
                    // Partners are collected before any split, excluding the selected event
                    // itself, so each can afterwards be split at the same boundaries.
                    List<TrackEvent> groupEventList = new List<TrackEvent>();

                    // Check if trackEvent is grouped and select related events
                    if (trackEvent.IsGrouped)
                    {
                        groupEventList.AddRange(trackEvent.Group);
                        groupEventList.Remove(trackEvent);
                    }

                    TimeCode eventStart = TimeCode.FromTimecode(trackEvent.Start);
                    // Boundaries become offsets from the event start, because SplitAndUngroup
                    // compares them with event lengths; e.g. an event at 10s with a selection from
                    // 12s to 15s gives 2s and 5s.
                    Timecode leftBoundary = Timecode.FromNanos((selectionStart - eventStart).Nanos);
                    Timecode rightBoundary = Timecode.FromNanos((selectionEnd - eventStart).Nanos);

                    var splitResult = SplitAndUngroup(trackEvent, leftBoundary, rightBoundary);

                    TrackEvent firstTrackEvent = splitResult.FirstPart;

                    // With no selected piece there is nothing to cut. The method returns null from
                    // inside the using block, and the refresh in finally still runs.
                    if (firstTrackEvent == null)
                    {
                        return null;
                    }

                    var videoIsGrouped = false;
                    // Audio is always claimed, on the selected piece's track. Video is set below
                    // only when there were grouped partners and one of the selected pieces,
                    // including the event's own, is video.
                    var audioIsGrouped = true;
                    var audioTrackNumber = firstTrackEvent.Track.Index;
                    var videoTrackNumber = int.MinValue;
                    // These values are read before RemoveWithRipple deletes the piece, so the copy
                    // still describes it.
                    var media = firstTrackEvent.ActiveTake.Media;
                    TimeCode length = TimeCode.FromTimecode(firstTrackEvent.Length);
                    TimeCode offset = TimeCode.FromTimecode(firstTrackEvent.ActiveTake.Offset);
                    TimeCode startTime = TimeCode.FromTimecode(firstTrackEvent.Start);
                    // The word list is read from the event passed in, not from the split piece.
                    ObservableCollection<WordItem> copyEventWordList = ScriptEventService.LoadCustomData(trackEvent);

                    List <SplitResult> groupSplitResults = new List<SplitResult> { splitResult };

                    // Perform split for the grouped parts
                    if (groupEventList.Any())
                    {
                        foreach (var groupEvent in groupEventList)
                        {
                            var gsResult = SplitAndUngroup(groupEvent, leftBoundary, rightBoundary);
                            groupSplitResults.Add(gsResult);
                        }
                    }

                    // With partners present, the pieces are regrouped by position. Every selected
                    // piece goes into one new group and every right-hand piece into another, so
                    // partners stay linked after SplitAndUngroup detached them.
                    if (groupSplitResults.Count > 1)
                    {
                        var beforeSplitGroup = new TrackEventGroup(vegas.Project);
                        vegas.Project.TrackEventGroups.Add(beforeSplitGroup);

                        var firstGroup = new TrackEventGroup(vegas.Project);
                        vegas.Project.TrackEventGroups.Add(firstGroup);

                        var secondGroup = new TrackEventGroup(vegas.Project);
                        vegas.Project.TrackEventGroups.Add(secondGroup);

                        foreach (var gsResult in groupSplitResults)
                        {
                            if (gsResult.BeforeSplit != null)
                            {
                                beforeSplitGroup.Add(gsResult.BeforeSplit);
                            }
                            if (gsResult.SecondPart != null)
                            {
                                secondGroup.Add(gsResult.SecondPart);
                            }
                            if (gsResult.FirstPart != null)
                            {
                                // The first video piece found sets the video track index for the
                                // copy.
                                if (!videoIsGrouped && gsResult.FirstPart.IsVideo())
                                {
                                    videoIsGrouped = true;
                                    videoTrackNumber = gsResult.FirstPart.Track.Index;
                                }
                                firstGroup.Add(gsResult.FirstPart);
                            }
                        }
                    }

                    // A delete leaves copiedEvent null; only a cut builds the snapshot.
                    if (isCut)
                    {
                        copiedEvent = new CopyEvent
                        {
                            Media = media,
                            HasVideo = videoIsGrouped,
                            HasAudio = audioIsGrouped,
                            AudioTrackNumber = audioTrackNumber,
                            VideoTrackNumber = videoTrackNumber,
                            Length = length,
                            Offset = offset,
                            StartTime = startTime,
                            WordList = copyEventWordList
                        };
                    }

                    // All other selections are cleared so that only the piece about to be removed
                    // is selected.
                    var trackEvents = vegas.Project.Tracks.SelectMany((track) => track.Events);
                    foreach (var item in trackEvents)
                    {
                        item.Selected = false;
                    }
                    firstTrackEvent.Selected = true;

                    vegas.UpdateUI();

                    // We need to throw away the clip in the first script since we are not ising it anymore.
                    firstTrackEvent.RemoveWithRipple();
                }
                catch (Exception)
                {
                    // Any failure cancels the undo block and discards the copy, so the caller
                    // receives null.
                    TbeUndo.Cancel(undoBlock);
                    copiedEvent = null;
                }
                finally
                {
                    TbeUndo.Run("SpeechEventService.PerformCutOrDelete UpdateUI", () => vegas.UpdateUI());
                }
            }

            return copiedEvent;
        }

        public static TrackEventSplitResult SplitTrackEvent(TrackEvent trackEvent, TimeCode splitStart, Vegas vegas, bool deleteFirst = false)
        {
            try
            {
                // A group with more than one member is split member by member at the same offset
                // and then divided into two groups; a lone event is split directly.
                if (trackEvent.IsGrouped && trackEvent.Group.Count > 1)
                {
                    int groupSize = trackEvent.Group.Count;

                    for (int i = 0; i < groupSize; i++)
                    {
                        trackEvent.Group[i].Split(Timecode.FromNanos(splitStart.Nanos));
                    }

                    // The group count is read again after the splits and passed on as the size to
                    // divide.
                    TrackEventGroup[] groups = SplitGroup(trackEvent, trackEvent.Group.Count, vegas);

                    if (deleteFirst && groups.Any())
                    {
                        throw new Exception("SplitTrackEvent called with deprecated deleteFirst parameter 'true'");
                    }

                    // The result pairs the first event of the new group with the first event of
                    // the original group.
                    return new TrackEventSplitResult(groups[0][0], groups[1][0]);
                }
                else
                {
                    // The returned event is treated as the right-hand piece, and trackEvent as the
                    // left.
                    TrackEvent secondEvent = trackEvent.Split(Timecode.FromNanos(splitStart.Nanos));

                    // With deleteFirst, the returned piece is removed and only the original event
                    // is reported.
                    if (deleteFirst)
                    {
                        DeleteTrackEvent(secondEvent);

                        return new TrackEventSplitResult(trackEvent, null);
                    }
                    return new TrackEventSplitResult(trackEvent, secondEvent);
                }
            }
            catch
            {
                // Any exception, such as a failed split or removal, yields the original event with
                // no second part.
                return new TrackEventSplitResult(trackEvent, null);
            }
        }

        public static SplitResult SplitAndUngroup(TrackEvent selectedTrackEvent, Timecode leftBoundary, Timecode rightBoundary)
        {
            // Worked example: an event at 10s, 20s long, with a selection from 15s to 18s gives
            // boundaries 5s and 8s. The split at 5s yields the selected piece; its selection
            // length of 3s is shorter than the piece's 15s, so it is split again, and the rest
            // becomes SecondPart.
            TrackEvent beforeSplit = selectedTrackEvent;
            TrackEvent firstTrackEvent = null;
            TrackEvent secondTrackEvent = null;

            if (leftBoundary > Timecode.FromNanos(0))
            {
                firstTrackEvent = selectedTrackEvent.Split(leftBoundary);
                beforeSplit = null;

                Timecode selectionLength = rightBoundary - leftBoundary;

                if (firstTrackEvent != null && selectionLength < firstTrackEvent.Length)
                {
                    secondTrackEvent = firstTrackEvent.Split(selectionLength);
                }
            }
            else
            {
                // When the selection starts at or before the event start, the event itself is the
                // selected piece, and it is split only if the right boundary falls inside it.
                firstTrackEvent = beforeSplit;
                beforeSplit = null;
                if (rightBoundary < selectedTrackEvent.Length)
                {
                    secondTrackEvent = selectedTrackEvent.Split(rightBoundary);
                }
            }

            // Each returned piece is detached from its group so the caller can regroup it; null
            // pieces are ignored by UngroupEvent.
            UngroupEvent(secondTrackEvent);
            UngroupEvent(firstTrackEvent);
            UngroupEvent(beforeSplit);

            return new SplitResult { BeforeSplit = beforeSplit, FirstPart = firstTrackEvent, SecondPart = secondTrackEvent };
        }

        public static void UngroupEvent(TrackEvent trackEvent)
        {
            // Null or ungrouped events are left alone.
            if (trackEvent == null || !trackEvent.IsGrouped)
                return;

            TrackEventGroup trackEventGroup = trackEvent.Group;

            if (trackEventGroup != null)
            {
                trackEventGroup.Remove(trackEvent);
                // A group emptied by this removal is also removed from the project's group list.
                if (!trackEventGroup.Any())
                {
                    trackEvent.Project.TrackEventGroups.Remove(trackEventGroup);
                }
            }
        }

        public static void DeleteTrackEvent(TrackEvent trackEvent)
        {
            // Unlike most methods here, this one throws: on null input, and when the track's event
            // collection reports that nothing was removed.
            if (trackEvent == null)
                throw new ArgumentNullException(nameof(trackEvent), "Track event must be non-null");

            TrackEvents trackEvents = trackEvent.Track.Events;
            bool wasRemoved = trackEvents.Remove(trackEvent);

            if (!wasRemoved)
                throw new Exception("Remove was not possible.");
        }

        public static void MoveGroup(TrackEventGroup group, TimeCode length)
        {
            if (group == null)
            {
                return;
            }

            // Each member's Start moves later by the given length; a negative length would move
            // the members earlier.
            foreach (var item in group)
            {
                item.Start = item.Start + Timecode.FromNanos(length.Nanos);
            }
        }

        public static TrackEventGroup[] SplitGroup(TrackEvent trackEvent, int groupSize, Vegas vegas)
        {
            // The new group is registered in the project before any member is added to it.
            var secondTrackEventGroup = new TrackEventGroup(vegas.Project);
            vegas.Project.TrackEventGroups.Add(secondTrackEventGroup);

            TrackEventGroup firstTrackEventGroup = trackEvent.Group;

            // Integer division: with 4 members, 2 are taken, and with 3, 1 is taken. Index 0 is
            // read on every pass, and the Count check stops the loop early once the original group
            // is empty.
            int halfGroupsize = groupSize / 2;

            for (int i = 0; i < halfGroupsize; i++)
            {
                if (firstTrackEventGroup.Count > 0)
                {
                    secondTrackEventGroup.Add(firstTrackEventGroup[0]);
                }
            }

            // The order matters to callers: index 0 is the new group and index 1 is the original
            // one.
            return new TrackEventGroup[] { secondTrackEventGroup, firstTrackEventGroup };
        }

        public static TrackEvent GetTrackEventByID(string eventId, Vegas vegas)
        {
            // An empty ID or a missing Vegas instance throws ArgumentException. An unparsable ID
            // or a failed lookup returns null, and FirstOrDefault also gives null when nothing
            // matches.
            if (string.IsNullOrEmpty(eventId) || vegas == null)
            {
                throw new ArgumentException("Invalid input parameters");
            }

            try
            {
                long parsedEventId = long.Parse(eventId);
                return vegas.Project.Tracks
                    .SelectMany(track => track.Events)
                    .FirstOrDefault(trackEvent => trackEvent.EventID == parsedEventId);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void AddWordsToEventWordList(SpeechEventItem speechEventItem, ObservableCollection<WordItem> wordList)
        {
            // A null item or list is a no-op.
            if (speechEventItem == null || wordList == null)
            {
                return;
            }

            // The item covers source media from Offset for OutPoint − InPoint. Words wholly inside
            // that window are mapped to times measured from InPoint; e.g. Offset 5s, InPoint 2s
            // and OutPoint 6s give the window 5s to 9s, and a word at 6s lasting 0.5s becomes 3s
            // to 3.5s.
            TimeCode speechEventItemOffset = speechEventItem.Offset;
            TimeCode speechEventItemLength = speechEventItem.OutPoint - speechEventItem.InPoint;
            TimeCode speechEventItemEnd = speechEventItemOffset + speechEventItemLength;

            foreach (WordItem wordItem in wordList)
            {
                TimeCode wordStart = wordItem.WordStartTime;
                TimeCode wordEnd = wordItem.WordStartTime + wordItem.WordLength;

                // Words crossing either edge of the window are skipped entirely rather than cut,
                // so every added entry has IsHalfWord false. Entries are appended, and existing
                // EventWordList contents are kept.
                if (wordStart >= speechEventItemOffset && wordEnd <= speechEventItemEnd)
                {
                    TimeCode relativeStartTime = speechEventItem.InPoint + (wordStart - speechEventItemOffset);
                    TimeCode relativeEndTime = relativeStartTime + wordItem.WordLength;

                    EventWordItem eventWord = new EventWordItem
                    {
                        Word = wordItem,
                        WordStartTime = relativeStartTime,
                        WordLength = wordItem.WordLength,
                        WordEndTime = relativeEndTime,
                        IsHalfWord = false
                    };

                    speechEventItem.EventWordList.Add(eventWord);
                }
            }
        }

        #endregion
    }
}
