/*
 * Builds the FCPXML resources section, where formats, assets, nested media and effects are each
 * appended once with an id of the form "r<n>". One counter serves every kind and starts after the
 * reserved ids r1 and r2, so ids are unique across element types and follow registration order.
 * Dictionaries keyed by format signature, export path or generated-media key, and effect name make
 * the Ensure methods return the existing id on repeat calls. FindAssetId, GetAssetId and
 * GetEffectId only read those maps and return null for anything not yet registered, so
 * registration must come first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using CalsaVel.Vegas;

namespace VegasScripts
{
    public sealed class ResourceRegistry
    {
        private readonly XmlElement _eltResources;
        private readonly ExportDiagnosticsReport _diag;
        private readonly FcpxmlVersionProfile _version;

        /// <summary>
        /// Reserved ids that NextId never produces. ProjectFormatId can be passed to EnsureFormat
        /// as forcedId.
        /// </summary>
        public const string ProjectFormatId = "r1";
        public const string ProjectRefId = "r2";

        /// <summary>
        /// The first NextId call yields "r3", then "r4", and so on.
        /// </summary>
        private uint _nextId = 3;
        /// <summary>
        /// Case-insensitive, so paths that differ only in letter case share one asset. It also
        /// holds generated-media keys and their synthetic URIs.
        /// </summary>
        private readonly Dictionary<string, string> _assetIdByPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by BuildFormatKey strings, compared ordinally.
        /// </summary>
        private readonly Dictionary<string, string> _formatIdByKey = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _effectIdByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public ResourceRegistry(XmlElement eltResources, FcpxmlVersionProfile version, ExportDiagnosticsReport diag)
        {
            _eltResources = eltResources ?? throw new ArgumentNullException("eltResources");
            _version = version ?? throw new ArgumentNullException("version");
            _diag = diag ?? throw new ArgumentNullException("diag");
        }

        private string NextId() { return "r" + (_nextId++).ToString(); }

        /// <summary>
        /// Returns the id already registered for an equivalent key, in which case forcedId is
        /// ignored. Otherwise the key is stored before the element is written, so the first caller
        /// decides the id. A missing frame-duration mapping is logged as an error and replaced by
        /// the fallback. An undefined format name is only warned about, and the name attribute is
        /// left off.
        /// </summary>
        public string EnsureFormat(double frameRate, VideoFieldOrder fieldOrder, int width, int height, string forcedId = null, double pixelAspectRatio = 1.0)
        {
            var key = BuildFormatKey(frameRate, fieldOrder, width, height, pixelAspectRatio);
            string existing;
            if (_formatIdByKey.TryGetValue(key, out existing))
                return existing;

            var id = forcedId ?? NextId();
            _formatIdByKey[key] = id;

            var frameDuration = FcpXCommon.GetFrameDuration(frameRate, fieldOrder);
            if (frameDuration == null)
            {
                _diag.Error("Format", "No frame duration mapping for rate " + frameRate + " fieldOrder " + fieldOrder, null);
                // 1001/30000 seconds is one frame at 30000/1001 frames per second.
                frameDuration = "1001/30000s"; // safe fallback
            }

            var formatName = FcpXCommon.GetFormatString(width, height, frameRate, fieldOrder, pixelAspectRatio);
            if (formatName == FcpXCommon.UndefinedFormat)
                _diag.Warning("Format", "Format string undefined for " + width + "x" + height + "@" + frameRate, null);

            var eltFmt = AddChild("format");
            eltFmt.SetAttribute("id", id);
            if (formatName != null && formatName != FcpXCommon.UndefinedFormat)
                eltFmt.SetAttribute("name", formatName);
            eltFmt.SetAttribute("frameDuration", frameDuration);
            eltFmt.SetAttribute("width", width.ToString());
            eltFmt.SetAttribute("height", height.ToString());
            SetPixelAspectRatio(eltFmt, pixelAspectRatio);
            var fieldOrderValue = MapFieldOrder(fieldOrder);
            if (fieldOrderValue != null)
                eltFmt.SetAttribute("fieldOrder", fieldOrderValue);

            return id;
        }

        private static string BuildFormatKey(double frameRate, VideoFieldOrder fieldOrder, int width, int height, double pixelAspectRatio = 1.0)
        {
            // Frame rate is rounded to two decimals, so 29.97002997 and 29.97 give the same key
            // and share one format element. Pixel aspect ratio keeps five decimals in invariant
            // culture.
            return frameRate.ToString("0.00") + "|" + ((int)fieldOrder).ToString() + "|" + width.ToString() + "|" + height.ToString() + "|" + pixelAspectRatio.ToString("0.00000", CultureInfo.InvariantCulture);
        }

        private static void SetPixelAspectRatio(XmlElement format, double pixelAspectRatio)
        {
            int numerator;
            int denominator;
            FcpXCommon.GetPixelAspectRatioParts(pixelAspectRatio, out numerator, out denominator);
            // Equal parts mean square pixels, and then neither paspH nor paspV is written.
            if (numerator != denominator)
            {
                format.SetAttribute("paspH", numerator.ToString(CultureInfo.InvariantCulture));
                format.SetAttribute("paspV", denominator.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Takes rate, size, field order and aspect ratio from the media's first video stream. It
        /// falls back to the project's values for media without video, and to the project's aspect
        /// ratio when the stream's ratio is not positive. Null media and media whose key equals the
        /// project key reuse projectFormatId, so audio-only media never creates a format. Anything
        /// else goes through EnsureFormat with a newly allocated id.
        /// </summary>
        public string EnsureFormatForMedia(Media media, string projectFormatId, double projectFrameRate, VideoFieldOrder projectFieldOrder, int projectWidth, int projectHeight, double projectPixelAspectRatio = 1.0)
        {
            if (media == null)
                return projectFormatId;

            var vs = media.HasVideo() ? media.GetVideoStreamByIndex(0) : null;
            double frameRate = vs != null ? vs.FrameRate : projectFrameRate;
            int width = vs != null ? vs.Width : projectWidth;
            int height = vs != null ? vs.Height : projectHeight;
            VideoFieldOrder fieldOrder = vs != null ? vs.FieldOrder : projectFieldOrder;
            double pixelAspectRatio = vs != null && vs.PixelAspectRatio > 0 ? vs.PixelAspectRatio : projectPixelAspectRatio;
            var projectKey = BuildFormatKey(projectFrameRate, projectFieldOrder, projectWidth, projectHeight, projectPixelAspectRatio);
            var mediaKey = BuildFormatKey(frameRate, fieldOrder, width, height, pixelAspectRatio);
            if (mediaKey == projectKey)
                return projectFormatId;
            return EnsureFormat(frameRate, fieldOrder, width, height, pixelAspectRatio: pixelAspectRatio);
        }

        /// <summary>
        /// Any field order other than upper or lower first maps to null, which leaves the attribute
        /// off.
        /// </summary>
        private static string MapFieldOrder(VideoFieldOrder order)
        {
            switch (order)
            {
                case VideoFieldOrder.UpperFieldFirst: return "upper first";
                case VideoFieldOrder.LowerFieldFirst: return "lower first";
                default: return null;
            }
        }

        /// <summary>
        /// Assets are keyed by the export form of the media path, and subclips resolve to their
        /// parent file, so all subclips of one file share one asset. The id is stored before any
        /// diagnostics are raised. A file missing on disk is still written as an asset after an
        /// error is logged. Diagnostics go to the diag argument, not to the registry's own report.
        /// </summary>
        public string EnsureAsset(Media media, string projectFrameDuration, ExportDiagnosticsReport diag)
        {
            var exportPath = FcpXCommon.GetExportPath(ResolveMediaPath(media));
            string existing;
            if (_assetIdByPath.TryGetValue(exportPath, out existing))
                return existing;

            var id = NextId();
            var uid = FcpXCommon.GetAssetUid(ResolveMediaPath(media));
            var baseName = Path.GetFileNameWithoutExtension(ResolveMediaPath(media));
            _assetIdByPath[exportPath] = id;

            if (Path.GetFileName(ResolveMediaPath(media)).Contains(" "))
                diag.Warning("Asset", "Media filename contains spaces: " + ResolveMediaPath(media), "Rename the file and re-add it to the timeline before exporting.");
            bool missing = !File.Exists(ResolveMediaPath(media));
            if (missing)
                diag.Error("Asset", "Media file not found on disk: " + ResolveMediaPath(media), "Resolve will show this clip as offline until re-linked.");

            var eltAsset = AddChild("asset");
            eltAsset.SetAttribute("id", id);
            eltAsset.SetAttribute("name", baseName);
            eltAsset.SetAttribute("uid", uid);
            string assetStart;
            // Start is the media's start timecode, taken as a frame count and converted with the
            // project frame duration. Without a frame duration it is "0s" and a warning is logged.
            if (string.IsNullOrEmpty(projectFrameDuration))
            {
                assetStart = "0s";
                diag.Warning("Asset", "Cannot compute start timecode for '" + baseName + "': projectFrameDuration is null. Defaulting to 0s.", "Ensure the project frame rate has a FCPXML mapping.");
            }
            else
            {
                assetStart = FcpXSequence.GetDuration(VegasCommon.GetStartTimecode(media), projectFrameDuration);
            }
            eltAsset.SetAttribute("start", assetStart);
            eltAsset.SetAttribute("duration", FcpXCommon.GetPreciseDuration(media.Length.Nanos));
            if (media.HasVideo())
                eltAsset.SetAttribute("hasVideo", "1");
            if (media.HasAudio())
            {
                eltAsset.SetAttribute("hasAudio", "1");
                int audioSources = 0;
                int audioChannels = 0;
                int index = 0;
                // Counts audio streams by probing indices until the API returns null. Two stereo
                // streams give audioSources 2 and audioChannels 4. If no stream is found despite
                // HasAudio, one source and 2 channels are written. audioRate comes from the first
                // stream only.
                while (true)
                {
                    AudioStream stream = media.GetAudioStreamByIndex(index);
                    if (stream == null)
                        break;
                    audioSources++;
                    audioChannels += stream.Channels;
                    index++;
                }
                if (audioSources == 0)
                    audioSources = 1;
                eltAsset.SetAttribute("audioSources", audioSources.ToString());
                eltAsset.SetAttribute("audioChannels", audioChannels > 0 ? audioChannels.ToString() : "2");
                var astr = media.GetAudioStreamByIndex(0);
                if (astr != null)
                    eltAsset.SetAttribute("audioRate", astr.SampleRate.ToString());
            }

            FcpXCommon.AppendOriginalMediaRep(eltAsset, exportPath, uid);

            return id;
        }

        public string EnsureGeneratedAsset(Media media, string projectFrameDuration, ExportDiagnosticsReport diag)
        {
            if (media == null)
                throw new ArgumentNullException("media");

            string generatedKey = "vegas-generated|" + (media.KeyString ?? media.GetHashCode().ToString());
            string existing;
            if (_assetIdByPath.TryGetValue(generatedKey, out existing))
                return existing;

            var id = NextId();
            var generatedUri = "vegas://generated/" + id;
            var baseName = string.IsNullOrEmpty(media.KeyString) ? "Generated Media" : media.KeyString;
            _assetIdByPath[generatedKey] = id;
            _assetIdByPath[generatedUri] = id;

            var eltAsset = AddChild("asset");
            eltAsset.SetAttribute("id", id);
            eltAsset.SetAttribute("name", baseName);
            // The uid comes from KeyString, or from the id itself when KeyString is null. The same
            // value is reused for the media representation below.
            eltAsset.SetAttribute("uid", FcpXCommon.GetAssetUid(media.KeyString ?? id));
            eltAsset.SetAttribute("start", "0s");
            eltAsset.SetAttribute("duration", FcpXCommon.GetPreciseDuration(media.Length.Nanos));
            if (media.HasVideo())
                eltAsset.SetAttribute("hasVideo", "1");
            if (media.HasAudio())
            {
                eltAsset.SetAttribute("hasAudio", "1");
                // Always declares one audio source. Channel count and rate come from the first
                // stream and are omitted when that stream is absent.
                eltAsset.SetAttribute("audioSources", "1");
                var astr = media.GetAudioStreamByIndex(0);
                if (astr != null)
                {
                    eltAsset.SetAttribute("audioChannels", astr.Channels.ToString());
                    eltAsset.SetAttribute("audioRate", astr.SampleRate.ToString());
                }
            }

            FcpXCommon.AppendOriginalMediaRep(eltAsset, generatedUri,
                FcpXCommon.GetAssetUid(media.KeyString ?? id));

            if (diag != null)
                diag.Info("Asset", "Registered VEGAS generated media asset '" + baseName + "' as " + id + " for VegasMode roundtrip.", null);

            return id;
        }

        /// <summary>
        /// Works like EnsureGeneratedAsset, but points the asset at a placeholder ".offline.mov"
        /// path beside the output file, so it imports as an ordinary offline clip. The asset is
        /// registered under both the generated key and the placeholder's export path.
        /// </summary>
        public string EnsureGeneratedOfflineAsset(Media media, string outputPath, ExportDiagnosticsReport diag)
        {
            if (media == null)
                throw new ArgumentNullException("media");

            string generatedKey = "vegas-generated|" + (media.KeyString ?? media.GetHashCode().ToString());
            string existing;
            if (_assetIdByPath.TryGetValue(generatedKey, out existing))
                return existing;

            var id = NextId();
            var placeholderPath = BuildGeneratedOfflinePlaceholderPath(outputPath, id);
            var exportPath = FcpXCommon.GetExportPath(placeholderPath);
            var uid = FcpXCommon.GetAssetUid(placeholderPath);
            var baseName = string.IsNullOrEmpty(media.KeyString) ? "Generated Media" : media.KeyString;
            _assetIdByPath[generatedKey] = id;
            _assetIdByPath[exportPath] = id;

            var eltAsset = AddChild("asset");
            eltAsset.SetAttribute("id", id);
            eltAsset.SetAttribute("name", baseName);
            eltAsset.SetAttribute("uid", uid);
            eltAsset.SetAttribute("start", "0s");
            eltAsset.SetAttribute("duration", FcpXCommon.GetPreciseDuration(media.Length.Nanos));
            if (media.HasVideo())
                eltAsset.SetAttribute("hasVideo", "1");
            if (media.HasAudio())
            {
                eltAsset.SetAttribute("hasAudio", "1");
                eltAsset.SetAttribute("audioSources", "1");
                var astr = media.GetAudioStreamByIndex(0);
                if (astr != null)
                {
                    eltAsset.SetAttribute("audioChannels", astr.Channels.ToString());
                    eltAsset.SetAttribute("audioRate", astr.SampleRate.ToString());
                }
            }

            FcpXCommon.AppendOriginalMediaRep(eltAsset, exportPath, uid);

            if (diag != null)
                diag.Info("Asset", "Registered generated media '" + baseName + "' as standard offline asset " + id + " for Resolve-compatible placeholder import.", null);

            return id;
        }

        /// <summary>
        /// Uses the output file's directory. It falls back to the user's Personal folder when
        /// outputPath is null, rejected by GetDirectoryName, or has no directory part. Invalid
        /// file-name characters in the id become underscores. For example, "D:\out\edit.fcpxml"
        /// with id "r7" gives "D:\out\Missing Generated Media - r7.offline.mov".
        /// </summary>
        public static string BuildGeneratedOfflinePlaceholderPath(string outputPath, string assetId)
        {
            string directory = null;
            try { directory = Path.GetDirectoryName(outputPath); } catch (Exception) { }
            if (string.IsNullOrEmpty(directory))
                directory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            var safeId = string.IsNullOrEmpty(assetId) ? "unknown" : assetId;
            foreach (var invalid in Path.GetInvalidFileNameChars())
                safeId = safeId.Replace(invalid, '_');

            return Path.Combine(directory, "Missing Generated Media - " + safeId + ".offline.mov");
        }

        /// <summary>
        /// Generated media is looked up only by its generated key, and other media only by its
        /// resolved export path. The result is null when the media has not been registered.
        /// </summary>
        public string FindAssetId(Media media)
        {
            if (media != null && VegasCommon.IsMediaGenerated(media))
            {
                string generatedKey = "vegas-generated|" + (media.KeyString ?? media.GetHashCode().ToString());
                string generatedId;
                _assetIdByPath.TryGetValue(generatedKey, out generatedId);
                return generatedId;
            }

            var exportPath = FcpXCommon.GetExportPath(ResolveMediaPath(media));
            string existing;
            _assetIdByPath.TryGetValue(exportPath, out existing);
            return existing;
        }

        /// <summary>
        /// Nested projects share the asset map, keyed by export path. If the sequence element
        /// belongs to the same document it is moved under the new media element; otherwise a deep
        /// copy is imported. A null sequence leaves the media element without a child.
        /// </summary>
        public string EnsureNestedMedia(string nestedProjectPath, XmlElement eltSequence)
        {
            var exportPath = FcpXCommon.GetExportPath(nestedProjectPath);
            string existing;
            if (_assetIdByPath.TryGetValue(exportPath, out existing))
                return existing;

            var id = NextId();
            _assetIdByPath[exportPath] = id;

            var eltMedia = AddChild("media");
            eltMedia.SetAttribute("id", id);
            eltMedia.SetAttribute("name", Path.GetFileNameWithoutExtension(nestedProjectPath));
            eltMedia.SetAttribute("uid", FcpXCommon.GetAssetUid(nestedProjectPath));
            if (eltSequence != null)
                eltMedia.AppendChild(eltSequence.OwnerDocument == eltMedia.OwnerDocument ? eltSequence : eltMedia.OwnerDocument.ImportNode(eltSequence, true));
            return id;
        }

        /// <summary>
        /// Keyed case-insensitively by name. A later call with the same name but a different uid
        /// returns the first id, and the first uid stays in the document.
        /// </summary>
        public string EnsureEffect(string effectName, string uid)
        {
            string existing;
            if (_effectIdByName.TryGetValue(effectName, out existing))
                return existing;
            var id = NextId();
            _effectIdByName[effectName] = id;

            var eltEffect = AddChild("effect");
            eltEffect.SetAttribute("id", id);
            eltEffect.SetAttribute("name", effectName);
            eltEffect.SetAttribute("uid", uid);
            return id;
        }

        public string EnsureEffect(Effect effect)
        {
            var desc = effect.Description;
            // The uid strips spaces and slashes from the description, so an OFX effect described
            // as "Soft Glow/Edge" gets "VegasOFX:SoftGlowEdge".
            var uid = effect.IsOFX ? "VegasOFX:" + desc.Replace(" ", "").Replace("/", "") : "VegasPlugin:" + desc.Replace(" ", "").Replace("/", "");
            return EnsureEffect(desc, uid);
        }

        /// <summary>
        /// Expects a key that is already canonical, meaning an export path, generated key or
        /// synthetic URI; no conversion is applied.
        /// </summary>
        public string GetAssetId(string canonicalSrc)
        {
            string v;
            _assetIdByPath.TryGetValue(canonicalSrc, out v);
            return v;
        }
        public string GetEffectId(string effectName)
        {
            string v;
            _effectIdByName.TryGetValue(effectName, out v);
            return v;
        }

        /// <summary>
        /// Subclips resolve to the parent media's file, so they map to the parent's asset.
        /// </summary>
        private static string ResolveMediaPath(Media media)
        {
            if (media.IsSubclip())
                return ((Subclip)media).ParentMedia.FilePath;
            return media.FilePath;
        }

        /// <summary>
        /// Every resource is appended at the end of the resources element, so document order
        /// matches registration order.
        /// </summary>
        private XmlElement AddChild(string name)
        {
            return AddChildTo(_eltResources, name);
        }

        private static XmlElement AddChildTo(XmlElement parent, string name)
        {
            return XmlHelper.AddChild(parent, name);
        }
    }
}
