/*
 * Thin wrapper that fixes the file path of a CalsaVel.Vegas.XmlSettings at construction and
 * forwards Load, Save, Get and Set to it.
 */
using System.Xml.Serialization;

namespace CalsaVel.Vegas.RenderDialog
{
  internal class XmlSettings
  {
    private CalsaVel.Vegas.XmlSettings _settings = new CalsaVel.Vegas.XmlSettings();

    public XmlSettings(string settingsFile)
    {
      _settings.SettingsFile = settingsFile;
    }

    public void Load()
    {
      _settings.Load();
    }
    public void Save()
    {
      _settings.Save();
    }

    /// <summary>
    /// Returns GetSetting's boolean result as it is.
    /// </summary>
    public bool Get(XmlSetting setting)
    {
      return _settings.GetSetting(setting);
    }
    public void Set(XmlSetting setting)
    {
      _settings.SetSetting(setting);
    }
  }
}
