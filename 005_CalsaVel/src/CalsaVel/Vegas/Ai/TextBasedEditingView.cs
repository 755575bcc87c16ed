/*
 * Wraps the WPF MainWindowControl as a dockable Vegas pane. The constructor publishes the service
 * port in the static GrpcSpeechRecognizerConfig.ServicePort. Disposing releases the shared speech
 * service that TextBasedEditingHolder acquired.
 */
using System;
using System.ComponentModel;
using CalsaVel.Vegas.Ai.TextBasedEditing;

#region Namespace Aliases

using GDIDrawing = System.Drawing;
using WinForms = System.Windows.Forms;

#endregion

namespace CalsaVel.Vegas.Ai
{
    [DesignerCategory("Code")]
    public class TextBasedEditingView : DockableControlWPF
    {
        /// <summary>Dock window ID as shown on the <see cref="DockableControlWPF.DockWindowID"/> property.</summary>
        protected const UInt32 IDW_TextBasedEditing = 40;

        private readonly IContainer components;
        private readonly Vegas _vegasInstance;

        /// <summary>TextBasedEditingView constructor.</summary>
        public TextBasedEditingView(Vegas vegas, bool sttFound, int port) : base(Vegas.LRZ("TextbasedEditing.ComboBoxItem.ScriptItem"))
        {
            _vegasInstance = vegas;
            // The port is static, so every GrpcSpeechRecognizerConfig(Vegas) built after this
            // point uses it.
            STTClient.Model.GrpcSpeechRecognizerConfig.ServicePort = port;
            try
            {
                MainWindowControl mainWindowControl = new MainWindowControl(myVegas);
                mainWindowControl.InitializeComponent();
                // The floating size is scaled by the UI scale, so at a scale of 1.5 it becomes
                // 1200×840.
                DefaultFloatingSize = new(myVegas.UIScale(800), myVegas.UIScale(560));
                SetWPFChild(mainWindowControl);
                SuspendLayout();
                Width = 800;
                Height = 560;
                ResumeLayout(false);
            }
            catch (Exception ex)
            {
                // Only the message is logged here; the exception is then thrown again to the
                // holder's own catch.
                myVegas.LogEvent("TextBasedEditing Init Failed: " + ex.Message);
                throw ex;
            }

        }

        /// <summary>Return the dock window ID as shown on the <see cref="DockableControlWPF.DockWindowID"/> property.</summary>
        public override uint DockWindowID
        {
            get
            {
                return IDW_TextBasedEditing;
            }
            set
            {
                // The dock ID is fixed at 40, so any attempt to set it throws.
                throw new NotSupportedException();
            }
        }

        /// <summary>Dispose of any resources that are in use.</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Releases the reference that the holder's AcquireService call took, so the
                // service can stop when no panes remain.
                global::VegasUtilities.AIMediaHelper.ReleaseService(_vegasInstance);
                components?.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
