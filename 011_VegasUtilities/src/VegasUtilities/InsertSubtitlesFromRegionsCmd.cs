/*
 * Collects the project's regions and turns each into a text-generator event on a new video track,
 * with the region's label as the text. The constructor reads the names of the titles-and-text
 * generator presets before building the controls, because the combo box is filled from that list,
 * and then restores the saved default-preset choice. The combo box handlers keep the preset field
 * in step with the selection. On OK the default-preset preferences are saved. If regions exist,
 * the regions are gathered, the chosen preset's font and alignment are read, and the events are
 * built, all in one undo block. With no regions an information dialog is shown instead.
 */
using CalsaVel.RaldaVo.Skins;
using CalsaVel.Vegas;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace VegasUtilities
{
    public class InsertSubtitlesFromRegionsCmd : Form
    {
        /// <summary>
        /// Host and its current project, captured once in the constructor and used by every step of
        /// the OK path.
        /// </summary>
        private Vegas m_Vegas;
        private Project m_Proj;

        /// <summary>
        /// Font of the chosen preset's text, set by GetPresetFont and applied to every subtitle in
        /// AddToTrack, so GetPresetFont must run first.
        /// </summary>
        private Font presetFont;

        private HorizontalAlignment presetAlign;

        private IContainer components;
        private System.Windows.Forms.Label my_InfoLabel;
        private System.Windows.Forms.Label my_PresetLabel;
        private System.Windows.Forms.ComboBox my_PresetComboBox;
        private System.Windows.Forms.CheckBox my_DefaultPreset;
        private System.Windows.Forms.Button my_cancel;
        private System.Windows.Forms.Button my_ok;

        /// <summary>
        /// Preset name passed to the Media constructor; the initial text is replaced in
        /// SetupDialogStrings by the combo box selection.
        /// </summary>
        private string preset = "no preset";

        /// <summary>
        /// Preset names in the order the generator enumerates them; combo box indices, including
        /// the saved default index, refer to positions in this list.
        /// </summary>
        private List<string> presetName = new List<string>();

        /// <summary>
        /// One entry per region: Item1 position, Item2 end, Item3 length, Item4 label, appended by
        /// ProcessingContent.
        /// </summary>
        private List<Tuple<Timecode,Timecode,Timecode, string>> subtitles = new List<Tuple<Timecode,Timecode, Timecode, string>> ();

        public InsertSubtitlesFromRegionsCmd(Vegas myVegas)
        {
            m_Vegas = myVegas;
            m_Proj = m_Vegas.Project;

            PlugInNode titlesGenerator = m_Vegas.Generators.FindChildByUniqueID("{Svfx:com.vegascreativesoftware:titlesandtext}");
            EffectPresets titlesPresets = titlesGenerator.Presets;

            // Must run before InitializeComponent, which loads presetName into the combo box; the
            // calls after InitializeComponent need the controls to exist.
            SetUpSubtitlesPreset(titlesPresets);

            InitializeComponent();
            SetUpUserSettings();
            SetupSkins();
            SetupDialogStrings();
        }

        private void InsertSubtitlesFromRegionsCmd_Load(object sender, EventArgs e) {

        }

        private void SetUpSubtitlesPreset(EffectPresets effectPresets)
        {
            foreach(EffectPreset preset in effectPresets)
            {
                presetName.Add(preset.Name);
            }
        }

        private void SetUpUserSettings()
        {
            // When the box is checked, the selection comes from the saved index; otherwise it
            // falls back to index 52, or to the last preset when the list is shorter.
            my_DefaultPreset.Checked = m_Vegas.GetPreference(TPreferenceBOOLType.subtitleFromRegion_UseDefaultPreset);

            if (my_DefaultPreset.Checked)
            {
                my_PresetComboBox.SelectedIndex = m_Vegas.GetPreference(TPreferenceIntType.subtitleFromRegion_DefaultPresetIndex);
            }
            else
            {
                my_PresetComboBox.SelectedIndex = Math.Min(52, presetName.Count - 1);
            }

        }

        private void SetupSkins()
        {
            InterfaceType interfaceType = InterfaceType.Default;
            if (m_Vegas != null)
            {
                m_Vegas.GetInterfaceType(out interfaceType);
            }

            BackColor = Skins.Colors.ControlDark;
            my_InfoLabel.ForeColor = Skins.Colors.WindowText;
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

        private void SetupDialogStrings()
        {
            my_InfoLabel.Text = LRZ("InsertSubtitlesFromRegions.Info");
            my_PresetLabel.Text = LRZ("Label.Preset");
            my_DefaultPreset.Text = LRZ("InsertSubtitlesFromRegions.DefaultPreset");

            my_ok.Text = LRZ("Button.ok");
            my_cancel.Text = LRZ("Button.cancel");
            Text = LRZ("InsertSubtitlesFromRegions.title");

            // Setting the same index that InitializeComponent already chose raises no
            // SelectedIndexChanged, so the preset name is read here explicitly.
            preset = (string)my_PresetComboBox.SelectedItem;
        }

        public static string LRZ(string id)
        {
            // For example, "Button.ok" is looked up as "VegasUtilities.Button.ok".
            return CalsaVel.Vegas.Vegas.LRZ(string.Format("VegasUtilities.{0}", id), (System.Globalization.CultureInfo)null);
        }

        private bool CheckRegion()
        {
            if(m_Proj.Regions.Count != 0)
            {
                return true;
            }

            return false;
        }

        private void ProcessingContent()
        {
            // Regions are processed in the order the project enumerates them, so subtitles keeps
            // that order.
            foreach(CalsaVel.Vegas.Region region in m_Proj.Regions)
            {
                subtitles.Add(RegionProcessor(region.Position, region.End, region.Length,region.Label));
            }
        }

        private Tuple<Timecode,Timecode, Timecode, string> RegionProcessor(Timecode start, Timecode end, Timecode length, string label)
        {
            return new Tuple<Timecode, Timecode, Timecode, string>(start, end, length, label);
        }

        private void GetPresetFont(string preset)
        {
            
            PlugInNode titlesGenerator = m_Vegas.Generators.FindChildByUniqueID("{Svfx:com.vegascreativesoftware:titlesandtext}");
            // A temporary media item built from the generator and preset exposes the preset's OFX
            // parameters.
            Media mediaTitles = new Media(titlesGenerator, preset);

            Effect vegasEffect = mediaTitles.Generator;
            OFXEffect ofxEffect = vegasEffect.OFXEffect;
            OFXStringParameter textParameter = ofxEffect.FindParameterByName("Text") as OFXStringParameter;
                        
            // The Text parameter holds RTF; after SelectAll, SelectionFont and SelectionAlignment
            // report the whole text's formatting, and SelectionFont is null if the text mixes
            // fonts.
            RichTextBox myRtb = new RichTextBox();
            myRtb.Rtf = textParameter.Value;
            myRtb.SelectAll();

            presetFont = myRtb.SelectionFont;
            if (presetFont == null)
            {
                myRtb.Select(0, 1);
                presetFont = myRtb.SelectionFont;
            }
            presetAlign = myRtb.SelectionAlignment;
            myRtb.Dispose();

            // Drops the temporary media from the pool.
            m_Proj.MediaPool.Remove(mediaTitles);
        }

        private void AddToTrack(List<Tuple<Timecode,Timecode, Timecode, string>> subtitles)
        {
            if(subtitles!=null)
            {
                // Index 0 places the new track first in the track list.
                VideoTrack track = new VideoTrack(m_Proj, 0, LRZ("InsertSubtitlesFromRegions.title"));
                m_Proj.Tracks.Add(track);

                foreach (Tuple<Timecode, Timecode, Timecode, string> subtitle in subtitles)
                {
                    PlugInNode titlesGenerator = m_Vegas.Generators.FindChildByUniqueID("{Svfx:com.vegascreativesoftware:titlesandtext}");
                    // A fresh media item per subtitle gives each event its own generator with its
                    // own text.
                    Media mediaTitles = new Media(titlesGenerator, preset);

                    Effect vegasEffect = mediaTitles.Generator;
                    OFXEffect ofxEffect = vegasEffect.OFXEffect;

                    if (ofxEffect != null)
                    {
                        OFXStringParameter textParameter = ofxEffect.FindParameterByName("Text") as OFXStringParameter;

                        if (textParameter != null)
                        {

                            // The label goes in as plain text, and the preset's font and alignment
                            // are then applied to all of it before the RTF is written back.
                            RichTextBox myRtb = new RichTextBox();
                            myRtb.AppendText(subtitle.Item4);
                            myRtb.SelectAll();
                            myRtb.SelectionFont = presetFont;
                            myRtb.SelectionAlignment = presetAlign;

                            textParameter.Value = myRtb.Rtf;
                            myRtb.Dispose();
                        }
                    }

                    MediaStream mediaStreamTitles = mediaTitles.Streams[0];

                    // The event starts at the region's position and lasts the region's length; a
                    // region at 10 s with a 2.5 s length gives an event from 10 s to 12.5 s.
                    VideoEvent videoEvent = new VideoEvent(subtitle.Item1, subtitle.Item3);
                    track.Events.Add(videoEvent);
                    Take take = new Take(mediaStreamTitles);
                    videoEvent.Takes.Add(take);
                }

            }

        }
        private void my_DefaultPreset_Click(object sender, EventArgs e)
        {
            
        }

        private void my_ok_Click(object sender, EventArgs e)
        {
            // Preferences are saved before the region check, so the checkbox state is stored even
            // when no region exists; when the box is unchecked, the earlier saved index is left as
            // it was.
            m_Vegas.SetPreference(TPreferenceBOOLType.subtitleFromRegion_UseDefaultPreset, my_DefaultPreset.Checked);
            if (my_DefaultPreset.Checked)
            {
                m_Vegas.SetPreference(TPreferenceIntType.subtitleFromRegion_DefaultPresetIndex, my_PresetComboBox.SelectedIndex);
            }

            if (CheckRegion())
            {
                // Disposing the block at the end of the using statement groups the new track,
                // events and media into one undo step.
                using (UndoBlock undoBlock = new UndoBlock(m_Proj, LRZ("InsertSubtitlesFromRegions.title")))
                {
                    ProcessingContent();
                    // Must come before AddToTrack, which reads the font and alignment set here.
                    GetPresetFont(preset);
                    AddToTrack(subtitles);
                }
            }
            else
            {
                CalsaVel.Vegas.VegasUtilities.InformationDialogBridge.ShowDialogOk(LRZ("InsertSubtitlesFromRegions.title"), LRZ("InsertSubtitlesFromRegions.ErrorMessage"));
            }

        }

        private void my_cancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void my_PresetComboBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Enter toggles the drop-down instead of confirming; marking it handled stops further
            // processing of the key.
            if (e.KeyChar == '\r')
            {
                my_PresetComboBox.DroppedDown = !my_PresetComboBox.DroppedDown;
                e.Handled = true;
            }
        }

        private void my_PresetComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            preset = (string)my_PresetComboBox.SelectedItem;
        }

        private void EditControlLeave(object sender, EventArgs e)
        {
            // While the combo box has focus, AcceptButton is null so Enter reaches the KeyPress
            // handler, and leaving the box restores OK as the default button.
            AcceptButton = my_ok;
        }

        private void EditControlEnter(object sender, EventArgs e)
        {
            AcceptButton = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls. The combo box items come from presetName, so SetUpSubtitlesPreset
        /// must run first. The index and Checked values set here are overridden by
        /// SetUpUserSettings. The OK and Cancel DialogResults close a modal dialog after their
        /// click handlers run.
        /// </summary>
        private void InitializeComponent()
        {
            my_InfoLabel = new System.Windows.Forms.Label();
            my_PresetLabel = new System.Windows.Forms.Label();
            my_PresetComboBox = new CalsaVel.RaldaVo.Skins.ComboBox();
            my_DefaultPreset = new System.Windows.Forms.CheckBox();
            my_ok = new System.Windows.Forms.Button();
            my_cancel = new System.Windows.Forms.Button();
            StartPosition = FormStartPosition.CenterScreen;
            SuspendLayout();
            // 
            // my_InfoLabel
            // 
            my_InfoLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            my_InfoLabel.AutoSize = true;
            my_InfoLabel.Location = new Point(45, 30);
            my_InfoLabel.Name = "my_InfoLabel";
            my_InfoLabel.RightToLeft = RightToLeft.No;
            my_InfoLabel.Size = new Size(460, 29);
            my_InfoLabel.Text = "Instruction: ";
            my_InfoLabel.TextAlign = ContentAlignment.TopRight;
            // 
            // my_PresetLabel
            // 
            my_PresetLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            my_PresetLabel.AutoSize = true;
            my_PresetLabel.Location = new Point(50, 65);
            my_PresetLabel.Name = "my_PresetLabel";
            my_PresetLabel.RightToLeft = RightToLeft.No;
            my_PresetLabel.Size = new Size(50, 13);
            my_PresetLabel.Text = "Text Generator Preset: ";
            my_PresetLabel.TextAlign = ContentAlignment.TopRight;
            // 
            // my_PresetComboBox
            // 
            my_PresetComboBox.Items.AddRange(presetName.ToArray());
            my_PresetComboBox.SelectedIndex = Math.Min(52, presetName.Count - 1);
            my_PresetComboBox.IntegralHeight = false;
            my_PresetComboBox.MaxDropDownItems = 20;
            my_PresetComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            my_PresetComboBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            my_PresetComboBox.FlatStyle = FlatStyle.Flat;
            my_PresetComboBox.FormattingEnabled = true;
            my_PresetComboBox.Location = new Point(135, 61);
            my_PresetComboBox.Name = "my_PresetComboBox";
            my_PresetComboBox.Size = new Size(300, 21);
            my_PresetComboBox.TabIndex = 3;
            my_PresetComboBox.Enter += new EventHandler(EditControlEnter);
            my_PresetComboBox.Leave += new EventHandler(EditControlLeave);
            my_PresetComboBox.KeyPress += new KeyPressEventHandler(my_PresetComboBox_KeyPress);
            my_PresetComboBox.SelectedIndexChanged += new EventHandler(my_PresetComboBox_SelectedIndexChanged);
            // 
            // my_DefaultPreset
            // 
            my_DefaultPreset.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            my_DefaultPreset.FlatAppearance.BorderSize = 0;
            my_DefaultPreset.FlatStyle = FlatStyle.Flat;
            my_DefaultPreset.Location = new Point(135, 90);
            my_DefaultPreset.Margin = new Padding(3, 5, 3, 5);
            my_DefaultPreset.Name = "my_DefaultPreset";
            my_DefaultPreset.Size = new Size(280, 24);
            my_DefaultPreset.TabIndex = 0;
            my_DefaultPreset.Text = "OK";
            my_DefaultPreset.Checked = true;
            my_DefaultPreset.UseVisualStyleBackColor = false;
            my_DefaultPreset.Click += new EventHandler(my_DefaultPreset_Click);
            // 
            // my_ok
            // 
            my_ok.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            my_ok.DialogResult = DialogResult.OK;
            my_ok.FlatAppearance.BorderSize = 0;
            my_ok.FlatStyle = FlatStyle.Flat;
            my_ok.Location = new Point(314, 142);
            my_ok.Margin = new Padding(3, 5, 3, 5);
            my_ok.Name = "my_ok";
            my_ok.Size = new Size(88, 24);
            my_ok.TabIndex = 0;
            my_ok.Text = "OK";
            my_ok.UseVisualStyleBackColor = false;
            my_ok.Click += new EventHandler(my_ok_Click);
            // 
            // my_cancel
            // 
            my_cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            my_cancel.DialogResult = DialogResult.Cancel;
            my_cancel.FlatAppearance.BorderSize = 0;
            my_cancel.FlatStyle = FlatStyle.Flat;
            my_cancel.Location = new Point(413, 142);
            my_cancel.Margin = new Padding(8);
            my_cancel.Name = "my_cancel";
            my_cancel.Size = new Size(88, 24);
            my_cancel.TabIndex = 1;
            my_cancel.Text = "Cancel";
            my_cancel.UseVisualStyleBackColor = false;
            my_cancel.Click += new EventHandler(my_cancel_Click);
            // 
            // InsertSubtitlesFromRegionsCmd
            // 
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(550, 200);
            Controls.Add(my_InfoLabel);
            Controls.Add(my_PresetLabel);
            Controls.Add(my_PresetComboBox);
            Controls.Add(my_DefaultPreset);
            Controls.Add(my_ok);
            Controls.Add(my_cancel);
            FormBorderStyle = FormBorderStyle.Fixed3D;
            Margin = new Padding(3, 5, 3, 5);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "InsertSubtitlesFromRegionsCmd";
            ShowIcon = false;
            ShowInTaskbar = false;
            SizeGripStyle = SizeGripStyle.Hide;
            Text = "InsertSubtitlesFromRegionsCmd";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
