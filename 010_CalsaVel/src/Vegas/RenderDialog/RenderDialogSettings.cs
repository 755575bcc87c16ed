/*
 * Holds all persisted render dialog state, including size, zoom, tab, recent entries, filters,
 * column layout and sort order, with the defaults a fresh dialog uses. It is saved and loaded as
 * XML through XmlSerializer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RenderDialogTemplates;

namespace CalsaVel.Vegas.RenderDialog
{
  [Serializable]
  public class RenderDialogSettings
  {
    public int DialogWidth { get; set; } = 960;
    public int DialogHeight { get; set; } = 720;
    public int ZoomLevel { get; set; } = 0;
    public string SelectedTab { get; set; } = "\\USECASE";
    public ObservableCollection<string> RecentDirectories { get; set; } = new ObservableCollection<string>();
    public ObservableCollection<string> RecentFilenames { get; set; } = new ObservableCollection<string>();
    public List<string> RecentlyUsedRenderTemplates { get; set; } = new List<string>();
    public List<(string name, byte[] data)> UnsavedRecentlyUsedRenderTemplates { get; set; } = new List<(string name, byte[] data)>();
    public RenderOptions RenderOptions { get; set; } = new RenderOptions();
    public string SearchText { get; set; } = string.Empty;
    public FilterData GlobalFilter { get; set; } = new FilterData();
    public ColumnStylePersistence ColumnStylePersistence { get; set; } = new ColumnStylePersistence();
    /// <summary>
    /// The list starts sorted by the Match property in ascending order.
    /// </summary>
    public SortSettings SortSettings { get; set; } = new SortSettings(Sorting.Property.Match, System.ComponentModel.ListSortDirection.Ascending);

    /// <summary>
    /// onSuccess runs only when the file deserializes. On any error it is not called and the error
    /// is swallowed.
    /// </summary>
    public static void Load(string settingsFilePath, Action<RenderDialogSettings> onSuccess)
    {
      XmlSerializer<RenderDialogSettings>.Load(settingsFilePath, data =>
      {
        onSuccess(data);
      });
    }
    /// <summary>
    /// Creates the folder if needed. Write errors are silently ignored.
    /// </summary>
    public void Save(string settingsFilePath)
    {
      XmlSerializer<RenderDialogSettings>.Save(settingsFilePath, this);
    }
  }
}
