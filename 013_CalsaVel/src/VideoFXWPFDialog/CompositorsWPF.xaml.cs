/*
 * Drives a WPF picker for video compositing effects: plugin buttons are loaded into per-tab
 * observable lists, and choosing one fills a preset list whose entries can be applied to a video
 * track or dragged out as serialized XML. Only the All tab is filtered by the search box, through
 * a debounce timer that refreshes its collection view. The _listViewPlugins and _listViewPresets
 * fields are set by OnTabSelected, and most selection and add methods read them, so a tab must be
 * selected first. Favorites are mirrored into every list by UniqueID and saved whenever the
 * favorites collection changes.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using CalsaVel.Vegas.TransitionWPF;
using CalsaVel.Vegas;
using System.Windows.Threading;
using System.ComponentModel.Design.Serialization;
using System.Text;

namespace VideoFXWPFDialog
{
    public partial class CompositorsWPF : PlugInWindowBase
    {
        /// <summary>
        /// Restarted on every keystroke so that filtering runs once typing pauses; it is created
        /// only by the host-aware constructor.
        /// </summary>
        private DispatcherTimer _searchDebounceTimer;
        /// <summary>
        /// Maps a plugin UniqueID to its combined searchable text, so each plugin's preset names
        /// are read at most once.
        /// </summary>
        private readonly Dictionary<string, string> _pluginSearchCache = new Dictionary<string, string>();

        /// <summary>
        /// Backs the All tab; its default collection view carries the search filter.
        /// </summary>
        public ObservableCollection<PluginButton> listPluginButtonsAll = new ObservableCollection<PluginButton>();
        public ObservableCollection<PluginButton> listPluginButtonsThirdParty = new ObservableCollection<PluginButton>();
        public ObservableCollection<PluginButton> listPluginButtonsCreative = new ObservableCollection<PluginButton>();
        public ObservableCollection<PluginButton> listPluginButtonsUtility = new ObservableCollection<PluginButton>();
        public ObservableCollection<PluginButton> listPluginButtonsFavorites = new ObservableCollection<PluginButton>();

        /// <summary>
        /// Group names found among third-party plugins; they are bound to m_List1 only when at
        /// least one exists.
        /// </summary>
        public ObservableCollection<string> listThirdPartyGroups = new ObservableCollection<string>();

        /// <summary>
        /// Parameterless constructor that sets only the thumbnail size, 120 by 72, a 5:3 ratio.
        /// </summary>
        public CompositorsWPF()
        {
            InitializeComponent();

            ThumbnailWidth = 120;
            ThumbnailHeight = 72;
        }

        /// <summary>
        /// Passes the composite context to the base so the pool lookups resolve to compositing
        /// effects.
        /// </summary>
        public CompositorsWPF(Vegas vegas, DockableControl view)
            : base(vegas, view, VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGINPOOLVIDEOCOMPOSITE)
        {
            InitializeComponent();
            SetupBitmap();
            SetupLocalizedStrings();
            InitializeSearchDebouncer();
        }

        /// <summary>
        /// Deferred at Loaded priority so the ListView has built and sorted its items; Items[0] is
        /// then the first plugin in view order, not in collection order.
        /// </summary>
        private void InitializeFirstPluginSelectionForTab(ListView listViewPlugins)
        {
            if (listViewPlugins == null)
                return;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (listViewPlugins.Items.Count > 0)
                {
                    if (listViewPlugins.Items[0] is PluginButton firstPlugin)
                    {
                        SelectPluginAndUpdatePresets(firstPlugin);
                    }
                }
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Expects each tab's content to be a Grid with the plugin list at child 0 and the preset
        /// list at child 2; the casts throw if that layout changes.
        /// </summary>
        private void OnTabSelected(object sender, RoutedEventArgs e)
        {
            TabItem tabItem = sender as TabItem;
            Grid grid = (Grid)tabItem.Content;
            _listViewPlugins = (ListView)grid.Children[0];
            _listViewPresets = (ListView)grid.Children[2];

            ClearAllPluginSelections();
            InitializeFirstPluginSelectionForTab(_listViewPlugins);

        }

        /// <summary>
        /// Prefixes the id with "CompositorsWPF." before the lookup, so "Title" becomes
        /// "CompositorsWPF.Title".
        /// </summary>
        private string LRZ(string id)
        {
            return Vegas.LRZ("CompositorsWPF." + id, null);
        }

        private void SetupLocalizedStrings()
        {
            m_SearchDefault.Content = Vegas.LRZ("TransitionWPF.ShowAll", null);
            m_item0.Header = Vegas.LRZ("VideoFXWPF.Creative", null);
            m_item2.Header = Vegas.LRZ("VideoFXWPF.Utility", null);
            m_3rdPartyTab.Header = Vegas.LRZ("TransitionWPF.ThirdParty", null);
            m_FavoriteTab.Content = Vegas.LRZ("TransitionWPF.Favorites", null);
        }

        /// <summary>
        /// Setting false and then true makes the tab raise its selection again even if it starts
        /// selected, so the list fields are assigned before anything uses them.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            m_TabAll.IsSelected = false;
            m_TabAll.IsSelected = true;

            LoadAllPlugins();
            LoadCreativePlugins();
            LoadUtilityPlugins();
            // Must run after LoadAllPlugins, which replaces listPluginButtonsFavorites with the
            // loaded list.
            ApplyFavoritesAcrossTabs();
            // Subscribed only after the favorites list has been replaced and marked, so the
            // handler sits on the list actually shown and loading does not save.
            listPluginButtonsFavorites.CollectionChanged += OnCollectionChanged;
            TextCompositionManager.AddPreviewTextInputHandler(m_Search_TextBox, OnPreviewTextInput);
            TextCompositionManager.AddTextInputStartHandler(m_Search_TextBox, OnPreviewTextInputStart);
            TextCompositionManager.AddTextInputUpdateHandler(m_Search_TextBox, OnPreviewTextInputUpdate);
            InitializeFirstPluginSelectionForTab(m_All_category);
        }

        /// <summary>
        /// Typing "abc" quickly restarts the 150 ms interval on each key, so PerformSearch runs
        /// once, 150 ms after the "c".
        /// </summary>
        private void InitializeSearchDebouncer()
        {
            _searchDebounceTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(150)
            };

            _searchDebounceTimer.Tick += (s, e) =>
            {
                // Stopped before searching so each pause produces exactly one search rather than
                // one every interval.
                _searchDebounceTimer.Stop();
                PerformSearch();
            };
        }

        /// <summary>
        /// Builds "name|group|preset1|preset2|..." from the button content, the second entry of the
        /// shared dictionary, and the node's quick preset names. A plugin "Blur" with group "Soft"
        /// and presets "A" and "B" gives "Blur|Soft|A|B|", and without a dictionary entry gives
        /// "Blur||A|B|".
        /// </summary>
        private string GetPluginSearchableText(PluginButton plugin)
        {
            if (_pluginSearchCache.TryGetValue(plugin.UniqueID, out string cached))
                return cached;

            var sb = new StringBuilder();
            sb.Append(plugin.Content?.ToString() ?? string.Empty);
            sb.Append('|');

            if (allPluginsDictionary.TryGetValue(plugin.UniqueID, out var pluginData) && pluginData.Length > 1)
                sb.Append(pluginData[1]);

            sb.Append('|');
            // A failure while reading presets leaves the text with just name and group, and that
            // shorter text is what gets cached.
            try
            {
                var node = plugin.GetNode();
                if (node != null)
                {
                    var presetCount = node.QuickPresetCount;
                    for (int i = 0; i < presetCount; i++)
                    {
                        sb.Append(node.QuickPresetName(i));
                        sb.Append('|');
                    }
                }
            }
            catch { }

            string result = sb.ToString();
            _pluginSearchCache[plugin.UniqueID] = result;
            return result;
        }

        /// <summary>
        /// Blank or whitespace-only queries show every item; otherwise a case-insensitive substring
        /// test runs on the cached text, so "soft" matches the "Blur" example by its group.
        /// </summary>
        private bool PluginFilter(object item)
        {
            var query = m_Search_TextBox.Text;
            if (string.IsNullOrWhiteSpace(query))
                return true;

            if (!(item is PluginButton plugin))
                return false;

            string searchable = GetPluginSearchableText(plugin);
            return searchable.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        /// <summary>
        /// When the filtered view still shows items this does nothing; otherwise it clears the
        /// presets and info text left from the last plugin.
        /// </summary>
        private void OnPluginsCollectionChanged(object sender, EventArgs e)
        {
            if (_listViewPlugins.Items.Count > 0)
                return;

            ClearPresetsViewAndInfoText(m_Info);
        }
        /// <summary>
        /// Static, so every window instance shares one map from UniqueID to the string array filled
        /// by Fill_AllPlugIns.
        /// </summary>
        private static readonly Dictionary<string, string[]> allPluginsDictionary = new Dictionary<string, string[]>();

        /// <summary>
        /// Fills the All and third-party lists in one pass, then binds each list to its ListView
        /// sorted by Content.
        /// </summary>
        private void LoadAllPlugins()
        {
            PlugInNode pluginNode = myVegas.VideoCompositeFX;

            Fill_AllPlugIns(new RoutedEventHandler(ToggleButton_Click), allPluginsDictionary, ref listPluginButtonsAll, ref listPluginButtonsThirdParty, ref listThirdPartyGroups, pluginNode);

            m_All_category.ItemsSource = listPluginButtonsAll;
            m_All_category.Items.SortDescriptions.Add(new SortDescription("Content", ListSortDirection.Ascending));
            // Fetches the same default view that PerformSearch refreshes later, so the filter set
            // here is the one that is reapplied.
            var view = (CollectionView)CollectionViewSource.GetDefaultView(m_All_category.ItemsSource);
            view.Filter = PluginFilter;
            view.CurrentChanged += OnPluginsCollectionChanged;


            m_3rdParty_category.ItemsSource = listPluginButtonsThirdParty;
            m_3rdParty_category.Items.SortDescriptions.Add(new SortDescription("Content", ListSortDirection.Ascending));

            // Hides the third-party tab when the scan found no third-party plugins.
            if (listPluginButtonsThirdParty.Count == 0)
            {
                m_3rdPartyTab.Visibility = Visibility.Collapsed;
            }
            // Favorites are resolved against the All list, so only plugins that were just loaded
            // can appear as favorites.
            listPluginButtonsFavorites = LoadFavorites(listPluginButtonsAll);
            m_Favorites_category.ItemsSource = listPluginButtonsFavorites;
            m_Favorites_category.Items.SortDescriptions.Add(new SortDescription("Content", ListSortDirection.Ascending));

            if (listThirdPartyGroups.Count > 0)
            {
                m_List1.ItemsSource = listThirdPartyGroups;
            }
        }

        /// <summary>
        /// Fills the Creative tab from a fixed ID list, looking each ID up in the shared
        /// dictionary.
        /// </summary>
        private void LoadCreativePlugins()
        {
            var creativePlugins = new List<string> { "{A0EA25A6-851F-481D-ABE4-9359422497C2}", "{784AC605-39D0-4AA0-9CEF-1BD943BA4442}" };

            Create_PluginList(new RoutedEventHandler(ToggleButton_Click), allPluginsDictionary, creativePlugins, @"Vegas//Creative", @"PluginsCreativeButton", ref listPluginButtonsCreative);

            m_Creative_category.ItemsSource = listPluginButtonsCreative;
            m_Creative_category.Items.SortDescriptions.Add(new SortDescription("Content", ListSortDirection.Ascending));
        }

        /// <summary>
        /// Does the same as the Creative tab with its own ID list, path, and button style key.
        /// </summary>
        private void LoadUtilityPlugins()
        {
            var utilityPlugins = new List<string> { @"{Svfx:com.ellanix:bumpmap}", @"{Svfx:com.ellanix:layerdimensionality}" };

            Create_PluginList(new RoutedEventHandler(ToggleButton_Click), allPluginsDictionary, utilityPlugins, @"Vegas//Utility", @"PluginsUtilityButton", ref listPluginButtonsUtility);

            m_Utility_category.ItemsSource = listPluginButtonsUtility;
            m_Utility_category.Items.SortDescriptions.Add(new SortDescription("Content", ListSortDirection.Ascending));
        }

        /// <summary>
        /// When checked, widens the plugin list over three columns and hides the splitter and
        /// presets; when unchecked, restores one column and the preset pane.
        /// </summary>
        private void ShowHidePresets(object sender, RoutedEventArgs e)
        {
            if (sender is ToggleButton toggle && toggle.IsChecked == true)
            {
                Grid.SetColumnSpan(m_All_category, 3);

                m_All_Splitter.Visibility = Visibility.Collapsed;
                m_All_presetitems.Visibility = Visibility.Collapsed;
                m_All_category.Style = this.Resources["ListViewListExpandedStyle"] as Style;
            }
            else
            {
                Grid.SetColumnSpan(m_All_category, 1);

                m_All_Splitter.Visibility = Visibility.Visible;
                m_All_presetitems.Visibility = Visibility.Visible;
                m_All_category.Style = this.Resources["ListViewListStyle"] as Style;
            }
        }

        /// <summary>
        /// Handles the star toggle inside a button template, finding the owning PluginButton
        /// through the parent Grid's TemplatedParent.
        /// </summary>
        protected override void PluginFavorites_MouseDown(object sender, RoutedEventArgs e)
        {
            if (!(sender is ToggleButton toggleButton))
                return;

            if (!(toggleButton.Parent is Grid parentGrid))
                return;


            PluginButton pluginButton = parentGrid.TemplatedParent as PluginButton;
            // IsFavorited is flipped first, but whether an entry already exists in favorites,
            // matched by UniqueID, decides between add and remove.
            pluginButton.IsFavorited = !pluginButton.IsFavorited;

            PluginButton existingEntry = listPluginButtonsFavorites.FirstOrDefault(item => item.UniqueID.Equals(pluginButton.UniqueID));

            if (existingEntry == null)
            {
                // Adds a separate copy so the favorites tab does not share the element shown in
                // another list; its Click handler is wired here because the copy has none.
                var newFavoriteButton = new PluginButton(pluginButton);
                newFavoriteButton.Click += ToggleButton_Click;
                // Adding or removing raises CollectionChanged, and OnCollectionChanged then saves
                // the favorites.
                listPluginButtonsFavorites.Add(newFavoriteButton);

                // Update favorite status in all other collections
                SyncFavoriteStatus(pluginButton.UniqueID, true);

            }
            else
            {
                listPluginButtonsFavorites.Remove(existingEntry);

                // Update favorite status in all other collections
                SyncFavoriteStatus(pluginButton.UniqueID, false);

                // With no favorites left, the favorites preset list is unbound so stale presets do
                // not stay on screen.
                if (listPluginButtonsFavorites.Count == 0)
                {
                    m_Favorites_presetitems.ItemsSource = null;
                }
            }
        }

        /// <summary>
        /// Marks every loaded favorite in the other lists so their star state matches after load.
        /// </summary>
        private void ApplyFavoritesAcrossTabs()
        {
            foreach (var favoritePlugin in listPluginButtonsFavorites)
            {
                SyncFavoriteStatus(favoritePlugin.UniqueID, true);
            }
        }

        /// <summary>
        /// The update is queued on the dispatcher, so callers return before any list changes; the
        /// catch covers only queueing, not the queued work.
        /// </summary>
        private void SyncFavoriteStatus(string uniqueId, bool isFavorited)
        {
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    var collections = new[]
                    {
                        listPluginButtonsAll,
                        listPluginButtonsCreative,
                        listPluginButtonsUtility,
                        listPluginButtonsThirdParty,
                        listPluginButtonsFavorites
                    };

                    foreach (var collection in collections)
                    {
                        SyncList(collection, uniqueId, isFavorited);
                    }
                }));
            }
            catch (Exception)
            {
            }
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            SaveFavorites(listPluginButtonsFavorites);
        }

        /// <summary>
        /// Reapplies PluginFilter to the All view, then selects the first plugin still visible.
        /// </summary>
        private void PerformSearch()
        {
            CollectionViewSource.GetDefaultView(m_All_category.ItemsSource).Refresh();
            SelectFirstFilteredPlugin(m_TabAll, m_All_category, m_Info);
        }

        /// <summary>
        /// Stop then Start resets the countdown, making the debounce timer restart on every change.
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateSearchClearButtonVisibility();
            _searchDebounceTimer.Stop();
            _searchDebounceTimer.Start();
        }

        /// <summary>
        /// Switches to the All tab because it is the only view the search filters.
        /// </summary>
        private void OnSearchBoxGotFocus(object sender, RoutedEventArgs e)
        {
            m_TabAll.IsSelected = true;
            m_Search_TextBox.Focus();
            m_SearchDefault.IsEnabled = false;
            UpdateSearchClearButtonVisibility();
        }

        /// <summary>
        /// Whitespace counts as empty here as it does in PluginFilter, so the placeholder shows
        /// exactly when every plugin is shown.
        /// </summary>
        private void UpdateSearchClearButtonVisibility()
        {
            var hasText = !string.IsNullOrWhiteSpace(m_Search_TextBox.Text);
            m_SearchDefault.Visibility = hasText ? Visibility.Collapsed : Visibility.Visible;
            m_Search_Clear.Visibility = hasText ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The placeholder is made visible first, and the update that follows collapses it again
        /// when text remains.
        /// </summary>
        private void OnSearchBoxLostFocus(object sender, RoutedEventArgs e)
        {
            m_SearchDefault.Visibility = Visibility.Visible;
            m_SearchDefault.IsEnabled = true;
            UpdateSearchClearButtonVisibility();
        }

        /// <summary>
        /// Clear raises TextChanged, so the filter refresh arrives through the debounce timer, not
        /// here.
        /// </summary>
        private void OnClearSearchClicked(object sender, RoutedEventArgs e)
        {
            m_Search_TextBox.Clear();
            UpdateSearchClearButtonVisibility();
        }

        /// <summary>
        /// Requires _listViewPlugins to be set by OnTabSelected; a null plugin is ignored.
        /// </summary>
        protected override void SelectPluginAndUpdatePresets(PluginButton plugin, bool forceUpdate = false)
        {
            if (plugin == null)
                return;

            _listViewPlugins.SelectedItem = plugin;
            PluginButton_Click(m_Info, plugin, VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGINPOOLVIDEOCOMPOSITE, _listViewPresets, _listViewPlugins, null, forceUpdate);
        }

        /// <summary>
        /// Selects the button's plugin when one is bound, then adds its first quick preset, or the
        /// current preset if it has none.
        /// </summary>
        private void AddSelectedPluginWithFirstPreset_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.DataContext is PluginButton plugin)
            {
                SelectPluginAndUpdatePresets(plugin);
            }

            AddCompositeToSelection();
        }

        /// <summary>
        /// Only a left double click applies the preset picked by the preceding mouse down.
        /// </summary>
        private void Preset_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && e.ClickCount == 2)
            {
                AddCompositeToSelection(selectedPresetItem);
            }
        }

        /// <summary>
        /// Prefers the preset bound to the clicked button, falling back to the last preset picked
        /// by mouse.
        /// </summary>
        private void AddSelectedPreset_Click(object sender, RoutedEventArgs e)
        {
            PresetItem preset = null;
            if (sender is Button button && button.DataContext is PresetItem clickedPreset)
            {
                preset = clickedPreset;
            }
            else if (selectedPresetItem != null)
            {
                preset = selectedPresetItem;
            }

            AddCompositeToSelection(preset);
        }

        /// <summary>
        /// With no preset given, builds one from quick preset 0 of the selected plugin; if that
        /// plugin has no quick presets it returns without falling back.
        /// </summary>
        private void AddCompositeToSelection(PresetItem presetItem = null)
        {
            if (presetItem == null)
            {
                if (_listViewPlugins.SelectedItem is PluginButton selectedPlugin)
                {
                    PlugInNode node = selectedPlugin.GetNode();
                    if (node == null || node.QuickPresetCount == 0)
                        return;

                    presetItem = new PresetItem(false)
                    {
                        PlugInUniqueID = node.UniqueID,
                        PresetName = node.QuickPresetName(0),
                        Index = 0
                    };
                }
            }

            if (presetItem == null)
                presetItem = selectedPresetItem;
            if (presetItem == null)
                return;

            // Temporarily set selectedPresetItem for AddCompositeToSelectedTrack
            var previousPreset = selectedPresetItem;
            // AddCompositeToSelectedTrack reads only selectedPresetItem, so it is swapped in and
            // restored in finally, even when adding throws.
            selectedPresetItem = presetItem;

            try
            {
                AddCompositeToSelectedTrack();
            }
            finally
            {
                selectedPresetItem = previousPreset;
            }
        }

        /// <summary>
        /// Applies the selected preset's plugin as the compositing effect of the first selected
        /// video track, or of the first video track if none is selected.
        /// </summary>
        private void AddCompositeToSelectedTrack()
        {
            if (selectedPresetItem == null || project.Tracks.Count == 0)
                return;

            string uniqueId = selectedPresetItem.PlugInUniqueID;
            // IDs lacking braces are wrapped, so "abc" becomes "{abc}" before the lookup.
            if (!uniqueId.Contains("{"))
                uniqueId = "{" + uniqueId + "}";

            PlugInNode node = myVegas.VideoCompositeFX.FindChildByUniqueID(uniqueId);
            if (node == null)
                return;

            VideoTrack targetTrack = null;
            foreach (CalsaVel.Vegas.Track track in project.Tracks)
            {
                if (track.IsVideo() && track.Selected)
                {
                    targetTrack = track as VideoTrack;
                    break;
                }
            }

            if (targetTrack == null)
            {
                foreach (CalsaVel.Vegas.Track track in project.Tracks)
                {
                    if (track.IsVideo())
                    {
                        targetTrack = track as VideoTrack;
                        break;
                    }
                }
            }

            if (targetTrack == null)
                return;

            // Names the undo step "<plugin>: <preset>" so it can be told apart in the undo
            // history.
            string undoString = node.Name + ": " + selectedPresetItem.PresetName;

            using (new UndoBlock(project, undoString))
            {
                try
                {
                    var compositeEffect = new Effect(node);

                    // The mode is set before the effect is assigned, and the preset is set after,
                    // on the effect the track now holds.
                    targetTrack.CompositeMode = CompositeMode.Effect;
                    targetTrack.CompositeModeEffect = compositeEffect;

                    // Index is checked against node.Presets, so an out-of-range index leaves the
                    // effect at its default preset.
                    if (selectedPresetItem.Index >= 0 &&
                        selectedPresetItem.Index < node.Presets.Count)
                    {
                        compositeEffect.Preset = node.Presets[selectedPresetItem.Index].Name;
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Starts a drag only after the pointer passes the drag distance from the point saved on
        /// mouse down, with the left or right button held.
        /// </summary>
        private void Preset_MouseMove(object sender, MouseEventArgs e)
        {
            Point mousePos = e.GetPosition(null);
            Vector diff = m_dragStartPoint - mousePos;

            if (PlugInWindowBase.OutsideDragDistance(diff))
            {
                if (e.LeftButton == MouseButtonState.Pressed || e.RightButton == MouseButtonState.Pressed)
                {
                    // Only change preset selection if dragging from a different preset
                    PresetItem newPresetItem = null;

                    var stackPanel = sender as StackPanel;
                    if (stackPanel != null)
                    {
                        var presetNameTextBlock = this.FindVisualChild<TextBlock>(stackPanel);
                        if (presetNameTextBlock != null)
                        {
                            string presetName = presetNameTextBlock.Text;
                            // Presets are found by the displayed name, so when two share a name
                            // the first one wins.
                            newPresetItem = itemSource.FirstOrDefault(preset => preset.PresetName == presetName);
                        }
                    }

                    if (newPresetItem != null)
                    {
                        selectedPresetItem = newPresetItem;
                        if (_listViewPresets != null)
                        {
                            _listViewPresets.SelectedItem = selectedPresetItem;
                            _listViewPresets.ScrollIntoView(_listViewPresets.SelectedItem);
                        }
                    }

                    if (selectedPresetItem == null)
                        return;

                    DataObject data = new DataObject();

                    string uniqueId = selectedPresetItem.PlugInUniqueID;
                    if (!uniqueId.Contains("{"))
                        uniqueId = "{" + uniqueId + "}";

                    PluginInfo info = new PluginInfo
                    {
                        Plugins = new PluginInfo.plugin[]
                        {
                            new PluginInfo.plugin("Video Composite FX", uniqueId, uniqueId, selectedPresetItem.Index)
                        }
                    };

                    // Writes the plugin info as UTF-16 XML into memory for the drop target.
                    XmlSerializer serializer = new XmlSerializer(typeof(PluginInfo));
                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (XmlWriter xw = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = System.Text.Encoding.Unicode }))
                        {
                            serializer.Serialize(xw, info);
                        }
                        // The two zero bytes form one UTF-16 null character ending the text.
                        ms.WriteByte(0);
                        ms.WriteByte(0);
                        data.SetData("com.ellanix.vegas.Plugins", ms);

                        DragDrop.AddQueryContinueDragHandler(this, QueryContinueDragHandler);
                        // DoDragDrop blocks until the drop ends, so the handler is removed and the
                        // stream disposed only after the drop target has read the data.
                        _ = DragDrop.DoDragDrop(this, data, DragDropEffects.Copy);
                        DragDrop.RemoveQueryContinueDragHandler(this, QueryContinueDragHandler);
                    }
                }
            }
        }

        /// <summary>
        /// Saves the drag origin for Preset_MouseMove and picks the preset under the pointer;
        /// selection is cleared first so a press on anything else leaves none.
        /// </summary>
        protected void Preset_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                m_dragStartPoint = e.GetPosition(null);
                selectedPresetItem = null;

                var stackPanel = sender as StackPanel;
                if (stackPanel == null)
                    return;

                var presetNameTextBlock = this.FindVisualChild<TextBlock>(stackPanel);
                if (presetNameTextBlock == null)
                    return;

                string presetName = presetNameTextBlock.Text;

                selectedPresetItem = itemSource.FirstOrDefault(
                    preset => preset.PresetName == presetName);

                if (selectedPresetItem != null && _listViewPresets != null)
                {
                    _listViewPresets.SelectedItem = selectedPresetItem;

                    if (_listViewPresets.SelectedItem != null)
                        _listViewPresets.ScrollIntoView(_listViewPresets.SelectedItem);
                }
            }
            catch (Exception)
            {
                selectedPresetItem = null;
            }
        }

        /// <summary>
        /// Mouse-button overload: besides marking the button, it loads that plugin's presets into
        /// the current preset list.
        /// </summary>
        protected override void ToggleButton_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is PluginButton pluginButton)
            {
                UpdatePluginVisualSelection(pluginButton, _listViewPresets, _listViewPlugins);
                PluginButton_Click(m_Info, pluginButton, VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGINPOOLVIDEOCOMPOSITE, _listViewPresets, _listViewPlugins, null, false);
            }
        }

        protected override void ThumbnailGenerator(PresetItem presetItem)
        {
            ThumbnailGenerator(presetItem, VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGINPOOLVIDEOCOMPOSITE, "");
        }

        /// <summary>
        /// Routed Click overload used by generated and favorite buttons; it marks the selection but
        /// does not load presets.
        /// </summary>
        private void ToggleButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is PluginButton plugin)
            {
                UpdatePluginVisualSelection(plugin, _listViewPresets, _listViewPlugins);
            }
        }

        /// <summary>
        /// Clearing every list comes before checking this button; the reverse order would uncheck
        /// it again.
        /// </summary>
        private void UpdatePluginVisualSelection(object sender, ListView presetListView, ListView pluginListView)
        {
            if (!(sender is PluginButton pluginButton))
                return;

            pluginListView.SelectedItem = pluginButton;
            ClearAllPluginSelections();

            pluginButton.IsChecked = true;

            // Keep focus on pluginButton to show selected style
            pluginButton.Focus();
        }

        /// <summary>
        /// Turns the vertical wheel into horizontal scrolling: a delta of +120 moves the offset 120
        /// to the left.
        /// </summary>
        private void ScrollViewer_PreviewMouseWheel_1(object sender, MouseWheelEventArgs e)
        {
            (sender as ScrollViewer)?.ScrollToHorizontalOffset((sender as ScrollViewer).HorizontalOffset - e.Delta);
        }
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {

        }

        /// <summary>
        /// Errors from any list are swallowed, so clearing is best effort.
        /// </summary>
        protected override void ClearAllPluginSelections()
        {
            try
            {
                // Every tab's list is in this array, so no button is left checked on any tab.
                var collections = new[] { listPluginButtonsAll, listPluginButtonsCreative, listPluginButtonsUtility, listPluginButtonsThirdParty, listPluginButtonsFavorites };
                foreach (var collection in collections)
                {
                    foreach (var tb in collection)
                    {
                        tb.IsChecked = false;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shows third-party buttons whose Group equals the menu item's header text;
        /// Group_Unchecked collapses the same set.
        /// </summary>
        private void Group_Checked(object sender, RoutedEventArgs e)
        {
            string groupName = (sender as MenuItem)?.Header?.ToString();
            if (groupName == null)
                return;

            foreach (PluginButton plugin in listPluginButtonsThirdParty)
            {
                if (plugin.Group == groupName)
                {
                    plugin.Visibility = Visibility.Visible;
                }
            }
        }

        private void Group_Unchecked(object sender, RoutedEventArgs e)
        {
            string groupName = (sender as MenuItem)?.Header?.ToString();
            if (groupName == null)
                return;

            foreach (PluginButton plugin in listPluginButtonsThirdParty)
            {
                if (plugin.Group == groupName)
                {
                    plugin.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void TabControl_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {

        }
    }
}
