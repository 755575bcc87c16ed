// Stand-in for the maker's file explorer library CalsaVel.RaldaVo.FileExplorer (not here): the project
// asset description the hub explorer stores as metadata, and the media-info cache (by file path).
using System;
using System.Collections.Generic;

namespace CalsaVel.RaldaVo.FileExplorer
{
    public enum VEGASAssetType { Media, Project, ImageSequence, SubClip }

    /// <summary>One asset of a project: its media path and what the host knows of it.</summary>
    public class VEGASAsset
    {
        public string MediaPath { get; set; }
        public string KeyString { get; set; }
        public VEGASAssetType VegasAssetType { get; set; }
        public bool ShowInUI { get; set; } = true;
        public string AssetName { get; set; }
        public string ImageSequenceFirstFile { get; set; }
        public string ImageSequenceLastFile { get; set; }
        public double dfps { get; set; }
        public int NumberOfImages { get; set; }
        public string ImageBaseName { get; set; }
        public string ParentMedia { get; set; }
    }
}

namespace CalsaVel.RaldaVo.FileExplorer.Core
{
    /// <summary>Media descriptions by file path; an entry is dropped when the file changed after it was added.</summary>
    public class MediaInfoCache
    {
        public class Entry
        {
            public string FileInfo { get; set; }
            public object Thumbnail { get; set; }
            public DateTime FileTime { get; set; }
        }

        readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        public Entry GetEntry(string path)
        {
            if (path == null || !entries.TryGetValue(path, out Entry e)) return null;
            if (System.IO.File.GetLastWriteTimeUtc(path) != e.FileTime) { entries.Remove(path); return null; }
            return e;
        }

        public void AddEntry(string path, string fileInfo, object thumbnail)
        {
            entries[path] = new Entry { FileInfo = fileInfo, Thumbnail = thumbnail, FileTime = System.IO.File.GetLastWriteTimeUtc(path) };
        }
    }
}

namespace CalsaVel.RaldaVo.MemberShip
{
    // The maker's membership namespace: 027 names it in a using directive only.
    internal static class MemberShipNamespace { }
}
