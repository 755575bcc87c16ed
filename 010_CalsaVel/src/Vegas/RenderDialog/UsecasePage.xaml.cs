/*
 * Shows use-case tiles over the same controller as the embedded template list and picks a preset
 * when a tile is clicked. EnableHideEmptyEntries hides tiles whose filter matches no enabled
 * template that passes the global filter, and re-checks them whenever the collector reports
 * changed results. A click narrows the controller's templates by the use case's filters, then by
 * property match and hardware acceleration type, and writes the winner into RenderSettings.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Controls.Primitives;

namespace CalsaVel.Vegas.RenderDialog
{
  /// <summary>
  /// Interaction logic for UsecasePage.xaml
  /// </summary>
  public partial class UsecasePage : UserControl
  {
    private RenderDialogController _controller;

    public UsecasePage(RenderDialogController controller)
    {
      _controller = controller;

      InitializeComponent();

      // The embedded template view shares this page's controller, so a preset chosen here becomes
      // its selection.
      TemplateView.InjectController(_controller);
    }

    private void ContentGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      var grid = sender as UniformGrid;

      if (grid == null) return;

      // One column per full 240 units of width, at most 8: width 1000 gives 4 columns, 2500 gives
      // 8; under 240 it is 0, which lets UniformGrid work out the count itself.
      double columns = System.Math.Floor(grid.ActualWidth / 240);

      grid.Columns = System.Convert.ToInt32(System.Math.Min(8, columns));
    }

    public void EnableHideEmptyEntries(TabRenderTemplateCollector collector)
    {
      CollectionView view = (CollectionView)CollectionViewSource.GetDefaultView(Usecases.Collection);
      view.Filter = entry => HasUsecaseContent(entry as Usecase, collector);

      collector.ResultingTemplatesMayChanged += () => { view.Refresh(); };
    }

    private bool HasUsecaseContent(Usecase usecase, TabRenderTemplateCollector collector)
    {
      if (usecase == null) return false;

      var items = collector.ObservableTemplates
                            .Where(_controller.GlobalFilter.Evaluate)
                            .Where(template => template.IsEnabled);

      // One enabled, globally accepted match is enough to keep the tile visible.
      bool any = items.Any(usecase.Filter.ListFilter.Evaluate);

      return any;
    }

    private void Usecase_Click(object sender, RoutedEventArgs e)
    {
      var usecase = (sender as FrameworkElement).DataContext as Usecase;

      var all = _controller.RenderTemplateList
                            .Where(_controller.GlobalFilter.Evaluate);

      var primaryTabFilterMatches = all.Where(usecase.Filter.ListFilter.Evaluate);

      var secondaryTabFilterMatches = primaryTabFilterMatches.Where(usecase.Filter.AdditionalSelectionFilter.Evaluate);

      // Use secondary tab filter (if exists)
      if (! secondaryTabFilterMatches.Any())
      {
        secondaryTabFilterMatches = primaryTabFilterMatches;
      }

      // Select match with matching properties (shortest difference list)
      if (secondaryTabFilterMatches.Any())
      {
        // Keeps the templates with the lowest MatchDifferenceValue, then among them the lowest
        // HardwareAccelerationType: matches (1, 3) and (1, 1) and (2, 0) give (1, 1).
        uint bestMatchDifferenceValue = secondaryTabFilterMatches.Min(item => item.PropertyMatch.MatchDifferenceValue);

        var minMatchDifferenceFiltered = secondaryTabFilterMatches.
                              Where(item => item.PropertyMatch.MatchDifferenceValue == bestMatchDifferenceValue);

        HardwareAccelerationType bestHWAccelTypeValue = minMatchDifferenceFiltered.Min(item => item.HardwareAccelerationType);

        var hwCodecFiltered = minMatchDifferenceFiltered.
                              Where(item => item.HardwareAccelerationType == bestHWAccelTypeValue);

        _controller.RenderSettings.RenderTemplateItem = hwCodecFiltered.FirstOrDefault();
      }
      else
      {
        // No template matches, so the current selection is cleared.
        _controller.RenderSettings.RenderTemplateItem = null;
      }
    }
  }
}
