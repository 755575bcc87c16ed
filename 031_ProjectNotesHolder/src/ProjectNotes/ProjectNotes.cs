// The notes pane's WPF control (library CalsaVel.Vegas.ProjectNotes):
// a tool row (new note, delete all, hide resolved, default label and colour) over one row per note.
// It only shows notes and reports edits through its events; the holder keeps the list.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CalsaVel.Vegas;

namespace CalsaVel.Vegas.ProjectNotes
{
    /// <summary>
    /// Builds every row in code and reports each edit through one of its events with the note's ID.
    /// It changes no note data itself, and the filling flag keeps changes made in code from coming
    /// back as events.
    /// </summary>
    public class ProjectNotes : UserControl
    {
        /// <summary>
        /// Per-note delegates carry the note's ID, as captured when InsertNote built the row;
        /// pane-wide ones carry only the sender and the new value.
        /// </summary>
        public delegate void ValueChangedDelegate(object sender, int ID, string newString);
        public delegate void TimecodeChangedDelegate(object sender, int ID, string newTimecode);
        public delegate void LabelChangedDelegate(object sender, int ID, string newLabel);
        public delegate void NewNoteDelegate(object sender);
        public delegate void DeleteAllRequestDelegate(object sender);
        public delegate void DeleteItemRequestDelegate(object sender, int ID);
        public delegate void HideResolvedChangedDelegate(object sender, bool hideResolved);
        public delegate void NoteResolvedChangedDelegate(object sender, int ID, bool resolved);
        public delegate void DefaultLabelChangedDelegate(object sender, string newLabel);
        public delegate void DefaultColorIDChangedDelegate(object sender, int newColorID);
        public delegate void ColorIDChangedDelegate(object sender, int ID, int newColorID);

        /// <summary>
        /// Text edits are raised on LostFocus, so a change is reported once, when the box loses
        /// focus, and also when the text did not change.
        /// </summary>
        public event ValueChangedDelegate ValueChanged;
        public event TimecodeChangedDelegate TimecodeChanged;
        public event LabelChangedDelegate LabelChanged;
        public event NewNoteDelegate NewNote;
        public event DeleteAllRequestDelegate DeleteAllRequest;
        public event DeleteItemRequestDelegate DeleteItemRequest;
        public event HideResolvedChangedDelegate HideResolvedChanged;
        public event NoteResolvedChangedDelegate NoteResolvedChanged;
        public event DefaultLabelChangedDelegate DefaultLabelChanged;
        public event DefaultColorIDChangedDelegate DefaultColorIDChanged;
        public event ColorIDChangedDelegate ColorIDChanged;

        // label colours by colour id; 0 is no colour
        static readonly Color[] LabelColors = { Colors.Transparent, Colors.IndianRed, Colors.Orange, Colors.Gold, Colors.MediumSeaGreen, Colors.SteelBlue, Colors.MediumPurple, Colors.Gray };

        /// <summary>
        /// Keeps the controls of a row that later calls need: Frame for scrolling and highlighting,
        /// Note for focus, and Color for rebuilding the swatches.
        /// </summary>
        class NoteRow
        {
            public Border Frame;
            public TextBox Note;
            public ComboBox Color;
        }

        readonly Vegas myVegas;
        readonly StackPanel notesPanel = new StackPanel();
        readonly CheckBox hideResolved = new CheckBox { Content = LRZ("HideResolved"), Margin = new Thickness(4) };
        readonly TextBox defaultLabel = new TextBox { MinWidth = 60, Margin = new Thickness(4) };
        readonly ComboBox defaultColor = new ComboBox { Margin = new Thickness(4) };
        /// <summary>
        /// Rows by note ID, used by SelectNote, HighlightNote and RefreshColorCombo. It holds the
        /// same rows that notesPanel shows.
        /// </summary>
        readonly Dictionary<int, NoteRow> rows = new Dictionary<int, NoteRow>();
        /// <summary>
        /// True while code sets a check box or combo. The guarded handlers then raise nothing, so
        /// only user changes become events.
        /// </summary>
        bool filling;

        /// <summary>
        /// Prefixes the key, so LRZ("NewNote") looks up "ProjectNotes.NewNote".
        /// </summary>
        static string LRZ(string id)
        {
            return Vegas.LRZ(String.Format("ProjectNotes.{0}", id));
        }

        public ProjectNotes(Vegas vegas)
        {
            myVegas = vegas;
            Button newNote = new Button { Content = LRZ("NewNote"), Margin = new Thickness(4) };
            // Only raises NewNote; no row is added here.
            newNote.Click += (s, e) => NewNote?.Invoke(this);
            Button deleteAll = new Button { Content = LRZ("DeleteAll"), Margin = new Thickness(4) };
            deleteAll.Click += (s, e) => DeleteAllRequest?.Invoke(this);
            // Guarded by filling, so setting HideResolvedNotes in code does not echo back as
            // HideResolvedChanged.
            hideResolved.Checked += (s, e) => { if (!filling) HideResolvedChanged?.Invoke(this, true); };
            hideResolved.Unchecked += (s, e) => { if (!filling) HideResolvedChanged?.Invoke(this, false); };
            defaultLabel.LostFocus += (s, e) => DefaultLabelChanged?.Invoke(this, defaultLabel.Text);
            // Filled before its SelectionChanged handler is attached, so the initial selection of
            // colour 0 raises nothing.
            FillColorCombo(defaultColor, 0);
            defaultColor.SelectionChanged += (s, e) => { if (!filling) DefaultColorIDChanged?.Invoke(this, defaultColor.SelectedIndex); };

            WrapPanel tools = new WrapPanel();
            foreach (UIElement element in new UIElement[] { newNote, deleteAll, hideResolved, new TextBlock { Text = LRZ("DefaultLabel"), Margin = new Thickness(4) }, defaultLabel, defaultColor })
                tools.Children.Add(element);
            // Tools are docked at the top. The scroll viewer is the last child, so it fills the
            // rest, and a long note list scrolls under the fixed tool row.
            DockPanel root = new DockPanel();
            DockPanel.SetDock(tools, Dock.Top);
            root.Children.Add(tools);
            root.Children.Add(new ScrollViewer { Content = notesPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = root;
        }

        /// <summary>
        /// The getter counts an unset (null) IsChecked as false; the setter raises no event.
        /// </summary>
        public bool HideResolvedNotes
        {
            get { return hideResolved.IsChecked == true; }
            set { filling = true; hideResolved.IsChecked = value; filling = false; }
        }

        /// <summary>
        /// Adds one swatch per LabelColors entry, so an item's index equals its colour id. An id
        /// outside the table selects 0: with 8 colours, 9 or -1 gives 0.
        /// </summary>
        void FillColorCombo(ComboBox combo, int colorId)
        {
            filling = true;
            // Clearing the items and then setting SelectedIndex both raise SelectionChanged;
            // filling keeps those from being reported.
            combo.Items.Clear();
            foreach (Color color in LabelColors)
                combo.Items.Add(new Border { Width = 24, Height = 12, Background = new SolidColorBrush(color), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) });
            combo.SelectedIndex = colorId >= 0 && colorId < LabelColors.Length ? colorId : 0;
            filling = false;
        }

        /// <summary>
        /// Rebuilds every combo with fresh brushes and keeps each one's current selection. The
        /// guarded handlers raise nothing while this runs.
        /// </summary>
        public void RefreshColorCombo()
        {
            FillColorCombo(defaultColor, defaultColor.SelectedIndex);
            foreach (NoteRow row in rows.Values)
                FillColorCombo(row.Color, row.Color.SelectedIndex);
        }

        /// <summary>
        /// Removes only the note rows; the tool row's check box, label and colour stay as they are.
        /// </summary>
        public void ResetNotes()
        {
            notesPanel.Children.Clear();
            rows.Clear();
        }

        /// <summary>
        /// Rows are appended, so the display order is the order of the calls. The timestamp is
        /// shown as plain text, and every handler captures id, so its event names this note.
        /// </summary>
        public void InsertNote(int id, string timestamp, string timecode, string note, bool select, bool resolved, int colorId, string label)
        {
            NoteRow row = new NoteRow();
            CheckBox resolvedBox = new CheckBox { IsChecked = resolved, ToolTip = LRZ("Resolved"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2) };
            // IsChecked is set in the initializer, before these handlers exist, so building a
            // resolved row raises nothing. Later changes are not guarded by filling.
            resolvedBox.Checked += (s, e) => NoteResolvedChanged?.Invoke(this, id, true);
            resolvedBox.Unchecked += (s, e) => NoteResolvedChanged?.Invoke(this, id, false);
            TextBox timecodeBox = new TextBox { Text = timecode, MinWidth = 80, Margin = new Thickness(2) };
            timecodeBox.LostFocus += (s, e) => TimecodeChanged?.Invoke(this, id, timecodeBox.Text);
            TextBox labelBox = new TextBox { Text = label, MinWidth = 60, Margin = new Thickness(2) };
            labelBox.LostFocus += (s, e) => LabelChanged?.Invoke(this, id, labelBox.Text);
            row.Color = new ComboBox { Margin = new Thickness(2) };
            // Filled before the handler is attached, so the initial colour raises no
            // ColorIDChanged.
            FillColorCombo(row.Color, colorId);
            row.Color.SelectionChanged += (s, e) => { if (!filling) ColorIDChanged?.Invoke(this, id, row.Color.SelectedIndex); };
            Button delete = new Button { Content = "X", ToolTip = LRZ("DeleteNote"), Margin = new Thickness(2) };
            delete.Click += (s, e) => DeleteItemRequest?.Invoke(this, id);
            row.Note = new TextBox { Text = note, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2) };
            row.Note.LostFocus += (s, e) => ValueChanged?.Invoke(this, id, row.Note.Text);

            WrapPanel header = new WrapPanel();
            foreach (UIElement element in new UIElement[] { resolvedBox, timecodeBox, labelBox, row.Color, delete, new TextBlock { Text = timestamp, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2) } })
                header.Children.Add(element);
            StackPanel body = new StackPanel();
            body.Children.Add(header);
            body.Children.Add(row.Note);
            row.Frame = new Border { Child = body, BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = Brushes.Gray, Padding = new Thickness(2) };
            // The indexer replaces an entry for an ID already present instead of throwing as Add
            // would.
            rows[id] = row;
            notesPanel.Children.Add(row.Frame);
            if (select)
                SelectNote(id);
        }

        /// <summary>
        /// An unknown ID does nothing. BringIntoView scrolls the enclosing ScrollViewer to the row,
        /// then the note text gets focus.
        /// </summary>
        public void SelectNote(int id)
        {
            NoteRow row;
            if (rows.TryGetValue(id, out row))
            {
                row.Frame.BringIntoView();
                row.Note.Focus();
            }
        }

        /// <summary>
        /// Sets every row: rows whose ID is listed get the system highlight and the others are
        /// cleared. So each call replaces the previous highlight, and an empty list clears it.
        /// </summary>
        public void HighlightNote(List<int> ids)
        {
            foreach (KeyValuePair<int, NoteRow> row in rows)
                row.Value.Frame.Background = ids.Contains(row.Key) ? SystemColors.HighlightBrush : Brushes.Transparent;
        }
    }
}
