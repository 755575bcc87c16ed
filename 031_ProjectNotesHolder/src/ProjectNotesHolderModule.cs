/*
 * Registers one View-category command for the notes pane. Invoking it brings the dock view named
 * "ProjectNotesPane" to the front, or builds a ProjectNotesHolderView and loads it as a new dock
 * view. InitializeModule has to run first, because both handlers use the host object it stores.
 */
using System;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Collections;
using CalsaVel.Vegas;
using CalsaVel.Vegas.ProjectNotes;

namespace ProjectNotesHolder
{
    public class ProjectNotesHolderModule : ICustomCommandModule
    {
        protected Vegas myVegas;

        public void InitializeModule(Vegas vegas)
        {
            myVegas = vegas;
        }

        private CustomCommand myViewCommand =
        new CustomCommand(CommandCategory.View,
        "ProjectNotesPaneCommand");

        public ICollection GetCustomCommands()
        {
            myViewCommand.DisplayName = "ProjectNotesPane";
            myViewCommand.Invoked += new EventHandler(HandleInvoked);
            myViewCommand.MenuPopup += new EventHandler(HandleMenuPopup);
            // The command is offered on no toolbar, menu or keybinding.
            myViewCommand.CanAddToToolbar = false;
            myViewCommand.CanAddToMenu = false;
            myViewCommand.CanAddToKeybindings = false;
            return new CustomCommand[] { myViewCommand };
        }

        private void HandleInvoked(object sender, EventArgs args)
        {
            // ActivateDockView returns false when no such pane is open, and only then is a new
            // pane built; failures are logged, not thrown.
            if (!myVegas.ActivateDockView("ProjectNotesPane"))
            {
                try
                {
                    // create a new dockable user control
                    ProjectNotesHolderView myPane = new ProjectNotesHolderView();
                    // load the my user control as a dockable control
                    myVegas.LoadDockView(myPane);
                }
                catch (Exception exc)
                {
                    myVegas.LogEvent("ProjectNotesPane MainWindow Init Failed: " + exc.Message);
                }
            }
        }

        void HandleMenuPopup(Object sender, EventArgs args)
        {
            // The check mark follows whether the pane exists.
            myViewCommand.Checked = myVegas.FindDockView("ProjectNotesPane");
        }

    }
}
