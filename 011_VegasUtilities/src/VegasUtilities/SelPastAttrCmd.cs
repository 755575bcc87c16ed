/*
 * Shows a modal checklist of paste attributes whose rows come from the config's item and name
 * dictionaries, filtered by whether the selected timeline events are audio, video or both. The
 * constructor adds row 0, gets a selection code from FindSelectedEvents, then adds a range of
 * config keys with one small action button per row, keeping m_buttonList in row order. Drawing a
 * row repositions its button, and checking a row enables or disables that button. The button for
 * key 2 opens the effects paste dialog on the same config. On OK the rows are written back to the
 * config through the same key-to-row mapping.
 */
using System;
using System.Windows.Forms;
using CalsaVel.Vegas;
using CalsaVel.Vegas.VegasUtilities;
using CalsaVel.RaldaVo.Skins;
using System.Drawing;
using System.Collections.Generic;

namespace VegasUtilities
{
    public class SelPastAttrCmd : Form
    {
        private Vegas m_Vegas = null;
        private Project proj = null;
        /// <summary>
        /// One button per checklist row, in row order, so a row index from a draw or check event
        /// indexes it directly; each button's Tag holds its row's config key.
        /// </summary>
        private List<Button> m_buttonList = new List<Button>();
        private SelPastAttrConfig m_config;
        /// <summary>
        /// Decides which config keys are shown, and is read again in my_ok_Click to map rows back
        /// to keys.
        /// </summary>
        private Int32 selection = 0;
        /// <summary>
        /// Exclusive upper bound of the config keys shown: 9 for video only, otherwise the config's
        /// item count.
        /// </summary>
        private Int32 max = 0;
        /// <summary>
        /// Stays false until Load, so ItemCheck ignores the check changes made while the
        /// constructor fills the list.
        /// </summary>
        private bool m_IsLoaded = false;
        /// <summary>
        /// Maps a config key to whether that item shows an action button; it is consulted again
        /// each time a row is drawn.
        /// </summary>
        private Dictionary<Int32, bool> m_itemsHasActionButton = null;

        /// <summary>
        /// Compared both with the selection code, where it means video only, and with a button's
        /// Tag, where it is the effects item key.
        /// </summary>
        private const int VIDEO_FX_ID = 2;
        /// <summary>
        /// Pixel gap between an action button and the left edge of the checklist.
        /// </summary>
        const int HorizontalBuffer = 8;
        /// <summary>
        /// Fraction of the row height trimmed off the square action button.
        /// </summary>
        const double TwentyPercentBufferNeeded = 0.20;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public SelPastAttrCmd(Vegas myVegas, ISelPastAttrConfig config)
        {
            m_Vegas = myVegas;
            proj = myVegas.Project;
            this.StartPosition = FormStartPosition.CenterScreen;

            InitializeComponent();
            SetupSkins();
            SetupDialogStrings();
            my_optionsList.CheckBoxDrawn += new CheckedListBoxEx.DelCheckBoxDrawn(HandleCheckBoxDrawn);

            // An explicit cast, so a config of another ISelPastAttrConfig type throws
            // InvalidCastException here, while null passes and leaves the list empty.
            m_config = (SelPastAttrConfig)config;

            //set the stuff from the config to the Checkboxlist
            if (m_config != null)
            {
                //index serves as a row count for how many items are in the checklist
                int index = 1;
                // The checklist boxes displayed are configured from the dictionaries items and names that come from SelPastAttrConfig
                // items is the dictionary of which structure is set or not to be pasted
                // names is a dictionary of number => actual name of the structure to be displayed on the checklist box
                var items = m_config.GetItems();
                var names = m_config.GetNames();
                m_itemsHasActionButton = m_config.GetHasButtonItems();

                // Key 0 is always shown as row 0, whatever is selected.
                my_optionsList.Items.Add( names[0] );
                my_optionsList.SetItemCheckState(0, m_config.GetItems()[0] == true ? CheckState.Checked : CheckState.Unchecked);

                // The button starts enabled only if the item is set, matching its checkbox;
                // HandleCheckBoxDrawn replaces this position once a visible button's row is drawn.
                AddButton(0, my_optionsList.Location.Y + 2, m_itemsHasActionButton[0], m_config.GetItems()[0], 0 );


                //indicates if we are pasting audio or video events, which drives what to show in the checklist
                selection = FindSelectedEvents();

                //based on the current selection we show or hide checkboxes.
                max = selection == VIDEO_FX_ID? 9 : items.Count;

                // start going through the list from index 1 (or 9 for audio only) to the end of the list of items
                for (var i = (selection == 1) ? 9 : 1; i < max; i++)
                {
                    my_optionsList.Items.Add(names[i]);
                    my_optionsList.Tag = i;

                    // With audio only, keys 9 and up follow row 0, so key i sits at row i - 8 (key
                    // 9 is row 1); otherwise key i is row i. my_ok_Click repeats this mapping and
                    // must stay in step.
                    my_optionsList.SetItemCheckState((selection == 1) ? (i - 8) : i, (m_config.GetItems()[i] == true) ? CheckState.Checked : CheckState.Unchecked);

                    // Rows are assumed to be 15 pixels tall for the starting button position.
                    AddButton(i, my_optionsList.Location.Y + 2 + index * 15, m_itemsHasActionButton[i], m_config.GetItems()[i], i );
                    index++;
                }

                // index ends as the total row count including row 0; for video only, keys 1 to 8
                // are added, so index is 9 and the form grows by 135 pixels.
                Height += index * 15;
            }
        }

        // This method handles the position and size of the custom button
        // in the my_optionsList checklist. e is the event arguments
        private void HandleCheckBoxDrawn(DrawItemEventArgs e)
        {
            // validate that the item the action button belongs to is within bounds.
            if (e.Index >= 0 && e.Index < m_buttonList.Count)
            {
                int nButtonTag = 0;

                Button nCheckedListBoxButton = null;

                // e.Index is the row, which matches the button list order; the button's Tag then
                // gives the config key for the visibility lookup.
                nCheckedListBoxButton = m_buttonList[e.Index];
                nButtonTag = (int)nCheckedListBoxButton.Tag;

                var nShouldBeVisible = m_itemsHasActionButton[nButtonTag];

                if (nShouldBeVisible)
                {
                    // This handles the size and the position of the button in the X axis and the Y axis
                    int nPixelsToRemove = (int)(e.Bounds.Height * TwentyPercentBufferNeeded + 0.5);
                    // Example: a 16-pixel row gives (int)(3.2 + 0.5) = 3, made even as 2, so the
                    // button is 14 pixels square and shifted down by 1.
                    if (nPixelsToRemove > 0)
                    {
                        // Keep the number of removed pixels even so the button stays centered.
                        nPixelsToRemove = (nPixelsToRemove % 2) != 0 ? nPixelsToRemove - 1 : nPixelsToRemove;
                    }
                    else
                    {
                        // Only reached for rows under 3 pixels tall, where the rounding yields 0.
                        nPixelsToRemove = 0;
                    }

                    // X uses the full row height, not the trimmed size: with the list at X 40 and
                    // 16-pixel rows, the button's left edge is at 40 - 16 - 8 = 16.
                    int nButtonSize = e.Bounds.Height;

                    // Resize the button based on the set side (a square button)
                    nCheckedListBoxButton.Size = new Size(nButtonSize - nPixelsToRemove, e.Bounds.Height - nPixelsToRemove);

                    // Position the button to the left of the checklist box (with a horizontal buffer)
                    nCheckedListBoxButton.Location = new Point(my_optionsList.Location.X - nButtonSize - HorizontalBuffer, e.Bounds.Y + my_optionsList.Location.Y + (int)(nPixelsToRemove/2 + 0.5));
                }
            }
        }

        /// <summary>
        /// Builds a flat, skinned image button and registers it in both m_buttonList and the form's
        /// Controls. It then sets the image through EnableDisableActionButton so the icon matches
        /// the enabled state. Call it once per row, in row order, or draw and check events reach
        /// the wrong button.
        /// </summary>
        private void AddButton(int index, int y, bool bVisible, bool bEnabled, int tag )
        {
            Button myOptionsButton = new Button();
            myOptionsButton.Anchor = (global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Left);
            myOptionsButton.FlatAppearance.BorderSize = 0;
            myOptionsButton.FlatStyle = FlatStyle.Flat;
            myOptionsButton.Location = new Point(14, y);
            myOptionsButton.Margin = new Padding(0, 4, 0, 4);
            myOptionsButton.Name = "my_ok";
            myOptionsButton.Size = new Size(12, 12);
            myOptionsButton.Image = new Bitmap(Resource.collab_menu_dark);
            myOptionsButton.BackgroundImageLayout = ImageLayout.Stretch;
            myOptionsButton.Text = "";
            myOptionsButton.UseVisualStyleBackColor = false;
            myOptionsButton.Click += new System.EventHandler(this.actionButtonClick);
            myOptionsButton.Tag = tag;
            myOptionsButton.Visible = bVisible;
            myOptionsButton.Enabled = bEnabled;
            myOptionsButton.BackColor = Skins.Colors.ControlLightLight;
            myOptionsButton.ForeColor = Skins.Colors.WindowText;
            m_buttonList.Add(myOptionsButton);
            Controls.Add(myOptionsButton);
            EnableDisableActionButton(myOptionsButton, bEnabled);
        }

        #region FIND
        // Find which stuff is selected. 0 if both audio & video, 1 if audio, 2 if video, -1 if nothing
        private Int32 FindSelectedEvents()
        {
            bool audioSelected = false;
            bool videoSelected = false;

            // Only selected events count, on any track; the flags only ever turn on, so one audio
            // and one video event together yield 0.
            foreach (Track myTrack in proj.Tracks)
            {
                foreach (TrackEvent myEvent in myTrack.Events)
                {
                    if (myEvent.Selected)
                    {
                        audioSelected = audioSelected || myEvent.IsAudio();
                        videoSelected = videoSelected || myEvent.IsVideo();

                    }
                }
            }

            // Both is tested first so a mixed selection returns 0; with nothing selected, -1 makes
            // the constructor show every key, as for 0.
            if (audioSelected && videoSelected)
            {
                return 0;
            }
            else if (audioSelected)
            {
                return 1;
            }
            else if (videoSelected)
            {
                return 2;
            }
            else
            {
                return -1;
            }
        }
        #endregion

        #region MENU
        // Enable disable extra options menu button
        private void ItemCheck(object sender, ItemCheckEventArgs e)
        {
            CheckedListBox listBox = sender as CheckedListBox;

            // ItemCheck fires before the state changes, hence e.NewValue; hidden buttons are left
            // alone, and the index check covers rows whose button is not yet added.
            if (listBox != null && m_IsLoaded == true)
            {
                Int32 itemIndex = e.Index;
                if (itemIndex < m_buttonList.Count && m_buttonList[itemIndex].Visible == true)
                {
                    if (e.NewValue == CheckState.Checked)
                    {
                        EnableDisableActionButton(m_buttonList[itemIndex], true);
                    }
                    else
                    {
                        EnableDisableActionButton(m_buttonList[itemIndex], false);
                    }
                }
            }
        }

        /// <summary>
        /// Enabled state and icon always change together: the dark image when enabled, the light
        /// one when disabled.
        /// </summary>
        private void EnableDisableActionButton(Button button, bool bEnable)
        {
            button.Enabled = bEnable;
            Image oldImage = button.Image;
            button.Image = (bEnable) ? new Bitmap(Resource.collab_menu_dark) : new Bitmap(Resource.collab_menu_lite);
            if (oldImage != null)
            {
                oldImage.Dispose();
            }
        }
        #endregion

        #region EVENT HANDLERS
        /// <summary>
        /// Tag holds the config key, not the row; only the key equal to VIDEO_FX_ID opens a dialog,
        /// and other keys do nothing.
        /// </summary>
        private void actionButtonClick(Object sender, EventArgs e)
        {
            Button btn = (Button)sender;
            Int32 buttonTag = (Int32)btn.Tag;

            //Handle BRING UP APPLY FX DLG
            if (buttonTag == VIDEO_FX_ID)
            {
                BringUpFXPasteDlg();
            }
        }

        private void BringUpFXPasteDlg()
        {
            // The sub-dialog receives the same config object, so its choices land there;
            // ShowDialog blocks until it closes.
            PasteFXWindow dlg = new PasteFXWindow( m_config );
            dlg.ShowDialog();
        }
        #endregion

        private void SelPastAttrCmd_Load(object sender, EventArgs e)
        {
            m_IsLoaded = true;
        }

        private void my_ok_Click(object sender, EventArgs e)
        {
            if (m_config != null)
            {
                // Each row's state is found by looking up its own text with IndexOf, which returns
                // that same row while names are unique; with duplicate names the first matching
                // row is read.
                m_config.SetItemState(0, my_optionsList.GetItemCheckState(my_optionsList.Items.IndexOf((object)my_optionsList.Items[0].ToString())) == CheckState.Checked);

                // Same key range and row mapping as the constructor; keys outside it are not
                // written and keep their earlier state. The button's DialogResult closes the form
                // afterwards.
                for (Int32 i = (selection == 1) ? 9 : 1; i < max; i++)
                {
                    String aux = my_optionsList.Items[(selection == 1) ? (i - 8) : i].ToString();
                    m_config.SetItemState(i, my_optionsList.GetItemCheckState(my_optionsList.Items.IndexOf((object)my_optionsList.Items[(selection == 1) ? (i - 8) : i].ToString())) == CheckState.Checked);
                }
            }
        }

        private void SetupSkins()
        {
            this.BackColor = Skins.Colors.ControlDark;
            my_optionsList.BackColor = Skins.Colors.ControlDark;

            my_cancel.BackColor = Skins.Colors.ControlLightLight;
            my_cancel.ForeColor = Skins.Colors.WindowText;
            my_ok.BackColor = Skins.Colors.ControlLightLight;
            my_ok.ForeColor = Skins.Colors.WindowText;

            m_selectAllButton.BackColor = Skins.Colors.ControlLightLight;
            m_selectAllButton.ForeColor = Skins.Colors.WindowText;
            m_clearAllButton.BackColor = Skins.Colors.ControlLightLight;
            m_clearAllButton.ForeColor = Skins.Colors.WindowText;

            m_descriptionBox.ForeColor = Skins.Colors.WindowText;
            m_descriptionBox.BackColor = Skins.Colors.ControlDark;
        }

        private void my_cancel_Click(object sender, EventArgs e)
        {
            // Records the cancel on the shared config for the caller; the button's DialogResult
            // closes the form.
            if (m_config != null)
            {
                m_config.CancelDlg = true;
            }
        }

        private void m_clearAllButton_Click(object sender, EventArgs e)
        {
            // Each SetItemCheckState raises ItemCheck, so after Load the visible action buttons
            // are enabled or disabled along with their rows.
            for (int i = 0; i < my_optionsList.Items.Count; i++)
            {
                my_optionsList.SetItemCheckState(i, CheckState.Unchecked);
            }
        }

        private void m_selectAllButton_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < my_optionsList.Items.Count; i++)
            {
                my_optionsList.SetItemCheckState(i, CheckState.Checked);
            }
        }

        public static string LRZ(string id)
        {
            // Prefixes the id before the lookup, so "Button.ok" is requested as
            // "VegasUtilities.Button.ok".
            return Vegas.LRZ(string.Format("VegasUtilities.{0}", id), null);
        }

        private void SetupDialogStrings()
        {
            my_ok.Text = LRZ("Button.ok");
            my_cancel.Text = LRZ("Button.cancel");
            m_selectAllButton.Text = LRZ("Button.selectall");
            m_clearAllButton.Text = LRZ("Button.clearall");
            m_descriptionBox.Text = LRZ("SelPastAttr.description");
            Text = LRZ("SelPastAttr.title");
        }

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

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.my_cancel = new System.Windows.Forms.Button();
            this.my_optionsList = new CheckedListBoxEx();
            this.my_ok = new System.Windows.Forms.Button();
            this.m_descriptionBox = new System.Windows.Forms.TextBox();
            this.m_clearAllButton = new System.Windows.Forms.Button();
            this.m_selectAllButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // my_cancel
            // 
            this.my_cancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.my_cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.my_cancel.FlatAppearance.BorderSize = 0;
            this.my_cancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.my_cancel.Location = new System.Drawing.Point(413, 142);
            this.my_cancel.Margin = new System.Windows.Forms.Padding(8);
            this.my_cancel.Name = "my_cancel";
            this.my_cancel.Size = new System.Drawing.Size(88, 24);
            this.my_cancel.TabIndex = 0;
            this.my_cancel.Text = "Cancel";
            this.my_cancel.UseVisualStyleBackColor = false;
            this.my_cancel.Click += new System.EventHandler(this.my_cancel_Click);
            // 
            // my_optionsList
            // 
            this.my_optionsList.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)));
            this.my_optionsList.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.my_optionsList.CheckOnClick = true;
            this.my_optionsList.FormattingEnabled = true;
            this.my_optionsList.Location = new System.Drawing.Point(40, 70);
            this.my_optionsList.Margin = new System.Windows.Forms.Padding(8, 8, 8, 8);
            this.my_optionsList.Name = "my_optionsList";
            this.my_optionsList.Size = new System.Drawing.Size(350, 48);
            this.my_optionsList.TabIndex = 0;
            this.my_optionsList.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.ItemCheck);
            // 
            // my_ok
            // 
            this.my_ok.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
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
            this.my_ok.Click += new System.EventHandler(this.my_ok_Click);
            // 
            // m_descriptionBox
            // 
            this.m_descriptionBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.m_descriptionBox.BackColor = System.Drawing.SystemColors.Control;
            this.m_descriptionBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.m_descriptionBox.Location = new System.Drawing.Point(14, 17);
            this.m_descriptionBox.Margin = new System.Windows.Forms.Padding(6, 8, 6, 8);
            this.m_descriptionBox.Multiline = true;
            this.m_descriptionBox.Name = "m_descriptionBox";
            this.m_descriptionBox.Size = new System.Drawing.Size(487, 28);
            this.m_descriptionBox.TabIndex = 4;
            // 
            // m_clearAllButton
            // 
            this.m_clearAllButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.m_clearAllButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.m_clearAllButton.Location = new System.Drawing.Point(398, 101);
            this.m_clearAllButton.Margin = new System.Windows.Forms.Padding(6, 8, 6, 8);
            this.m_clearAllButton.Name = "m_clearAllButton";
            this.m_clearAllButton.Size = new System.Drawing.Size(103, 24);
            this.m_clearAllButton.TabIndex = 2;
            this.m_clearAllButton.Text = "Clear All";
            this.m_clearAllButton.UseVisualStyleBackColor = false;
            this.m_clearAllButton.Click += new System.EventHandler(this.m_clearAllButton_Click);
            // 
            // m_selectAllButton
            // 
            this.m_selectAllButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.m_selectAllButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.m_selectAllButton.Location = new System.Drawing.Point(398, 70);
            this.m_selectAllButton.Margin = new System.Windows.Forms.Padding(6, 8, 6, 8);
            this.m_selectAllButton.Name = "m_selectAllButton";
            this.m_selectAllButton.Size = new System.Drawing.Size(103, 24);
            this.m_selectAllButton.TabIndex = 2;
            this.m_selectAllButton.Text = "Select All";
            this.m_selectAllButton.UseVisualStyleBackColor = false;
            this.m_selectAllButton.Click += new System.EventHandler(this.m_selectAllButton_Click);
            // 
            // SelPastAttrCmd
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(511, 180);
            this.Controls.Add(this.m_selectAllButton);
            this.Controls.Add(this.m_clearAllButton);
            this.Controls.Add(this.m_descriptionBox);
            this.Controls.Add(this.my_ok);
            this.Controls.Add(this.my_optionsList);
            this.Controls.Add(this.my_cancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SelPastAttrCmd";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Text = "SelPastAttrCmd";
            this.Load += new System.EventHandler(this.SelPastAttrCmd_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
        private System.Windows.Forms.Button my_cancel;
        /// <summary>
        /// Its CheckBoxDrawn event, subscribed in the constructor, is what moves and sizes the
        /// action buttons.
        /// </summary>
        private CheckedListBoxEx my_optionsList;
        private System.Windows.Forms.Button my_ok;
        private System.Windows.Forms.TextBox m_descriptionBox;
        private System.Windows.Forms.Button m_clearAllButton;
        private System.Windows.Forms.Button m_selectAllButton;
    }
}
