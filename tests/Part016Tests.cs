/*
 * Tests for two parts of the host model: the project notes list and the display adapter list. Each
 * notes test starts from the same three-note list built by ThreeNotes, then checks storage in a
 * project's custom data, deletion by ID, filtering through IsShown and timecode rewriting across
 * ruler formats. The adapter test puts two adapters on Vegas.COM and reads them through
 * HardwareInfo.ReadAdapters. A finally block clears them again so later tests see none.
 */
using System.Collections.Generic;
using System.Linq;
using CalsaVel.Vegas;
using CalsaVel.Vegas.ProjectNotes;
using CalsaVel.Vegas.Update;
using Xunit;

namespace Tests
{
    /// <summary>A new host replaces the running one (Vegas.Instance): these tests run alone.</summary>
    [CollectionDefinition("Part016", DisableParallelization = true)]
    public class Part016Collection { }

    /// <summary>P2 hardware pane (025): adapters read from the host; P3 project notes (031): the notes list the pane keeps in the project's custom data.</summary>
    [Collection("Part016")]
    public class Part016Tests
    {
        /// <summary>
        /// IDs 1, 2 and 5 leave gaps, so deleting by ID gives a different result from deleting by
        /// position. AddNote takes ID, timestamp, note text, timecode, colour ID and label, the
        /// order the field checks read them back in.
        /// </summary>
        static ProjectNotesList ThreeNotes()
        {
            var list = new ProjectNotesList();
            list.AddNote(1, "t1", "first", "00:00:01.000", 2, "a");
            list.AddNote(2, "t2", "second", "00:00:02.500", 0, "");
            list.AddNote(5, "t5", "third", "00:01:00.000", 3, "b");
            return list;
        }

        [Fact]
        public void P3_NotesListSurvivesTheProjectsCustomData()
        {
            var project = new Project();
            ProjectNotesList list = ThreeNotes();
            list.NoteList[1].Status = ProjectNoteStatus.resolved;
            list.HideResolvedNotes = true;
            project.CustomData.SetObject(ProjectNotesList.ProjectNotesListGUID, list);
            // The deletion comes after SetObject, yet the checks below still find all three notes,
            // so the stored data must not follow later changes to the list.
            list.DeleteNote(1);

            var read = (ProjectNotesList)project.CustomData.GetObject(ProjectNotesList.ProjectNotesListGUID);
            Assert.Equal(new[] { 1, 2, 5 }, read.NoteList.Select(n => n.ID));
            Assert.True(read.HideResolvedNotes);
            Assert.Equal(ProjectNoteStatus.resolved, read.NoteList[1].Status);
            Assert.Equal(new object[] { "t5", "third", "00:01:00.000", 3, "b" },
                new object[] { read.NoteList[2].Timestamp, read.NoteList[2].Note, read.NoteList[2].TimecodeMarker, read.NoteList[2].OverrideColorId, read.NoteList[2].OverrideLabel });
        }

        [Fact]
        public void P3_NewNotesAreOpenAndDeleteGoesByIdNotPosition()
        {
            ProjectNotesList list = ThreeNotes();
            Assert.All(list.NoteList, n => Assert.Equal(ProjectNoteStatus.notresolved, n.Status));
            list.DeleteNote(2);
            // No note has ID 4, so this call leaves the list unchanged, as the next assertion
            // requires.
            list.DeleteNote(4);
            Assert.Equal(new[] { 1, 5 }, list.NoteList.Select(n => n.ID));
            list.Clear();
            Assert.Empty(list.NoteList);
        }

        [Fact]
        public void P3_ResolvedNotesAreListedUnlessHidden()
        {
            ProjectNotesList list = ThreeNotes();
            list.NoteList[0].Status = ProjectNoteStatus.resolved;
            // IsShown serves as the Where predicate; with HideResolvedNotes still false, the
            // resolved note 1 stays listed.
            Assert.Equal(new[] { 1, 2, 5 }, list.NoteList.Where(list.IsShown).Select(n => n.ID));
            list.HideResolvedNotes = true;
            Assert.Equal(new[] { 2, 5 }, list.NoteList.Where(list.IsShown).Select(n => n.ID));
        }

        [Fact]
        public void P3_RulerFormatChangeRewritesEveryTimecode()
        {
            ProjectNotesList list = ThreeNotes();
            list.RewriteTimecodes(RulerFormat.Time, RulerFormat.Seconds);
            Assert.Equal(new[] { "1.000", "2.500", "60.000" }, list.NoteList.Select(n => n.TimecodeMarker));
            list.RewriteTimecodes(RulerFormat.Seconds, RulerFormat.Time);
            Assert.Equal(new[] { "00:00:01.000", "00:00:02.500", "00:01:00.000" }, list.NoteList.Select(n => n.TimecodeMarker));
            // frames and SMPTE labels read back as the frames they count: no drift over a round of formats
            list.RewriteTimecodes(RulerFormat.Time, RulerFormat.Frames);
            // Sixty seconds give 1798 frames, not 1800, so the count is not simply seconds times
            // 30; 1 s and 2.5 s give 30 and 75.
            Assert.Equal(new[] { "30", "75", "1798" }, list.NoteList.Select(n => n.TimecodeMarker));
            list.RewriteTimecodes(RulerFormat.Frames, RulerFormat.SmpteNonDrop);
            // The labels count the same frames at 30 per label second: 75 is 2 × 30 + 15, giving
            // 00:00:02:15, and 1798 is 59 × 30 + 28, giving 00:00:59:28.
            Assert.Equal(new[] { "00:00:01:00", "00:00:02:15", "00:00:59:28" }, list.NoteList.Select(n => n.TimecodeMarker));
            list.RewriteTimecodes(RulerFormat.SmpteNonDrop, RulerFormat.Time);
            // Going from SMPTE to Time and back to Frames must land on the same counts as before,
            // which is the no-drift rule.
            list.RewriteTimecodes(RulerFormat.Time, RulerFormat.Frames);
            Assert.Equal(new[] { "30", "75", "1798" }, list.NoteList.Select(n => n.TimecodeMarker));
        }

        [Fact]
        public void P2_OneAdapterInfoPerAdapterTheHostReports()
        {
            var vegas = new Vegas();
            // Adapters is reached through the type name rather than an instance, so this list is
            // shared state, and the finally block resets it to null.
            Vegas.COM.Adapters = new List<DisplayAdapter>
            {
                new DisplayAdapter { Name = "first", Id = 0x100000001UL, VendorId = 0x10DE },
                new DisplayAdapter { Name = "second", Id = 7, VendorId = 0x8086 },
            };
            try
            {
                List<AdapterInfo> read = HardwareInfo.ReadAdapters(vegas);
                // Each entry prints as name/id/vendor in decimal: ID 0x100000001 must come back
                // whole as 4294967297, above the 32-bit range, and vendor 0x10DE reads back as
                // 4318.
                Assert.Equal(new[] { "first/4294967297/4318", "second/7/32902" }, read.Select(a => $"{a.uiName}/{a.id}/{a.vendorID}"));
            }
            finally { Vegas.COM.Adapters = null; }
        }
    }
}
