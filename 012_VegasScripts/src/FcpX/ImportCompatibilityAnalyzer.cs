/*
 * Checks an FCPXML file for problems that would affect an import, without importing anything.
 * Analyze loads the document once and passes it through seven checks in a fixed order. Each check
 * appends ImportCompatibilityIssue entries to one shared list, and Analyze then copies that list
 * into an ImportCompatibilityReport. The report derives its counts and summary text from the
 * copied issues each time they are read. A load failure is recorded as a critical diagnostic and
 * then rethrown to the caller.
 */
using CalsaVel.Vegas;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Text;

namespace VegasScripts.FcpX
{
    /// <summary>
    /// Analyzes import compatibility issues in FCPXML files before actual import.
    /// </summary>
    public class ImportCompatibilityAnalyzer
    {
        private readonly string fcpxmlPath;
        private readonly FcpXmlCompatibilityMode mode;
        private readonly DiagnosticCollector diagnostics;
        /// <summary>
        /// Shared by every Analyze* step and reset at the start of each Analyze call, so one
        /// instance should not run two analyses at the same time.
        /// </summary>
        private readonly List<ImportCompatibilityIssue> issues;

        public ImportCompatibilityAnalyzer(string fcpxmlPath, FcpXmlCompatibilityMode mode, DiagnosticCollector diagnostics)
        {
            this.fcpxmlPath = fcpxmlPath;
            this.mode = mode;
            this.diagnostics = diagnostics;
            this.issues = new List<ImportCompatibilityIssue>();
        }

        /// <summary>
        /// Performs comprehensive compatibility analysis of the FCPXML file.
        /// </summary>
        public ImportCompatibilityReport Analyze()
        {
            // Clearing here lets the same analyzer be run again, because the report copies the
            // list rather than keeping it.
            issues.Clear();

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(fcpxmlPath);

                // The order of these calls sets the order of issues in the report. Each step
                // checks its own nodes and returns quietly when they are absent, so one missing
                // section does not stop the others.
                AnalyzeVersion(doc);
                AnalyzeProjectSequenceSelection(doc);
                AnalyzeMediaReferences(doc);
                AnalyzeEffects(doc);
                AnalyzeResolveUnsupportedTimelineFeatures(doc);
                AnalyzeNesting(doc);
                AnalyzeProjectProperties(doc);

                return new ImportCompatibilityReport(issues, mode, fcpxmlPath);
            }
            catch (Exception ex)
            {
                // Any exception from loading or analysing, such as a missing file or malformed
                // XML, is logged with the file path and then rethrown, so no partial report is
                // returned.
                diagnostics.AddCritical(
                    FcpXmlLocalizedText.Import("Diagnostic_Import_19901C6D32E0"),
                    fcpxmlPath,
                    ex,
                    DiagnosticCode.UnknownError
                );
                throw;
            }
        }

        private void AnalyzeVersion(XmlDocument doc)
        {
            XmlElement root = doc.DocumentElement;
            // A missing or differently named root is the only case in the file that blocks import.
            if (root == null || root.Name != "fcpxml")
            {
                issues.Add(new ImportCompatibilityIssue(
                    ImportIssueType.UnsupportedVersion,
                    FcpXmlLocalizedText.Import("Diagnostic_Import_BFC6760CFE11"),
                    FcpXmlLocalizedText.Import("Diagnostic_Import_05357CDAC2E0"),
                    FcpXmlLocalizedText.Import("Diagnostic_Import_BA60FA95D045"),
                    FcpXmlLocalizedText.Import("Diagnostic_Import_612BED58BC20"),
                    blocking: true
                ));
                return;
            }

            string version = root.GetAttribute("version");
            // A root without a version attribute is reported but does not block import.
            if (string.IsNullOrEmpty(version))
            {
                issues.Add(new ImportCompatibilityIssue(
                    ImportIssueType.UnsupportedVersion,
                    FcpXmlLocalizedText.Import("Diagnostic_Import_B36155F45E4B"),
                    FcpXmlLocalizedText.Import("Diagnostic_Import_05357CDAC2E0"),
                    FcpXmlLocalizedText.Import("Diagnostic_Import_7F74F4129109"),
                    FcpXmlLocalizedText.Import("Diagnostic_Import_E6F8D9A7B774")
                ));
                return;
            }

            Version versionNum;
            // A version string that Version.TryParse rejects adds no issue. A parsed value adds a
            // warning only above 1.10, so "1.10" passes and "1.11" warns.
            if (Version.TryParse(version, out versionNum))
            {
                if (versionNum > new Version(1, 10))
                {
                    issues.Add(new ImportCompatibilityIssue(
                        ImportIssueType.UnsupportedVersion,
                        FcpXmlLocalizedText.Import("Diagnostic_Import_6364F3443298", version),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_05357CDAC2E0"),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_EA87C991E082"),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_F7292AABB6FD")
                    ));
                }
            }
        }

        private void AnalyzeProjectSequenceSelection(XmlDocument doc)
        {
            IReadOnlyList<FcpxmlProjectSequenceInfo> projectSequences = FcpXImporter.GetProjectSequenceInventory(doc);
            // Zero or one project sequence needs no choice, so an issue is raised only when there
            // are two or more.
            if (projectSequences.Count <= 1)
            {
                return;
            }

            string details = FcpXImporter.BuildMultiProjectSequenceDiagnostic(projectSequences);
            issues.Add(new ImportCompatibilityIssue(
                ImportIssueType.MultipleProjectSequences,
                FcpXmlLocalizedText.Import("Diagnostic_Import_BA0059F2592C", projectSequences.Count),
                FcpXmlLocalizedText.Import("Diagnostic_Import_C4AC80942711"),
                details,
                FcpXmlLocalizedText.Import("Diagnostic_Import_051CAD733605")
            ));
        }

        private void AnalyzeMediaReferences(XmlDocument doc)
        {
            // "//asset" matches assets at any depth, not only under resources.
            XmlNodeList assets = doc.SelectNodes("//asset");
            if (assets == null || assets.Count == 0)
                return;

            int missingCount = 0;
            List<string> missingFiles = new List<string>();

            foreach (XmlElement asset in assets)
            {
                string assetId = asset.GetAttribute("id");
                // Assets with no usable source are skipped entirely and are not counted as
                // missing.
                string mediaSource = VegasScripts.FcpXImport.ResourceResolver.GetPreferredAssetSource(asset);

                if (!string.IsNullOrEmpty(mediaSource))
                {
                    MediaPathNormalizationResult normalizedPath = MediaPathResolver.NormalizeMediaReference(mediaSource);
                    // Generated media has no file on disk, so it is never reported as missing.
                    if (normalizedPath.IsGeneratedMedia)
                    {
                        continue;
                    }

                    // A path marked as coming from another platform is never checked as given. It
                    // can still be found below if it is not rooted and the file exists next to the
                    // FCPXML.
                    bool exists = !normalizedPath.IsForeignPlatformPath
                        && !string.IsNullOrEmpty(normalizedPath.NormalizedPath)
                        && File.Exists(normalizedPath.NormalizedPath);
                    // A relative path is resolved against the folder containing the FCPXML file,
                    // not against the process working directory.
                    if (!exists && !string.IsNullOrEmpty(normalizedPath.NormalizedPath)
                        && !Path.IsPathRooted(normalizedPath.NormalizedPath))
                    {
                        string baseDir = Path.GetDirectoryName(fcpxmlPath) ?? string.Empty;
                        string fullPath = Path.Combine(baseDir, normalizedPath.NormalizedPath);
                        exists = File.Exists(fullPath);
                    }

                    if (!exists)
                    {
                        missingCount++;
                        // At most 10 names are listed, while missingCount keeps the full total.
                        // For example, 13 missing files give 10 names followed by the "additional
                        // items" text with 3.
                        if (missingFiles.Count < 10)
                        {
                            missingFiles.Add(GetDisplayFileName(normalizedPath.NormalizedPath ?? mediaSource));
                        }
                    }
                }
            }

            if (missingCount > 0)
            {
                string filesList = string.Join(", ", missingFiles);
                if (missingCount > 10)
                    filesList = FcpXmlLocalizedText.Import("ListWithAdditionalItems", filesList, missingCount - 10);

                issues.Add(new ImportCompatibilityIssue(
                    ImportIssueType.MediaNotFound,
                    FcpXmlLocalizedText.Import("Diagnostic_Import_96E5ADE58737", missingCount),
                    FcpXmlLocalizedText.Import("Diagnostic_Import_9BA8D9583700"),
                    FcpXmlLocalizedText.Import("Diagnostic_Import_A5C79D6BFB43", filesList),
                    FcpXmlLocalizedText.Import("Diagnostic_Import_69673F913A06")
                ));
            }
        }

        private static string GetDisplayFileName(string path)
        {
            // Null or empty input gets the localized placeholder text instead of an empty name.
            if (string.IsNullOrEmpty(path))
            {
                return FcpXmlLocalizedText.Import("Diagnostic_Import_388882FA5A03");
            }

            // Forward slashes are converted first so that a path like "media/clip.mov" still
            // reduces to "clip.mov" where the separator is a backslash. If the path ends in a
            // separator, GetFileName returns empty and the whole path is shown instead.
            string normalizedForLocalPath = path.Replace('/', Path.DirectorySeparatorChar);
            string fileName = Path.GetFileName(normalizedForLocalPath);
            return string.IsNullOrEmpty(fileName) ? path : fileName;
        }

        private void AnalyzeEffects(XmlDocument doc)
        {
            XmlNodeList effects = doc.SelectNodes("//effect");
            if (effects == null || effects.Count == 0)
                return;

            int unknownEffects = 0;
            List<string> effectNames = new List<string>();

            foreach (XmlElement effect in effects)
            {
                string uid = effect.GetAttribute("uid");
                string name = effect.GetAttribute("name");

                // An effect is counted only when it is not on the known list, has a non-empty uid,
                // and the mode is not VegasMode. In VegasMode nothing is counted, so no effect
                // issue is produced.
                if (!IsKnownImportableEffect(name, uid))
                {
                    if (!string.IsNullOrEmpty(uid) && mode != FcpXmlCompatibilityMode.VegasMode)
                    {
                        unknownEffects++;
                        // At most five effects are described. The "additional items" text carries
                        // the remainder, so eight unknown effects give five descriptions plus 3.
                        if (effectNames.Count < 5)
                            effectNames.Add(DescribeEffectUsage(doc, effect, name, uid));
                    }
                }
            }

            if (unknownEffects > 0)
            {
                string effectsList = string.Join(", ", effectNames);
                if (unknownEffects > 5)
                    effectsList = FcpXmlLocalizedText.Import("ListWithAdditionalItems", effectsList, unknownEffects - 5);

                issues.Add(new ImportCompatibilityIssue(
                    ImportIssueType.EffectsNotSupported,
                    FcpXmlLocalizedText.Import("Diagnostic_Import_16E4A84180AA", unknownEffects),
                    FcpXmlLocalizedText.Import("Diagnostic_Import_9DCFF98E275F"),
                    FcpXmlLocalizedText.Import("Diagnostic_Import_A71CD4FF4B81",
                        FcpXmlModeSelector.GetLocalizedModeName(mode),
                        effectsList),
                    mode == FcpXmlCompatibilityMode.VegasMode
                        ? FcpXmlLocalizedText.Import("RecommendationInstallPlugins")
                        : FcpXmlLocalizedText.Import("RecommendationUseVegasModeForEffects")
                ));
            }
        }

        private void AnalyzeResolveUnsupportedTimelineFeatures(XmlDocument doc)
        {
            // Each of the three checks below adds at most one issue for its element type, however
            // many matches there are.
            AddUnsupportedTimelineFeatureIssue(doc, "//caption",
                FcpXmlLocalizedText.Import("IssueResolveCaptionsTitle"),
                FcpXmlLocalizedText.Import("IssueResolveCaptionsDescription"),
                FcpXmlLocalizedText.Import("IssueResolveCaptionsRecommendation"));

            AddUnsupportedTimelineFeatureIssue(doc, "//adjust-transform",
                FcpXmlLocalizedText.Import("IssueResolveTransformTitle"),
                FcpXmlLocalizedText.Import("IssueResolveTransformDescription"),
                FcpXmlLocalizedText.Import("IssueResolveTransformRecommendation"));

            AddUnsupportedTimelineFeatureIssue(doc, "//adjust-crop",
                FcpXmlLocalizedText.Import("IssueResolveCropTitle"),
                FcpXmlLocalizedText.Import("IssueResolveCropDescription"),
                FcpXmlLocalizedText.Import("IssueResolveCropRecommendation"));
        }

        private void AddUnsupportedTimelineFeatureIssue(XmlDocument doc, string xpath, string itemName, string description, string recommendation)
        {
            XmlNodeList nodes = doc.SelectNodes(xpath);
            if (nodes == null || nodes.Count == 0)
            {
                return;
            }

            // Only the first match supplies a location. The count in the title still covers all
            // matches.
            XmlElement firstElement = nodes[0] as XmlElement;
            string location = DescribeFirstTimelineFeatureLocation(firstElement);
            issues.Add(new ImportCompatibilityIssue(
                ImportIssueType.PropertyMayNotRoundtrip,
                FcpXmlLocalizedText.Import("Diagnostic_Import_10866A9DF5F8", nodes.Count, itemName),
                location,
                description,
                recommendation
            ));
        }

        private static string DescribeFirstTimelineFeatureLocation(XmlElement element)
        {
            // The feature's own element or its nearest timeline ancestor supplies the name.
            // Without one, a general location text is used.
            XmlElement timelineElement = FindTimelineElement(element);
            if (timelineElement == null)
            {
                return FcpXmlLocalizedText.Import("Diagnostic_Import_9DCFF98E275F");
            }

            // The label falls back from name to ref to the element's tag name, so it is never
            // empty when a timeline element is found.
            string name = timelineElement.GetAttribute("name");
            if (string.IsNullOrEmpty(name))
            {
                name = timelineElement.GetAttribute("ref");
            }
            if (string.IsNullOrEmpty(name))
            {
                name = timelineElement.Name;
            }

            string offset = timelineElement.GetAttribute("offset");
            return string.IsNullOrEmpty(offset)
                ? FcpXmlLocalizedText.Import("TimelineClipLocation", name)
                : FcpXmlLocalizedText.Import("TimelineClipLocationAt", name, offset);
        }

        private static string DescribeEffectUsage(XmlDocument doc, XmlElement effect, string name, string uid)
        {
            // The label prefers the effect's name, then its uid, then a localized "unknown" text.
            string effectLabel = !string.IsNullOrEmpty(name)
                ? name
                : (!string.IsNullOrEmpty(uid) ? uid : FcpXmlLocalizedText.Import("UnknownEffect"));

            string effectId = effect != null ? effect.GetAttribute("id") : null;
            // Without an id, nothing can point at the effect, so only the label is returned.
            if (doc == null || string.IsNullOrEmpty(effectId))
            {
                return effectLabel;
            }

            // Every element with a ref attribute is scanned in document order. The first one that
            // points at this effect and sits inside a timeline element gives the location.
            XmlNodeList effectRefs = doc.SelectNodes("//*[@ref]");
            if (effectRefs == null || effectRefs.Count == 0)
            {
                return FcpXmlLocalizedText.Import("Diagnostic_Import_D807E74F7645", effectLabel, effectId);
            }

            foreach (XmlNode node in effectRefs)
            {
                XmlElement refElement = node as XmlElement;
                if (refElement == null || refElement.GetAttribute("ref") != effectId)
                {
                    continue;
                }

                XmlElement timelineElement = FindTimelineElement(node);
                if (timelineElement != null)
                {
                    string timelineName = timelineElement.GetAttribute("name");
                    if (string.IsNullOrEmpty(timelineName))
                    {
                        timelineName = timelineElement.GetAttribute("ref");
                    }
                    if (string.IsNullOrEmpty(timelineName))
                    {
                        timelineName = timelineElement.Name;
                    }

                    string offset = timelineElement.GetAttribute("offset");
                    string location = string.IsNullOrEmpty(offset)
                        ? FcpXmlLocalizedText.Import("TimelineClipLocation", timelineName)
                        : FcpXmlLocalizedText.Import("TimelineClipLocationAt", timelineName, offset);
                    return FcpXmlLocalizedText.Import("Diagnostic_Import_9C00C3D90CAA", effectLabel, location);
                }
            }

            // References that exist but are not inside any timeline element end with the same
            // label-and-id text as having no references at all.
            return FcpXmlLocalizedText.Import("Diagnostic_Import_D807E74F7645", effectLabel, effectId);
        }

        /// <summary>
        /// Walks from the node itself up through its parents and returns the nearest timeline
        /// element, so a timeline element passed in returns itself. A null node returns null.
        /// </summary>
        private static XmlElement FindTimelineElement(XmlNode node)
        {
            XmlNode current = node;
            while (current != null)
            {
                XmlElement element = current as XmlElement;
                if (element != null && IsTimelineElement(element.Name))
                {
                    return element;
                }

                current = current.ParentNode;
            }

            return null;
        }

        /// <summary>
        /// Matches only these seven exact, case-sensitive tag names.
        /// </summary>
        private static bool IsTimelineElement(string name)
        {
            return name == "clip" ||
                   name == "asset-clip" ||
                   name == "video" ||
                   name == "audio" ||
                   name == "ref-clip" ||
                   name == "sync-clip" ||
                   name == "mc-clip";
        }

        /// <summary>
        /// Only two effects count as importable: a name matched without regard to case, or this one
        /// uid.
        /// </summary>
        private static bool IsKnownImportableEffect(string name, string uid)
        {
            if (string.Equals(name, "Cross Dissolve", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(uid, "FxPlug:4731E73A-8DAC-4113-9A30-AE85B1761265", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        private void AnalyzeNesting(XmlDocument doc)
        {
            // Only media elements that have a direct child named sequence count as nested. Other
            // media elements are ignored.
            XmlNodeList resources = doc.SelectNodes("//media");
            if (resources == null || resources.Count == 0)
                return;

            int nestedCount = 0;
            Dictionary<string, XmlElement> mediaById = new Dictionary<string, XmlElement>();
            foreach (XmlElement resource in resources)
            {
                XmlElement sequenceNode = resource["sequence"];
                if (sequenceNode != null)
                {
                    nestedCount++;
                    // Keyed by id, so two nested media with the same id count twice in nestedCount
                    // but keep only the last element here.
                    mediaById[resource.GetAttribute("id")] = resource;
                }
            }

            int maxDepth = 0;
            // The depth cache is shared across all roots, so each media element's depth is worked
            // out once.
            Dictionary<string, int> depths = new Dictionary<string, int>();
            foreach (XmlElement media in mediaById.Values)
            {
                maxDepth = Math.Max(maxDepth, GetNestingDepth(media, mediaById, depths, new HashSet<string>()));
            }

            if (nestedCount > 0)
            {
                // The context is built only to read its MaxNestingDepth limit for the current mode
                // and diagnostics.
                ImportContext tempContext = new ImportContext(mode, diagnostics);
                // Any nesting adds exactly one issue. Depth beyond the limit is reported as
                // NestingTooDeep, and anything up to the limit is reported as a performance
                // concern.
                if (maxDepth > tempContext.MaxNestingDepth)
                {
                    issues.Add(new ImportCompatibilityIssue(
                        ImportIssueType.NestingTooDeep,
                        FcpXmlLocalizedText.Import("Diagnostic_Import_8F9A95E1BD66", nestedCount),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_E73CDA6C49FB"),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_DDB794CDC6A9", maxDepth, tempContext.MaxNestingDepth),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_DBEFBC5288E5")
                    ));
                }
                else
                {
                    issues.Add(new ImportCompatibilityIssue(
                        ImportIssueType.PerformanceConcern,
                        FcpXmlLocalizedText.Import("Diagnostic_Import_8F9A95E1BD66", nestedCount),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_E73CDA6C49FB"),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_B15DE49264C2"),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_733B29360F45")
                    ));
                }
            }
        }

        /// <summary>
        /// Depth is one plus the deepest nested media reached through ref-clips anywhere in this
        /// media's sequence. If A's sequence has a ref-clip to B and B has none, B is 1 and A is 2.
        /// </summary>
        private static int GetNestingDepth(XmlElement media, Dictionary<string, XmlElement> mediaById,
            Dictionary<string, int> depths, HashSet<string> visiting)
        {
            string id = media.GetAttribute("id");
            int cached;
            if (depths.TryGetValue(id, out cached))
                return cached;
            // An id already on the current path means a reference cycle, so that branch counts as
            // 0 and the recursion stops instead of looping.
            if (!visiting.Add(id))
                return 0;

            int deepest = 0;
            XmlNodeList refClips = media.SelectNodes("sequence//ref-clip");
            if (refClips != null)
            {
                foreach (XmlElement refClip in refClips)
                {
                    XmlElement child;
                    // Ref-clips that point at anything other than nested media in the map add no
                    // depth.
                    if (mediaById.TryGetValue(refClip.GetAttribute("ref"), out child))
                        deepest = Math.Max(deepest, GetNestingDepth(child, mediaById, depths, visiting));
                }
            }

            // The id is removed so that a later, separate path through this media is not mistaken
            // for a cycle.
            visiting.Remove(id);
            depths[id] = deepest + 1;
            return deepest + 1;
        }

        private void AnalyzeProjectProperties(XmlDocument doc)
        {
            // Only the first format element in the document is checked.
            XmlElement format = doc.SelectSingleNode("//format") as XmlElement;
            if (format == null)
                return;

            string width = format.GetAttribute("width");
            string height = format.GetAttribute("height");

            int w, h;
            if (int.TryParse(width, out w) && int.TryParse(height, out h))
            {
                // Either dimension over 7680 by 4320 is enough to warn. For example, 8192 by 4320
                // warns because of its width.
                if (w > 7680 || h > 4320)
                {
                    issues.Add(new ImportCompatibilityIssue(
                        ImportIssueType.PerformanceConcern,
                        FcpXmlLocalizedText.Import("Diagnostic_Import_3339F918A7D9", w, h),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_7189E58BE0DB"),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_551022239F68"),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_C7FBF6FCBF11")
                    ));
                }

                // The aspect must be more than 0.1 away from all of 16:9, 4:3 and 1:1 to be
                // reported. 1920 by 1080 gives 1.778 and passes, while 2048 by 858 gives about
                // 2.39 and is reported. A zero height with a positive width gives infinity, which
                // is reported, while 0 by 0 gives NaN, which is not.
                double aspect = (double)w / h;
                if (Math.Abs(aspect - 16.0 / 9.0) > 0.1 &&
                    Math.Abs(aspect - 4.0 / 3.0) > 0.1 &&
                    Math.Abs(aspect - 1.0) > 0.1)
                {
                    issues.Add(new ImportCompatibilityIssue(
                        ImportIssueType.PropertyMayNotRoundtrip,
                        FcpXmlLocalizedText.Import("Diagnostic_Import_6F1C0348C54C", aspect),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_7189E58BE0DB"),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_A694A11E81AA"),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_456F87768884")
                    ));
                }
            }
        }
    }

    /// <summary>
    /// Represents a single import compatibility issue.
    /// </summary>
    public class ImportCompatibilityIssue
    {
        public ImportIssueType Type { get; set; }
        public string ItemName { get; set; }
        public string ItemLocation { get; set; }
        public string Description { get; set; }
        public string Recommendation { get; set; }
        public bool BlocksImport { get; set; }

        public ImportCompatibilityIssue(ImportIssueType type, string itemName, string location,
            string description, string recommendation, bool blocking = false)
        {
            Type = type;
            ItemName = itemName;
            ItemLocation = location;
            Description = description;
            Recommendation = recommendation;
            BlocksImport = blocking;
        }
    }

    /// <summary>
    /// Comprehensive import compatibility report.
    /// </summary>
    public class ImportCompatibilityReport
    {
        /// <summary>
        /// A read-only wrapper around a private copy of the analyzer's list, so later analyses
        /// cannot change this report.
        /// </summary>
        public IReadOnlyList<ImportCompatibilityIssue> Issues { get; private set; }
        public FcpXmlCompatibilityMode Mode { get; private set; }
        public string FilePath { get; private set; }
        public DateTime AnalysisTime { get; private set; }

        /// <summary>
        /// Every count below is recomputed from Issues each time it is read.
        /// </summary>
        public int TotalIssues => Issues.Count;
        public int BlockingIssues => Issues.Count(i => i.BlocksImport);
        public int MediaIssues => Issues.Count(i => i.Type == ImportIssueType.MediaNotFound ||
                                                     i.Type == ImportIssueType.MediaOffline);
        public int EffectIssues => Issues.Count(i => i.Type == ImportIssueType.EffectsNotSupported);
        public int NestingIssues => Issues.Count(i => i.Type == ImportIssueType.NestingTooDeep);
        public bool CanImport => BlockingIssues == 0;
        /// <summary>
        /// True for any issue, blocking or not.
        /// </summary>
        public bool HasWarnings => TotalIssues > 0;

        public ImportCompatibilityReport(List<ImportCompatibilityIssue> issues,
            FcpXmlCompatibilityMode mode, string filePath)
        {
            Issues = new List<ImportCompatibilityIssue>(issues).AsReadOnly();
            Mode = mode;
            FilePath = filePath;
            // Local clock time at the moment the report was built.
            AnalysisTime = DateTime.Now;
        }

        public string GenerateSummary()
        {
            // With no issues, only a one-line message naming the mode is returned.
            if (TotalIssues == 0)
                return FcpXmlLocalizedText.Import("Diagnostic_Import_0D30A43A2818", FcpXmlModeSelector.GetLocalizedModeName(Mode));

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_B16526E25D42", Path.GetFileName(FilePath)));
            sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_35701D0C7D7E", FcpXmlModeSelector.GetLocalizedModeName(Mode)));
            sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_84FC80613184", TotalIssues));

            if (MediaIssues > 0)
                sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_66123C793454", MediaIssues));

            if (EffectIssues > 0)
                sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_EC35DC19913D", EffectIssues));

            if (NestingIssues > 0)
                sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_172B934CD461", NestingIssues));

            // This is the remainder after the three named categories, so each issue is counted
            // once. For example, 6 total with 2 media, 1 effect and 0 nesting gives 3 others.
            int otherIssues = TotalIssues - MediaIssues - EffectIssues - NestingIssues;
            if (otherIssues > 0)
                sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_5756041613EB", otherIssues));

            // The last line either states how many issues block import or confirms that import can
            // go ahead.
            if (BlockingIssues > 0)
                sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_F1A2E920292D", BlockingIssues));
            else
                sb.AppendLine(FcpXmlLocalizedText.Import("Diagnostic_Import_7EB6F6D05F21"));

            return sb.ToString();
        }

        public IEnumerable<ImportCompatibilityIssue> GetIssuesByType(ImportIssueType type)
        {
            // Filters lazily over the read-only list, so the result reflects Issues when it is
            // enumerated.
            return Issues.Where(i => i.Type == type);
        }
    }
}
