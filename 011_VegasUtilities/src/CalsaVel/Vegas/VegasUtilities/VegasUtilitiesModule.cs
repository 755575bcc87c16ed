/*
 * Plugs a set of editing and dialog commands into the host through ICustomCommandModule. The host
 * calls InitializeModule first; it stores the Vegas object that every handler later uses and
 * builds the freeze-frame helper, the only command object reused across invocations.
 * GetCustomCommands then attaches a handler to each prebuilt CustomCommand field, sets its
 * placement flags and returns the commands as an array. When a command fires, its handler usually
 * builds a fresh command or dialog object. Some handlers read settings the caller passed in the
 * event args and write results back into the same object, and most catch exceptions and log only
 * the message through LogEvent.
 */
using System;
using System.Collections;
using System.Drawing;
using PlugInLib;
using CalsaVel.Vegas;
using System.Windows.Forms;
using System.Reflection;
using System.IO;
using System.Collections.Generic;
using CalsaVel.RaldaVo.Skins;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Text.Json;
using System.Runtime.InteropServices;
using VegasUtilities;


namespace CalsaVel.Vegas.VegasUtilities
{
    /// <summary>
    /// Keeps one field per command object, so the most recently created instance of each stays
    /// referenced after its handler returns. The CustomCommand fields sit further down, each next
    /// to the handler it is wired to.
    /// </summary>
    public class VegasUtilitiesModule : ICustomCommandModule
    {
        /// <summary>
        /// Assigned only in InitializeModule and read by every handler, so no handler can do its
        /// work before the host has called that method.
        /// </summary>
        protected Vegas myVegas;
        /// <summary>
        /// Unlike the other command fields, this one is created once at initialization and then
        /// reused by every freeze-frame invocation.
        /// </summary>
        protected FreezeFrameCmd      ffcmd;
        /// <summary>
        /// This field and most of those below are overwritten each time their command runs, so each
        /// holds only the instance from the latest run.
        /// </summary>
        protected SelPastAttrCmd      spacmd;
        protected EventHealCmd        ehcmd;
        protected RenderWarningCmd    rwcmd;
        protected MissingStreamCmd    mscmd;
        protected dynamic   infoDialog;  // InformationDialog (WPF): dynamic so the module loads where WPF is not
        protected dynamic         radioDialog;  // RadioDialog (WPF): dynamic so the module loads where WPF is not
        protected dynamic    autoSaveCmd;  // MxAutoSaveDialog (WPF): dynamic so the module loads where WPF is not
        protected CloseGaps           cgcmd;
        protected InsertSubtitlesCmd  iscmd;
        protected SelectAllAfterCursor saaccmd;
        protected InsertSubtitlesFromRegionsCmd isfrcmd;
        protected dynamic natfrCmd;  // NoArmedTrackForRecord (WPF): dynamic so the module loads where WPF is not
        protected RepairAndSmoothUnwantedSectionCmd rasusCmd;
        /// <summary>
        /// The capture-import handler is the only one here that calls a separate Import method
        /// after construction instead of ShowDialog.
        /// </summary>
        protected VEGASCaptureImport vciCmd;
        protected AdjustLengthOfSlowMotionPluginCmd adjustLengthSlowMotionCmd;
        protected SceneDetectionCmd                 sceneDetectionCmd;
        protected TitlesTextAttribXfrCmd titlesTextAttribXfrCmd;
        protected dynamic pdlgCmd;  // PreferencesDialog (WPF): dynamic so the module loads where WPF is not
        protected dynamic bdlgCmd;  // BurgerMenuConfigDialog (WPF): dynamic so the module loads where WPF is not


        #region Module initialize function
        /// <summary>
        /// InitializeModule is automatically called by the host application
        /// to initialize the module. The method passes a
        /// Vegas object.
        /// </summary>
        /// <param name="vegas">Vegas object</param>
        /// <returns>None</returns>

        public void InitializeModule(Vegas vegas)
        {
            //
            // Keep the Vegas object so we can access it once the plug-in is activated.
            //

            this.myVegas = vegas;
            // Built here rather than in its handler, so HandleFreezeFrameCmdInvoked depends on
            // this line having run; every other command object is created per invocation.
            ffcmd = new FreezeFrameCmd(this.myVegas);
        }

        #region Native methods
        //Win API SetForegroundWindow
        [DllImport("User32.dll")]
        private static extern IntPtr SetForegroundWindow(int hWnd);
        #endregion

        #endregion

        /// <summary>
        /// Return a collection of custom commands supported by the
        /// module.
        /// </summary>
        /// <returns>Custom Command Collection</returns>
        public ICollection GetCustomCommands()
        {
            // Subscriptions use +=, so if this method ran more than once each handler would be
            // attached again and would run once per attachment. Several handlers, such as the
            // AutoReframe, MoveFx, SceneDetection and Browser ones, take their instructions from
            // args.ToString() rather than from typed script arguments.
            _openFreezeFrameCommand.Invoked += HandleFreezeFrameCmdInvoked;
            _openSelPastAttrCommand.Invoked += HandleSelPastAttrCmdInvoked;
            _openEventHealCommand.Invoked += HandleEventHealCmdInvoked;
            _openSwapProxyCommand.Invoked += HandleSwapProxyCmdInvoked;
            _openAddPipToTrackCommand.Invoked += HandlePIPToTrackCommandInvoked;
            _openRenderTrialWarning.Invoked += HandleRenderWarning;
            _openInformationDialog.Invoked += HandleInfoDialog;
            _openRadioDialog.Invoked += HandleRadioDialog;
            _openMissingStreamCommand.Invoked += HandleMissingStreamCmdInvoked;
            _openAutoSaveDialog.Invoked += HandleAutoSave;
            _openCloseGapsCommand.Invoked += HandleCloseGapsInvoked;
            _openInsertSubtitlesCommand.Invoked += HandleInsertSubtitlesCmdInvoked;
            _openSelectAllAfterCursorCommand.Invoked += HandleSelectAllAfterCursorCmdInvoked;
            _openInsertSubtitlesFromRegionsCommand.Invoked += HandleInsertSubtitlesFromRegionsCmdInvoked;
            _openNoArmedTrackForRecordCommand.Invoked += HandleNoArmedTrackForRecordCmdInvoked;
            _openReviewsAndRatings.Invoked += HandleRatingsAndReviews;
            _openRepairAndSmoothUnwantedSection.Invoked += HandleRepairAndSmoothUnwantedSection;
            _openVEGASCaptureImportCommand.Invoked += HandleVEGASCaptureImport;
            _openAdjustLengthOfSlowMotionPlugin.Invoked += HandleAdjustLengthOfSlowMotionPlugin;
            _openSceneDetectionCmd.Invoked += HandleSceneDetectionCmd;
            _openTitlesTextAttribXfrCmd.Invoked += HandleTitlesTextAttrXfrCmd;
            _openOpenFileDialogCommand.Invoked += HandleOpenFileDialog;
            _openSaveFileDialogCommand.Invoked += HandleSaveFileDialog;
            _openPreferencesDialogCommand.Invoked += HandlePreferencesDialog;
            _openBurgerMenuConfigDialogCommand.Invoked += HandleBurgerMenuDialog;
            _openAutoReFrameCmd.Invoked += HandleAutoReFrameCmd;
            _openMoveCmd.Invoked += HandleMoveFxCmd;
            _openBrowserCmd.Invoked += HandleBrowserCmd;
            _openGetOnlineHelpURL.Invoked += HandleHelpUrlCmd;

            // All three CanAddTo flags are set to false for every command in this method, with one
            // exception below. Each command gets its own block of three assignments, so a newly
            // added command needs its own block as well.
            _openAddPipToTrackCommand.CanAddToToolbar = false;
            _openAddPipToTrackCommand.CanAddToMenu = false;
            _openAddPipToTrackCommand.CanAddToKeybindings = false;

            _openFreezeFrameCommand.CanAddToToolbar = false;
            _openFreezeFrameCommand.CanAddToMenu = false;
            _openFreezeFrameCommand.CanAddToKeybindings = false;

            _openSelPastAttrCommand.CanAddToToolbar = false;
            _openSelPastAttrCommand.CanAddToMenu = false;
            // This is the only flag set to true here, so the selective-paste command is the one
            // left available for key bindings.
            _openSelPastAttrCommand.CanAddToKeybindings = true;

            _openRenderTrialWarning.CanAddToToolbar = false;
            _openRenderTrialWarning.CanAddToMenu = false;
            _openRenderTrialWarning.CanAddToKeybindings = false;

            _openInformationDialog.CanAddToToolbar = false;
            _openInformationDialog.CanAddToMenu = false;
            _openInformationDialog.CanAddToKeybindings = false;

            _openRadioDialog.CanAddToToolbar = false;
            _openRadioDialog.CanAddToMenu = false;
            _openRadioDialog.CanAddToKeybindings = false;

            _openSwapProxyCommand.CanAddToToolbar = false;
            _openSwapProxyCommand.CanAddToMenu = false;
            _openSwapProxyCommand.CanAddToKeybindings = false;

            _openEventHealCommand.CanAddToToolbar = false;
            _openEventHealCommand.CanAddToMenu = false;
            _openEventHealCommand.CanAddToKeybindings = false;

            _openMissingStreamCommand.CanAddToToolbar = false;
            _openMissingStreamCommand.CanAddToMenu = false;
            _openMissingStreamCommand.CanAddToKeybindings = false;

            _openAutoSaveDialog.CanAddToToolbar = false;
            _openAutoSaveDialog.CanAddToMenu = false;
            _openAutoSaveDialog.CanAddToKeybindings = false;

            _openCloseGapsCommand.CanAddToToolbar = false;
            _openCloseGapsCommand.CanAddToMenu = false;
            _openCloseGapsCommand.CanAddToKeybindings = false;

            _openInsertSubtitlesCommand.CanAddToToolbar = false;
            _openInsertSubtitlesCommand.CanAddToMenu = false;
            _openInsertSubtitlesCommand.CanAddToKeybindings = false;

            _openSelectAllAfterCursorCommand.CanAddToToolbar = false;
            _openSelectAllAfterCursorCommand.CanAddToMenu = false;
            _openSelectAllAfterCursorCommand.CanAddToKeybindings = false;

            _openInsertSubtitlesFromRegionsCommand.CanAddToToolbar = false;
            _openInsertSubtitlesFromRegionsCommand.CanAddToMenu = false;
            _openInsertSubtitlesFromRegionsCommand.CanAddToKeybindings = false;

            _openNoArmedTrackForRecordCommand.CanAddToToolbar = false;
            _openNoArmedTrackForRecordCommand.CanAddToMenu = false;
            _openNoArmedTrackForRecordCommand.CanAddToKeybindings = false;

            _openReviewsAndRatings.CanAddToToolbar = false;
            _openReviewsAndRatings.CanAddToMenu = false;
            _openReviewsAndRatings.CanAddToKeybindings = false;

            _openAdjustLengthOfSlowMotionPlugin.CanAddToToolbar = false;
            _openAdjustLengthOfSlowMotionPlugin.CanAddToMenu = false;
            _openAdjustLengthOfSlowMotionPlugin.CanAddToKeybindings = false;

            _openSceneDetectionCmd.CanAddToToolbar = false;
            _openSceneDetectionCmd.CanAddToMenu = false;
            _openSceneDetectionCmd.CanAddToKeybindings = false;

            _openTitlesTextAttribXfrCmd.CanAddToToolbar = false;
            _openTitlesTextAttribXfrCmd.CanAddToMenu = false;
            _openTitlesTextAttribXfrCmd.CanAddToKeybindings = false;


            _openRepairAndSmoothUnwantedSection.CanAddToToolbar = false;
            _openRepairAndSmoothUnwantedSection.CanAddToMenu = false;
            _openRepairAndSmoothUnwantedSection.CanAddToKeybindings = false;

            _openVEGASCaptureImportCommand.CanAddToToolbar = false;
            _openVEGASCaptureImportCommand.CanAddToMenu = false;
            _openVEGASCaptureImportCommand.CanAddToKeybindings = false;

            _openOpenFileDialogCommand.CanAddToToolbar = false;
            _openOpenFileDialogCommand.CanAddToMenu = false;
            _openOpenFileDialogCommand.CanAddToKeybindings = false;
            
            _openSaveFileDialogCommand.CanAddToToolbar = false;
            _openSaveFileDialogCommand.CanAddToMenu = false;
            _openSaveFileDialogCommand.CanAddToKeybindings = false;

            _openPreferencesDialogCommand.CanAddToToolbar = false;
            _openPreferencesDialogCommand.CanAddToMenu = false;
            _openPreferencesDialogCommand.CanAddToKeybindings = false;

            _openBurgerMenuConfigDialogCommand.CanAddToToolbar = false;
            _openBurgerMenuConfigDialogCommand.CanAddToMenu = false;
            _openBurgerMenuConfigDialogCommand.CanAddToKeybindings = false;

            _openAutoReFrameCmd.CanAddToToolbar = false;
            _openAutoReFrameCmd.CanAddToMenu = false;
            _openAutoReFrameCmd.CanAddToKeybindings = false;

            _openMoveCmd.CanAddToToolbar = false;
            _openMoveCmd.CanAddToMenu = false;
            _openMoveCmd.CanAddToKeybindings = false;

            _openBrowserCmd.CanAddToToolbar = false;
            _openBrowserCmd.CanAddToMenu = false;
            _openBrowserCmd.CanAddToKeybindings = false;

            _openGetOnlineHelpURL.CanAddToToolbar = false;
            _openGetOnlineHelpURL.CanAddToMenu = false;
            _openGetOnlineHelpURL.CanAddToKeybindings = false;

            // The returned array holds the same field instances whose Invoked events were just
            // wired, in the same order as the subscriptions. A command left out of this array
            // would keep its handler attached but would not be handed to the caller.
            return new CustomCommand[] {
        _openFreezeFrameCommand,
        _openSelPastAttrCommand,
        _openEventHealCommand,
        _openSwapProxyCommand,
        _openAddPipToTrackCommand,
        _openRenderTrialWarning,
        _openInformationDialog,
        _openRadioDialog,
        _openMissingStreamCommand,
        _openAutoSaveDialog,
        _openCloseGapsCommand,
        _openInsertSubtitlesCommand,
        _openSelectAllAfterCursorCommand,
        _openInsertSubtitlesFromRegionsCommand,
        _openNoArmedTrackForRecordCommand,
        _openReviewsAndRatings,
        _openRepairAndSmoothUnwantedSection,
        _openVEGASCaptureImportCommand,
        _openAdjustLengthOfSlowMotionPlugin,
        _openSceneDetectionCmd,
        _openTitlesTextAttribXfrCmd,
        _openOpenFileDialogCommand,
        _openSaveFileDialogCommand,
        _openPreferencesDialogCommand,
        _openBurgerMenuConfigDialogCommand,
        _openAutoReFrameCmd,
        _openMoveCmd,
        _openBrowserCmd,
        _openGetOnlineHelpURL
    };
        }

        /// <summary>
        /// Each CustomCommand field is created when the module object is constructed.
        /// GetCustomCommands can therefore wire and return them without waiting for
        /// InitializeModule, and the category and name strings are fixed for the life of the
        /// module.
        /// </summary>
        private CustomCommand _openFreezeFrameCommand =
  new CustomCommand(CommandCategory.Script, "FreezeFrameatCursor");

        /// <summary>
        /// Calls the shared instance from InitializeModule instead of building a new one, so state
        /// inside ffcmd carries over between invocations.
        /// </summary>
        private void HandleFreezeFrameCmdInvoked(Object sender, EventArgs args)
        {
            try
            {
                ffcmd.assertFreezeFrame();
            }
            catch (Exception e)
            {
                // Only the exception message is logged and nothing is rethrown, so the invoking
                // code receives no error. The same pattern repeats in the handlers below.
                myVegas.LogEvent("FreezeFrameCmd Init Failed: " + e.Message);
            }
        }

        private CustomCommand _openSelPastAttrCommand =
                    new CustomCommand(CommandCategory.Event, "SelectivelyPasteAttribute");

        private void HandleSelPastAttrCmdInvoked(Object sender, EventArgs args)
        {
            try
            {
                // The chained as-casts yield null when args is not CustomScriptArgs, when ArgsObj
                // is null, or when ArgsObj does not implement ISelPastAttrConfig. In each of those
                // cases null is passed to the constructor.
                var dlgArgs = (args as CustomCommand.CustomScriptArgs)?.ArgsObj as ISelPastAttrConfig;

                // A new command is created for every invocation and replaces the previous one in
                // spacmd before its dialog is shown.
                spacmd = new SelPastAttrCmd(this.myVegas, dlgArgs);
                spacmd.ShowDialog();
            }
            catch (Exception e)
            {
                myVegas.LogEvent("SelPastAttrCmd Init Failed: " + e.Message);
            }
        }

        private CustomCommand _openEventHealCommand =
                    new CustomCommand(CommandCategory.Event, "EventHeal");
        private void HandleEventHealCmdInvoked(Object sender, EventArgs args)
        {
            try
            {
                // The handler makes no further call on the object, so constructing it is the whole
                // action taken here.
                ehcmd = new EventHealCmd(this.myVegas);
            }
            catch (Exception e)
            {
                myVegas.LogEvent("EventHealCmd Init Failed: " + e.Message);
            }
        }

        private CustomCommand _openSwapProxyCommand =
                    new CustomCommand(CommandCategory.Event, "SwapProxy");
        private void HandleSwapProxyCmdInvoked(Object sender, EventArgs args)
        {
            try
            {
                // Kept only in a local variable, so nothing in the module references the object
                // after the handler returns.
                SwapProxyCmd swapProxyCmd = new SwapProxyCmd(myVegas);
            }
            catch (Exception e)
            {
                myVegas.LogEvent("SwapProxyCmd Init Failed: " + e.Message);
            }
        }

        /// <summary>
        /// Command to add a PIP effect on to the "PictureInPicture" track if it exists.
        /// This function is called when the command is invoked (keyboard shortcut pressed)
        /// </summary>
        /// <param name="sender">object delegate - unused</param>
        /// <param name="arg">EventArgs delegate - unused</param>
        private CustomCommand _openAddPipToTrackCommand =
                    new CustomCommand(CommandCategory.Event, "AddPIPToTrack");
        /// <summary>
        /// Applies the effect to at most one track per invocation: the first video track whose name
        /// equals the string Vegas.LRZ returns for the given key.
        /// </summary>
        private void HandlePIPToTrackCommandInvoked(Object sender, EventArgs arg)
        {
            try
            {
                // Switched on before touching the project, and the finally block switches it back
                // off on every path, including the early breaks and a caught exception.
                Vegas.COM.SuppressUndoBlockCheck(true);
                // Tracks are scanned in project order. A track must be video and match the name
                // exactly, since == on strings is a case-sensitive ordinal comparison.
                foreach (Track track in myVegas.Project.Tracks)
                {
                    //find the 'PictureInPicture' track
                    if (track.IsVideo() && track.Name == Vegas.LRZ("VegasUtilities.PictureInPicture"))
                    {
                        // The plug-in is looked up by this class ID rather than by name, so a
                        // plug-in with a different ID is not used even if its name matches.
                        Guid guid = new Guid((uint)0xCFE8A6E3, (ushort)0x1C07, (ushort)0x4229, 0x84, 0x4C, 0xC4, 0x71, 0x0A, 0xAF, 0xAB, 0xB4);
                        PlugInNode plugIn = myVegas.PlugIns.GetChildByClassID(guid);
                        if (plugIn == null)
                        {
                            // When the plug-in is missing, the loop stops without adding anything
                            // and without logging, and later matching tracks are not examined.
                            break;
                        }
                        Effect effect = new Effect(plugIn);
                        // The effect is attached to the track before its preset is assigned on the
                        // next line.
                        track.Effects.Add(effect);
                        //select the "Upper Left" preset as at the beginning of the project
                        effect.Preset = @"Upper Left, Scaled, No Angle, Opaque";
                        // Stops after the first matching track, which gives the one-track limit.
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                myVegas.LogEvent("PIPToTrackCmd Init Failed: " + e.Message);
            }
            finally
            {
                Vegas.COM.SuppressUndoBlockCheck(false);
            }
        }

        /// <summary>
        /// Registered under the Script category like the other dialog-style commands that take
        /// script arguments or show a dialog.
        /// </summary>
        private CustomCommand _openRenderTrialWarning =
                    new CustomCommand(CommandCategory.Script, "RenderWarning");
        private void HandleRenderWarning(Object sender, EventArgs args)
        {
            try
            {
                // A fresh warning command is built and shown modally each time, and it replaces
                // the one held in rwcmd.
                rwcmd = new RenderWarningCmd(myVegas);
                rwcmd.ShowDialog();
            }
            catch (Exception e)
            {
                myVegas.LogEvent("RenderWarningCmd Init Failed: " + e.Message);
            }
        }

        private CustomCommand _openInformationDialog =
            new CustomCommand(CommandCategory.Script, "InfoDialog");

        private void HandleInfoDialog(Object sender, EventArgs args)
        {
            try
            {
                // Null if the caller supplied no CustomScriptArgs or an ArgsObj of another type;
                // the null is still passed to the dialog.
                var dlgArgs = (args as CustomCommand.CustomScriptArgs)?.ArgsObj as IInfoDialogArgs;
                // Because infoDialog is dynamic, the ShowDialog call on the next line is bound at
                // run time. A binding failure throws an exception that the catch below logs.
                this.infoDialog = new InformationDialog(this.myVegas, dlgArgs);
                this.infoDialog.ShowDialog();
            }
            catch (Exception e)
            {
                myVegas.LogEvent("InfoDialogCmd Init Failed: " + e.Message);
            }
        }

        private CustomCommand _openRadioDialog =
            new CustomCommand(CommandCategory.Script, "RadioDialog");

        private void HandleRadioDialog(Object sender, EventArgs args)
        {
            try
            {
                // Uses the same IInfoDialogArgs contract as the information dialog, so one
                // argument object shape serves both dialogs.
                var dlgArgs = (args as CustomCommand.CustomScriptArgs)?.ArgsObj as IInfoDialogArgs;
                this.radioDialog = new RadioDialog(this.myVegas, dlgArgs);
                this.radioDialog.ShowDialog();
            }
            catch (Exception e)
            {
                myVegas.LogEvent("RadioDialogCmd Init Failed: " + e.Message);
            }
        }

        private CustomCommand _openMissingStreamCommand =
                    new CustomCommand(CommandCategory.Event, "MissingStream");
        private void HandleMissingStreamCmdInvoked(Object sender, EventArgs args)
        {
            try
            {
                // As with EventHeal, the work is left to the constructor; the instance is only
                // stored.
                mscmd = new MissingStreamCmd(myVegas);
            }
            catch (Exception e)
            {
                myVegas.LogEvent("MissingStreamCmd Init Failed: " + e.Message);
            }
        }

        private CustomCommand _openAutoSaveDialog =
            new CustomCommand(CommandCategory.HelpAndTools, "AdvancedAutoSave");
        private void HandleAutoSave(Object sender, EventArgs args)
        {
            try
            {
                // Constructed and then shown through the dynamic field, so both steps are resolved
                // at run time.
                this.autoSaveCmd = new MxAutoSaveDialog(myVegas);
                this.autoSaveCmd.ShowDialog();
            }
            catch (Exception e)
            {
                myVegas.LogEvent("AutoSaveDialogCmd Init Failed: " + e.Message);
            }
        }

        private CustomCommand _openCloseGapsCommand =
      new CustomCommand(CommandCategory.Event, "CloseGaps");

        private void HandleCloseGapsInvoked(Object sender, EventArgs args)
        {
            try
            {
                // No method is called after construction; the new instance simply replaces the
                // previous one in cgcmd.
                cgcmd = new CloseGaps(myVegas);
            }
            catch (Exception e)
            {
                myVegas.LogEvent("CloseGapsCmd Init Failed: " + e.Message);
            }
        }

        private CustomCommand _openInsertSubtitlesCommand =
    new CustomCommand(CommandCategory.Event, "InsertSubtitles");

        private void HandleInsertSubtitlesCmdInvoked(Object sender, EventArgs args)
        {
            try
            {
                // Shows a modal dialog, so the handler does not return until the dialog closes.
                this.iscmd = new InsertSubtitlesCmd(this.myVegas);
                this.iscmd.ShowDialog();
            }
            catch (Exception e)
            {
                myVegas.LogEvent("InsertSubtitlesCmd Init Failed: " + e.Message);
            }
        }

        private CustomCommand _openSelectAllAfterCursorCommand =
    new CustomCommand(CommandCategory.Event, "SelectAllAfterCursor");

        private void HandleSelectAllAfterCursorCmdInvoked(Object sender, EventArgs args)
        {
            try
            {
                // Construction is the only step, as with CloseGaps.
                this.saaccmd = new SelectAllAfterCursor(this.myVegas);
            }
            catch (Exception e)
            {
                myVegas.LogEvent("SelectAllAfterCursorCmd Init Failed: " + e.Message);
            }
        }

        private CustomCommand _openInsertSubtitlesFromRegionsCommand =
    new CustomCommand(CommandCategory.Event, "InsertSubtitlesFromRegions");

        private void HandleInsertSubtitlesFromRegionsCmdInvoked(Object sender, EventArgs args)
        {
            try
            {
                // Follows the same build-then-ShowDialog order as InsertSubtitlesCmd, stored in
                // its own field.
                isfrcmd = new InsertSubtitlesFromRegionsCmd(this.myVegas);
                isfrcmd.ShowDialog();
            }
            catch (Exception e)
            {
                myVegas.LogEvent("InsertSubtitlesFromRegionsCmd Init Failed: " + e.Message);
            }
        }

        private CustomCommand _openNoArmedTrackForRecordCommand =
                    new CustomCommand(CommandCategory.Event, "NoArmedTrackForRecord");
        private void HandleNoArmedTrackForRecordCmdInvoked(Object sender, EventArgs args)
        {
            try
            {
                // Held in a dynamic field like the other WPF dialogs, so ShowDialog is bound at
                // run time.
                this.natfrCmd = new NoArmedTrackForRecord(myVegas);
                this.natfrCmd.ShowDialog();
            }
            catch (Exception e)
            {
                myVegas.LogEvent("NoArmedTrackCmd Init Failed: " + e.Message);
            }
        }

        private CustomCommand _openReviewsAndRatings =
            new CustomCommand(CommandCategory.HelpAndTools, "Review and Rate Application");

        private void HandleRatingsAndReviews(Object sender, EventArgs args)
        {
        }
        private CustomCommand _openRepairAndSmoothUnwantedSection =
            new CustomCommand(CommandCategory.Event, "Repair and Smooth Unwanted Section");

        private void HandleRepairAndSmoothUnwantedSection(Object sender, EventArgs args)
        {
            try
            {
                // Only constructed; no method is called on rasusCmd afterwards.
                this.rasusCmd = new RepairAndSmoothUnwantedSectionCmd(myVegas);
            }
            catch(Exception e)
            {
                myVegas.LogEvent("RepairAndSmoothCmd Init Failed: " + e.Message);
            }

        }

        private CustomCommand _openVEGASCaptureImportCommand =
            new CustomCommand(CommandCategory.Script, "VEGASCaptureImport");

        private void HandleVEGASCaptureImport(Object sender, EventArgs args)
        {
            try
            {
                // Unlike most commands here, construction alone is not enough: Import must be
                // called on the new instance to perform the action.
                vciCmd = new VEGASCaptureImport(myVegas);
                vciCmd.Import();
            }
            catch (Exception e)
            {
                myVegas.LogEvent("CaptureImportCmd Init Failed: " + e.Message);
            }
        }

        private CustomCommand _openAdjustLengthOfSlowMotionPlugin =
            new CustomCommand(CommandCategory.HelpAndTools, "AdjustLengthOfSlowMotionPlugin");

        private void HandleAdjustLengthOfSlowMotionPlugin(Object sender, EventArgs args)
        {
            try
            {
                // The instance is stored and no method is called on it afterwards.
                adjustLengthSlowMotionCmd = new AdjustLengthOfSlowMotionPluginCmd(myVegas);
            }
            catch (Exception e)
            {
                myVegas.LogEvent("SlowMotionLengthAdjustCmd Init Failed: " + e.Message);
            }
        }
        /// <summary>
        /// Declared here, but its handler, HandleSceneDetectionCmd, appears further down after the
        /// AutoReframe and MoveFx handlers.
        /// </summary>
        private CustomCommand _openSceneDetectionCmd =
            new CustomCommand(CommandCategory.HelpAndTools, "SceneDetection");

        /// <summary>
        /// The argument text selects one of seven keyword modes. Any other text is read as
        /// "width:height[:min[:max]]" and runs the default AdjustProjectSettings mode with those
        /// numbers.
        /// </summary>
        private void HandleAutoReFrameCmd(Object sender, EventArgs args)
        {
            // Declared outside the try block so the catch below can put the chosen mode into the
            // log line.
            AutoReframeCmd.Mode mode = AutoReframeCmd.Mode.AdjustProjectSettings;
            try
            {
                // Comparisons are exact and case-sensitive. Something like "update pfx" matches no
                // keyword and falls through to the numeric parse, where it throws a
                // FormatException.
                if (args.ToString() == "UpdatePFX")
                {
                    mode = AutoReframeCmd.Mode.UpdateProjectFx;
                }
                else if (args.ToString() == "UpdateEFX")
                {
                    mode = AutoReframeCmd.Mode.UpdateEventFxs;
                }
                else if (args.ToString() == "RunAdjustEFX")
                {
                    mode = AutoReframeCmd.Mode.RunAdjustmentForEvents;  
                }
                else if (args.ToString() == "AddMaster")
                {
                    mode = AutoReframeCmd.Mode.AddProjectFX;
                }
                else if (args.ToString() == "Add")
                {
                    mode = AutoReframeCmd.Mode.ApplyToAllEvents;
                }
                else if (args.ToString() == "Remove")
                {
                    mode = AutoReframeCmd.Mode.RemoveAllEvents;
                }
                else if (args.ToString() == "SetManual")
                {
                    mode = AutoReframeCmd.Mode.SetManual;
                }

                // These stay 0 for every keyword mode, because only AdjustProjectSettings parses
                // them.
                double ratio = 0.0;
                int minSize = 0;
                int maxSize = 0;
                if (mode == AutoReframeCmd.Mode.AdjustProjectSettings)
                {
                    // Example: "16:9:100:200" splits into four parts and gives ratio 16/9 ≈ 1.778,
                    // minSize 100 and maxSize 200. "9:16" gives ratio 0.5625 with both sizes 0. A
                    // single field such as "4" leaves ratio at 0.0.
                    var split_result = args.ToString().Split(':');
                    if (split_result.Length > 1)
                    {
                        // double.Parse uses the current culture, so decimal separators follow the
                        // machine's settings. A zero height yields an infinite ratio rather than
                        // an exception, because this is floating-point division.
                        ratio = double.Parse(split_result[0]) / double.Parse(split_result[1]);
                    }
                    if (split_result.Length > 2)
                    {
                        // int.Parse throws on non-integer text such as "100.5". The exception is
                        // caught below and logged with mode AdjustProjectSettings.
                        minSize = int.Parse(split_result[2]);
                    }
                    if (split_result.Length > 3)
                    {
                        maxSize = int.Parse(split_result[3]);
                    }
                }

                // The constructor receives the mode and the three numbers; the handler calls
                // nothing on the object afterwards.
                var autoReFrameCmd = new AutoReframeCmd(this.myVegas, mode, ratio, minSize, maxSize);
            }
            catch (Exception e)
            {
                myVegas.LogEvent("AutoReFrameCmd (" + mode.ToString() + ") Init Failed: " + e.Message);
            }
        }

        private void HandleMoveFxCmd(Object sender, EventArgs args)
        {
            try
            {
                // The raw argument text is passed through unchanged, so interpreting it is left to
                // MoveFxCmd.
                var MoveFxCmd = new MoveFxCmd(myVegas, args.ToString());
            }
            catch (Exception e)
            {
                myVegas.LogEvent("MoveFx Init Failed: " + e.Message);
            }
        }

        private void HandleSceneDetectionCmd(Object sender, EventArgs args)
        {
            try
            {
                // Split-on-timeline is the default for any text other than the two keywords below,
                // including empty text.
                SceneDetectionCmd.Mode mode = SceneDetectionCmd.Mode.SplitOnTimeLine;

                if (args.ToString() == "Region")
                {
                    mode = SceneDetectionCmd.Mode.OnlyAddRegionMarkers;
                }
                else if (args.ToString() == "Media")
                {
                    mode = SceneDetectionCmd.Mode.ApplyAsMediaFXAndGenerateSubclips;
                }

                // The instance replaces the previous one in sceneDetectionCmd; no method is called
                // on it afterwards.
                sceneDetectionCmd = new SceneDetectionCmd(myVegas, mode);
            }
            catch (Exception e)
            {
                myVegas.LogEvent("SceneDetectionCmd Init Failed: " + e.Message);
            }
        }

        private CustomCommand _openTitlesTextAttribXfrCmd =
            new CustomCommand(CommandCategory.HelpAndTools, "TitlesAndTextAttributeTransfer");
        private void HandleTitlesTextAttrXfrCmd(Object sender, EventArgs args)
        {
            try
            {
                // Only constructed and stored, like the other commands without a dialog.
                titlesTextAttribXfrCmd = new TitlesTextAttribXfrCmd(myVegas);

            }
            catch (Exception e)
            {
                myVegas.LogEvent("TitlesTextAttribXfrCmd Init Failed: " + e.Message);
            }
        }

        private CustomCommand _openOpenFileDialogCommand =
            new CustomCommand(CommandCategory.Script, "OpenFileDialog");

        /// <summary>
        /// Works as an in/out exchange. The caller puts Filter, FilePath and DefaultName into an
        /// IFileDialogArgs object, and after the dialog closes reads IsOK and FilePath back from
        /// the same object.
        /// </summary>
        private void HandleOpenFileDialog(Object sender, EventArgs args)
        {
            try
            {
                var dlgArgs = (args as CustomCommand.CustomScriptArgs)?.ArgsObj as IFileDialogArgs;

                // When ArgsObj is missing or of another type, the handler does nothing and logs
                // nothing, so the caller's object (if any) is left untouched.
                if (dlgArgs != null)
                {
                    var dlg = new System.Windows.Forms.OpenFileDialog();
                    dlg.Filter = dlgArgs.Filter;
                    dlg.InitialDirectory = dlgArgs.FilePath;
                    dlg.FileName = dlgArgs.DefaultName;
                    // With these set, the dialog accepts only a file and folder that already
                    // exist.
                    dlg.CheckFileExists = true;
                    dlg.CheckPathExists = true;
                    // An empty FilePath replaces the initial directory with the root of drive C. A
                    // null FilePath does not equal "", so it keeps the null assignment from above.
                    if (dlgArgs.FilePath == "")
                        dlg.InitialDirectory = @"c:\";
                    DialogResult result = dlg.ShowDialog();
                    if (result == DialogResult.OK)
                    {
                        dlgArgs.IsOK = true;
                        // FilePath now switches meaning from the starting directory to the full
                        // path of the chosen file.
                        dlgArgs.FilePath = dlg.FileName;
                    }
                    else
                        dlgArgs.IsOK = false;
                    // Disposed only after FileName has been copied out, because the result is read
                    // from the dialog.
                    dlg.Dispose();
                }
            }
            catch (Exception e)
            {
                myVegas.LogEvent("OpenFileDlgCmd Init Failed: " + e.Message);
            }
        }

        private CustomCommand _openSaveFileDialogCommand =
            new CustomCommand(CommandCategory.Script, "SaveFileDialog");

        /// <summary>
        /// Same in/out exchange as the open dialog, plus FilterIndex flowing both ways and
        /// FileExists reported back.
        /// </summary>
        private void HandleSaveFileDialog(Object sender, EventArgs args)
        {
            try
            {
                var dlgArgs = (args as CustomCommand.CustomScriptArgs)?.ArgsObj as IFileDialogArgs;
                if (dlgArgs != null)
                {
                    var dlg = new System.Windows.Forms.SaveFileDialog();
                    dlg.Filter = dlgArgs.Filter;
                    // In WinForms FilterIndex is 1-based, so the caller's value picks filters
                    // starting from 1.
                    dlg.FilterIndex = dlgArgs.FilterIndex;
                    dlg.InitialDirectory = dlgArgs.FilePath;
                    dlg.FileName = dlgArgs.DefaultName;
                    dlg.ValidateNames = true;
                    dlg.CheckPathExists = true;
                    // OverwritePrompt asks for confirmation when the chosen file exists. A
                    // FileExists value of true below therefore means the user agreed to overwrite
                    // it.
                    dlg.OverwritePrompt = true;
                    // AddExtension appends the current filter's extension when the typed name has
                    // none, so FileName may differ from what was typed.
                    dlg.AddExtension = true;
                    if (dlgArgs.FilePath == "")
                        dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    DialogResult result = dlg.ShowDialog();
                    if (result == DialogResult.OK)
                    {
                        dlgArgs.IsOK = true;
                        // Checked after the dialog closes, against the final name including any
                        // added extension.
                        dlgArgs.FileExists = File.Exists(dlg.FileName);
                        dlgArgs.FilePath = dlg.FileName;
                        // Returned so the caller can remember which filter the user last picked.
                        dlgArgs.FilterIndex = dlg.FilterIndex;
                    }
                    else
                        dlgArgs.IsOK = false;
                    dlg.Dispose();
                }
            }
            catch (Exception e)
            {
                myVegas.LogEvent("SaveFileDlgCmd Init Failed: " + e.Message);
            }
        }

        private CustomCommand _openPreferencesDialogCommand =
            new CustomCommand(CommandCategory.HelpAndTools, "PreferencesDialog");

        private void HandlePreferencesDialog(Object sender, EventArgs args)
        {
            try
            {
                // Null when no matching config was supplied; the null is still passed to the
                // dialog.
                var dlgArgs = (args as CustomCommand.CustomScriptArgs)?.ArgsObj as IPreferenceDialogConfig;
                this.pdlgCmd = new PreferencesDialog(this.myVegas, dlgArgs);                                
                this.pdlgCmd.ShowDialog();
            }
            catch (Exception e)
            {
                myVegas.LogEvent("PrefsDlgCmd Init Failed: " + e.Message);
            }
        }

        private CustomCommand _openBurgerMenuConfigDialogCommand =
            new CustomCommand(CommandCategory.HelpAndTools, "EditBurgerMenu");

        private void HandleBurgerMenuDialog(Object sender, EventArgs args)
        {
            try
            {
                var dlgArgs = (args as CustomCommand.CustomScriptArgs)?.ArgsObj as IBurgerMenuConfig;
                // Follows the same pattern as the preferences dialog: the optional config is cast
                // from the script args, then a dynamic dialog is built and shown modally.
                this.bdlgCmd = new BurgerMenuConfigDialog(this.myVegas, dlgArgs);                              
                this.bdlgCmd.ShowDialog();
            }
            catch (Exception e)
            {
                myVegas.LogEvent("BurgerMenuDlgCmd Init Failed: " + e.Message);
            }
        }

        /// <summary>
        /// Handled by HandleAutoReFrameCmd, which is defined earlier in the class.
        /// </summary>
        private CustomCommand _openAutoReFrameCmd =
            new CustomCommand(CommandCategory.HelpAndTools, "AutoReframe");


        /// <summary>
        /// Wired to HandleMoveFxCmd above, even though this field's name differs from the
        /// handler's.
        /// </summary>
        private CustomCommand _openMoveCmd =
            new CustomCommand(CommandCategory.HelpAndTools, "MoveBeforePanCrop");


        private CustomCommand _openBrowserCmd =
            new CustomCommand(CommandCategory.HelpAndTools, "BrowserOpen");

        /// <summary>
        /// Maps one of three keywords to the text Vegas.LRZ returns for a fixed key, then passes
        /// that text to Process.Start.
        /// </summary>
        private void HandleBrowserCmd(Object sender, EventArgs args)
        {
            String url = "";
            if (args.ToString() == "VegasHome")
            {
                url = Vegas.LRZ("WelcomeDialog.GettingStartedPage.URL.VegasHomepage");
            }
            else if (args.ToString() == "VegasCommunity")
            {
                url = Vegas.LRZ("WelcomeDialog.GettingStartedPage.URL.VegasCommunityForum");
            }
            else if (args.ToString() == "VegasHelpDownload")
            {
                url = Vegas.LRZ("OnlineHelp.VegasHelpDownload");
            }
            else
            {
                // Any other argument text returns here, so Process.Start is reached only with one
                // of the three looked-up strings.
                return;
            }

            Process.Start(url);
        }

        private CustomCommand _openGetOnlineHelpURL =
            new CustomCommand(CommandCategory.HelpAndTools, "GetOnlineHelpURL");

        /// <summary>
        /// Chooses the online help address and hands it to the host through SetOnlineHelpURL;
        /// nothing is opened here.
        /// </summary>
        private void HandleHelpUrlCmd(Object sender, EventArgs args)
        {
            try
            {
                String url = "";
                // When the boolean preference is set, the custom URL string is used as it is, even
                // if it is empty.
                if (myVegas.GetPreference(TPreferenceBoolType.UseOnlineHelpCustomURL))
                {
                    url = myVegas.GetPreference(TPreferenceStringType.OnlineHelpCustomURL);
                }
                else
                {
                    // Otherwise the address comes from Vegas.LRZ for the web manual key.
                    url = Vegas.LRZ("WelcomeDialog.GettingStartedPage.URL.WebManual");
                }
                Vegas.COM.SetOnlineHelpURL(url);
            }
            catch (Exception e)
            {
                myVegas.LogEvent("HandleHelpUrlCmd Failed: " + e.Message);
            }
        }
    }

}
