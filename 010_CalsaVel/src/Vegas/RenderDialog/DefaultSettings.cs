namespace CalsaVel.Vegas.RenderDialog
{

  /// <summary>
  /// Provides factory methods with default settings for different render dialog scenarios
  /// </summary>
  public static class DefaultSettings
  {
    /// <summary>
    /// Creates default settings for a general render dialog
    /// </summary>
    /// <returns>A new RenderDialogSettings instance with standard defaults</returns>
    public static RenderDialogSettings CreateForDefault()
    {
      return new RenderDialogSettings();
    }

    /// <summary>
    /// Creates default settings optimized for track-based rendering
    /// </summary>
    /// <returns>A new RenderDialogSettings instance configured for track scenarios</returns>
    public static RenderDialogSettings CreateForTrack()
    {
      return new RenderDialogSettings();
    }

    /// <summary>
    /// Creates default settings optimized for take-based rendering
    /// Focuses on audio-only formats and hides video-specific columns
    /// </summary>
    /// <returns>A new RenderDialogSettings instance configured for take scenarios</returns>
    public static RenderDialogSettings CreateForTake()
    {
      var settings = new RenderDialogSettings();
      
      // Enable basic filters
      settings.GlobalFilter.SampleRateActive = true;
      settings.GlobalFilter.AudioBitDepthActive = true;

      // Hide video-specific columns
      settings.ColumnStylePersistence.Codec.Visible = false;
      settings.ColumnStylePersistence.Resolution.Visible = false;
      settings.ColumnStylePersistence.Framerate.Visible = false;
      settings.ColumnStylePersistence.Ratio.Visible = false;
      settings.ColumnStylePersistence.ColorDepth.Visible = false;
      settings.ColumnStylePersistence.Fieldorder.Visible = false;
      settings.ColumnStylePersistence.HDRMode.Visible = false;
      settings.ColumnStylePersistence.PixelAspect.Visible = false;
      settings.ColumnStylePersistence.VideoBPS.Visible = false;

      return settings;
    }

    /// <summary>
    /// Creates default settings optimized for prerender scenarios
    /// </summary>
    /// <returns>A new RenderDialogSettings instance configured for prerender scenarios</returns>
    public static RenderDialogSettings CreateForPrerender()
    {
      return new RenderDialogSettings();
    }
  }
}
