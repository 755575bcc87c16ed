/*
 * Combines the navigation tree with a presenter for the selected page inside a split view, and
 * re-exposes the inner controls' settings as its own dependency properties. The constructor seeds
 * each outer property from the inner control's current value, then binds the inner control to it.
 * That lets Tabs, SelectedPath, SplitterPosition and the tree's minimum width be set or bound on
 * this control. SelectedTab and the lookup methods forward to the navigation tree, and its
 * SelectedTab notifications are raised again here.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

namespace CalsaVel.Vegas.VegasControls
{
	[DefaultProperty(nameof(Tabs))]
	[ContentProperty(nameof(Tabs))]
	public partial class TabTreeView : UserControl, INotifyPropertyChanged
	{
		public static readonly DependencyProperty TabsProperty = DependencyProperty.Register(
			"Tabs",
			typeof(System.Collections.ObjectModel.ObservableCollection<TabTreePage>),
			typeof(TabTreeView),
			new FrameworkPropertyMetadata());

		public static readonly DependencyProperty TabTreeNavigationMinWidthProperty = DependencyProperty.Register(
			"TabTreeNavigationMinWidth",
			typeof(double),
			typeof(TabTreeView),
			new FrameworkPropertyMetadata());

		/// <summary>
		/// The empty GridLength default is overwritten in the constructor with the split view's
		/// current position, which defaults to 256 pixels.
		/// </summary>
		public static readonly DependencyProperty SplitterPositionProperty = DependencyProperty.Register(
			"SplitterPosition",
			typeof(GridLength),
			typeof(TabTreeView),
			new FrameworkPropertyMetadata(new GridLength()));

		public static readonly DependencyProperty SelectedPathProperty = DependencyProperty.Register(
			"SelectedPath",
			typeof(string),
			typeof(TabTreeView),
			new FrameworkPropertyMetadata());

		public event PropertyChangedEventHandler PropertyChanged;

		private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Each inner value is copied outward before its binding is set. Binding first would push
		/// this control's registered default into the inner control, such as a null Tabs collection
		/// or an empty GridLength for the splitter.
		/// </summary>
		public TabTreeView()
		{
			InitializeComponent();

			SetValue(TabTreeNavigationMinWidthProperty, TabTreeNavigation.MinWidth);
			TabTreeNavigation.SetBinding(
				MinWidthProperty,
				new Binding("TabTreeNavigationMinWidth") { Source = this }
			);

			SetValue(SplitterPositionProperty, SplitView.SplitterPosition);
			SplitView.SetBinding(
				HorizontalSplitView.SplitterPositionProperty,
				new Binding("SplitterPosition") { Source = this, Mode = BindingMode.TwoWay });

			// Both controls then share one collection instance, so pages added to Tabs here appear
			// in the tree. Assigning a new Tabs collection reaches the tree through this one-way
			// binding.
			SetValue(TabsProperty, TabTreeNavigation.Tabs);
			TabTreeNavigation.SetBinding(
				TabTreeNavigation.TabsProperty,
				new Binding("Tabs") { Source = this }
			);

			// Two-way, so a selection made in the tree flows out to SelectedPath, and a path set
			// here selects a page in the tree.
			SetValue(SelectedPathProperty, TabTreeNavigation.SelectedPath);
			TabTreeNavigation.SetBinding(
				TabTreeNavigation.SelectedPathProperty,
				new Binding("SelectedPath") { Source = this, Mode = BindingMode.TwoWay }
			);

			TabTreeNavigation.PropertyChanged += ForwardNavigationPropertyChanges;
		}

		/// <summary>
		/// SelectedTab has no storage of its own here, so the inner control's change notice must be
		/// re-raised for bindings on this control to update.
		/// </summary>
		private void ForwardNavigationPropertyChanges(object sender, PropertyChangedEventArgs args)
		{
			if (args.PropertyName == nameof(SelectedTab)) {
				NotifyPropertyChanged(nameof(SelectedTab));
			}
			if (args.PropertyName == nameof(SelectedPath)) {
				NotifyPropertyChanged(nameof(SelectedPath));
			}
		}

		public System.Collections.ObjectModel.ObservableCollection<TabTreePage> Tabs {
			get { return (System.Collections.ObjectModel.ObservableCollection<TabTreePage>)GetValue(TabsProperty); }
			set {
				SetValue(TabsProperty, value);
			}
		}

		public TabTreePage SelectedTab
		{
			get { return TabTreeNavigation.SelectedTab; }
			set {
				TabTreeNavigation.SelectedTab = value;
			}
		}

		public string SelectedPath
		{
			get { return (string)GetValue(SelectedPathProperty); }
			set {
				SetValue(SelectedPathProperty, value);
			}
		}

		public double TabTreeNavigationMinWidth {
			get { return (double)GetValue(TabTreeNavigationMinWidthProperty); }
			set {
				SetValue(TabTreeNavigationMinWidthProperty, value);
			}
		}

		public GridLength SplitterPosition {
			get { return (GridLength)GetValue(SplitterPositionProperty); }
			set {
				SetValue(SplitterPositionProperty, value);
			}
		}

		public TabTreePage FindTabByPath(string path)
		{
			return TabTreeNavigation.FindTabByPath(path);
		}

		public void ExpandTo(TabTreePage page)
		{
			TabTreeNavigation.ExpandTo(page);
		}

		public void SelectTabByPath(string path)
		{
			TabTreeNavigation.SelectTabByPath(path);
		}
	}
}
