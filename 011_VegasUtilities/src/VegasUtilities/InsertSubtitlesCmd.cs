/*
 * Runs a modal dialog that reads a subtitle file and turns each entry into a timed title event on
 * a new video track. The constructor collects the title generator's preset names before the
 * designer code builds the combo box from them. Browsing fills the read-only path box. OK parses
 * the file into the shared subtitles list of (start, end, length, text) tuples and then builds
 * events from that list inside one undo block. The parsers share the hasError flag, which stops
 * reading and discards the whole list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using CalsaVel.RaldaVo.Skins;
using CalsaVel.Vegas;
using CalsaVel.Vegas.VegasUtilities;

namespace VegasUtilities
{
	public class InsertSubtitlesCmd : Form
	{
		/// <summary>
		/// Assigned from the path box when OK is pressed with a path that passes CheckPath, then
		/// handed to ProcessingContent.
		/// </summary>
		string path = "no path";
		/// <summary>
		/// Name of the generator preset used for every new title; kept in step with the combo box
		/// selection.
		/// </summary>
		string preset = "no preset";
		/// <summary>
		/// Starts as the user's documents folder, which InitializeComponent shows in the path box;
		/// later holds the browsed or typed path.
		/// </summary>
		string pathToCheck = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
		Vegas m_Vegas;
        Project m_Proj;
		/// <summary>
		/// Duration given to each plain-text line, which also sets how far apart consecutive lines
		/// start.
		/// </summary>
		readonly Timecode DEFAULT_LENGTH = new Timecode("00:00:05.000");
		/// <summary>
		/// Filled before InitializeComponent runs, because the combo box items come from this list.
		/// </summary>
		List<String> presetName = new List<String>();
        /// <summary>
        /// Each entry holds start, end, length and text in that order; set to null when a parse
        /// fails, and AddToTrack then does nothing.
        /// </summary>
        List<Tuple<Timecode, Timecode, Timecode, String>> subtitles = new List<Tuple<Timecode, Timecode, Timecode, String>>();
        /// <summary>
        /// Set by the CSV and SRT parsers when a time range or index is invalid; every read loop
        /// checks it and stops at the next line.
        /// </summary>
        bool hasError;
        /// <summary>
        /// True once the first line of a .txt file matches the region-list header, switching later
        /// lines to tab-separated parsing.
        /// </summary>
        bool isRegionList;

		public InsertSubtitlesCmd(Vegas myVegas)
		{
            m_Vegas = myVegas;
            m_Proj = m_Vegas.Project;

			// Get subtitles preset.
			PlugInNode plugInNode = m_Vegas.Generators.FindChildByUniqueID("{Svfx:com.vegascreativesoftware:titlesandtext}");
			// The presets must be read before InitializeComponent so that the combo box has items
			// when the designer selects an index.
			EffectPresets effectPresets = plugInNode.Presets;	
			SetUpSubtitlesPreset(effectPresets);

			// SetUpUserSettings and the skin and string setup all touch controls, so they must run
			// after the controls exist.
			InitializeComponent();
			SetUpUserSettings();
            
			SetupSkins();
			SetupDialogStrings();
		}

        private void InsertSubtitlesCmd_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Copies the preset names in enumeration order, so a combo box index refers to the same
        /// preset as its position in this collection.
        /// </summary>
        void SetUpSubtitlesPreset(EffectPresets effectPresets)
        {
            foreach (EffectPreset preset in effectPresets)
            {
                presetName.Add(preset.Name);
            }
        }
		/// <summary>
		/// Restores the saved preset index only when the "use default" preference is on. Because
		/// the SelectedIndexChanged handler is already attached, a change here also updates preset.
		/// </summary>
		void SetUpUserSettings()
		{
			my_DefaultPreset.Checked = m_Vegas.GetPreference(TPreferenceBOOLType.PROJE_UseDefaultsInSubtitlesDlg);
			if (my_DefaultPreset.Checked)
				my_PresetComboBox.SelectedIndex = m_Vegas.GetPreference(TPreferenceIntType.PROJE_SubtitlesDefaultPresetIndex);
			else
				my_PresetComboBox.SelectedIndex = 52;

		}
		/// <summary>
		/// Gives each control the skin palette: dark form background, light input and button
		/// backgrounds, and window-text foregrounds.
		/// </summary>
		void SetupSkins()
		{
			CalsaVel.Vegas.InterfaceType interfaceType = default(InterfaceType);
			if (m_Vegas != null)
				m_Vegas.GetInterfaceType(out interfaceType);

			BackColor = Skins.Colors.ControlDark;

			my_FilePathLabel.ForeColor = Skins.Colors.WindowText;
			my_DirectoryTextBox.BackColor = Skins.Colors.ControlLightLight;
			my_DirectoryTextBox.ForeColor = Skins.Colors.WindowText;
			my_browse.BackColor = Skins.Colors.ControlLightLight;
			my_browse.ForeColor = Skins.Colors.WindowText;

			my_PresetLabel.ForeColor = Skins.Colors.WindowText;
			my_PresetComboBox.BackColor = Skins.Colors.ControlLightLight;
			my_PresetComboBox.ForeColor = Skins.Colors.WindowText;
			my_DefaultPreset.ForeColor = Skins.Colors.WindowText;
			my_DefaultPreset.FlatAppearance.CheckedBackColor = Skins.Colors.ControlDark;


			my_ok.BackColor = Skins.Colors.ControlLightLight;
			my_ok.ForeColor = Skins.Colors.WindowText;
			my_cancel.BackColor = Skins.Colors.ControlLightLight;
			my_cancel.ForeColor = Skins.Colors.WindowText;
		}
		/// <summary>
		/// Replaces the designer's placeholder texts with localized strings and sets the window
		/// title.
		/// </summary>
		void SetupDialogStrings()
		{
			my_FilePathLabel.Text   		= InsertSubtitlesCmd.LRZ("Label.Folder");
			my_browse.Text 					= InsertSubtitlesCmd.LRZ("Button.Browse");
			my_PresetLabel.Text 			= InsertSubtitlesCmd.LRZ("Label.Preset");
			my_ok.Text 						= InsertSubtitlesCmd.LRZ("Button.ok");
			my_cancel.Text 					= InsertSubtitlesCmd.LRZ("Button.cancel");
			my_DefaultPreset.Text 			= InsertSubtitlesCmd.LRZ("InsertSubtitlesFromRegions.DefaultPreset");
			// Set window title.
			Text = InsertSubtitlesCmd.LRZ("InsertSubtitles.title");
			// Reads the current selection once directly. SelectedIndexChanged does not fire when
			// SetUpUserSettings leaves the index unchanged, so preset would otherwise keep its
			// placeholder.
			preset = (String)my_PresetComboBox.SelectedItem;
		}

		/// <summary>
		/// Prefixes the id with "VegasUtilities." before the localization lookup, so "Button.ok" is
		/// looked up as "VegasUtilities.Button.ok".
		/// </summary>
		static public String LRZ(String id)
		{
			return Vegas.LRZ(String.Format("VegasUtilities.{0}", id), null);
		}

        /// <summary>
        /// Accepts only an existing file whose path ends in .txt, .csv or .srt. The suffix test is
        /// case-sensitive, so "a.SRT" returns false.
        /// </summary>
        bool CheckPath(string pathToCheck)
        {
            if (File.Exists(pathToCheck))
			{
				if (pathToCheck.EndsWith(".txt") || pathToCheck.EndsWith(".csv") ||pathToCheck.EndsWith(".srt"))
				{
					return true;
				}
			}
			return false;
		}

        /// <summary>
        /// Chooses a parser by extension and appends one tuple per subtitle to the shared list. Any
        /// file that is neither .csv nor .srt is read as either a region list or plain text.
        /// </summary>
        void ProcessingContent(String path)
        {
            //For srt file
            string srtBlock = "";

            //For regions file
            bool firstLine = false;

            Timecode startTime = new Timecode("00:00:00.000");

            using (StreamReader reader = new StreamReader(path))
            {
                // Every line, including a first header line, is passed to the CSV parser.
                if (path.EndsWith(".csv"))
                {
                    while (!reader.EndOfStream && !hasError)
                    {
                        string line = reader.ReadLine();
                        subtitles.Add(CsvFileProcessor(line));
                    }
                }
                else if (path.EndsWith(".srt"))
                {
                    while (!reader.EndOfStream && !hasError)
                    {
                        string line = reader.ReadLine();

                        // Consecutive non-empty lines form one SRT block, and an empty line ends
                        // it. Runs of empty lines are skipped because an empty block is never
                        // parsed.
                        if (line != "")
                        {
                            srtBlock = srtBlock + line + '\n';
                        }
                        else if (srtBlock != "")
                        {
                            subtitles.Add(SrtFileProcessor(srtBlock));
                            srtBlock = "";
                        }
                    };

                    // Flushes the last block when the file does not end with an empty line.
                    if (srtBlock != "")
                    {
                        subtitles.Add(SrtFileProcessor(srtBlock));
                        srtBlock = "";
                    }
                }
                else //For region list of txt
                {
                    while (!reader.EndOfStream && !hasError)
                    {
                        string line = reader.ReadLine();

                        // Only the first line decides the format. Either it is the exact
                        // tab-separated header, or it is the first subtitle, which is kept even if
                        // empty.
                        if (firstLine == false)
                        {
                            if (line.Equals("Start\tEnd\tLength\tName"))
                            {
                                isRegionList = true;
                            }
                            else
                            {
                                subtitles.Add(PlainTextProcessor(startTime, line));
                                // Advances the running start, so lines begin at 0 s, 5 s, 10 s and
                                // so on.
                                startTime += DEFAULT_LENGTH;
                            }
                            firstLine = true;
                        }
                        else
                        {
                            // Empty lines after the first add nothing, and they do not advance the
                            // start time either.
                            if (line != String.Empty)
                            {
                                if (isRegionList)
                                {
                                    subtitles.Add(RegionListProcessor(line));
                                }
                                else
                                {
                                    subtitles.Add(PlainTextProcessor(startTime, line));
                                    startTime += DEFAULT_LENGTH;
                                }
                            }
                        }
                    }
                }
            }

            // On any parse error the list is dropped and a message is shown; AddToTrack then sees
            // null and adds nothing.
            if (hasError) 
            { 
                subtitles = null;
                InformationDialogBridge.ShowDialogOk(LRZ("InsertSubtitles.title"), LRZ("InsertSubtitles.ErrorMessage"));
            }
        }

        /// <summary>
        /// Reads the first three comma-separated fields as start, end and length, with spaces
        /// removed, and rejoins the rest with commas so the text may contain commas. For example,
        /// "0:00:01.000, 0:00:03.000, 0:00:02.000, Hi, there" gives the text " Hi, there" with its
        /// leading space kept.
        /// </summary>
        Tuple<Timecode, Timecode, Timecode, String> CsvFileProcessor(String line)
        {
            string[] row = line.Split(',');
            
            Timecode start = Timecode.FromString(row[0].Replace(" ", ""), RulerFormat.Time);
            Timecode end = Timecode.FromString(row[1].Replace(" ", ""), RulerFormat.Time);
            Timecode len = Timecode.FromString(row[2].Replace(" ", ""), RulerFormat.Time);

            // A start after its end marks the file as failed and returns null; the read loop then
            // stops.
            if (start > end)
            {
                hasError = true;
                return null;
            }

            return new Tuple<Timecode, Timecode, Timecode, String>(start, end, len, String.Join(",", row.Skip(3)));
        }
        Tuple<Timecode, Timecode, Timecode, String> SrtFileProcessor(String srtBlock)
        {
            // Splitting by lines
            string[] lines = srtBlock.Split('\n');

            // Splitting the second line by start and end times
            string[] times = lines[1].Split(' ');

            // Converting the first line as the line number
            if (!int.TryParse(lines[0], out _))
            {
                hasError = true;
                return null;
            }
            Timecode start = Timecode.FromString(times[0], RulerFormat.Time);
            Timecode end = Timecode.FromString(times[2], RulerFormat.Time);
            Timecode len = new Timecode("00:00:00.000");

            if (start > end)
            {
                hasError = true;
                return null;
            }

            len = end - start;
            
            return new Tuple<Timecode, Timecode, Timecode, String>(start, end, len, String.Join("\n", lines.Skip(2).Take(lines.Length - 3)));
        }
        /// <summary>
        /// Places one line at the given start with the fixed length. For example, start 00:00:05
        /// gives the range 00:00:05 to 00:00:10.
        /// </summary>
        Tuple<Timecode, Timecode, Timecode, String> PlainTextProcessor(Timecode startTime, String line) 
        {
            Timecode nextStart  = startTime;
            Timecode nextEnd    = startTime + DEFAULT_LENGTH;
            Timecode nextLen    = DEFAULT_LENGTH;
            return new Tuple<Timecode, Timecode, Timecode, String>(nextStart, nextEnd, nextLen, line);
        }
        /// <summary>
        /// Splits on tabs into start, end, length and name, and rejoins any extra fields with tabs.
        /// Unlike the other parsers, it does not compare start and end.
        /// </summary>
        Tuple<Timecode, Timecode, Timecode, String> RegionListProcessor(String line) 
        {
            string[] parts = line.Split('\t');
            
            Timecode start  = Timecode.FromString(parts[0], RulerFormat.Time);
            Timecode end    = Timecode.FromString(parts[1], RulerFormat.Time);
            Timecode len    = Timecode.FromString(parts[2], RulerFormat.Time);
            return new Tuple<Timecode, Timecode, Timecode, String>(start, end, len, String.Join("\t", parts.Skip(3)));
        }

        /// <summary>
        /// Adds one track named "Subtitles" at index 0. For each subtitle it creates generated
        /// media from the chosen preset, sets its text, and adds an event with a take on the
        /// media's first stream.
        /// </summary>
        public void AddToTrack(List<Tuple<Timecode, Timecode, Timecode, String>> subtitles)
        {
            if(subtitles != null)
            {
                // Create a video track
                VideoTrack video = new VideoTrack(m_Proj, 0, "Subtitles");
                m_Proj.Tracks.Add(video);

                // Editable RichTextBox used for rendering the subtitle text
                using (RichTextBox richEditControl = new RichTextBox())
                {
                    foreach (Tuple<Timecode, Timecode, Timecode, String> sub in subtitles)
                    {
                        // Find the plugin node for titles and text.
                        PlugInNode plugInNode = m_Vegas.Generators.FindChildByUniqueID("{Svfx:com.vegascreativesoftware:titlesandtext}");

                        // Use the plugin node to add media.
                        Media media = new Media(plugInNode, preset);

                        // Get the effect from the media.
                        Effect effect = media.Generator;

                        // Get the OFX plugin from the effect.
                        CalsaVel.Vegas.OFXEffect titlesAndText = effect.OFXEffect;

                        if (titlesAndText != null)
                        {
                            // Set the subtitle text as rtf, keeping the preset's font and alignment
                            OFXStringParameter textParameter = titlesAndText.FindParameterByName("Text") as OFXStringParameter;
                            // Loads the preset's RTF to read its font and alignment, then replaces
                            // the text and reapplies them, so the subtitle keeps the preset's
                            // look. One RichTextBox is cleared and reused for every subtitle.
                            if (textParameter != null)
                            {
                                // Get important values from RichTextBox control
                                Font defaultFontValue = null;
                                HorizontalAlignment defaultHorizontalAlignment = HorizontalAlignment.Left;
                                richEditControl.Clear();
                                richEditControl.Rtf = textParameter.Value;
                                richEditControl.SelectAll();
                                defaultFontValue = richEditControl.SelectionFont;
                                defaultHorizontalAlignment = richEditControl.SelectionAlignment;

                                richEditControl.Clear();
                                richEditControl.AppendText(sub.Item4);
                                richEditControl.SelectAll();
                                richEditControl.SelectionFont = defaultFontValue;
                                richEditControl.SelectionAlignment = defaultHorizontalAlignment;
                                // Set text with control rich text value
                                textParameter.Value = richEditControl.Rtf;
                            }
                        }

                        // Create the new event.
                        Timecode start = sub.Item1;
                        Timecode end = sub.Item2;
                        // Start and end are snapped separately, and the length is computed from
                        // the snapped values, so the event lies on frame boundaries at both ends.
                        if (m_Vegas.GetPreference(TPreferenceBOOLType.Snapping_EnableSnapping))
                        {
                            Double currentFramerate = m_Vegas.Project.Video.FrameRate;
                            start = sub.Item1.SnapToFrame(currentFramerate);
                            end = sub.Item2.SnapToFrame(currentFramerate);
                        }

                        MediaStream videoStream = media.Streams[0];
                        VideoEvent textEvent = new VideoEvent(start, end - start);
                        video.Events.Add(textEvent);

                        // Create a take using the video stream.
                        Take textTake = new Take(videoStream);
                        textEvent.Takes.Add(textTake);
                    }
                }
            }
        }
        /// <summary>
        /// Opening the chosen file checks that it can be read; any failure is reported with the
        /// exception message. Only a path that passes CheckPath is put into the read-only path box.
        /// </summary>
        void my_browse_Click(object sender, EventArgs e)
        {
            System.IO.Stream stream = null;
            OpenFileDialog theDialog = new OpenFileDialog();
            theDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            theDialog.Filter = "txt files (*.txt)|*.txt|Comma-separated values Files (*.csv)|*.csv|SubRip Subtitle files (*.srt)|*.srt";
            theDialog.FilterIndex = 1;
            theDialog.RestoreDirectory = true;
            if (theDialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    if ((stream = theDialog.OpenFile()) != null)
                    {
                        stream.Dispose();
                        pathToCheck = theDialog.FileName;
                        if (CheckPath(pathToCheck))
                        { 
                            my_DirectoryTextBox.Text = pathToCheck;
                        }
                    }
                }
                catch (Exception ex)
                {
                    InformationDialogBridge.ShowDialogOk(LRZ("InsertSubtitles.title"), "Error: Could not read file from disk.Original error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Looks up a string under the "RenderAs." prefix rather than "VegasUtilities.".
        /// </summary>
        public static String RenderAsLRZ(String id)
        {
            return Vegas.LRZ(String.Format("RenderAs.{0}", id), null);
        }

		void my_DefaultPreset_Click(object sender, EventArgs e)
		{
		}

        /// <summary>
        /// The preset preferences are saved first, even when the path is rejected. Since this
        /// button's DialogResult is OK, a modally shown form closes after the click.
        /// </summary>
        void my_ok_Click(object sender, EventArgs e)
        {
            // Write UI settings
            m_Vegas.SetPreference(TPreferenceBOOLType.PROJE_UseDefaultsInSubtitlesDlg, my_DefaultPreset.Checked);
            if (my_DefaultPreset.Checked)
                m_Vegas.SetPreference(TPreferenceIntType.PROJE_SubtitlesDefaultPresetIndex, my_PresetComboBox.SelectedIndex);

            if (CheckPath(my_DirectoryTextBox.Text))
            {
                path = my_DirectoryTextBox.Text;

                // Begin the undo block.
                using (UndoBlock undo = new UndoBlock(m_Proj, LRZ("InsertSubtitles.title")))
                {
                    try
                    {
                        // Main Actions
                        ProcessingContent(path);
                        AddToTrack(subtitles);
                    }
                    catch (System.Exception)
                    {
                        InformationDialogBridge.ShowDialogOk(LRZ("InsertSubtitles.title"), LRZ("InsertSubtitles.ErrorMessage"));
                    }
                }
            }
        }

        void my_cancel_Click(object sender, EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// The path box is read-only, so in practice this records paths set by the browse button.
		/// </summary>
		void my_DirectoryTextBox_TextChanged(object sender, EventArgs e)
		{
			pathToCheck = my_DirectoryTextBox.Text;

		}

		/// <summary>
		/// Enter opens or closes the drop-down instead of submitting. This depends on
		/// EditControlEnter having cleared AcceptButton.
		/// </summary>
		void my_PresetComboBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)Keys.Enter)
            {
                my_PresetComboBox.DroppedDown = !my_PresetComboBox.DroppedDown;
                e.Handled = true;
            }
        }
        void my_PresetComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            preset = (String)my_PresetComboBox.SelectedItem;
        }

        /// <summary>
        /// Called when focus leaves the preset combo box.
        /// </summary>
        void EditControlLeave(object sender, EventArgs e)
		{
			// Restore the default Enter key accept behavior.
			AcceptButton = my_ok;
		}

		/// <summary>
		/// While the combo box has focus, Enter is not routed to OK, so the KeyPress handler
		/// receives it.
		/// </summary>
		void EditControlEnter(object sender, EventArgs e)
		{
			AcceptButton = null;
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Holds designer components for disposal; Dispose releases it only when it is not null.
		/// </summary>
		IContainer components;
		System.Windows.Forms.Label my_FilePathLabel;
		/// <summary>
		/// A single-line, read-only rich text box used as the path field.
		/// </summary>
		System.Windows.Forms.RichTextBox my_DirectoryTextBox;
		System.Windows.Forms.Button my_browse;
		System.Windows.Forms.Label my_PresetLabel;
		/// <summary>
		/// A drop-down list, so only listed preset names can be selected.
		/// </summary>
		System.Windows.Forms.ComboBox my_PresetComboBox;
		/// <summary>
		/// When checked at OK, the current preset index is saved and restored the next time the
		/// dialog opens.
		/// </summary>
		System.Windows.Forms.CheckBox my_DefaultPreset;
		System.Windows.Forms.Button my_ok;
		System.Windows.Forms.Button my_cancel;

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.my_FilePathLabel = new System.Windows.Forms.Label();
			this.my_DirectoryTextBox = new System.Windows.Forms.RichTextBox();
			this.my_browse = new System.Windows.Forms.Button();
			this.my_PresetLabel = new System.Windows.Forms.Label();
			this.my_PresetComboBox = new CalsaVel.RaldaVo.Skins.ComboBox();
			this.my_DefaultPreset = new System.Windows.Forms.CheckBox();
			this.my_ok = new System.Windows.Forms.Button();
			this.my_cancel = new System.Windows.Forms.Button();
			this.SuspendLayout();

			StartPosition = FormStartPosition.CenterScreen;
			// 
			// my_FilePathLabel ---> text
			// 
			this.my_FilePathLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)));
			this.my_FilePathLabel.AutoSize = true;
			this.my_FilePathLabel.Location = new System.Drawing.Point(25, 30);
			this.my_FilePathLabel.Name = "my_FilePathLabel";
			this.my_FilePathLabel.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.my_FilePathLabel.Size = new System.Drawing.Size(50, 13);
			this.my_FilePathLabel.Text = "Folder: ";
			this.my_FilePathLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// my_DirectoryTextBox
			// 
			this.my_DirectoryTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right))));
			this.my_DirectoryTextBox.BackColor = System.Drawing.SystemColors.Window;
			this.my_DirectoryTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.my_DirectoryTextBox.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.my_DirectoryTextBox.DetectUrls = false;
			this.my_DirectoryTextBox.Location = new System.Drawing.Point(110, 26);
			this.my_DirectoryTextBox.Multiline = false;
			this.my_DirectoryTextBox.Name = "my_DirectoryTextBox";
			this.my_DirectoryTextBox.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.None;
			this.my_DirectoryTextBox.Size = new System.Drawing.Size(340, 21);
			this.my_DirectoryTextBox.TabIndex = 2;
			this.my_DirectoryTextBox.Text = pathToCheck;
			this.my_DirectoryTextBox.WordWrap = false;
			this.my_DirectoryTextBox.ReadOnly = true;
			// 
			// my_browse
			// 
			this.my_browse.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.my_browse.FlatAppearance.BorderSize = 0;
			this.my_browse.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.my_browse.Location = new System.Drawing.Point(460, 26);
			this.my_browse.Name = "my_browse";
			this.my_browse.Size = new System.Drawing.Size(75, 21);
			this.my_browse.TabIndex = 2;
			this.my_browse.Text = "Browse...";
			this.my_browse.UseVisualStyleBackColor = true;
			this.my_browse.Click += new System.EventHandler(my_browse_Click);
			// 
			// my_PresetLabel
			// 
			this.my_PresetLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.my_PresetLabel.AutoSize = true;
			this.my_PresetLabel.Location = new System.Drawing.Point(25, 80);
			this.my_PresetLabel.Name = "my_PresetLabel";
			this.my_PresetLabel.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.my_PresetLabel.Size = new System.Drawing.Size(50, 13);
			this.my_PresetLabel.Text = "Text Generator Preset: ";
			this.my_PresetLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// my_PresetComboBox
			// 
			this.my_PresetComboBox.Items.AddRange(presetName.ToArray());
			this.my_PresetComboBox.SelectedIndex = 52;
			this.my_PresetComboBox.IntegralHeight = false;
			this.my_PresetComboBox.MaxDropDownItems = 20;
			this.my_PresetComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.my_PresetComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right))));
			this.my_PresetComboBox.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.my_PresetComboBox.FormattingEnabled = true;
			this.my_PresetComboBox.Location = new System.Drawing.Point(110, 76);
			this.my_PresetComboBox.Name = "my_PresetComboBox";
			this.my_PresetComboBox.Size = new System.Drawing.Size(340, 21);
			this.my_PresetComboBox.TabIndex = 3;
			this.my_PresetComboBox.Enter += new System.EventHandler(this.EditControlEnter);
			this.my_PresetComboBox.Leave += new System.EventHandler(this.EditControlLeave);
			this.my_PresetComboBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(my_PresetComboBox_KeyPress);
			this.my_PresetComboBox.SelectedIndexChanged += new System.EventHandler(my_PresetComboBox_SelectedIndexChanged);
			// 
			// my_DefaultPreset
			// 
			this.my_DefaultPreset.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Bottom))));
			this.my_DefaultPreset.FlatAppearance.BorderSize = 0;
			this.my_DefaultPreset.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.my_DefaultPreset.Location = new System.Drawing.Point(110, 100);
			this.my_DefaultPreset.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
			this.my_DefaultPreset.Name = "my_DefaultPreset";
			this.my_DefaultPreset.Size = new System.Drawing.Size(280, 24);
			this.my_DefaultPreset.TabIndex = 0;
			this.my_DefaultPreset.Text = "OK";
			this.my_DefaultPreset.Checked = true;
			this.my_DefaultPreset.UseVisualStyleBackColor = false;
			this.my_DefaultPreset.Click += new System.EventHandler(my_DefaultPreset_Click);
			// 
			// my_ok
			// 
			this.my_ok.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right))));
			this.my_ok.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.my_ok.FlatAppearance.BorderSize = 0;
			this.my_ok.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.my_ok.Location = new System.Drawing.Point(314, 142);
			this.my_ok.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
			this.my_ok.Name = "my_ok";
			this.my_ok.Size = new System.Drawing.Size(88, 24);
			this.my_ok.TabIndex = 0;
			this.my_ok.Text = "OK";
			this.my_ok.UseVisualStyleBackColor = false;
			this.my_ok.Click += new System.EventHandler(my_ok_Click);
			// 
			// my_cancel
			// 
			this.my_cancel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right))));
			this.my_cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.my_cancel.FlatAppearance.BorderSize = 0;
			this.my_cancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.my_cancel.Location = new System.Drawing.Point(413, 142);
			this.my_cancel.Margin = new System.Windows.Forms.Padding(8);
			this.my_cancel.Name = "my_cancel";
			this.my_cancel.Size = new System.Drawing.Size(88, 24);
			this.my_cancel.TabIndex = 1;
			this.my_cancel.Text = "Cancel";
			this.my_cancel.UseVisualStyleBackColor = false;
			this.my_cancel.Click += new System.EventHandler(my_cancel_Click);
			// 
			// InsertSubtitlesCmd
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(550, 200);
			this.Controls.Add(this.my_FilePathLabel);
			this.Controls.Add(this.my_DirectoryTextBox);
			this.Controls.Add(this.my_browse);
			this.Controls.Add(this.my_PresetLabel);
			this.Controls.Add(this.my_PresetComboBox);
			this.Controls.Add(this.my_DefaultPreset);
			this.Controls.Add(this.my_ok);
			this.Controls.Add(this.my_cancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
			this.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "InsertSubtitlesCmd";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.Text = "InsertSubtitlesCmd";
			this.Load += new System.EventHandler(this.InsertSubtitlesCmd_Load);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
