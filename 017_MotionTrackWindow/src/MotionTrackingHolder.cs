/*
 * Registers five custom commands with the Vegas host and routes each invocation to a handler.
 * InitializeModule stores the host object that every handler uses, so it must run before any
 * command is invoked. Two handlers open or activate the dockable motion tracking panel, kept in
 * mtv; two pass an effect id and anchor name to CopyShapeToBzMask, kept in copyShapeToBzMask; one
 * forwards to MotionTrackerScript. Each handler catches its exceptions and writes the message to
 * the host event log instead of letting them escape.
 */
using System;
using System.Collections;
using System.Windows;
using CalsaVel.Vegas;

namespace MotionTrackWindow
{
    // The ICustomCommandModule class is used to provide custom command objects for use in Vegas.
    public class MotionTrackingHolder : ICustomCommandModule
    {
        /// <summary>
        /// Each command is created once with a category and a name; only the panel command is in
        /// the Motion category, and the other four are hidden from toolbar, menu and keybindings
        /// below.
        /// </summary>
        CustomCommand mOpenMotionTrackerGuiCommand = new CustomCommand(CommandCategory.Motion, "MotionTrackGuiCommand");
        CustomCommand mCopyShapeToBzMask = new CustomCommand(CommandCategory.Menu, "CopyShapeToBzMask");
        CustomCommand mCopyMochaTrackingToTracker = new CustomCommand(CommandCategory.Menu, "mocha_applyTrackingData");
        CustomCommand mCopyMochaMaskToBzMask = new CustomCommand(CommandCategory.Menu, "mocha_applyBezierMasks");
        CustomCommand mMotiontrackerScript = new CustomCommand(CommandCategory.Menu, "Motiontracker");

        internal Vegas myVegas;
        internal MotionTrackingView mtv;
        internal CopyShapeToBzMask copyShapeToBzMask;


        // The InitializeModule method is called only once by Vegas at program start-up.
        public void InitializeModule(Vegas vegas)
        {
            myVegas = vegas;
        }

        // finalizer
        ~MotionTrackingHolder()
        {
            // dispose view
            if (mtv != null && !mtv.InvokeRequired) mtv.Dispose();
        }

        // The GetCustomCommands method returns the commands this module provides to Vegas.
        public ICollection GetCustomCommands()
        {
            // Name Parameter binding to Translate
            mOpenMotionTrackerGuiCommand.DisplayName = Vegas.LRZ("MotionTrackGui.Title");
            // Each call attaches the handlers again, so calling this twice would run every handler
            // twice per invocation.
            mOpenMotionTrackerGuiCommand.Invoked += new EventHandler(HandleInvoked);
            mOpenMotionTrackerGuiCommand.CanAddToMenu = false;

            mCopyShapeToBzMask.Invoked += new EventHandler(ShapeCopyHandleInvoked);
            mCopyShapeToBzMask.CanAddToToolbar = false;
            mCopyShapeToBzMask.CanAddToMenu = false;
            mCopyShapeToBzMask.CanAddToKeybindings = false;

            mCopyMochaTrackingToTracker.Invoked += new EventHandler(MochaCopyHandleInvoked);
            mCopyMochaTrackingToTracker.CanAddToToolbar = false;
            mCopyMochaTrackingToTracker.CanAddToMenu = false;
            mCopyMochaTrackingToTracker.CanAddToKeybindings = false;

            mCopyMochaMaskToBzMask.Invoked += new EventHandler(MochaMaskCopyHandleInvoked);
            mCopyMochaMaskToBzMask.CanAddToToolbar = false;
            mCopyMochaMaskToBzMask.CanAddToMenu = false;
            mCopyMochaMaskToBzMask.CanAddToKeybindings = false;

            mMotiontrackerScript.Invoked += new EventHandler(MotionTrackerScriptInvoked);
            mMotiontrackerScript.CanAddToToolbar = false;
            mMotiontrackerScript.CanAddToMenu = false;
            mMotiontrackerScript.CanAddToKeybindings = false;

            return new CustomCommand[] { mOpenMotionTrackerGuiCommand, mCopyShapeToBzMask, mCopyMochaTrackingToTracker, mCopyMochaMaskToBzMask, mMotiontrackerScript };
        }

        /// <summary>
        /// Marks the panel command checked while a dock view named MotionTrackGui exists.
        /// </summary>
        void HandleMenuPopup(object sender, EventArgs args)
        {
            // determine whether to put a checkmark next to the custom method
            mOpenMotionTrackerGuiCommand.Checked = myVegas.FindDockView("MotionTrackGui");
        }

        void HandleInvoked(object sender, EventArgs args)
        {
            // ActivateDockView returns false when no such view is loaded, and only then is a new
            // view created and loaded, so repeated invocations reuse one panel.
            if (!myVegas.ActivateDockView("MotionTrackGui"))
            {
                mtv = new MotionTrackingView();
                myVegas.LoadDockView(mtv);
            }
        }
        void MotionTrackerScriptInvoked(object sender, EventArgs args)
        {
            try
            {
                // The action is chosen by the text of the event arguments: only Add and Remove do
                // anything, and any other text returns without a change.
                if (args.ToString() == "Add")
                {
                    MotionTrackerScript.AddFX(myVegas);
                }
                else if (args.ToString() == "Remove")
                {
                    MotionTrackerScript.RemoveFX(myVegas);
                }
                return;
            }
            catch (Exception e)
            {
                myVegas.LogEvent("AddMotMotionTrackerScriptionTracker Failed: " + e.Message);
            }
        
        }

        void ShapeCopyHandleInvoked(object sender, EventArgs args)
        {
            try
            {
                String fxId = Utilities.smartMaskFxId;
                String anchorName = "AnchorList";
                // Each invocation creates a new instance and drops the one previously held in the
                // field.
                copyShapeToBzMask = new CopyShapeToBzMask(myVegas, fxId, anchorName, true);
                return;
            }
            catch (Exception e)
            {
                myVegas.LogEvent("CopyShapeToBzMask Init Failed: " + e.Message);
            }
        
        }

        void MochaCopyHandleInvoked(object sender, EventArgs args)
        {
            try
            {
                // The panel is created when it is not loaded yet, else activated; either way the
                // attach menu opens.
                if (!myVegas.ActivateDockView("MotionTrackGui"))
                {
                    mtv = new MotionTrackingView();
                    myVegas.LoadDockView(mtv);
                }
                // mtv must refer to the loaded panel here; a null mtv throws and ends in the log
                // entry below.
                mtv.openMenu();
            }
            catch (Exception e)
            {
                myVegas.LogEvent("MochaCopyHandleInvoked Init Failed: " + e.Message);
            }

        }

        void MochaMaskCopyHandleInvoked(object sender, EventArgs args)
        {
            try
            {
                String anchorName = "vegas_masks";
                // The Mocha effect id is tried first; only when that attempt reports no success is
                // the same anchor name tried with the Mocha Pro id, and the second result is kept
                // whatever it reports.
                copyShapeToBzMask = new CopyShapeToBzMask(myVegas, Utilities.mochaFxId, anchorName, true);
                if (!copyShapeToBzMask.success) copyShapeToBzMask = new CopyShapeToBzMask(myVegas, Utilities.mochaProFxId, anchorName, true);
                return;
            }
            catch (Exception e)
            {
                myVegas.LogEvent("MochaMaskCopyHandleInvoked Init Failed: " + e.Message);
            }

        }
    }
}
