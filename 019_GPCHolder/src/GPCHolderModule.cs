/*
 * Adds a View-category command that opens, or brings forward, a dockable pane hosting a WPF user
 * control. InitializeModule stores the host object that the command handlers use later.
 * GetCustomCommands attaches the handlers and returns the command. Invoking the command either
 * activates an existing "GPCPane" view or loads a new GPCHolderView, which sizes its floating
 * window and embeds the control.
 */
using System;
using System.Collections;
using System.Drawing;
using CalsaVel.Vegas;

namespace GPCHolder
{

    public class GPCHolderModule : ICustomCommandModule
    {
        protected Vegas myVegas;

        public void InitializeModule(Vegas vegas)
        {
            this.myVegas = vegas;
        }

        // add command
        private CustomCommand myViewCommand = new CustomCommand(CommandCategory.View, "GPCPaneCommand");
        /// <summary>
        /// Returns a one-element array holding the command, after setting its name and hiding it
        /// from toolbars, menus and keybindings.
        /// </summary>
        public ICollection GetCustomCommands()
        {
            this.myViewCommand.DisplayName = "GPCPane";
            this.myViewCommand.Invoked += new EventHandler(HandleInvoked);
            this.myViewCommand.MenuPopup += new EventHandler(HandleMenuPopup);
            this.myViewCommand.CanAddToToolbar = false;
            this.myViewCommand.CanAddToMenu = false;
            this.myViewCommand.CanAddToKeybindings = false;
            return new CustomCommand[] { this.myViewCommand };
        }

        // click the toolbar item
        private void HandleInvoked(object sender, EventArgs args)
        {
            // If the corresponding window is already showing, 
            // move it to the front of the z-order.
            if (!this.myVegas.ActivateDockView("GPCPane"))
            {
                // Otherwise, create a new window showing our custom view
                GPCHolderView view = new GPCHolderView();
                myVegas.LoadDockView(view);
            }
        }

        private void HandleMenuPopup(object sender, EventArgs args)
        {
            // The check mark shows whether a "GPCPane" view currently exists.
            this.myViewCommand.Checked = this.myVegas.FindDockView("GPCPane");
        }
    }

    public class GPCHolderView : DockableControlWPF
    {
        private const int MIN_GPC_FULL_SIZE = 450;

        public GPCHolderView() : base(LRZ("Title"))
        {
            // UIScale adjusts the 650 by 600 default for the display's scaling.
            this.DefaultFloatingSize = new Size(myVegas.UIScale(650), myVegas.UIScale(600));
            m_userControl = new CalsaVel.Vegas.GPCLibrary.UserControl1(this.myVegas);
            m_userControl.InitializeComponent();
            this.SetWPFChild(m_userControl);
            m_userControl.Focus();
        }

        /// <summary>
        /// For example, "Title" becomes the key "GuidedVideoCreator.Title" before the lookup.
        /// </summary>
        public static string LRZ(string id)
        {
            return Vegas.LRZ((string.Format("GuidedVideoCreator.{0}", id)), null);
        }

        protected const uint IDW_GPC = 28;
        public override uint DockWindowID
        {
            get
            {
                return IDW_GPC;
            }
            // The window ID is fixed at IDW_GPC, so any attempt to set it throws.
            set
            {
                throw new NotSupportedException();
            }
        }

        private CalsaVel.Vegas.GPCLibrary.UserControl1 m_userControl;
    }
}
