/*
 * Code-behind for the navigation tree. It exposes the root pages as Tabs, reports the tree's
 * selected item as SelectedTab, and mirrors that item as a backslash path in SelectedPath.
 * Selection flows both ways. A tree selection change raises PropertyChanged for SelectedTab, which
 * writes SelectedPath. Setting SelectedPath finds the page, expands its ancestors and sets its
 * IsSelected, and the two-way item binding turns that into a tree selection. The mouse handlers
 * let clicks select enabled pages and swallow clicks on disabled ones.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

namespace CalsaVel.Vegas.VegasControls
{
	[DefaultProperty(nameof(Tabs))]
	[ContentProperty(nameof(Tabs))]
	public partial class TabTreeNavigation : UserControl, INotifyPropertyChanged
	{
		public static readonly DependencyProperty TabsProperty = DependencyProperty.Register(nameof(Tabs), typeof(System.Collections.ObjectModel.ObservableCollection<TabTreePage>), typeof(TabTreeNavigation), new FrameworkPropertyMetadata(OnTabsChanged));
		public static readonly DependencyProperty SelectedPathProperty = DependencyProperty.Register(nameof(SelectedPath), typeof(string), typeof(TabTreeNavigation), new FrameworkPropertyMetadata(OnSelectedPathChanged));

		public event PropertyChangedEventHandler PropertyChanged;
		private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		private void OnSelectedPathChanged(DependencyPropertyChangedEventArgs args)
		{
			SelectTabByPath(args.NewValue as string);
		}

		private static void OnTabsChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
		{
			(sender as TabTreeNavigation)?.OnTabsChanged(args);
		}

		private static void OnSelectedPathChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
		{
			(sender as TabTreeNavigation)?.OnSelectedPathChanged(args);
		}

		/// <summary>
		/// Keeps exactly one root collection subscribed, so that removing the selected page from it
		/// clears the selection.
		/// </summary>
		private void OnTabsChanged(DependencyPropertyChangedEventArgs args)
		{
			var oldCollection = args.OldValue as System.Collections.ObjectModel.ObservableCollection<TabTreePage>;
			if (oldCollection != null) {
				oldCollection.CollectionChanged -= OnCollectionChanged;
			}

			var newCollection = args.NewValue as System.Collections.ObjectModel.ObservableCollection<TabTreePage>;
			if (newCollection != null) {
				newCollection.CollectionChanged += OnCollectionChanged;
			}
		}

		/// <summary>
		/// A default root collection is set, and through OnTabsChanged subscribed, before the tree
		/// exists. Writing SelectedPath back from SelectedTab reenters OnSelectedPathChanged, but
		/// the lookup finds the page that is already selected, so the SelectedTab setter does
		/// nothing more.
		/// </summary>
		public TabTreeNavigation()
		{
			SetValue(TabsProperty, new System.Collections.ObjectModel.ObservableCollection<TabTreePage>());
			this.PropertyChanged += (sender, args) => {
				if (args.PropertyName == nameof(SelectedTab)) {
					SelectedPath = SelectedTab?.Path;
				}
			};

			InitializeComponent();

			this.TreeView.SelectedItemChanged += (sender, args) => NotifyPropertyChanged(nameof(SelectedTab));
		}

		public System.Collections.ObjectModel.ObservableCollection<TabTreePage> Tabs {
			get {
				return (System.Collections.ObjectModel.ObservableCollection<TabTreePage>)GetValue(TabsProperty);

			}
			set {
				SetValue(TabsProperty, value);
			}
		}

		public TabTreePage SelectedTab {
			get {
				return this.TreeView.SelectedItem as TabTreePage;
			}
			// Selection goes through the page's IsSelected flag, which the item style binds
			// two-way to the tree item. Null deselects the current page and leaves the tree with
			// no selection.
			set {
				if (SelectedTab != value) {
					if (value != null) {
						value.IsSelected = true;
					} else {
						SelectedTab.IsSelected = false;
					}
				}
			}
		}

		public string SelectedPath {
			get {
				return GetValue(SelectedPathProperty) as string;
			}
			set {
				SetValue(SelectedPathProperty, value);
			}
		}

		/// <summary>
		/// Walks one level per segment, matching IDs exactly and taking the first match. For
		/// example, \Video\Effects finds Video among the roots, then Effects among its Tabs. Empty
		/// segments are dropped, so leading, trailing or doubled backslashes are ignored. A null or
		/// empty path returns null, and so does any segment with no match.
		/// </summary>
		public TabTreePage FindTabByPath(string path)
		{
			string[] parts = (path ?? "").Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
			TabTreePage result = null;
			var currentPages = this.Tabs;

			foreach (var part in parts) {
				result = System.Linq.Enumerable.FirstOrDefault(currentPages.Where(page => page.ID == part));
				if (result == null) return null;

				currentPages = result.Tabs;
			}

			return result;
		}

		/// <summary>
		/// Expands only the ancestors, not the page itself, so the target row becomes reachable
		/// without its own children being opened.
		/// </summary>
		public void ExpandTo(TabTreePage page)
		{
			while ((page = page.Parent) != null) {
				page.IsExpanded = true;
			}
		}

		public void SelectTabByPath(string path)
		{
			var tab = FindTabByPath(path);
			if (tab != null) {
				ExpandTo(tab);
				this.SelectedTab = tab;
			}
		}


		/// <summary>
		/// Selects the page bound to the sender's data context and ignores senders that carry no
		/// page.
		/// </summary>
		private void TabButton_Clicked(object sender, RoutedEventArgs e)
		{
			var fe = sender as FrameworkElement;
			if (fe != null) {
				var tab = fe.DataContext as TabTreePage;
				if (tab != null) {
					this.SelectedTab = tab;
				}
			}
		}

		/// <summary>
		/// Clears the selection when the selected page is among the items removed from the root
		/// collection.
		/// </summary>
		private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
		{
			bool selectedTabRemoved = args.Action == NotifyCollectionChangedAction.Reset || (args.OldItems?.Contains(this.SelectedTab) ?? false);

			if (selectedTabRemoved) {
				this.SelectedTab = null;
			}
		}

		/// <summary>
		/// A mouse down on a row's content selects an enabled page right away through IsSelected.
		/// </summary>
		private void Root_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			var fe = sender as FrameworkElement;
			var tab = fe?.DataContext as TabTreePage;
			if (tab?.IsEnabled == true) {
				tab.IsSelected = true;
			}
		}

		/// <summary>
		/// Marked handled while the event tunnels through the tree item, so the row content's
		/// handler and the item's own mouse handling never see clicks on a disabled page.
		/// </summary>
		private void TreeViewItem_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			var fe = sender as FrameworkElement;
			var tab = fe?.DataContext as TabTreePage;
			if (tab != null && !tab.IsEnabled) {
				e.Handled = true;
			}
		}
	}
}
