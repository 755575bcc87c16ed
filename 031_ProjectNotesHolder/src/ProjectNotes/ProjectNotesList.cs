// The project's notes list (library CalsaVel.Vegas.ProjectNotes):
// plain classes the notes pane keeps in the project's custom data.
using System;
using System.Collections.Generic;
using CalsaVel.Vegas;

namespace CalsaVel.Vegas.ProjectNotes
{
    public enum ProjectNoteStatus { notresolved, resolved }

    public class ProjectNoteItem
    {
        public int ID { get; set; }
        public string Timestamp { get; set; }
        public string TimecodeMarker { get; set; }
        public string Note { get; set; }
        public ProjectNoteStatus Status { get; set; }
        public int OverrideColorId { get; set; }
        public string OverrideLabel { get; set; }
        public bool UseOverrideColor { get; set; }
        public bool UserOverrideLabel { get; set; }
    }

    public class ProjectNotesList
    {
        // the key the list is kept under in the project's custom data
        public static readonly Guid ProjectNotesListGUID = new Guid("edf92d65-20be-4060-87fb-d73ab685c981");

        public List<ProjectNoteItem> NoteList { get; set; } = new List<ProjectNoteItem>();
        public bool HideResolvedNotes { get; set; }

        public void AddNote(int id, string timestamp, string note, string timecode, int colorId, string label)
        {
            NoteList.Add(new ProjectNoteItem { ID = id, Timestamp = timestamp, Note = note, TimecodeMarker = timecode, Status = ProjectNoteStatus.notresolved, OverrideColorId = colorId, OverrideLabel = label });
        }

        public void DeleteNote(int id)
        {
            NoteList.RemoveAll(item => item.ID == id);
        }

        public void Clear()
        {
            NoteList.Clear();
        }

        // a note the pane lists: all of them, or only the unresolved ones when resolved notes are hidden
        public bool IsShown(ProjectNoteItem currentItem)
        {
            return HideResolvedNotes == false || currentItem.Status == ProjectNoteStatus.notresolved;
        }

        // rewrites every note's timecode from the ruler format it was written in to the current one
        public void RewriteTimecodes(RulerFormat preFormat, RulerFormat currentFormat)
        {
            foreach (ProjectNoteItem currentItem in NoteList)
            {
                Timecode currentTC = Timecode.FromMilliseconds(Timecode.FromPositionString(currentItem.TimecodeMarker, preFormat).ToMilliseconds());
                currentItem.TimecodeMarker = currentTC.ToPositionString(currentFormat);
            }
        }
    }
}
