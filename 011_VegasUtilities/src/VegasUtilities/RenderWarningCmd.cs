/*
 * Shows a fixed-size warning dialog with a localized description and Purchase and Cancel buttons,
 * coloured from the host's skin. The constructor builds the controls first, because the colour and
 * string setup write to them. Both buttons carry a DialogResult, so a modally shown dialog closes
 * after either is clicked, and Purchase first sends a command to the host frame.
 */
using CalsaVel.RaldaVo.Skins;
using CalsaVel.Vegas;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace VegasUtilities
{
    public class RenderWarningCmd : Form
    {
        Vegas m_Vegas;

        private IContainer components;
        private System.Windows.Forms.Button my_cancel;
        private System.Windows.Forms.Button my_purchase;
        private System.Windows.Forms.TextBox m_descriptionBox;

        public RenderWarningCmd(Vegas myVegas)
        {
            m_Vegas = myVegas;
            // Set before InitializeComponent so the form opens centred on the screen.
            StartPosition = FormStartPosition.CenterScreen;
            InitializeComponent();
            SetupSkins();
            SetupDialogStrings();
        }

        private void RenderWarningCmd_Load(object sender, EventArgs e)
        {

        }

        private void my_purchase_Click(object sender, EventArgs e)
        {
            // Sends a fixed command ID to the host frame; the dialog then closes through the
            // button's DialogResult.
            CalsaVel.Vegas.Vegas.COM.PostFrameCommand(32556);
        }

        private void SetupSkins()
        {
            BackColor = Skins.Colors.ControlDark;
            my_cancel.BackColor = Skins.Colors.ControlLightLight;
            my_cancel.ForeColor = Skins.Colors.WindowText;
            my_purchase.BackColor = Skins.Colors.ControlLightLight;
            my_purchase.ForeColor = Skins.Colors.WindowText;
            m_descriptionBox.ForeColor = Skins.Colors.WindowText;
            // The borderless description box takes the form's background so its text reads like a
            // label.
            m_descriptionBox.BackColor = Skins.Colors.ControlDark;

        }

        private void my_cancel_Click(object sender, EventArgs e)
        {
            
        }

        public static string LRZ(string id)
        {
            // Prefixes the id with "VegasUtilities." before the host lookup, as in the subtitle
            // dialog.
            return CalsaVel.Vegas.Vegas.LRZ(string.Format("VegasUtilities.{0}", id), (System.Globalization.CultureInfo)null);
        }

        private void SetupDialogStrings()
        {
            
            my_purchase.Text = LRZ("Button.purchase");
            my_cancel.Text = LRZ("Button.cancel");

            String formatDescriptionBox = LRZ("RenderWarning.description");
            // The format string receives the host's short application name for both {0} and {1}.
            m_descriptionBox.Text = string.Format(formatDescriptionBox, m_Vegas.ShortAppName, m_Vegas.ShortAppName);
            Text = LRZ("RenderWarning.title");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            my_cancel = new System.Windows.Forms.Button();
            my_purchase = new System.Windows.Forms.Button();
            m_descriptionBox = new System.Windows.Forms.TextBox();
            SuspendLayout();
            // 
            // my_cancel
            // 
            my_cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            my_cancel.DialogResult = DialogResult.Cancel;
            my_cancel.FlatAppearance.BorderSize = 0;
            my_cancel.FlatStyle = FlatStyle.Flat;
            my_cancel.Location = new Point(263, 99);
            my_cancel.Margin = new Padding(8);
            my_cancel.Name = "my_cancel";
            my_cancel.Size = new Size(88, 24);
            my_cancel.TabIndex = 0;
            my_cancel.Text = "Cancel";
            my_cancel.UseVisualStyleBackColor = false;
            my_cancel.Click += new EventHandler(my_cancel_Click);
            // 
            // my_purchase
            // 
            my_purchase.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            my_purchase.DialogResult = DialogResult.OK;
            my_purchase.FlatAppearance.BorderSize = 0;
            my_purchase.FlatStyle = FlatStyle.Flat;
            my_purchase.Location = new Point(164, 99);
            my_purchase.Margin = new Padding(3, 5, 3, 5);
            my_purchase.Name = "my_purchase";
            my_purchase.Size = new Size(88, 24);
            my_purchase.TabIndex = 0;
            my_purchase.Text = "Purchase...";
            my_purchase.UseVisualStyleBackColor = false;
            my_purchase.Click += new EventHandler(my_purchase_Click);
            // 
            // m_descriptionBox
            // 
            m_descriptionBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            m_descriptionBox.BackColor = SystemColors.Control;
            m_descriptionBox.BorderStyle = BorderStyle.None;
            m_descriptionBox.Location = new Point(14, 17);
            m_descriptionBox.Margin = new Padding(6, 8, 6, 8);
            m_descriptionBox.Multiline = true;
            m_descriptionBox.Name = "m_descriptionBox";
            m_descriptionBox.Size = new Size(337, 50);
            m_descriptionBox.TabIndex = 4;
            // 
            // RenderWarningCmd
            // 
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(361, 137);
            Controls.Add(m_descriptionBox);
            Controls.Add(my_purchase);
            Controls.Add(my_cancel);
            FormBorderStyle = FormBorderStyle.Fixed3D;
            Margin = new Padding(3, 5, 3, 5);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "RenderWarningCmd";
            ShowIcon = false;
            ShowInTaskbar = false;
            SizeGripStyle = SizeGripStyle.Hide;
            Text = "RenderWarningCmd";
            Load += new EventHandler(RenderWarningCmd_Load);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
