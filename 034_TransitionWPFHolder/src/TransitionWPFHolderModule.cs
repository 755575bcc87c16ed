/*
 * Adds a single Tools command for the Transition WPF pane. InitializeModule stores the host's
 * Vegas object. GetCustomCommands wires the handlers and returns the command. Invoking it
 * activates the pane or loads a fresh TransitionWPFHolderView, and opening its menu marks whether
 * the pane is found.
 */
using CalsaVel.Vegas;
using System.Collections;

namespace TransitionWPFHolder
{
    public class TransitionWPFHolderModule : ICustomCommandModule
    {
        /// <summary>
        /// Assigned only in InitializeModule, which both handlers need to have run.
        /// </summary>
        protected Vegas myVegas;

        public void InitializeModule(Vegas vegas)
        {
            myVegas = vegas;
        }

        public ICollection GetCustomCommands()
        {
            myViewCommand.DisplayName = "TransitionWPFPane";
            myViewCommand.Invoked += new System.EventHandler(HandleInvoked);
            myViewCommand.MenuPopup += new System.EventHandler(HandleMenuPopup);
            myViewCommand.CanAddToToolbar = false;
            myViewCommand.CanAddToMenu = false; myViewCommand.CanAddToKeybindings = false;

            return new CustomCommand[] { myViewCommand };

        }

        private void HandleInvoked(object sender, System.EventArgs args)
        {
            // Creation happens only after ActivateDockView returns false for this pane name.
            if (!myVegas.ActivateDockView("TransitionWPFPane"))
            {
                try
                {
                    // A throwing view constructor has logged and rethrown already. This catch adds
                    // a second log entry and skips loading.
                    TransitionWPFHolderView dockableView = new TransitionWPFHolderView();
                    myVegas.LoadDockView(dockableView);
                }
                catch (System.Exception e) { myVegas.LogEvent("TransitionWPFHolderView  Init Failed: " + e.Message); }
            }
        }

        private void HandleMenuPopup(object sender, System.EventArgs args)
        {
            // The check state is recomputed from FindDockView each time the menu pops up.
            myViewCommand.Checked = myVegas.FindDockView("TransitionWPFPane");
        }

        private CustomCommand myViewCommand = new CustomCommand(CommandCategory.Tools, "TransitionWPFPaneCommand");
    }
}
