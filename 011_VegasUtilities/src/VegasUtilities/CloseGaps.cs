/*
 * Closes the time gaps between events by sliding each later event left until it starts where the
 * event before it ends. All the work runs in the constructor inside one undo block. It gathers the
 * selected events, or every event on the track when exactly one track is selected and no event is,
 * and sorts them by start time. Events that touch or overlap their predecessor are marked as
 * followers. A walk then moves each remaining event together with the followers right after it and
 * the matching members of their groups. The Selected flag serves as the "not a follower" marker
 * during the walk and is restored at the end.
 */
using CalsaVel.Vegas;
using System;
using System.Collections.Generic;

namespace VegasUtilities
{

    /// <summary>
    /// Creating an instance performs the command at once; apart from the constructor there is only
    /// the localization helper.
    /// </summary>
    public class CloseGaps
    {
        /// <summary>
        ///     Instance of the vegas environment
        /// </summary>
        Vegas vegas;
        /// <summary>
        ///     Instance of the project
        /// </summary>
        Project proj;

        /// <summary>
        /// Returns nothing; its effect is the edited project. With fewer than two events in the
        /// list, neither loop that moves events does anything, so the project is left unchanged.
        /// </summary>
        public CloseGaps(Vegas myVegas)
        {
            // Get instance of the Vegas application from Main
            vegas = myVegas;
            // Get instance of the project
            proj = vegas.Project;
            // Closes the gaps between selected events
            using (UndoBlock undoBlock = new UndoBlock(proj, CloseGaps.LRZ("CloseGaps.title")))
            {
                bool singleTrack = false;
                bool hasSelectedEvents = false;
                List<Track> selectedTracks = new List<Track>();
                List<TrackEvent> selectedEvents = new List<TrackEvent>();
                // Selected tracks and selected events are collected independently, so an event
                // counts as selected even when its track is not.
                foreach (Track track in vegas.Project.Tracks)
                {
                    if (track.Selected)
                    {
                        selectedTracks.Add(track);
                    }
                    foreach (TrackEvent ev in track.Events)
                    {
                        if (ev.Selected)
                        {
                            selectedEvents.Add(ev);
                        }
                    }
                }
                if (selectedTracks.Count == 1)
                {
                    singleTrack = true;
                }
                if (selectedEvents.Count > 0)
                {
                    hasSelectedEvents = true;
                }
                // Whole-track mode applies only with exactly one selected track and no selected
                // event. Two or more selected tracks, or any selected event, lead to the else
                // branch, which uses only the selected events.
                if (singleTrack && !hasSelectedEvents)
                {
                    List<TrackEvent> processedEvents = new List<TrackEvent>(); // list of events that touch or overlap the previous event
                    // Only one track passes this test, since the branch requires exactly one
                    // selected track.
                    foreach (Track track in vegas.Project.Tracks)
                    {
                        if (track.Selected)
                        {
                            foreach (TrackEvent ev in track.Events)
                            {
                                // Selecting here matters because the loops below read Selected to
                                // tell leaders from followers, and the final loop leaves these
                                // events selected.
                                ev.Selected = true;
                                selectedEvents.Add(ev);
                            }
                        }
                    }
                    // Sorting by start lets each event be compared only with its neighbour just
                    // before it in the list.
                    selectedEvents.Sort(delegate (TrackEvent x, TrackEvent y)
                    {
                        return x.Start.CompareTo(y.Start);
                    });

                    for (int i = 0; i < selectedEvents.Count; i++)
                    {
                        // CompareTo(...) < 1 means the start is at or before the previous end, so
                        // touching counts the same as overlapping. With a previous event of
                        // [0s,4s], a start at 3s or 4s makes a follower and a start at 5s makes a
                        // leader; event 0 is never a follower.
                        if (i > 0 && selectedEvents[i].Start.CompareTo(selectedEvents[i - 1].End) < 1)
                        {
                            processedEvents.Add(selectedEvents[i]);
                            // Deselecting marks the event as a follower, so the main loop never
                            // treats it as a leader and moves it only with the leader before it.
                            selectedEvents[i].Selected = false;
                        }
                    }
                    List<TrackEvent> adjusted = new List<TrackEvent>(); // stores events that have been adjusted
                    // Starting at 1 keeps the earliest event in place as the anchor. Events move
                    // in list order, so the previous End read on the next pass is already the
                    // shifted one and the gaps close in a cascade.
                    for (int i = 1; i < selectedEvents.Count; i++)
                    {
                        // Example: A [0s,2s], B [5s,7s], C [10s,12s]. B gets 3s and moves to
                        // [2s,4s], then C gets 10s−4s = 6s and moves to [4s,6s]. For a follower
                        // the offset is computed but its group stays empty, so nothing moves.
                        Timecode offset = selectedEvents[i].Start - selectedEvents[i - 1].End;
                        List<TrackEvent> group = new List<TrackEvent>();
                        // For a grouped leader, collect the group members that use the same
                        // active-take media and overlap it in time; they move with it, while
                        // members with other media stay put.
                        if (selectedEvents[i].Selected && selectedEvents[i].IsGrouped)
                        {
                            for (int j = 0; j < selectedEvents[i].Group.Count; j++)
                            {
                                bool mediaCheck = selectedEvents[i].ActiveTake.Media.Equals(selectedEvents[i].Group[j].ActiveTake.Media);
                                // startCheck: the member starts within the event; endCheck: the
                                // member ends within it; insideCheck: the event lies wholly within
                                // the member. All bounds are inclusive, so a member touching only
                                // an edge also matches.
                                bool startCheck = selectedEvents[i].Start.CompareTo(selectedEvents[i].Group[j].Start) < 1 &&
                                                  selectedEvents[i].End.CompareTo(selectedEvents[i].Group[j].Start) > -1;
                                bool endCheck = selectedEvents[i].Start.CompareTo(selectedEvents[i].Group[j].End) < 1 &&
                                                selectedEvents[i].End.CompareTo(selectedEvents[i].Group[j].End) > -1;
                                bool insideCheck = selectedEvents[i].Start.CompareTo(selectedEvents[i].Group[j].Start) > -1 && selectedEvents[i].End.CompareTo(selectedEvents[i].Group[j].End) < 1;
                                if (mediaCheck && (startCheck || endCheck || insideCheck))
                                {
                                    group.Add(selectedEvents[i].Group[j]);
                                }
                            }
                            // add the current event
                            if (!group.Contains(selectedEvents[i]))
                            {
                                // Duplicates in this list would do no harm anyway, because the
                                // adjusted check below moves each event only once.
                                group.Add(selectedEvents[i]);
                            }
                            // if the current event has been processed, check if the next ones are as well
                            int next = i + 1;
                            // Pulls in the run of followers directly after the leader, with their
                            // own matching group members, so the whole touching cluster shifts by
                            // the leader's offset and keeps its inner spacing. The run ends at the
                            // next leader or at the end of the list.
                            while (next < selectedEvents.Count && processedEvents.Contains(selectedEvents[next]))
                            {
                                if (selectedEvents[next].IsGrouped)
                                {
                                    for (int j = 0; j < selectedEvents[next].Group.Count; j++)
                                    {
                                        bool mediaCheck = selectedEvents[next].ActiveTake.Media.Equals(selectedEvents[next].Group[j].ActiveTake.Media);
                                        bool startCheck = selectedEvents[next].Start.CompareTo(selectedEvents[next].Group[j].Start) < 1 &&
                                                          selectedEvents[next].End.CompareTo(selectedEvents[next].Group[j].Start) > -1;
                                        bool endCheck = selectedEvents[next].Start.CompareTo(selectedEvents[next].Group[j].End) < 1 &&
                                                        selectedEvents[next].End.CompareTo(selectedEvents[next].Group[j].End) > -1;
                                        bool insideCheck = selectedEvents[next].Start.CompareTo(selectedEvents[next].Group[j].Start) > -1 && selectedEvents[next].End.CompareTo(selectedEvents[next].Group[j].End) < 1;
                                        if (mediaCheck && (startCheck || endCheck || insideCheck))
                                        {
                                            group.Add(selectedEvents[next].Group[j]);
                                        }
                                    }
                                    // add the current event
                                    if (!group.Contains(selectedEvents[next]))
                                    {
                                        group.Add(selectedEvents[next]);
                                    }
                                }
                                else
                                {
                                    // An ungrouped follower moves by itself as part of the
                                    // cluster.
                                    group.Add(selectedEvents[next]);
                                }
                                next++;
                            }
                        }
                        else if (selectedEvents[i].Selected)
                        {
                            // An ungrouped leader starts its cluster alone; followers are gathered
                            // exactly as in the grouped case.
                            group.Add(selectedEvents[i]);
                            // if the current event has been processed, check if the next ones are as well
                            int next = i + 1;
                            while (next < selectedEvents.Count && processedEvents.Contains(selectedEvents[next]))
                            {
                                if (selectedEvents[next].IsGrouped)
                                {
                                    for (int j = 0; j < selectedEvents[next].Group.Count; j++)
                                    {
                                        bool mediaCheck = selectedEvents[next].ActiveTake.Media.Equals(selectedEvents[next].Group[j].ActiveTake.Media);
                                        bool startCheck = selectedEvents[next].Start.CompareTo(selectedEvents[next].Group[j].Start) < 1 &&
                                                          selectedEvents[next].End.CompareTo(selectedEvents[next].Group[j].Start) > -1;
                                        bool endCheck = selectedEvents[next].Start.CompareTo(selectedEvents[next].Group[j].End) < 1 &&
                                                        selectedEvents[next].End.CompareTo(selectedEvents[next].Group[j].End) > -1;
                                        bool insideCheck = selectedEvents[next].Start.CompareTo(selectedEvents[next].Group[j].Start) > -1 && selectedEvents[next].End.CompareTo(selectedEvents[next].Group[j].End) < 1;
                                        if (mediaCheck && (startCheck || endCheck || insideCheck))
                                        {
                                            group.Add(selectedEvents[next].Group[j]);
                                        }
                                    }
                                    // add the current event
                                    if (!group.Contains(selectedEvents[next]))
                                    {
                                        group.Add(selectedEvents[next]);
                                    }
                                }
                                else
                                {
                                    group.Add(selectedEvents[next]);
                                }
                                next++;
                            }
                        }
                        for (int j = 0; j < group.Count; j++)
                        {
                            // An event reached through several groups or cluster members would
                            // otherwise be shifted more than once, by more than its gap.
                            if (!adjusted.Contains(group[j]))
                            {
                                // The start moves left by the offset while the length is passed
                                // back unchanged, so the event slides instead of being trimmed.
                                group[j].AdjustStartLength(group[j].Start - offset, group[j].Length, false);
                                adjusted.Add(group[j]);
                            }
                        }
                    }
                }
                else
                {
                    // Same sort, marking and shifting as the whole-track branch, applied to the
                    // events that were already selected, which may lie on several tracks. Since
                    // the list is sorted across tracks, each gap is measured to the neighbour in
                    // time, whatever its track.
                    List<TrackEvent> processedEvents = new List<TrackEvent>(); // list of events that touch or overlap the previous event
                    selectedEvents.Sort(delegate (TrackEvent x, TrackEvent y)
                    {
                        return x.Start.CompareTo(y.Start);
                    });
                    for (int i = 0; i < selectedEvents.Count; i++)
                    {
                        if (i > 0 && selectedEvents[i].Start.CompareTo(selectedEvents[i - 1].End) < 1)
                        {
                            processedEvents.Add(selectedEvents[i]);
                            selectedEvents[i].Selected = false;
                        }
                    }
                    List<TrackEvent> adjusted = new List<TrackEvent>(); // stores events that have been adjusted
                    for (int i = 1; i < selectedEvents.Count; i++)
                    {
                        Timecode offset = selectedEvents[i].Start - selectedEvents[i - 1].End;
                        List<TrackEvent> group = new List<TrackEvent>();
                        if (selectedEvents[i].Selected && selectedEvents[i].IsGrouped)
                        {
                            for (int j = 0; j < selectedEvents[i].Group.Count; j++)
                            {
                                bool mediaCheck = selectedEvents[i].ActiveTake.Media.Equals(selectedEvents[i].Group[j].ActiveTake.Media);
                                bool startCheck = selectedEvents[i].Start.CompareTo(selectedEvents[i].Group[j].Start) < 1 &&
                                                  selectedEvents[i].End.CompareTo(selectedEvents[i].Group[j].Start) > -1;
                                bool endCheck = selectedEvents[i].Start.CompareTo(selectedEvents[i].Group[j].End) < 1 &&
                                                selectedEvents[i].End.CompareTo(selectedEvents[i].Group[j].End) > -1;
                                bool insideCheck = selectedEvents[i].Start.CompareTo(selectedEvents[i].Group[j].Start) > -1 && selectedEvents[i].End.CompareTo(selectedEvents[i].Group[j].End) < 1;
                                if (mediaCheck && (startCheck || endCheck || insideCheck))
                                {
                                    group.Add(selectedEvents[i].Group[j]);
                                }
                            }
                            // add the current event
                            if (!group.Contains(selectedEvents[i]))
                            {
                                group.Add(selectedEvents[i]);
                            }
                            // if the current event has been processed, check if the next ones are as well
                            int next = i + 1;
                            while (next < selectedEvents.Count && processedEvents.Contains(selectedEvents[next]))
                            {
                                if (selectedEvents[next].IsGrouped)
                                {
                                    for (int j = 0; j < selectedEvents[next].Group.Count; j++)
                                    {
                                        bool mediaCheck = selectedEvents[next].ActiveTake.Media.Equals(selectedEvents[next].Group[j].ActiveTake.Media);
                                        bool startCheck = selectedEvents[next].Start.CompareTo(selectedEvents[next].Group[j].Start) < 1 &&
                                                          selectedEvents[next].End.CompareTo(selectedEvents[next].Group[j].Start) > -1;
                                        bool endCheck = selectedEvents[next].Start.CompareTo(selectedEvents[next].Group[j].End) < 1 &&
                                                        selectedEvents[next].End.CompareTo(selectedEvents[next].Group[j].End) > -1;
                                        bool insideCheck = selectedEvents[next].Start.CompareTo(selectedEvents[next].Group[j].Start) > -1 && selectedEvents[next].End.CompareTo(selectedEvents[next].Group[j].End) < 1;
                                        if (mediaCheck && (startCheck || endCheck || insideCheck))
                                        {
                                            group.Add(selectedEvents[next].Group[j]);
                                        }
                                    }
                                    // add the current event
                                    if (!group.Contains(selectedEvents[next]))
                                    {
                                        group.Add(selectedEvents[next]);
                                    }
                                }
                                else
                                {
                                    group.Add(selectedEvents[next]);
                                }
                                next++;
                            }
                        }
                        else if (selectedEvents[i].Selected)
                        {
                            group.Add(selectedEvents[i]);
                            // if the current event has been processed, check if the next ones are as well
                            int next = i + 1;
                            while (next < selectedEvents.Count && processedEvents.Contains(selectedEvents[next]))
                            {
                                if (selectedEvents[next].IsGrouped)
                                {
                                    for (int j = 0; j < selectedEvents[next].Group.Count; j++)
                                    {
                                        bool mediaCheck = selectedEvents[next].ActiveTake.Media.Equals(selectedEvents[next].Group[j].ActiveTake.Media);
                                        bool startCheck = selectedEvents[next].Start.CompareTo(selectedEvents[next].Group[j].Start) < 1 &&
                                                          selectedEvents[next].End.CompareTo(selectedEvents[next].Group[j].Start) > -1;
                                        bool endCheck = selectedEvents[next].Start.CompareTo(selectedEvents[next].Group[j].End) < 1 &&
                                                        selectedEvents[next].End.CompareTo(selectedEvents[next].Group[j].End) > -1;
                                        bool insideCheck = selectedEvents[next].Start.CompareTo(selectedEvents[next].Group[j].Start) > -1 && selectedEvents[next].End.CompareTo(selectedEvents[next].Group[j].End) < 1;
                                        if (mediaCheck && (startCheck || endCheck || insideCheck))
                                        {
                                            group.Add(selectedEvents[next].Group[j]);
                                        }
                                    }
                                    // add the current event
                                    if (!group.Contains(selectedEvents[next]))
                                    {
                                        group.Add(selectedEvents[next]);
                                    }
                                }
                                else
                                {
                                    group.Add(selectedEvents[next]);
                                }
                                next++;
                            }
                        }
                        for (int j = 0; j < group.Count; j++)
                        {
                            if (!adjusted.Contains(group[j]))
                            {
                                group[j].AdjustStartLength(group[j].Start - offset, group[j].Length, false);
                                adjusted.Add(group[j]);
                            }
                        }
                    }
                }
                // reselects the selected events at the end:
                for (int i = 0; i < selectedEvents.Count; i++)
                {
                    // Restores the selection cleared on followers; in whole-track mode every event
                    // of that track ends up selected.
                    selectedEvents[i].Selected = true;
                }
            }
        }

        /// <summary>
        ///     Returns the localized string of the specified identifier
        ///     with the VegasUtilities prefix.
        /// </summary>
        /// <param name="id">identifier of the string</param>
        public static String LRZ(String id)
        {
            // For example "CloseGaps.title" is looked up as "VegasUtilities.CloseGaps.title".
            return Vegas.LRZ(String.Format("VegasUtilities.{0}", id));
        }
    }
}
