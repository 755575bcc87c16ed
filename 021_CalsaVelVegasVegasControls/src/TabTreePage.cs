/*
 * Represents one node in a tree of pages. A node holds display data (icon, tooltip, context menu,
 * page element) and the flags the navigation tree binds to: selected, expanded, visible and
 * enabled. Children live in a per-instance, read-only Tabs collection. Watching that collection
 * keeps each child's Parent pointing at its container, and Path climbs those Parent links to build
 * a backslash-separated address from the root. Setting IsSelected to true raises Selected before
 * PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Markup;

namespace CalsaVel.Vegas.VegasControls
{
	[DefaultProperty(nameof(ContentPage))]
	[ContentProperty(nameof(ContentPage))]
	public class TabTreePage : DependencyObject, INotifyPropertyChanged
	{
		#region Properties
		/// <summary>
		/// Registered read-only, so only this class, which holds the key, can replace the
		/// collection; callers add and remove children inside it.
		/// </summary>
		public static readonly DependencyPropertyKey TabsPropertyKey
			= DependencyProperty.RegisterReadOnly(
				  "Tabs",
				  typeof(ObservableCollection<TabTreePage>),
				  typeof(TabTreePage),
				  new FrameworkPropertyMetadata()
			  );

		public static readonly DependencyProperty TabsProperty = TabsPropertyKey.DependencyProperty;

		private FrameworkElement m_content;

		private ContextMenu m_contextMenu;

		private bool m_isVisible = true;
		private bool m_isEnabled = true;

		private DataTemplate m_icon;

		private string m_toolTip;

		private readonly List<TabTreePage> m_children = new List<TabTreePage>();
		#endregion

		#region PropertyChanged
		private bool m_isSelected;
		private bool m_isExpanded;
		private FrameworkElement m_contentPage;

		public event PropertyChangedEventHandler PropertyChanged;

		private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
		#endregion

		/// <summary>
		/// Each page gets its own fresh collection, and the handler is attached at once so that
		/// every later add or remove updates Parent.
		/// </summary>
		public TabTreePage(string id)
		{
			ID = id;

			SetValue(TabsPropertyKey, new ObservableCollection<TabTreePage>());

			Tabs.CollectionChanged += OnChildrenChanged;
		}

		public ObservableCollection<TabTreePage> Tabs {
			get { return (ObservableCollection<TabTreePage>)GetValue(TabsProperty); }
		}

		public event Action Selected;

		public TabTreePage Parent { get; private set; }

		/// <summary>
		/// The ID is fixed and serves as this page's path segment. A backslash inside it would be
		/// split into two segments when FindTabByPath parses a path.
		/// </summary>
		public string ID { get; }

		/// <summary>
		/// Built recursively from the root and always starts with a backslash: a root "Video" with
		/// child "Effects" gives \Video\Effects. The value is computed on each read, and no
		/// notification is raised when Parent changes.
		/// </summary>
		public string Path { get { return (Parent?.Path ?? string.Empty) + @"\" + ID; } }

		public FrameworkElement Content {
			get {
				return m_content;
			}
			set {
				if (m_content != value) {
					m_content = value;
					NotifyPropertyChanged();
				}
			}
		}

		public ContextMenu ContextMenu {
			get {
				return m_contextMenu;
			}
			set {
				if (m_contextMenu != value) {
					m_contextMenu = value;
					NotifyPropertyChanged();
				}
			}
		}

		public DataTemplate Icon {
			get {
				return m_icon;
			}
			set {
				if (m_icon != value) {
					m_icon = value;
					NotifyPropertyChanged();
				}
			}
		}

		public string ToolTip {
			get {
				return m_toolTip;
			}
			set {
				if (m_toolTip != value) {
					m_toolTip = value;
					NotifyPropertyChanged();
				}
			}
		}

		/// <summary>
		/// Mark this <see cref="TabTreePage"/> as selected in the navigation tree.
		/// </summary>
		public bool IsSelected {
			get {
				return m_isSelected;
			}
			// Selected fires only on a change to true, and before bindings are notified;
			// deselecting raises only PropertyChanged.
			set {
				if (m_isSelected != value) {
					m_isSelected = value;

					if (m_isSelected == true) {
						this.Selected?.Invoke();
					}
					NotifyPropertyChanged();
				}
			}
		}

		/// <summary>
		/// Mark this <see cref="TabTreePage"/> as visible.
		/// If set to false, the tab will not be visible in the tab navigation control.
		/// Note: Visibility does not interfere with e.g. <see cref="IsEnabled"/> in any way.
		/// </summary>
		public bool IsVisible {
			get {
				return m_isVisible;
			}
			set {
				if (m_isVisible != value) {
					m_isVisible = value;
					NotifyPropertyChanged();
				}
			}
		}

		/// <summary>
		/// Enable or disable this <see cref="TabTreePage"/>
		/// Note: Disabling an item does not interfere with e.g. <see cref="IsVisible"/> in any way.
		/// </summary>
		public bool IsEnabled {
			get {
				return m_isEnabled;
			}
			set {
				if (m_isEnabled != value) {
					m_isEnabled = value;
					NotifyPropertyChanged();
				}
			}
		}

		public bool IsExpanded {
			get {
				return m_isExpanded;
			}
			set {
				if (m_isExpanded != value) {
					m_isExpanded = value;
					NotifyPropertyChanged();
				}
			}
		}

		/// <summary>
		/// The navigation template binds this to each row's grid as its automation id; it is built
		/// from the page element's id plus a "TabButton" suffix.
		/// </summary>
		public string AutomationId {
			get { return AutomationProperties.GetAutomationId(this.ContentPage) + "TabButton"; }
		}

		public FrameworkElement ContentPage {
			get {
				return m_contentPage;
			}
			set {
				if (m_contentPage != value) {
					m_contentPage = value;
					NotifyPropertyChanged();
				}
			}
		}

		/// <summary>
		/// Old items are handled before new ones. A Move lists the same page in both, so it ends up
		/// with this page as parent again; OfType skips anything that is not a page.
		/// </summary>
		private void OnChildrenChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.Action == NotifyCollectionChangedAction.Reset) {
				foreach (var oldChild in m_children.ToList()) {
					RemoveParent(oldChild);
				}
				foreach (var child in Tabs.OfType<TabTreePage>()) {
					AddParent(child);
				}
			}

			if (e.OldItems != null) {
				foreach (var oldChild in e.OldItems.OfType<TabTreePage>()) {
					RemoveParent(oldChild);
				}
			}

			if (e.NewItems != null) {
				foreach (var newChild in e.NewItems.OfType<TabTreePage>()) {
					AddParent(newChild);
				}
			}
		}

		private void AddParent(TabTreePage page)
		{
			page.Parent = this;
			m_children.Add(page);
		}

		private void RemoveParent(TabTreePage page)
		{
			page.Parent = null;
			m_children.Remove(page);
		}
	}
}
