/*
 * Shows a row of tab buttons with the selected tab's content beneath them, and binds its markup to
 * the control itself. The tab list and the extra header elements are created once per instance and
 * are read-only, so callers and markup fill them but never replace them. Every change to the tab
 * list goes through OnCollectionChanged, which keeps a tab selected whenever any exist.
 * SelectedTab keeps each page's IsSelected flag in step, which the markup uses to bold the active
 * button.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace CalsaVel.Vegas.VegasControls
{
    [DefaultProperty(nameof(Tabs))]
    [ContentProperty(nameof(Tabs))]
    public partial class TabView : UserControl, INotifyPropertyChanged
    {

        #region Properties

        /// <summary>
        /// Only code holding this key can set the value, so child pages written in markup are added
        /// to the collection made in the constructor.
        /// </summary>
        public static readonly DependencyPropertyKey TabsPropertyKey = DependencyProperty.RegisterReadOnly("Tabs", typeof(ObservableCollection<TabPage>), typeof(TabView), new FrameworkPropertyMetadata());
        public static readonly DependencyProperty TabsProperty = TabsPropertyKey.DependencyProperty;

        public static readonly DependencyPropertyKey ExternalElementsPropertyKey = DependencyProperty.RegisterReadOnly("ExternalElements", typeof(ObservableCollection<UIElement>), typeof(TabView), new FrameworkPropertyMetadata());
        public static readonly DependencyProperty ExternalElementsProperty = ExternalElementsPropertyKey.DependencyProperty;

        // ----------------------------------------------------------------------
        public ObservableCollection<TabPage> Tabs => (ObservableCollection<TabPage>)GetValue(TabsProperty);

        public ObservableCollection<UIElement> ExternalElements => (ObservableCollection<UIElement>)GetValue(ExternalElementsProperty);

        // ----------------------------------------------------------------------
        private TabPage m_selectedTab;
        public TabPage SelectedTab
        {
            get => m_selectedTab;
            set
            {
                // The old flag is cleared before the new page is stored, so at most one page is
                // marked selected while selection only changes here.
                if (m_selectedTab != value)
                {
                    if (m_selectedTab != null)
                    {
                        m_selectedTab.IsSelected = false;
                    }
                    m_selectedTab = value;
                    if (m_selectedTab != null)
                    {
                        m_selectedTab.IsSelected = true;
                    }
                    NotifyPropertyChanged();
                }
            }
        }

        // ----------------------------------------------------------------------
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName]string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region Constructor

        public TabView()
        {
            // Bindings such as SelectedTab.Content resolve against this instance.
            DataContext = this;
            SetValue(TabsPropertyKey, new ObservableCollection<TabPage>());
            SetValue(ExternalElementsPropertyKey, new ObservableCollection<UIElement>());
            // Subscribing in the constructor means every page added later, markup children
            // included, passes through the selection check.
            Tabs.CollectionChanged += OnCollectionChanged;
            InitializeComponent();
        }
        #endregion

        #region Functions

        private void TabButton_Clicked(object sender, RoutedEventArgs e)
        {
            // Each generated button's DataContext is the TabPage it was made for.
            if ((sender as FrameworkElement)?.DataContext is TabPage tab)
            {
                SelectedTab = tab;
            }
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            // OldItems is null for Add and Reset, so the fallback counts only a Reset as a
            // removal. Example: tabs A and B with A selected; removing A lists A in OldItems, so B
            // becomes selected. Removing the last tab sets the selection to null.
            var removed = args.Action != NotifyCollectionChangedAction.Move && (args.OldItems?.Contains(SelectedTab) ?? args.Action == NotifyCollectionChangedAction.Reset);
            var empty = SelectedTab == null;
            if (empty || removed)
            {
                SelectedTab = Tabs.FirstOrDefault();
            }
        }
        #endregion
    }
}
