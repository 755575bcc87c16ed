/*
 * Reads and writes the render dialog's four per-user settings files and a shared favorites list,
 * storing the results in the static Persistence properties. Load should run before Save, because
 * Load records whether an existing favorites file could not be read, and Save then leaves that
 * file alone.
 */
using System;
using System.Linq;
using System.IO;
using System.Xml.Serialization;

namespace CalsaVel.Vegas.RenderDialog
{
  public class PersistenceLoadSave
  {
    private string _settingsPath = null;
    private string _newTrackSettingsPath = null;
    private string _newTakeSettingsPath = null;
    private string _prerenderSettingsPath = null;
    private string _favoriteSettingsPath = null;

    private bool _resetPrefs = false;
    private bool _favoritesLoadFailed = false;

    public PersistenceLoadSave(Vegas vegas)
    {
      // The four dialog settings files live in the folder that VEGAS reports for local application
      // data.
      var appDataPath = vegas.GetApplicationDataPath(Environment.SpecialFolder.LocalApplicationData);

      _settingsPath = Path.Combine(appDataPath, "RenderDialog.settings");
      _newTrackSettingsPath = Path.Combine(appDataPath, "RenderDialog.NewTrack.settings");
      _newTakeSettingsPath = Path.Combine(appDataPath, "RenderDialog.NewTake.settings");
      _prerenderSettingsPath = Path.Combine(appDataPath, "RenderDialog.Prerender.settings");
      _resetPrefs = vegas.IsResetPrefs;

      // Favorites live under the roaming ApplicationData folder in "VEGAS\Render Templates", so
      // the path does not depend on the VEGAS instance.
      string allUserDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
      allUserDataPath = Path.Combine(allUserDataPath, "VEGAS");
      allUserDataPath = Path.Combine(allUserDataPath, "Render Templates");
      _favoriteSettingsPath = Path.Combine(allUserDataPath, "Favorites.settings");
    }

    public void Load()
    {
      // When preferences are being reset, the stored files are not read and the Persistence
      // properties keep their current values. Save later overwrites the files with those values.
      if (!_resetPrefs)
      {
        // Each assignment runs only if the file deserializes. A missing or unreadable file leaves
        // that property unchanged.
        RenderDialogSettings.Load(_settingsPath, data => Persistence.Settings = data);
        RenderDialogSettings.Load(_newTrackSettingsPath, data => Persistence.NewTrackSettings = data);
        RenderDialogSettings.Load(_newTakeSettingsPath, data => Persistence.NewTakeSettings = data);
        RenderDialogSettings.Load(_prerenderSettingsPath, data => Persistence.PrerenderSettings = data);
      }

      // Always load favorites from a shared configuration file
      var favoritesSettings = new XmlSettings(_favoriteSettingsPath);
      try
      {
        favoritesSettings.Load();
        var favorites = new StringListSetting("Favorites");
        favoritesSettings.Get(favorites);
        Persistence.Favorites = favorites.Value;
        _favoritesLoadFailed = false;
      }
      catch (Exception)
      {
        // Ignore errors reading the favorites file, but keep an existing file from being overwritten
        _favoritesLoadFailed = File.Exists(_favoriteSettingsPath);
      }
    }
    public void Save()
    {
      // Errors while writing these four files are swallowed inside XmlSerializer.Save.
      Persistence.Settings.Save(_settingsPath);
      Persistence.NewTrackSettings.Save(_newTrackSettingsPath);
      Persistence.NewTakeSettings.Save(_newTakeSettingsPath);
      Persistence.PrerenderSettings.Save(_prerenderSettingsPath);

      // Save favorites to a shared configuration file unless it exists but could not be read
      if (_favoritesLoadFailed)
        return;
      XmlSettings favorites = new XmlSettings(_favoriteSettingsPath);
      var setting = new StringListSetting("Favorites");
      setting.Value = Persistence.Favorites;
      favorites.Set(setting);
      favorites.Save();
    }
  }
}
