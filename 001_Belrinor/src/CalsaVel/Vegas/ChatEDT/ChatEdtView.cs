/*
 * Dockable WPF panel that hosts a MainWindow control inside the Vegas window, with a fixed dock ID
 * and a default floating size scaled for the display.
 */
using System;
using System.IO;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using CalsaVel.Vegas;
using File = System.IO.File;
using MessageBox = System.Windows.MessageBox;

namespace CalsaVel.Vegas.ChatEDT
{
    [System.ComponentModel.DesignerCategory("Code")]
    public class ChatEdtView : DockableControlWPF
    {
        public ChatEdtView(bool allowWV2RuntimeInstall)
            : base(Vegas.LRZ("AI_Assistant.Title"))
        {
            try
            {
                _userControl = new MainWindow(myVegas);
                _userControl.InitializeComponent();
            }
            catch (Exception e)
            {
                myVegas.LogEvent("ChatEDT Init Failed: " + e.Message);
                // Logs and then rethrows, so the caller in ChatEdtHolder also logs the failure and
                // no half-built panel is docked.
                throw;
            }

            this.DefaultFloatingSize = new System.Drawing.Size(myVegas.UIScale(800), myVegas.UIScale(400));
            SetWPFChild(_userControl);
        }
        
        public override uint DockWindowID
        {
            get { return IDW_ChatEdtGui; }
            // The ID is fixed, and assigning it throws NotSupportedException.
            set { throw new NotSupportedException(); }
        }
        
        protected const uint IDW_ChatEdtGui = 43;       // ChatEdt Gui

        private MainWindow _userControl;
    }
}
