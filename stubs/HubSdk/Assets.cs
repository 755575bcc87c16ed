// Stand-in for the maker's hub sign-in library Belrinor.Hub.Sdk (not here): the asset manager, asset
// collections and asset files, working on this machine's files. The asset database is kept in memory for
// the process; "the cloud" is a folder under ConfigSettings.LocalDbFolder: an upload copies the file
// there, a download copies it back. Uploads and downloads need a signed-in user (nobody is signed in
// unless a test signs in). Deleting an asset forgets it (and its cloud copy); the user's file is kept.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Belrinor.Hub.Sdk.Api.Helpers;
using Belrinor.Hub.Sdk.Common.Helpers;
using Belrinor.Hub.Sdk.StateMachines;

namespace Belrinor.Hub.Sdk.StateMachines
{
    public static class Availability
    {
        /// <summary>Where an asset's content is: CloudOnly (not here), LocalLatest (here and in the cloud, same),
        /// LocalModified (changed here since the upload), Cloudout (here only), Unknown (nowhere).</summary>
        public enum State { Unknown, CloudOnly, LocalLatest, LocalModified, Cloudout }
    }
}

namespace Belrinor.Hub.Sdk.Api.Helpers
{
    public class DeleteOptions
    {
        public enum Action { Local, Cloud, LocalAndCloud }
        public Action DeleteAction { get; set; } = Action.LocalAndCloud;
    }
}

namespace Belrinor.Hub.Sdk.SdkInterface
{
    public enum MediaType { Other, Image, Video, Audio, Project }

    public partial class MxAssetManager
    {
        static readonly object store = new object();
        internal static readonly List<MxAssetCollection> Collections = new List<MxAssetCollection>();
        internal static readonly List<MxAssetFile> Assets = new List<MxAssetFile>();
        internal static string CloudFolder => Path.Combine(ConfigSettings.Instance.LocalDbFolder, "cloud");

        /// <summary>A new collection under a parent collection (a collection set), or at the top.</summary>
        public Task<MxAssetCollection> AddCollection(string name, MxAssetCollection parent)
        {
            var c = new MxAssetCollection(name, parent);
            lock (store) Collections.Add(c);
            return Task.FromResult(c);
        }

        /// <summary>The collections under a parent (null: the top ones).</summary>
        public Task<List<MxAssetCollection>> GetCollections(MxHubUser user, MxAssetCollection parent)
        {
            lock (store) return Task.FromResult(Collections.Where(c => c.Parent == parent).ToList());
        }

        /// <summary>The assets of a collection; null: every asset the database knows.</summary>
        public Task<List<MxAssetFile>> GetAssets(MxHubUser user, MxAssetCollection collection)
        {
            lock (store) return Task.FromResult(collection == null ? Assets.ToList() : collection.Items.ToList());
        }

        public static Task DeleteAsset(MxHubUser user, MxAssetFile asset, DeleteOptions options, CancellationToken cancellationToken)
        {
            DeleteOptions.Action action = options?.DeleteAction ?? DeleteOptions.Action.LocalAndCloud;
            if (action != DeleteOptions.Action.Local && asset.CloudPath != null)
            {
                if (File.Exists(asset.CloudPath)) File.Delete(asset.CloudPath);
                asset.CloudPath = null;
            }
            if (action != DeleteOptions.Action.Cloud)
            {
                lock (store)
                {
                    Assets.Remove(asset);
                    foreach (MxAssetCollection c in Collections) c.Items.Remove(asset);
                }
            }
            return Task.CompletedTask;
        }

        internal static void Register(MxAssetFile asset)
        {
            lock (store) if (!Assets.Contains(asset)) Assets.Add(asset);
        }
    }

    public partial class MxAssetCollection
    {
        internal readonly List<MxAssetFile> Items = new List<MxAssetFile>();

        public MxAssetCollection(string name, MxAssetCollection parent) : this(Guid.NewGuid())
        {
            Name = name;
            Parent = parent;
        }

        public string Name { get; set; }
        public MxAssetCollection Parent { get; }

        /// <summary>Adds the asset (once) and registers it in the asset database.</summary>
        public Task AddAsset(MxAssetFile asset)
        {
            MxAssetManager.Register(asset);
            lock (Items) if (!Items.Contains(asset)) Items.Add(asset);
            return Task.CompletedTask;
        }

        public Task RemoveAsset(MxAssetFile asset)
        {
            lock (Items) Items.Remove(asset);
            return Task.CompletedTask;
        }
    }

    public class MxAssetFile
    {
        readonly Dictionary<string, string> metadata = new Dictionary<string, string>();
        internal string CloudPath;
        DateTime uploadedFileTime;

        public MxAssetFile(string filePath)
        {
            FilePath = filePath;
        }

        public string FilePath { get; private set; }
        public string FileName => Path.GetFileName(FilePath);
        public MediaType MediaType { get; set; }
        public string MimeType => MediaType.ToString().ToLowerInvariant() + "/" + (Path.GetExtension(FilePath) ?? "").TrimStart('.').ToLowerInvariant();
        public bool IsLocal => File.Exists(FilePath) || Directory.Exists(FilePath);
        public bool IsOnline => CloudPath != null && File.Exists(CloudPath);
        public long SizeOnHub => IsOnline ? new FileInfo(CloudPath).Length : 0;

        public Availability.State State
        {
            get
            {
                if (IsLocal && IsOnline) return File.GetLastWriteTimeUtc(FilePath) > uploadedFileTime ? Availability.State.LocalModified : Availability.State.LocalLatest;
                if (IsLocal) return Availability.State.Cloudout;
                return IsOnline ? Availability.State.CloudOnly : Availability.State.Unknown;
            }
        }

        public event EventHandler<double> UploadProgressChanged;
        public event EventHandler<MxAssetFile> UploadFinished;
        public event EventHandler<double> DownloadProgressChanged;
        public event EventHandler DownloadFinished;

        public void SetMetaData(string key, string value) { lock (metadata) metadata[key] = value; }

        /// <summary>A copy of the asset's metadata.</summary>
        public Dictionary<string, string> GetMetaData() { lock (metadata) return new Dictionary<string, string>(metadata); }

        public Task<List<MxAssetCollection>> GetParentCollections(MxHubUser user, CancellationToken cancellationToken)
        {
            lock (MxAssetManager.Collections) return Task.FromResult(MxAssetManager.Collections.Where(c => c.Items.Contains(this)).ToList());
        }

        /// <summary>Copies the local file to the cloud folder; needs a signed-in user.</summary>
        public async Task Upload(MxHubUser user, CancellationToken cancellationToken)
        {
            RequireSignIn(user);
            string target = Path.Combine(MxAssetManager.CloudFolder, Guid.NewGuid().ToString("N"), FileName);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            DateTime fileTime = File.GetLastWriteTimeUtc(FilePath);
            await Copy(FilePath, target, p => UploadProgressChanged?.Invoke(this, p), cancellationToken);
            if (CloudPath != null && File.Exists(CloudPath)) File.Delete(CloudPath);
            CloudPath = target;
            uploadedFileTime = fileTime;
            UploadFinished?.Invoke(this, this);
        }

        /// <summary>Copies the cloud copy into a folder, which becomes the asset's local path; needs a signed-in user.
        /// DownloadFinished is raised after a cancel too (the partial file is left for the caller).</summary>
        public async Task Download(MxHubUser user, string folder, CancellationToken cancellationToken)
        {
            RequireSignIn(user);
            if (!IsOnline) throw new InvalidOperationException("The asset is not in the cloud: " + FileName);
            string target = Path.Combine(folder, FileName);
            Directory.CreateDirectory(folder);
            try
            {
                await Copy(CloudPath, target, p => DownloadProgressChanged?.Invoke(this, p), cancellationToken);
                FilePath = target;
                uploadedFileTime = File.GetLastWriteTimeUtc(target);
            }
            catch (OperationCanceledException) { }
            finally { DownloadFinished?.Invoke(this, EventArgs.Empty); }
        }

        static void RequireSignIn(MxHubUser user)
        {
            if (user == null || !user.IsLoggedIn())
                throw new UnauthorizedAccessException("Not signed in to the hub.");
        }

        static async Task Copy(string from, string to, Action<double> progress, CancellationToken cancellationToken)
        {
            using (var source = File.OpenRead(from))
            using (var target = File.Create(to))
            {
                var buffer = new byte[81920];
                long done = 0, total = Math.Max(1, source.Length);
                int n;
                while ((n = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer, 0, n, cancellationToken);
                    done += n;
                    progress(done / (double)total);
                }
            }
        }
    }
}
