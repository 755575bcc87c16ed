/*
 * Passes sample rate, bit depth and master bus mode straight to the wrapped
 * ProjectAudioProperties; no value is held here, so every read and write acts on the project's
 * current settings.
 */
namespace CalsaVel.Vegas.RenderDialog.VegasWrapper
{
  public class AudioProperties : IAudioProperties
  {
    ProjectAudioProperties _audioProperties;
    public AudioProperties(ProjectAudioProperties audioProperties)
    {
      _audioProperties = audioProperties;
    }

    public uint SampleRate
    {
      get { return _audioProperties.SampleRate; }
      set { _audioProperties.SampleRate = value; }
    }

    public uint BitDepth
    {
      get { return _audioProperties.BitDepth; }
      set { _audioProperties.BitDepth = value; }
    }

    public AudioBusMode MasterBusMode
    {
      get { return _audioProperties.MasterBusMode; }
      set { _audioProperties.MasterBusMode = value; }
    }
  }
}
