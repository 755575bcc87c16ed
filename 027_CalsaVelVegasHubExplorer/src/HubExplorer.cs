/*
 * Keeps a cloud collection in step with a saved project's media list, and handles the panel's
 * clicks, selection and sync events around those assets. UpdateVegasProjectCollection and
 * UpdateVegasProjectCollectionWorker find or create the project's collection through the parent
 * collections of the project file's hub asset. They then drop hub assets that the project no
 * longer lists and add missing ones, with metadata built from each VEGASAsset. Selection changes
 * feed UpdateMenuItemStatus and UpdateStatusBar, which read the asset file's availability state
 * and metadata, while the play and stop buttons drive myVegas preview for selectedAsset. The sync
 * callbacks share assetBeingSynced, hubOperationInProgress and hubOperationTokenSource to report
 * progress or clean up a cancelled download, and ChooseFolder rebuilds the four shared subfolders
 * under a new root stored as a preference.
 */
namespace CalsaVel.Vegas.HubExplorer
{
    using System;  
    using System.Collections.Generic;
    using System.Linq;  
    using System.IO;
	using System.ComponentModel;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
    using System.Windows.Threading;
    using System.Threading;
	using Forms = System.Windows.Forms;
    using Microsoft.WindowsAPICodePack.Shell;
    using CalsaVel.RaldaVo.FileExplorer;
    using CalsaVel.RaldaVo.Skins;
    using Belrinor.Hub.Sdk.SdkInterface;
    using Belrinor.Hub.Sdk.Api.Helpers;
    using Belrinor.Hub.Sdk.Api;
    using Belrinor.Hub.Sdk.Common;
    using Belrinor.Hub.Sdk.StateMachines;

    using CalsaVel.RaldaVo.MemberShip;
    using CalsaVel.RaldaVo.FileExplorer.Core;
    using CalsaVel.Vegas.ObroRel;
    using System.Threading.Tasks;
    using System.Runtime.InteropServices;
    using Newtonsoft.Json;

    using Path = System.IO.Path;
    using ContextMenu = System.Windows.Controls.ContextMenu;
    
    public partial class HubExplorer : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Reconciles the hub collection for the project at projectPath with vegasAssets, showing a
        /// saving message in textblockUsage and yielding to the dispatcher between steps. It writes
        /// textblockUsage directly, so it has to run on the WPF dispatcher thread. Every exception
        /// is swallowed. The finally block puts the old usage text back and clears
        /// updatingProjectCollection on success and failure alike.
        /// </summary>
        private async Task UpdateVegasProjectCollection(string projectPath, List<VEGASAsset> vegasAssets)
        {
            // Saved so the finally block can restore whatever the usage line showed before the
            // saving message replaced it.
            var OldInfo = textblockUsage.Text;

            try
            {
                string projectName = Path.GetFileNameWithoutExtension(projectPath);
                textblockUsage.Text = string.Format(LRZ("SavingProject"), projectName);
                // When not logged in, a null user is passed to every hub call below.
                var user = IsLoggedIn() ? MxHubUser.Instance : null;
                
                MxAssetCollection projectCollection = null;
                // The project file is the anchor. If it is already a hub asset, its parent
                // collection is taken as the project's collection.
                var assetExistOnHub = await GetAssetIfExistsAsync(projectPath, true);
                if (assetExistOnHub != null)
                {
                    var projectCollections = await assetExistOnHub.GetParentCollections(user, CancellationToken.None);
                    if (projectCollections != null && projectCollections.Count > 0)
                    {
                        // With several parent collections, only the first one enumerated is used;
                        // the loop breaks at once.
                        foreach (MxAssetCollection collection in projectCollections)
                        {
                            projectCollection = collection;
                            break;
                        }
                    }
                }

                // Lets queued UI work run before the next hub call; the same pattern repeats
                // through this method.
                await Dispatcher.Yield();
    
                // With no collection found, one is created under the projects collection set and
                // named after the project file without its extension, e.g. Trip.veg gives Trip.
                // Its generated node is then added to vegasProjectsCollection.SubCollections so
                // the panel lists it.
                if (projectCollection == null)
                {
                    projectCollection = await manager.AddCollection(projectName, vegasProjectsCollection.AssetCollectionSet);
                    var col = CollectionGenerator(projectCollection, vegasProjectsCollection.AssetCollectionSet, vegasProjectsCollection);
                    vegasProjectsCollection.SubCollections.Add(col);
                    
                    await Dispatcher.Yield();
                    // The project file may already be a hub asset that simply had no parent
                    // collection; it is reused rather than creating a second asset for the same
                    // path.
                    var asset = await GetAssetIfExistsAsync(projectPath, true);
                    if (asset == null)
                    {
                        // A new project asset is marked as Project type and shown, with its file
                        // name, e.g. Trip.veg, as AssetName.
                        asset = new MxAssetFile(projectPath);

                        // Project file asset.
                        asset.MediaType = GetAssetType(projectPath);
                        asset.SetMetaData("OriginalPath", projectPath);
                        asset.SetMetaData("VEGASAssetType", VEGASAssetType.Project.ToString());
                        asset.SetMetaData("Show", "True");
                        asset.SetMetaData("AssetName", Path.GetFileName(projectPath));

                    }
                    // Putting the project file into the new collection is what lets the next save
                    // find this collection again through GetParentCollections.
                    await projectCollection.AddAsset(asset);
                }
                await Dispatcher.Yield();
                // assets is the collection's current content; it is pruned in place so the add
                // pass below compares only against what remains.
                var assets = await manager.GetAssets(user, projectCollection);
                // Removal pass: an asset whose FilePath matches no MediaPath in vegasAssets is
                // taken out, except the project file, which this pass never removes. Paths are
                // compared ignoring letter case, so two paths that differ only in letter case
                // count as the same.
                for (int i = 0; i < assets.Count; i++)
                {
                    var asset = assets[i];
                    await Dispatcher.Yield();
                    // remove that asset from project collection if VEGAS does not use it anymore.
                    if (vegasAssets.Exists(e => string.Equals(e.MediaPath, asset.FilePath, StringComparison.OrdinalIgnoreCase)) == false &&
                        !string.Equals(asset.FilePath, projectPath, StringComparison.OrdinalIgnoreCase))
                    {
                        // After it leaves this collection, an asset with no parent collections
                        // left is deleted both locally and from the cloud. An asset still held by
                        // another collection stays.
                        await projectCollection.RemoveAsset(asset);
                        
                        // If asset not exist in any collection, remove it from hub.
                        // Project file asset should not be removed.
                        var assetCollections = await asset.GetParentCollections(user, CancellationToken.None);
                        if (assetCollections == null ||
                            assetCollections.Count == 0)
                        {
                            await MxAssetManager.DeleteAsset(user, asset, new DeleteOptions() { DeleteAction = DeleteOptions.Action.LocalAndCloud }, CancellationToken.None);
                        }
                        // RemoveAt followed by --i keeps the index on the element that slid into
                        // this slot. For example, removing index 2 of 5 makes the old index 3 the
                        // new index 2, which the next iteration then visits.
                        assets.RemoveAt(i);
                        --i;
                    }
                }

                // Add pass: each vegasAssets path not already in the collection is added. The
                // inner catch swallows a failure on one asset so the remaining assets are still
                // tried.
                foreach (var vAsset in vegasAssets)
                {
                    await Dispatcher.Yield();
                    var assetPath = vAsset.MediaPath;
                    // Add asset to project collection if not exist.
                    if (assets.Exists(e => e.FilePath == assetPath) == false)
                    {
                        try
                        {
                            // An asset already on the hub for this path, such as one in another
                            // project's collection, is reused so one file does not become two hub
                            // assets.
                            var asset = await GetAssetIfExistsAsync(assetPath, true);
                            if (asset == null)
                            {
                                // A fresh asset gets its metadata from the VEGASAsset. KeyString
                                // and AssetName are written only when non-null, and Show is always
                                // written as True or False.
                                asset = new MxAssetFile(assetPath);
                                
                                await Dispatcher.Yield();
                                asset.MediaType = GetAssetType(vAsset.MediaPath);
                                if (vAsset.KeyString != null)
                                {
                                    asset.SetMetaData("KeyString", vAsset.KeyString);
                                }
                                asset.SetMetaData("OriginalPath", vAsset.MediaPath);
                                asset.SetMetaData("VEGASAssetType", vAsset.VegasAssetType.ToString());
                                if (vAsset.ShowInUI)
                                {
                                    asset.SetMetaData("Show", "True");
                                }
                                else
                                {
                                    asset.SetMetaData("Show", "False");
                                }
                                if (vAsset.AssetName != null)
                                {
                                    asset.SetMetaData("AssetName", vAsset.AssetName);
                                }
                                // Image sequence details are stored only when
                                // ImageSequenceFirstFile is set. FrameRate and NumberOfImages are
                                // stored as their ToString text.
                                if (vAsset.VegasAssetType == VEGASAssetType.ImageSequence &&
                                    vAsset.ImageSequenceFirstFile != null)
                                {
                                    asset.SetMetaData("ImageSequenceFirstFile", vAsset.ImageSequenceFirstFile);
                                    asset.SetMetaData("ImageSequenceLastFile", vAsset.ImageSequenceLastFile);
                                    asset.SetMetaData("FrameRate", vAsset.dfps.ToString());
                                    asset.SetMetaData("NumberOfImages", vAsset.NumberOfImages.ToString());
                                    asset.SetMetaData("ImageBaseName", vAsset.ImageBaseName);
                                }
                                // A sub-clip records its ParentMedia.
                                if (vAsset.VegasAssetType == VEGASAssetType.SubClip)
                                {
                                    asset.SetMetaData("ParentMedia", vAsset.ParentMedia);
                                }
                            }
                            else
                            {
                                // For an existing asset, VEGASAssetType and AssetName are filled
                                // in only when missing, so metadata written earlier is left as it
                                // is. A null metadata map skips both.
                                var metadata = asset.GetMetaData();

                                if (metadata != null && !metadata.ContainsKey("VEGASAssetType"))
                                {
                                    asset.SetMetaData("VEGASAssetType", vAsset.VegasAssetType.ToString());
                                }
                                if (metadata != null && !metadata.ContainsKey("AssetName") &&vAsset.AssetName != null)
                                {
                                    asset.SetMetaData("AssetName", vAsset.AssetName);
                                }
                            }
                             // Runs for both new and reused assets.
                             await projectCollection.AddAsset(asset);
                        }
                        catch (Exception)
                        {
                        }

                    }
                }

            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs after success, after a swallowed exception and after an early failure
                // alike.
                textblockUsage.Text = OldInfo;
                updatingProjectCollection = false;
            }
        }

        /// <summary>
        /// Performs the same reconciliation as UpdateVegasProjectCollection, but takes the project
        /// name from the caller and shows no usage-line message. It does not reset
        /// updatingProjectCollection, and it yields to the dispatcher far less often. The new
        /// collection's node goes through AddToSubCollection. Every exception is swallowed, so a
        /// caller cannot tell success from failure.
        /// </summary>
        private async Task UpdateVegasProjectCollectionWorker(string projectName, string projectPath, List<VEGASAsset> vegasAssets)
        {
            try
            {
                var user = IsLoggedIn() ? MxHubUser.Instance : null;

                MxAssetCollection projectCollection = null;
                // The collection is found the same way as above: the first parent collection of
                // the project file's hub asset.
                var assetExistOnHub = await GetAssetIfExistsAsync(projectPath, true);
                if (assetExistOnHub != null)
                {
                    var projectCollections = await assetExistOnHub.GetParentCollections(user, CancellationToken.None);
                    if (projectCollections != null && projectCollections.Count > 0)
                    {
                        foreach (MxAssetCollection collection in projectCollections)
                        {
                            projectCollection = collection;
                            break;
                        }
                    }
                }
                if (projectCollection == null)
                {
                    // Uses the passed projectName, which need not match the file name in
                    // projectPath.
                    projectCollection = await manager.AddCollection(projectName, vegasProjectsCollection.AssetCollectionSet);
                    var col = CollectionGenerator(projectCollection, vegasProjectsCollection.AssetCollectionSet, vegasProjectsCollection);
                    AddToSubCollection(col);

                    var asset = await GetAssetIfExistsAsync(projectPath, true);
                    if (asset == null)
                    {
                        asset = new MxAssetFile(projectPath);

                        // Project file asset.
                        asset.MediaType = GetAssetType(projectPath);
                        asset.SetMetaData("OriginalPath", projectPath);
                        asset.SetMetaData("VEGASAssetType", VEGASAssetType.Project.ToString());
                        asset.SetMetaData("Show", "True");
                        asset.SetMetaData("AssetName", Path.GetFileName(projectPath));
                    }
                    await projectCollection.AddAsset(asset);
                }

                var assets = await manager.GetAssets(user, projectCollection);
                // Same in-place pruning as above, with the same RemoveAt and --i index step. The
                // project file path is never removed.
                for (int i = 0; i < assets.Count; i++)
                {
                    var asset = assets[i];
                    // remove that asset from project collection if VEGAS does not use it anymore.
                    if (vegasAssets.Exists(e => string.Equals(e.MediaPath, asset.FilePath, StringComparison.OrdinalIgnoreCase)) == false &&
                        !string.Equals(asset.FilePath, projectPath, StringComparison.OrdinalIgnoreCase))
                    {
                        await projectCollection.RemoveAsset(asset);
                        // If asset not exist in any collection, remove it from hub.
                        // Project file asset should not be removed.
                        var assetCollections = await asset.GetParentCollections(user, CancellationToken.None);
                        if (assetCollections == null ||
                            assetCollections.Count == 0)
                        {
                            // An asset that no collection holds any more is deleted both locally
                            // and from the cloud.
                            await MxAssetManager.DeleteAsset(user, asset, new DeleteOptions() { DeleteAction = DeleteOptions.Action.LocalAndCloud }, CancellationToken.None);
                        }
                        assets.RemoveAt(i);
                        --i;
                    }
                }

                // Adds every listed path not yet in the collection; a failure on one asset does
                // not stop the others.
                foreach (var vAsset in vegasAssets)
                {
                    var assetPath = vAsset.MediaPath;
                    // Add asset to project collection if not exist.
                    if (assets.Exists(e => e.FilePath == assetPath) == false)
                    {
                        try
                        {
                            var asset = await GetAssetIfExistsAsync(assetPath, true);
                            if (asset == null)
                            {
                                asset = new MxAssetFile(assetPath);

                                // The only dispatcher yield in this method, taken just before the
                                // metadata for a new asset is built.
                                await Dispatcher.Yield();
                                asset.MediaType = GetAssetType(vAsset.MediaPath);
                                if (vAsset.KeyString != null)
                                {
                                    asset.SetMetaData("KeyString", vAsset.KeyString);
                                }
                                asset.SetMetaData("OriginalPath", vAsset.MediaPath);
                                asset.SetMetaData("VEGASAssetType", vAsset.VegasAssetType.ToString());
                                if (vAsset.ShowInUI)
                                {
                                    asset.SetMetaData("Show", "True");
                                }
                                else
                                {
                                    asset.SetMetaData("Show", "False");
                                }
                                if (vAsset.AssetName != null)
                                {
                                    asset.SetMetaData("AssetName", vAsset.AssetName);
                                }
                                if (vAsset.VegasAssetType == VEGASAssetType.ImageSequence &&
                                    vAsset.ImageSequenceFirstFile != null)
                                {
                                    asset.SetMetaData("ImageSequenceFirstFile", vAsset.ImageSequenceFirstFile);
                                    asset.SetMetaData("ImageSequenceLastFile", vAsset.ImageSequenceLastFile);
                                    asset.SetMetaData("FrameRate", vAsset.dfps.ToString());
                                    asset.SetMetaData("NumberOfImages", vAsset.NumberOfImages.ToString());
                                    asset.SetMetaData("ImageBaseName", vAsset.ImageBaseName);
                                }
                                if (vAsset.VegasAssetType == VEGASAssetType.SubClip)
                                {
                                    asset.SetMetaData("ParentMedia", vAsset.ParentMedia);
                                }
                            }
                            else
                            {
                                // An existing asset only gets VEGASAssetType and AssetName when
                                // they are missing.
                                var metadata = asset.GetMetaData();

                                if (metadata != null && !metadata.ContainsKey("VEGASAssetType"))
                                {
                                    asset.SetMetaData("VEGASAssetType", vAsset.VegasAssetType.ToString());
                                }
                                if (metadata != null && !metadata.ContainsKey("AssetName") && vAsset.AssetName != null)
                                {
                                    asset.SetMetaData("AssetName", vAsset.AssetName);
                                }
                            }
                            await projectCollection.AddAsset(asset);
                        }
                        catch (Exception)
                        {
                        }

                    }
                }

            }
            catch (Exception)
            {
            }
        }

        #region navigator events
        
        /// <summary>
        /// Writes the AutoSaveHub preference as true, then reads it back so
        /// EnableHubProjectCollection shows what myVegas actually stored. The toggle is disabled
        /// during the write and re-enabled in finally, even if SetPreference throws. Nothing
        /// happens before isHubInitialized is set.
        /// </summary>
        private void OnEnableHubProjectCollection(object sender, RoutedEventArgs e)
        {
            if( isHubInitialized )
            {
                try
                { 
                    EnableHubProjectCollectionToggleButton.IsEnabled = false;
                    myVegas.SetPreference(TPreferenceBOOLType.AutoSaveHub, true);

                }
                finally
                {
                    EnableHubProjectCollectionToggleButton.IsEnabled = true;
                    EnableHubProjectCollection = myVegas.GetPreference(TPreferenceBOOLType.AutoSaveHub);
                }
            }
              
        }

        /// <summary>
        /// Mirror of OnEnableHubProjectCollection that writes false. The preference is read back in
        /// finally so the bound property matches the stored value.
        /// </summary>
        private void OnDisableHubProjectCollection(object sender, RoutedEventArgs e)
        {
            if (isHubInitialized)
            {
                try
                {
                    EnableHubProjectCollectionToggleButton.IsEnabled = false;
                    myVegas.SetPreference(TPreferenceBOOLType.AutoSaveHub, false);

                }
                finally
                {
                    EnableHubProjectCollectionToggleButton.IsEnabled = true;
                    EnableHubProjectCollection = myVegas.GetPreference(TPreferenceBOOLType.AutoSaveHub);
                }
            }
        }

        /// <summary>
        /// Previews selectedAsset only when it exists and is local. A non-local asset shows the
        /// sync-first message. In both rejected cases the toggle is unchecked so it cannot stay
        /// pressed with nothing playing.
        /// </summary>
        private void PlayToggleButton_Click(object sender, RoutedEventArgs e)
        {
            if (selectedAsset == null || selectedAsset.IsLocal == false)
            {
                if (selectedAsset != null && selectedAsset.IsLocal == false)
                {
                    ShowMessage(LRZ("NeedSyncBeforePreview"), LRZ("HubExplorerTitle"));
                }
                PlayToggleButton.IsChecked = false;
                return;
            }

            if (PlayToggleButton.IsChecked == true)
            {
                if (selectedAsset != null &&
                    selectedAsset.AssetFile != null)
                {
                    var filePath = selectedAsset.AssetFile.FilePath;
                    var metadata = selectedAsset.AssetFile.GetMetaData();
                    // A KeyString in the asset's metadata replaces the file path as the value
                    // handed to PreviewStart.
                    if (metadata != null && metadata.ContainsKey("KeyString"))
                    {
                        filePath = metadata["KeyString"];
                    }
                    myVegas.PreviewStart(filePath);
                    // The toggle is set from IsPreviewing, so it turns back off if the preview did
                    // not start.
                    PlayToggleButton.IsChecked = myVegas.IsPreviewing;
                }
            }
            else 
            {
                // Unchecked by the user: preview is stopped only if it is running.
                if (myVegas.IsPreviewing)
                {
                    myVegas.PreviewStop();
                }
            }
        }

        /// <summary>
        /// Unchecks the play toggle before stopping so its state matches. Nothing happens when no
        /// preview is running.
        /// </summary>
        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            if (myVegas.IsPreviewing)
            {
                PlayToggleButton.IsChecked = false;
                myVegas.PreviewStop();
            }
        }

        /// <summary>
        /// Lets the user choose a new shared root. For a chosen root R, the four folders become
        /// R\Mobile Uploads, R\VEGAS Content, R\VEGAS Projects and R\File Drop. The using block
        /// disposes the dialog on every path.
        /// </summary>
        private void ChooseFolder(object sender, RoutedEventArgs e) 
        { 
            using (var dialog = new Forms.FolderBrowserDialog())
            { 
                // Once this method has set it, downloadTarget is root\Mobile Uploads, so its
                // parent is the current root; the dialog opens there.
                dialog.SelectedPath = Directory.GetParent(downloadTarget).FullName;
                Forms.DialogResult result = dialog.ShowDialog();
                // Cancel or a blank path leaves every folder, field and preference unchanged.
                if (result == Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
                {
                    var newDownloadTarget = Path.Combine(dialog.SelectedPath, @"Mobile Uploads");
                    var newContentFolder = Path.Combine(dialog.SelectedPath, @"VEGAS Content");
                    var newProjectFolder = Path.Combine(dialog.SelectedPath, @"VEGAS Projects");
                    var newFileDropFolder = Path.Combine(dialog.SelectedPath, @"File Drop");

                    // All four folders are created before any field changes. If a creation throws,
                    // the fields, the watcher path and the preference keep their old values and
                    // the error message is shown. Folders created before the failure remain on
                    // disk.
                    try
                    {
                        if (!Directory.Exists(newDownloadTarget))
                        {
                            Directory.CreateDirectory(newDownloadTarget);
                        }
                        if (!Directory.Exists(newContentFolder))
                        {
                            Directory.CreateDirectory(newContentFolder);
                        }
                        if (!Directory.Exists(newProjectFolder))
                        {
                            Directory.CreateDirectory(newProjectFolder);
                        }
                        if (!Directory.Exists(newFileDropFolder))
                        {
                            Directory.CreateDirectory(newFileDropFolder);
                        }
                        downloadTarget = newDownloadTarget;
                        vegasContentFolder = newContentFolder;
                        vegasProjectsFolder = newProjectFolder;
                        // The content folder watcher is pointed at the new location.
                        watcherVegasContentFolder.Path = vegasContentFolder;
                        fileDropFolder = newFileDropFolder;
                        // The preference stores the chosen root, not any of its subfolders.
                        myVegas.SetPreference(TPreferenceStringType.SharedFilesFolder, dialog.SelectedPath);
                    }
                    catch (Exception ex)
                    {
                        ShowMessage(string.Format(LRZ("ErrorCreatingFolder"), ex.Message), LRZ("HubExplorerTitle"));
                    }

                    // The tooltip is refreshed even after a failure, and then still names the old
                    // root.
                    DownloadTargetDesc_ToolTip.TextWrapping= System.Windows.TextWrapping.Wrap;
                    DownloadTargetDesc_ToolTip.Text = string.Format(LRZ("Tooltip.DownloadTargetDesc"), Directory.GetParent(downloadTarget).FullName);

                    
                }
            }
        } 

        #endregion

        #region context menu item routines

        /// <summary>
        /// Local-copy check used to show remove-from-local in the context menu and to choose
        /// between file details and cloud metadata in UpdateStatusBar. CloudOnly and any state not
        /// listed count as not local.
        /// </summary>
        bool IsAssetExistInLocal(MxAssetFile assetFile)
        {
            if (assetFile.State == Availability.State.LocalLatest ||
                assetFile.State == Availability.State.Cloudout ||
                assetFile.State == Availability.State.LocalModified)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// LocalLatest is the only state that counts as both local and in the cloud; LocalModified
        /// and Cloudout count as local only.
        /// </summary>
        bool IsAssetExistInCloud(MxAssetFile assetFile)
        {
            if (assetFile.State == Availability.State.LocalLatest ||
                assetFile.State == Availability.State.CloudOnly)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a coarse type string from the AssetTypeConverter category plus the lower-cased
        /// extension without its dot. For example, a video named Clip.MP4 gives video/mp4. A file
        /// with no extension gives just video. Categories other than Audio, Image and Video become
        /// other, and a null FileName adds no suffix.
        /// </summary>
        string GetMimeType(MxAssetFile assetFile)
        {
            var mimetype = assetFile.MimeType;

            var mediaType = AssetTypeConverter(assetFile);
            string ext = "";
            if (assetFile.FileName != null)
            {
                ext = Path.GetExtension(assetFile.FileName);
                // Length > 1 rejects a bare "." so no trailing slash is produced.
                if (!string.IsNullOrEmpty(ext) &&
                    ext.Length > 1)
                {
                    ext = "/" + ext.Substring(1).ToLower();
                }
                else
                {
                    ext = ""; 
                }
            }

            switch (mediaType)
            {
                case Type.Audio:
                    mimetype = "audio" + ext;
                    break;
                case Type.Image:
                    mimetype = "image" + ext;
                    break;
                case Type.Video:
                    mimetype = "video" + ext;
                    break;
                default:
                    mimetype = "other" + ext;
                    break;
            }
            return mimetype;
        }

        /// <summary>
        /// Sets the context menu for one asset. The first item reads as open for .veg files and as
        /// preview for everything else. Assets that belong to a project collection hide all remove
        /// and sync items. Other assets show the remove menu and sync, with remove-from-local shown
        /// only when a local copy exists and remove-from-hub enabled only when the asset is online.
        /// </summary>
        void UpdateMenuItemStatus(MxAssetFile assetFile, bool isAssetPartOfVEGASProjects)
        {
            // ToLower makes the .veg check ignore case; e.g. Trip.VEG also gets the open header.
            if (Path.GetExtension(assetFile.FilePath).ToLower() == ".veg")
            {
                menuItemPlayOrOpen.Header = LRZ("OpenProject");
            }
            else
            {
                menuItemPlayOrOpen.Header = LRZ("Preview");
            }

            if (isAssetPartOfVEGASProjects)
            {
                menuItemRemoveFromLocal.Visibility = Visibility.Collapsed;
                menuItemRemoveFromHub.Visibility = Visibility.Collapsed;
                menuItemSync.Visibility = Visibility.Collapsed;

                // Sync follows isHubLogin here even though the item is collapsed.
                menuItemSync.IsEnabled = isHubLogin;
                menuItemRemoveMenu.Visibility = Visibility.Collapsed;
            }
            else
            {
                menuItemRemoveMenu.Visibility = Visibility.Visible;
                menuItemSync.Visibility = Visibility.Visible;

                // This login-based value is replaced below by the local and online check.
                menuItemSync.IsEnabled = isHubLogin;

                menuItemRemoveFromLocal.Visibility = Visibility.Collapsed;


                if (IsAssetExistInLocal(assetFile))
                {

                    menuItemRemoveFromLocal.IsEnabled = true;
                    menuItemRemoveFromLocal.Visibility = Visibility.Visible;
                }
                else
                {
                    menuItemRemoveFromLocal.IsEnabled = false;
                    menuItemRemoveFromLocal.Visibility = Visibility.Collapsed;
                }

                // Sync is disabled only when the asset is both local and online; every other
                // combination enables it.
                if (assetFile.IsLocal && assetFile.IsOnline)
                {
                    menuItemSync.IsEnabled = false;
                }
                else
                {
                    menuItemSync.IsEnabled = true;
                }

                if (assetFile.IsOnline)
                {
                    menuItemRemoveFromHub.IsEnabled = true;
                }
                else
                {
                    menuItemRemoveFromHub.IsEnabled = false;
                }

            }

        }
        #endregion

        /// <summary>
        /// Fills textblockSummary for one asset. A local file that is not a directory shows media
        /// details from mediaInfoCache or, on a cache miss, from myVegas.MediaInfo. Any other asset
        /// shows a cloud description built from its mime type and the JSON content metadata. Both
        /// paths add the uploader from common.share.origin.external when present. A null asset
        /// leaves the text untouched, and an exception leaves whatever text was set so far.
        /// </summary>
        void UpdateStatusBar(MxAssetFile asset)
        {
            if (asset == null)
            {
                return;
            }

            var metadata = asset.GetMetaData();
            // Cleared first so a later failure leaves an empty or partial line instead of the
            // previous asset's details.
            textblockSummary.Text = "";
            string ExtraInfo = "";
            try
            {
                string assetPath = asset.FilePath;
                if (IsAssetExistInLocal(asset) && !string.IsNullOrEmpty(assetPath))
                {
                    // GetAttributes throws if the path no longer exists; that lands in the outer
                    // catch and the summary stays empty.
                    System.IO.FileAttributes attr = System.IO.File.GetAttributes(assetPath);
                    if ((attr & FileAttributes.Directory) != FileAttributes.Directory)
                    {

                        // Looking up the cache by path avoids asking myVegas again for the same
                        // file. A null result from MediaInfo is not cached, so the next selection
                        // asks again.
                        MediaInfoCache.Entry entry = mediaInfoCache.GetEntry(assetPath);
                        if (null != entry)
                        {
                            textblockSummary.Text = entry.FileInfo;
                        }
                        else
                        {
                            string format = myVegas.MediaInfo(assetPath);
                            if (null != format)
                            {
                                textblockSummary.Text = format;
                                mediaInfoCache.AddEntry(assetPath, format, null);
                            }
                        }
                    }

                    // Adds the uploader suffix; for example, the value abc gives " (Uploaded by
                    // user: abc)".
                    if (metadata != null && metadata.ContainsKey("common.share.origin.external"))
                    {
                        ExtraInfo = String.Format(" (Uploaded by user: {0}", metadata["common.share.origin.external"]) + ")";
                        textblockSummary.Text += ExtraInfo;
                    }
                }
                else
                {
                    var mimeType = GetMimeType(asset);
                    var physicalSize = String.Format(Vegas.LRZ("RenderAs.Msg.FileSize"), SizeInBytesToString((UInt64)asset.SizeOnHub, true));
                    string additionalInfo = "";
                    try
                    {
                        if (metadata != null)
                        {
                            // Walks the metadata entries. The uploader key sets ExtraInfo, and the
                            // first content entry is parsed and then ends the loop, so an uploader
                            // entry enumerated after content is not seen.
                            foreach (KeyValuePair<string, string> item in metadata)
                            {
                                if (item.Key == "common.share.origin.external")
                                {
                                    ExtraInfo = String.Format(" (Uploaded by user: {0}", item.Value) + ")";
                                }

                                if (item.Key == "content")
                                {
                                    string resolution_width = "";
                                    string resolution_height = "";
                                    string framerate_fps = "";
                                    string duration = "";
                                    string ios_subtype = "";

                                    // content holds a JSON object read as string pairs. A
                                    // malformed value throws into the catch below, which gives up
                                    // on the details but still writes the summary line.
                                    var contentInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(item.Value);
                                    foreach (KeyValuePair<string, string> contentPair in contentInfo)
                                    {
                                        if (contentPair.Key == "duration_ms")
                                        {
                                            try
                                            {
                                                // duration_ms is formatted as hh:mm:ss:ff, where ff
                                                // is hundredths of a second; e.g. 83500 gives
                                                // 00:01:23:50. hh shows only the hours part of the
                                                // span, and a non-numeric value leaves duration
                                                // empty.
                                                var ms = Int64.Parse(contentPair.Value);
                                                TimeSpan timeSpan = new TimeSpan(ms * TimeSpan.TicksPerMillisecond);
                                                duration = timeSpan.ToString(@"hh\:mm\:ss\:ff");
                                            }
                                            catch
                                            {
                                                duration = "";
                                            }
                                        }
                                        if (contentPair.Key == "resolution_height")
                                        {
                                            resolution_height = contentPair.Value;
                                        }
                                        if (contentPair.Key == "resolution_width")
                                        {
                                            resolution_width = contentPair.Value;
                                        }
                                        if (contentPair.Key == "framerate_fps")
                                        {
                                            // The frame rate text is cut to eight characters
                                            // before the unit is added; e.g. 29.97002997 becomes
                                            // 29.97002 fps.
                                            framerate_fps = (contentPair.Value.Length > 8 ? contentPair.Value.Substring(0, 8) : contentPair.Value) + " fps"; 
                                        }
                                        if (contentPair.Key == "ios_subtype")
                                        {
                                            ios_subtype = contentPair.Value;
                                            // A tag containing avc becomes AVC, and one containing
                                            // hvc1 becomes HEVC. Any other tag is shown as given.
                                            if (ios_subtype.Contains("avc"))
                                            {
                                                ios_subtype = "AVC";
                                            }
                                            else if (ios_subtype.Contains("hvc1"))
                                            {
                                                ios_subtype = "HEVC";
                                            }
                                        }
                                    }
                                    var res = "";
                                    // The pieces join as, for example, " 1920x1080, 30 fps,
                                    // 00:00:10:00, HEVC". Resolution needs both sides; when it is
                                    // missing, the text starts with a comma.
                                    if( resolution_height != "" && resolution_width != "")
                                    {
                                        res = resolution_width + "x" + resolution_height;
                                        additionalInfo += " " + res;
                                    }
                                    if (framerate_fps != "")
                                    {
                                        additionalInfo += ", " + framerate_fps;
                                    }
                                    if (duration != "")
                                    {
                                        additionalInfo += ", " + duration;
                                    }
                                    if(ios_subtype != "")
                                    {
                                        additionalInfo += ", " + ios_subtype;
                                    }
                                    break;
                                }
                                else
                                {
                                    additionalInfo = "";
                                }
                            }
                        }
                    }
                    catch
                    {

                    }

                    // The cloud line is the localized description, the file name in parentheses,
                    // the mime type and any content details, then a comma and the uploader suffix,
                    // which is empty when no uploader was found.
                    textblockSummary.Text = LRZ("CloudAssetDescription") + " (" + asset.FileName + ") - " + mimeType + additionalInfo + ",  " + ExtraInfo;
                }
            }
            catch (COMException)
            {
            }
            catch (Exception)
            {
            } 

        }
        /// <summary>
        /// A change that adds no items while a preview runs, such as clearing the selection, stops
        /// the preview. The summary is always cleared, and only the first selected item drives the
        /// menu and the status line.
        /// </summary>
        public void ContentListView_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
           
            if( e.AddedItems.Count == 0 && myVegas.IsPreviewing )
            {
                PlayToggleButton.IsChecked = false;
                myVegas.PreviewStop();
            }

            textblockSummary.Text = "";
            if (ContentListView.SelectedItems.Count >= 1)
            {
                // Cast requires every selected item to be a UserContent; any other item type
                // throws InvalidCastException.
                var selectedItems = ContentListView.SelectedItems.Cast<UserContent>().ToArray();
                var asset = selectedItems[0];

                UpdateMenuItemStatus(asset.AssetFile, asset.IsAssetPartOfVEGASProjects);
                UpdateStatusBar(asset.AssetFile);
            }
        }

        /// <summary>
        /// A hit on a Grid whose templated parent is a ScrollViewer, rather than on an item's own
        /// elements, counts as a click outside every item. It clears the selection, selectedAsset
        /// and the summary.
        /// </summary>
        private void ContentListView_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var listView = sender as ListView;
            var clickedItem = listView.InputHitTest(e.GetPosition(listView));
            if (clickedItem is Grid &&
                (clickedItem as Grid).TemplatedParent is ScrollViewer)
            {
                selectedAsset = null;
                ContentListView.UnselectAll();
                textblockSummary.Text = "";
            }
        }


        /// <summary>
        /// An event handler has to be async void, so an exception from RefreshVEGASHub surfaces on
        /// the dispatcher rather than to a caller. doReload is set before the refresh starts.
        /// </summary>
        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            var showMessageInvokedByUser = false;
            doReload = true;
            await RefreshVEGASHub(showMessageInvokedByUser);
        }

        /// <summary>
        /// Handles upload completion by clearing assetBeingSynced, unsubscribing both upload
        /// handlers from this asset and showing the completion text. Without the unsubscribe, a
        /// later sync that subscribes again would report twice. The text is set directly, so this
        /// event has to be raised on the UI thread.
        /// </summary>
        private void Asset_UploadFinished(object sender, MxAssetFile e)
        {
            try
            {
                // Clear for next sync
                assetBeingSynced = null;

                e.UploadFinished -= Asset_UploadFinished;
                e.UploadProgressChanged  -= AssetFile_UploadProgressChanged;
                textblockSummary.Text = string.Format(LRZ("SyncComplete"), e.FileName);
            }
            catch(Exception ex)
            {
                // A failure is logged and the summary cleared; finally still hides the cancel
                // button.
                HubLoginState.Instance.LogException(ex, "Error in upload finished callback", "Hub Explorer", true);

                textblockSummary.Text = "";
            }
            finally
            {
                SyncCancelButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Shows download progress. The update is posted with Dispatcher.BeginInvoke at Background
        /// priority so the event can be raised off the UI thread. e is scaled by 100 and truncated,
        /// e.g. 0.425 shows 42. Text is shown only while hubOperationInProgress is set, with an
        /// empty name once assetBeingSynced has been cleared.
        /// </summary>
        private void AssetFile_DownloadProgressChanged(object sender, double e)
        {
            try
            {
                // BeginInvoke returns at once, so the try only covers the posting; an exception
                // inside the lambda is not caught here.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {

                    if (hubOperationInProgress)
                    {
                        int x = (int)(e * 100.0);
                        textblockSummary.Text = string.Format(LRZ("SyncProgress"), assetBeingSynced != null ? assetBeingSynced.Asset.FileName : "", x);
                    }

                }));
            }
            catch (Exception)
            {

            }

        }

        /// <summary>
        /// Runs for completed and cancelled downloads alike, and hubOperationTokenSource tells them
        /// apart. On cancel no completion text is shown, and the partial file named by
        /// DownloadFolder plus the asset's file name is deleted if it exists.
        /// </summary>
        private void AssetFile_DownloadFinished(object sender, EventArgs e)
        {
            try
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {

                    // The token source is read when the posted action runs, not when the event
                    // fired.
                    if (hubOperationTokenSource.IsCancellationRequested == false)
                    {
                        textblockSummary.Text = string.Format(LRZ("SyncComplete"), assetBeingSynced != null ? assetBeingSynced.Asset.FileName : "");

                    }
                    else
                    {
                        if (assetBeingSynced != null &&
                            assetBeingSynced.Asset != null &&
                            assetBeingSynced.DownloadFolder != null)
                        {
                            var partiallyDownloadedFile = System.IO.Path.Combine(assetBeingSynced.DownloadFolder, assetBeingSynced.Asset.FileName);
                            if (System.IO.File.Exists(partiallyDownloadedFile))
                            {
                                System.IO.File.Delete(partiallyDownloadedFile);
                            }

                        }

                    }

                }));
            }
            catch (Exception)
            {

            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Does nothing when no handler is subscribed; info is passed on as the changed property's
        /// name.
        /// </summary>
        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        /// <summary>
        /// Setting it raises no PropertyChanged, so a binding picks up a new value only when it
        /// re-reads for some other reason.
        /// </summary>
        public double ThumbnailWidth
        {
            get { return m_ThumbnailWidth; }
            set { m_ThumbnailWidth = value; }
        }
    }
}
