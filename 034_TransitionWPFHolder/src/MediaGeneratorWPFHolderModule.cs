/*
 * Adds one Tools command that shows the Media Generator WPF pane. The host supplies its Vegas
 * object through InitializeModule. GetCustomCommands attaches the invoke and menu-popup handlers
 * and returns the command. Invoking it activates an existing pane or loads a new
 * MediaGeneratorWPFHolderView, and the popup handler sets the check mark.
 */
using CalsaVel.Vegas;
using System.Collections;

namespace TransitionWPFHolder
{
    public class MediaGeneratorWPFHolderModule : ICustomCommandModule
    {
        /// <summary>
        /// Only InitializeModule assigns this, and both handlers use it, so it must run before the
        /// command fires.
        /// </summary>
        protected Vegas myVegas;

        public void InitializeModule(Vegas vegas)
        {
            myVegas = vegas;
        }

        public ICollection GetCustomCommands()
        {
            myViewCommand.DisplayName = "MediaGeneratorWPFPane";
            myViewCommand.Invoked += new System.EventHandler(HandleInvoked);
            myViewCommand.MenuPopup += new System.EventHandler(HandleMenuPopup);
            myViewCommand.CanAddToToolbar = false;
            myViewCommand.CanAddToMenu = false; myViewCommand.CanAddToKeybindings = false;

            return new CustomCommand[] { myViewCommand };

        }

        private void HandleInvoked(object sender, System.EventArgs args)
        {
            // The view is constructed only when ActivateDockView reports false for this pane name.
            if (!myVegas.ActivateDockView("MediaGeneratorWPFPane"))
            {
                try
                {
                    // The view constructor logs its own failure and rethrows. This catch logs it
                    // again, so the pane is never loaded.
                    MediaGeneratorWPFHolderView dockableView = new MediaGeneratorWPFHolderView();
                    myVegas.LoadDockView(dockableView);
                }
                catch (System.Exception e) { myVegas.LogEvent("MediaGeneratorWPFHolderView Init Failed: " + e.Message); }
            }
        }

        private void HandleMenuPopup(object sender, System.EventArgs args)
        {
            // Refreshed on every menu popup from FindDockView using the same pane name.
            myViewCommand.Checked = myVegas.FindDockView("MediaGeneratorWPFPane");
        }

        private CustomCommand myViewCommand = new CustomCommand(CommandCategory.Tools, "MediaGeneratorWPFPaneCommand");
    }
}
