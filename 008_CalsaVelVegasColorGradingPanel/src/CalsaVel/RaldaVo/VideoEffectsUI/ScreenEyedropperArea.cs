/*
 * Defines a borderless window at 25% opacity, kept off the taskbar, that is placed over the screen
 * area being sampled.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CalsaVel.RaldaVo.VideoEffectsUI
{
    /// <summary>
    /// Borderless translucent overlay that marks the screen area being sampled.
    /// </summary>
    public class ScreenEyedropperArea : Form
    {
        private IContainer components = null;

        public ScreenEyedropperArea()
        {
            InitializeComponent();
            // Set after InitializeComponent, so this color replaces the MediumBlue assigned there.
            this.BackColor = Color.FromArgb(25, 140, 254);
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
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ScreenEyedropperArea));
            this.SuspendLayout();
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.MediumBlue;
            this.FormBorderStyle = FormBorderStyle.None;
            this.Name = "ScreenEyedropperArea";
            this.Opacity = 0.25;
            this.ShowInTaskbar = false;
            this.ResumeLayout(false);
        }
    }
}
