/*
 * Holds the on/off state of each render-template list filter. All flags default to off, and public
 * settable properties let XmlSerializer persist them.
 */
using System;

namespace CalsaVel.Vegas.RenderDialog
{
  [Serializable]
  public class FilterData
  {
    public bool SampleRateActive { get; set; } = false;
    public bool ChannelsActive { get; set; } = false;
    public bool AudioBitDepthActive { get; set; } = false;
    public bool ResolutionActive { get; set; } = false;
    public bool FrameRateActive { get; set; } = false;
    public bool RatioActive { get; set; } = false;
    public bool HDRModeActive { get; set; } = false;
    public bool PixelRatioActive { get; set; } = false;
    public bool FieldOrderActive { get; set; } = false;
    public bool ColorDepthActive { get; set; } = false;
    public bool DefaultFormats { get; set; } = false;
    public bool EnabledFormats { get; set; } = false;
  }
}
