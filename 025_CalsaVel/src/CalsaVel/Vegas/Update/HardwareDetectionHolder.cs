/*
 * Registers a host command that opens the adapter panel. The host calls InitializeModule first to
 * hand over its Vegas object, then GetCustomCommands to collect the command. Invoking the command
 * either brings an existing panel forward or builds and loads a new HardwareDetectionView, logging
 * any failure.
 */
using System;
using System.Collections;
using System.ComponentModel;

namespace CalsaVel.Vegas.Update
{
	public class HardwareDetectionHolder : ICustomCommandModule
	{
		// We need this when setting up our custom menus
		internal Vegas myVegas;

		// We need this when setting up our dockview
		internal HardwareDetectionView hdv;

		// Called when the module is loaded
		public void InitializeModule(Vegas vegas)
		{
			// Save a copy of the vegas Object
			myVegas = vegas;
		}

		/// <summary>
		/// Releases the reference to the view only; the host that loaded the panel owns it and
		/// disposes it on its own UI thread.
		/// </summary>
		~HardwareDetectionHolder() 
		{
			// Release
			if (hdv != null) {hdv = null;};
		}

        private CustomCommand mOpenHardwareDetectionGuiCommand = new CustomCommand(CommandCategory.Help, "HardwareDetectionGuiCommand");

		// Called to populate a menu or toolbar
		public ICollection GetCustomCommands()
		{
            mOpenHardwareDetectionGuiCommand.DisplayName = Vegas.LRZ("HardwareDetectionGui.Title");
            mOpenHardwareDetectionGuiCommand.Invoked += new EventHandler(HandleInvoked);
            mOpenHardwareDetectionGuiCommand.CanAddToMenu = false;

            return new CustomCommand[] {mOpenHardwareDetectionGuiCommand};
		}

		
		/// <summary>
		/// A new view is built only when activation by name reports false, so repeated invocations
		/// reuse the docked panel.
		/// </summary>
		void HandleInvoked(Object sender, EventArgs args)
		{
			// Show Hardware Detection Gui window
			if (! myVegas.ActivateDockView("HardwareDetectionGui"))
			{
				// Not there - add the window
				try 
				{
					hdv = new HardwareDetectionView();
					myVegas.LoadDockView(hdv);
				}
				catch (Exception e)
				{
					// ToString includes the exception type and stack trace, not just the message.
					myVegas.LogEvent("HardwareDetectionView Init Failed: " + e.ToString());
				}
			}
		}

        void HandleMenuPopup(Object sender, EventArgs args)
        {
            mOpenHardwareDetectionGuiCommand.Checked = myVegas.FindDockView("HardwareDetectionGui");
        }
	}
}
