/*
 * Registers a View command with the Vegas host and, when it is invoked, shows the ChatEDT dock
 * view, creating it when the host cannot activate an existing one. InitializeModule subscribes to
 * AppInitialized so that later view creation knows whether startup has finished.
 */
using System;
using System.Collections;
using CalsaVel.Vegas;

namespace CalsaVel.Vegas.ChatEDT
{
    public class ChatEdtHolder : ICustomCommandModule
    {
        public void InitializeModule(Vegas vegas)
        {
            _vegas = vegas;
            _vegas.AppInitialized += Vegas_AppInitialized;
        }

        private void Vegas_AppInitialized(object? sender, EventArgs e)
        {
            _isVegasAppInitialized = true;
        }

        public ChatEdtHolder()
        {
            
        }
        
        ~ChatEdtHolder()
        {
            // Disposes the view only when InvokeRequired is false, that is, when the current
            // thread may touch the control directly.
            if (_chatEdtView?.InvokeRequired == false) _chatEdtView.Dispose();
        }

        public ICollection GetCustomCommands()
        {
            mOpenChatEdtGuiCommand.DisplayName = Vegas.LRZ("ChatEDT.Title");
            mOpenChatEdtGuiCommand.Invoked += HandleInvoked;
            mOpenChatEdtGuiCommand.CanAddToMenu = false;
			
            CustomCommand[] items = { mOpenChatEdtGuiCommand };
			
            return items;
        }
			
        private void HandleInvoked(object? sender, EventArgs args)
        {
            // ActivateDockView returning false means no view named ChatEdtGui could be brought
            // forward, so a new one is built and loaded.
            if (!_vegas.ActivateDockView("ChatEdtGui"))
            {
                try
                {
                    // The flag passed is true only if the app has raised AppInitialized and no
                    // dock view is loading at the moment.
                    _chatEdtView = new ChatEdtView(_isVegasAppInitialized && !_vegas.IsLoadingDockview());
                    _vegas.LoadDockView(_chatEdtView);
                }
                catch (Exception e)
                {
                    _vegas.LogEvent("ChatEdtView Init Failed: " + e.ToString());
                }
            }
        }

        private void HandleMenuPopup(object? sender, EventArgs args)
        {
            mOpenChatEdtGuiCommand.Checked = _vegas.FindDockView("ChatEdtGui");
        }

        private CustomCommand mOpenChatEdtGuiCommand = new CustomCommand(CommandCategory.View, "ChatEdtGuiCommand");

        internal Vegas _vegas;
        internal ChatEdtView? _chatEdtView;
        internal bool _isVegasAppInitialized;
    }
}
