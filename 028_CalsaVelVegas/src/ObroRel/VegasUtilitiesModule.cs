/*
 * Registers two host commands, both hidden from toolbars, menus and key bindings, so they are
 * reached only by name. One fetches the online help URL and the other creates the HubLoginState
 * singleton. Failures in either handler are written to the host's event log.
 */
using System;
using System.Collections;

namespace CalsaVel.Vegas.ObroRel
{
    public class VegasUtilitiesModule : ICustomCommandModule
    {
        readonly CustomCommand _getOnlineHelpUrlCommand = new CustomCommand(CommandCategory.View, "GetOnlineHelpURL");
        readonly CustomCommand _ManageHubLoginCommand = new CustomCommand(CommandCategory.View, "ManageHubLogin");
        /// <summary>
        /// Set by InitializeModule; both handlers log through it, so it must be set before a
        /// command runs.
        /// </summary>
        protected Vegas myVegas;
        protected HubLoginState m_HubLoginState;

        public void InitializeModule(Vegas vegas)
        {
            myVegas = vegas;
        }

        public ICollection GetCustomCommands()
        {
            _getOnlineHelpUrlCommand.Invoked += HandleGetOnlineHelpUrlInvoked;
            _ManageHubLoginCommand.Invoked += HandleManageHubLogin;
            _getOnlineHelpUrlCommand.CanAddToToolbar = false;
            _getOnlineHelpUrlCommand.CanAddToMenu = false;
            _getOnlineHelpUrlCommand.CanAddToKeybindings = false;
            _ManageHubLoginCommand.CanAddToToolbar = false;
            _ManageHubLoginCommand.CanAddToMenu = false;
            _ManageHubLoginCommand.CanAddToKeybindings = false;
            return new[] { _getOnlineHelpUrlCommand, _ManageHubLoginCommand };
        }

        /// <summary>
        /// The await lets a failure in the lookup or the UI-thread call land in this catch instead
        /// of escaping the async void handler.
        /// </summary>
        private async void HandleGetOnlineHelpUrlInvoked(object sender, EventArgs args)
        {
            try
            {
                await HubUtilities.GetOnlineHelpUrlFromUrlProvider();
            }
            catch (Exception ex)
            {
                myVegas.LogEvent("GetOnlineHelpUrlCmd Init Failed: " + ex.Message);
            }
        }


        private void HandleManageHubLogin(object sender, EventArgs args)
        {
            try
            {
                // The first access runs the HubLoginState constructor, so a failure setting up the
                // log or the product information shows up here as a logged event.
                m_HubLoginState = HubLoginState.Instance;
            }
            catch (Exception ex)
            {
                myVegas.LogEvent("ManageHubLogin Init Failed: " + ex.Message);
            }
        }

    }
}
