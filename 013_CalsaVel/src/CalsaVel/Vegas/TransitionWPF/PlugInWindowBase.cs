/*
 * Base panel logic shared by the effect, transition, generator and compositor browsers. It builds
 * plugin toggle buttons from the host's plugin tree, lists the chosen plugin's quick presets with
 * rendered thumbnails, and applies a preset or a package to the selected video events. A click
 * goes from a PluginButton through PluginButton_Click, which refills the shared itemSource and
 * queues one ThumbnailGenerator call per preset on the dispatcher. Every queued call is kept in
 * asyncOperations so CancelPendingThumbRequest can abort it when the selection or focus changes. A
 * one-shot 33 ms timer animates the hovered or selected preset on the UI thread, and lastID and
 * lastSearchID keep the same plugin from being rebuilt twice. SetupBitmap must run before any
 * thumbnail is drawn, and LoadFavorites before SaveFavorites; DoSearch,
 * SelectPluginAndUpdatePresets and the one-argument ThumbnailGenerator are empty virtuals here.
 */
using CalsaVel.Vegas;
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Contexts;
using System.Security.Policy;
using System.Text;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using static CalsaVel.Vegas.TransitionWPF.PlugInWindowBase;
using Point = System.Windows.Point;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Brush = System.Windows.Media.Brush;
using Image = System.Windows.Controls.Image;

namespace CalsaVel.Vegas.TransitionWPF
{
    /// <summary>
    /// Raises PropertyChanged only for the thumbnail size, which OnMouseWheel announces; the brush
    /// and icon-path properties are plain and notify nothing.
    /// </summary>
    public class PlugInWindowBase : System.Windows.Controls.UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// project is read from myVegas.Project once, in the constructor, and it is the project the
        /// Add...ToSelectedTrack methods edit.
        /// </summary>
        protected Vegas myVegas;
        protected Project project;

        /// <summary>
        /// Docking host whose focus events start and stop the animation timer; Dispose removes the
        /// subscriptions made in the constructor.
        /// </summary>
        private readonly DockableControl parentWPFHolderView;
        /// <summary>
        /// Plugin pool this panel browses; it picks the lookup collection in Create_PluginList and
        /// the favorites file name in LoadFavorites.
        /// </summary>
        private readonly VIDEOPLUGINPOOLCONTEXT context;

        protected List<string> thirdPartyGroups = new List<string>();
        protected List<string> favoritedPlugins = new List<string>();

        /// <summary>
        /// Pointer position at press, recorded with GetPosition(null), the same coordinate space
        /// OutsideDragDistance reads the current position in, so the two can be subtracted.
        /// </summary>
        protected Point m_dragStartPoint;
        /// <summary>
        /// Preset whose index AddPresetToSelectedTrack applies; set by Preset_PreviewMouseDown and
        /// PluginButton_MouseDown, and reset to null at each preset press.
        /// </summary>
        protected PresetItem selectedPresetItem;
        /// <summary>
        /// Presets of the plugin now shown, shared by every tab; cleared whenever another plugin is
        /// shown or its selected button is filtered out by SearchCategory.
        /// </summary>
        protected ObservableCollection<PresetItem> itemSource = new ObservableCollection<PresetItem>();

        /// <summary>
        /// Every button built by Fill_AllPlugIns; PluginButton_Click and ClearAllPluginSelections
        /// walk it so that at most one button stays checked across all lists.
        /// </summary>
        protected List<PluginButton> allPlugIns = new List<PluginButton>();
        protected List<PluginButton> thirdPartyPlugIns = new List<PluginButton>();

        /// <summary>
        /// Favorites file whose path LoadFavorites sets; SaveFavorites writes to that same path, so
        /// loading has to happen first.
        /// </summary>
        private readonly XmlSettings FavoritesSettings = new XmlSettings();
        private readonly StringListSetting myFavoritesSetting = new StringListSetting("Favorites");

        /// <summary>
        /// lastID is the plugin whose presets are shown; PluginButton_Click skips rebuilding while
        /// it matches, and setting it to empty forces the next click to rebuild.
        /// </summary>
        protected string lastID = "";
        /// <summary>
        /// lastSearchID is the plugin SelectFirstFilteredPlugin picked, so further searches whose
        /// first hit is the same plugin queue nothing new.
        /// </summary>
        protected string lastSearchID = "";
        /// <summary>
        /// True while an IME composition holds uncommitted text; SearchBox_TextChanged ignores text
        /// changes meanwhile.
        /// </summary>
        private bool _imeFlag;

        #region Smooth Thumbnail Animation with member
        /// <summary>
        /// Tick period in milliseconds, roughly 30 frames per second.
        /// </summary>
        private const double msAnimTimer = 33.0;

        /// <summary>
        /// AutoReset is set false in the constructor, so each Enabled = true gives one tick; the
        /// UI-thread callback re-enables it for the next.
        /// </summary>
        private Timer animTimer = new Timer(msAnimTimer);
        /// <summary>
        /// cAnimIter frames are drawn per sweep, then cPauseIter more ticks hold the last frame: 50
        /// + 5 ticks at 33 ms give a cycle of about 1.8 seconds.
        /// </summary>
        private readonly long
            cAnimIter = 50,
            cPauseIter = 5;
        /// <summary>
        /// Frame counter running 0 .. cAnimIter + cPauseIter - 1; shared by both animation targets
        /// and rewound by ResetThumbnail.
        /// </summary>
        private long ixAnimPos = 0;
        /// <summary>
        /// Flipped after each full cycle and passed to AnimatePlugin, so consecutive sweeps get
        /// opposite values.
        /// </summary>
        private bool mixBtoA;

        /// <summary>
        /// Both targets hold a preset's StackPanel, not its PresetItem; when both are set the hover
        /// target is drawn.
        /// </summary>
        protected object animObjectMouseHover = null;
        protected object animObjectSel = null;

        /// <summary>
        /// Set from host focus events; the timer callback posts frames only while focused or while
        /// something is hovered.
        /// </summary>
        private bool hasFocus = false;
        #endregion

        #region Class Member for Thumbnail Sizing
        /// <summary>
        /// Display size of preset thumbnails; 120 × 72 is the 5:3 ratio that OnMouseWheel keeps
        /// when zooming.
        /// </summary>
        private double m_ThumbnailWidth = 120;
        private double m_ThumbnailHeight = 72;
        #endregion

        #region Class Member for Thumbnail Rendering
        /// <summary>
        /// Render buffer size in pixels, set by SetupBitmap; every placeholder, thumbnail and
        /// animation frame is drawn at this size.
        /// </summary>
        protected int BitmapWidth;
        protected int BitmapHeight;
        /// <summary>
        /// ThumbnailBitmap, pixelFormat and rectangle are set by SetupBitmap; the render methods
        /// here build and dispose their own local bitmap per image instead.
        /// </summary>
        protected Bitmap ThumbnailBitmap;
        protected BitmapData bmpData;
        protected PixelFormat pixelFormat;
        protected Rectangle rectangle;
        #endregion

        #region Known Third Party FX for Pan Crop Check
        /// <summary>
        /// OFX effects whose ID is in this list get ApplyBeforePanCrop set when
        /// AddPresetToSelectedTrack adds them.
        /// </summary>
        protected static readonly string[] prePanCropFxs = new string[]
        {
            "{Svfx:com.ellanix:autoframe}",
            "{Svfx:com.ellanix:Upscale}",
            "{Svfx:com.ellanix:MotionTracker}",
            "{Svfx:com.jalveza:smart_upscale}",
            "{Svfx:com.jalveza:smart_zoom}"
        };
        #endregion

        /// <summary>
        /// Setting SearchFieldText from code or a binding runs SearchFieldText_Changed and so
        /// DoSearch; setting the value it already has raises no callback.
        /// </summary>
        public static readonly DependencyProperty SearchFieldTextProperty = DependencyProperty.Register("SearchFieldText", typeof(string), typeof(PlugInWindowBase), new FrameworkPropertyMetadata(string.Empty, new PropertyChangedCallback(SearchFieldText_Changed)));

        /// <summary>
        /// Every queued thumbnail job; handlers only append to it, and CancelPendingThumbRequest is
        /// where finished entries are pruned and queued ones aborted.
        /// </summary>
        protected List<DispatcherOperation> asyncOperations = new List<DispatcherOperation>();

        /// <summary>
        /// Wires nothing: no host, no focus handlers and no Elapsed handler, so myVegas stays null
        /// and thumbnails never animate.
        /// </summary>
        public PlugInWindowBase()
        {
        }

        /// <summary>
        /// The Elapsed lambda runs on a thread-pool thread, which is why OnTimedEvent posts all UI
        /// work through the dispatcher; the focus subscriptions made here are removed in Dispose.
        /// </summary>
        public PlugInWindowBase(Vegas vegas, DockableControl view, VIDEOPLUGINPOOLCONTEXT context)
        {
            myVegas = vegas;
            project = myVegas.Project;
            parentWPFHolderView = view;
            parentWPFHolderView.SetFocusHandler += OnSetFocusHandler;
            parentWPFHolderView.KillFocusHandler += OnKillFocusHandler;
            this.context = context;

            animTimer.Elapsed += (sender, e) => OnTimedEvent(sender, e);
            animTimer.AutoReset = false;
        }

        /// <summary>
        /// Builds buttons for one saved group in listPluginID order, skipping IDs not in
        /// allPluginsDictionary. It also writes groupName into slot 1 of each found entry, so the
        /// dictionary records the last group assigned. The name counter only advances for added
        /// buttons: IDs A, unknown, B get suffixes 0 and 1. An exception for one ID is swallowed
        /// and the remaining IDs are still processed.
        /// </summary>
        protected void Create_PluginList(RoutedEventHandler clickEvent, Dictionary<string, string[]> allPluginsDictionary, List<string> listPluginID, string groupName, string buttonExtensionName, ref ObservableCollection<PluginButton> listPluginButtons)
        {
            int buttonIndex = 0;
            foreach (string pluginID in listPluginID)
            {
                try
                {
                    if (allPluginsDictionary.ContainsKey(pluginID))
                    {
                        PluginButton pluginButton = new PluginButton(false);
                        pluginButton.Group = groupName;
                        allPluginsDictionary[pluginID][1] = groupName;
                        // Replace makes a single pass, so three spaces become two rather than one;
                        // Trim then drops leading and trailing spaces.
                        pluginButton.Content = allPluginsDictionary[pluginID][0].Replace("  ", " ").Trim();
                        pluginButton.Name = buttonExtensionName + (buttonIndex++).ToString();
                        pluginButton.UniqueID = pluginID;

                        PlugInNode node = null;
                        // A context outside the four cases leaves node null; the button is still
                        // added, just without SetNode.
                        switch (context)
                        {
                            case VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGIN_EFFECT:
                                node = myVegas.VideoFX.FindChildByUniqueID(pluginID);
                                break;
                            case VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGIN_COMPOSITE:
                                node = myVegas.VideoCompositeFX.FindChildByUniqueID(pluginID);
                                break;
                            case VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGIN_GENERATOR:
                                node = myVegas.Generators.FindChildByUniqueID(pluginID);
                                break;
                            case VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGIN_TRANSITION:
                                node = myVegas.Transitions.FindChildByUniqueID(pluginID);
                                break;
                        }
                        if (node != null)
                        {
                            pluginButton.SetNode(node);
                        }
                        pluginButton.Click += clickEvent;
                        listPluginButtons.Add(pluginButton);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public string SearchFieldText
        {
            get
            {
                return GetValue(SearchFieldTextProperty) as string;
            }
            set
            {
                SetValue(SearchFieldTextProperty, value);
            }
        }

        /// <summary>
        /// obj is always a PlugInWindowBase because the property is registered on that type;
        /// DoSearch is empty in this class.
        /// </summary>
        private static void SearchFieldText_Changed(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            PlugInWindowBase window = obj as PlugInWindowBase;
            window.DoSearch();
        }

        /// <summary>
        /// Either target may be null; _listViewPresets is only assigned in OnTabSelected.
        /// </summary>
        protected void ClearPresetsViewAndInfoText(TextBlock pluginInfoDisplay)
        {
            if (_listViewPresets != null)
            {
                _listViewPresets.ItemsSource = null;
            }
            if (pluginInfoDisplay != null)
            {
                pluginInfoDisplay.Text = string.Empty;
            }
        }

        /// <summary>
        /// After filtering, shows the presets of the first button in the active tab's list. Does
        /// nothing when the tab is not selected. If that button equals lastSearchID nothing is
        /// queued, so typing more letters that keep the same top hit does not restart thumbnail
        /// work. With an empty list both IDs are reset and the preset view and info text are
        /// cleared.
        /// </summary>
        protected void SelectFirstFilteredPlugin(TabItem activeTab, ListView pluginListView, TextBlock pluginInfoDisplay)
        {
            if (activeTab == null || pluginListView == null)
            {
                return;
            }
            if (!activeTab.IsSelected)
            {
                return;
            }

            PluginButton plugin = pluginListView.Items.OfType<PluginButton>().FirstOrDefault();
            if (plugin != null)
            {
                _listViewPlugins = pluginListView;
                if (plugin.UniqueID == lastSearchID)
                {
                    return;
                }
                CancelPendingThumbRequest();
                lastSearchID = plugin.UniqueID;

                // Posted at Background priority, below input and rendering, so the filter's visual
                // update is not held up; SelectPluginAndUpdatePresets is empty in this class.
                Dispatcher.BeginInvoke(new Action(() =>
                    SelectPluginAndUpdatePresets(plugin, false)), DispatcherPriority.Background);
                return;
            }

            lastID = "";
            lastSearchID = "";
            ClearPresetsViewAndInfoText(pluginInfoDisplay);
        }

        /// <summary>
        /// On focus gain the timer restarts, queued jobs are dropped, and each preset whose PlugIn
        /// was never resolved gets the one-argument ThumbnailGenerator queued at Input priority.
        /// </summary>
        protected void OnSetFocusHandler(object sender, EventArgs args)
        {
            hasFocus = true;
            if (animTimer != null)
            {
                animTimer.Enabled = true;
            }
            if (itemSource != null)
            {
                CancelPendingThumbRequest();

                // presetItem is the foreach variable, which C# 5 and later capture per iteration,
                // so each queued lambda works on its own item.
                foreach (PresetItem presetItem in itemSource)
                {
                    if (presetItem != null && presetItem.PlugIn == null)
                    {
                        asyncOperations.Add(Dispatcher.BeginInvoke(DispatcherPriority.Input,
                                new Action(() =>
                                    ThumbnailGenerator(presetItem))));
                    }
                }
            }
        }

        /// <summary>
        /// Stops the timer; queued jobs are cancelled only when the visibility check on the parent
        /// window's handle fails, so a visible but unfocused panel keeps filling its thumbnails.
        /// </summary>
        protected void OnKillFocusHandler(object sender, EventArgs args)
        {
            hasFocus = false;

            if (animTimer != null)
                animTimer.Enabled = false;

            if (parentWPFHolderView != null && parentWPFHolderView.ParentWindow != null &&
                 !(MS.IsWindowVisible(parentWPFHolderView.ParentWindow.Handle)))
            {
                CancelPendingThumbRequest();
            }
        }

        #region Filter Handler

        /// <summary>
        /// We don‘t want to filter if in IME editing
        /// </summary>
        protected void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text typed during a composition is not pushed to SearchFieldText; OnPreviewTextInput
            // pushes it once the composition is committed.
            if (_imeFlag)
                return;

            var tb = sender as TextBox;
            SearchFieldText = tb.Text;
        }

        /// <summary>
        /// We want to filter when composition ended
        /// </summary>
        protected void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            _imeFlag = false;

            var tb = sender as TextBox;
            SearchFieldText = tb.Text;
        }

        /// <summary>
        /// We want to watch composiont start
        /// </summary>
        protected void OnPreviewTextInputStart(object sender, TextCompositionEventArgs e)
        {
            // A composition with empty text clears the flag, so ordinary typing is filtered right
            // away.
            if (e.TextComposition.CompositionText.Length!=0)
                _imeFlag = true;
            else
                _imeFlag = false;
        }

        /// <summary>
        /// We want to watch composition on going
        /// </summary>
        protected void OnPreviewTextInputUpdate(object sender, TextCompositionEventArgs e)
        {
            if (e.TextComposition.CompositionText.Length == 0)
                _imeFlag = false;
        }
        #endregion Filter Handler

        #region Slow plugin check
        /// <summary>
        /// Returns false only for the fixed IDs listed; PluginButton_Click then queues all of that
        /// plugin's thumbnails at Background priority instead of Input.
        /// </summary>
        internal bool IsNotSlowPlugin(string pluginID)
        {
            List<string> slowPlugins = new List<string>()
            {
                "{Svfx:com.ellanix:Colorization}",
                "{Svfx:com.ellanix:StyleTransfer}",
                "{Svfx:com.ellanix:Upscale}",
                "{Svfx:com.ellanix:MotionBlur}",
            };

            if (slowPlugins.Contains(pluginID))
                return false;

            // default
            return true;
        }
        #endregion

        #region Image Processing and Placeholders
        /// <summary>
        /// Returns null when bitmapSource is null. Otherwise copies the source pixels into a new
        /// BitmapWidth × BitmapHeight 32-bit buffer, using that buffer's stride for the rows, and
        /// converts the result to a BitmapImage that every preset of the list shares until its own
        /// thumbnail arrives.
        /// </summary>
        private BitmapImage GetImagePlaceHolder(BitmapSource bitmapSource)
        {
            BitmapImage bmp = null;
            if (bitmapSource != null)
            {
                PixelFormat pixelFormat = PixelFormat.Format32bppRgb;
                using (System.Drawing.Bitmap bmp2 = new System.Drawing.Bitmap(BitmapWidth, BitmapHeight, pixelFormat))
                {
                    System.Drawing.Rectangle rectangle = new System.Drawing.Rectangle(0, 0, BitmapWidth, BitmapHeight);
                    System.Drawing.Imaging.BitmapData bmpData = bmp2.LockBits(rectangle, ImageLockMode.ReadWrite, pixelFormat);
                    bitmapSource.CopyPixels(Int32Rect.Empty, bmpData.Scan0, bmpData.Height * bmpData.Stride, bmpData.Stride);
                    bmp2.UnlockBits(bmpData);
                    bmp = Bitmap2BitmapImage(bmp2);
                }
            }
            return bmp;
        }

        /// <summary>
        /// Shows the presets of the clicked plugin. A different plugin first cancels queued
        /// thumbnails; then exactly the matching button in allPlugIns is checked and made the list
        /// selection. The list is rebuilt only when the ID changed or forceUpdate is set, so
        /// clicking the plugin already shown keeps its thumbnails. Exceptions while rebuilding are
        /// swallowed, leaving whatever items were added so far.
        /// </summary>
        protected void PluginButton_Click(TextBlock m_Info, object sender, VIDEOPLUGINPOOLCONTEXT pluginType, ListView presetListView, ListView pluginListView, string searchText = null, bool forceUpdate = false)
        {
            PluginButton pluginButton = sender as PluginButton;
            string plugInUniqueID = pluginButton.UniqueID;

            if (lastID != plugInUniqueID)
            {
                CancelPendingThumbRequest();
            }
            // lastSearchID survives only when the click was on the search-picked plugin; otherwise
            // it is cleared so the next filter may pick a plugin again.
            if (lastSearchID != plugInUniqueID)
            {
                lastSearchID = "";
            }

            foreach (PluginButton plugin in allPlugIns)
            {
                plugin.IsChecked = plugInUniqueID == plugin.UniqueID;

                if (plugin.IsChecked == true)
                {
                    pluginListView.SelectedItem = plugin;

                }
            }

            if (lastID != plugInUniqueID || forceUpdate)
            {
                // The animation targets are dropped before the old presets go, so the timer stops
                // drawing into panels of the previous plugin.
                animObjectMouseHover = null;
                animObjectSel = null;
                lastID = plugInUniqueID;

                itemSource.Clear();
                PlugInNode foundPlugIn = null;
                switch (pluginType)
                {
                    case VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGIN_EFFECT:
                    default:
                        {
                            foundPlugIn = myVegas.VideoFX.FindChildByUniqueID(plugInUniqueID);
                        }
                        break;

                    case VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGIN_COMPOSITE:
                        {
                            foundPlugIn = myVegas.VideoCompositeFX.FindChildByUniqueID(plugInUniqueID);
                        }
                        break;

                    case VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGIN_GENERATOR:
                        {
                            foundPlugIn = myVegas.Generators.FindChildByUniqueID(plugInUniqueID);
                        }
                        break;

                    case VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGIN_TRANSITION:
                        {
                            foundPlugIn = myVegas.Transitions.FindChildByUniqueID(plugInUniqueID);
                        }
                        break;
                }
                try
                {
                    if (foundPlugIn != null)
                    {
                        m_Info.Text = foundPlugIn.Info;

                        // Shell icon for a fixed file name, used only as the shared placeholder
                        // until ThumbnailGenerator replaces each preset's Thumbnail.
                        BitmapSource iconBitmap = GetIcon("C:\\blah.mp4", false, false);
                        BitmapImage bmpres = GetImagePlaceHolder(iconBitmap);

                        int count = foundPlugIn.QuickPresetCount;
                        for (int i = 0; i < count; i++)
                        {
                            PresetItem newItem = new PresetItem(false);
                            newItem.PresetName = foundPlugIn.QuickPresetName(i);
                            newItem.PlugInName = plugInUniqueID;
                            newItem.PlugInUniqueID = plugInUniqueID;
                            newItem.Index = i;
                            newItem.Thumbnail = bmpres;
                            // The first 12 presets of a plugin not listed in IsNotSlowPlugin go at
                            // Input priority and the rest at Background: with 20 presets, indexes
                            // 0-11 render first and 12-19 later.
                            var priority = DispatcherPriority.Background;

                            if (IsNotSlowPlugin(plugInUniqueID) && i < 12)
                            {
                                priority = DispatcherPriority.Input;
                            }

                            // newItem is declared inside the loop, so each lambda renders its own
                            // preset; the operation is stored so CancelPendingThumbRequest can
                            // abort it.
                            asyncOperations.Add(Dispatcher.BeginInvoke(priority,
                                    new Action(() =>
                                        ThumbnailGenerator(newItem, pluginType))));
                            itemSource.Add(newItem);
                        }
                    }
                    else
                    {
                        // A button without a plugin node gets presets only when it is a package:
                        // one pseudo-preset at index 0, named after the button, with the package
                        // image as thumbnail.
                        var button = (PluginButton)sender;
                        if (button.IsPackage)
                        {
                            m_Info.Text = Vegas.LRZ("VideoFXWPF.FilterPackage", null);
                            BitmapImage bmpres = GetImagePlaceHolder(LoadEmbeddedImage(VfxPackageThumbnail));
                            var newItem = new PresetItem(true) { PresetName = button.Content.ToString(), PlugInName = button.Content.ToString(), PlugInUniqueID = plugInUniqueID, Index = 0, Thumbnail = bmpres };
                            itemSource.Add(newItem);
                        }
                    }

                    // Bound on every rebuild, so a list view that SearchCategory or
                    // ClearPresetsViewAndInfoText unbound shows the items again.
                    presetListView.ItemsSource = itemSource;
                }
                catch (Exception)
                {

                }
            }

            // Runs even when the list was not rebuilt. The posted step selects index 0, then the
            // first preset whose name contains searchText case-insensitively; with no match index
            // 0 stays selected, e.g. "blur" picks the first name containing "Blur".
            if (!string.IsNullOrEmpty(searchText) && presetListView.Items.Count > 0)
            {
                asyncOperations.Add(Dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)(() =>
                {
                    if (!string.IsNullOrEmpty(searchText))
                    {
                        presetListView.SelectedIndex = 0;

                        for (int i = 0; i < presetListView.Items.Count; i++)
                        {
                            PresetItem preset = presetListView.Items[i] as PresetItem;

                            if (preset.PresetName.ToLowerInvariant().Contains(searchText.ToLowerInvariant()))
                            {
                                presetListView.SelectedIndex = i;
                                break;
                            }
                        }
                    }
                })));
            }
        }

        /// <summary>
        /// Scale above 2 picks the 4x image, above 1 the 2x one, otherwise 1x: 1.5 and exactly 2.0
        /// both give the 2x file.
        /// </summary>
        internal string VfxPackageThumbnail
        {
            get
            {
                string relativePath = myVegas.UIScaleFactor() > 2.0 ? "Resources/VFX_Packages_4x.png"
                                                   : myVegas.UIScaleFactor() > 1.0 ? "Resources/VFX_Packages_2x.png"
                                                   : "Resources/VFX_Packages_1x.png";
                return relativePath;
            }
        }

        /// <summary>
        /// Resolves the preset's node into presetItem.PlugIn and renders it into a new BitmapWidth
        /// × BitmapHeight ARGB bitmap. Setting PlugIn is what marks the item as done for
        /// CheckForForcingThumbnailGeneration and OnSetFocusHandler, and what lets UpdateThumbnail
        /// animate it. An unknown context returns without touching the item; a missing node leaves
        /// PlugIn null and the placeholder in place.
        /// </summary>
        protected void ThumbnailGenerator(PresetItem presetItem, VIDEOPLUGINPOOLCONTEXT pluginType, string message = "")
        {
            double previewScaleFactorSetting = 0.5;
            switch (pluginType)
            {
                case VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGIN_COMPOSITE:
                    presetItem.PlugIn = myVegas.VideoCompositeFX.FindChildByUniqueID(presetItem.PlugInUniqueID);
                    break;

                case VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGIN_EFFECT:
                    presetItem.PlugIn = myVegas.VideoFX.FindChildByUniqueID(presetItem.PlugInUniqueID);
                    // Video effects take the host's OFX resolution preference as a percentage,
                    // e.g. 50 gives 0.5; the other kinds keep 0.5.
                    previewScaleFactorSetting = myVegas.GetPreference(TPreferenceIntType.PN_INT_OFXRESOLUTION) / 100.0;
                    break;

                case VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGIN_GENERATOR:
                    presetItem.PlugIn = myVegas.Generators.FindChildByUniqueID(presetItem.PlugInUniqueID);
                    break;

                case VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGIN_TRANSITION:
                    presetItem.PlugIn = myVegas.Transitions.FindChildByUniqueID(presetItem.PlugInUniqueID);
                    break;

                default:
                    return;
            }
            if (presetItem.PlugIn == null)
                return;

            PixelFormat pixelFormat = PixelFormat.Format32bppArgb;
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(BitmapWidth, BitmapHeight, pixelFormat);
            Rectangle rectangle = new Rectangle(0, 0, BitmapWidth, BitmapHeight);
            // LockBits exposes the raw pixel memory whose Scan0 pointer the plugin writes into; it
            // is unlocked on both paths before any drawing or conversion.
            BitmapData bmpData = bmp.LockBits(rectangle, ImageLockMode.ReadWrite, pixelFormat);

            try
            {
                presetItem.PlugIn.InitPlugin(presetItem.Index, (int)pluginType);
                presetItem.PlugIn.AnimatePlugin(previewScaleFactorSetting, bmpData.Scan0, BitmapWidth, BitmapHeight, false);
                bmp.UnlockBits(bmpData);
            }
            catch (Exception e)
            {
                // Unlocked before drawing so the red fill works on the released bitmap; the failed
                // preset still receives this red image as its thumbnail below.
                bmp.UnlockBits(bmpData);
                //clear plugin and set background to red
                System.Drawing.Graphics gthumb = System.Drawing.Graphics.FromImage(bmp);
                gthumb.Clear(System.Drawing.Color.Red);
                gthumb.Dispose();
                var frmInfo = new StringBuilder();
                frmInfo.AppendFormat("\r\nException: {0}\r\ncreate thumb failed: ", e.Message);
            }

            // Replaces the shared placeholder for this item only; the GDI bitmap can be disposed
            // because Bitmap2BitmapImage has already decoded its own copy.
            presetItem.Thumbnail = Bitmap2BitmapImage(bmp);
            bmp.Dispose();
        }

        /// <summary>
        /// sync the favorite state of the button with the given unique id
        /// </summary>
        protected void SyncList(ObservableCollection<PluginButton> buttons, string uniqueId, bool isFavorited)
        {
            // Only the first button with that ID is updated; an ID with no button is ignored.
            var item = buttons.FirstOrDefault(b => b.UniqueID == uniqueId);
            if (item != null)
                item.IsFavorited = isFavorited;
        }

        #endregion

        #region ColorProperties
        /// <summary>
        /// Plain auto-properties: assigning a brush after bindings have read it raises no change
        /// notification.
        /// </summary>
        public Brush ColorBG { get; set; }
        public Brush ColorD { get; set; }
        public Brush ColorM { get; set; }
        public Brush ColorL { get; set; }
        public Brush ColorEdge { get; set; }
        public Brush ColorHover { get; set; }
        public Brush ColorFocus { get; set; }
        public Brush ColorText { get; set; }
        public Brush ColorTextGrey { get; set; }

        public Brush NormalColor { get; set; }
        public Brush HoverColor { get; set; }
        public Brush PressColor { get; set; }
        public Brush TextColor { get; set; }

        public Brush SelectedColor { get; set; }
        public Brush HighlightTextColor { get; set; }
        public Brush GrayTextColor { get; set; }
        public Brush BorderLineColor { get; set; }
        public Brush BackgroundColor { get; set; }

        /// <summary>
        /// Alpha is copied too, so a transparent GDI color stays transparent in WPF.
        /// </summary>
        private System.Windows.Media.Color GetWPFColor(System.Drawing.Color c)
        {
            return (System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B));
        }

        /// <summary>
        /// Host splitter width in device-independent units, e.g. 8 pixels at scale 2.0 gives 4; the
        /// int cast truncates 4.5 to 4.
        /// </summary>
        public int SplitterWidth
        {
            get
            {
                return (int)(myVegas.UIGetSplitterWidth() / myVegas.UIScaleFactor());
            }
        }

        /// <summary>
        /// The theme picks the lite or dark file set, then the scale picks the size: above 2 gives
        /// 4x, above 1 gives 2x, else the unsuffixed file. The first assignment is always replaced
        /// by one of the branches.
        /// </summary>
        public string FavoriteOnIcon
        {
            get
            {
                string relativePath = "Resources/FavoriteOn_4x_dark.png";
                if (myVegas.UIIsLiteInterface())
                {
                    relativePath = myVegas.UIScaleFactor() > 2.0 ? "Resources/FavoriteOn_4x_lite.png"
                                                       : myVegas.UIScaleFactor() > 1.0 ? "Resources/FavoriteOn_2x_lite.png"
                                                       : "Resources/FavoriteOn_lite.png";
                }
                else
                {
                    relativePath = myVegas.UIScaleFactor() > 2.0 ? "Resources/FavoriteOn_4x_dark.png"
                                                        : myVegas.UIScaleFactor() > 1.0 ? "Resources/FavoriteOn_2x_dark.png"
                                                        : "Resources/FavoriteOn_dark.png";
                }

                return relativePath;
            }
        }

        /// <summary>
        /// Same theme and scale rule as FavoriteOnIcon, for the unfavorited star.
        /// </summary>
        public string FavoriteOffIcon
        {
            get
            {
                string relativePath = "Resources/FavoriteOff_4x_dark.png";
                if (myVegas.UIIsLiteInterface())
                {
                    relativePath = myVegas.UIScaleFactor() > 2.0 ? "Resources/FavoriteOff_4x_lite.png"
                                                       : myVegas.UIScaleFactor() > 1.0 ? "Resources/FavoriteOff_2x_lite.png"
                                                       : "Resources/FavoriteOff_lite.png";
                }
                else
                {
                    relativePath = myVegas.UIScaleFactor() > 2.0 ? "Resources/FavoriteOff_4x_dark.png"
                                                        : myVegas.UIScaleFactor() > 1.0 ? "Resources/FavoriteOff_2x_dark.png"
                                                        : "Resources/FavoriteOff_dark.png";
                }

                return relativePath;
            }
        }

        /// <summary>
        /// Same theme and scale rule as FavoriteOnIcon, for the search box icon.
        /// </summary>
        public string SearchIcon
        {
            get
            {
                string relativePath = "Resources/SearchIcon_4x_dark.png";
                if (myVegas.UIIsLiteInterface())
                {
                    relativePath = myVegas.UIScaleFactor() > 2.0 ? "Resources/SearchIcon_4x_lite.png"
                                                       : myVegas.UIScaleFactor() > 1.0 ? "Resources/SearchIcon_2x_lite.png"
                                                       : "Resources/SearchIcon_lite.png";
                }
                else
                {
                    relativePath = myVegas.UIScaleFactor() > 2.0 ? "Resources/SearchIcon_4x_dark.png"
                                                       : myVegas.UIScaleFactor() > 1.0 ? "Resources/SearchIcon_2x_dark.png"
                                                       : "Resources/SearchIcon_dark.png";
                }


                return relativePath;
            }
        }

        #endregion

        /// <summary>
        /// Builds one button per usable node of root for the All list and allPlugIns, adds new IDs
        /// to allPluginsDictionary, and copies OFX plugins outside Vegas groups into the
        /// third-party list with their group names. Calling it twice adds every button twice to
        /// allPlugIns and the lists.
        /// </summary>
        protected void Fill_AllPlugIns(RoutedEventHandler clickEvent, Dictionary<string, string[]> allPluginsDictionary, ref ObservableCollection<PluginButton> listPluginButtonsAll, ref ObservableCollection<PluginButton> listPluginButtonsThirdParty, ref ObservableCollection<string> listThirdPartyGroups, PlugInNode root)
        {
            // Sorting ignores a "Vegas " prefix, so "Vegas Blur" sorts as "Blur" among the other
            // names.
            List<PlugInNode> plugins = root.OrderBy(si => si.Name.Replace("Vegas ", "")).ToList<PlugInNode>();
            for (int i = 0; i < plugins.Count; ++i)
            {
                PlugInNode node = plugins[i];
                // This ID and fixed-size nodes get neither a button nor a dictionary entry; their
                // index is still consumed, leaving gaps in the button names.
                if (node.UniqueID == "{Svfx:com.ellanix:colorgrading}"
                    || node.IsFixedSize)
                {
                    continue;
                }

                // New IDs get [name, empty group]; Create_PluginList later fills the group slot.
                if (!allPluginsDictionary.ContainsKey(node.UniqueID))
                    allPluginsDictionary.Add(node.UniqueID, new string[] { node.Name, "" });

                PluginButton pluginButton = new PluginButton(false);
                // "Vegas" anywhere in the name marks a built-in; only the "Vegas " prefix with its
                // space is stripped from the label.
                if (node.Name.Contains("Vegas"))
                {
                    try
                    {
                        pluginButton.Group = "Vegas";
                        pluginButton.Content = node.Name.Replace("Vegas ", "");
                        pluginButton.Name = "PluginsAllButton" + i.ToString();
                    }
                    catch (Exception)
                    {

                    }
                }
                else
                {
                    pluginButton.Group = "ThirdParty";
                    pluginButton.Content = node.Name;
                    pluginButton.Name = "PluginsAllButton" + i.ToString();
                }
                pluginButton.SetNode(node);
                pluginButton.UniqueID = node.UniqueID;
                pluginButton.Click += clickEvent;
                listPluginButtonsAll.Add(pluginButton);
                allPlugIns.Add(pluginButton);

                // For OFX nodes the group is node.Group, or the first word of the name when that
                // is null, e.g. "Acme Glow" gives "Acme"; a group containing "Vegas" is not listed
                // as third party.
                if (node.IsOFX)
                {
                    string group = "";
                    if (node.Group == null)
                    {
                        var splitted = node.Name.Split(' ');
                        group = splitted.Length != 0 ? splitted[0].Trim() : "Unknown";
                    }
                    else
                    {
                        group = node.Group;
                    }

                    if (!group.Contains("Vegas"))
                    {
                        // The original button, already in the All lists, takes the third-party
                        // group too; the third-party list gets a copy, and each group name is
                        // listed once in first-seen order.
                        pluginButton.Group = group;
                        listPluginButtonsThirdParty.Add(new PluginButton(pluginButton));
                        if (!listThirdPartyGroups.Contains(group))
                        {
                            listThirdPartyGroups.Add(group);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Render size is 100 × 60 times 1, 2 or 4 depending on scale: 1.5 gives 200 × 120, 2.5
        /// gives 400 × 240. Keeps the same 5:3 ratio as the displayed thumbnails.
        /// </summary>
        protected void SetupBitmap()
        {
            double scaling = 1;
            Vegas.COM.GetScaleFactor(out scaling);
            BitmapWidth = 100 * (scaling > 2.0 ? 4 : scaling > 1.0 ? 2 : 1);
            BitmapHeight = 60 * (scaling > 2.0 ? 4 : scaling > 1.0 ? 2 : 1);
            pixelFormat = PixelFormat.Format32bppArgb;
            ThumbnailBitmap = new System.Drawing.Bitmap(BitmapWidth, BitmapHeight, pixelFormat);
            rectangle = new Rectangle(0, 0, BitmapWidth, BitmapHeight);
        }

        protected ObservableCollection<PluginButton> LoadFavorites(ObservableCollection<PluginButton> listPluginButtonsAll)
        {
            ObservableCollection<PluginButton> listPluginButtonsFavorites = new ObservableCollection<PluginButton>();

            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            appData = Path.Combine(appData, "Vegas");
            if (Appgrade.IsVegasPro())
            {
                appData = Path.Combine(appData, "Vegas Pro");
            }
            else if (Appgrade.IsVMSPE())
            {
                appData = Path.Combine(appData, "Movie Studio Platinum");
            }
            else
            {
                appData = Path.Combine(appData, "Movie Studio");
            }
            appData = Path.Combine(appData, "Favorite PlugIns");

            switch (context)
            {
                case VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGIN_TRANSITION:
                    appData = Path.Combine(appData, "FavoritedTransitions.settings");
                    break;
                case VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGIN_EFFECT:
                    appData = Path.Combine(appData, "FavoritedVideoFX.settings");
                    break;
                case VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGIN_GENERATOR:
                    appData = Path.Combine(appData, "FavoritedGenerators.settings");
                    break;
                case VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGIN_COMPOSITE:
                    appData = Path.Combine(appData, "FavoritedCompositors.settings");
                    break;
            }
            FavoritesSettings.SettingsFile = appData;
            try
            {
                FavoritesSettings.Load();
            }
            catch (Exception)
            {

            }

            // Favorites are read only when GetSetting reports the setting; the copies keep the
            // original buttons untouched.
            if (FavoritesSettings.GetSetting(myFavoritesSetting))
            {
                foreach (var favoriteUniqueID in myFavoritesSetting.Value)
                {
                    try
                    {
                        PluginButton oldPlugin = listPluginButtonsAll.FirstOrDefault(plugin => plugin.UniqueID.Equals(favoriteUniqueID));

                        if (oldPlugin != null)
                        {
                            PluginButton plugin = new PluginButton(oldPlugin);
                            plugin.IsFavorited = true;
                            listPluginButtonsFavorites.Add(plugin);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return listPluginButtonsFavorites;
        }

        /// <summary>
        /// A fresh StringListSetting is filled so only the current IDs, in the collection's order,
        /// are written, not the list read at load. Save errors are swallowed, so a failed write
        /// leaves no trace.
        /// </summary>
        public void SaveFavorites(ObservableCollection<PluginButton> listPluginButtonsFavorites)
        {
            var myFavoritesSettingOutput = new StringListSetting("Favorites");
            foreach (var item in listPluginButtonsFavorites)
                myFavoritesSettingOutput.Value.Add(item.UniqueID);

            FavoritesSettings.SetSetting(myFavoritesSettingOutput);
            try
            {
                FavoritesSettings.Save();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Escape cancels; while the left or right button is still held the drag continues; once
        /// both are up the data is dropped. Handled keeps the default logic from overriding this
        /// choice.
        /// </summary>
        protected void QueryContinueDragHandler(object source, QueryContinueDragEventArgs e)
        {
            e.Handled = true;

            if (e.EscapePressed)
            {
                e.Action = DragAction.Cancel;
                return;
            }
            e.Action = DragAction.Drop;

            if ((e.KeyStates & DragDropKeyStates.LeftMouseButton) != 0)
            {
                e.Action = DragAction.Continue;
                return;
            }
            if ((e.KeyStates & DragDropKeyStates.RightMouseButton) != 0)
            {
                e.Action = DragAction.Continue;
                return;
            }
        }

        /// <summary>
        /// True when the move passes the system minimum drag distance on either axis; Math.Abs
        /// makes the direction irrelevant.
        /// </summary>
        public static bool OutsideDragDistance(Vector diff)
        {
            return (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
       Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance);
        }

        /// <summary>
        /// The current position is taken relative to null, matching how m_dragStartPoint is
        /// recorded, so the difference is a real pointer move.
        /// </summary>
        public static bool OutsideDragDistance(Point previousPoint)
        {
            Point point = Mouse.GetPosition(null);
            Vector diff = previousPoint - point;
            return OutsideDragDistance(diff);
        }

        /// <summary>
        /// The setters only store the value; change notifications come from OnMouseWheel, so
        /// bindings do not pick up values set here.
        /// </summary>
        public double ThumbnailWidth
        {
            get
            {
                return m_ThumbnailWidth;
            }
            set
            {
                m_ThumbnailWidth = value;
            }
        }

        public double ThumbnailHeight
        {
            get
            {
                return m_ThumbnailHeight;
            }
            set
            {
                m_ThumbnailHeight = value;
            }
        }

        #region Thumbnail Size Zooming
        /// <summary>
        /// Clamps v into [min, max]; min must not exceed max.
        /// </summary>
        private double Limit(double v, double min, double max)
        {
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }
        #endregion Thumbnail Size Zooming

        #region Search Handlers
        protected virtual void DoSearch()
        { }

        /// <summary>
        /// Shows buttons whose label contains target, ignoring case and culture, and collapses the
        /// rest. IndexOf with an empty target returns 0, so an empty search shows every button. A
        /// checked button that gets hidden also loses its selection, its presets and the info
        /// label.
        /// </summary>
        protected void SearchCategory(StackPanel source, string target)
        {
            StringComparison comparison = StringComparison.InvariantCultureIgnoreCase;

            foreach (PluginButton item in source.Children)
            {
                if (item.Content.ToString().IndexOf(target, comparison) >= 0)
                {
                    item.Visibility = Visibility.Visible;
                }
                else
                {
                    // check if .IsChecked is true (is plugin selected?) but hidden cause its filtered out
                    if (item.IsChecked == true)
                    {
                        // clear selection 
                        lastID = "";
                        lastSearchID = "";
                        item.IsChecked = false;

                        // gets the stackpanel that presets are stored
                        DependencyObject sp = VisualTreeHelper.GetParent(source);
                        DependencyObject otherGrid = VisualTreeHelper.GetParent(sp);
                        DependencyObject sv = VisualTreeHelper.GetParent(otherGrid);
                        DependencyObject mainGrid = VisualTreeHelper.GetParent(sv);
                        // Walks four parents up from source and takes child 2 of that ancestor,
                        // expecting a ScrollViewer whose content's first child is the preset
                        // ListView; the panel layout must match exactly.
                        DependencyObject dp = VisualTreeHelper.GetChild(mainGrid, 2);
                        DependencyObject dp2 = (dp as ScrollViewer).Content as DependencyObject;
                        ListView pl = VisualTreeHelper.GetChild(dp2, 0) as ListView;
                        // when presetListView.ItemsSource is assigned to do this we have to remove all items
                        itemSource.Clear();
                        pl.ItemsSource = null;

                        // Climbs from that grid to the TabItem, its TabControl and the enclosing
                        // Grid, whose first Label holds the plugin info.
                        TabItem tabitem = ((mainGrid as Grid).Parent as TabItem);

                        TabControl tabcontrol = tabitem.Parent as TabControl;
                        Grid uniforms = tabcontrol.Parent as Grid;
                        // first label
                        var description = from a in uniforms.Children.OfType<Label>()
                                          select a;

                        // clear out plugin info in case there are no more plugins avaible
                        if (description.Count() > 0)
                        {
                            description.ToList()[0].Content = "";
                        }
                    }
                    item.Visibility = Visibility.Collapsed;
                }
            }            
        }

        /// <summary>
        /// Set by OnTabSelected, and the plugin list also by SelectFirstFilteredPlugin; null until
        /// a tab has been selected.
        /// </summary>
        public ListView _listViewPlugins { get; set; }
        public ListView _listViewPresets { get; set; }
        /// <summary>
        /// Expects the tab content to be a Grid whose child 0 is a ScrollViewer around the plugin
        /// ListView and child 2 a ScrollViewer around a DockPanel holding the preset ListView.
        /// Clearing both IDs makes the re-raised click rebuild presets even if the same plugin was
        /// shown in another tab. It re-clicks the checked button, else checks and clicks the first,
        /// else clears the info label.
        /// </summary>
        protected void OnTabSelected(object sender, RoutedEventArgs e)
        {
            var checkedFound = false;
            // clear plugin selection in tabbed window so that static lastID doesn't bail out
            lastID = "";
            lastSearchID = "";
            TabItem tab = sender as TabItem;
            Grid uniform = (Grid)tab.Content;
            var scrollviewPlugin = (ScrollViewer)uniform.Children[0];
            _listViewPlugins = (ListView)scrollviewPlugin.Content;

            var presetPanel = (DockPanel)((ScrollViewer)uniform.Children[2]).Content;
            _listViewPresets = CalsaVel.Vegas.UI.Helper.FindChild<ListView>(presetPanel, "");

            // find selected plugin
            foreach (ToggleButton item in _listViewPlugins.Items)
            {
                if (item.IsChecked == true)
                {
                    // Raising ClickEvent runs the button's Click handlers, such as
                    // PluginButton_Click, without toggling IsChecked.
                    item.RaiseEvent(new RoutedEventArgs(ToggleButton.ClickEvent));
                    checkedFound = true;
                    break;
                }
            }

            // if none found
            if (!checkedFound)
            {
                if (_listViewPlugins.Items.Count > 0)
                {
                    var firstItem = _listViewPlugins.Items[0];
                    ToggleButton toggled = (ToggleButton)firstItem;
                    toggled.RaiseEvent(new RoutedEventArgs(ToggleButton.ClickEvent));
                    // Checked after the event, because raising Click alone leaves IsChecked
                    // unchanged.
                    toggled.IsChecked = true;
                }
                else
                {
                    TabControl listControls = (TabControl)tab.Parent;
                    Grid uniforms = (Grid)listControls.Parent;
                    Label label = CalsaVel.Vegas.UI.Helper.FindChild<Label>(uniforms, "");

                    // clear out plugin info in case there are no more plugins avaible
                    if (label != null)
                    {
                        label.Content = "";
                    }
                }
            }
        }

        /// <summary>
        /// Ctrl plus wheel zooms thumbnails; without Ctrl the wheel is left to scroll.
        /// </summary>
        protected void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                // e.Delta * 16 / 120 is integer math: one notch (120) adds 16, so 120 becomes 136
                // wide and 136 × 3 / 5 = 81.6 high; the width is clamped to 100..220.
                double width = Limit(ThumbnailWidth + e.Delta * 16 / 120, 100, 220);
                double height = width * 3 / 5;
                if (width != m_ThumbnailWidth)
                {
                    m_ThumbnailWidth = width;
                    m_ThumbnailHeight = height;
                    NotifyPropertyChanged("ThumbnailWidth");
                    NotifyPropertyChanged("ThumbnailHeight");
                }
                // Consumed even at a limit, when the width did not change and no notification was
                // raised.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Collects the selected events of all video tracks in track order and adds the package to
        /// each inside one undo step titled undoTitle. The first failure stops the remaining
        /// events; those already done stay in the step. Afterwards the last selected event's effect
        /// UI is opened; with no selection nothing happens.
        /// </summary>
        protected void AddPackageToSelectedTrack(string packageName, string undoTitle)
        {
            // add package to all selected events in video tracks.
            var events = project.Tracks
                .Where(trk => trk.IsVideo())
                .SelectMany(trk => trk.Events, (trk, evt) => new { trk, evt })
                .Where(a => a.evt.Selected)
                .Select(a => a.evt);

            // Materializes the query so it runs once, and Count and Last see the same events after
            // effects were added.
            var selEvents = events as VideoEvent[] ?? events.ToArray();
            if (selEvents.Count() > 0)
            {
                // Disposing the UndoBlock closes the undo step before the effect UI is opened.
                using (new UndoBlock(project, undoTitle))
                {
                    foreach (VideoEvent videoEvent in selEvents)
                    {
                        try
                        {
                            videoEvent.Effects.AddEffectsFromPackage(packageName);
                        }
                        catch (Exception)
                        {
                            break;
                        }
                    }
                }
                selEvents.Last().OpenVideoEffectUI();
            }
        }

        /// <summary>
        /// Adds fxPlugin to each selected video event inside one undo step and picks the preset at
        /// selectedPresetItem.Index, so a preset must have been pressed first. The first exception
        /// stops the loop. The last selected event's effect UI opens only when requested and at
        /// least one preset was applied.
        /// </summary>
        protected void AddPresetToSelectedTrack(PlugInNode fxPlugin, string undoTitle, bool openVideoEffectUI = false)
        {
            // add plugin to all selected events in video tracks.
            var events = project.Tracks
                .Where(trk => trk.IsVideo())
                .SelectMany(trk => trk.Events, (trk, evt) => new { trk, evt })
                .Where(a => a.evt.Selected)
                .Select(a => a.evt);

            var selEvents = events as VideoEvent[] ?? events.ToArray();

            var bkshow = false;

            if (selEvents.Count() > 0)
            {
                using (new UndoBlock(project, undoTitle))
                {
                    foreach (VideoEvent videoEvent in selEvents)
                    {
                        try
                        {
                            var effect = videoEvent.Effects.AddEffect(fxPlugin);
                            // The preset is chosen by index, then set by its name, e.g. Index 2
                            // sets the name of the third entry in the effect's Presets.
                            effect.Preset = effect.Presets[selectedPresetItem.Index].Name;
                            bkshow = true;
                            // Only OFX plugins listed in prePanCropFxs are placed before pan/crop.
                            if (fxPlugin.IsOFX && prePanCropFxs.Contains(fxPlugin.UniqueID))
                            {
                                effect.ApplyBeforePanCrop = true;
                            }
                        }
                        catch (Exception)
                        {
                            break;
                        }
                    }

                }
            }

            // only open ui when "Add Selected Event Plugin" button is clicked.
            if (openVideoEffectUI & bkshow)
            {
                selEvents.Last().OpenVideoEffectUI();
            }
        }
        #endregion Search Handlers

        #region Event Handler
        /// <summary>
        /// Records the drag origin and finds the pressed preset by the text of the panel's third
        /// visual child; with duplicate names the first match wins, and a panel without that
        /// TextBlock leaves selectedPresetItem null.
        /// </summary>
        protected void Preset_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            m_dragStartPoint = e.GetPosition(null);
            selectedPresetItem = null;

            StackPanel stackPanel = sender as StackPanel;
            if (VisualTreeHelper.GetChild(stackPanel, 2) is TextBlock presetText)
            {
                string presetName = presetText.Text;
                selectedPresetItem = itemSource.ToList().Find(p => p.PresetName == presetName);
            }
        }

        /// <summary>
        /// Up and Down move one item in the templated ListView; other keys pass through. No
        /// selection counts as index 0, so Down from nothing lands on index 1. With 5 items at
        /// index 4, Down gives min(5, 4) = 4, unchanged, so the key is consumed and nothing
        /// reloads.
        /// </summary>
        protected virtual void ScrollViewer_KeyDown(object sender, KeyEventArgs e)
        {
            var scrollViewer = sender as ScrollViewer;
            if (scrollViewer == null)
            {
                return;
            }

            var pluginListView = scrollViewer.TemplatedParent as ListView;
            if (pluginListView == null || pluginListView.Items.Count == 0)
            {
                return;
            }

            int moveStep;
            switch (e.Key)
            {
                case Key.Up:
                    moveStep = -1;
                    break;
                case Key.Down:
                    moveStep = 1;
                    break;
                default:
                    return;
            }

            // Keep navigation inside this list and deterministic at boundaries.
            int currentIndex = Math.Max(0, pluginListView.SelectedIndex);
            int nextIndex = Math.Max(0, Math.Min(currentIndex + moveStep, pluginListView.Items.Count - 1));
            if (nextIndex == currentIndex)
            {
                e.Handled = true;
                return;
            }

            PluginButton selectedPlugin = pluginListView.Items[nextIndex] as PluginButton;
            
            if (selectedPlugin != null)
            {
                pluginListView.SelectedItem = selectedPlugin;
                // forceUpdate is passed on; the base implementation is empty.
                SelectPluginAndUpdatePresets(selectedPlugin, forceUpdate: true);

                // Selections are cleared after the preset update and the new button checked again,
                // so exactly one button ends up checked.
                ClearAllPluginSelections();
                selectedPlugin.IsChecked = true;
                selectedPlugin.Focus();
            }

            e.Handled = true;
        }

        protected virtual void ClearAllPluginSelections()
        {
            foreach (PluginButton plugin in allPlugIns)
            {
                plugin.IsChecked = false;
            }
        }

        /// <summary>
        /// Empty virtual; keyboard navigation and SelectFirstFilteredPlugin call it, so in this
        /// class they update no presets.
        /// </summary>
        protected virtual void SelectPluginAndUpdatePresets(PluginButton plugin, bool forceUpdate = false)
        {

        }

        /// <summary>
        /// Empty virtual; PluginButton_MouseDown calls it before deciding between favorite toggle
        /// and drag start.
        /// </summary>
        protected virtual void ToggleButton_Click(object sender, MouseButtonEventArgs e)
        {

        }

        protected virtual void PluginFavorites_MouseDown(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// sender is the template root Grid of a PluginButton. A hit test then decides: an Image
        /// under the pointer is the favorite star and goes to PluginFavorites_MouseDown with null
        /// args; anything else records a drag origin with the first preset of the current list.
        /// Handled keeps the button from running its own click logic.
        /// </summary>
        protected void PluginButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Grid grid = sender as Grid;
            PluginButton pluginButton = grid.TemplatedParent as PluginButton;

            ToggleButton_Click(pluginButton, e);

            // figure out if someone clicked on the favorites star in theplugin
            IInputElement inputEle = grid.InputHitTest(e.GetPosition(grid));
            Image image = inputEle as Image;

            if (image != null)
            {
                PluginFavorites_MouseDown(image, null);
            }
            else if (image == null && itemSource.Count > 0)
            {
                m_dragStartPoint = e.GetPosition(null);
                selectedPresetItem = itemSource.ToList()[0];
            }

            e.Handled = true;
        }

        /// <summary>
        /// For the deselected item the static thumbnail is restored; the new item's preset panel
        /// becomes animObjectSel, a missing thumbnail is queued, and the timer starts unless a
        /// hover already drives it. Items whose container is not generated, such as ones
        /// virtualized off screen, are skipped.
        /// </summary>
        public void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                ListView listView = sender as ListView;
                if (e.RemovedItems.Count > 0)
                {
                    ListViewItem lvi = (ListViewItem)listView.ItemContainerGenerator.ContainerFromItem(e.RemovedItems[0]);

                    // get template's child's content
                    if (lvi != null)
                    {
                        ContentPresenter contentPresenter = FindVisualChild<ContentPresenter>(lvi);
                        if (contentPresenter != null)
                        {
                            DataTemplate dataTemplate = contentPresenter.ContentTemplate;
                            if (dataTemplate != null)
                            {
                                // get child's content
                                StackPanel stackPanel = (StackPanel)dataTemplate.FindName("m_PresetStackPanel", contentPresenter);
                                if (stackPanel != null)
                                {
                                    ResetThumbnail(stackPanel);
                                }
                            }
                        }
                    }
                }
                ListViewItem li = (ListViewItem)listView.ItemContainerGenerator.ContainerFromItem(e.AddedItems[0]);

                // get template's child's content
                if (li != null)
                {
                    ContentPresenter contentPresenter = FindVisualChild<ContentPresenter>(li);
                    if (contentPresenter != null)
                    {
                        DataTemplate dataTemplate = contentPresenter.ContentTemplate;
                        if (dataTemplate != null)
                        {
                            // get child's content
                            StackPanel stackPanel = (StackPanel)dataTemplate.FindName("m_PresetStackPanel", contentPresenter);
                            if (stackPanel != null)
                            {
                                animObjectSel = stackPanel;

                                try
                                {
                                    CheckForForcingThumbnailGeneration(animObjectSel as StackPanel);

                                    if (animObjectMouseHover == null && animTimer != null)
                                    {
                                        animTimer.Enabled = true;
                                    }
                                }
                                catch
                                {
                                    // On any failure the hover target is dropped and the timer
                                    // stopped, so no frame is drawn into a broken panel.
                                    animObjectMouseHover = null;
                                    if (animTimer != null)
                                    {
                                        animTimer.Enabled = false;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Hover takes over the animation: the counter restarts on the hovered panel, a missing
        /// thumbnail is queued, and the timer is enabled. A sender that is not a StackPanel lands
        /// in the catch, which clears the hover and stops the timer.
        /// </summary>
        protected void PresetItem_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                animObjectMouseHover = sender;
                ResetThumbnail(animObjectMouseHover as StackPanel);

                CheckForForcingThumbnailGeneration(animObjectMouseHover as StackPanel);

                animTimer.Enabled = true;
            }
            catch
            {
                animObjectMouseHover = null;
                if (animTimer != null)
                {
                    animTimer.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Restores the static thumbnail; the timer keeps running only while a selected preset
        /// still has to be animated.
        /// </summary>
        protected void PresetItem_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                animObjectMouseHover = null;
                ResetThumbnail(sender as StackPanel);
                if (animObjectSel == null)
                {
                    animTimer.Enabled = false;
                }
            }
            catch
            {
                animObjectMouseHover = null;
                if (animTimer != null)
                {
                    animTimer.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Expects Image, ProgressBar and TextBlock at child indexes 0, 1 and 2. Rewinds the shared
        /// frame counter, zeroes the bar and puts back the stored thumbnail found by preset name.
        /// Because ixAnimPos is shared, resetting either target rewinds the other's animation too.
        /// </summary>
        private void ResetThumbnail(StackPanel sp)
        {
            ixAnimPos = 0;
            if (VisualTreeHelper.GetChild(sp, 1) is ProgressBar pb)
            {
                pb.Value = (double)ixAnimPos / (cAnimIter - 1);
                pb.Refresh();
            }

            if (VisualTreeHelper.GetChild(sp, 2) is TextBlock presetText)
            {
                string presetName = presetText.Text;
                PresetItem itemSourcePresetItem = itemSource.ToList().Find(p => p.PresetName == presetName);
                if (itemSourcePresetItem != null)
                {
                    if (VisualTreeHelper.GetChild(sp, 0) is Image image)
                    {
                        image.Source = itemSourcePresetItem.Thumbnail;
                    }
                }
            }
        }

        /// <summary>
        /// A preset whose PlugIn is still null has not been through the two-argument
        /// ThumbnailGenerator; the one-argument virtual is queued for it at Input priority.
        /// </summary>
        private void CheckForForcingThumbnailGeneration(StackPanel sp)
        {
            if (VisualTreeHelper.GetChild(sp, 2) is TextBlock presetText)
            {
                string presetName = presetText.Text;
                PresetItem preset = itemSource.ToList().Find(p => p.PresetName == presetName);
                if (preset != null && preset.PlugIn == null)
                {
                    asyncOperations.Add(Dispatcher.BeginInvoke(DispatcherPriority.Input,
                        new Action(() =>
                            ThumbnailGenerator(preset))));
                }
            }
        }
        #endregion Event Hanlder

        #region Smooth Thumbnail Animation
        /// <summary>
        /// Disables and nulls the timer so callbacks already posted see null and do nothing;
        /// unsubscribing keeps host focus events from reaching a discarded panel.
        /// </summary>
        public void Dispose()
        {
            animTimer.Enabled = false;
            animTimer.Dispose();
            animTimer = null;
            parentWPFHolderView.SetFocusHandler -= OnSetFocusHandler;
            parentWPFHolderView.KillFocusHandler -= OnKillFocusHandler;
        }

        /// <summary>
        /// Limit the UI thread usage, called every 33 msec. 
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {

            // Runs on a thread-pool thread, so all frame work is posted to the dispatcher. With
            // AutoReset off, the timer restarts only inside the posted callback, so a busy UI
            // thread delays frames instead of piling up callbacks. When neither focused nor
            // hovered, nothing is posted and the timer stays off until a handler enables it.
            if (animTimer != null)
            {
                if (hasFocus || animObjectMouseHover != null)
                {
                    this.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        if (animTimer != null)
                        {
                            if (animObjectMouseHover != null || animObjectSel != null)
                            {
                                // Ticks 0-49 draw frames with pos 0..1, ticks 50-54 only count as
                                // the pause, and at 55 the counter wraps to 0 and mixBtoA flips.
                                // The timer is re-enabled even with no target, so ticks continue
                                // while focused.
                                if (ixAnimPos < cAnimIter)
                                {
                                    if (animObjectMouseHover != null)
                                    {
                                        UpdateThumbnail(animObjectMouseHover);
                                    }
                                    else if (animObjectSel != null)
                                    {
                                        UpdateThumbnail(animObjectSel);
                                    }
                                }
                                ixAnimPos++;

                                if (ixAnimPos >= cAnimIter + cPauseIter)
                                {
                                    mixBtoA = !mixBtoA;
                                    ixAnimPos = 0;
                                }
                            }
                            animTimer.Enabled = true;
                        }
                    }));
                }
            }
        }

        /// <summary>
        /// Walks three visual parents from the panel to its ListBoxItem, which a ListViewItem is,
        /// to get the PresetItem. Draws only when PlugIn is set and CanAnimate; pos = ixAnimPos /
        /// 49, so frame 49 gives 1.0 and frame 24 about 0.49. Each frame is a new bitmap, converted
        /// then disposed; any exception skips the frame silently.
        /// </summary>
        private void UpdateThumbnail(object obj)
        {
            try
            {
                double pos = (double)ixAnimPos / (cAnimIter - 1);
                StackPanel sp = obj as StackPanel;
                if (sp != null)
                {
                    DependencyObject itemsControl = VisualTreeHelper.GetParent(sp);
                    if (itemsControl != null)
                    {
                        DependencyObject itemsPresenter = VisualTreeHelper.GetParent(itemsControl);
                        if (itemsPresenter != null)
                        {
                            ListBoxItem listBoxItem = VisualTreeHelper.GetParent(itemsPresenter) as ListBoxItem;
                            if (listBoxItem != null)
                            {
                                PresetItem item = listBoxItem.Content as PresetItem;
                                if (item != null)
                                {
                                    if (item.PlugIn != null
                                        && item.PlugIn.CanAnimate())
                                    {
                                        PixelFormat pixelFormat = PixelFormat.Format32bppArgb;
                                        System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(BitmapWidth, BitmapHeight, pixelFormat);
                                        try
                                        {
                                            Rectangle rectangle = new Rectangle(0, 0, BitmapWidth, BitmapHeight);
                                            BitmapData bmpData = bmp.LockBits(rectangle, ImageLockMode.ReadWrite, pixelFormat);
                                            try
                                            {
                                                item.PlugIn.AnimatePlugin(pos, bmpData.Scan0, BitmapWidth, BitmapHeight, mixBtoA);
                                            }
                                            finally
                                            {
                                                bmp.UnlockBits(bmpData);
                                            }

                                            if (VisualTreeHelper.GetChild(sp, 0) is Image image)
                                                image.Source = Bitmap2BitmapImage(bmp);
                                        }
                                        finally
                                        {
                                            bmp.Dispose();
                                        }

                                        if (VisualTreeHelper.GetChild(sp, 1) is ProgressBar pb)
                                            pb.Value = pos;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            { }
        }
        #endregion Smooth Thumbnail Animation

        #region Install Package Icon
        /// <summary>
        /// ANSI import of the shell's file information call; SHFILEINFO below has to match its ANSI
        /// layout for the struct size passed in GetIcon to be right.
        /// </summary>
        [DllImport("shell32", EntryPoint = "SHGetFileInfo", CharSet=CharSet.Ansi)]
        static extern Int32 SHGetFileInfo(
            String pszPath,
            uint dwFileAttributes,
            out SHFILEINFO psfi,
            uint cbFileInfo,
            uint flags);

        private const uint SHGFI_ICON = 0x000000100;     // get icon

        // Constants that are FILE_ATTRIBUTE_ values
        private const uint FILE_ATTRIBUTE_READONLY = 0x00000001;
        private const uint FILE_ATTRIBUTE_HIDDEN = 0x00000002;
        private const uint FILE_ATTRIBUTE_SYSTEM = 0x00000004;
        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;
        private const uint FILE_ATTRIBUTE_ARCHIVE = 0x00000020;
        private const uint FILE_ATTRIBUTE_DEVICE = 0x00000040;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
        private const uint FILE_ATTRIBUTE_TEMPORARY = 0x00000100;
        private const uint FILE_ATTRIBUTE_SPARSE_FILE = 0x00000200;
        private const uint FILE_ATTRIBUTE_REPARSE_POINT = 0x00000400;
        private const uint FILE_ATTRIBUTE_COMPRESSED = 0x00000800;
        private const uint FILE_ATTRIBUTE_OFFLINE = 0x00001000;
        private const uint FILE_ATTRIBUTE_NOT_CONTENT_INDEXED = 0x00002000;
        private const uint FILE_ATTRIBUTE_ENCRYPTED = 0x00004000;
        private const uint FILE_ATTRIBUTE_VIRTUAL = 0x00010000;

        /// <summary>
        /// Sequential ANSI layout with 260- and 80-character buffers; hIcon comes back owned by the
        /// caller and GetIcon releases it with DestroyIcon.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        };

        [DllImport("user32", EntryPoint = "DestroyIcon")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        private const uint SHGFI_DISPLAYNAME = 0x000000200;     // get display name
        private const uint SHGFI_TYPENAME = 0x000000400;     // get type name
        private const uint SHGFI_ATTRIBUTES = 0x000000800;     // get attributes
        private const uint SHGFI_ICONLOCATION = 0x000001000;     // get icon location
        private const uint SHGFI_EXETYPE = 0x000002000;     // return exe type
        private const uint SHGFI_SYSICONINDEX = 0x000004000;     // get system icon index
        private const uint SHGFI_LINKOVERLAY = 0x000008000;     // put a link overlay on icon
        private const uint SHGFI_SELECTED = 0x000010000;     // show icon in selected state
        private const uint SHGFI_ATTR_SPECIFIED = 0x000020000;     // get only specified attributes
        private const uint SHGFI_LARGEICON = 0x000000000;     // get large icon
        private const uint SHGFI_SMALLICON = 0x000000001;     // get small icon
        private const uint SHGFI_OPENICON = 0x000000002;     // get open icon
        private const uint SHGFI_SHELLICONSIZE = 0x000000004;     // get shell size icon
        private const uint SHGFI_PIDL = 0x000000008;     // pszPath is a pidl
        private const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;     // use passed dwFileAttribute
        #endregion

        /// <summary>
        /// Raised only through NotifyPropertyChanged, and in this class only for ThumbnailWidth and
        /// ThumbnailHeight.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        /// <summary>
        /// Loads an image resource from the TransitionWPFLibrary assembly by pack URI; Freeze makes
        /// it read-only and usable from any thread.
        /// </summary>
        protected static BitmapImage LoadEmbeddedImage(string relativePath)
        {
            var uri = new Uri("pack://application:,,,/TransitionWPFLibrary;component/" + relativePath, UriKind.Absolute);
            var source = new BitmapImage(uri);
            source.Freeze();
            return source;
        }

        /// <summary>
        /// Round-trips through an in-memory BMP; OnLoad makes EndInit decode the whole stream, so
        /// the image stays valid after the using block disposes it.
        /// </summary>
        protected BitmapImage Bitmap2BitmapImage(System.Drawing.Bitmap bitmap)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                bitmap.Save(memory, ImageFormat.Bmp);
                memory.Position = 0;
                BitmapImage bitmapimage = new BitmapImage();
                bitmapimage.BeginInit();
                bitmapimage.StreamSource = memory;
                bitmapimage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapimage.EndInit();

                return bitmapimage;
            }
        }

        /// <summary>
        /// Depth-first, pre-order search returning the first descendant of the type, never obj
        /// itself; null when none exists.
        /// </summary>
        protected childItem FindVisualChild<childItem>(DependencyObject obj) where childItem : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (child != null && child is childItem)
                {
                    return (childItem)child;
                }
                else
                {
                    childItem childOfChild = FindVisualChild<childItem>(child);
                    if (childOfChild != null)
                    {
                        return childOfChild;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Climbs visual parents recursively and returns the nearest one of type T, or null at the
        /// root.
        /// </summary>
        private T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            // get parent item
            DependencyObject parentObject = VisualTreeHelper.GetParent(child);
            if (parentObject == null) return null;
            // check if the parent matches the type we're looking for
            if (parentObject is T parent)
                return parent;
            else
                return FindVisualParent<T>(parentObject);
        }

        /// <summary>
        /// Tracks whether the filter popup counts as open. The first mouse press marks it open and
        /// lets the press through; the next marks it closed and marks the press handled.
        /// PupData_PopupClosed resets it when the popup closes by other means.
        /// </summary>
        private bool pupDataOpen;
        public void FilterToggleButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!pupDataOpen)
            {
                pupDataOpen = true;
            }
            else
            {
                pupDataOpen = false;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Any key toggles the flag, but the key is never marked handled.
        /// </summary>
        public void FilterToggleButton_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!pupDataOpen)
            {
                pupDataOpen = true;
            }
            else
            {
                pupDataOpen = false;
            }
        }

        protected void PupData_PopupClosed(object sender, EventArgs e)
        {
            pupDataOpen = false;
        }

        #region Popup Close Button
        /// <summary>
        /// sender must be the Popup that owns the command binding; any other sender throws here.
        /// </summary>
        protected void CloseCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            Popup p = sender as Popup;
            p.IsOpen = false;
        }
        #endregion Popup Close Button

        #region Support Generation of Thumbnails for single presets
        /// <summary>
        /// Empty here; OnSetFocusHandler and CheckForForcingThumbnailGeneration queue this
        /// overload, so those paths render nothing in this class.
        /// </summary>
        protected virtual void ThumbnailGenerator(PresetItem newItem)
        {
        }
        #endregion

        #region Cancel Generation of Preview Thumbnails
        /// <summary>
        /// This cancels the queue of thumb previews that are being computed.
        /// </summary>
        protected void CancelPendingThumbRequest()
        {
            // Walks backwards so RemoveAt does not shift entries still to be visited. Completed or
            // aborted operations are dropped; pending ones are aborted and dropped. Abort returns
            // false for an operation already executing, which stays listed until a later call
            // finds it completed.
            int resultsOk = 0;
            int resultsFailed = 0;
            if (asyncOperations != null
                && asyncOperations.Count > 0)
            {
                for (int index = asyncOperations.Count - 1; 0 <= index; index--)
                {
                    DispatcherOperation operation = asyncOperations[index];
                    if (operation.Status == DispatcherOperationStatus.Completed
                        || operation.Status == DispatcherOperationStatus.Aborted)
                    {
                        asyncOperations.RemoveAt(index);
                        resultsOk++;
                    }
                    // Task can still be cancelled -> stop computing it
                    else
                    {
                        if (operation.Abort())
                        {
                            asyncOperations.RemoveAt(index);
                            resultsFailed++;
                        }
                    }
                }
            }
        }
        #endregion Cancel Generation of Preview Thumbnails

        #region Custom Icon for selected Event
        /// <summary>
        /// Gets the shell icon for a file.
        /// </summary>
        /// <param name="path">The filename to get the icon for.</param>
        /// <param name="smallIcon">Whether or not to use small (16x16) icons, or large (32x32) icons</param>
        /// <param name="isDirectory">If the file is a directory, and therefore if file attributes should be used.</param>
        /// <returns>The icon</returns>
        public BitmapSource GetIcon(string path, bool smallIcon, bool isDirectory)
        {
            // SHGFI_USEFILEATTRIBUTES makes the shell pick the icon from the name's extension and
            // the given attributes without opening the file, so the path need not exist; the large
            // icon is used unless smallIcon is set.
            uint flags = SHGFI_ICON | SHGFI_USEFILEATTRIBUTES;
            if (smallIcon)
                flags |= SHGFI_SMALLICON;

            uint fileAttributes = FILE_ATTRIBUTE_NORMAL;
            if (isDirectory)
            {
                fileAttributes |= FILE_ATTRIBUTE_DIRECTORY;
            }

            SHFILEINFO shfi;

            int result;
            // Get the icon.
            result = SHGetFileInfo(path, fileAttributes, out shfi, (uint)Marshal.SizeOf(typeof(SHFILEINFO)), flags);

            // Check the result.
            if (result != 0)
            {
                // CreateBitmapSourceFromHIcon copies the icon's pixels, so the HICON can be
                // destroyed right away; a zero result returns null, which GetImagePlaceHolder
                // turns into a null placeholder.
                BitmapSource myBitmapSource = Imaging.CreateBitmapSourceFromHIcon(
                    shfi.hIcon,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());

                DestroyIcon(shfi.hIcon);
                return myBitmapSource;
            }
            else
            {
                return null;
            }
        }
        #endregion
    }
}
