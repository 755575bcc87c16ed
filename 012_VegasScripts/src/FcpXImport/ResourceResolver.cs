/*
 * Reads the FCPXML resources block into lookup tables keyed by id for formats, assets, effects and
 * compound clips, so that later timeline code can resolve ref attributes. ResolveResources sends
 * each child element to a matching Resolve method; "media" entries also register any nested
 * resources into the same tables. For an asset, the source comes from its media-rep children when
 * they have one, falling back to the src attribute. File URLs are turned into local paths, and
 * assets that point at the same path are tied to the first id seen. The Get methods return null
 * for ids that were never registered, and ResolveResources must run before they return anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace VegasScripts.FcpXImport
{
    /// <summary>
    /// Parses FCPXML &lt;resources&gt; element and builds a lookup table of Format, Asset and Effect IDs.
    /// </summary>
    public sealed class ResourceResolver
    {
        private readonly ImportDiagnosticsReport _diag;
        /// <summary>
        /// Every registered asset by its own id, duplicates included.
        /// </summary>
        private readonly Dictionary<string, AssetInfo> _assetById = new Dictionary<string, AssetInfo>();
        /// <summary>
        /// Maps a resolved path to the first asset id that used it, so later assets with the same
        /// media get that id as CanonicalId; path matching ignores case.
        /// </summary>
        private readonly Dictionary<string, string> _assetIdByPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, FormatInfo> _formatById = new Dictionary<string, FormatInfo>();
        private readonly Dictionary<string, EffectInfo> _effectById = new Dictionary<string, EffectInfo>();
        /// <summary>
        /// Compound clips come from "media" resources and keep their inner sequence element for
        /// later expansion.
        /// </summary>
        private readonly Dictionary<string, CompoundClipInfo> _compoundById = new Dictionary<string, CompoundClipInfo>();

        public ResourceResolver(ImportDiagnosticsReport diag)
        {
            _diag = diag ?? throw new ArgumentNullException(nameof(diag));
        }

        /// <summary>
        /// Only direct children are examined here; nested resources are reached through
        /// ResolveMedia.
        /// </summary>
        public void ResolveResources(XmlElement eltResources)
        {
            if (eltResources == null)
            {
                _diag.Warning("Resources", "No <resources> element found; import will have no media.");
                return;
            }

            foreach (XmlNode node in eltResources.ChildNodes)
            {
                if (!(node is XmlElement elt)) continue;

                switch (elt.Name)
                {
                    case "format":
                        ResolveFormat(elt);
                        break;
                    case "asset":
                        ResolveAsset(elt);
                        break;
                    case "effect":
                        ResolveEffect(elt);
                        break;
                    case "media":
                        ResolveMedia(elt);
                        break;
                    // Unknown resource kinds are logged at info level and otherwise ignored.
                    default:
                        _diag.Info("Resources", "Skipping unknown resource type: <" + elt.Name + ">");
                        break;
                }
            }

            _diag.Info("Resources",
                "Resolved " + _assetById.Count + " assets, " + _formatById.Count + " formats, " +
                _effectById.Count + " effects, " + _compoundById.Count + " compound clips.");
        }

        /// <summary>
        /// Returns null when the id was never registered; the struct is returned as a copy.
        /// </summary>
        public AssetInfo? GetAsset(string id)
        {
            return _assetById.TryGetValue(id, out var info) ? info : (AssetInfo?)null;
        }

        public FormatInfo? GetFormat(string id)
        {
            return _formatById.TryGetValue(id, out var info) ? info : (FormatInfo?)null;
        }

        public EffectInfo? GetEffect(string id)
        {
            return _effectById.TryGetValue(id, out var info) ? info : (EffectInfo?)null;
        }

        public CompoundClipInfo? GetCompoundClip(string id)
        {
            return _compoundById.TryGetValue(id, out var info) ? info : (CompoundClipInfo?)null;
        }

        /// <summary>
        /// A media entry without an id is ignored; SequenceElement is its first child named
        /// "sequence", or null.
        /// </summary>
        private void ResolveMedia(XmlElement elt)
        {
            var id = elt.GetAttribute("id");
            if (string.IsNullOrEmpty(id)) return;

            var info = new CompoundClipInfo
            {
                Id = id,
                Name = elt.GetAttribute("name"),
                Uid = elt.GetAttribute("uid"),
                SequenceElement = elt["sequence"]
            };
            // A later entry with the same id replaces the earlier one.
            _compoundById[id] = info;

            // Nested assets, formats and effects go into the same tables as top-level ones, so
            // their ids share one namespace.
            var eltResources = elt["resources"];
            if (eltResources != null)
            {
                foreach (XmlNode node in eltResources.ChildNodes)
                {
                    if (!(node is XmlElement childElt)) continue;
                    if (childElt.Name == "asset") ResolveAsset(childElt);
                    if (childElt.Name == "format") ResolveFormat(childElt);
                    if (childElt.Name == "effect") ResolveEffect(childElt);
                }
            }
            
            _diag.Info("Resources", "Registered compound clip id=" + id + " name='" + info.Name + "'" + (info.SequenceElement != null ? " (has <sequence>)." : " (no <sequence>)."));
        }

        /// <summary>
        /// Width and height fall back to 0 when missing or not numeric; frame duration stays as raw
        /// text.
        /// </summary>
        private void ResolveFormat(XmlElement elt)
        {
            var id = elt.GetAttribute("id");
            if (string.IsNullOrEmpty(id)) return;

            var info = new FormatInfo
            {
                Id = id,
                Name = elt.GetAttribute("name"),
                FrameDuration = elt.GetAttribute("frameDuration"),
                Width = ParseInt(elt.GetAttribute("width")),
                Height = ParseInt(elt.GetAttribute("height")),
                FieldOrder = elt.GetAttribute("fieldOrder")
            };
            _formatById[id] = info;
        }

        /// <summary>
        /// Needs both an id and a source; without either the asset is skipped with a warning and
        /// stays unregistered.
        /// </summary>
        private void ResolveAsset(XmlElement elt)
        {
            var id = elt.GetAttribute("id");
            var src = GetPreferredAssetSource(elt);
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(src))
            {
                _diag.Warning("Asset", "Asset missing id or source reference; skipped.");
                return;
            }

            var isGeneratedMedia = IsGeneratedMediaUri(src);
            // Generated URIs are kept as-is, because they name no file, so duplicates of the same
            // URI still collapse to one canonical id.
            var resolvedPath = isGeneratedMedia ? src : NormalizeUrl(src);
            var canonicalId = id;
            if (!string.IsNullOrEmpty(resolvedPath))
            {
                string canonicalAssetId;
                // Example: if asset r2 and later r5 both resolve to the same path, r5 gets
                // CanonicalId r2 while still being stored under r5.
                if (_assetIdByPath.TryGetValue(resolvedPath, out canonicalAssetId))
                {
                    canonicalId = canonicalAssetId;
                    _diag.Info("Asset", "Asset id=" + id + " references the same media as id=" + canonicalAssetId + "; using canonical media reference for duplicate Resolve asset.");
                }
                else
                {
                    _assetIdByPath[resolvedPath] = id;
                }
            }

            var info = new AssetInfo
            {
                Id = id,
                CanonicalId = canonicalId,
                Name = elt.GetAttribute("name"),
                Uid = elt.GetAttribute("uid"),
                Src = src,
                LocalPath = resolvedPath,
                Duration = elt.GetAttribute("duration"),
                Start = elt.GetAttribute("start"),
                HasVideo = elt.GetAttribute("hasVideo") == "1",
                HasAudio = elt.GetAttribute("hasAudio") == "1",
                AudioChannels = ParseInt(elt.GetAttribute("audioChannels")),
                AudioRate = ParseInt(elt.GetAttribute("audioRate")),
                IsGeneratedMedia = isGeneratedMedia
            };
            _assetById[id] = info;

            // Generated media is never checked on disk; other assets that are missing on disk are
            // still registered, with a warning.
            if (isGeneratedMedia)
            {
                _diag.Info("Asset", "Registered generated media asset id=" + id + " (src=" + src + "). Generator re-instantiation will be attempted on import.");
            }
            else if (!File.Exists(resolvedPath))
            {
                _diag.Warning("Asset", "Media file not found: " + resolvedPath, "Clip will be created as offline placeholder.");
            }
        }

        /// <summary>
        /// A media-rep source wins over the element's own src attribute.
        /// </summary>
        internal static string GetPreferredAssetSource(XmlElement elt)
        {
            var mediaRepSrc = GetPreferredMediaRepSource(elt);
            if (!string.IsNullOrEmpty(mediaRepSrc))
                return mediaRepSrc;

            return elt.GetAttribute("src");
        }

        /// <summary>
        /// Returns the first media-rep whose kind is "original-media" (case-insensitive), otherwise
        /// the first media-rep with a non-empty src, otherwise null.
        /// </summary>
        private static string GetPreferredMediaRepSource(XmlElement elt)
        {
            var mediaReps = elt.SelectNodes("media-rep");
            if (mediaReps == null)
                return null;

            string firstSource = null;
            foreach (XmlElement mediaRep in mediaReps)
            {
                var src = mediaRep.GetAttribute("src");
                if (string.IsNullOrEmpty(src))
                    continue;
                if (firstSource == null)
                    firstSource = src;

                if (string.Equals(mediaRep.GetAttribute("kind"), "original-media", StringComparison.OrdinalIgnoreCase))
                    return src;
            }

            return firstSource;
        }

        /// <summary>
        /// Effects are kept only by id, name and uid; an effect without an id is dropped.
        /// </summary>
        private void ResolveEffect(XmlElement elt)
        {
            var id = elt.GetAttribute("id");
            if (string.IsNullOrEmpty(id)) return;

            var info = new EffectInfo
            {
                Id = id,
                Name = elt.GetAttribute("name"),
                Uid = elt.GetAttribute("uid")
            };
            _effectById[id] = info;
        }

        /// <summary>
        /// Returns true if the given src URI is a Vegas-exported generated media reference
        /// (e.g. <c>vegas://generated/Titles+Background/d3/{uuid}</c>).
        /// These URIs cannot be mapped to a local file and require generator re-instantiation on import.
        /// </summary>
        public static bool IsGeneratedMediaUri(string src)
        {
            return !string.IsNullOrEmpty(src) &&
                   src.StartsWith("vegas://generated/", StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeUrl(string src)
        {
            if (string.IsNullOrEmpty(src)) return string.Empty;

            if (src.StartsWith("file://localhost/", StringComparison.OrdinalIgnoreCase))
            {
                src = src.Substring("file://localhost/".Length);
            }
            else if (src.StartsWith("file:///", StringComparison.OrdinalIgnoreCase))
            {
                src = src.Substring("file:///".Length);
            }
            else if (src.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                src = src.Substring("file://".Length);
            }

            // Unescaping runs on every input, so plain paths that contain percent sequences are
            // decoded too.
            src = Uri.UnescapeDataString(src);

            // On macOS absolute paths begin with '/', which the prefix removal above strips; restore it.
            if (src.StartsWith("Volumes/", StringComparison.OrdinalIgnoreCase) ||
                src.StartsWith("Users/", StringComparison.OrdinalIgnoreCase))
            {
                return "/" + src;
            }

            src = src.Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar);

            return src;
        }

        /// <summary>
        /// int.TryParse leaves 0 on failure, so missing or non-numeric text reads as 0.
        /// </summary>
        private static int ParseInt(string s)
        {
            int.TryParse(s, out var v);
            return v;
        }

        public struct AssetInfo
        {
            public string Id;
            public string Name;
            public string Uid;
            public string CanonicalId;
            public string Src;
            public string LocalPath;
            public string Duration;
            public string Start;
            public bool HasVideo;
            public bool HasAudio;
            public int AudioChannels;
            public int AudioRate;
            public bool IsGeneratedMedia;
            /// <summary>
            /// Checked against the disk on every access, so the result can change if the file
            /// appears or disappears; generated media never counts as offline.
            /// </summary>
            public bool IsOffline => !IsGeneratedMedia && !File.Exists(LocalPath);
        }

        public struct CompoundClipInfo
        {
            public string Id;
            public string Name;
            public string Uid;
            public XmlElement SequenceElement;
        }

        public struct EffectInfo
        {
            public string Id;
            public string Name;
            public string Uid;
        }

        public struct FormatInfo
        {
            public string Id;
            public string Name;
            public string FrameDuration;
            public int Width;
            public int Height;
            public string FieldOrder;
        }
    }
}
