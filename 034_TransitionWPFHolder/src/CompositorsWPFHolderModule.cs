/*
 * Adds one Tools command that shows the Compositors WPF pane. The host passes in its Vegas object
 * through InitializeModule. GetCustomCommands then attaches the handlers and returns the command.
 * Invoking it brings up or creates a CompositorsWPFHolderView, and opening its menu updates the
 * check mark.
 */
using CalsaVel.Vegas;
using System.Collections;

namespace TransitionWPFHolder
{
    public class CompositorsWPFHolderModule : ICustomCommandModule
    {
        /// <summary>
        /// Only InitializeModule sets this, so both handlers depend on it having run first.
        /// </summary>
        protected Vegas myVegas;

        public void InitializeModule(Vegas vegas)
        {
            myVegas = vegas;
        }

        public ICollection GetCustomCommands()
        {
            myViewCommand.DisplayName = "CompositorsWPFPane";
            myViewCommand.Invoked += new System.EventHandler(HandleInvoked);
            myViewCommand.MenuPopup += new System.EventHandler(HandleMenuPopup);
            myViewCommand.CanAddToToolbar = false;
            myViewCommand.CanAddToMenu = false; myViewCommand.CanAddToKeybindings = false;

            return new CustomCommand[] { myViewCommand };

        }

        private void HandleInvoked(object sender, System.EventArgs args)
        {
            // A new view is built only when ActivateDockView returns false for this pane name; on
            // true nothing more happens.
            if (!myVegas.ActivateDockView("CompositorsWPFPane"))
            {
                try
                {
                    // When the view constructor throws, it has already logged and rethrown. The
                    // catch below logs again, so one failure writes two entries and loads nothing.
                    CompositorsWPFHolderView dockableView = new CompositorsWPFHolderView();
                    myVegas.LoadDockView(dockableView);
                }
                catch (System.Exception e) { myVegas.LogEvent("CompositorsWPFHolderView  Init Failed: " + e.Message); }
            }
        }

        private void HandleMenuPopup(object sender, System.EventArgs args)
        {
            // Runs each time the menu opens, so the check mark follows FindDockView for the same
            // pane name.
            myViewCommand.Checked = myVegas.FindDockView("CompositorsWPFPane");
        }

        private CustomCommand myViewCommand = new CustomCommand(CommandCategory.Tools, "CompositorsWPFPaneCommand");
    }
}
