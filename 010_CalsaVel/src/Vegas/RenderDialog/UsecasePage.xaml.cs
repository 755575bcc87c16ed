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
      return items.Any(usecase.Filter.ListFilter.Evaluate);
    }

    private void Usecase_Click(object sender, RoutedEventArgs e)
    {
      var usecase = (sender as FrameworkElement).DataContext as Usecase;

      // The choice itself is plain logic in the controller, so it runs without WPF.
      _controller.SelectTemplateFor(usecase.Filter);
    }
  }
}
