/*
 * Registers six hidden Tools commands and, when one is invoked, opens a modal render dialog in the
 * matching mode. GetCustomCommands wires each command's Invoked event to a handler. The handler
 * builds a RenderAsDialog with one RenderAsType and passes it to ShowRenderDialog, which sets the
 * main window as its owner before showing it. InitializeModule has to run before any command
 * fires, because every handler passes the stored Vegas reference on and ShowRenderDialog reads its
 * main window.
 */
using System;
using System.Windows.Interop;
using System.Collections;

namespace CalsaVel.Vegas.RenderAs
{
  public class NewRenderAsDialogModule : ICustomCommandModule
  {
    const string RENDER_AS_DIALOG_NAME = "RenderAsDialog";

    // Use this as reference to vegas main instance if needed
    protected Vegas myVegas;

    /// <summary>
    /// Each string is the name the command is registered under. These fields live as long as the
    /// module, so the handlers attached in GetCustomCommands stay subscribed.
    /// </summary>
    CustomCommand _openRenderAsCommand = new CustomCommand(CommandCategory.Tools, "RenderAsDialog");
    CustomCommand _openRenderAsCommandAudioOnly = new CustomCommand(CommandCategory.Tools, "RenderAsDialogAudioOnly");
    CustomCommand _openRenderAsCommandVideoOnly = new CustomCommand(CommandCategory.Tools, "RenderAsDialogVideoOnly");
    CustomCommand _openRenderAsCommandPrerender = new CustomCommand(CommandCategory.Tools, "RenderAsDialogPrerender");
    CustomCommand _openRenderAsCommandToNewTake = new CustomCommand(CommandCategory.Tools, "RenderAsDialogToNewTake");
    CustomCommand _openRenderAsCommandToNewTrack = new CustomCommand(CommandCategory.Tools, "RenderAsDialogToNewTrack");

    /// <summary>
    /// This method is required for all CalsaVel modules. It provides a reference to the Vegas
    /// application object that can be used to interact with Vegas.
    /// </summary>
    /// <param name="vegas">A reference to the currently running Vegas application</param>
    public void InitializeModule(Vegas vegas)
    {
      // Only stored here; nothing reads it until a command fires.
      myVegas = vegas;
    }
    
    public ICollection GetCustomCommands()
    {
      // Turning off toolbar, menu and key binding placement leaves the user no way to put the
      // command in any of those places, and the same three flags are set for all six commands.
      _openRenderAsCommand.Invoked += HandleRenderAsCmdInvoked;
      _openRenderAsCommand.CanAddToToolbar = false;
      _openRenderAsCommand.CanAddToMenu = false;
      _openRenderAsCommand.CanAddToKeybindings = false;
      
      _openRenderAsCommandAudioOnly.Invoked += HandleRenderAsAudioOnlyCmdInvoked;
      _openRenderAsCommandAudioOnly.CanAddToToolbar = false;
      _openRenderAsCommandAudioOnly.CanAddToMenu = false;
      _openRenderAsCommandAudioOnly.CanAddToKeybindings = false;
      
      _openRenderAsCommandVideoOnly.Invoked += HandleRenderAsVideoOnlyCmdInvoked;
      _openRenderAsCommandVideoOnly.CanAddToToolbar = false;
      _openRenderAsCommandVideoOnly.CanAddToMenu = false;
      _openRenderAsCommandVideoOnly.CanAddToKeybindings = false;
      
      _openRenderAsCommandPrerender.Invoked += HandleRenderAsPrerenderCmdInvoked;
      _openRenderAsCommandPrerender.CanAddToToolbar = false;
      _openRenderAsCommandPrerender.CanAddToMenu = false;
      _openRenderAsCommandPrerender.CanAddToKeybindings = false;
      
      _openRenderAsCommandToNewTake.Invoked += HandleRenderAsToNewTakeCmdInvoked;
      _openRenderAsCommandToNewTake.CanAddToToolbar = false;
      _openRenderAsCommandToNewTake.CanAddToMenu = false;
      _openRenderAsCommandToNewTake.CanAddToKeybindings = false;
      
      _openRenderAsCommandToNewTrack.Invoked += HandleRenderAsToNewTrackCmdInvoked;
      _openRenderAsCommandToNewTrack.CanAddToToolbar = false;
      _openRenderAsCommandToNewTrack.CanAddToMenu = false;
      _openRenderAsCommandToNewTrack.CanAddToKeybindings = false;
      
      // The array order is not tied to RenderAsType; each command reaches its mode only through
      // the handler subscribed above.
      return new CustomCommand[] { _openRenderAsCommand, _openRenderAsCommandAudioOnly, _openRenderAsCommandVideoOnly, _openRenderAsCommandPrerender, _openRenderAsCommandToNewTake, _openRenderAsCommandToNewTrack};
    }

    /// <summary>
    /// All six handlers differ only in the RenderAsType they pass, and a fresh dialog is built on
    /// every invocation.
    /// </summary>
    void HandleRenderAsCmdInvoked(object sender, EventArgs args)
    {
      RenderAsDialog dialog = new RenderAsDialog(myVegas, RenderAsType.RAT_DEFAULT);
      ShowRenderDialog(dialog);
    }
    
    void HandleRenderAsAudioOnlyCmdInvoked(object sender, EventArgs args)
    {
      RenderAsDialog dialog = new RenderAsDialog(myVegas, RenderAsType.RAT_AUDIO_ONLY);
      ShowRenderDialog(dialog);
    }
    
    void HandleRenderAsVideoOnlyCmdInvoked(object sender, EventArgs args)
    {
      RenderAsDialog dialog = new RenderAsDialog(myVegas, RenderAsType.RAT_VIDEO_ONLY);
      ShowRenderDialog(dialog);
    }
    
    void HandleRenderAsPrerenderCmdInvoked(object sender, EventArgs args)
    {
      RenderAsDialog dialog = new RenderAsDialog(myVegas, RenderAsType.RAT_PRERENDER);
      ShowRenderDialog(dialog);
    }
    
    void HandleRenderAsToNewTakeCmdInvoked(object sender, EventArgs args)
    {
      RenderAsDialog dialog = new RenderAsDialog(myVegas, RenderAsType.RAT_TO_NEW_TAKE);
      ShowRenderDialog(dialog);
    }
    
    void HandleRenderAsToNewTrackCmdInvoked(object sender, EventArgs args)
    {
      RenderAsDialog dialog = new RenderAsDialog(myVegas, RenderAsType.RAT_TO_NEW_TRACK);
      ShowRenderDialog(dialog);
    }
    
    void ShowRenderDialog(RenderAsDialog dialog)
    {
      // The handlers always pass a newly constructed dialog, so this return never triggers from
      // them.
      if (dialog == null)
        return;

      // We need to establish the Vegas MainWindow as the owner of this window
      WindowInteropHelper windowInteropHelper = new WindowInteropHelper(dialog);
      // Without a main window the dialog still opens, only with no owner, so WPF does not keep it
      // in front of the main window.
      if (myVegas.MainWindow != null)
        windowInteropHelper.Owner = myVegas.MainWindow.Handle;

      // ShowDialog blocks until the dialog closes, so the command's Invoked handler returns only
      // after the user is done with it.
      dialog.ShowDialog();
    }
  }
}
