/*
 * Selects timeline events that end after the play cursor, optionally splitting events at the
 * cursor and regrouping the new pieces. The constructor stores the host and at once shows a
 * dialog. ShowCheckboxForm then clears every selection inside one undo block and runs the variant
 * chosen by the dialog's flags. The split variants snapshot all events, split, and treat any event
 * missing from the snapshot as a new piece. For each old group those pieces belonged to, they
 * build a fresh group, then delete every group with fewer than two members. The selected-track
 * variants split only the events under the cursor on selected tracks, plus every event grouped
 * with them on any track.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using static CalsaVel.Vegas.VideoEvent;
using File = System.IO.File;

namespace CalsaVel.Vegas.VegasUtilities
{
    /// <summary>
    /// All work runs from the constructor, so creating an instance opens the dialog and applies the
    /// edit.
    /// </summary>
    public class SelectAllAfterCursor
    {
        Vegas vegas;

        /// <summary>
        /// Returns the group's hash code, or 0 for an event that is not grouped.
        /// </summary>
        public int GetGroupHashIfExists(TrackEvent e1) {
            if (e1.IsGrouped) {
                return e1.Group.GetHashCode();
            }
            return 0;
        }

        /// <summary>
        /// Adds to the current selection without clearing it. The test is strict: an event ending
        /// exactly at the cursor is not selected, and one crossing the cursor is selected whole.
        /// </summary>
        public void DoSelectAllAfterCursor(Timecode cursorPosition)
        {
            foreach (Track track in vegas.Project.Tracks) {
                foreach (TrackEvent v in track.Events) {
                    if (v.End > cursorPosition) {
                        v.Selected = true;
                    }
                }
            }
        }
        public void SelectOnTracksAfterCursor(Timecode cursorPosition)
        {
            foreach (Track track in vegas.Project.Tracks) {
                if (track.Selected == true) {
                    foreach (TrackEvent v in track.Events) {
                        if (v.End > cursorPosition) {
                            v.Selected = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the same steps as SplitGroupsInHalfAndSelectForSelected, but the new groups hold
        /// only the new pieces, not the unsplit group members.
        /// </summary>
        public void SplitAndSelectForSelectedTracks(Timecode cursorPosition)
        {
            List<TrackEvent> unSplitEventList = new List<TrackEvent>();

            List<TrackEvent> splitEventList = new List<TrackEvent>();
            List<TrackEventGroup> newEventGroups = new List<TrackEventGroup>();
            List<TrackEvent> selectedEvents = new List<TrackEvent>();
            List<TrackEvent> selectedGroupedEvents = new List<TrackEvent>();
            foreach (Track track in vegas.Project.Tracks) {
                foreach (TrackEvent v in track.Events) {
                    // Snapshot taken before any split, so pieces created later can be found by
                    // their absence.
                    unSplitEventList.Add(v);
                }
            }
            foreach (Track track in vegas.Project.Tracks) {
                if (track.Selected == true) {
                    foreach (TrackEvent v in track.Events) {
                        // The bounds are inclusive, so an event that merely touches the cursor
                        // becomes a seed and pulls in its group. Such an event is not split,
                        // because the split test below is strict.
                        if (v.Start <= cursorPosition && v.End >= cursorPosition) {
                            selectedEvents.Add(v);
                        }
                    }
                }
            }
            foreach (TrackEvent selEvent in selectedEvents) {
                foreach (Track track in vegas.Project.Tracks) {
                    foreach (TrackEvent v in track.Events) {
                        // Expands each seed to every member of its group on all tracks, including
                        // unselected ones. Contains keeps duplicates out. The cost grows with
                        // seeds times events.
                        if ((v == selEvent || (selEvent.IsGrouped && v.Group == selEvent.Group)) && !selectedGroupedEvents.Contains(v)) {
                            selectedGroupedEvents.Add(v);
                        }
                    }
                }
            }
            foreach (TrackEvent v in selectedGroupedEvents) {
                if (v.End > cursorPosition && v.Start < cursorPosition) {
                    // The split offset is relative to the event start: an event starting at 10 s
                    // with the cursor at 14 s splits at 4 s.
                    v.Split(cursorPosition - v.Start);
                }
            }
            foreach (Track track in vegas.Project.Tracks) {
                foreach (TrackEvent v in track.Events) {
                    if (!unSplitEventList.Contains(v)) {
                        if (!splitEventList.Contains(v)) {
                            splitEventList.Add(v);
                        }
                        if (v.IsGrouped && !newEventGroups.Contains(v.Group)) {
                            newEventGroups.Add(v.Group);
                        }
                    }
                }
            }

            // Each old group that gained new pieces gets a fresh group, added to the project,
            // holding those pieces that still report the old group.
            foreach (TrackEventGroup newGroup in newEventGroups) {
                TrackEventGroup tempGroup = new TrackEventGroup(Project.ActiveProject);
                vegas.Project.TrackEventGroups.Add(tempGroup);
                foreach (TrackEvent v in splitEventList) {
                    if (v.Group == newGroup) {
                        tempGroup.Add(v);
                    }
                }
            }

            // ToList copies the groups so that removing from the project collection does not
            // disturb the loop. Groups of zero or one member are dropped, including a fresh group
            // that received a single piece.
            foreach (TrackEventGroup group in vegas.Project.TrackEventGroups.Cast<TrackEventGroup>().ToList()) {
                if (group.Count < 2) {
                    vegas.Project.TrackEventGroups.Remove(group);
                }
            }
            // Selects only on selected tracks, so grouped pieces split on unselected tracks stay
            // unselected.
            SelectOnTracksAfterCursor(cursorPosition);

        }


        /// <summary>
        /// Splits every event crossing the cursor on all tracks and regroups the new pieces, but
        /// selects nothing; the caller selects afterwards.
        /// </summary>
        public void SplitAndSelect(Timecode cursorPosition)
        {
            List<TrackEvent> unSplitEventList = new List<TrackEvent>();
            foreach (Track track in vegas.Project.Tracks) {
                foreach (TrackEvent v in track.Events) {
                    unSplitEventList.Add(v);
                }
            }
            List<TrackEvent> splitEventList = new List<TrackEvent>();
            foreach (Track track in vegas.Project.Tracks) {
                foreach (TrackEvent v in track.Events) {
                    if (v.End > cursorPosition && v.Start < cursorPosition) {
                        v.Split(cursorPosition - v.Start);
                    }
                    if (!unSplitEventList.Contains(v)) {
                        splitEventList.Add(v);
                    }
                }
            }

            List<TrackEventGroup> newEventGroups = new List<TrackEventGroup>();
            foreach(TrackEvent v in splitEventList) {
                if (v.IsGrouped && !newEventGroups.Contains(v.Group)) {
                    newEventGroups.Add(v.Group);
                }
            }

            foreach (TrackEventGroup newGroup in newEventGroups) {
                TrackEventGroup tempGroup = new TrackEventGroup(Project.ActiveProject);
                vegas.Project.TrackEventGroups.Add(tempGroup);
                foreach (TrackEvent v in splitEventList) {
                    if (v.Group == newGroup) {
                        tempGroup.Add(v);
                    }
                }
            }

            foreach (TrackEventGroup group in vegas.Project.TrackEventGroups.Cast<TrackEventGroup>().ToList()) {
                if (group.Count < 2) {
                    vegas.Project.TrackEventGroups.Remove(group);
                }
            }

            

        }
        /// <summary>
        /// Returns without changes when the dialog is not confirmed. Split false selects without
        /// splitting, on all tracks or selected tracks, and ignores OldGrouping. Once those cases
        /// have returned, OldGrouping picks between the two split strategies. For example,
        /// AllTracks false, Split true and OldGrouping false runs
        /// SplitGroupsInHalfAndSelectForSelected. A combination matching no branch leaves only the
        /// deselection.
        /// </summary>
        public void ShowCheckboxForm()
        {
            SelectAllAfterCursorDialog dlg = new SelectAllAfterCursorDialog(vegas);
            dlg.ShowDialog();
            if (dlg.Okay)
            {using (new UndoBlock(vegas.Project, "SelectAfterCursor"))
                {
                    // Clearing first makes the final selection consist only of what the chosen
                    // branch selects.
                    DeselectAllEvents();


                if (dlg.AllTracks == true && dlg.Split == false)
                {
                    DoSelectAllAfterCursor(vegas.Transport.CursorPosition);
                    // Returning inside the using still disposes the UndoBlock, so each branch ends
                    // as one undo step.
                    return;
                }
                if (dlg.AllTracks == false && dlg.Split == false)
                {
                    SelectOnTracksAfterCursor(vegas.Transport.CursorPosition);
                    return;
                }

                if (dlg.AllTracks == true && dlg.OldGrouping == true)
                {
                    SplitAndSelect(vegas.Transport.CursorPosition);
                    DoSelectAllAfterCursor(vegas.Transport.CursorPosition);
                    return;
                }
                if (dlg.AllTracks == false && dlg.OldGrouping == true)
                {
                    SplitAndSelectForSelectedTracks(vegas.Transport.CursorPosition);
                    return;
                }

                if (dlg.AllTracks == true && dlg.OldGrouping == false)
                {
                    SplitGroupsAtCursor4thOption(vegas.Transport.CursorPosition);
                    DoSelectAllAfterCursor(vegas.Transport.CursorPosition);
                    return;
                }

                if (dlg.AllTracks == false && dlg.OldGrouping == false)
                {
                    SplitGroupsInHalfAndSelectForSelected(vegas.Transport.CursorPosition);
                    return;
                }
            }
            }

        }

        /// <summary>
        /// Builds each fresh group from the seeds, their group members and the new pieces, keeping
        /// only those that end after the cursor. A grouped event lying wholly after the cursor
        /// therefore joins the new group, while the left part of a split event, which ends at the
        /// cursor, does not.
        /// </summary>
        public void SplitGroupsInHalfAndSelectForSelected(Timecode cursorPosition)
        {
            List<TrackEvent> unSplitEventList = new List<TrackEvent>();

            List<TrackEvent> splitEventList = new List<TrackEvent>();
            List<TrackEventGroup> newEventGroups = new List<TrackEventGroup>();
            List<TrackEvent> selectedEvents = new List<TrackEvent>();
            List<TrackEvent> selectedGroupedEvents = new List<TrackEvent>();
            foreach (Track track in vegas.Project.Tracks) {
                foreach (TrackEvent v in track.Events) {
                    unSplitEventList.Add(v);
                }
            }
            foreach (Track track in vegas.Project.Tracks) {
                if (track.Selected == true) {
                    foreach (TrackEvent v in track.Events) {
                        if (v.Start <= cursorPosition && v.End >= cursorPosition) {
                            selectedEvents.Add(v);
                        }
                    }
                }
            }
            foreach (TrackEvent selEvent in selectedEvents) {
                foreach (Track track in vegas.Project.Tracks) {
                    foreach (TrackEvent v in track.Events) {
                        if ((v == selEvent || (selEvent.IsGrouped && v.Group == selEvent.Group)) && !selectedGroupedEvents.Contains(v)) {
                            selectedGroupedEvents.Add(v);
                        }
                    }
                }
            }
            foreach (TrackEvent v in selectedGroupedEvents) {
                if (v.End > cursorPosition && v.Start < cursorPosition) {
                    v.Split(cursorPosition - v.Start);
                }
            }
            foreach (Track track in vegas.Project.Tracks) {
                foreach (TrackEvent v in track.Events) {
                    if (!unSplitEventList.Contains(v)) {
                        if (!splitEventList.Contains(v)) {
                            splitEventList.Add(v);
                            // New pieces are appended here so the regrouping loop below can see
                            // them.
                            selectedGroupedEvents.Add(v);
                        }

                        if (v.IsGrouped && !newEventGroups.Contains(v.Group)) {
                            newEventGroups.Add(v.Group);
                        }
                    }
                }
            }

            foreach (TrackEventGroup newGroup in newEventGroups) {
                TrackEventGroup tempGroup = new TrackEventGroup(Project.ActiveProject);
                vegas.Project.TrackEventGroups.Add(tempGroup);
                foreach (TrackEvent v in selectedGroupedEvents) {
                    if (v.Group == newGroup && v.End > cursorPosition) {
                        tempGroup.Add(v);
                    }
                }
            }

            foreach (TrackEventGroup group in vegas.Project.TrackEventGroups.Cast<TrackEventGroup>().ToList()) {
                if (group.Count < 2) {
                    vegas.Project.TrackEventGroups.Remove(group);
                }
            }
            SelectOnTracksAfterCursor(cursorPosition);

        }


        /// <summary>
        /// Splits every event crossing the cursor on all tracks, then collects every event ending
        /// after the cursor, whether new piece or untouched. Each old group represented among them
        /// gets a fresh group of those events.
        /// </summary>
        public void SplitGroupsAtCursor4thOption(Timecode cursorPosition)
        {
            List<TrackEvent> splitEventList = new List<TrackEvent>();
            foreach (Track track in vegas.Project.Tracks) {
                foreach (TrackEvent v in track.Events) {
                    if (v.End > cursorPosition && v.Start < cursorPosition) {
                        v.Split(cursorPosition - v.Start);
                    }
                    if (v.End > cursorPosition) {
                        splitEventList.Add(v);
                    }
                }
            }

            List<TrackEventGroup> newEventGroups = new List<TrackEventGroup>();
            foreach (TrackEvent v in splitEventList) {
                if (!newEventGroups.Contains(v.Group) && v.IsGrouped) {
                    newEventGroups.Add(v.Group);
                }
            }

            foreach (TrackEventGroup newGroup in newEventGroups) {
                TrackEventGroup tempGroup = new TrackEventGroup(Project.ActiveProject);
                vegas.Project.TrackEventGroups.Add(tempGroup);
                foreach (TrackEvent v in splitEventList) {
                    if (v.Group == newGroup) {
                        tempGroup.Add(v);
                    }
                }
            }

            foreach (TrackEventGroup group in vegas.Project.TrackEventGroups.Cast<TrackEventGroup>().ToList()) {
                if (group.Count < 2) {
                    vegas.Project.TrackEventGroups.Remove(group);
                }
            }
        }

        /// <summary>
        /// Clears the selection flag of every event on every track; track selection is left
        /// unchanged.
        /// </summary>
        public void DeselectAllEvents()
        {
            foreach (Track track in vegas.Project.Tracks) {
                foreach (TrackEvent v in track.Events) {
                    v.Selected = false;
                }
            }
        }
        /// <summary>
        /// ShowCheckboxForm is modal, so the constructor returns only after the dialog closes and
        /// any edit is applied.
        /// </summary>
        public SelectAllAfterCursor(Vegas vegas)
        {
            this.vegas = vegas;
            ShowCheckboxForm();
        }
    }
}
