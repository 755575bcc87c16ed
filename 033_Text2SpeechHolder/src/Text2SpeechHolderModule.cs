/*
 * Registers two View-category commands with VEGAS Pro: one opens or focuses a Text-to-Speech
 * dockable pane, the other refreshes that pane using the current VEGAS Hub login state.
 * InitializeModule must run first, because it stores the Vegas instance that every handler uses
 * and subscribes to the app-initialized and hub-status events. The text2SpeechView field is shared
 * state. HandleInvoked fills it, and the hub-status and update handlers read it. When the hub pane
 * is open, a hub status change hides the browser; otherwise it re-reads the login state and
 * refreshes the pane.
 */
using CalsaVel.Vegas;
using CalsaVel.Vegas.ObroRel;
using CalsaVel.Vegas.VegasUtilities;
using System.Collections;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace Text2SpeechHolder //You may change this for your own use.
{
    /// <summary>
    /// This is the Text2Speech Module/plugin holder for VEGAS Pro
    /// </summary>
    public class Text2SpeechHolderModule : ICustomCommandModule
    {
        internal Vegas myVegas = null;
        /// <summary>
        /// Stays null until HandleInvoked builds a pane, and is replaced each time a new pane is
        /// loaded; readers must check for null.
        /// </summary>
        internal Text2SpeechHolderView text2SpeechView = null;
        internal bool isVegasAppInitialized = false;    //This flag indicates whether VEGAS Pro has finished its initialization step

        internal String hubDBName = "VegasDMAM";
        /// <summary>
        /// Resolves to the roaming application data folder followed by VEGAS\HubDB.
        /// </summary>
        internal String hubDBPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VEGAS\\HubDB");

        public void InitializeModule(Vegas vegas)
        {
            myVegas = vegas;
            // These subscriptions are the module's only link to VEGAS lifecycle and hub events;
            // without them the flag and the pane refresh never change.
            myVegas.AppInitialized += new EventHandler(Handle_VegasAppInitialized); //Vegas initial launch
            myVegas.VegasHubStatusChanged += new EventHandler(HandleVegasHubStatusChanged); //VEGAS Hub login
        }

        private void Handle_VegasAppInitialized(object sender, EventArgs e)
        {
            isVegasAppInitialized = true;
        }

        ~Text2SpeechHolderModule() //This happens when VEGAS exits.
        {
            // Disposes only when InvokeRequired is false, meaning the current thread may touch the
            // control directly; otherwise the view is left as it is.
            if (text2SpeechView != null && !text2SpeechView.InvokeRequired)
            {
                text2SpeechView.Dispose();
                text2SpeechView = null;
            }
        }

        private void HandleVegasHubStatusChanged(object sender, EventArgs args)
        {
            // Any exception is discarded, so a failed hub check or refresh never propagates to
            // whatever raised the event.
            try
            {
                // Returns early, so while the hub pane is open no login check or content refresh
                // happens.
                if (myVegas.FindDockView("VEGAS Hub"))//The hub pane is open: hide the browser.
                {
                    if(text2SpeechView != null && !text2SpeechView.IsDisposed)
                    {
                        text2SpeechView.SetBrowserVisibility(false);
                    }
                    return;
                }
                
                // The authentication provider is set before the login state is read.
                HubLoginState.Instance.SetAuthenticationProvider();
                var flag = IsLoggedIn();
                // The pane may have been closed and disposed since it was created, so both null
                // and disposed states are skipped.
                if (text2SpeechView != null && !text2SpeechView.IsDisposed)
                {
                    text2SpeechView.RefreshContent(flag);
                }
            }

            catch (Exception)
            {
            }
        }

        public ICollection GetCustomCommands()
        {
            //Text To Speech Dockable pane
            myViewCommand.DisplayName = Vegas.LRZ("Text2Speech.Text2SpeechTitle");
            myViewCommand.Invoked += new EventHandler(HandleInvoked);
            myViewCommand.MenuPopup += new EventHandler(HandleMenuPopup);

            // All three flags are false for both commands, so neither can be added to menus,
            // toolbars or keybindings.
            myViewCommand.CanAddToMenu = false;
            myViewCommand.CanAddToToolbar = false;
            myViewCommand.CanAddToKeybindings = false;

            // The key is used as given here, while the view command's title goes through
            // Vegas.LRZ.
            myUpdateCommand.DisplayName = "Text2Speech.UpdateCmd";
            myUpdateCommand.Invoked += new EventHandler(HandleUpdateInvoked);
            myUpdateCommand.MenuPopup += new EventHandler(HandleUpdateMenuPopup);

            myUpdateCommand.CanAddToMenu = false;
            myUpdateCommand.CanAddToToolbar = false;
            myUpdateCommand.CanAddToKeybindings = false;

            return new CustomCommand[] { myViewCommand, myUpdateCommand };
        }

        /// <summary>
        /// Field initializers run before any method, so both commands exist when GetCustomCommands
        /// configures them.
        /// </summary>
        private CustomCommand myViewCommand = new CustomCommand(CommandCategory.View, "Text2SpeechPaneCommand");
        private CustomCommand myUpdateCommand = new CustomCommand(CommandCategory.View, "Text2SpeechPaneUpdate");

        private void ShowLowProductTierMessage() //Validation failed
        {
            InformationDialog dlgObj = new InformationDialog(myVegas, false, false, false, false, false, "", "", false);
            dlgObj.m_dlgArgs.Title = Vegas.LRZ("Text2Speech.Message.Note.Title");
            dlgObj.m_dlgArgs.Description = Vegas.LRZ("Text2Speech.Message.Requires365License.Description");
            dlgObj.SetupDialogStrings();
            dlgObj.ShowDialog();
        }

        private bool IsLoggedIn()
        {
            bool flag = myVegas.VEGASHubIsLoggedIn();
            return flag;
        }

        private void HandleInvoked(object sender, EventArgs args)
        {
            // A new view is built only when ActivateDockView returns false; the dock-loading state
            // read just before is passed to the view.
            if (!myVegas.ActivateDockView("Text-to-Speech"))
            {
                try
                {
                    bool isDockviewLoading = myVegas.IsLoadingDockview();
                    text2SpeechView = new Text2SpeechHolderView(isDockviewLoading);
                    myVegas.LoadDockView(text2SpeechView);
                    text2SpeechView.Show();
                }
                catch
                {
                    Debugger.Log(0, "", "Caught exception");
                }
            }
        }

        private void HandleMenuPopup(object sender, EventArgs args)
        {
            // The check mark follows whether a "Text-to-Speech" dock view is currently found.
            myViewCommand.Checked = myVegas.FindDockView("Text-to-Speech");
        }

        private void HandleUpdateInvoked(object sender, EventArgs args)
        {
            // Does nothing until a pane has been created; a disposed pane is handled inside
            // RefreshContent, which returns at once.
            if(text2SpeechView != null)
            {
                try
                {
                    bool flag = IsLoggedIn();
                    text2SpeechView.RefreshContent(flag);
                }
                catch
                {
                    Debugger.Log(0, "", "Caught exception");
                }
            }
        }
        private void HandleUpdateMenuPopup(object sender, EventArgs args)
        {

        }
    }
}
