/*
 * Adds a View-category command that opens or refocuses a dockable pane hosting a HubExplorer WPF
 * control. When the command is invoked, the module first tries to activate a pane named
 * "HubExplorerPane" and builds and loads a new holder view only if that fails. The module keeps
 * the holder it created so that focus events can be forwarded to the hosted control.
 */
using System;
using System.Collections;
using System.Drawing;
using System.ComponentModel;
using CalsaVel.Vegas;
using CalsaVel.Vegas.HubExplorer;

namespace HubExplorerHolder
{
	public class HubExplorerHolderModule : ICustomCommandModule
	{
		protected Vegas myVegas;
		private HubExplorerHolderView wpfHolderHubExplorer;
        private CustomCommand myViewCommand = new CustomCommand(CommandCategory.View, "HubExplorerPaneCommand");


        public void InitializeModule(Vegas vegas)
		{
			myVegas = vegas;
		}

		public ICollection GetCustomCommands()
        {
            myViewCommand.DisplayName = "HubExplorerPane";
            myViewCommand.Invoked += new EventHandler(HandleInvoked);
            myViewCommand.MenuPopup += new EventHandler(HandleMenuPopup);
            myViewCommand.CanAddToToolbar = false;
            myViewCommand.CanAddToMenu = false;
            myViewCommand.CanAddToKeybindings = false;

            return new CustomCommand[1] { myViewCommand };
        }

        private void HandleInvoked(object sender, EventArgs args)
        {
            try
            {
                // A false result from activation is what triggers building and loading a new
                // holder, so later invocations reuse a pane that is already open.
                if (!myVegas.ActivateDockView("HubExplorerPane"))
                {
					wpfHolderHubExplorer = new HubExplorerHolderView();
					myVegas.LoadDockView(wpfHolderHubExplorer);
					wpfHolderHubExplorer.SetFocusHandler += DockView_SetFocusHandler;
				}
            } catch (Exception e) {
				myVegas.LogEvent("DriverUpdatingView Init Failed: " + e.Message);
			}
        }

		private void DockView_SetFocusHandler(object sender, EventArgs e)
		{
			// The holder field stays null until the first invocation creates one.
			if(wpfHolderHubExplorer != null)
			{
				wpfHolderHubExplorer.OnSetFocus();
			}
		}

		private void HandleMenuPopup(object sender, EventArgs args)
        {
            // The check mark shows whether the pane can be found at the moment the menu opens.
            myViewCommand.Checked = myVegas.FindDockView("HubExplorerPane");
        }
	}

    #region Hub Explorer Panel

    [DesignerCategory("Code")]
	public class HubExplorerHolderView : DockableControlWPF
	{
        private HubExplorer m_userControl = null;

        protected const uint IDW_HubExplorer = 36;

		public HubExplorerHolderView()
			 : base(LRZ("HubExplorerTitle")) //Localize title
		{
			// If the HubExplorer constructor throws, m_userControl stays null, and OnSetFocus then
			// skips the call.
			try {
				// Set default size
				this.DefaultFloatingSize = new Size(myVegas.UIScale(800), myVegas.UIScale(600));

				// Load UserControl as WPF Control
				m_userControl = new HubExplorer(myVegas);
				SetWPFChild(m_userControl);
			}
			catch (Exception e) {
				myVegas.LogEvent("HubExplorerHolderView Init Failed: " + e.Message);
			}
		}

		// Default LRZ function    
		public static string LRZ(string id)
		{
			// For example, LRZ("HubExplorerTitle") looks up the key
			// "HubExplorer.HubExplorerTitle".
			return Vegas.LRZ(string.Format("HubExplorer.{0}", id));
		}

		public override uint DockWindowID
		{
			get
			{
				return IDW_HubExplorer;
			}
			set
			{
				// The window ID is fixed at IDW_HubExplorer, so any attempt to assign it throws.
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Because this method is async void, the empty catch keeps faults from the awaited call
		/// from reaching the event's caller.
		/// </summary>
		public async void OnSetFocus()
		{
			try
			{
				if (m_userControl != null)
				{
					await m_userControl.OnSetFocus();
				}
			}
			catch { }
		}
	}
    #endregion
}
