/*
 * Describes one pending transfer between local storage and the hub. An AssetSync pairs the browser
 * entry with its hub asset file and the SyncOperation to run.
 */
using Belrinor.Hub.Sdk.SdkInterface;

namespace CalsaVel.Vegas.HubExplorer
{
    public enum SyncOperation
    {
        DownloadContent,            // Asset metadata exists, but the asset is not available locally (click on download button)
        DownLoadMetadata,           // Create a local asset from cloud content
        DownLoadContentAndMetadata, // Create a local copy of cloud content and create an asset
        UploadContent,              // Asset exists locally but not in the cloud.
        UploadMetadata,             // Asset exists locally, but metadata doesn't exist in the cloud.
        UploadContentAndMetadata    // Asset exists locally, but neither content nor metadata exists in the cloud.
    }

    public class AssetSync
    {
        #region Properties

        public SyncOperation syncOperation { get; private set; }

        public UserContent userContent { get; private set; }

        public MxAssetFile Asset { get; private set; }

        /// <summary>
        /// The only member that can be set after construction. The constructor fixes the others.
        /// </summary>
        public string DownloadFolder { get; set; }

        #endregion

        /// <summary>
        /// Arguments are stored as given, with no null checks.
        /// </summary>
        public AssetSync(UserContent userContent, MxAssetFile asset, SyncOperation syncType)
        {
            syncOperation = syncType;
            this.userContent = userContent;
            Asset = asset;
        }
    }
}
