/*
 * Shows a results window that pairs each proxy path with its replacement in a two-column list and
 * puts the count in a localized description. All setup happens in the constructor: it builds the
 * controls, applies skin colors and localized text, then adds one row per pair.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using CalsaVel.Vegas;
using CalsaVel.RaldaVo.Skins;

namespace VegasUtilities
{
    public class SwapProxiesResult : Form
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public SwapProxiesResult(Int32 count, List<String> proxy, List<String> replacement)
        {
            // Setup runs only when the lists have equal length and count is not negative;
            // otherwise InitializeComponent is never called, so no controls are created.
            if (proxy.Count == replacement.Count && 0 <= count)
            {
                InitializeComponent();
                SetupSkins();
                Text = LRZ("SwapProxy.title");

                // The localized text is the format string and count is formatted into it.
                m_descriptionBox.Text = String.Format(LRZ("SwapProxy.postDescription"), count);
                resultsList.View = View.Details;
                resultsList.Columns.Add(LRZ("SwapProxy.proxy"), 350);
                resultsList.Columns.Add(LRZ("SwapProxy.replaced"), 350);

                OK.Text = LRZ("Button.ok");

                String[] arr = new String[3];
                ListViewItem item;
                // proxy[i] and replacement[i] form row i, so the two lists must line up by index.
                for (int i = 0; i < proxy.Count; ++i)
                {
                    arr[0] = proxy[i];
                    arr[1] = replacement[i];
                    item = new ListViewItem(arr);
                    resultsList.Items.Add(item);
                }
            }
        }

        /// <summary>
        /// Sets the controls that InitializeComponent creates, so it must run after that call.
        /// </summary>
        private void SetupSkins()
        {
            BackColor = Skins.Colors.ControlDark;

            OK.BackColor = Skins.Colors.ControlLightLight;
            OK.ForeColor = Skins.Colors.WindowText;

            m_descriptionBox.ForeColor = Skins.Colors.WindowText;
            m_descriptionBox.BackColor = Skins.Colors.ControlDark;

            resultsList.BackColor = Skins.Colors.ControlDark;
            resultsList.ForeColor = Skins.Colors.WindowText;
        }

        public static string LRZ(string id)
        {
            return Vegas.LRZ(string.Format("VegasUtilities.{0}", id), null);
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
            this.m_descriptionBox = new System.Windows.Forms.TextBox();
            this.OK = new System.Windows.Forms.Button();
            this.resultsList = new System.Windows.Forms.ListView();
            this.SuspendLayout();
            // 
            // m_descriptionBox
            // 
            this.m_descriptionBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.m_descriptionBox.BackColor = System.Drawing.SystemColors.Control;
            this.m_descriptionBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.m_descriptionBox.Location = new System.Drawing.Point(28, 33);
            this.m_descriptionBox.Margin = new System.Windows.Forms.Padding(12, 15, 12, 15);
            this.m_descriptionBox.Multiline = true;
            this.m_descriptionBox.Name = "m_descriptionBox";
            this.m_descriptionBox.ReadOnly = true;
            this.m_descriptionBox.Size = new System.Drawing.Size(1277, 58);
            this.m_descriptionBox.TabIndex = 2;
            this.m_descriptionBox.Text = "placeholder";
            // 
            // OK
            // 
            this.OK.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.OK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.OK.Location = new System.Drawing.Point(584, 492);
            this.OK.Margin = new System.Windows.Forms.Padding(12);
            this.OK.MinimumSize = new System.Drawing.Size(160, 40);
            this.OK.MaximumSize = new System.Drawing.Size(160, 40);
            this.OK.Name = "OK";
            this.OK.Size = new System.Drawing.Size(160, 40);
            this.OK.TabIndex = 1;
            this.OK.Text = "OK";
            // 
            // resultsList
            // 
            this.resultsList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.resultsList.Location = new System.Drawing.Point(28, 111);
            this.resultsList.Margin = new System.Windows.Forms.Padding(28, 15, 28, 15);
            this.resultsList.Name = "resultsList";
            this.resultsList.Size = new System.Drawing.Size(1269, 348);
            this.resultsList.TabIndex = 0;
            this.resultsList.UseCompatibleStateImageBehavior = false;
            // 
            // SwapProxiesResult
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(12F, 25F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.ClientSize = new System.Drawing.Size(1325, 553);
            this.Controls.Add(this.resultsList);
            this.Controls.Add(this.OK);
            this.Controls.Add(this.m_descriptionBox);
            this.Margin = new System.Windows.Forms.Padding(6, 10, 6, 10);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SwapProxiesResult";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.Text = "SwapProxiesResult";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
        private System.Windows.Forms.TextBox m_descriptionBox;
        private System.Windows.Forms.Button OK;
        private System.Windows.Forms.ListView resultsList;
    }
}
