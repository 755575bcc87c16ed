/*
 * Transition browser: lists the host's transitions with their quick presets as thumbnails, on an
 * All tab filtered by the search box and a Favorites tab. Listing, thumbnails, search selection
 * and the favorites file all come from PlugInWindowBase; a preset is applied by dragging it onto
 * the timeline as a "Video Transition" PluginInfo. MediaGeneratorWPF reuses this view for the
 * generator pool, where a double-clicked preset is added at the cursor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Serialization;
using CalsaVel.Vegas;
using CalsaVel.Vegas.TransitionWPF;

namespace TransitionWPFLibrary
{
    public partial class TransitionWPF : PlugInWindowBase
    {
        public ObservableCollection<PluginButton> listPluginButtonsAll = new ObservableCollection<PluginButton>();
        public ObservableCollection<PluginButton> listPluginButtonsThirdParty = new ObservableCollection<PluginButton>();
        public ObservableCollection<PluginButton> listPluginButtonsFavorites = new ObservableCollection<PluginButton>();
        public ObservableCollection<string> listThirdPartyGroups = new ObservableCollection<string>();

        private readonly Dictionary<string, string[]> allPluginsDictionary = new Dictionary<string, string[]>();

        /// <summary>
        /// The pool browsed: transitions here, generators for MediaGeneratorWPF.
        /// </summary>
        private readonly VIDEOPLUGINPOOLCONTEXT pluginContext;

        public TransitionWPF(Vegas vegas, DockableControl view)
            : this(vegas, view, VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGIN_TRANSITION)
        {
        }

        protected TransitionWPF(Vegas vegas, DockableControl view, VIDEOPLUGINPOOLCONTEXT context)
            : base(vegas, view, context)
        {
            pluginContext = context;
            InitializeComponent();
            SetupBitmap();
            m_TabAll.Header = Vegas.LRZ("TransitionWPF.ShowAll", null);
            m_TabFavorites.Header = Vegas.LRZ("TransitionWPF.Favorites", null);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded comes again when the panel is re-docked; the lists are filled once.
            if (m_All_category.ItemsSource != null)
                return;

            PlugInNode root = pluginContext == VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGIN_GENERATOR ? myVegas.Generators : myVegas.Transitions;
            Fill_AllPlugIns(Plugin_Click, allPluginsDictionary, ref listPluginButtonsAll, ref listPluginButtonsThirdParty, ref listThirdPartyGroups, root);
            m_All_category.ItemsSource = listPluginButtonsAll;
            CollectionViewSource.GetDefaultView(listPluginButtonsAll).Filter = item =>
                ((PluginButton)item).Content.ToString().IndexOf(SearchFieldText ?? "", StringComparison.OrdinalIgnoreCase) >= 0;

            // The favorite copies carry no click handler of their own.
            listPluginButtonsFavorites = LoadFavorites(listPluginButtonsAll);
            foreach (PluginButton favorite in listPluginButtonsFavorites)
            {
                favorite.Click += Plugin_Click;
                SyncList(listPluginButtonsAll, favorite.UniqueID, true);
            }
            m_Favorites_category.ItemsSource = listPluginButtonsFavorites;
            listPluginButtonsFavorites.CollectionChanged += (s, args) => SaveFavorites(listPluginButtonsFavorites);

            TextCompositionManager.AddPreviewTextInputHandler(m_Search_TextBox, OnPreviewTextInput);
            TextCompositionManager.AddTextInputStartHandler(m_Search_TextBox, OnPreviewTextInputStart);
            TextCompositionManager.AddTextInputUpdateHandler(m_Search_TextBox, OnPreviewTextInputUpdate);

            // Reselecting the first tab raises Selected, which shows its first plugin's presets.
            m_TabAll.IsSelected = false;
            m_TabAll.IsSelected = true;
        }

        /// <summary>
        /// Points the base at the tab's lists and shows the first plugin's presets once the list
        /// has its items; forceUpdate rebinds the presets even when that plugin was shown before.
        /// </summary>
        private void OnTabSelected(object sender, RoutedEventArgs e)
        {
            Grid grid = (Grid)((TabItem)sender).Content;
            _listViewPlugins = (ListView)grid.Children[0];
            _listViewPresets = (ListView)grid.Children[2];

            ListView pluginList = _listViewPlugins;
            Dispatcher.BeginInvoke(new Action(() =>
                SelectPluginAndUpdatePresets(pluginList.Items.OfType<PluginButton>().FirstOrDefault(), true)), DispatcherPriority.Loaded);
        }

        private void Plugin_Click(object sender, RoutedEventArgs e)
        {
            SelectPluginAndUpdatePresets(sender as PluginButton);
        }

        protected override void SelectPluginAndUpdatePresets(PluginButton plugin, bool forceUpdate = false)
        {
            if (plugin == null || _listViewPlugins == null)
                return;

            PluginButton_Click(m_Info, plugin, pluginContext, _listViewPresets, _listViewPlugins, null, forceUpdate);
        }

        protected override void ThumbnailGenerator(PresetItem presetItem)
        {
            ThumbnailGenerator(presetItem, pluginContext);
        }

        /// <summary>
        /// Runs when SearchFieldText changes: refilters the All list and shows the first hit.
        /// </summary>
        protected override void DoSearch()
        {
            if (m_All_category.ItemsSource == null)
                return;

            m_TabAll.IsSelected = true;
            CollectionViewSource.GetDefaultView(m_All_category.ItemsSource).Refresh();
            SelectFirstFilteredPlugin(m_TabAll, m_All_category, m_Info);
        }

        /// <summary>
        /// The star adds a starred copy to the favorites or removes the plugin from them; the
        /// collection change saves the favorites file.
        /// </summary>
        protected override void PluginFavorites_MouseDown(object sender, RoutedEventArgs e)
        {
            if (!((sender as FrameworkElement)?.TemplatedParent is PluginButton pluginButton))
                return;

            PluginButton existing = listPluginButtonsFavorites.FirstOrDefault(b => b.UniqueID == pluginButton.UniqueID);
            if (existing == null)
            {
                PluginButton favorite = new PluginButton(pluginButton) { IsFavorited = true };
                favorite.Click += Plugin_Click;
                listPluginButtonsFavorites.Add(favorite);
            }
            else
            {
                listPluginButtonsFavorites.Remove(existing);
            }
            SyncList(listPluginButtonsAll, pluginButton.UniqueID, existing == null);
        }

        /// <summary>
        /// A left double click on a generator preset adds it at the cursor on the selected video
        /// track, as the other browsers add theirs on a double click.
        /// </summary>
        private void Preset_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (pluginContext == VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGIN_GENERATOR && selectedPresetItem != null
                && e.ChangedButton == MouseButton.Left && e.ClickCount == 2)
                MediaGeneratorPreset.AddAtCursor(myVegas, myVegas.Generators.FindChildByUniqueID(selectedPresetItem.PlugInUniqueID), selectedPresetItem.PresetName);
        }

        /// <summary>
        /// Dragging a pressed transition preset hands it to the timeline in the PluginInfo
        /// clipboard format; generators are not dragged.
        /// </summary>
        private void Preset_MouseMove(object sender, MouseEventArgs e)
        {
            if (pluginContext != VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGIN_TRANSITION || selectedPresetItem == null
                || e.LeftButton != MouseButtonState.Pressed || !OutsideDragDistance(m_dragStartPoint))
                return;

            PluginInfo info = new PluginInfo();
            info.Plugins = new[] { new PluginInfo.plugin("Video Transition", selectedPresetItem.PlugInUniqueID, selectedPresetItem.PlugInUniqueID, selectedPresetItem.Index) };

            using (Stream stream = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = Encoding.Unicode }))
                {
                    new XmlSerializer(typeof(PluginInfo)).Serialize(writer, info);
                }
                stream.WriteByte(0);
                stream.WriteByte(0);

                DataObject dataObject = new DataObject();
                dataObject.SetData("com.ellanix.vegas.Plugins", stream);
                DragDrop.AddQueryContinueDragHandler(this, QueryContinueDragHandler);
                DragDrop.DoDragDrop(this, dataObject, DragDropEffects.Copy);
                DragDrop.RemoveQueryContinueDragHandler(this, QueryContinueDragHandler);
            }
        }
    }
}
