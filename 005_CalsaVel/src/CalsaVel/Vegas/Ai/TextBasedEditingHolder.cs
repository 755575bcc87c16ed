/*
 * Plugs the text-based editing pane into Vegas as a custom command. Invoking the command opens the
 * pane only after the app has signalled AppInitialized and only if the dock view cannot simply be
 * activated. The pane is then built on the WPF dispatcher, after a subscription-license check.
 * Before the view is created, EnsureTrayAppIsRunning picks a port for the speech service, reusing
 * one already in use or finding a free one. It then acquires the service, and the chosen port is
 * passed to the view.
 */
using System;
using System.ComponentModel;

#region Namespace Aliases

using GDIDrawing = System.Drawing;
using WPFMedia = System.Windows.Media;

#endregion

namespace CalsaVel.Vegas.Ai
{
    public class TextBasedEditingHolder : ICustomCommandModule
    {
        /// <summary>
        /// The single command instance, configured and returned by GetCustomCommands and updated by
        /// HandleMenuPopup.
        /// </summary>
        private readonly CustomCommand openTextBasedEditingGuiCommand = new(CommandCategory.Views, "TextbasedEditingPaneCommand");
        /// <summary>
        /// Set only by the AppInitialized handler. HandleInvoked does nothing until it is true.
        /// </summary>
        internal bool _isVegasAppInitialized;
        internal TextBasedEditingView _textBasedEditingView;
        internal Vegas _Vegas;
        /// <summary>
        /// Starts at 5001. EnsureTrayAppIsRunning overwrites it, and the result is handed to the
        /// new view.
        /// </summary>
        private int _port = 5001;
        /// <summary>
        /// Empty means not yet resolved. EnsureTrayAppIsRunning resolves it on first use and keeps
        /// it afterwards.
        /// </summary>
        private string _trayAppPath = "";

        /// <summary>
        /// Initializes the module and waits for the application to finish starting.
        /// </summary>
        public void InitializeModule(Vegas vegas)
        {
            _Vegas = vegas;
            // The handler is subscribed here so that the flag can flip once Vegas finishes
            // starting.
            _Vegas.AppInitialized += Handle_VegasAppInitialized;
        }

        public System.Collections.ICollection GetCustomCommands()
        {
            openTextBasedEditingGuiCommand.DisplayName = "TextBasedEditingView";
            openTextBasedEditingGuiCommand.Invoked += HandleInvoked;
            // With all three CanAddTo flags false, the command is not offered for menus, toolbars
            // or keybindings.
            openTextBasedEditingGuiCommand.CanAddToMenu = false;
            openTextBasedEditingGuiCommand.CanAddToToolbar = false;
            openTextBasedEditingGuiCommand.CanAddToKeybindings = false;
            return new CustomCommand[] { this.openTextBasedEditingGuiCommand };
        }

        private void Handle_VegasAppInitialized(object sender, EventArgs e)
        {
            _isVegasAppInitialized = true;
        }

        ~TextBasedEditingHolder()
        {
            // The view is disposed only when no cross-thread invoke is needed, because finalizers
            // run on the finalizer thread rather than the UI thread.
            if (_textBasedEditingView?.InvokeRequired == false) _textBasedEditingView.Dispose();
        }

        // Handle tool invocation
        private void HandleInvoked(object sender, System.EventArgs args)
        {
            // ActivateDockView returning true means an existing pane was brought up, so a new one
            // is built only when it returns false.
            if (_isVegasAppInitialized && !_Vegas.ActivateDockView("TextBasedEditingView"))
            {
                // Runs the setup asynchronously on the WPF UI thread, because it shows dialogs and
                // creates controls.
                System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Without a subscription license the user sees a dialog and no service is
                    // started.
                    if (!_Vegas.IsSubscriptionLicense)
                    {
                        VegasUtilities.InformationDialog.ShowDialogOk(Vegas.LRZ("TextbasedEditing.ComboBoxItem.EditingItem"), Vegas.LRZ("NeedSubscription"));
                        return;
                    }

                    try
                    {
                        // A false result still creates the view, which receives the flag.
                        bool sttFound = EnsureTrayAppIsRunning();
                        _textBasedEditingView = new TextBasedEditingView(_Vegas, sttFound, _port);
                        _Vegas.LoadDockView(_textBasedEditingView);
                    }
                    catch (Exception ex)
                    {
                        // Failures are logged but not rethrown, so the command returns normally.
                        _Vegas.LogEvent("TextBasedEditingView Init Failed: " + ex);
                    }
                });
            }
        }

        private bool EnsureTrayAppIsRunning()
        {
            if (string.IsNullOrEmpty(_trayAppPath))
                _trayAppPath = global::VegasUtilities.AIMediaHelper.ResolveTrayAppPath(_Vegas);

            // Phase 1: Check if we're re-attaching to an existing service
            if (global::VegasUtilities.AIMediaHelper.ReferenceCount > 0 && global::VegasUtilities.AIMediaHelper.ActivePort > 0)
            {
                // Another holder still holds a reference to a running service, so its port is
                // reused as is.
                _port = global::VegasUtilities.AIMediaHelper.ActivePort;
            }
            else if (global::VegasUtilities.AIMediaHelper.IsServiceProcessRunning())
            {
                // Another plugin already launched the service — re-attach
                _port = global::VegasUtilities.AIMediaHelper.ResolveConfiguredServerPort(_trayAppPath, 5001, _Vegas);
                // A non-positive configured port means re-attaching failed.
                if (_port <= 0)
                {
                    return false;
                }
            }
            else
            {
                // Phase 2: Launch new service
                _port = global::VegasUtilities.AIMediaHelper.FindAvailablePort(5001, 5100, _Vegas);
                // A result below 5000 falls outside the searched 5001–5100 range and is treated as
                // no free port found.
                if (_port < 5000)
                {
                    return false;
                }
            }

            // An empty path fails here even though a port has been chosen.
            if (string.IsNullOrEmpty(_trayAppPath))
            {
                return false;
            }

            // For a port of 5003 this yields "-m -stt -start-server -server-port 5003".
            string trayArgs = $"-m -stt -start-server -server-port {_port}";
            return global::VegasUtilities.AIMediaHelper.AcquireService(_trayAppPath, trayArgs, _port, _Vegas);
        }

        // Mark the command as checked when the window is shown
        private void HandleMenuPopup(object sender, EventArgs args)
        {
            // Checked mirrors whether FindDockView finds the pane.
            if (_Vegas.FindDockView("TextBasedEditing"))
            {
                openTextBasedEditingGuiCommand.Checked = true;
            }
            else
            {
                openTextBasedEditingGuiCommand.Checked = false;
            }
        }
    }
}
