/*
 * Hosts the WPF ProjectNotes control in a dockable pane and keeps it in step with a
 * ProjectNotesList stored in the project's custom data under ProjectNotesListGUID. Each edit
 * raised by the control is applied to that list and written back with SetObject inside an
 * UndoBlock; where the shown set may change, RefreshNotes then clears the control and reinserts
 * the visible notes. Host events rebuild the display, rewrite stored timecodes or highlight the
 * notes at the playhead. Reads go through GetNotesListProtected, which stores an empty list when
 * none can be read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Windows;
using System.Windows.Threading;
using CalsaVel.Vegas;
using CalsaVel.Vegas.ProjectNotes;

namespace ProjectNotesHolder
{
    [DesignerCategory("Code")] // only needed when using the Visual Studio Designer 
    // use DockableControlWPF to define the user control
    public class ProjectNotesHolderView : DockableControlWPF
    {
        /// <summary>
        /// Label given to notes created from now on. It is set by the control's DefaultLabelChanged
        /// event and kept only in this pane, not in the project.
        /// </summary>
        String m_defaultLabel = "";
        /// <summary>
        /// Highest note ID seen by RefreshNotes, hidden notes included. projectNotes_NewNote
        /// pre-increments it, so with IDs 1, 2 and 7 stored the next note gets 8.
        /// </summary>
        int m_lastId;
        /// <summary>
        /// Color ID given to new notes, set through DefaultColorIDChanged; it starts at 0.
        /// </summary>
        int m_colorID;

        /// <summary>
        /// Stays null if its construction fails in the constructor. RefreshNotes, Dispose and the
        /// delete-all and preferences handlers check for null.
        /// </summary>
        ProjectNotes m_userControl;
        /// <summary>
        /// Ruler format the stored timecodes were last written in. HandleRulerFormatChanged needs
        /// it to know which format to convert from.
        /// </summary>
        RulerFormat preFormat;

        /// <summary>
        /// Builds the key "ProjectNotes." + id and passes it to Vegas.LRZ; the constructor uses it
        /// for the pane title.
        /// </summary>
        public static string LRZ(string id)
        {
            return (Vegas.LRZ(String.Format("ProjectNotes.{0}", id)));
        }

        /// <summary>
        /// Order of steps: preFormat is captured, the stored list is made to exist, and the control
        /// is built. The control is then filled by RefreshNotes and attached, and only after that
        /// are the control and host events hooked up. If the control throws, the constructor
        /// returns early, leaving m_userControl null with no child and no handlers.
        /// </summary>
        public ProjectNotesHolderView() : base(LRZ("ProjectNotesTitle"))
        {
            preFormat = myVegas.Project.Ruler.Format;

            // set the size of the floating window
            DefaultFloatingSize = new System.Drawing.Size(myVegas.UIScale(300), myVegas.UIScale(500));

            // Get Appropriate ProjectNotesList Object
            ProjectNotesList receivedProjectNotesList = GetNotesListProtected();
            if (receivedProjectNotesList == null)
            {
                receivedProjectNotesList = new ProjectNotesList();
                Vegas.COM.SuppressUndoBlockCheck(true);
                myVegas.Project.CustomData.SetObject(ProjectNotesList.ProjectNotesListGUID, receivedProjectNotesList);
                Vegas.COM.SuppressUndoBlockCheck(false);
            }

            // Create Usercontrol
            try {
                m_userControl = new ProjectNotes(myVegas);
            }
            catch (Exception exc)
            {
                myVegas.LogEvent("ProjectNotes Init Failed: " + exc.Message);
                return;
            }

            // Append Usercontrol (WPF control) to the dockable User Control
            RefreshNotes();
            SetWPFChild(m_userControl);

            // Set up Usercontrol event handlers
            m_userControl.ValueChanged += new ProjectNotes.ValueChangedDelegate(projectNotes_TextChanged);
            m_userControl.TimecodeChanged += new ProjectNotes.TimecodeChangedDelegate(projectNotes_TimecodeChanged);
            m_userControl.NewNote += new ProjectNotes.NewNoteDelegate(projectNotes_NewNote);
            m_userControl.DeleteItemRequest += new ProjectNotes.DeleteItemRequestDelegate(projectNotes_DeleteItem);
            m_userControl.DeleteAllRequest += new ProjectNotes.DeleteAllRequestDelegate(projectNotes_DeleteAll);
            m_userControl.HideResolvedChanged += new ProjectNotes.HideResolvedChangedDelegate(projectNotes_HideResolvedChanged);
            m_userControl.NoteResolvedChanged += new ProjectNotes.NoteResolvedChangedDelegate(projectNotes_NoteResolvedChanged);
            m_userControl.DefaultLabelChanged += new ProjectNotes.DefaultLabelChangedDelegate(projectNotes_DefaultLabelChanged);
            m_userControl.DefaultColorIDChanged += new ProjectNotes.DefaultColorIDChangedDelegate(projectNotes_DefaultColorIDChanged);
            m_userControl.LabelChanged += new ProjectNotes.LabelChangedDelegate(projectNotes_LabelChanged);
            m_userControl.ColorIDChanged += new ProjectNotes.ColorIDChangedDelegate(projectNotes_ColorIDChanged);

            // Handle Project and Environment Events
            myVegas.ProjectOpened += new EventHandler(HandleProjectOpened);
            myVegas.ProjectPropsChanged += new EventHandler(HandleProjectPropsChanged);
            myVegas.TimeCursorPositionChanged += new EventHandler(HandleTimeCursorPositionChanged);
            myVegas.RulerFormatChanged += new EventHandler(HandleRulerFormatChanged);
            myVegas.PlaybackStopped += new EventHandler(HandlePlaybackStopped);
            myVegas.PreferencesUpdated += new EventHandler(HandlePreferencesUpdate);
        }

        /// <summary>
        /// Removing fresh delegates works because C# matches delegates by target and method, so the
        /// handlers added in the constructor are detached. The null check covers a constructor that
        /// returned early. base.Dispose sits in finally so it runs even if a removal throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    if (myVegas != null && m_userControl != null)
                    {
                        // Remove event handlers for the custom user interface
                        m_userControl.ValueChanged -= new ProjectNotes.ValueChangedDelegate(projectNotes_TextChanged);
                        m_userControl.TimecodeChanged -= new ProjectNotes.TimecodeChangedDelegate(projectNotes_TimecodeChanged);
                        m_userControl.NewNote -= new ProjectNotes.NewNoteDelegate(projectNotes_NewNote);
                        m_userControl.DeleteItemRequest -= new ProjectNotes.DeleteItemRequestDelegate(projectNotes_DeleteItem);
                        m_userControl.DeleteAllRequest -= new ProjectNotes.DeleteAllRequestDelegate(projectNotes_DeleteAll);
                        m_userControl.HideResolvedChanged -= new ProjectNotes.HideResolvedChangedDelegate(projectNotes_HideResolvedChanged);
                        m_userControl.NoteResolvedChanged -= new ProjectNotes.NoteResolvedChangedDelegate(projectNotes_NoteResolvedChanged);
                        m_userControl.DefaultLabelChanged -= new ProjectNotes.DefaultLabelChangedDelegate(projectNotes_DefaultLabelChanged);
                        m_userControl.DefaultColorIDChanged -= new ProjectNotes.DefaultColorIDChangedDelegate(projectNotes_DefaultColorIDChanged);
                        m_userControl.LabelChanged -= new ProjectNotes.LabelChangedDelegate(projectNotes_LabelChanged);
                        m_userControl.ColorIDChanged -= new ProjectNotes.ColorIDChangedDelegate(projectNotes_ColorIDChanged);
                        myVegas.ProjectOpened -= new EventHandler(HandleProjectOpened);
                        myVegas.ProjectPropsChanged -= new EventHandler(HandleProjectPropsChanged);
                        myVegas.TimeCursorPositionChanged -= new EventHandler(HandleTimeCursorPositionChanged);
                        myVegas.RulerFormatChanged -= new EventHandler(HandleRulerFormatChanged);
                        myVegas.PlaybackStopped -= new EventHandler(HandlePlaybackStopped);
                        myVegas.PreferencesUpdated -= new EventHandler(HandlePreferencesUpdate);
                    }
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Always reports IDW_ProjectNotes; assigning the ID throws NotSupportedException.
        /// </summary>
        public override uint DockWindowID
        {
            get
            {
                return IDW_ProjectNotes;
            }
            set
            {
                throw new System.NotSupportedException();
            }
        }

        protected const uint IDW_ProjectNotes = 29;

        /// <summary>
        /// Reads the list stored under ProjectNotesListGUID, and logs a failed cast or any other
        /// exception as missing data. When nothing usable comes back, an empty list is created and
        /// stored so later reads find it, which means the result is never null. That write happens
        /// outside any UndoBlock, so it is bracketed by SuppressUndoBlockCheck(true) and (false).
        /// </summary>
        private ProjectNotesList GetNotesListProtected()
        {
            ProjectNotesList receivedProjectNotesList = null;

            try
            {
                receivedProjectNotesList = (ProjectNotesList)myVegas.Project.CustomData.GetObject(ProjectNotesList.ProjectNotesListGUID);
            }
            catch (Exception exc)
            {
                myVegas.LogEvent("Null or invalid persistant data; GetNotesListProtected(), exception: " + exc.Message);
            }

            if (receivedProjectNotesList == null)
            {
                receivedProjectNotesList = new ProjectNotesList();
                Vegas.COM.SuppressUndoBlockCheck(true);
                myVegas.Project.CustomData.SetObject(ProjectNotesList.ProjectNotesListGUID, receivedProjectNotesList);
                Vegas.COM.SuppressUndoBlockCheck(false);
            }

            return receivedProjectNotesList;
        }

        /// <summary>
        /// Adds a note at the edit cursor. Its ID is m_lastId + 1 and its timestamp is the local
        /// long date and long time joined by a space. Its timecode is the cursor position written
        /// in the current ruler format, and its color and label are the pane's current defaults.
        /// The new note is selected only after RefreshNotes, because the rebuild resets the
        /// control.
        /// </summary>
        void projectNotes_NewNote(object sender)
        {
            RulerFormat format = myVegas.Project.Ruler.Format;

            // Get Appropriate ProjectNotesList Object
            ProjectNotesList receivedProjectNotesList = GetNotesListProtected();
            if (receivedProjectNotesList == null)
            {
                using (UndoBlock undo = new UndoBlock("Set Project Metadata Notes"))
                {
                    receivedProjectNotesList = new ProjectNotesList();
                }
            }

            // Update ProjectMetaData Notes (in Undo Block)
            if (receivedProjectNotesList != null)
            {
                using (UndoBlock undo = new UndoBlock("Set Project Metadata Add Note"))
                {
                    DateTime now = DateTime.Now;
                    receivedProjectNotesList.AddNote(++m_lastId, now.ToLongDateString() + " " + now.ToLongTimeString(), "", myVegas.Transport.CursorPosition.ToString(format), m_colorID, m_defaultLabel);
                    myVegas.Project.CustomData.SetObject(ProjectNotesList.ProjectNotesListGUID, receivedProjectNotesList);
                    RefreshNotes();
                    m_userControl.SelectNote(m_lastId);
                }
            }
        }

        /// <summary>
        /// Clears the control, removes the note with this ID from the list and stores the list as
        /// one undo step. It then rebuilds the control and lets SelectTheNextOne pick a neighbour.
        /// </summary>
        void projectNotes_DeleteItem(object sender, int ID)
        {
            // Get Appropriate ProjectNotesList Object
            ProjectNotesList receivedProjectNotesList = GetNotesListProtected();

            // Delete Notes from List
            m_userControl.ResetNotes();
            receivedProjectNotesList.DeleteNote(ID);

            // Update ProjectMetaData Notes (in Undo Block)
            using (UndoBlock undo = new UndoBlock("Set Project Metadata Delete Note"))
            {
                myVegas.Project.CustomData.SetObject(ProjectNotesList.ProjectNotesListGUID, receivedProjectNotesList);
            }
            RefreshNotes();
            SelectTheNextOne(ID);
        }

        /// <summary>
        /// Walks the list from its end. The first item visited sets selectedId, and after that any
        /// ID above baseId but below the current choice replaces it. With IDs 1, 2, 4, 5 and baseId
        /// 3 the walk gives 5 and then 4, so 4 is selected. With IDs 1 and 2 the choice stays 2,
        /// the last item. An empty list leaves -1, and nothing is selected.
        /// </summary>
        void SelectTheNextOne(int baseId)
        {
            ProjectNotesList receivedProjectNotesList = GetNotesListProtected();
            int selectedId = -1;
            for (int i = receivedProjectNotesList.NoteList.Count - 1; i >= 0; i--) {
                ProjectNoteItem currentItem = receivedProjectNotesList.NoteList[i];
                if (selectedId == -1 || ((currentItem.ID > baseId) && (currentItem.ID < selectedId)))
                {
                    selectedId = currentItem.ID;
                }
            }
            if (selectedId != -1)
            {
                m_userControl.SelectNote(selectedId);
            }
        }

        /// <summary>
        /// Empties both the control and the stored list, saving the list in one undo step.
        /// RefreshNotes is not called, because ResetNotes has already cleared the control.
        /// </summary>
        void projectNotes_DeleteAll(object sender)
        {
            if (m_userControl != null)
            {
                // Get Appropriate ProjectNotesList Object
                ProjectNotesList receivedProjectNotesList = GetNotesListProtected();

                // Delete all Notes in ProjectNotesList
                m_userControl.ResetNotes();
                receivedProjectNotesList.Clear();

                // Update ProjectMetaData Notes (in Undo Block)
                using (UndoBlock undo = new UndoBlock("Set Project Metadata Delete All Notes"))
                {
                    myVegas.Project.CustomData.SetObject(ProjectNotesList.ProjectNotesListGUID, receivedProjectNotesList);
                }
            }
        }

        /// <summary>
        /// A newly opened project may use another ruler format, so preFormat is reset to it before
        /// the notes are shown.
        /// </summary>
        void HandleProjectOpened(object sender, EventArgs args)
        {
            preFormat = myVegas.Project.Ruler.Format;
            // Get ProjectNotes and emit them to m_userControl
            RefreshNotes();
        }

        /// <summary>
        /// Failures while rebuilding are logged instead of being passed back to the host event.
        /// </summary>
        void HandleProjectPropsChanged(object sender, EventArgs args)
        {
            try
            {
               RefreshNotes();
            }
            catch (Exception exc)
            {
                myVegas.LogEvent("Exception ProjectNotes HandleProjectPropsChanged: " + exc.Message);
            }
        }

        /// <summary>
        /// Converts the stored timecodes from preFormat to the new format with RewriteTimecodes.
        /// preFormat is updated even when the list is empty, so later conversions start from the
        /// right format. The project is written and the control rebuilt only when there are notes.
        /// </summary>
        void HandleRulerFormatChanged(object sender, EventArgs args)
        {
            ProjectNotesList receivedProjectNotesList = GetNotesListProtected();
            RulerFormat currentFormat = myVegas.Project.Ruler.Format;
            if (receivedProjectNotesList != null)
            {
                if (preFormat != currentFormat)
                {
                    receivedProjectNotesList.RewriteTimecodes(preFormat, currentFormat);
                    preFormat = currentFormat;
                    if (receivedProjectNotesList.NoteList.Count > 0)
                    {
                        using (UndoBlock undo = new UndoBlock("ProjectNotes: Update Timecode format"))
                        {
                            myVegas.Project.CustomData.SetObject(ProjectNotesList.ProjectNotesListGUID, receivedProjectNotesList);
                        }
                        RefreshNotes();
                    }
                }
            }
        }

        /// <summary>
        /// Highlights the notes whose timecode is the latest one not after the edit cursor, and
        /// keeps every note that shares it. With notes at 1s (ID 1), 3s (IDs 2 and 3) and 6s (ID 4)
        /// and the cursor at 4s, the result is IDs 2 and 3. targetTC starts at zero, so notes at
        /// zero match at once. If no note lies at or before the cursor, HighlightNote gets an empty
        /// list.
        /// </summary>
        void HandlePlaybackStopped(object sender, EventArgs args)
        {
            ProjectNotesList receivedProjectNotesList = GetNotesListProtected();
            if (receivedProjectNotesList != null)
            {
                Timecode cursorPos = myVegas.Transport.CursorPosition;
                Timecode targetTC = new Timecode("00:00:00.00");
                List<int> targetID = new List<int>();
                foreach (ProjectNoteItem currentItem in receivedProjectNotesList.NoteList)
                {
                    Timecode currentTC = Timecode.FromPositionString(currentItem.TimecodeMarker);
                    // Notes after the cursor are skipped.
                    if (cursorPos >= currentTC)
                    {
                        if (currentTC == targetTC)
                        {
                            targetID.Add(currentItem.ID); // There are more notes on the same timecode, don't break
                        }
                        // A later timecode discards all earlier matches.
                        if (currentTC > targetTC)
                        {
                            targetTC = currentTC;
                            targetID.Clear();
                            targetID.Add(currentItem.ID);
                        }
                    }
                }
                m_userControl.HighlightNote(targetID);
            }
        }

        /// <summary>
        /// Runs the same search as HandlePlaybackStopped, but against PlayCursorPosition and only
        /// while the transport is playing. The work is queued on the control's dispatcher with
        /// InvokeAsync, so it may run after the pane is disposed; that is why IsDisposed is checked
        /// inside the lock. Unlike the stop handler, an empty result leaves the current highlight
        /// as it is.
        /// </summary>
        void HandleTimeCursorPositionChanged(object sender, EventArgs args)
        {
            m_userControl.Dispatcher.InvokeAsync(new Action(() =>
            {
                // Needed to prevent multiple threads in the dispatcher
                lock (this)
                {
                    if (this.IsDisposed)
                        return;

                    if (myVegas.Transport.IsPlaying)
                    {
                        ProjectNotesList receivedProjectNotesList = GetNotesListProtected();
                        List<int> targetID = new List<int>();
                        if (receivedProjectNotesList != null)
                        {
                            Timecode cursorPos = myVegas.Transport.PlayCursorPosition;
                            Timecode targetTC = new Timecode("00:00:00.00");
                            foreach (ProjectNoteItem currentItem in receivedProjectNotesList.NoteList)
                            {
                                Timecode currentTC = Timecode.FromPositionString(currentItem.TimecodeMarker);
                                if (cursorPos >= currentTC)
                                {
                                    if (currentTC == targetTC)
                                    {
                                        targetID.Add(currentItem.ID); // There are more notes on the same timecode, don't break
                                    }
                                    if (currentTC > targetTC)
                                    {
                                        targetTC = currentTC;
                                        targetID.Clear();
                                        targetID.Add(currentItem.ID);
                                    }
                                }
                            }
                        }
                        if (targetID.Count > 0)
                        {
                            m_userControl.HighlightNote(targetID);
                        }
                    }
                }
            }));
        }

        /// <summary>
        /// Reinserts the notes and reloads the color combo so both reflect the updated preferences.
        /// </summary>
        void HandlePreferencesUpdate(object sender, EventArgs args)
        {
            RefreshNotes();
            if (m_userControl != null)
            {
                m_userControl.RefreshColorCombo();
            }
        }

        /// <summary>
        /// Rebuilds the control from the stored list. It clears the control, copies
        /// HideResolvedNotes, and inserts each note for which IsShown is true, passing its resolved
        /// state and its override color and label. m_lastId is raised over every note, shown or
        /// hidden, so a new note cannot reuse a hidden note's ID. Nothing happens while
        /// m_userControl is null.
        /// </summary>
        void RefreshNotes()
        {
            if (m_userControl != null)
            {
                ProjectNotesList receivedProjectNotesList = GetNotesListProtected();
                m_userControl.ResetNotes();
                if (receivedProjectNotesList != null)
                {
                    m_userControl.HideResolvedNotes = receivedProjectNotesList.HideResolvedNotes;
                    foreach (ProjectNoteItem currentItem in receivedProjectNotesList.NoteList)
                    {
                        if (receivedProjectNotesList.IsShown(currentItem))
                        {
                            m_userControl.InsertNote(currentItem.ID, currentItem.Timestamp, currentItem.TimecodeMarker, currentItem.Note, false, currentItem.Status == ProjectNoteStatus.resolved, currentItem.OverrideColorId, currentItem.OverrideLabel);
                        }
                        if (m_lastId < currentItem.ID)
                        {
                            m_lastId = currentItem.ID;
                        }
                    }
                }
                else
                {
                    receivedProjectNotesList = new ProjectNotesList();
                    Vegas.COM.SuppressUndoBlockCheck(true);
                    myVegas.Project.CustomData.SetObject(ProjectNotesList.ProjectNotesListGUID, receivedProjectNotesList);
                    Vegas.COM.SuppressUndoBlockCheck(false);
                    m_lastId = 0;
                }
            }
        }

        /// <summary>
        /// Stores the new text of the first note with this ID as one undo step, without rebuilding
        /// the control. An unknown ID changes nothing.
        /// </summary>
        void projectNotes_TextChanged(object sender, int ID, string newString)
        {
            ProjectNotesList receivedProjectNotesList = GetNotesListProtected();

            if (receivedProjectNotesList != null)
            {
                foreach (ProjectNoteItem currentItem in receivedProjectNotesList.NoteList)
                {
                    if (currentItem.ID == ID)
                    {
                        using (UndoBlock undo = new UndoBlock("Set Project Metadata Notes"))
                        {
                            currentItem.Note = newString;
                            myVegas.Project.CustomData.SetObject(ProjectNotesList.ProjectNotesListGUID, receivedProjectNotesList);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stores the edited timecode string as given, with no conversion to the ruler format. An
        /// unknown ID changes nothing.
        /// </summary>
        void projectNotes_TimecodeChanged(object sender, int ID, string newTimecode)
        {
            ProjectNotesList receivedProjectNotesList = GetNotesListProtected();

            if (receivedProjectNotesList != null)
            {
                foreach (ProjectNoteItem currentItem in receivedProjectNotesList.NoteList)
                {
                    if (currentItem.ID == ID)
                    {
                        using (UndoBlock undo = new UndoBlock("Set Project Metadata Timecodes"))
                        {
                            currentItem.TimecodeMarker = newTimecode;
                            myVegas.Project.CustomData.SetObject(ProjectNotesList.ProjectNotesListGUID, receivedProjectNotesList);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only a real change of the flag is stored, as its own undo step. A rebuild follows,
        /// because the set of shown notes changes.
        /// </summary>
        void projectNotes_HideResolvedChanged(object sender, bool hideResolved)
        {
            ProjectNotesList receivedProjectNotesList = GetNotesListProtected();
            if (receivedProjectNotesList != null)
            {
                if (receivedProjectNotesList.HideResolvedNotes != hideResolved)
                {
                    using (UndoBlock undo = new UndoBlock("ProjectNotes:  Change Hide Resolved State"))
                    {
                        receivedProjectNotesList.HideResolvedNotes = hideResolved;
                        myVegas.Project.CustomData.SetObject(ProjectNotesList.ProjectNotesListGUID, receivedProjectNotesList);
                        RefreshNotes();
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when the note already has the requested status. Otherwise the new status is
        /// stored as one undo step. The control is rebuilt only when resolved notes are hidden,
        /// since only then does the set of shown notes change.
        /// </summary>
        void projectNotes_NoteResolvedChanged(object sender, int ID, bool resolved)
        {
            ProjectNotesList receivedProjectNotesList = GetNotesListProtected();
            if (receivedProjectNotesList != null)
            {
                foreach (ProjectNoteItem currentItem in receivedProjectNotesList.NoteList)
                {
                    if (currentItem.ID == ID)
                    {
                        if (currentItem.Status == (resolved ? ProjectNoteStatus.resolved : ProjectNoteStatus.notresolved))  // Just to be sure...
                        {
                            break;
                        }
                        using (UndoBlock undo = new UndoBlock("Set Project Metadata Notes Resolved"))
                        {
                            currentItem.Status = resolved ? ProjectNoteStatus.resolved : ProjectNoteStatus.notresolved;
                            myVegas.Project.CustomData.SetObject(ProjectNotesList.ProjectNotesListGUID, receivedProjectNotesList);
                            if (receivedProjectNotesList.HideResolvedNotes)
                            {
                                RefreshNotes();
                            }
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Marks the label as user-overridden and stores it, in one undo step, on the first note
        /// with this ID.
        /// </summary>
        void projectNotes_LabelChanged(object sender, int ID, String newLabel)
        {
            ProjectNotesList receivedProjectNotesList = GetNotesListProtected();

            if (receivedProjectNotesList != null)
            {
                foreach (ProjectNoteItem currentItem in receivedProjectNotesList.NoteList)
                {
                    if (currentItem.ID == ID)
                    {
                        using (UndoBlock undo = new UndoBlock("Set Project Metadata Label"))
                        {
                            currentItem.UserOverrideLabel = true; 
                            currentItem.OverrideLabel = newLabel;
                            myVegas.Project.CustomData.SetObject(ProjectNotesList.ProjectNotesListGUID, receivedProjectNotesList);
                            break;
                        }
                    }
                }
            } 
        }

        /// <summary>
        /// Sets UseOverrideColor together with the new color ID, stored in one undo step, on the
        /// first note with this ID.
        /// </summary>
        void projectNotes_ColorIDChanged(object sender, int ID, int newColorID)
        {
            ProjectNotesList receivedProjectNotesList = GetNotesListProtected();

            if (receivedProjectNotesList != null)
            {
                foreach (ProjectNoteItem currentItem in receivedProjectNotesList.NoteList)
                {
                    if (currentItem.ID == ID)
                    {
                        using (UndoBlock undo = new UndoBlock("Set Project Metadata Label Color"))
                        {
                            currentItem.UseOverrideColor = true;
                            currentItem.OverrideColorId = newColorID;
                            myVegas.Project.CustomData.SetObject(ProjectNotesList.ProjectNotesListGUID, receivedProjectNotesList);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Affects only notes created later by projectNotes_NewNote; existing notes keep their
        /// labels.
        /// </summary>
        void projectNotes_DefaultLabelChanged(object sender, String newLabel)
        {
            m_defaultLabel = newLabel;
        }

        /// <summary>
        /// Likewise used only for notes created later.
        /// </summary>
        void projectNotes_DefaultColorIDChanged(object sender, int newColorID)
        {
            m_colorID = newColorID;
        }
    }
}
