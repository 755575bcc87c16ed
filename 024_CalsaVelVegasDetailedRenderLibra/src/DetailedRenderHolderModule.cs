/*
 * Registers a View-category command that opens or focuses the detailed render dock pane. On load,
 * it also starts a background lookup of the performance-counter process name for the current
 * process.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

namespace CalsaVel.Vegas.DetailedRenderLibrary
{
    public class DetailedRenderHolderModule : ICustomCommandModule
    {
        protected Vegas myVegas;

        public void InitializeModule(Vegas vegas)
        {
            myVegas = vegas;
            // The task runs off the calling thread and is discarded, so module initialization does
            // not wait for the lookup.
            _ = Task.Run(() => DetailedRenderDialog.GetPerformanceCounterProcessName(Process.GetCurrentProcess().Id, Process.GetCurrentProcess().ProcessName));
        }

        public ICollection GetCustomCommands()
        {
            // Handlers are attached to the single myViewCommand field, and the command is kept out
            // of the toolbar, menus and key bindings.
            myViewCommand.DisplayName = "DetailedRenderPane";
            myViewCommand.Invoked += HandleInvoked;
            myViewCommand.MenuPopup += HandleMenuPopup;
            myViewCommand.CanAddToToolbar = false;
            myViewCommand.CanAddToMenu = false;
            myViewCommand.CanAddToKeybindings = false;
            return new CustomCommand[] { myViewCommand };
        }

        private void HandleInvoked(System.Object sender, System.EventArgs args)
        {
            // Reuses an open pane when ActivateDockView finds one and builds a new view only
            // otherwise.
            if (!myVegas.ActivateDockView("DetailedRenderPane"))
                myVegas.LoadDockView(new DetailedRenderHolderView());
        }

        private void HandleMenuPopup(System.Object sender, System.EventArgs args)
        {
            // The check mark shows whether the pane currently exists.
            myViewCommand.Checked = myVegas.FindDockView("DetailedRenderPane");
        }

        private CustomCommand myViewCommand = new CustomCommand(CommandCategory.View, "DetailedRenderPaneCommand");
    }
}
