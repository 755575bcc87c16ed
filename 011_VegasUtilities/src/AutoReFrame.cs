/*
 * Static helpers that run AutoReframeCmd over the whole project and detect its effect on the video
 * bus.
 */
using CalsaVel.Vegas;
using System;
using System.Linq;

public static class AutoReFrame
{
  public static void RenderProject(Vegas vegas, int targetWidth, int targetHeight)
  {
    var autoReframCmd = new AutoReframeCmd( vegas );
    autoReframCmd.SetMode( AutoReframeCmd.Mode.RenderProject );
    autoReframCmd.Do( targetWidth, targetHeight,
                      0.0, 0, 0 );
  }

  public static bool HasAutoReFrameFx(Vegas vegas)
  {
    // A null vegas, project or video bus makes the result false.
    return vegas?.Project?.VideoBus?.Effects.Any(fx =>
            string.Equals(fx?.PlugIn?.UniqueID, AutoReframeCmd.fxId, StringComparison.Ordinal)) == true;
  }

}
