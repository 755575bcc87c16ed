/*
 * Builds the video effects browser for the host editor. It shows category tabs of plugin buttons,
 * a search box, favorites, a filter-package tab and the selected plugin's presets. The presets can
 * be added to tracks or dragged out as XML. OnLoaded fills every collection and binds it to its
 * ListView. Selecting a tab points the shared _listViewPlugins and _listViewPresets fields at that
 * tab's lists, and most handlers act through them. Search is debounced and filters only the All
 * tab's view, using a cached text built per plugin. Favorites hold copies of buttons, so star
 * state is synced by UniqueID and each change is saved. Add paths temporarily swap the shared
 * selectedPresetItem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Shapes;
using CalsaVel.Vegas;
using System.ComponentModel;
using System.Windows.Documents;
using System.IO;
using CalsaVel.Vegas.TransitionWPF;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml;
using System.Xml.Serialization;
using System.Windows.Ink;
using System.Diagnostics.Eventing.Reader;
using System.Windows;
using System.Diagnostics;
using System.Windows.Threading;

using VideoFXWPFDialog;

namespace VideoFXWPFDialog
{
    /// <summary>
    /// Interaction logic for VideoFXWPF.xaml
    /// </summary>
    public partial class VideoFXWPF : PlugInWindowBase
    {
        // Backing collections for every tab.
        public ObservableCollection<PluginButton> listPluginButtonsAll = new ObservableCollection<PluginButton>();
        /// <summary>
        /// Filled by Fill_AllPlugIns together with the All list rather than from a fixed id list.
        /// Its tab is hidden when it is empty or when Appgrade reports the VMSHD edition, and
        /// SetGroupVisibility toggles its buttons by Group.
        /// </summary>
        public ObservableCollection<PluginButton> listPluginButtonsThirdParty = new ObservableCollection<PluginButton>();
        public ObservableCollection<PluginButton> listPluginButtonsAi = new ObservableCollection<PluginButton>();
        public ObservableCollection<PluginButton> listPluginButtonsCreative = new ObservableCollection<PluginButton>();
        public ObservableCollection<PluginButton> listPluginButtonsColor = new ObservableCollection<PluginButton>();
        public ObservableCollection<PluginButton> listPluginButtonsUtility = new ObservableCollection<PluginButton>();
        public ObservableCollection<PluginButton> listPluginButtonsBlur = new ObservableCollection<PluginButton>();
        public ObservableCollection<PluginButton> listPluginButtonsLight = new ObservableCollection<PluginButton>();
        public ObservableCollection<PluginButton> listPluginButtons360 = new ObservableCollection<PluginButton>();
        /// <summary>
        /// Holds copies of plugin buttons, not the category instances, so star state must be pushed
        /// to the other lists by UniqueID. LoadAllPlugins replaces this instance, so binding or
        /// subscribing to it has to happen after that call.
        /// </summary>
        public ObservableCollection<PluginButton> listPluginButtonsFavorites = new ObservableCollection<PluginButton>();
        /// <summary>
        /// Cleared and refilled in place by LoadFilterPackages, so the same instance stays bound to
        /// the packages tab.
        /// </summary>
        public ObservableCollection<PluginButton> listFxPackageButtons = new ObservableCollection<PluginButton>();
        /// <summary>
        /// Group names filled with the third-party list and bound to m_List1 only when non-empty. A
        /// name must equal a button's Group exactly for SetGroupVisibility to match it.
        /// </summary>
        public ObservableCollection<String> listThirdPartyGroups = new ObservableCollection<String>();

        // Per-plugin searchable text cache (display name + keywords + preset names)
        // used by PluginFilter. Built lazily.
        private readonly Dictionary<string, string> _pluginSearchCache =
            new Dictionary<string, string>();

        /// <summary>
        /// Static, so it is shared by every window instance. It is keyed by plugin UniqueID and
        /// passed to Fill_AllPlugIns and every Create_PluginList call. GetPluginSearchableText
        /// reads element 1 of a value as the keyword field when the array has more than one entry.
        /// </summary>
        private static readonly Dictionary<string, string[]> allPluginsDictionary =
            new Dictionary<string, string[]>();

        /// <summary>
        /// Restarted on every search-box change; its Tick handler stops it and runs PerformSearch.
        /// </summary>
        DispatcherTimer _searchDebounceTimer;

        /// <summary>
        ///  Initializes a new instance of the <see cref="VideoFXWPF"/> class
        /// </summary>
        public VideoFXWPF()
        {
            // Builds the XAML tree and sets a 120 by 72 thumbnail size, without the host
            // connection, localized headers or search timer that the other constructor sets up.
            InitializeComponent();

            ThumbnailWidth = 120;
            ThumbnailHeight = 72;
        }

        /// <summary>
        ///  Initializes a new instance of the <see cref="VideoFXWPF"/> class
        /// </summary>
        /// <param name="vegas">Scripting Vegas object in root</param>
        /// <param name="view">Control where PlugIn is hosted</param>
        public VideoFXWPF(Vegas vegas, DockableControl view)
            : base(vegas, view, VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGINPOOLFX)
        {
            // The base receives the video FX pool context. InitializeComponent must come first
            // because SetupLocalizedStrings writes to named XAML elements such as the tab headers.
            InitializeComponent();

            SetupBitmap();
            SetupLocalizedStrings();
            // The timer has to exist before the first TextChanged, since SearchBox_TextChanged
            // calls Stop and Start on it without a null check.
            InitializeSearchDebouncer();
        }

        /* Select the plugin on the current viewed tab and keep that tab's preset
           list in sync. */
        protected override void SelectPluginAndUpdatePresets(PluginButton plugin, bool forceUpdate = false)
        {
            // A null plugin leaves both the selection and the preset panel untouched.
            if (plugin == null) return;

            // The ListView selection is set before PluginButton_Click fills _listViewPresets and
            // m_Info. forceUpdate is passed through so callers such as the package refresh can
            // make the presets reload.
            _listViewPlugins.SelectedItem = plugin;
            PluginButton_Click(m_Info, plugin, VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGINPOOLFX, _listViewPresets, _listViewPlugins, null, forceUpdate);
        }

        /* Ensure the first plugin on the now-viewed tab gets selected and its presets
           loaded. WPF does not generate a SelectionChanged for the implicitly-selected
           first item, so without this a tab would keep showing the previous tab's presets
           until the user clicks a plugin. */
        private void InitializeFirstPluginSelectionForTab(ListView listViewPlugins)
        {
            if (listViewPlugins == null) return;

            // Queued at Loaded priority so it runs after pending layout work. On the OnLoaded path
            // it runs after the Load calls have filled the collections, even though the tab's
            // Selected event fired before them.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // An empty tab, or a first item that is not a PluginButton, selects nothing and
                // leaves the preset list as it was.
                if (listViewPlugins.Items.Count > 0 &&
                    listViewPlugins.Items[0] is PluginButton pluginButton)
                {
                    SelectPluginAndUpdatePresets(pluginButton, false);
                }
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Runs on a TabItem's Selected event and retargets the shared _listViewPlugins and
        /// _listViewPresets fields, which most handlers below act on, to the new tab's lists.
        /// </summary>
        private void OnTabSelected(object sender, RoutedEventArgs e)
        {
            TabItem tabItem = sender as TabItem;
            // Requires each tab's Content to be a Grid whose child 0 is the plugin ListView and
            // child 2 is the preset ListView. Any other layout throws an InvalidCastException or
            // an ArgumentOutOfRangeException here.
            Grid grid = (Grid)tabItem.Content;
            _listViewPlugins = (ListView)grid.Children[0];
            _listViewPresets = (ListView)grid.Children[2];

            // Unchecks buttons in every list first so a button highlighted on the previous tab
            // does not stay checked beside the new selection.
            ClearAllPluginSelections();
            InitializeFirstPluginSelectionForTab(_listViewPlugins);
        }

        /// <summary>
        /// Prefixes the id with the dialog's key namespace; for example, LRZ("Blur") looks up
        /// "VideoFXWPF.Blur" through Vegas.LRZ.
        /// </summary>
        private string LRZ(string id)
        {
            return Vegas.LRZ($"VideoFXWPF.{id}");
        }

        /* The VideoFXWPF.xaml tab headers are raw vegas-lrz tokens; resolve them
           once window resources are available. */
        private void SetupLocalizedStrings()
        {
            // Category tab headers all share the "VideoFXWPF." key namespace.
            m_item_Ai.Header = LRZ("AIML");
            m_item0.Header = LRZ("Creative");
            m_item1.Header = LRZ("Color");
            m_item2.Header = LRZ("Utility");
            m_item3.Header = LRZ("Blur");
            m_item4.Header = LRZ("Light");
            m_item5.Header = LRZ("360");

            // These labels reuse keys from the TransitionWPF namespace, so they call Vegas.LRZ
            // directly instead of the prefixing helper.
            m_3rdPartyTabName.Content = Vegas.LRZ("TransitionWPF.ThirdParty");
            m_SearchDefault.Content = Vegas.LRZ("TransitionWPF.ShowAll");
            m_fxPackageTabName.Content = LRZ("FilterPackages");
            m_FavoriteTab.Content = Vegas.LRZ("TransitionWPF.Favorites");
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Trigger the event manually for the initial tab
            m_TabAll.IsSelected = false;  // Deselect first
            m_TabAll.IsSelected = true;   // Select to trigger Selected event
            // LoadAllPlugins must run before the category loaders and the favorites steps. It
            // hands allPluginsDictionary to Fill_AllPlugIns before the category loaders receive
            // it, and it creates the favorites collection used below.
            LoadAllPlugins();
            LoadAiPlugins();
            LoadCreativePlugins();
            LoadColorPlugins();
            LoadUtilityPlugins();
            LoadBlurPlugins();
            LoadLightPlugins();
            Load360Plugins();
            // Reads the cached VideoFXPackages node; only the refresh button forces a fresh load.
            // The favorites subscription that follows has to come after LoadAllPlugins, because an
            // earlier subscription would attach the save handler to the collection that call
            // discards.
            LoadFilterPackages( /*useCache:*/ true );

            // Star the already-favorited plugins in their respective category tabs.
            ApplyFavoritesAcrossTabs();

            // Track Change to Save Favorites to persistent Setting
            listPluginButtonsFavorites.CollectionChanged += OnCollectionChanged;

            // Registered through TextCompositionManager so the search box's text-composition
            // events (preview input, start and update, as produced by IME input) reach these
            // handlers.
            TextCompositionManager.AddPreviewTextInputHandler(m_Search_TextBox, OnPreviewTextInput);
            TextCompositionManager.AddTextInputStartHandler(m_Search_TextBox, OnPreviewTextInputStart);
            TextCompositionManager.AddTextInputUpdateHandler(m_Search_TextBox, OnPreviewTextInputUpdate);

            // The first tab is already selected when the window loads, so give it its
            // initial plugin selection and preset preview.
            InitializeFirstPluginSelectionForTab(m_All_category);
        }

        // Coalesces rapid search-box keystrokes into a single filter/sort pass.
        private void InitializeSearchDebouncer()
        {
            // With a 150 ms interval, typing "blur" at 50 ms per key restarts the timer four
            // times, and a single search runs 150 ms after the "r".
            _searchDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            _searchDebounceTimer.Tick += (s, e) =>
            {
                // Stopping inside Tick makes the timer fire once; without it PerformSearch would
                // repeat every 150 ms while the box sits idle.
                _searchDebounceTimer.Stop();
                PerformSearch();
            };
        }

        /* Returns search fields append 'Pipe' between fields for plugin search
         * 1 - Display Name
         * 2 - Keywords
         * 3 - Presets - 'QuickPresetCount' & 'QuickPresetName'
         */
        private string GetPluginSearchableText(PluginButton plugin)
        {
            // Entries are computed once per UniqueID; later changes to a plugin's presets show up
            // only if its entry is removed from _pluginSearchCache.
            string cached;
            if (_pluginSearchCache.TryGetValue(plugin.UniqueID, out cached))
                return cached;

            // Content "Glow", keywords "soft bloom" and presets "Default" and "Warm" give
            // "Glow|soft bloom|Default|Warm|". The same plugin with no dictionary entry gives
            // "Glow||Default|Warm|".
            StringBuilder sb = new StringBuilder();
            sb.Append(plugin.Content?.ToString() ?? string.Empty);
            sb.Append("|");

            string[] typeInfo;
            if (allPluginsDictionary.TryGetValue(plugin.UniqueID, out typeInfo) && typeInfo.Length > 1)
                sb.Append(typeInfo[1]);

            sb.Append("|");
            // Reading the host node and its presets can throw. The catch keeps what was already
            // appended, so a failure still yields the name and keywords, and that partial text is
            // cached as well.
            try
            {
                PlugInNode node = plugin.GetNode();
                if (node != null)
                {
                    int presetCount = node.QuickPresetCount;
                    for (int i = 0; i < presetCount; i++)
                    {
                        sb.Append(node.QuickPresetName(i));
                        sb.Append("|");
                    }
                }
            }
            catch { }

            string result = sb.ToString();
            _pluginSearchCache[plugin.UniqueID] = result;
            return result;
        }

        // Filter delegate of the All tab's collection view; reads the search box.
        private bool PluginFilter(object item)
        {
            // Whitespace-only text counts as no search, matching
            // UpdateSearchClearButtonVisibility, so every item passes.
            string searchText = m_Search_TextBox.Text;
            if (string.IsNullOrWhiteSpace(searchText))
                return true;

            PluginButton plugin = item as PluginButton;
            if (plugin == null)
                return false;

            string searchableText = GetPluginSearchableText(plugin);
            // A case-insensitive substring test over the joined text: "WARM" matches "Glow|soft
            // bloom|Default|Warm|" through the preset name, even though the plugin name does not
            // contain it.
            return searchableText.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Whenever the displayed plugin list becomes empty (user typed a search
        // term that matches nothing), clear the presets panel and the info
        // label instead of leaving the previously-selected preset showing.
        private void OnPluginsCollectionChanged(object sender, EventArgs e)
        {
            // Checks the current tab's list in _listViewPlugins, which is not necessarily the All
            // list whose view raised the event. Any remaining item leaves the presets alone.
            if (_listViewPlugins.Items.Count > 0)
                return;

            ClearPresetsViewAndInfoText(m_Info);
        }

        private void LoadAllPlugins()
        {
            // The collections are passed by ref, and the All, third-party and group lists plus the
            // shared dictionary are filled from the host's VideoFX node in one call.
            PlugInNode videoFXPlugIns = myVegas.VideoFX;
            Fill_AllPlugIns(new RoutedEventHandler(ToggleButton_Click), allPluginsDictionary, ref listPluginButtonsAll, ref listPluginButtonsThirdParty, ref listThirdPartyGroups, videoFXPlugIns);
            m_All_category.ItemsSource = listPluginButtonsAll;

            /* "Add a SortDescription to sort by a specific property. If no sort
               is specified explicitly, the items will be displayed in the data
               source's enumeration order." (ItemCollection.SortDescriptions) */
            m_All_category.Items.SortDescriptions.Add(new SortDescription("Content", ListSortDirection.Ascending));

            // The default view is the view the ListView displays, so this Filter applies only to
            // the All tab. Category tabs have no filter and ignore the search box.
            CollectionView viewAll = (CollectionView)CollectionViewSource.GetDefaultView(m_All_category.ItemsSource);
            viewAll.Filter = PluginFilter;
            // CurrentChanged fires when the view's current item changes, which includes a refresh
            // that filters out every entry. That is the case the empty-list check handles.
            viewAll.CurrentChanged += (sender, args) => OnPluginsCollectionChanged(sender, args);

            m_3rdParty_category.ItemsSource = listPluginButtonsThirdParty;
            m_3rdParty_category.Items.SortDescriptions.Add(new SortDescription("Content", ListSortDirection.Ascending));

            // Hide 3rd party tab if VMSHD edition or no plugs
            if (Appgrade.IsVMSHD() || listPluginButtonsThirdParty.Count == 0)
            {
                // Hidden rather than Collapsed, so the tab header keeps its layout slot while
                // invisible.
                m_3rdPartyTab.Visibility = Visibility.Hidden;
            }

            /* The Favorites tab is built from the already-loaded plugin collections
               rather than a fresh plug-in-enumeration pass. */
            listPluginButtonsFavorites = LoadFavorites(listPluginButtonsAll);
            // LoadFavorites builds a new collection from the All buttons and replaces the field,
            // so this ItemsSource assignment must follow it to bind the live instance.
            m_Favorites_category.ItemsSource = listPluginButtonsFavorites;
            m_Favorites_category.Items.SortDescriptions.Add(new SortDescription("Content", ListSortDirection.Ascending));

            // With no third-party groups, m_List1 keeps whatever source it had.
            if (listThirdPartyGroups.Count > 0)
            {
                m_List1.ItemsSource = listThirdPartyGroups;
            }
        }

        /* All LoadXPlugins() calls follow the same shape:
         *   1) build the button list for every plugin id in the category
         *      (Create_PluginList)
         *   2) bind the resulting collection onto the matching ListView.
         */
        private void LoadAiPlugins()
        {
            // Each entry is a braced plugin UniqueID, either an Svfx reverse-domain id or a GUID.
            // An id may sit in several categories, as Colorization and StyleTransfer do here and
            // in the Creative list; favorite state stays in step across those copies through
            // SyncFavoriteStatus.
            List<String> types = new List<string>() {
                "{Svfx:com.ellanix:Colorization}",
                "{Svfx:com.ellanix:AiDehaze}",
                "{Svfx:com.ellanix:AiSharpen}",
                "{Svfx:com.ellanix:AiSmooth}",
                "{Svfx:com.ellanix:autoframe}",
                "{Svfx:com.ellanix:StyleTransfer}",
                "{Svfx:com.ellanix:Upscale}",
                "{Svfx:com.ellanix:samasking}",
                "{Svfx:com.ellanix:zdepth}",
            };
            // The list is passed by ref, so Create_PluginList may fill or replace it. Binding
            // ItemsSource only after the call makes the ListView see the final instance.
            Create_PluginList(new RoutedEventHandler(ToggleButton_Click), allPluginsDictionary, types, "Vegas//Ai", "PluginsAiButton", ref listPluginButtonsAi);
            m_Ai_category.ItemsSource = listPluginButtonsAi;
            // Sorting on the Content property orders the tab alphabetically by display text,
            // independent of the order of the id list above.
            m_Ai_category.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Content", System.ComponentModel.ListSortDirection.Ascending));
        }

        private void LoadCreativePlugins()
        {
            // Svfx ids and bare GUID ids are mixed here; both go to Create_PluginList unchanged.
            List<String> types = new List<string>() {
                "{Svfx:com.ellanix:addnoise}",
                "{Svfx:com.ellanix:autolooks}",
                "{Svfx:com.ellanix:blackbarfill}",
                "{Svfx:com.ellanix:border}",
                "{Svfx:com.ellanix:bumpmapfilter}",
                "{Svfx:com.ellanix:Colorization}",
                "{Svfx:com.ellanix:convolutionkernel}",
                "{Svfx:com.ellanix:cookiecutter}",
                "{Svfx:com.ellanix:crop}",
                "{F4205AB4-E8C1-468F-9AD2-4FEB8DF04538}",
                "{D9A65BA3-0D06-11D2-9AAC-00A0C99B12C5}",
                "{B78CBE2C-9292-4C7C-9682-5D8A71CC984B}",
                "{Svfx:com.ellanix:layerdimensionality}",
                "{Svfx:com.ellanix:median}",
                "{Svfx:com.ellanix:MeshWarp}",
                "{Svfx:com.ellanix:minandmax}",
                "{Svfx:com.ellanix:mirror}",
                "{Svfx:com.ellanix:newsprint}",
                "{Svfx:com.ellanix:pictureinpicture}",
                "{C8E20570-4059-4EDF-9CAE-EEF966DF3B19}",
                "{Svfx:com.ellanix:pixelate}",
                "{Svfx:com.ellanix:radialpixelate}",
                "{Svfx:com.ellanix:TimeWarp}",
                "{Svfx:com.ellanix:spherize}",
                "{Svfx:com.ellanix:StyleTransfer}",
                "{B3A8C4CF-E5AD-4B2F-A603-2F0FCB3B546E}",
                "{C3062BE8-E69D-11D1-9AA9-00A0C99B12C5}",
                "{B892D510-9487-4022-B261-738123B55E47}",
                "{Svfx:com.ellanix:vignette}",
                "{EC1A2314-0C38-11D2-9AAC-00A0C99B12C5}",
            };
            Create_PluginList(new RoutedEventHandler(ToggleButton_Click), allPluginsDictionary, types, "Vegas//Creative", "PluginsCreativeButton", ref listPluginButtonsCreative);
            m_Creative_category.ItemsSource = listPluginButtonsCreative;
            m_Creative_category.Items.SortDescriptions.Add(new SortDescription("Content", ListSortDirection.Ascending));
        }

        private void LoadColorPlugins()
        {
            // Order in this list does not affect display, since the bound view is sorted by
            // Content.
            List<String> types = new List<string>() {
                "{Svfx:com.ellanix:blackandwhite}",
                "{Svfx:com.ellanix:brightnessandcontrast}",
                "{Svfx:com.ellanix:channelblend}",
                "{Svfx:com.ellanix:colorbalance}",
                "{Svfx:com.ellanix:colorcorrector}",
                "{Svfx:com.ellanix:colorcorrectorsecondary}",
                "{Svfx:com.ellanix:colorcurves}",
                "{Svfx:com.ellanix:colormatch}",
                "{300F2F5F-D7C7-48BE-B796-90FC740B654E}",
                "{Svfx:com.ellanix:hsladjust}",
                "{Svfx:com.ellanix:invert}",
                "{Svfx:com.ellanix:labadjust}",
                "{Svfx:com.ellanix:lutfilter}",
                "{Svfx:com.ellanix:saturationadjust}",
                "{Svfx:com.ellanix:sepia}",
                "{0065ED0E-1232-42BF-A455-133867EE9A4A}",
                "{Svfx:com.ellanix:whitebalance}",
            };
            Create_PluginList(new RoutedEventHandler(ToggleButton_Click), allPluginsDictionary, types, "Vegas//Color", "PluginsColorButton", ref listPluginButtonsColor);
            m_Color_category.ItemsSource = listPluginButtonsColor;
            m_Color_category.Items.SortDescriptions.Add(new SortDescription("Content", ListSortDirection.Ascending));
        }

        private void LoadUtilityPlugins()
        {
            // Ids from more than one Svfx namespace share this tab; only the id string decides
            // membership.
            List<String> types = new List<string>() {
                "{Svfx:com.ellanix:bzmasking}",
                "{Svfx:com.ellanix:blackrestore}",
                "{Svfx:com.ellanix:broadcastcolors}",
                "{Svfx:com.ellanix:chromakeyer}",
                "{Svfx:com.ellanix:DenoisingNLM}",
                "{Svfx:com.ellanix:FlickerReducer}",
                "{Svfx:com.ellanix:LensCorrection}",
                "{Svfx:com.ellanix:levels}",
                "{Svfx:com.ellanix:maskgenerator}",
                "{Svfx:com.ellanix:MotionTracker}",
                "{Svfx:com.jalveza:smart_upscale}",
                "{Svfx:com.jalveza:smart_zoom}",
                "{Svfx:com.ellanix:Filters.Stereoscopic3DAdjust}",
                "{Svfx:com.ellanix:timecode}",
                "{Svfx:com.ellanix:Stabilize}",
            };
            Create_PluginList(new RoutedEventHandler(ToggleButton_Click), allPluginsDictionary, types, "Vegas//Utility", "PluginsUtilityButton", ref listPluginButtonsUtility);
            m_Utility_category.ItemsSource = listPluginButtonsUtility;
            m_Utility_category.Items.SortDescriptions.Add(new SortDescription("Content", ListSortDirection.Ascending));
        }

        private void LoadBlurPlugins()
        {
            List<String> types = new List<string>() {
                "{Svfx:com.ellanix:chromablur}",
                "{Svfx:com.ellanix:defocusvelvetmatter}",
                "{Svfx:com.ellanix:gaussianblur}",
                "{Svfx:com.ellanix:linearblur}",
                "{Svfx:com.ellanix:quickblur}",
                "{Svfx:com.ellanix:radialblur}",
                "{Svfx:com.ellanix:sharpen}",
                "{Svfx:com.ellanix:unsharpmask}",
                "{Svfx:com.ellanix:MotionBlur}",
            };
            Create_PluginList(new RoutedEventHandler(ToggleButton_Click), allPluginsDictionary, types, "Vegas//Blur", "PluginsBlurButton", ref listPluginButtonsBlur);
            m_Blur_category.ItemsSource = listPluginButtonsBlur;
            m_Blur_category.Items.SortDescriptions.Add(new SortDescription("Content", ListSortDirection.Ascending));
        }

        private void LoadLightPlugins()
        {
            List<String> types = new List<string>() {
                "{Svfx:com.ellanix:filllightvelvetmatter}",
                "{56122D6B-4FD1-481A-8700-3F79603E2D1C}",
                "{Svfx:com.ellanix:glow}",
                "{Svfx:com.ellanix:lensflare}",
                "{1EF9E213-8361-48F6-9911-7221ED1DBC4A}",
                "{929DBBC0-641E-4887-BB4E-1A0CC2697101}",
                "{Svfx:com.ellanix:starburstvelvetmatter}",
            };
            Create_PluginList(new RoutedEventHandler(ToggleButton_Click), allPluginsDictionary, types, "Vegas//Light", "PluginsLightButton", ref listPluginButtonsLight);
            m_Light_category.ItemsSource = listPluginButtonsLight;
            m_Light_category.Items.SortDescriptions.Add(new SortDescription("Content", ListSortDirection.Ascending));
        }

        private void Load360Plugins()
        {
            // Same pattern as the other loaders with a short list; ids the host does not provide
            // are handled inside Create_PluginList.
            List<String> types = new List<string>() {
                "{Svfx:com.belrinor.ofx.vr.stabilization}",
                "{Svfx:com.ellanix:stereographicProjectionOCL}",
                "{Svfx:com.belrinor.ofx.vr.dual.stich}",
                "{Svfx:com.magixsoftware:panorotation}",
            };
            Create_PluginList(new RoutedEventHandler(ToggleButton_Click), allPluginsDictionary, types, "Vegas//360", "Plugins360Button", ref listPluginButtons360);
            m_360_category.ItemsSource = listPluginButtons360;
            m_360_category.Items.SortDescriptions.Add(new SortDescription("Content", ListSortDirection.Ascending));
        }

        private void ShowHidePresets(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so the explicit == true sends both unchecked and
            // indeterminate states to the branch that shows the presets.
            if (sender is ToggleButton toggleButton && toggleButton.IsChecked == true)
            {
                // Spanning three columns lets the plugin list take the space of the splitter and
                // preset columns hidden on the next lines.
                Grid.SetColumnSpan(m_All_category, 3);
                m_All_Splitter.Visibility = Visibility.Hidden;
                m_All_presetitems.Visibility = Visibility.Hidden;
                // If the resource key is missing, the as-cast yields null and the ListView falls
                // back to its default style.
                m_All_category.Style = this.Resources["ListViewListExpandedStyle"] as Style;
            }
            else
            {
                // Restores the split layout; this toggle only ever changes the All tab's controls.
                Grid.SetColumnSpan(m_All_category, 1);
                m_All_Splitter.Visibility = Visibility.Visible;
                m_All_presetitems.Visibility = Visibility.Visible;
                m_All_category.Style = this.Resources["ListViewListStyle"] as Style;
            }
        }

        protected override void PluginFavorites_MouseDown(object sender, RoutedEventArgs e)
        {
            // The sender is the star toggle inside a plugin button's template; any other sender is
            // ignored.
            ToggleButton favButton = sender as ToggleButton;
            if (favButton != null)
            {
                Grid parentGrid = favButton.Parent as Grid;
                if (parentGrid != null)
                {
                    // Requires the star button to sit directly in a Grid of the PluginButton's
                    // control template, so TemplatedParent is the plugin button it belongs to.
                    PluginButton pluginButton = parentGrid.TemplatedParent as PluginButton;
                    // Membership is decided by UniqueID because the favorites list holds copies,
                    // not the same objects as the tab lists.
                    PluginButton matchingPluginButton =
                        listPluginButtonsFavorites.FirstOrDefault(
                            item => item.UniqueID.Equals(pluginButton.UniqueID));
                    if (matchingPluginButton == null)
                    {
                        // The copy gets its own Click handler and star. Adding it raises
                        // CollectionChanged, which saves the favorites, and SyncFavoriteStatus
                        // then stars the originals in every tab.
                        PluginButton pluginButtonCopy = new PluginButton(pluginButton);
                        pluginButtonCopy.Click += new RoutedEventHandler(ToggleButton_Click);
                        pluginButtonCopy.IsFavorited = true;
                        listPluginButtonsFavorites.Add(pluginButtonCopy);
                        SyncFavoriteStatus(pluginButton.UniqueID, true);
                    }
                    else
                    {
                        // Removing the copy found by id also saves through CollectionChanged, and
                        // the originals are unstarred.
                        listPluginButtonsFavorites.Remove(matchingPluginButton);
                        SyncFavoriteStatus(pluginButton.UniqueID, false);
                        if (listPluginButtonsFavorites.Count == 0)
                        {
                            // With no favorites left, the favorites preset panel is emptied so it
                            // does not keep showing presets of a plugin that is no longer listed.
                            m_Favorites_presetitems.ItemsSource = null;
                        }
                    }
                }
            }
        }

        /* Star plugin buttons that are already in the favorites collection.
           Those buttons are copies (new PluginButton(pluginButton)), so we must
           propagate "IsFavorited" to the matching category entries as well. */
        private void ApplyFavoritesAcrossTabs()
        {
            foreach (PluginButton favPlugin in listPluginButtonsFavorites)
            {
                SyncFavoriteStatus(favPlugin.UniqueID, true);
            }
        }

        /* Propagate favorite status for a plugin across every tab that may
           contain a PluginButton with that UniqueID (category tabs + All).
           The mutation is marshaled onto the dispatcher. */
        private void SyncFavoriteStatus(string uniqueID, bool isFavorited)
        {
            try
            {
                // BeginInvoke queues the loop, so the stars change after the current handler
                // returns. The surrounding try covers only the queuing, not exceptions raised
                // later inside the loop.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The favorites list itself and the package list are not part of this sweep.
                    var tabLists = new[]
                    {
                        listPluginButtonsAll, listPluginButtonsAi, listPluginButtonsCreative,
                        listPluginButtonsColor, listPluginButtonsUtility, listPluginButtonsBlur,
                        listPluginButtonsLight, listPluginButtons360, listPluginButtonsThirdParty
                    };
                    foreach (ObservableCollection<PluginButton> list in tabLists)
                    {
                        SyncList(list, uniqueID, isFavorited);
                    }
                }));
            }
            catch (Exception)
            {
                // Ignore dispatcher failures.
            }
        }

        /// <summary>
        /// Fires for every add, remove or reset of the favorites collection, so each star toggle
        /// writes the full set through SaveFavorites.
        /// </summary>
        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Save the updated collection to settings
            SaveFavorites(listPluginButtonsFavorites);
        }

        private void OnOpenPackageFolderClicked(object sender, RoutedEventArgs e)
        {
            // A missing preference and a host error both fall through to the default folder below.
            string packagesPath;
            try
            {
                packagesPath = myVegas.GetPreference(TPreferenceStringType.VegasFXPackagePath);
            }
            catch
            {
                packagesPath = null;
            }

            if (string.IsNullOrWhiteSpace(packagesPath))
            {
                string documentsPath =
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                // Personal resolves to the user's Documents folder, giving a path such as
                // Documents\OFX Presets\fxpackages.
                packagesPath = System.IO.Path.Combine(documentsPath, "OFX Presets", "fxpackages");
            }

            // CreateDirectory does nothing when the folder exists, so the shell is handed an
            // existing folder either way.
            Directory.CreateDirectory(packagesPath);
            // With UseShellExecute, the folder path is opened by the shell's default handler
            // instead of being run as a program.
            Process.Start(new ProcessStartInfo
            {
                FileName = packagesPath,
                UseShellExecute = true,
                Verb = "open"
            });
        }

        /* Filter Packages */
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged from the ListViews inside the tabs bubbles up to this handler; the
            // TabControl source check ignores those list selections.
            TabControl tabControl = e.Source as TabControl;
            if (tabControl != null)
            {
                TabItem selectedTab = tabControl.SelectedItem as TabItem;
                // Matched by element name, so renaming the tab in XAML stops this reload.
                if (selectedTab != null && selectedTab.Name == "m_fxPackageTab")
                {
                    // Re-enumerate FX package nodes whenever the tab is shown.
                    LoadFilterPackages( /*useCache:*/ true );
                }
            }
        }

        private void OnRefreshFilterPackagesClicked(object sender, RoutedEventArgs e)
        {
            // The id is captured before reloading because LoadFilterPackages clears the list and
            // builds new buttons, so the old object cannot be looked up afterwards.
            PluginButton previousSelection = _listViewPlugins?.SelectedItem as PluginButton;
            string selectedPluginUniqueID = previousSelection?.UniqueID;

            // false forces a fresh LoadPlugInByType enumeration instead of reading the cached
            // VideoFXPackages node.
            LoadFilterPackages(false);

            // If we had a selection, try to restore it
            if (!string.IsNullOrEmpty(selectedPluginUniqueID) && _listViewPlugins != null)
            {
                // Deferred to Loaded priority so the ListView has generated items for the new
                // buttons before one is selected. Nothing is restored when there was no previous
                // selection.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Package ids are "Package" plus their sorted position, so the match is by
                    // position. If a new package sorts ahead of the old selection, the same id now
                    // names the new package.
                    var matching = listFxPackageButtons
                        .FirstOrDefault(pluginButton => pluginButton.UniqueID == selectedPluginUniqueID);
                    if (matching != null)
                    {
                        SelectPluginAndUpdatePresets(matching, true);
                        return;
                    }

                    // When the previous id no longer exists, the first item of the current list is
                    // selected instead.
                    InitializeFirstPluginSelectionForTab(_listViewPlugins);
                }), DispatcherPriority.Loaded);
            }
        }

        private void LoadFilterPackages(bool useCache = true)
        {
            // Cleared in place, so the bound ListView updates without being rebound.
            listFxPackageButtons.Clear();

            // true uses the node the host already holds; false asks the host to load the package
            // type again.
            PlugInNode filterPackages = useCache
                ? myVegas.VideoFXPackages
                : myVegas.LoadPlugInByType(PlugInType.VideoFXPackage);
            // Sorted by Name so the Package index stays the same as long as the set of packages
            // does not change.
            var sortedPackages =
                filterPackages.OrderBy(node => node.Name).ToList();
            for (int i = 0; i < sortedPackages.Count; i++)
            {
                PlugInNode node = sortedPackages[i];
                // Nodes reporting IsFixedSize are skipped, but i still advances, so names can have
                // gaps. With the second of three nodes skipped, the buttons are Package0 and
                // Package2.
                if (!node.IsFixedSize)
                {
                    // Created with the package flag set; Group carries the localized packages
                    // label, and Content is the node name used for sorting and adding.
                    PluginButton button = new PluginButton(true)
                    {
                        Group = LRZ("FilterPackages"),
                        Content = node.Name,
                        Name = "Package" + i.ToString()
                    };
                    button.SetNode(node);
                    button.UniqueID = button.Name; // Ensure it is never null/empty
                    button.Click += new System.Windows.RoutedEventHandler(ToggleButton_Click);
                    listFxPackageButtons.Add(button);
                }
            }

            m_fxPackage_category.ItemsSource = listFxPackageButtons;
            m_fxPackage_category.Items.SortDescriptions.Add(new SortDescription("Content", ListSortDirection.Ascending));

            // With no packages, the current preset list and info text are cleared so they show
            // nothing from buttons that no longer exist. This acts on whichever tab
            // _listViewPresets points to.
            if (listFxPackageButtons.Count == 0)
            {
                if (_listViewPresets != null)
                {
                    _listViewPresets.ItemsSource = null;
                }

                if (m_Info != null)
                {
                    m_Info.Text = string.Empty;
                }
            }
        }

        private void PerformSearch()
        {
            // Refresh reruns PluginFilter over every item of the All view, then
            // SelectFirstFilteredPlugin picks the first visible result on the All tab.
            CollectionViewSource.GetDefaultView(m_All_category.ItemsSource).Refresh();
            SelectFirstFilteredPlugin(m_TabAll, m_All_category, m_Info);
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Clear-button and placeholder visibility update on every keystroke, while filtering
            // waits for the debounce.
            UpdateSearchClearButtonVisibility();

            // Coalesce rapid keystrokes into one filter/sort pass; results refresh ~150ms after the last keystroke.
            _searchDebounceTimer.Stop();
            _searchDebounceTimer.Start();
        }

        private void OnSearchBoxGotFocus(object sender, RoutedEventArgs e)
        {
            // The search filter exists only on the All tab's view, so focusing the box switches to
            // that tab to show the results.
            m_TabAll.IsSelected = true;
            m_Search_TextBox.Focus();
            // The placeholder is disabled while the box has focus and re-enabled in
            // OnSearchBoxLostFocus.
            m_SearchDefault.IsEnabled = false;
            UpdateSearchClearButtonVisibility();
        }

        private void UpdateSearchClearButtonVisibility()
        {
            // Whitespace-only text counts as empty; for example, "  " shows the placeholder and
            // hides the clear button.
            bool hasSearchText = !string.IsNullOrWhiteSpace(m_Search_TextBox.Text);

            m_SearchDefault.Visibility = hasSearchText ? Visibility.Collapsed : Visibility.Visible;
            m_Search_Clear.Visibility = hasSearchText ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnSearchBoxLostFocus(object sender, RoutedEventArgs e)
        {
            // Keep placeholder text behavior unchanged.
            m_SearchDefault.Visibility = Visibility.Visible;
            // The Visible set above is then overridden by UpdateSearchClearButtonVisibility, so
            // with "glow" in the box the placeholder ends up collapsed.
            m_SearchDefault.IsEnabled = true;
            UpdateSearchClearButtonVisibility();
        }

        private void OnClearSearchClicked(object sender, RoutedEventArgs e)
        {
            // Clear raises TextChanged, so the debounced search reruns and the All tab shows every
            // plugin again.
            m_Search_TextBox.Clear();
            UpdateSearchClearButtonVisibility();
        }

        private void AddSelectedPluginWithFirstPreset_Click(object sender, RoutedEventArgs e)
        {
            // With no tracks there is nothing to add to, and the click is ignored without a
            // message.
            if (project.Tracks.Count == 0)
                return;

            // Prefer the clicked button's own plugin; the list selection is only a
            // fallback for callers without a button DataContext.
            PluginButton pluginButton = null;
            // Buttons inside a list row carry their PluginButton as DataContext, which takes
            // priority over the list's selection and its first item.
            if (sender is Button addButton &&
                addButton.DataContext is PluginButton clickedPlugin)
            {
                pluginButton = clickedPlugin;
            }
            else if (_listViewPlugins?.SelectedItem is PluginButton selectedPlugin)
            {
                pluginButton = selectedPlugin;
            }
            else if (_listViewPlugins?.Items.Count > 0 &&
                     _listViewPlugins.Items[0] is PluginButton firstPlugin)
            {
                pluginButton = firstPlugin;
            }

            if (pluginButton == null)
                return;

            // Packages skip the preset lookup and are applied by name through
            // AddPackageToSelectedTrack.
            if (pluginButton.IsPackage)
            {
                string packageName = (string)pluginButton.Content ?? "";
                AddPackageToSelectedTrack((string)pluginButton.Content, packageName);
                return;
            }

            // Looks the node up again by UniqueID instead of relying on the node cached on the
            // button.
            PlugInNode plugInNode = GetPlugInNodeFromButton(pluginButton);

            if (plugInNode == null)
                return;

            // QuickPresetCount 3 with first name "Default" gives presetName ": Default" and the
            // label "Sharpen: Default" for a plugin named Sharpen. With no presets, the label is
            // just the plugin name.
            string presetName = plugInNode.QuickPresetCount > 0 ? ": " + plugInNode.QuickPresetName(0) : "";
            string effectNameWithPreset = $"{plugInNode.Name}{presetName}";

            // The temporary item describes the first quick preset (index 0) and stores presetName
            // including its leading ": ".
            var tempPresetItem = new PresetItem(false)
            {
                PlugInUniqueID = plugInNode.UniqueID,
                PresetName = presetName,
                Index = 0
            };

            // selectedPresetItem is shared state. It is swapped for the temporary item only during
            // the add and restored in finally, so the user's preset selection survives both
            // success and failure.
            var previousPresetItem = selectedPresetItem;
            selectedPresetItem = tempPresetItem;
            try
            {
                AddPresetToSelectedTrack(plugInNode, effectNameWithPreset, true);
            }
            catch (Exception ex)
            {
                // Errors go to the console and a message box, and the selection is still restored
                // by finally.
                Console.WriteLine("Error in AddSelectedPluginWithFirstPreset_Click(): " + ex.Message);
                MessageBox.Show(ex.Message);
            }
            finally
            {
                selectedPresetItem = previousPresetItem;
            }
        }

        private PlugInNode GetPlugInNodeFromButton(PluginButton pluginButton)
        {
            if (pluginButton == null)
                return null;

            PlugInNode plugInNode = null;
            if (!string.IsNullOrEmpty(pluginButton.UniqueID))
            {
                try
                {
                    // A lookup that throws is treated like a missing plugin and returns null, as
                    // does an empty UniqueID.
                    plugInNode = myVegas.VideoFX.FindChildByUniqueID(pluginButton.UniqueID);
                    if (plugInNode != null)
                    {
                        // On success the fresh node is stored on the button, so later GetNode
                        // calls on it return this node.
                        pluginButton.SetNode(plugInNode);
                    }
                }
                catch (Exception) { }
            }

            return plugInNode;
        }

        /* preset buttons next to plugins in preset window */
        private void AddSelectedPreset_Click(object sender, RoutedEventArgs e)
        {
            // A row's add button makes its own preset the selection just for this call; the
            // previous selection is restored even if adding throws.
            if (sender is Button button && button.DataContext is PresetItem clickedPreset)
            {
                var previousPresetItem = selectedPresetItem;
                selectedPresetItem = clickedPreset;
                try
                {
                    AddSelectedPresetToTracks();
                }
                finally
                {
                    selectedPresetItem = previousPresetItem;
                }
            }
            else
            {
                // Main Button on PlugIn will use selectedPreset
                AddSelectedPresetToTracks();
            }
        }

        private void Preset_MouseMove(object sender, MouseEventArgs e)
        {
            // Taken relative to the window (null) so it is comparable with m_dragStartPoint
            // recorded in Preset_PreviewMouseDown.
            Point point = e.GetPosition(null);
            Vector diff = m_dragStartPoint - point;
            // A drag starts only after the pointer has moved beyond the distance
            // OutsideDragDistance tests, so ordinary clicks do not begin one.
            if (OutsideDragDistance(diff))
            {
                // Either the left or the right button starts a drag, matching the mouse-down
                // handler, which records a start point for any button.
                if (e.LeftButton == MouseButtonState.Pressed || e.RightButton == MouseButtonState.Pressed)
                {
                    PresetItem presetItemToDrag = null;

                    // Event is raised from StackPanel directly
                    if (sender is StackPanel stackPanel)
                    {
                        TextBlock tb = FindVisualChild<TextBlock>(stackPanel);
                        if (tb != null)
                        {
                            string presetName = tb.Text;
                            // Resolved by display text against itemSource; with duplicate preset
                            // names, the first match wins.
                            presetItemToDrag = itemSource.FirstOrDefault(preset => preset.PresetName == presetName);
                        }
                    }

                    if (presetItemToDrag != null)
                    {
                        selectedPresetItem = presetItemToDrag;
                        if (_listViewPresets != null)
                        {
                            _listViewPresets.SelectedItem = selectedPresetItem;
                            _listViewPresets.ScrollIntoView(_listViewPresets.SelectedItem);
                        }
                    }

                    // If no row could be resolved, the selection from the mouse-down is used; with
                    // none at all, there is nothing to drag.
                    if (selectedPresetItem == null)
                        return;

                    DataObject dataObject = new System.Windows.DataObject();
                    XmlSerializer ser = new XmlSerializer(typeof(PluginInfo));
                    PluginInfo pi = new PluginInfo();
                    // A one-element array, so each drag carries exactly one plugin or package.
                    pi.Plugins = new PluginInfo.plugin[1];

                    if (selectedPresetItem.IsPackage)
                    {
                        // Packages are described by name and id with preset index 0.
                        pi.Plugins[0] = new PluginInfo.plugin(
                            "Video FX Package",
                            selectedPresetItem.PlugInName,
                            selectedPresetItem.PlugInUniqueID,
                            0);

                        using (Stream stream = new MemoryStream())
                        {
                            // Use BOM encoding
                            XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = Encoding.Unicode });
                            // Encoding.Unicode is UTF-16 little-endian with a byte-order mark, so
                            // the two zero bytes written next form one UTF-16 null character after
                            // the XML text.
                            ser.Serialize(writer, pi);

                            // Append null terminator
                            stream.WriteByte(0);
                            stream.WriteByte(0);

                            // Package and plugin drags use different data format names; a drop
                            // target must ask for the matching one to read the stream.
                            dataObject.SetData("com.ellanix.vegas.VFXPackage", stream);

                            // The continue-drag handler is attached only around the DoDragDrop
                            // call and removed right after it returns.
                            DragDrop.AddQueryContinueDragHandler(this, QueryContinueDragHandler);
                            // DoDragDrop returns only when the drag ends, so the stream is still
                            // open inside the using block while the target reads it.
                            DragDrop.DoDragDrop(this, dataObject, DragDropEffects.Copy);
                            DragDrop.RemoveQueryContinueDragHandler(this, QueryContinueDragHandler);
                        }
                    }
                    else
                    {
                        string uniqueId = selectedPresetItem.PlugInUniqueID;
                        // Ids without a brace are wrapped, so "abc" becomes "{abc}"; an id
                        // containing a brace anywhere is left as is.
                        if (!uniqueId.Contains("{"))
                        {
                            uniqueId = "{" + uniqueId + "}";
                        }
                        // The plugin name field carries the braced id itself.
                        string plugInName = uniqueId;

                        pi.Plugins[0] = new PluginInfo.plugin(
                            "Video FX",
                            plugInName,
                            uniqueId,
                            selectedPresetItem.Index);

                        // Marks the plugin as pre-pan/crop when its braced id is in prePanCropFxs,
                        // so the lookup uses the wrapped form.
                        pi.Plugins[0].IsPrePanCrop = prePanCropFxs.Contains(uniqueId) ? 1 : 0;

                        using (Stream stream = new MemoryStream())
                        {
                            // Use BOM encoding
                            XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = Encoding.Unicode });
                            ser.Serialize(writer, pi);

                            // Append null terminator
                            stream.WriteByte(0);
                            stream.WriteByte(0);

                            dataObject.SetData("com.ellanix.vegas.Plugins", stream);

                            DragDrop.AddQueryContinueDragHandler(this, QueryContinueDragHandler);
                            DragDrop.DoDragDrop(this, dataObject, DragDropEffects.Copy);
                            DragDrop.RemoveQueryContinueDragHandler(this, QueryContinueDragHandler);
                        }
                    }
                }
            }
        }

        private void AddSelectedPluginWithFirstPreset()
        {
            // Unlike the click handler, this uses only the list selection and the node cached on
            // the button. Exceptions from the add propagate after the selection is restored.
            if (project.Tracks.Count == 0 || !(_listViewPlugins.SelectedItem is PluginButton pluginButton))
                return;

            PlugInNode plugInNode = pluginButton.GetNode();
            if (plugInNode == null)
                return;

            // Add with first preset.
            string presetName = plugInNode.QuickPresetCount > 0 ? ": " + plugInNode.QuickPresetName(0) : "";
            string effectNameWithPreset = $"{plugInNode.Name}{presetName}";

            var tempPresetItem = new PresetItem(false)
            {
                PlugInUniqueID = plugInNode.UniqueID,
                PresetName = presetName,
                Index = 0
            };

            var previousPresetItem = selectedPresetItem;
            selectedPresetItem = tempPresetItem;
            try
            {
                AddPresetToSelectedTrack(plugInNode, effectNameWithPreset);
            }
            finally
            {
                selectedPresetItem = previousPresetItem;
            }
        }

        private void AddSelectedPresetToTracks()
        {
            // Needs both a track and a selected preset; otherwise it does nothing.
            if (project.Tracks.Count > 0 && selectedPresetItem != null)
            {
                if (selectedPresetItem.IsPackage)
                {
                    // For packages, PresetName is the package name, and the title is prefixed by
                    // the localized dialog title.
                    AddPackageToSelectedTrack(selectedPresetItem.PresetName,
                        LRZ("VideoFXWPFTitle") + ": " + selectedPresetItem.PresetName);
                    return;
                }

                // A preset whose plugin id is no longer found under VideoFX is skipped without a
                // message.
                PlugInNode plugInNode = myVegas.VideoFX.FindChildByUniqueID(selectedPresetItem.PlugInUniqueID);
                if (plugInNode != null)
                {
                    AddPresetToSelectedTrack(plugInNode, plugInNode.Name + ": " + selectedPresetItem.PresetName, true);
                }
            }
        }

        private void Preset_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // ClickCount 2 limits this to the second click; a triple click reports 3 and does
            // nothing.
            if (e.ChangedButton == MouseButton.Left && e.ClickCount == 2)
            {
                AddSelectedPresetToTracks();
            }
        }

        // Select the item when a right/left click(or double click) to start dragging occurs
        protected void Preset_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Stored for Preset_MouseMove, which measures drag distance from this point.
                m_dragStartPoint = e.GetPosition(null);
                // Reset first so a press on a row that cannot be resolved leaves no stale
                // selection for a following drag or add.
                selectedPresetItem = null;

                // Event is raised from StackPanel directly now
                if (sender is StackPanel stackPanel)
                {
                    TextBlock tb = FindVisualChild<TextBlock>(stackPanel);
                    if (tb == null)
                        return;

                    string presetName = tb.Text;
                    // Matched by the row's visible text; the first preset with that name is taken.
                    selectedPresetItem = itemSource.FirstOrDefault(preset => preset.PresetName == presetName);

                    if (selectedPresetItem != null && _listViewPresets != null)
                    {
                        _listViewPresets.SelectedItem = selectedPresetItem;
                        if (_listViewPresets.SelectedItem != null)
                        {
                            _listViewPresets.ScrollIntoView(_listViewPresets.SelectedItem);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any failure leaves no selection rather than a half-set one.
                selectedPresetItem = null;
            }
        }

        protected override void ToggleButton_Click(object sender, MouseButtonEventArgs e)
        {
            // This overload also loads presets: after the visual selection, PluginButton_Click
            // fills the current tab's preset list and info text.
            PluginButton clickedPluginButton = sender as PluginButton;
            if (clickedPluginButton != null)
            {
                UpdatePluginVisualSelection(clickedPluginButton, _listViewPresets, _listViewPlugins);

                PluginButton_Click(m_Info, clickedPluginButton,
                    VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGINPOOLFX, _listViewPresets, _listViewPlugins, null, false);
            }
        }

        protected override void ThumbnailGenerator(PresetItem presetItem)
        {
            ThumbnailGenerator(presetItem, VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGINPOOLFX, "");
        }

        /* User "Clicks" PlugIn toggle button */
        private void ToggleButton_Click(object sender, RoutedEventArgs e)
        {
            // The Click handlers attached in the loaders are RoutedEventHandler delegates, which
            // bind to this overload, so those clicks only update the checked and focused state.
            if (sender is PluginButton clickedPluginButton)
            {
                UpdatePluginVisualSelection(clickedPluginButton, _listViewPresets, _listViewPlugins);
            }
        }

        private void UpdatePluginVisualSelection(object sender,
            ListView presetListView, ListView pluginListView)
        {
            PluginButton pluginButton = sender as PluginButton;
            if (pluginButton == null)
                return;

            // Updates the ListView selection as well as the button's own checked state, so the two
            // stay in step.
            pluginListView.SelectedItem = pluginButton;

            // Clear all selections first
            ClearAllPluginSelections();

            // Set the selected button as checked
            pluginButton.IsChecked = true;
            // The check is set after ClearAllPluginSelections; in the reverse order the clicked
            // button would be unchecked along with the rest.
            pluginButton.Focus();
        }

        /// <summary>
        /// Turns vertical wheel motion into horizontal scrolling. A notch of +120 at offset 300
        /// moves to 180, so wheel-up scrolls left.
        /// </summary>
        private void ScrollViewer_PreviewMouseWheel_1(object sender, MouseWheelEventArgs e)
        {
            (sender as ScrollViewer).ScrollToHorizontalOffset((sender as ScrollViewer).HorizontalOffset - e.Delta);
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
        }

        protected override void ClearAllPluginSelections()
        {
            try
            {
                // Covers every collection, including favorites and packages, since a checked
                // button in any of them would look selected.
                var allLists = new[]
                {
                    listPluginButtonsAll,
                    listPluginButtonsAi,
                    listPluginButtonsCreative,
                    listPluginButtonsColor,
                    listPluginButtonsUtility,
                    listPluginButtonsBlur,
                    listPluginButtonsLight,
                    listPluginButtons360,
                    listPluginButtonsThirdParty,
                    listPluginButtonsFavorites,
                    listFxPackageButtons,
                };

                foreach (var list in allLists)
                {
                    foreach (var item in list)
                    {
                        item.IsChecked = false;
                    }
                }
            }
            catch (Exception) { }
        }

        private void SetGroupVisibility(string groupName, bool visible)
        {
            // Only third-party buttons are grouped, and matching uses the exact Group string.
            foreach (PluginButton item in listPluginButtonsThirdParty)
            {
                if (item.Group == groupName)
                {
                    // Collapsed rather than Hidden, so buttons of a hidden group free their space
                    // in the panel.
                    item.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                }
            }

            // Force the panel to update its layout so the grid resizes immediately
            m_3rdParty_category.UpdateLayout();

            // Refresh the collection view to apply the filtering logic
            var view = (CollectionView)CollectionViewSource.GetDefaultView(m_3rdParty_category.ItemsSource);
            // GetDefaultView returns null when ItemsSource is null, hence the check.
            if (view != null)
            {
                view.Refresh();
            }
        }

        private void Group_Checked(object sender, RoutedEventArgs e)
        {
            // The menu item's Header text is used as the group name, so headers must equal the
            // buttons' Group values.
            string header = (sender as MenuItem)?.Header?.ToString();
			if (!string.IsNullOrEmpty(header))
			{
				SetGroupVisibility(header, true);
			}
        }

        private void Group_Unchecked(object sender, RoutedEventArgs e)
        {
            // The same header lookup as Group_Checked, hiding that group instead of showing it.
            string header = (sender as MenuItem)?.Header?.ToString();
            if (!string.IsNullOrEmpty(header))
            {
                SetGroupVisibility(header, false);
            }
        }
    }
}
