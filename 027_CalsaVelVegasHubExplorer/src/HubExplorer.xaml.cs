/*
 * Main part of the Hub Explorer pane: its constructor, fields and helpers. The pane lists the hub's
 * collections (the projects set holds one collection per saved project) and the assets of the chosen
 * one. On focus or refresh, with the AutoSaveHub preference on, the saved project's media are synced
 * with its collection (UpdateVegasProjectCollection). The context menu previews or opens, syncs
 * (upload or download through the SDK) and removes assets.
 */
namespace CalsaVel.Vegas.HubExplorer
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using Belrinor.Hub.Sdk.Api.Helpers;
    using Belrinor.Hub.Sdk.Common.Helpers;
    using Belrinor.Hub.Sdk.SdkInterface;
    using Belrinor.Hub.Sdk.StateMachines;
    using CalsaVel.RaldaVo.FileExplorer;
    using CalsaVel.RaldaVo.FileExplorer.Core;
    using CalsaVel.Vegas.ObroRel;
    using Microsoft.WindowsAPICodePack.Shell;

    /// <summary>A node of the collection tree: a hub collection (or collection set) and its sub-collections.</summary>
    public class CollectionNode
    {
        /// <summary>
        /// Set from the hub collection's name; for project collections ProjectNode matches it
        /// against the project file name without extension.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Set for top-level nodes and Collection for nodes under a parent; RefreshVEGASHub then
        /// changes the projects root to VEGASProjectCollection. LoadContents checks for
        /// FileDropCollection to flag file-drop assets.
        /// </summary>
        public NaviType NaviType { get; set; }
        public MxAssetCollection AssetCollection { get; set; }
        /// <summary>
        /// For a top-level node this is the collection itself; for a sub-collection it is the set
        /// it was listed under.
        /// </summary>
        public MxAssetCollection AssetCollectionSet { get; set; }
        /// <summary>
        /// Null for top-level nodes; LoadContents compares it with vegasProjectsCollection to mark
        /// assets as belonging to a project.
        /// </summary>
        public CollectionNode Parent { get; set; }
        public ObservableCollection<CollectionNode> SubCollections { get; } = new ObservableCollection<CollectionNode>();
    }

    public partial class HubExplorer
    {
        #region Attributes

        private readonly Vegas myVegas;
        /// <summary>
        /// Created once in the constructor on the local database folder; every collection and asset
        /// query in the pane goes through it.
        /// </summary>
        private MxAssetManager manager;
        /// <summary>
        /// Null until the first RefreshVEGASHub builds the tree, which is why ProjectNode reads it
        /// with ?.
        /// </summary>
        private CollectionNode vegasProjectsCollection;
        /// <summary>
        /// Follows the list selection; LoadContents clears it whenever the list is rebuilt.
        /// </summary>
        private UserContent selectedAsset;
        /// <summary>
        /// The asset of the running sync; the upload progress handler reads its file name for the
        /// status text.
        /// </summary>
        private AssetSync assetBeingSynced;
        private string downloadTarget;
        private string vegasContentFolder;
        private string vegasProjectsFolder;
        private string fileDropFolder;
        /// <summary>
        /// Files created or deleted in the content folder set doReload, so the next refresh
        /// rebuilds the list.
        /// </summary>
        private FileSystemWatcher watcherVegasContentFolder;
        private MediaInfoCache mediaInfoCache = new MediaInfoCache();
        /// <summary>
        /// Guards the one-time tree build in RefreshVEGASHub.
        /// </summary>
        private bool isHubInitialized;
        private bool isHubLogin;
        /// <summary>
        /// Starts true so the first refresh loads the list.
        /// </summary>
        private bool doReload = true;
        /// <summary>
        /// Set before a project-collection sync starts; while it is true, refreshes skip that sync.
        /// </summary>
        private bool updatingProjectCollection;
        /// <summary>
        /// Allows one sync at a time: MenuItemSync_Click returns early while this is set, and late
        /// progress callbacks are ignored once it is cleared.
        /// </summary>
        private bool hubOperationInProgress;
        /// <summary>
        /// Replaced at the start of each sync; the cancel button cancels whichever source is
        /// current.
        /// </summary>
        private CancellationTokenSource hubOperationTokenSource = new CancellationTokenSource();
        private double m_ThumbnailWidth = 240;
        /// <summary>
        /// The constructor writes this field directly, so the initial value raises no
        /// PropertyChanged.
        /// </summary>
        private bool enableHubProjectCollection;

        #endregion

        /// <summary>
        /// Root nodes of the collection tree; the projects root is added first, then the other
        /// sets.
        /// </summary>
        public ObservableCollection<CollectionNode> Navigation { get; } = new ObservableCollection<CollectionNode>();

        public ObservableCollection<UserContent> Contents { get; } = new ObservableCollection<UserContent>();

        /// <summary>Mirrors the AutoSaveHub preference for the toggle button.</summary>
        public bool EnableHubProjectCollection
        {
            get { return enableHubProjectCollection; }
            set { enableHubProjectCollection = value; NotifyPropertyChanged(nameof(EnableHubProjectCollection)); }
        }

        /// <summary>
        /// Strings and folders are set up before the asset manager exists. The first hub refresh is
        /// deferred to Loaded, so it runs once the pane is shown rather than inside the
        /// constructor.
        /// </summary>
        public HubExplorer(Vegas vegas)
        {
            myVegas = vegas;
            InitializeComponent();
            SetupStrings();
            SetupFolders();
            manager = new MxAssetManager("HubExplorer", ConfigSettings.Instance.LocalDbFolder, true);
            enableHubProjectCollection = myVegas.GetPreference(TPreferenceBOOLType.AutoSaveHub);
            // Keeps selectedAsset in step with the list, so code using the field sees the current
            // row.
            ContentListView.SelectionChanged += (s, e) => selectedAsset = ContentListView.SelectedItem as UserContent;
            Loaded += async (s, e) => await RefreshVEGASHub(false);
        }

        public static string LRZ(string id)
        {
            // Prefixes the pane's key: "Refresh" is looked up as "HubExplorer.Refresh".
            return Vegas.LRZ(string.Format("HubExplorer.{0}", id));
        }

        private void SetupStrings()
        {
            RefreshButton.Content = LRZ("Refresh");
            NewCollectionButton.Content = LRZ("NewCollection");
            EnableHubProjectCollectionToggleButton.Content = LRZ("AutoSaveHub");
            menuItemSync.Header = LRZ("Sync");
            menuItemRemoveMenu.Header = LRZ("Remove");
            menuItemRemoveFromLocal.Header = LRZ("RemoveFromLocal");
            menuItemRemoveFromHub.Header = LRZ("RemoveFromHub");
            columnName.Header = LRZ("Name");
            columnType.Header = LRZ("Type");
            columnSize.Header = LRZ("Size");
            columnDate.Header = LRZ("CreationDate");
            columnState.Header = LRZ("State");
        }

        /// <summary>The four shared folders under the root the SharedFilesFolder preference names (default: Documents\VEGAS).</summary>
        private void SetupFolders()
        {
            string root = myVegas.GetPreference(TPreferenceStringType.SharedFilesFolder);
            // A blank preference falls back to a VEGAS folder under the user's Documents.
            if (string.IsNullOrWhiteSpace(root))
                root = Path.Combine(KnownFolders.Documents.Path, "VEGAS");
            downloadTarget = Path.Combine(root, @"Mobile Uploads");
            vegasContentFolder = Path.Combine(root, @"VEGAS Content");
            vegasProjectsFolder = Path.Combine(root, @"VEGAS Projects");
            fileDropFolder = Path.Combine(root, @"File Drop");
            foreach (string folder in new[] { downloadTarget, vegasContentFolder, vegasProjectsFolder, fileDropFolder })
                Directory.CreateDirectory(folder);
            // Only the content folder itself is watched; changes in its subfolders raise nothing,
            // because IncludeSubdirectories stays false.
            watcherVegasContentFolder = new FileSystemWatcher(vegasContentFolder) { EnableRaisingEvents = true };
            watcherVegasContentFolder.Created += (s, e) => doReload = true;
            watcherVegasContentFolder.Deleted += (s, e) => doReload = true;
            DownloadTargetDesc_ToolTip.Text = string.Format(LRZ("Tooltip.DownloadTargetDesc"), root);
        }

        /// <summary>Called by the holder when the pane gets the focus.</summary>
        public async Task OnSetFocus()
        {
            await RefreshVEGASHub(false);
        }

        private bool IsLoggedIn()
        {
            return HubLoginState.Instance.IsLoggedIn();
        }

        /// <summary>
        /// Null when logged out; that null is what the manager calls receive in place of a user.
        /// </summary>
        private MxHubUser User => IsLoggedIn() ? MxHubUser.Instance : null;

        /// <summary>Builds the tree once (the projects set and its collections), syncs the saved project's
        /// collection when AutoSaveHub is on, and reloads the list of the chosen collection.</summary>
        private async Task RefreshVEGASHub(bool showMessageInvokedByUser)
        {
            isHubLogin = IsLoggedIn();
            textblockUsage.Text = isHubLogin ? "" : LRZ("NotLoggedIn");
            if (showMessageInvokedByUser && !isHubLogin)
                ShowMessage(LRZ("NotLoggedIn"), LRZ("HubExplorerTitle"));

            if (!isHubInitialized)
            {
                // Top-level sets are listed with a null parent. The projects set is found by its
                // exact name, or created when missing.
                var sets = await manager.GetCollections(User, null);
                var projectsSet = sets.FirstOrDefault(c => c.Name == "VEGAS Projects") ?? await manager.AddCollection("VEGAS Projects", null);
                vegasProjectsCollection = CollectionGenerator(projectsSet, null, null);
                // The projects root is retyped after generation so the tree can tell it apart from
                // ordinary sets.
                vegasProjectsCollection.NaviType = NaviType.VEGASProjectCollection;
                foreach (var collection in await manager.GetCollections(User, projectsSet))
                    vegasProjectsCollection.SubCollections.Add(CollectionGenerator(collection, projectsSet, vegasProjectsCollection));
                Navigation.Add(vegasProjectsCollection);
                // Every other set becomes its own root after the projects root; the projects set
                // is skipped by reference.
                foreach (var set in sets.Where(c => c != projectsSet))
                    Navigation.Add(CollectionGenerator(set, null, null));
                // Set only after every await above has finished, so later refreshes reuse the tree
                // without querying the hub again.
                isHubInitialized = true;
            }

            string projectPath = myVegas.Project.FilePath;
            // The sync needs AutoSaveHub on, no sync already running, and a project saved on disk;
            // an unsaved project has a null or missing path and is skipped.
            if (EnableHubProjectCollection && !updatingProjectCollection && projectPath != null && File.Exists(projectPath))
            {
                // Set before the await, so a refresh that arrives while the sync is awaited (for
                // example a second focus) does not start another.
                updatingProjectCollection = true;
                await UpdateVegasProjectCollection(projectPath, GetVegasAssets());
                doReload = true;
            }

            if (doReload)
            {
                doReload = false;
                // The tree's selected node wins; otherwise the saved project's node is used. With
                // neither, LoadContents just leaves the list empty.
                await LoadContents(CollectionTreeView.SelectedItem as CollectionNode ?? ProjectNode(projectPath));
            }
        }

        /// <summary>The tree node of the saved project's collection, if it has one.</summary>
        private CollectionNode ProjectNode(string projectPath)
        {
            // A project saved as Wedding.veg is looked up under the name "Wedding".
            string name = projectPath == null ? null : Path.GetFileNameWithoutExtension(projectPath);
            return vegasProjectsCollection?.SubCollections.FirstOrDefault(n => n.Name == name);
        }

        /// <summary>The project's media as assets: one per file media (generated media have no file).</summary>
        private List<VEGASAsset> GetVegasAssets()
        {
            var assets = new List<VEGASAsset>();
            foreach (Media media in myVegas.Project.MediaPool)
            {
                // Skips media without a file and generated media. It also skips a path already
                // added, so two media of one file give one asset; the path match is
                // case-sensitive.
                if (media.FilePath == null || media.Generator != null || assets.Exists(a => a.MediaPath == media.FilePath))
                    continue;
                assets.Add(new VEGASAsset
                {
                    MediaPath = media.FilePath,
                    KeyString = media.KeyString,
                    VegasAssetType = VEGASAssetType.Media,
                    ShowInUI = true,
                    AssetName = Path.GetFileName(media.FilePath),
                });
            }
            return assets;
        }

        private async Task LoadContents(CollectionNode node)
        {
            // Cleared before any await, so a null node or a node without a collection leaves an
            // empty list.
            Contents.Clear();
            selectedAsset = null;
            if (node?.AssetCollection == null)
                return;
            var assets = await manager.GetAssets(User, node.AssetCollection);
            var items = new List<UserContent>();
            foreach (var asset in assets)
            {
                var metadata = asset.GetMetaData();
                // Assets whose metadata has Show set to "False" are hidden from the list.
                if (metadata.TryGetValue("Show", out string show) && show == "False")
                    continue;
                // The name comes from AssetName metadata when present, else the file name. Size is
                // the local file length if the file is on disk, else the size on the hub. Creation
                // date is known only for local assets.
                items.Add(new UserContent
                {
                    AssetFile = asset,
                    MxParent = node.AssetCollection,
                    Name = metadata.TryGetValue("AssetName", out string name) ? name : asset.FileName,
                    Size = asset.IsLocal && File.Exists(asset.FilePath) ? new FileInfo(asset.FilePath).Length : asset.SizeOnHub,
                    MimeType = GetMimeType(asset),
                    Type = AssetTypeConverter(asset),
                    IsAssetPartOfVEGASProjects = node.Parent == vegasProjectsCollection,
                    IsSubClip = metadata.TryGetValue("VEGASAssetType", out string type) && type == VEGASAssetType.SubClip.ToString(),
                    IsFileDropAsset = node.NaviType == NaviType.FileDropCollection,
                    IsLocal = IsAssetExistInLocal(asset),
                    IsCloud = IsAssetExistInCloud(asset),
                    CreationDate = asset.IsLocal ? File.GetCreationTimeUtc(asset.FilePath) : DateTime.MinValue,
                    UploadDate = DateTime.MinValue,
                });
            }
            // Sorted before adding, so the bound list receives the rows already in name order.
            items.Sort(new UserContentComparer("Name", System.ComponentModel.ListSortDirection.Ascending));
            foreach (var item in items)
                Contents.Add(item);
        }

        /// <summary>A tree node for a hub collection; a collection under the projects set is a project collection.</summary>
        private CollectionNode CollectionGenerator(MxAssetCollection collection, MxAssetCollection collectionSet, CollectionNode parent)
        {
            // A null parent makes a Set node whose set is itself; otherwise a Collection node
            // remembers collectionSet as its set.
            return new CollectionNode
            {
                Name = collection.Name,
                NaviType = parent == null ? NaviType.Set : NaviType.Collection,
                AssetCollection = collection,
                AssetCollectionSet = parent == null ? collection : collectionSet,
                Parent = parent,
            };
        }

        /// <summary>Adds a project collection's node on the UI thread, once.</summary>
        private void AddToSubCollection(CollectionNode col)
        {
            // Runs on the UI thread because the tree is bound to this collection. A node whose
            // AssetCollection is already present is not added twice.
            Dispatcher.Invoke(() =>
            {
                if (!vegasProjectsCollection.SubCollections.Any(n => n.AssetCollection == col.AssetCollection))
                    vegasProjectsCollection.SubCollections.Add(col);
            });
        }

        /// <summary>The hub asset for a file path, if the asset database has one.</summary>
        private async Task<MxAssetFile> GetAssetIfExistsAsync(string path, bool ignoreCase)
        {
            // Lists all assets (a null collection) and returns the first whose path matches;
            // ignoreCase chooses between ordinal case-insensitive and exact comparison.
            var assets = await manager.GetAssets(User, null);
            var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return assets.FirstOrDefault(a => string.Equals(a.FilePath, path, comparison));
        }

        private static readonly string[] imageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".exr", ".dpx", ".webp" };
        private static readonly string[] audioExtensions = { ".wav", ".mp3", ".aac", ".m4a", ".flac", ".ogg", ".wma", ".aif", ".aiff" };
        private static readonly string[] videoExtensions = { ".mp4", ".mov", ".avi", ".mxf", ".mts", ".m2ts", ".mkv", ".wmv", ".mpg", ".mpeg", ".webm", ".m4v" };

        /// <summary>The SDK media type by file extension.</summary>
        private MediaType GetAssetType(string path)
        {
            // Lowercased, so ".MP4" matches ".mp4"; a path without an extension gives "" and falls
            // through to Other.
            string ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            // Project files are checked first; no other list contains ".veg".
            if (ext == ".veg") return MediaType.Project;
            if (imageExtensions.Contains(ext)) return MediaType.Image;
            if (audioExtensions.Contains(ext)) return MediaType.Audio;
            if (videoExtensions.Contains(ext)) return MediaType.Video;
            return MediaType.Other;
        }

        private Type AssetTypeConverter(MxAssetFile assetFile)
        {
            // Project and any other media type both map to Type.Other.
            switch (assetFile.MediaType)
            {
                case MediaType.Image: return Type.Image;
                case MediaType.Video: return Type.Video;
                case MediaType.Audio: return Type.Audio;
                default: return Type.Other;
            }
        }

        /// <summary>A byte count in the largest fitting unit, e.g. 1536 gives 1.5 KB; with showBytes the exact count follows.</summary>
        private static string SizeInBytesToString(UInt64 bytes, bool showBytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double value = bytes;
            int unit = 0;
            // Divides by 1024 until the value is below 1024 or the last unit is reached, so 2048
            // TB stays "2048 TB".
            while (value >= 1024 && unit < units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            // Bytes are shown as the exact integer, larger units with at most one decimal. For
            // example, 500 gives "500 B", and 3221225472 gives "3 GB", or with showBytes "3 GB
            // (3221225472 B)". Plain bytes never get the bracket.
            string text = unit == 0 ? bytes + " B" : value.ToString("0.#") + " " + units[unit];
            return showBytes && unit > 0 ? text + " (" + bytes + " B)" : text;
        }

        private void ShowMessage(string message, string title)
        {
            MessageBox.Show(message, title);
        }

        private async void CollectionTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            await LoadContents(e.NewValue as CollectionNode);
        }

        /// <summary>Asks a name (HubCollectionWindow) and adds a collection at the top of the tree.</summary>
        private async void NewCollectionButton_Click(object sender, RoutedEventArgs e)
        {
            var window = new HubCollectionWindow(myVegas) { LabelText = LRZ("NewCollectionName") };
            // A collection is added only when the dialog returns true, is confirmed and has a
            // non-blank name.
            if (window.ShowDialog() == true && window.Confirmed && !string.IsNullOrWhiteSpace(window.InputText))
            {
                var collection = await manager.AddCollection(window.InputText, null);
                // The new collection is appended as a top-level node at the end of the tree.
                Navigation.Add(CollectionGenerator(collection, null, null));
            }
        }

        private void SyncCancelButton_Click(object sender, RoutedEventArgs e)
        {
            hubOperationTokenSource.Cancel();
        }

        private void AssetFile_UploadProgressChanged(object sender, double e)
        {
            // Progress can arrive off the UI thread, so the text is set through the dispatcher at
            // background priority. The in-progress check runs when the update executes, so a late
            // report after the sync ends is dropped. A fraction of 0.42 shows as 42.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                if (hubOperationInProgress)
                    textblockSummary.Text = string.Format(LRZ("SyncProgress"), assetBeingSynced != null ? assetBeingSynced.Asset.FileName : "", (int)(e * 100.0));
            }));
        }

        /// <summary>Uploads a local-only asset or downloads a cloud-only one into the download folder.</summary>
        private async void MenuItemSync_Click(object sender, RoutedEventArgs e)
        {
            var content = ContentListView.SelectedItem as UserContent;
            if (content?.AssetFile == null || hubOperationInProgress)
                return;
            var asset = content.AssetFile;
            // A fresh token source per sync means a cancel from an earlier sync cannot stop this
            // one.
            hubOperationTokenSource = new CancellationTokenSource();
            hubOperationInProgress = true;
            content.IsSynching = true;
            SyncCancelButton.Visibility = Visibility.Visible;
            try
            {
                // A local asset is uploaded: content only if it is already online, otherwise
                // content and metadata. A cloud-only asset is downloaded.
                if (asset.IsLocal)
                {
                    assetBeingSynced = new AssetSync(content, asset, asset.IsOnline ? SyncOperation.UploadContent : SyncOperation.UploadContentAndMetadata);
                    asset.UploadFinished += Asset_UploadFinished;
                    asset.UploadProgressChanged += AssetFile_UploadProgressChanged;
                    await asset.Upload(User, hubOperationTokenSource.Token);
                }
                else
                {
                    assetBeingSynced = new AssetSync(content, asset, SyncOperation.DownloadContent) { DownloadFolder = downloadTarget };
                    asset.DownloadProgressChanged += AssetFile_DownloadProgressChanged;
                    asset.DownloadFinished += AssetFile_DownloadFinished;
                    try
                    {
                        await asset.Download(User, downloadTarget, hubOperationTokenSource.Token);
                    }
                    finally
                    {
                        // Download handlers are detached in finally, whether the download
                        // succeeded, failed or was cancelled.
                        asset.DownloadProgressChanged -= AssetFile_DownloadProgressChanged;
                        asset.DownloadFinished -= AssetFile_DownloadFinished;
                    }
                }
            }
            catch (Exception ex)
            {
                // The upload handlers are detached here when the upload throws.
                asset.UploadFinished -= Asset_UploadFinished;
                asset.UploadProgressChanged -= AssetFile_UploadProgressChanged;
                ShowMessage(ex.Message, LRZ("HubExplorerTitle"));
            }
            finally
            {
                // However the sync ended, the busy state is cleared and the row's local and cloud
                // flags are read again from the asset.
                hubOperationInProgress = false;
                content.IsSynching = false;
                content.IsLocal = IsAssetExistInLocal(asset);
                content.IsCloud = IsAssetExistInCloud(asset);
                SyncCancelButton.Visibility = Visibility.Collapsed;
            }
        }

        private async void MenuItemRemoveFromLocal_Click(object sender, RoutedEventArgs e)
        {
            await RemoveSelected(DeleteOptions.Action.Local);
        }

        private async void MenuItemRemoveFromHub_Click(object sender, RoutedEventArgs e)
        {
            await RemoveSelected(DeleteOptions.Action.Cloud);
        }

        /// <summary>Removes the selected asset after the user confirms (PopupWindow).</summary>
        private async Task RemoveSelected(DeleteOptions.Action action)
        {
            var content = ContentListView.SelectedItem as UserContent;
            if (content?.AssetFile == null)
                return;
            var popup = new PopupWindow(myVegas) { LabelText = string.Format(LRZ("ConfirmRemove"), content.Name) };
            // The confirmation popup is used as a plain yes/no, with its text box hidden.
            popup.ResponseTextBox.Visibility = Visibility.Collapsed;
            if (popup.ShowDialog() != true || !popup.Confirmed)
                return;
            await MxAssetManager.DeleteAsset(User, content.AssetFile, new DeleteOptions() { DeleteAction = action }, CancellationToken.None);
            // Removing from the hub keeps the row and refreshes its cloud flag; removing locally
            // drops the row from the list.
            if (action == DeleteOptions.Action.Cloud)
                content.IsCloud = IsAssetExistInCloud(content.AssetFile);
            else
                Contents.Remove(content);
        }

        /// <summary>Opens a project asset in the host, or starts the preview of a media asset.</summary>
        private void MenuItemPlayOrOpen_Click(object sender, RoutedEventArgs e)
        {
            selectedAsset = ContentListView.SelectedItem as UserContent;
            if (selectedAsset?.AssetFile == null)
                return;
            // Only a project file that exists locally is opened in the host; anything else goes to
            // preview.
            if (Path.GetExtension(selectedAsset.AssetFile.FilePath).ToLower() == ".veg" && selectedAsset.IsLocal)
            {
                myVegas.OpenProject(selectedAsset.AssetFile.FilePath);
                return;
            }
            // Setting IsChecked does not raise Click, so the click handler is called directly to
            // start the preview.
            PlayToggleButton.IsChecked = true;
            PlayToggleButton_Click(PlayToggleButton, e);
        }
    }
}
