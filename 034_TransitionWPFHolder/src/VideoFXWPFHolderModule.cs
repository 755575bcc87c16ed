/*
 * Adds one Tools command for the VideoFX WPF pane. InitializeModule keeps the host's Vegas object.
 * GetCustomCommands wires the handlers and returns the command. Invoking it activates the pane or
 * loads a new VideoFXWPFHolderView, and the menu popup refreshes the check mark.
 */
using CalsaVel.Vegas;
using System.Collections;

namespace TransitionWPFHolder
{
    public class VideoFXWPFHolderModule : ICustomCommandModule
    {
        /// <summary>
        /// Set only by InitializeModule; both handlers assume that call came first.
        /// </summary>
        protected Vegas myVegas;

        public void InitializeModule(Vegas vegas)
        {
            myVegas = vegas;
        }

        public ICollection GetCustomCommands()
        {
            myViewCommand.DisplayName = "VideoFXWPFPane";
            myViewCommand.Invoked += new System.EventHandler(HandleInvoked);
            myViewCommand.MenuPopup += new System.EventHandler(HandleMenuPopup);
            myViewCommand.CanAddToToolbar = false;
            myViewCommand.CanAddToMenu = false; myViewCommand.CanAddToKeybindings = false;

            return new CustomCommand[] { myViewCommand };

        }

        private void HandleInvoked(object sender, System.EventArgs args)
        {
            // A view is built only if ActivateDockView returns false for this pane name.
            if (!myVegas.ActivateDockView("VideoFXWPFPane"))
            {
                try
                {
                    // The view constructor logs and rethrows on failure. This catch logs once
                    // more, and nothing is loaded.
                    VideoFXWPFHolderView dockableView = new VideoFXWPFHolderView();
                    myVegas.LoadDockView(dockableView);
                }
                catch (System.Exception e) { myVegas.LogEvent("VideoFXWPFHolderView  Init Failed: " + e.Message); }
            }
        }

        private void HandleMenuPopup(object sender, System.EventArgs args)
        {
            // Updated on each menu popup from FindDockView with the same pane name.
            myViewCommand.Checked = myVegas.FindDockView("VideoFXWPFPane");
        }

        private CustomCommand myViewCommand = new CustomCommand(CommandCategory.Tools, "VideoFXWPFPaneCommand");
    }
}
