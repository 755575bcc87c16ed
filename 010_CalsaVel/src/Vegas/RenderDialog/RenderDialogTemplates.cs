/*
 * Shows the render presets of a RenderDialogController in a ListView that can be sorted, filtered,
 * zoomed and switched between list, details and thumbnail styles. Nothing works until
 * InjectController is called: it subscribes to the controller, its RenderSettings and its filters,
 * installs the filter predicate on the default collection view and applies the current style and
 * sort order. Clicks on column headers go through SortByCmd into the controller's SortSettings,
 * and the controller's change notification comes back to rebuild the SortDescriptions. Selection
 * is mirrored both ways between the list and RenderSettings.RenderTemplateItem. Column order is
 * read from the persistent column properties at construction and written back when the controller
 * raises Finished.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Input;
using CalsaVel.Vegas.RenderDialog.Sorting;
using CalsaVel.Vegas.VegasControls;

namespace CalsaVel.Vegas.RenderDialog
{
  /// <summary>
  /// Interaction logic for RenderDialogTemplates.xaml
  /// </summary>
  public partial class RenderDialogTemplates : UserControl, INotifyPropertyChanged
  {
    /// <summary>
    /// UpdateView maps each value to one of three styles in the control's resources.
    /// </summary>
    public enum ListViewStyle
    {
      List,
      Detail,
      Thumbnail
    }

    private RenderDialogController _controller;

    public ICommand SortByCmd { get; }

    private void SortByCmdExecuted(object parameter)
    {
      if (parameter != null && parameter is string propertyName)
      {
        SortBy(propertyName);
      }
      else
        throw new System.ArgumentException("SortByCmd executed without a valid parameter.");
    }

    /// <summary>
    /// The default branch only catches values outside the two defined members and falls back to
    /// Ascending.
    /// </summary>
    private ListSortDirection Inverted(ListSortDirection direction)
    {
      switch (direction)
      {
        case ListSortDirection.Ascending:
          return ListSortDirection.Descending;
        case ListSortDirection.Descending:
          return ListSortDirection.Ascending;
        default:
          return ListSortDirection.Ascending;
      }
    }

    /// <summary>
    /// Clicking the column that is already sorted flips its direction; any other column starts
    /// ascending, e.g. Title Ascending then Title gives Descending, then "Size" gives Ascending
    /// again.
    /// </summary>
    private void SortBy(string Member)
    {
      string currentMember = _controller.SortSettings.PropertyName;
      ListSortDirection newDirection =  _controller.SortSettings.Direction;

      if (currentMember == Member)
      {
        newDirection = Inverted(newDirection);
      }
      else
      {
        newDirection = ListSortDirection.Ascending;
      }

      // A new SortSettings instance is assigned so the controller sees a change rather than a
      // mutation of the old one.
      _controller.SortSettings = new SortSettings(Member, newDirection);
    }

    /// <summary>
    /// Turns the controller's SortSettings into SortDescriptions, defaulting to ascending Title
    /// when no property is set.
    /// </summary>
    private void UpdateSorting()
    {
      if (_controller.SortSettings.PropertyName == null)
      {
        _controller.SortSettings = new SortSettings("Title", ListSortDirection.Ascending);
      }

      // PropertyName may hold several members separated by ';', and Title is always appended as
      // the last tie-breaker, so "Format;Size" sorts by Format, Size, Title.
      var sortFactors = _controller.SortSettings.PropertyName.Split(';').Append(Property.Title);

      SortList(sortFactors, _controller.SortSettings.Direction);
    }

    public event PropertyChangedEventHandler PropertyChanged;
    private void NotifyPropertyChanged([CallerMemberName] string name = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Repeated calls drop the old controller's handlers before hooking up the new one.
    /// </summary>
    public void InjectController(RenderDialogController controller)
    {
      if (_controller != null)
      {
        _controller.PropertyChanged -= OnControllerPropertyChanged;
        GlobalFilter.FilterChanged -= RefreshView;
        _controller.RenderSettings.PropertyChanged -= OnRenderSettingsPropertyChanged;
        _controller.Finished -= SaveColumnOrder;
      }

      _controller = controller;
      _controller.PropertyChanged += OnControllerPropertyChanged;

      NotifyPropertyChanged("ContentList");
      // The filter predicate must be installed on the new list's view before the filters are
      // subscribed and refreshed.
      OnContentListChanged();

      NotifyPropertyChanged("GlobalFilter");
      NotifyPropertyChanged("TabFilter");
      NotifyPropertyChanged("DialogSettings");
      NotifyPropertyChanged("SortSettings");
      NotifyPropertyChanged("ProjectResolution");

      OnTabFilterChanged();
      GlobalFilter.FilterChanged += RefreshView;

      _controller.RenderSettings.PropertyChanged += OnRenderSettingsPropertyChanged;

      // Style and sorting are applied last, once m_lvFiles sees the new list and filters.
      UpdateView();
      UpdateSorting();

      // Column positions are written back into the column properties when the dialog finishes.
      _controller.Finished += SaveColumnOrder;
    }

    /// <summary>
    /// Moves each persistent column to its saved Index; with saved indices A=2, B=0, C=1 the order
    /// becomes B, C, A, because each move only touches slots not yet fixed.
    /// </summary>
    void RestoreColumnOrder()
    {
      var gridView = Resources["DetailsStyleGridView"] as GridView;
      var cols = gridView.Columns.OfType<PersistentGridViewColumn>().OrderBy(column => column.ColumnProperties.Index).ToList();

      int counter = 0;
      foreach (var col in cols)
      {
        gridView.Columns.Move(gridView.Columns.IndexOf(col), counter++);
      }
    }

    /// <summary>
    /// Records each persistent column's current position into its ColumnProperties, counting only
    /// persistent columns so the numbers match what RestoreColumnOrder uses as targets.
    /// </summary>
    void SaveColumnOrder()
    {
      var gridView = Resources["DetailsStyleGridView"] as GridView;
      var cols = gridView.
        Columns.OfType<PersistentGridViewColumn>().
        Select(column => column.ColumnProperties);

      int counter = 0;
      foreach (var col in cols)
      {
        col.Index = counter++;
      }
    }

    /// <summary>
    /// Only list, tab filter and sort changes matter here; each one re-raises the matching property
    /// for bindings and then updates the view.
    /// </summary>
    private void OnControllerPropertyChanged(object sender, PropertyChangedEventArgs args)
    {
      switch (args.PropertyName)
      {
        case "RenderTemplateList":
          NotifyPropertyChanged("ContentList");
          OnContentListChanged();
          break;
        case "RenderTemplateTabFilter":
          NotifyPropertyChanged("TabFilter");
          OnTabFilterChanged();
          break;
        case "SortSettings":
          NotifyPropertyChanged("SortSettings");
          UpdateSorting();
          break;
        default:
          break;
      }
    }

    private void OnRenderSettingsPropertyChanged(object sender, PropertyChangedEventArgs args)
    {
      switch (args.PropertyName)
      {
        case "RenderTemplateItem":
          // Keeps the visible selection in step when RenderSettings changes the chosen preset from
          // elsewhere, such as UsecasePage.
          m_lvFiles.SelectedItem = _controller.RenderSettings.RenderTemplateItem;
          break;
        case "ZoomLevel":
          // Thumbnail sizes derive from ZoomLevel, so all three size bindings are re-raised before
          // the style is reapplied.
          NotifyPropertyChanged("ThumbnailWidth");
          NotifyPropertyChanged("ThumbnailHeight");
          NotifyPropertyChanged("ThumbnailViewItemSize");
          UpdateView();
          break;
        default:
          break;
      }
    }

    /// <summary>
    /// Adds a fixed margin to the thumbnail, e.g. ZoomLevel 0 gives 64×36, so the item is 72×90.
    /// </summary>
    public System.Windows.Size ThumbnailViewItemSize => new System.Windows.Size(ThumbnailWidth + 8, ThumbnailHeight + 48 + 6);

    /// <summary>
    /// Returns Resolution.Invalid, and the properties below return null, while no controller is
    /// injected, so bindings made during InitializeComponent find a value.
    /// </summary>
    public Resolution ProjectResolution => _controller?.ProjectResolution ?? Resolution.Invalid;

    public RenderDialogSettings DialogSettings => _controller?.DialogSettings;

    public System.Collections.ObjectModel.ObservableCollection<IRenderTemplateItem> ContentList =>
      _controller?.RenderTemplateList;

    public Filters.IFilter<IRenderTemplateItem> TabFilter =>  _controller?.RenderTemplateTabFilter;

    public Filters.IFilter<IRenderTemplateItem> GlobalFilter => _controller?.GlobalFilter;

    public SortSettings SortSettings => _controller?.SortSettings;

    /// <summary>
    /// Width and height share the factor (ZoomLevel + 4) with 16 and 9, keeping a 16:9 shape:
    /// ZoomLevel 6 gives 160×90.
    /// </summary>
    public double ThumbnailWidth => (_controller.RenderSettings.ZoomLevel + 4) * 16;

    public double ThumbnailHeight => (_controller.RenderSettings.ZoomLevel + 4) * 9;

    void ZoomOrSwitchListView(System.Windows.Input.MouseWheelEventArgs e)
    {
      // Only the sign of the wheel delta is used, so one notch of 120 or a fast 240 both change
      // ZoomLevel by exactly one.
      _controller.RenderSettings.ZoomLevel += System.Math.Sign(e.Delta); 
    }

    /// <summary>
    /// Starts as an empty delegate so the first OnTabFilterChanged can call it without a null
    /// check.
    /// </summary>
    private System.Action disconnectOldFilter = delegate { };

    public RenderDialogTemplates()
    {
      // Bindings in the XAML resolve against this control's own properties.
      DataContext = this;

      // The command is created before InitializeComponent because SortByCmd raises no change
      // notification, so bindings must find it on their first read.
      SortByCmd = new GenericCommand(SortByCmdExecuted);

      InitializeComponent();

      // Runs after InitializeComponent because the details GridView comes from the XAML resources.
      RestoreColumnOrder();
    }

    public void SortList(IEnumerable<string> sortFactors, ListSortDirection direction)
    {
      // clear the listview column sorting
      m_lvFiles.Items.SortDescriptions.Clear();

      // always sort the active entries to the top
      m_lvFiles.Items.SortDescriptions.Add(new SortDescription(Property.IsEnabled, ListSortDirection.Descending));
      foreach (var factor in sortFactors)
      {
        // Some properties sort in reverse of the requested direction; for them an Ascending
        // request adds a Descending description.
        bool shouldInvert = Property.IsSortDirectionInvertedFor(factor);
        ListSortDirection effective = shouldInvert ? Inverted(direction) : direction;

        m_lvFiles.Items.SortDescriptions.Add(new SortDescription(factor, effective));
      }
    }

    private void OnContentListChanged()
    {
      // GetDefaultView returns the one shared view of the collection, so RefreshView later
      // refreshes this same filtered view.
      System.Windows.Data.CollectionView view = (System.Windows.Data.CollectionView)System.Windows.Data.CollectionViewSource.GetDefaultView(ContentList);
      view.Filter = new System.Predicate<object>(EvaluateFilter);
    }

    private void OnTabFilterChanged()
    {
      var filter = TabFilter;
      // With no tab filter the previous subscription is kept as it is.
      if (filter == null) return;

      disconnectOldFilter();
      filter.FilterChanged += RefreshView;

      // The closure captures the local filter, so the next call unsubscribes the filter that was
      // subscribed here even if the controller has since switched filters.
      disconnectOldFilter = delegate {
        filter.FilterChanged -= RefreshView;
      };

      RefreshView();
    }

    bool EvaluateFilter(object item)
    {
      // Items must pass both the global and the tab filter; anything that is not a template is
      // hidden.
      if (!(item is IRenderTemplateItem renderTemplateItem)) return false;

      return GlobalFilter.Evaluate(renderTemplateItem) && TabFilter.Evaluate(renderTemplateItem);
    }

    private void m_lvFiles_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
      // A cleared or non-template selection does not reset the chosen preset in RenderSettings.
      if (m_lvFiles.SelectedItem is IRenderTemplateItem renderTemplateItem)
      {
        _controller.RenderSettings.RenderTemplateItem = renderTemplateItem;
      }
    }

    bool IsZoomMode()
    {
      return Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
    }

    /// <summary>
    /// A preview handler, so Ctrl plus the wheel zooms before the ListView scrolls, and setting
    /// Handled stops the scroll.
    /// </summary>
    private void m_lvFiles_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
      if (IsZoomMode())
      {
        ZoomOrSwitchListView(e);
        e.Handled = true;
      }
      else if (_controller.RenderSettings.ListViewStyle == ListViewStyle.List)
      {
        // In list style the vertical wheel scrolls horizontally: a delta of 120 moves the offset
        // 120 units left.
        if (System.Windows.Media.VisualTreeHelper.GetChildrenCount(m_lvFiles) > 0)
        {
          var viewer = System.Windows.Media.VisualTreeHelper.GetChild(m_lvFiles, 0) as System.Windows.Controls.ScrollViewer;
          if(viewer != null)
          {
            viewer.ScrollToHorizontalOffset(viewer.HorizontalOffset - e.Delta);
            e.Handled = true;
          }
        }
      }
    }

    private void FavoritesClick(object sender, System.Windows.RoutedEventArgs e)
    {
    }

    /// <summary>
    /// Re-runs EvaluateFilter on every item; it is raised by both filters' FilterChanged events.
    /// </summary>
    public void RefreshView()
    {
      System.Windows.Data.CollectionView view = (System.Windows.Data.CollectionView)System.Windows.Data.CollectionViewSource.GetDefaultView(ContentList);
      view.Refresh();
    }

    /// <summary>
    /// Gives keyboard focus to the list when the clicked element's DataContext is a RenderTemplate.
    /// </summary>
    private void ItemRootGrid_MouseDownClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      if ((sender as System.Windows.FrameworkElement).DataContext is RenderTemplate renderTemplate)
      {
        m_lvFiles.Focus();
      }
    }

    /// <summary>
    /// A style without a matching branch leaves the current style unchanged.
    /// </summary>
    private void UpdateView()
    {
      ListViewStyle viewStyle = _controller.RenderSettings.ListViewStyle;

      if (viewStyle == ListViewStyle.List)
      {
        m_lvFiles.Style = Resources["ListViewListStyle"] as System.Windows.Style;
      }

      if (viewStyle == ListViewStyle.Detail)
      {
        m_lvFiles.Style = Resources["ListViewDetailsStyle"] as System.Windows.Style;
      }

      if (viewStyle == ListViewStyle.Thumbnail)
      {
        m_lvFiles.Style = Resources["ListViewThumbnailsStyle"] as System.Windows.Style;
      }
    }

    /// <summary>
    /// Marks the item as active by checking the RadioButton named ActiveElement in the pressed
    /// grid's name scope, before child elements handle the press.
    /// </summary>
    private void Root_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      var root = sender as System.Windows.Controls.Grid;

      if (root != null)
      {
        var radioboton = root.FindName("ActiveElement") as System.Windows.Controls.RadioButton;
        radioboton.IsChecked = true;
      }
    }
  }
}
