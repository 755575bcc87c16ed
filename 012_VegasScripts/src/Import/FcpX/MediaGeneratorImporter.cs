/*
 * Rebuilds generated media, meaning generator plugin instances, in a Vegas project from FCP XML
 * asset elements. The detection helpers decide whether an asset is generated media:
 * IsGeneratedMediaAsset, IsResolveGeneratedOfflinePlaceholderAsset and
 * TryParseVegasGeneratorIdentity. ImportGeneratedMedia then gathers the asset's vegas.generator.*
 * md entries, or entries keyed by the asset id in the sequence metadata, and passes the plugin
 * name, unique id and metadata to TryCreateGenerator. TryCreateGenerator finds the plugin among
 * vegas.Generators and attaches new media to a temporary track and event. It restores preset,
 * native state, bypass and OFX values and keyframes, then removes the temporary objects. Problems
 * during import are written to the shared DiagnosticCollector and become a null result instead of
 * an exception.
 */
namespace VegasScripts.Import.FcpX
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Xml;
    using CalsaVel.Vegas;
    using VegasScripts.FcpX;
    using VegasScripts.FcpXImport;

    /// <summary>
    /// Handles import of generators from FCP XML.
    /// </summary>
    public class MediaGeneratorImporter
    {
        /// <summary>
        /// Set only by the constructor. context supplies the compatibility mode, and safeXml does
        /// attribute and single-node lookups with a default value. diagnostics receives every info
        /// message and warning. If vegas is null, every plugin lookup in this class finds nothing.
        /// </summary>
        private readonly ImportContext context;
        private readonly SafeXmlReader safeXml;
        private readonly DiagnosticCollector diagnostics;
        private readonly Vegas vegas;

        /// <summary>
        /// Stores the collaborators as given, without null checks. A null vegas is tolerated later
        /// and makes plugin lookup return null.
        /// </summary>
        public MediaGeneratorImporter(ImportContext context, SafeXmlReader safeXml, DiagnosticCollector diagnostics, Vegas vegas)
        {
            this.context = context;
            this.safeXml = safeXml;
            this.diagnostics = diagnostics;
            this.vegas = vegas;
        }

        /// <summary>
        /// Detect if an asset is a Vegas-generated media (generator or solid color).
        /// </summary>
        public bool IsGeneratedMediaAsset(XmlElement assetElement)
        {
            // The tests run in this order: md markers on the asset, then the preferred source URI,
            // then sequence-level keys for this asset id. The first test that matches returns
            // true.
            if (assetElement == null)
            {
                return false;
            }

            // Check for metadata markers in asset
            XmlElement metadata = this.safeXml.SafeSelectSingleNode(assetElement, "metadata", "asset metadata");
            if (metadata != null)
            {
                // The relative XPath "md" selects only direct md children of the metadata element,
                // not nested ones.
                var mdNodes = metadata.SelectNodes("md");
                if (mdNodes != null)
                {
                    foreach (XmlElement item in mdNodes)
                    {
                        string key = this.safeXml.SafeGetAttribute(item, "key", null);
                        string value = this.safeXml.SafeGetAttribute(item, "value", null);

                        // Either boolean marker counts only when its value is exactly lowercase
                        // "true". Values such as "True" or "1" fall through to the later checks.
                        if (key == "vegas.generated" || key == "vegas.media.isGenerated")
                        {
                            if (value == "true")
                            {
                                return true;
                            }
                        }

                        // A non-empty unique id is enough on its own, without any generated flag.
                        // A pluginName entry by itself does not count at this step, although
                        // GetGeneratorMetadata accepts it as identity.
                        if (key == "vegas.generator.uniqueId" && !string.IsNullOrEmpty(value))
                        {
                            return true;
                        }
                    }
                }
            }

            // Check by file path containing generator: or color: schemes
            string src = ResourceResolver.GetPreferredAssetSource(assetElement);
            // Which source attribute is preferred, and which URIs count as generated, is decided
            // by ResourceResolver.
            if (ResourceResolver.IsGeneratedMediaUri(src))
            {
                return true;
            }

            // Covers assets that carry no markers themselves but whose id appears in
            // vegas.generator.<id>.* keys in the sequence metadata.
            if (HasSequenceLevelGeneratorMetadata(assetElement))
            {
                return true;
            }

            return false;
        }

        public static bool IsResolveGeneratedOfflinePlaceholderAsset(XmlElement assetElement)
        {
            // Recognises the placeholder from its file name alone. The source is URL-unescaped and
            // slashes become backslashes. The last path segment must then start with "Missing
            // Generated Media - " and end with ".offline.mov", both compared case-insensitively.
            if (assetElement == null)
            {
                return false;
            }

            string src = ResourceResolver.GetPreferredAssetSource(assetElement);
            if (string.IsNullOrEmpty(src))
            {
                return false;
            }

            string decoded;
            try
            {
                // Example: ".../Missing%20Generated%20Media%20-%20Noise.offline.mov" unescapes to
                // "...\Missing Generated Media - Noise.offline.mov", whose file name passes both
                // tests. If unescaping throws, the raw source is used with the same slash
                // conversion.
                decoded = Uri.UnescapeDataString(src).Replace('/', '\\');
            }
            catch (Exception)
            {
                decoded = src.Replace('/', '\\');
            }

            string fileName;
            try
            {
                // If GetFileName throws, the whole decoded string is compared instead. In that
                // case the prefix test only passes when the entire string begins with the
                // placeholder name.
                fileName = Path.GetFileName(decoded);
            }
            catch (Exception)
            {
                fileName = decoded;
            }

            return fileName.StartsWith("Missing Generated Media - ", StringComparison.OrdinalIgnoreCase)
                && fileName.EndsWith(".offline.mov", StringComparison.OrdinalIgnoreCase);
        }

        public static bool TryParseVegasGeneratorIdentity(string assetName, out string uniqueId)
        {
            // Extracts the text after the first "META:\Video Generator\" marker, matched
            // case-insensitively, and drops a trailing " (...)" suffix. uniqueId stays null on
            // every false return.
            uniqueId = null;
            if (string.IsNullOrEmpty(assetName))
            {
                return false;
            }

            const string marker = "META:\\Video Generator\\";
            int markerIndex = assetName.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (markerIndex < 0)
            {
                return false;
            }

            string tail = assetName.Substring(markerIndex + marker.Length).Trim();
            int suffixIndex = tail.LastIndexOf(" (", StringComparison.Ordinal);
            // Only the last " (" is cut. Example: tail "Noise (2)" has " (" at index 5 and becomes
            // "Noise", and "A (b) (2)" becomes "A (b)". A tail with no " (" is kept whole.
            if (suffixIndex > 0)
            {
                tail = tail.Substring(0, suffixIndex).Trim();
            }

            // A marker at the end of the name, or followed only by whitespace, leaves an empty
            // tail, and the parse fails.
            if (string.IsNullOrEmpty(tail))
            {
                return false;
            }

            uniqueId = tail;
            return true;
        }

        /// <summary>
        /// Reconstruct a generated media using Vegas generator instance.
        /// </summary>
        public Media ImportGeneratedMedia(XmlElement assetElement, Project project)
        {
            // Outside VegasMode, only offline placeholder assets are rebuilt. Every other
            // generated asset gets a warning and a null result before any metadata is read.
            bool isResolveOfflineGenerator = IsResolveGeneratedOfflinePlaceholderAsset(assetElement);
            if (this.context.Mode != FcpXmlCompatibilityMode.VegasMode && !isResolveOfflineGenerator)
            {
                this.diagnostics.AddWarning(
                    FcpXmlLocalizedText.Import("Diagnostic_Import_6ADC456824EA"),
                    FcpXmlLocalizedText.Import("Diagnostic_Import_DE1F7F195730"),
                    FcpXmlLocalizedText.Import("Diagnostic_Import_6B370809CB6D"),
                    DiagnosticCode.Success);
                return null;
            }

            // Everything below runs inside one try, so any exception, including one from metadata
            // synthesis, becomes a warning and null.
            try
            {
                // Get metadata from asset
                XmlElement metadata = this.GetGeneratorMetadata(assetElement);
                if (metadata == null)
                {
                    this.diagnostics.AddWarning(
                        FcpXmlLocalizedText.Import("Diagnostic_Import_4EBF7F00EDE1"),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_DE1F7F195730"),
                        null,
                        DiagnosticCode.Success);
                    return null;
                }

                // Extract generator type and parameters
                string pluginName = null;
                string uniqueId = null;
                string generatorType = null;

                // For each of the three keys, the last value seen wins. md entries that lack a key
                // or a value are ignored.
                var mdNodes = metadata.SelectNodes("md");
                if (mdNodes != null)
                {
                    foreach (XmlElement item in mdNodes)
                    {
                        string key = this.safeXml.SafeGetAttribute(item, "key", null);
                        string value = this.safeXml.SafeGetAttribute(item, "value", null);

                        if (key == null || value == null)
                        {
                            continue;
                        }

                        if (key == "vegas.generator.pluginName")
                        {
                            pluginName = value;
                        }
                        else if (key == "vegas.generator.uniqueId")
                        {
                            uniqueId = value;
                        }
                        else if (key == "vegas.generator.generatorType")
                        {
                            generatorType = value;
                        }
                    }
                }

                // Plugin lookup uses only the name and unique id, so a generator type on its own
                // cannot identify a plugin.
                if (string.IsNullOrEmpty(pluginName) && string.IsNullOrEmpty(uniqueId))
                {
                    this.diagnostics.AddWarning(
                        FcpXmlLocalizedText.Import("Diagnostic_Import_AED0C6DCC9CD"),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_DE1F7F195730"),
                        null,
                        DiagnosticCode.Success);
                    return null;
                }

                // The count appears only in the info message. Keyframe helper keys are excluded,
                // so a parameter with a plain value plus .keyTimes and .keyValues entries counts
                // once.
                int parameterCount = CountGeneratorParameterMetadata(metadata);

                this.diagnostics.AddInfo(
                    FcpXmlLocalizedText.Import("Diagnostic_Import_2CB1B185493F", pluginName ?? FcpXmlLocalizedText.Import("UnknownValue"), uniqueId ?? FcpXmlLocalizedText.Import("UnknownValue"), generatorType ?? FcpXmlLocalizedText.Import("UnknownValue"), parameterCount),
                    FcpXmlLocalizedText.Import("Diagnostic_Import_DE1F7F195730"),
                    null,
                    DiagnosticCode.Success);

                // Try to create generator using Vegas API
                Media mediaResult = this.TryCreateGenerator(project, pluginName, uniqueId, generatorType, metadata);
                // TryCreateGenerator already logs its own failures. A null here adds a summary
                // warning naming the first non-null of plugin name, generator type and unique id.
                if (mediaResult != null)
                {
                    this.diagnostics.AddInfo(
                        FcpXmlLocalizedText.Import("Diagnostic_Import_A2C19F5F20A8", pluginName),
                        null,
                        null,
                        DiagnosticCode.Success);
                }
                else
                {
                    this.diagnostics.AddWarning(
                        FcpXmlLocalizedText.Import("Diagnostic_Import_268E34DCB1DA", pluginName ?? generatorType ?? uniqueId ?? FcpXmlLocalizedText.Import("UnknownValue"), generatorType ?? FcpXmlLocalizedText.Import("UnknownValue")),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_EE15F3542906"),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_4AC37C2F060D", pluginName),
                        DiagnosticCode.Success);
                }

                return mediaResult;
            }
            catch (Exception ex)
            {
                this.diagnostics.AddWarning(
                    FcpXmlLocalizedText.Import("Diagnostic_Import_D8C788E6EDA3", ex.Message),
                    FcpXmlLocalizedText.Import("Diagnostic_Import_DE1F7F195730"),
                    null,
                    DiagnosticCode.Success);
                return null;
            }
        }

        private XmlElement GetGeneratorMetadata(XmlElement assetElement)
        {
            // The asset's own metadata is used as is when it already carries a non-empty
            // vegas.generator.pluginName or vegas.generator.uniqueId.
            XmlElement metadata = this.safeXml.SafeSelectSingleNode(assetElement, "metadata", "generator metadata");
            if (metadata != null && this.HasGeneratorIdentityMetadata(metadata, "vegas.generator."))
            {
                return metadata;
            }

            string assetId = this.safeXml.SafeGetAttribute(assetElement, "id", null);
            // With no id or owning document there is nothing to match sequence keys against.
            // Whatever the asset had, possibly null, is returned.
            if (string.IsNullOrEmpty(assetId) || assetElement.OwnerDocument == null)
            {
                return metadata;
            }

            // Vegas exports generator facts at the sequence level under keys such as
            // vegas.generator.r5.pluginName. Preserve those facts as normal
            // <metadata><md /></metadata> children on the referenced asset so the
            // importer's existing generator path can see them.
            XmlElement sequenceMetadata = this.safeXml.SafeSelectSingleNode(assetElement.OwnerDocument, "//project/sequence/metadata", "sequence generator metadata");
            // With no sequence metadata, the asset's original metadata, or null, is returned
            // unchanged.
            if (sequenceMetadata == null)
            {
                return metadata;
            }

            // Example: for asset id "r5" the prefix is "vegas.generator.r5.", and the key
            // "vegas.generator.r5.param.Size" is copied as "vegas.generator.param.Size", the shape
            // the rest of this class reads. The trailing dot keeps "r5" from matching keys of
            // "r50".
            string prefix = "vegas.generator." + assetId + ".";
            // CreateElement only creates the node and never inserts it, so the source document is
            // not modified. The element serves only as a container for lookups.
            XmlElement synthesizedMetadata = assetElement.OwnerDocument.CreateElement("metadata");
            var sequenceMdNodes = sequenceMetadata.SelectNodes("md");
            if (sequenceMdNodes == null)
            {
                return metadata;
            }

            foreach (XmlElement mdNode in sequenceMdNodes)
            {
                string key = this.safeXml.SafeGetAttribute(mdNode, "key", null);
                // The ordinal comparison makes the id match case-sensitive, so keys for "R5" do
                // not apply to asset "r5".
                if (string.IsNullOrEmpty(key) || !key.StartsWith(prefix, StringComparison.Ordinal))
                {
                    continue;
                }

                XmlElement copiedMd = assetElement.OwnerDocument.CreateElement("md");
                copiedMd.SetAttribute("key", "vegas.generator." + key.Substring(prefix.Length));
                // A missing value is copied as an empty string, which the identity check below
                // does not accept.
                copiedMd.SetAttribute("value", this.safeXml.SafeGetAttribute(mdNode, "value", string.Empty));
                synthesizedMetadata.AppendChild(copiedMd);
            }

            // The synthesized set is used only when it contains an identity key. Otherwise the
            // asset's original metadata is returned, even if parameter keys were copied.
            if (this.HasGeneratorIdentityMetadata(synthesizedMetadata, "vegas.generator."))
            {
                this.diagnostics.AddInfo(
                    FcpXmlLocalizedText.Import("Diagnostic_Import_F6462F2C5779", assetId),
                    null,
                    null,
                    DiagnosticCode.Success);
                return synthesizedMetadata;
            }

            return metadata;
        }

        private bool HasGeneratorIdentityMetadata(XmlElement metadata, string keyPrefix)
        {
            // Returns true at the first md whose key is exactly keyPrefix + "pluginName" or
            // keyPrefix + "uniqueId" and whose value is non-empty. Both callers pass
            // "vegas.generator.".
            if (metadata == null)
            {
                return false;
            }

            var mdNodes = metadata.SelectNodes("md");
            if (mdNodes == null)
            {
                return false;
            }

            foreach (XmlElement item in mdNodes)
            {
                string key = this.safeXml.SafeGetAttribute(item, "key", null);
                string value = this.safeXml.SafeGetAttribute(item, "value", null);
                if ((key == keyPrefix + "pluginName" || key == keyPrefix + "uniqueId") && !string.IsNullOrEmpty(value))
                {
                    return true;
                }
            }

            return false;
        }

        private bool HasSequenceLevelGeneratorMetadata(XmlElement assetElement)
        {
            // Uses the same id prefix and sequence lookup as GetGeneratorMetadata, but only
            // reports whether a matching key exists and builds nothing.
            string assetId = this.safeXml.SafeGetAttribute(assetElement, "id", null);
            if (string.IsNullOrEmpty(assetId) || assetElement.OwnerDocument == null)
            {
                return false;
            }

            XmlElement sequenceMetadata = this.safeXml.SafeSelectSingleNode(assetElement.OwnerDocument, "//project/sequence/metadata", "sequence generator metadata");
            if (sequenceMetadata == null)
            {
                return false;
            }

            string prefix = "vegas.generator." + assetId + ".";
            var mdNodes = sequenceMetadata.SelectNodes("md");
            if (mdNodes == null)
            {
                return false;
            }

            foreach (XmlElement item in mdNodes)
            {
                string key = this.safeXml.SafeGetAttribute(item, "key", null);
                string value = this.safeXml.SafeGetAttribute(item, "value", null);
                if (string.IsNullOrEmpty(key) || !key.StartsWith(prefix, StringComparison.Ordinal))
                {
                    continue;
                }

                string remainder = key.Substring(prefix.Length);
                // pluginName and uniqueId keys count here even with an empty value, while the
                // generated flag needs exactly "true". So an asset can be detected as generated
                // and still fail the identity check in ImportGeneratedMedia.
                if ((remainder == "generated" && value == "true")
                    || remainder == "pluginName"
                    || remainder == "uniqueId")
                {
                    return true;
                }
            }

            return false;
        }

        public static int CountGeneratorParameterMetadata(XmlElement metadata)
        {
            // A null metadata element or no md children gives 0.
            if (metadata == null)
            {
                return 0;
            }

            var mdNodes = metadata.SelectNodes("md");
            if (mdNodes == null)
            {
                return 0;
            }

            int count = 0;
            foreach (XmlElement item in mdNodes)
            {
                // GetAttribute returns an empty string for a missing attribute, and the prefix
                // test rejects it.
                string key = item.GetAttribute("key");
                if (key == null || !key.StartsWith("vegas.generator.param.", StringComparison.Ordinal))
                {
                    continue;
                }

                // Example: keys param.Size, param.Size.animated, param.Size.keyTimes and
                // param.Size.keyValues together give a count of 1.
                if (key.EndsWith(".animated", StringComparison.Ordinal)
                    || key.EndsWith(".keyTimes", StringComparison.Ordinal)
                    || key.EndsWith(".keyValues", StringComparison.Ordinal))
                {
                    continue;
                }

                count++;
            }

            return count;
        }

        /// <summary>
        /// Attempt to create generator instance using Vegas API.
        /// </summary>
        private Media TryCreateGenerator(Project project, string pluginName, string uniqueId, string generatorType, XmlElement metadata)
        {
            // Declared outside the try so the finally block can remove whatever temporary objects
            // were added before an exception.
            VideoTrack tempTrack = null;
            VideoEvent tempEvent = null;

            try
            {
                // Find matching Vegas plugin (from vegas.Generators)
                PlugInNode generatorPlugin = this.FindGeneratorPlugin(pluginName, uniqueId);

                // A missing plugin is reported with DiagnosticCode.EffectSkipped and returns
                // before anything is added to the project.
                if (generatorPlugin == null)
                {
                    this.diagnostics.AddWarning(
                        BuildGeneratorPluginUnavailableMessage(pluginName, uniqueId, generatorType),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_EE15F3542906"),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_22F50B29DFA1"),
                        DiagnosticCode.EffectSkipped);
                    return null;
                }

                // Create temp track to instantiate generator
                tempTrack = new VideoTrack(project, -1, "TempGenTrack");
                project.Tracks.Add(tempTrack);

                // Create temp event
                Timecode start = Timecode.FromSeconds(0);
                Timecode length = Timecode.FromSeconds(10);
                tempEvent = new VideoEvent(start, length);
                tempTrack.Events.Add(tempEvent);

                // Create generator media with plugin
                Media genMedia = new Media(project, generatorPlugin, null);

                // Try to restore generator parameters from metadata
                if (genMedia.Generator != null)
                {
                    // The order is preset, then native state (which returns at once for OFX
                    // generators), then bypass. An exception in one step skips the later steps of
                    // this group but not the OFX restore below.
                    try
                    {
                        this.RestoreGeneratorPreset(genMedia.Generator, metadata);
                        this.RestoreNativeGeneratorState(genMedia.Generator, metadata);
                        this.RestoreGeneratorBypass(genMedia.Generator, metadata);
                    }
                    catch (Exception ex)
                    {
                        this.diagnostics.AddWarning(
                            FcpXmlLocalizedText.Import("Diagnostic_Import_8403ECD07D75", ex.Message),
                            null,
                            null,
                            DiagnosticCode.Success);
                    }
                }

                // Restore generator parameters (if OFX)
                if (genMedia.Generator != null && genMedia.Generator.IsOFX)
                {
                    // Runs after the preset, so stored parameter values and keyframes are written
                    // last. A failure here is logged, and creation still continues with the take.
                    try
                    {
                        this.RestoreGeneratorParameters(genMedia.Generator.OFXEffect, metadata, project);
                        this.diagnostics.AddInfo(
                            FcpXmlLocalizedText.Import("Diagnostic_Import_EAC0F139FE06"),
                            null,
                            null,
                            DiagnosticCode.Success);
                    }
                    catch (Exception ex)
                    {
                        this.diagnostics.AddWarning(
                            FcpXmlLocalizedText.Import("Diagnostic_Import_8403ECD07D75", ex.Message),
                            null,
                            null,
                            DiagnosticCode.Success);
                    }
                }

                // Add take with generator
                tempEvent.AddTake(genMedia.GetVideoStreamByIndex(0), true);

                // Get the generator media for return
                Media result = tempEvent.ActiveTake.Media;

                // Cleanup temp track and event
                tempEvent.Takes.Clear();
                // Removal runs in reverse order of creation: takes, then event, then track.
                // Clearing the locals afterwards tells the finally block there is nothing left to
                // remove.
                tempTrack.Events.Remove(tempEvent);
                project.Tracks.Remove(tempTrack);
                tempEvent = null;
                tempTrack = null;

                this.diagnostics.AddInfo(
                    FcpXmlLocalizedText.Import("Diagnostic_Import_BF3B64FBBCB3", pluginName),
                    null,
                    null,
                    DiagnosticCode.Success);

                return result;
            }
            catch (Exception ex)
            {
                // Any exception, from plugin lookup through taking the active take's media, is
                // logged with the plugin name and gives null. The finally block then removes
                // whatever temporary objects remain.
                this.diagnostics.AddWarning(
                    FcpXmlLocalizedText.Import("Diagnostic_Import_9C17AEB2C895", pluginName, ex.Message),
                    null,
                    null,
                    DiagnosticCode.Success);
                return null;
            }
            finally
            {
                // Clean up temp track if still exists
                if (tempEvent != null && tempTrack != null)
                {
                    try
                    {
                        // The Contains test avoids removing an event that never reached the track,
                        // for example when Events.Add itself threw.
                        if (tempTrack.Events.Contains(tempEvent))
                        {
                            tempEvent.Takes.Clear();
                            tempTrack.Events.Remove(tempEvent);
                        }
                    }
                    catch
                    {
                        // Ignore cleanup errors
                    }
                }

                // Checked separately because the track can be in the project without an event, for
                // example when creating or adding the event threw.
                if (tempTrack != null && project.Tracks.Contains(tempTrack))
                {
                    try
                    {
                        project.Tracks.Remove(tempTrack);
                    }
                    catch
                    {
                        // Ignore cleanup errors
                    }
                }
            }
        }

        public static string BuildGeneratorPluginUnavailableMessage(string pluginName, string uniqueId)
        {
            // Overload for callers with no generator type; the localized unknown-type text is
            // filled in.
            return BuildGeneratorPluginUnavailableMessage(pluginName, uniqueId, null);
        }

        public static string BuildGeneratorPluginUnavailableMessage(string pluginName, string uniqueId, string generatorType)
        {
            // Null or empty parts are replaced, so the formatted message always gets three values.
            // The plugin placeholder is fixed English text, while the other two come from
            // localized resources.
            string safePluginName = string.IsNullOrEmpty(pluginName)
                ? "unknown generator"
                : pluginName;
            string safeUniqueId = string.IsNullOrEmpty(uniqueId)
                ? FcpXmlLocalizedText.Import("UnknownUniqueId")
                : uniqueId;
            string safeGeneratorType = string.IsNullOrEmpty(generatorType)
                ? FcpXmlLocalizedText.Import("UnknownGeneratorType")
                : generatorType;
            return FcpXmlLocalizedText.Import("Diagnostic_Import_7F15F312B067", safePluginName, safeUniqueId, safeGeneratorType);
        }

        /// <summary>
        /// Find generator plugin by name or uniqueId.
        /// </summary>
        private PlugInNode FindGeneratorPlugin(string name, string uniqueId)
        {
            // With no Vegas instance no generator can be found. Otherwise the unique id and name
            // go to FcpXImporter.FindImportedPlugin, in that argument order.
            if (this.vegas != null)
            {
                return FcpXImporter.FindImportedPlugin(this.vegas.Generators, uniqueId, name);
            }

            return null;
        }

        public Media TryCreateGeneratorByName(Project project, string generatorName)
        {
            // Passes null metadata, so every restore step in TryCreateGenerator returns without
            // changing the new generator.
            if (string.IsNullOrEmpty(generatorName) || project == null)
            {
                return null;
            }

            return this.TryCreateGenerator(project, generatorName, null, null, null);
        }

        public Media TryCreateGeneratorByIdentity(Project project, string uid, params string[] names)
        {
            // Resolves the plugin here from the uid and candidate names, then passes its own Name
            // and UniqueID on. TryCreateGenerator therefore looks up the identity that was
            // actually found.
            if (this.vegas == null || project == null)
            {
                return null;
            }

            PlugInNode generatorPlugin = FcpXImporter.FindImportedPlugin(this.vegas.Generators, uid, names);
            if (generatorPlugin == null)
            {
                return null;
            }

            return this.TryCreateGenerator(project, generatorPlugin.Name, generatorPlugin.UniqueID, null, null);
        }

        /// <summary>
        /// Restore generator preset if available.
        /// </summary>
        private void RestoreGeneratorPreset(Effect genEffect, XmlElement metadata)
        {
            // Only the first vegas.generator.presetName entry is used. An empty value ends the
            // scan instead of trying a later duplicate.
            if (genEffect == null || metadata == null)
            {
                return;
            }

            var mdNodes = metadata.SelectNodes("md");
            if (mdNodes == null)
            {
                return;
            }

            foreach (XmlElement item in mdNodes)
            {
                string key = this.safeXml.SafeGetAttribute(item, "key", null);
                if (key != "vegas.generator.presetName")
                {
                    continue;
                }

                string presetName = this.safeXml.SafeGetAttribute(item, "value", null);
                if (string.IsNullOrEmpty(presetName))
                {
                    break;
                }

                genEffect.Preset = presetName;
                this.diagnostics.AddInfo(
                    FcpXmlLocalizedText.Import("Diagnostic_Import_B4093E972016", presetName),
                    null,
                    null,
                    DiagnosticCode.Success);
                break;
            }
        }

        private void RestoreGeneratorBypass(Effect genEffect, XmlElement metadata)
        {
            // A missing key leaves the plugin's bypass as it is. Any other non-empty value except
            // "1" or a case-insensitive "true" clears bypass, so "0", "false" and "yes" all turn
            // it off.
            string bypassValue = this.GetGeneratorMetadataValue(metadata, "vegas.generator.bypass");
            if (!string.IsNullOrEmpty(bypassValue))
            {
                genEffect.Bypass = bypassValue == "1" || bypassValue.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
        }

        private void RestoreNativeGeneratorState(Effect genEffect, XmlElement metadata)
        {
            // OFX generators return here; their values come through the vegas.generator.param.*
            // path instead.
            if (genEffect == null || genEffect.IsOFX)
            {
                return;
            }

            string format = this.GetGeneratorMetadataValue(metadata, "vegas.generator.nativeStateFormat");
            string encodedState = this.GetGeneratorMetadataValue(metadata, "vegas.generator.nativeState");
            // If either key is present, the pair goes to the decoder. A format without state, or
            // state without a format, is rejected there, and the FormatException skips bypass
            // restore and is logged by TryCreateGenerator.
            if (string.IsNullOrEmpty(format) && string.IsNullOrEmpty(encodedState))
            {
                return;
            }

            byte[] state;
            if (!FcpXCommon.TryDecodeNativeGeneratorState(format, encodedState, out state))
            {
                throw new FormatException("Native generator state metadata is invalid or unsupported.");
            }

            // A false return from SetNativeState also becomes an exception, so both kinds of
            // failure produce the same warning in TryCreateGenerator.
            if (!genEffect.SetNativeState(state))
            {
                throw new NotSupportedException("The native generator does not support state restoration.");
            }

            this.diagnostics.AddInfo(
                "Restored native generator parameter and keyframe state.",
                null,
                null,
                DiagnosticCode.Success);
        }

        private string GetGeneratorMetadataValue(XmlElement metadata, string requestedKey)
        {
            // Returns the value of the first md whose key equals requestedKey exactly. It returns
            // null when metadata, the key or that entry's value is missing.
            if (metadata == null)
            {
                return null;
            }

            var nodes = metadata.SelectNodes("md");
            if (nodes == null)
            {
                return null;
            }

            foreach (XmlElement node in nodes)
            {
                if (this.safeXml.SafeGetAttribute(node, "key", null) == requestedKey)
                {
                    return this.safeXml.SafeGetAttribute(node, "value", null);
                }
            }

            return null;
        }

        /// <summary>
        /// Restore OFX parameters from metadata.
        /// </summary>
        private void RestoreGeneratorParameters(OFXEffect ofxEffect, XmlElement metadata, Project project)
        {
            // The caller reaches this only for OFX generators. A null OFXEffect is reported, and
            // neither plain values nor keyframes are restored.
            if (ofxEffect == null)
            {
                this.diagnostics.AddWarning(
                    FcpXmlLocalizedText.Import("Diagnostic_Import_9E673FDA1378"),
                    null,
                    null,
                    DiagnosticCode.Success);
                return;
            }

            if (metadata == null)
            {
                return;
            }

            var mdNodes = metadata.SelectNodes("md");
            if (mdNodes == null)
            {
                return;
            }

            foreach (XmlElement item in mdNodes)
            {
                string key = this.safeXml.SafeGetAttribute(item, "key", null);
                string value = this.safeXml.SafeGetAttribute(item, "value", null);

                if (key == null || !key.StartsWith("vegas.generator.param."))
                {
                    continue;
                }

                // Example: "vegas.generator.param.Size" gives the name "Size".
                // "vegas.generator.param.Size.keyTimes" gives "Size.keyTimes", which is skipped
                // here and handled in the animated pass.
                string paramName = key.Substring("vegas.generator.param.".Length);

                // Skip keyframe metadata keys
                if (paramName.EndsWith(".animated") || paramName.EndsWith(".keyTimes") || paramName.EndsWith(".keyValues"))
                {
                    continue;
                }

                // Set parameter value
                try
                {
                    // Names the plugin does not have are skipped without a message.
                    // SetOFXParameterValue catches its own errors, so a bad value is reported
                    // there rather than in this catch.
                    OFXParameter param = ofxEffect.FindParameterByName(paramName);
                    if (param != null && value != null)
                    {
                        this.SetOFXParameterValue(param, value);
                        this.diagnostics.AddInfo(
                            FcpXmlLocalizedText.Import("Diagnostic_Import_B4093E972016", paramName),
                            null,
                            null,
                            DiagnosticCode.Success);
                    }
                }
                catch (Exception ex)
                {
                    this.diagnostics.AddWarning(
                        FcpXmlLocalizedText.Import("Diagnostic_Import_50B9058AB305", paramName, ex.Message),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_12697C658BAD"),
                        null,
                        DiagnosticCode.Success);
                }
            }

            // Pass 2: Restore animated parameters with keyframes
            // Collect keyframe data first
            RestoreAnimatedGeneratorParameters(ofxEffect, metadata, project);
        }

        /// <summary>
        /// Restore animated parameters by importing keyframes.
        /// </summary>
        private void RestoreAnimatedGeneratorParameters(OFXEffect ofxEffect, XmlElement metadata, Project project)
        {
            // metadata is never null here, because the only caller returns earlier when it is
            // null.
            var mdNodes = metadata.SelectNodes("md");
            if (mdNodes == null)
            {
                return;
            }

            // First pass: collect all keyframe data into dictionaries
            Dictionary<string, (string timesStr, string valuesStr)> keyframeData = new Dictionary<string, (string, string)>();

            // Pairs .keyTimes and .keyValues entries by parameter name, whatever their order in
            // the XML. The .animated flag is not read.
            foreach (XmlElement item in mdNodes)
            {
                string key = this.safeXml.SafeGetAttribute(item, "key", null);
                string value = this.safeXml.SafeGetAttribute(item, "value", null);

                if (key != null && key.StartsWith("vegas.generator.param."))
                {
                    if (key.EndsWith(".keyTimes"))
                    {
                        // Example: "vegas.generator.param.Size.keyTimes" is 35 characters long.
                        // Removing the 22-character prefix and the 9-character suffix leaves
                        // Substring(22, 4), which is "Size".
                        string paramName = key.Substring("vegas.generator.param.".Length, key.Length - "vegas.generator.param.".Length - ".keyTimes".Length);
                        if (!keyframeData.ContainsKey(paramName))
                        {
                            keyframeData[paramName] = (null, null);
                        }

                        var current = keyframeData[paramName];
                        // The tuple is rebuilt with the new half and the other half kept. A later
                        // duplicate key overwrites the earlier value.
                        keyframeData[paramName] = (value, current.valuesStr);
                    }
                    else if (key.EndsWith(".keyValues"))
                    {
                        string paramName = key.Substring("vegas.generator.param.".Length, key.Length - "vegas.generator.param.".Length - ".keyValues".Length);
                        if (!keyframeData.ContainsKey(paramName))
                        {
                            keyframeData[paramName] = (null, null);
                        }

                        var current = keyframeData[paramName];
                        keyframeData[paramName] = (current.timesStr, value);
                    }
                }
            }

            // Second pass: import keyframes for each animated parameter
            foreach (var kvp in keyframeData)
            {
                string paramName = kvp.Key;
                string timesStr = kvp.Value.timesStr;
                string valuesStr = kvp.Value.valuesStr;

                // A parameter with only one half, or with an empty half, is skipped without a
                // warning.
                if (string.IsNullOrEmpty(timesStr) || string.IsNullOrEmpty(valuesStr))
                {
                    continue;
                }

                try
                {
                    OFXParameter param = ofxEffect.FindParameterByName(paramName);
                    if (param != null)
                    {
                        // ImportKeyframes reports its own count mismatches and bad keyframes. The
                        // info message uses the raw number of times, even when some keyframes were
                        // skipped.
                        this.ImportKeyframes(param, timesStr, valuesStr, project);
                        this.diagnostics.AddInfo(
                            FcpXmlLocalizedText.Import("Diagnostic_Import_6D7C1EAF41F3", this.GetKeyframeCount(timesStr), paramName),
                            null,
                            null,
                            DiagnosticCode.Success);
                    }
                }
                catch (Exception ex)
                {
                    this.diagnostics.AddWarning(
                        FcpXmlLocalizedText.Import("Diagnostic_Import_CC195055DCEC", paramName, ex.Message),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_A019B8F214B3"),
                        null,
                        DiagnosticCode.Success);
                }
            }
        }

        /// <summary>
        /// Import keyframes from keyTimes and keyValues into an OFX parameter.
        /// </summary>
        private void ImportKeyframes(OFXParameter param, string keyTimesStr, string keyValuesStr, Project project)
        {
            // Times and values are parallel lists split on ';', and the parts of one value are
            // split on single spaces. Example: times "0s;1/2s" with values "0;1" give keyframes at
            // 0 ms and 500 ms.
            string[] times = keyTimesStr.Split(';');
            string[] values = keyValuesStr.Split(';');

            // A count mismatch rejects the whole parameter instead of pairing a prefix of the
            // lists, so none of its keyframes are set.
            if (times.Length != values.Length)
            {
                this.diagnostics.AddWarning(
                    FcpXmlLocalizedText.Import("Diagnostic_Import_2CB59E85EE38", param.Name, times.Length, values.Length),
                    null,
                    null,
                    DiagnosticCode.Success);
                return;
            }

            // Import each keyframe
            for (int i = 0; i < times.Length; i++)
            {
                try
                {
                    // Time text that cannot be parsed becomes 0 ms, so several bad entries all
                    // land at the start of the media.
                    double timeMs = this.GetMillisecondsFromFcpDuration(times[i]);
                    Timecode keyframeTime = ProjectTimecode.FromMilliseconds(project, timeMs);

                    string valueStr = values[i];

                    // Parse and set keyframe value based on parameter type
                    if (param is OFXRGBParameter rgbParam)
                    {
                        // FCP XML format: "R G B"
                        string[] rgbParts = valueStr.Split(' ');
                        // Fewer than three parts leaves this keyframe unset without a warning. The
                        // colour starts from the current Value, so alpha is left as read.
                        if (rgbParts.Length >= 3)
                        {
                            double r = this.ParseDoubleValue(rgbParts[0]);
                            double g = this.ParseDoubleValue(rgbParts[1]);
                            double b = this.ParseDoubleValue(rgbParts[2]);
                            OFXColor color = rgbParam.Value;
                            color.R = r;
                            color.G = g;
                            color.B = b;
                            rgbParam.SetValueAtTime(keyframeTime, color);
                        }
                    }
                    else if (param is OFXRGBAParameter rgbaParam)
                    {
                        string[] rgbaParts = valueStr.Split(' ');
                        if (rgbaParts.Length >= 4)
                        {
                            double r = this.ParseDoubleValue(rgbaParts[0]);
                            double g = this.ParseDoubleValue(rgbaParts[1]);
                            double b = this.ParseDoubleValue(rgbaParts[2]);
                            double a = this.ParseDoubleValue(rgbaParts[3]);
                            OFXColor color = rgbaParam.Value;
                            color.R = r;
                            color.G = g;
                            color.B = b;
                            color.A = a;
                            rgbaParam.SetValueAtTime(keyframeTime, color);
                        }
                    }
                    else if (param is OFXDoubleParameter doubleParam)
                    {
                        // Unparseable doubles become 0.0 through ParseDoubleValue instead of
                        // throwing, unlike the int.Parse branches below.
                        double value = this.ParseDoubleValue(valueStr);
                        doubleParam.SetValueAtTime(keyframeTime, value);
                    }
                    else if (param is OFXDouble2DParameter double2DParam)
                    {
                        string[] vec2Parts = valueStr.Split(' ');
                        if (vec2Parts.Length >= 2)
                        {
                            double x = this.ParseDoubleValue(vec2Parts[0]);
                            double y = this.ParseDoubleValue(vec2Parts[1]);
                            OFXDouble2D vec2 = new OFXDouble2D { X = x, Y = y };
                            double2DParam.SetValueAtTime(keyframeTime, vec2);
                        }
                    }
                    else if (param is OFXDouble3DParameter double3DParam)
                    {
                        string[] vec3Parts = valueStr.Split(' ');
                        if (vec3Parts.Length >= 3)
                        {
                            double x = this.ParseDoubleValue(vec3Parts[0]);
                            double y = this.ParseDoubleValue(vec3Parts[1]);
                            double z = this.ParseDoubleValue(vec3Parts[2]);
                            OFXDouble3D vec3 = new OFXDouble3D { X = x, Y = y, Z = z };
                            double3DParam.SetValueAtTime(keyframeTime, vec3);
                        }
                    }
                    else if (param is OFXIntegerParameter intParam)
                    {
                        // int.Parse is strict and culture-invariant, so text such as "1.5" throws.
                        // The catch below then skips only this keyframe and logs the parameter
                        // name.
                        int intValue = int.Parse(values[i], CultureInfo.InvariantCulture);
                        intParam.SetValueAtTime(keyframeTime, intValue);
                    }
                    else if (param is OFXInteger2DParameter int2DParam)
                    {
                        string[] vec2Parts = valueStr.Split(' ');
                        if (vec2Parts.Length >= 2)
                        {
                            int x = int.Parse(vec2Parts[0], CultureInfo.InvariantCulture);
                            int y = int.Parse(vec2Parts[1], CultureInfo.InvariantCulture);
                            OFXInteger2D vec2 = new OFXInteger2D { X = x, Y = y };
                            int2DParam.SetValueAtTime(keyframeTime, vec2);
                        }
                    }
                    else if (param is OFXInteger3DParameter int3DParam)
                    {
                        string[] vec3Parts = valueStr.Split(' ');
                        if (vec3Parts.Length >= 3)
                        {
                            int x = int.Parse(vec3Parts[0], CultureInfo.InvariantCulture);
                            int y = int.Parse(vec3Parts[1], CultureInfo.InvariantCulture);
                            int z = int.Parse(vec3Parts[2], CultureInfo.InvariantCulture);
                            OFXInteger3D vec3 = new OFXInteger3D { X = x, Y = y, Z = z };
                            int3DParam.SetValueAtTime(keyframeTime, vec3);
                        }
                    }
                    else if (param is OFXBooleanParameter boolParam)
                    {
                        // "1" or any casing of "true" gives true; every other value gives false.
                        bool boolValue = values[i] == "1" || values[i].ToLower() == "true";
                        boolParam.SetValueAtTime(keyframeTime, boolValue);
                    }
                    else if (param is OFXChoiceParameter choiceParam)
                    {
                        int choice = int.Parse(values[i], CultureInfo.InvariantCulture);
                        // The value is a choice index, and an out-of-range index is skipped
                        // silently. Example: with three choices, "2" selects the last one and "3"
                        // sets nothing.
                        if (choice >= 0 && choice < choiceParam.Choices.Length)
                        {
                            OFXChoice choiceValue = choiceParam.Choices[choice];
                            choiceParam.SetValueAtTime(keyframeTime, choiceValue);
                        }
                    }
                    else if (param is OFXStringParameter stringParam)
                    {
                        // String and custom keyframe values are decoded with
                        // FcpXClipExporter.DecodeTextKeyframeValue before being set.
                        stringParam.SetValueAtTime(keyframeTime, FcpXClipExporter.DecodeTextKeyframeValue(values[i]));
                    }
                    else if (param is OFXCustomParameter customParam)
                    {
                        customParam.SetValueAtTime(keyframeTime, FcpXClipExporter.DecodeTextKeyframeValue(values[i]));
                    }
                }
                catch (Exception ex)
                {
                    // Skip invalid keyframes
                    this.diagnostics.AddWarning(
                        FcpXmlLocalizedText.Import("Diagnostic_Import_CC195055DCEC", param.Name, ex.Message),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_A019B8F214B3"),
                        null,
                        DiagnosticCode.Success);
                    continue;
                }
            }
        }

        /// <summary>
        /// Set OFX parameter value from string representation.
        /// </summary>
        private void SetOFXParameterValue(OFXParameter param, string valueString)
        {
            // Null or empty input leaves the parameter unchanged instead of resetting it.
            if (string.IsNullOrEmpty(valueString))
            {
                return;
            }

            // Handle different OFX parameter types
            try
            {
                // At most one branch runs. A parameter type not listed here is left untouched
                // without a warning.
                if (param is OFXDoubleParameter doubleParam)
                {
                    double value = this.ParseDoubleValue(valueString);
                    doubleParam.Value = value;
                }
                else if (param is OFXDouble2DParameter double2DParam)
                {
                    // Vector2 (Double2D): "x y" format
                    string[] vec2Parts = valueString.Split(' ');
                    // Too few space-separated parts is ignored silently, and extra parts are
                    // ignored too. Example: "0.5 0.25 9" sets X to 0.5 and Y to 0.25.
                    if (vec2Parts.Length >= 2)
                    {
                        double x = this.ParseDoubleValue(vec2Parts[0]);
                        double y = this.ParseDoubleValue(vec2Parts[1]);
                        double2DParam.Value = new OFXDouble2D { X = x, Y = y };
                    }
                }
                else if (param is OFXDouble3DParameter double3DParam)
                {
                    // Vector3 (Double3D): "x y z" format
                    string[] vec3Parts = valueString.Split(' ');
                    if (vec3Parts.Length >= 3)
                    {
                        double x = this.ParseDoubleValue(vec3Parts[0]);
                        double y = this.ParseDoubleValue(vec3Parts[1]);
                        double z = this.ParseDoubleValue(vec3Parts[2]);
                        double3DParam.Value = new OFXDouble3D { X = x, Y = y, Z = z };
                    }
                }
                else if (param is OFXRGBParameter rgbParam)
                {
                    // FCP XML format: "R G B"
                    string[] rgbParts = valueString.Split(' ');
                    if (rgbParts.Length >= 3)
                    {
                        double r = this.ParseDoubleValue(rgbParts[0]);
                        double g = this.ParseDoubleValue(rgbParts[1]);
                        double b = this.ParseDoubleValue(rgbParts[2]);
                        // Example: "1 0 0" sets R to 1 and G and B to 0 on the colour read from
                        // Value, then writes it back.
                        OFXColor color = rgbParam.Value;
                        color.R = r;
                        color.G = g;
                        color.B = b;
                        rgbParam.Value = color;
                    }
                }
                else if (param is OFXRGBAParameter rgbaParam)
                {
                    // FCP XML format: "R G B A"
                    string[] rgbaParts = valueString.Split(' ');
                    if (rgbaParts.Length >= 4)
                    {
                        double r = this.ParseDoubleValue(rgbaParts[0]);
                        double g = this.ParseDoubleValue(rgbaParts[1]);
                        double b = this.ParseDoubleValue(rgbaParts[2]);
                        double a = this.ParseDoubleValue(rgbaParts[3]);
                        OFXColor color = rgbaParam.Value;
                        color.R = r;
                        color.G = g;
                        color.B = b;
                        color.A = a;
                        rgbaParam.Value = color;
                    }
                }
                else if (param is OFXBooleanParameter boolParam)
                {
                    // Same rule as for boolean keyframes: "1" or any casing of "true" gives true,
                    // and anything else gives false.
                    bool value = valueString == "1" || valueString.ToLower() == "true";
                    boolParam.Value = value;
                }
                else if (param is OFXIntegerParameter intParam)
                {
                    // Integer parsing is invariant and strict, so "3.0" throws and is reported by
                    // the catch below with the parameter name.
                    int value = int.Parse(valueString, CultureInfo.InvariantCulture);
                    intParam.Value = value;
                }
                else if (param is OFXInteger2DParameter int2DParam)
                {
                    // Vector2Int (Integer2D): "x y" format
                    string[] vec2Parts = valueString.Split(' ');
                    if (vec2Parts.Length >= 2)
                    {
                        int x = int.Parse(vec2Parts[0], CultureInfo.InvariantCulture);
                        int y = int.Parse(vec2Parts[1], CultureInfo.InvariantCulture);
                        int2DParam.Value = new OFXInteger2D { X = x, Y = y };
                    }
                }
                else if (param is OFXInteger3DParameter int3DParam)
                {
                    // Vector3Int (Integer3D): "x y z" format
                    string[] vec3Parts = valueString.Split(' ');
                    if (vec3Parts.Length >= 3)
                    {
                        int x = int.Parse(vec3Parts[0], CultureInfo.InvariantCulture);
                        int y = int.Parse(vec3Parts[1], CultureInfo.InvariantCulture);
                        int z = int.Parse(vec3Parts[2], CultureInfo.InvariantCulture);
                        int3DParam.Value = new OFXInteger3D { X = x, Y = y, Z = z };
                    }
                }
                else if (param is OFXChoiceParameter choiceParam)
                {
                    // The value is a choice index. Indexes outside 0 to Choices.Length - 1 leave
                    // the current choice in place.
                    int choice = int.Parse(valueString, CultureInfo.InvariantCulture);
                    if (choice >= 0 && choice < choiceParam.Choices.Length)
                    {
                        OFXChoice choiceValue = choiceParam.Choices[choice];
                        choiceParam.Value = choiceValue;
                    }
                }
                else if (param is OFXStringParameter stringParam)
                {
                    // Assigned as is, without the text decoding applied to string keyframes.
                    stringParam.Value = valueString;
                }
                else if (param is OFXCustomParameter customParam)
                {
                    customParam.Value = valueString;
                }
            }
            catch (Exception ex)
            {
                // Errors are reported here and not rethrown, so RestoreGeneratorParameters
                // continues with the next parameter.
                this.diagnostics.AddWarning(
                    FcpXmlLocalizedText.Import("Diagnostic_Import_04634485339B", param.Name, ex.Message),
                    FcpXmlLocalizedText.Import("Diagnostic_Import_7F3B19B291A5"),
                    null,
                    DiagnosticCode.Success);
            }
        }

        /// <summary>
        /// Parse double from XML string, handling locale and formats.
        /// </summary>
        private double ParseDoubleValue(string value)
        {
            // Always returns a number: null, empty or unparseable text gives 0.0. Parsing is
            // invariant with NumberStyles.Float, so "1.5e2" gives 150, while "1,5" fails and gives
            // 0.0.
            if (string.IsNullOrEmpty(value))
            {
                return 0.0;
            }

            value = value.Trim();

            // Try parsing as double
            double result;
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
            {
                return result;
            }

            // Fallback to 0
            return 0.0;
        }

        /// <summary>
        /// Convert FCP duration string to milliseconds.
        /// </summary>
        private double GetMillisecondsFromFcpDuration(string fcpDuration)
        {
            if (string.IsNullOrEmpty(fcpDuration))
            {
                return 0.0;
            }

            // Remove 's' suffix if present
            fcpDuration = fcpDuration.TrimEnd('s');

            // Handle rational notation (e.g., "1/2")
            if (fcpDuration.Contains("/"))
            {
                // Rational FCP time is numerator/denominator seconds. Example: "1001/30000s" gives
                // 1001 / 30000 * 1000, about 33.367 ms.
                string[] parts = fcpDuration.Split('/');
                if (parts.Length == 2)
                {
                    double numerator = this.ParseDoubleValue(parts[0]);
                    double denominator = this.ParseDoubleValue(parts[1]);
                    // A zero or negative denominator, or text with more than one slash, falls
                    // through to 0.0.
                    if (denominator > 0)
                    {
                        return (numerator / denominator) * 1000.0;
                    }
                }
            }
            else
            {
                // Plain numbers are seconds, so "2.5s" gives 2500 ms.
                double seconds = this.ParseDoubleValue(fcpDuration);
                return seconds * 1000.0;
            }

            return 0.0;
        }

        /// <summary>
        /// Get keyframe count from semicolon-separated times string.
        /// </summary>
        private int GetKeyframeCount(string keyTimesStr)
        {
            if (string.IsNullOrEmpty(keyTimesStr))
            {
                return 0;
            }

            // Splits exactly as ImportKeyframes does and counts empty entries too, so "0s;1s;"
            // counts 3.
            return keyTimesStr.Split(';').Length;
        }
    }
}
