/*
 * Finds the sequence to import in an FCPXML document and turns its timeline into an
 * FcpxmlTimelineAnalysis of clips, gaps, transitions, markers, counts and two text signatures.
 * FcpxmlDocumentParser checks the root, picks a version profile and locates the sequence either
 * directly under the root or through library, event and project. FcpxmlTimelineInspector.Analyze
 * then resolves resources, runs SpineNormalizer on the spine, counts elements by XPath across the
 * whole document and walks the spine into records. Parser and resolver messages share one
 * ImportDiagnosticsReport, while normalization messages go to a separate collector. The XPath
 * counts and the spine walk run after normalization, so they read the spine as normalization
 * leaves it.
 */
using System;
using System.Globalization;
using System.Text;
using System.Xml;
using VegasScripts.FcpX;
using VegasScripts.Import.FcpX;

namespace VegasScripts.FcpXImport
{
    /// <summary>
    /// Validates the document shape and finds the sequence element; it records problems in the
    /// shared report rather than throwing.
    /// </summary>
    public sealed class FcpxmlDocumentParser
    {
        private readonly ImportDiagnosticsReport _diag;
        /// <summary>
        /// Set only inside ParseAndValidate, and stays null if the root check fails.
        /// </summary>
        private FcpxmlVersionProfile _version;

        public FcpxmlDocumentParser(ImportDiagnosticsReport diag)
        {
            _diag = diag ?? throw new ArgumentNullException("diag");
        }

        /// <summary>
        /// Null until ParseAndValidate has passed the root check.
        /// </summary>
        public FcpxmlVersionProfile DetectedVersion { get { return _version; } }

        /// <summary>
        /// Returns the sequence to import, or null after logging an Error; callers must check for
        /// null before using the result.
        /// </summary>
        public XmlElement ParseAndValidate(XmlDocument doc)
        {
            XmlElement root = doc.DocumentElement;
            // The name comparison is exact, so a prefixed root element such as "x:fcpxml" is
            // rejected.
            if (root == null || root.Name != "fcpxml")
            {
                _diag.Error("Document", "Root element is not <fcpxml>.");
                return null;
            }

            string versionStr = root.GetAttribute("version");
            if (string.IsNullOrEmpty(versionStr))
            {
                _diag.Warning("Version", "No version attribute on <fcpxml>; assuming 1.9.");
                versionStr = "1.9";
            }
            // An ArgumentException from Get for an unrecognised version string is turned into a
            // warning, and the 1.9 profile is used instead.
            try
            {
                _version = FcpxmlVersionProfile.Get(versionStr);
                _diag.Info("Version", "Detected FCPXML version: " + _version.Version);
            }
            catch (ArgumentException)
            {
                _diag.Warning("Version", "Unknown FCPXML version '" + versionStr + "'; using 1.9 profile as fallback.");
                _version = FcpxmlVersionProfile.Get("1.9");
            }

            // The flat layout is tried first, so a document that has both a root-level sequence
            // and a library imports the root-level one.
            XmlElement flatSequence = FindFlatFileSequence(root);
            if (flatSequence != null)
            {
                _diag.Info("Structure", "Detected flat FCPXML sequence structure; importing first <sequence> element.");
                return flatSequence;
            }

            // The indexer returns only the first child element with that name, so only the first
            // library, event, project and sequence are ever considered.
            XmlElement library = root["library"];
            if (library == null) { _diag.Error("Structure", "No <library> element found."); return null; }

            XmlElement eventEl = library["event"];
            if (eventEl == null) { _diag.Error("Structure", "No <event> element found in <library>."); return null; }

            XmlElement project = eventEl["project"];
            if (project == null) { _diag.Error("Structure", "No <project> element found in <event>."); return null; }

            XmlElement sequence = project["sequence"];
            if (sequence == null) { _diag.Error("Structure", "No <sequence> element found in <project>."); return null; }

            return sequence;
        }

        /// <summary>
        /// Returns a sequence that is a direct child of the root, otherwise the sequence of a
        /// direct child project, otherwise null.
        /// </summary>
        private static XmlElement FindFlatFileSequence(XmlElement root)
        {
            if (root == null) return null;

            XmlElement directSequence = root["sequence"];
            if (directSequence != null) return directSequence;

            XmlElement directProject = root["project"];
            if (directProject != null && directProject["sequence"] != null)
                return directProject["sequence"];

            return null;
        }

        /// <summary>
        /// Looks only for a resources element directly under the root, and returns null when there
        /// is none or the document has no root.
        /// </summary>
        public XmlElement GetResources(XmlDocument doc)
        {
            XmlElement root = doc.DocumentElement;
            return root?["resources"];
        }
    }

    /// <summary>
    /// Read-only analysis of an FCPXML timeline, used to inspect a file and to compare timelines
    /// through the signature strings.
    /// </summary>
    public sealed class FcpxmlTimelineInspector
    {
        /// <summary>
        /// Always returns an analysis, because a structural failure yields one built from the
        /// diagnostics alone; only a null document throws.
        /// </summary>
        public FcpxmlTimelineAnalysis Analyze(XmlDocument document)
        {
            if (document == null) throw new ArgumentNullException("document");

            // Each call gets its own report, so diagnostics never carry over between analyses.
            var diag = new ImportDiagnosticsReport();
            var parser = new FcpxmlDocumentParser(diag);
            XmlElement sequence = parser.ParseAndValidate(document);
            if (sequence == null)
                return FcpxmlTimelineAnalysis.FromDiagnostics(diag);

            var resolver = new ResourceResolver(diag);
            // The resources element may be null here when the document has none.
            resolver.ResolveResources(parser.GetResources(document));
            DiagnosticCollector normalizationDiagnostics = new DiagnosticCollector(null);
            XmlElement spine = sequence["spine"];
            int normalizedElementCount = new SpineNormalizer(normalizationDiagnostics).NormalizeSpine(spine);

            // The counts run XPath over the whole document rather than the chosen sequence, so
            // SequenceCount and TitleCount include elements nested anywhere. Timing attributes are
            // kept as raw strings next to their millisecond values, and a missing attribute
            // becomes 0 ms.
            var analysis = new FcpxmlTimelineAnalysis
            {
                Version = parser.DetectedVersion?.Version,
                SequenceDuration = sequence.GetAttribute("duration"),
                SequenceDurationMilliseconds = ParseDurationMilliseconds(sequence.GetAttribute("duration")),
                TimecodeStart = sequence.GetAttribute("tcStart"),
                TimecodeStartMilliseconds = ParseDurationMilliseconds(sequence.GetAttribute("tcStart")),
                TimecodeFormat = sequence.GetAttribute("tcFormat"),
                FormatRef = sequence.GetAttribute("format"),
                SequenceCount = CountNodes(document, "//sequence"),
                FormatCount = CountNodes(document, "//resources/format"),
                AssetCount = CountNodes(document, "//resources/asset"),
                EffectCount = CountNodes(document, "//resources/effect"),
                MarkerCount = CountNodes(document, "//sequence/marker"),
                ChapterMarkerCount = CountNodes(document, "//sequence/chapter-marker"),
                TitleCount = CountNodes(document, "//title"),
                CaptionCount = CountNodes(document, "//caption"),
                FileBackedAssetMissingMediaRepCount = CountFileBackedAssetsMissingOriginalMediaRep(document),
                GeneratedMediaAssetUriCount = CountGeneratedMediaAssetUris(document),
                GeneratedMediaRepCount = CountGeneratedMediaReps(document),
                VegasPrivateMetadataCount = CountVegasPrivateMetadata(document),
                NormalizedElementCount = normalizedElementCount,
                InvalidZeroDurationClipAnchorCount = CountInvalidZeroDurationClipAnchors(document),
                Diagnostics = diag,
                NormalizationDiagnostics = normalizationDiagnostics
            };

            // The lookup uses the sequence's format attribute; when it does not resolve,
            // FrameDuration, Width and Height keep their defaults.
            ResourceResolver.FormatInfo? format = resolver.GetFormat(analysis.FormatRef);
            if (format.HasValue)
            {
                analysis.FrameDuration = format.Value.FrameDuration;
                analysis.Width = format.Value.Width;
                analysis.Height = format.Value.Height;
            }

            // Clips must be filled before CountTrackLanes and both signatures read them, and
            // markers before the signatures.
            CollectTimeline(spine, resolver, analysis);
            CollectSequenceMarkers(sequence, analysis);
            analysis.TrackLaneCount = CountTrackLanes(analysis.Clips);
            analysis.StabilitySignature = BuildStabilitySignature(analysis);
            analysis.EditIntentSignature = BuildEditIntentSignature(analysis);
            return analysis;
        }

        /// <summary>
        /// LoadXml throws on malformed XML before any diagnostics are gathered.
        /// </summary>
        public FcpxmlTimelineAnalysis Analyze(string xml)
        {
            if (xml == null) throw new ArgumentNullException("xml");

            var document = new XmlDocument();
            document.LoadXml(xml);
            return Analyze(document);
        }

        /// <summary>
        /// SourcePath is set only on this path.
        /// </summary>
        public FcpxmlTimelineAnalysis AnalyzeFile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("FCPXML file path is required.", "filePath");

            var document = new XmlDocument();
            document.Load(filePath);
            FcpxmlTimelineAnalysis analysis = Analyze(document);
            analysis.SourcePath = filePath;
            return analysis;
        }

        /// <summary>
        /// Recursive walk that adds records in document order. A clip-like element is recorded and
        /// then only its laned children are followed. A gap is recorded and all its children are
        /// walked. A transition is recorded without descending. Any other element is not recorded,
        /// but its children are walked.
        /// </summary>
        private static void CollectTimeline(XmlElement spine, ResourceResolver resolver, FcpxmlTimelineAnalysis analysis)
        {
            // A sequence without a spine leaves the clip, gap and transition lists empty.
            if (spine == null) return;

            foreach (XmlNode child in spine.ChildNodes)
            {
                XmlElement element = child as XmlElement;
                if (element == null) continue;

                if (IsClipLike(element.Name))
                {
                    analysis.Clips.Add(CreateClipInfo(element, resolver));
                    CollectConnectedClips(element, resolver, analysis);
                }
                else if (element.Name == "gap")
                {
                    analysis.Gaps.Add(CreateGapInfo(element));
                    // Unlike under a clip, clip-like children of a gap are recorded even when they
                    // have no lane attribute.
                    CollectTimeline(element, resolver, analysis);
                }
                else if (element.Name == "transition")
                {
                    analysis.Transitions.Add(CreateTransitionInfo(element, resolver));
                }
                else
                {
                    CollectTimeline(element, resolver, analysis);
                }
            }
        }

        /// <summary>
        /// Follows only children that carry a non-empty lane attribute, meaning connected items. A
        /// laned element that is not clip-like is not itself recorded; its children go through
        /// CollectTimeline.
        /// </summary>
        private static void CollectConnectedClips(XmlElement parent, ResourceResolver resolver, FcpxmlTimelineAnalysis analysis)
        {
            foreach (XmlNode child in parent.ChildNodes)
            {
                XmlElement element = child as XmlElement;
                if (element == null || string.IsNullOrEmpty(element.GetAttribute("lane"))) continue;

                if (IsClipLike(element.Name))
                {
                    analysis.Clips.Add(CreateClipInfo(element, resolver));
                    CollectConnectedClips(element, resolver, analysis);
                }
                else
                {
                    CollectTimeline(element, resolver, analysis);
                }
            }
        }

        /// <summary>
        /// The media reference is looked up both as an asset and as a compound clip, and
        /// ResourceExists is true if either lookup succeeds. SourcePath, IsOfflineMedia and
        /// IsGeneratedMedia come only from the asset.
        /// </summary>
        private static FcpxmlClipInfo CreateClipInfo(XmlElement element, ResourceResolver resolver)
        {
            string reference = FcpXImporter.GetTimelineMediaReference(element);
            ResourceResolver.AssetInfo? asset = resolver.GetAsset(reference);
            ResourceResolver.CompoundClipInfo? compoundClip = resolver.GetCompoundClip(reference);
            XmlElement timeMap = FindTimeMapElement(element);
            double constantTimeMapRate;
            string timeMapDiagnostic;
            // The playback rate is used only when the time map is constant. Otherwise
            // TimeMapPlaybackRate is 1.0 and the reason is kept in TimeMapDiagnostic.
            bool hasConstantTimeMap = FcpXImporter.TryComputeConstantTimeMapPlaybackRate(
                timeMap,
                out constantTimeMapRate,
                out timeMapDiagnostic);
            // Both flags search descendants at any depth, connected clips included. For example,
            // an asset-clip whose only media child is an audio element gives HasAudio true,
            // HasVideo false and IsAudioOnly true.
            bool hasAudio = HasTimelineChild(element, "audio") || element.Name == "audio";
            bool hasVideo = HasTimelineChild(element, "video") || element.Name == "video";

            return new FcpxmlClipInfo
            {
                ElementName = element.Name,
                Name = GetTimelineClipName(element),
                Note = FcpXCommon.GetClipNoteText(element),
                Ref = reference,
                Lane = element.GetAttribute("lane"),
                Offset = element.GetAttribute("offset"),
                OffsetMilliseconds = ParseDurationMilliseconds(element.GetAttribute("offset")),
                Duration = FcpXImporter.GetEffectiveTimelineDurationExpression(element),
                DurationMilliseconds = ParseDurationMilliseconds(FcpXImporter.GetEffectiveTimelineDurationExpression(element)),
                Start = element.GetAttribute("start"),
                StartMilliseconds = ParseDurationMilliseconds(element.GetAttribute("start")),
                ResourceExists = asset.HasValue || compoundClip.HasValue,
                SourcePath = asset.HasValue ? asset.Value.LocalPath : null,
                IsOfflineMedia = asset.HasValue && asset.Value.IsOffline,
                IsGeneratedMedia = asset.HasValue && asset.Value.IsGeneratedMedia,
                Role = FcpXImporter.GetTimelineRole(element),
                SrcCh = GetTimelineSrcCh(element),
                HasCaption = HasTimelineChild(element, "caption"),
                HasTimeMap = timeMap != null,
                HasConstantTimeMap = hasConstantTimeMap,
                TimeMapPlaybackRate = hasConstantTimeMap ? constantTimeMapRate : 1.0d,
                TimeMapDiagnostic = timeMapDiagnostic,
                HasAudio = hasAudio,
                HasVideo = hasVideo,
                IsAudioOnly = hasAudio && !hasVideo
            };
        }

        /// <summary>
        /// Uses the element's own name. Otherwise it takes the first clip-like direct child with a
        /// non-empty name, so an unnamed ref-clip that wraps a video named "A" gives "A". If
        /// neither exists, it returns an empty string.
        /// </summary>
        private static string GetTimelineClipName(XmlElement element)
        {
            if (element == null) return string.Empty;
            string name = element.GetAttribute("name");
            if (!string.IsNullOrEmpty(name)) return name;

            foreach (XmlNode child in element.ChildNodes)
            {
                XmlElement childElement = child as XmlElement;
                if (childElement == null || !IsClipLike(childElement.Name)) continue;
                name = childElement.GetAttribute("name");
                if (!string.IsNullOrEmpty(name)) return name;
            }

            return string.Empty;
        }

        /// <summary>
        /// Prefers the element's own srcCh, then the first descendant audio element that has one in
        /// document order, then an empty string.
        /// </summary>
        private static string GetTimelineSrcCh(XmlElement element)
        {
            if (element == null) return string.Empty;

            string direct = element.GetAttribute("srcCh");
            if (!string.IsNullOrEmpty(direct)) return direct;

            var audio = element.SelectSingleNode(".//audio[@srcCh]") as XmlElement;
            return audio != null ? audio.GetAttribute("srcCh") : string.Empty;
        }

        /// <summary>
        /// A direct timeMap child wins. Otherwise the first timeMap anywhere in the subtree is
        /// used, which may belong to a nested clip.
        /// </summary>
        private static XmlElement FindTimeMapElement(XmlElement element)
        {
            if (element == null) return null;

            XmlElement direct = element["timeMap"];
            if (direct != null) return direct;

            return element.SelectSingleNode(".//timeMap") as XmlElement;
        }

        /// <summary>
        /// Matches descendants at any depth, not just direct children. childName is inserted into
        /// the XPath unchanged.
        /// </summary>
        private static bool HasTimelineChild(XmlElement element, string childName)
        {
            return element != null && element.SelectSingleNode(".//" + childName) != null;
        }

        private static FcpxmlGapInfo CreateGapInfo(XmlElement element)
        {
            return new FcpxmlGapInfo
            {
                Name = element.GetAttribute("name"),
                Offset = element.GetAttribute("offset"),
                OffsetMilliseconds = ParseDurationMilliseconds(element.GetAttribute("offset")),
                Duration = element.GetAttribute("duration"),
                DurationMilliseconds = ParseDurationMilliseconds(element.GetAttribute("duration"))
            };
        }

        /// <summary>
        /// The filter flags check direct children only. The effect name is filled only when the ref
        /// resolves to an effect resource.
        /// </summary>
        private static FcpxmlTransitionInfo CreateTransitionInfo(XmlElement element, ResourceResolver resolver)
        {
            string reference = element.GetAttribute("ref");
            ResourceResolver.EffectInfo? effect = resolver.GetEffect(reference);

            return new FcpxmlTransitionInfo
            {
                Name = SpineNormalizer.GetTransitionDisplayName(element),
                Ref = reference,
                Offset = element.GetAttribute("offset"),
                OffsetMilliseconds = ParseDurationMilliseconds(element.GetAttribute("offset")),
                Duration = element.GetAttribute("duration"),
                DurationMilliseconds = ParseDurationMilliseconds(element.GetAttribute("duration")),
                HasFilterVideo = element["filter-video"] != null,
                HasFilterAudio = element["filter-audio"] != null,
                ReferencedEffectExists = effect.HasValue,
                ReferencedEffectName = effect.HasValue ? effect.Value.Name : null
            };
        }

        /// <summary>
        /// Reads only markers that are direct children of the chosen sequence. All markers are
        /// added before all chapter markers, so the list is not in document order when the two
        /// kinds are interleaved.
        /// </summary>
        private static void CollectSequenceMarkers(XmlElement sequence, FcpxmlTimelineAnalysis analysis)
        {
            if (sequence == null || analysis == null) return;

            CollectMarkerElements(sequence.SelectNodes("./marker"), analysis);
            CollectMarkerElements(sequence.SelectNodes("./chapter-marker"), analysis);
        }

        private static void CollectMarkerElements(XmlNodeList nodes, FcpxmlTimelineAnalysis analysis)
        {
            if (nodes == null) return;

            foreach (XmlNode node in nodes)
            {
                if (node as XmlElement == null) continue;
                XmlElement marker = (XmlElement)node;

                analysis.Markers.Add(new FcpxmlMarkerInfo
                {
                    ElementName = marker.Name,
                    Start = marker.GetAttribute("start"),
                    StartMilliseconds = ParseDurationMilliseconds(marker.GetAttribute("start")),
                    Duration = marker.GetAttribute("duration"),
                    DurationMilliseconds = ParseDurationMilliseconds(marker.GetAttribute("duration")),
                    Value = marker.GetAttribute("value")
                });
            }
        }

        /// <summary>
        /// Counts distinct lane strings, with a missing lane counted as "0". For example, lanes "",
        /// "1", "-1", "1" give the set {"0","1","-1"}, which is 3. The comparison is ordinal, so
        /// "01" and "1" count as two lanes.
        /// </summary>
        private static int CountTrackLanes(System.Collections.Generic.IList<FcpxmlClipInfo> clips)
        {
            var lanes = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            if (clips == null) return 0;
            foreach (FcpxmlClipInfo clip in clips)
                lanes.Add(string.IsNullOrEmpty(clip.Lane) ? "0" : clip.Lane);
            return lanes.Count;
        }

        /// <summary>
        /// Only these five names count as clips. Anything else, such as title, is treated as a
        /// container whose children are walked.
        /// </summary>
        private static bool IsClipLike(string elementName)
        {
            return elementName == "clip" ||
                   elementName == "video" ||
                   elementName == "audio" ||
                   elementName == "asset-clip" ||
                   elementName == "ref-clip";
        }

        /// <summary>
        /// An empty or missing value gives 0 without calling the shared parser.
        /// </summary>
        private static double ParseDurationMilliseconds(string duration)
        {
            if (string.IsNullOrEmpty(duration)) return 0.0;
            return FcpXImporter.ParseFcpDurationMilliseconds(duration);
        }

        /// <summary>
        /// Built from raw attribute strings, counts and per-clip flags, so any textual difference
        /// changes it, even when the times are equal but written differently. The time map rate is
        /// written as rate × 1000, so 0.5 gives "500", and a clip without a constant map gives
        /// "1000".
        /// </summary>
        private static string BuildStabilitySignature(FcpxmlTimelineAnalysis analysis)
        {
            var builder = new StringBuilder();
            builder.Append("v=").Append(analysis.Version)
                .Append("|seq=").Append(analysis.SequenceCount.ToString(CultureInfo.InvariantCulture))
                .Append("|formats=").Append(analysis.FormatCount.ToString(CultureInfo.InvariantCulture))
                .Append("|assets=").Append(analysis.AssetCount.ToString(CultureInfo.InvariantCulture))
                .Append("|effects=").Append(analysis.EffectCount.ToString(CultureInfo.InvariantCulture))
                .Append("|dur=").Append(analysis.SequenceDuration)
                .Append("|tc=").Append(analysis.TimecodeStart)
                .Append("|fmt=").Append(analysis.TimecodeFormat)
                .Append("|clips=").Append(analysis.Clips.Count.ToString(CultureInfo.InvariantCulture))
                .Append("|lanes=").Append(analysis.TrackLaneCount.ToString(CultureInfo.InvariantCulture))
                .Append("|markers=").Append(analysis.MarkerCount.ToString(CultureInfo.InvariantCulture))
                .Append("|chapters=").Append(analysis.ChapterMarkerCount.ToString(CultureInfo.InvariantCulture))
                .Append("|titles=").Append(analysis.TitleCount.ToString(CultureInfo.InvariantCulture))
                .Append("|captions=").Append(analysis.CaptionCount.ToString(CultureInfo.InvariantCulture))
                .Append("|missingMediaRep=").Append(analysis.FileBackedAssetMissingMediaRepCount.ToString(CultureInfo.InvariantCulture))
                .Append("|generatedAssetUris=").Append(analysis.GeneratedMediaAssetUriCount.ToString(CultureInfo.InvariantCulture))
                .Append("|generatedMediaReps=").Append(analysis.GeneratedMediaRepCount.ToString(CultureInfo.InvariantCulture))
                .Append("|vegasMetadata=").Append(analysis.VegasPrivateMetadataCount.ToString(CultureInfo.InvariantCulture));

            foreach (FcpxmlClipInfo clip in analysis.Clips)
                builder.Append("|c:").Append(clip.ElementName).Append(',')
                    .Append(clip.Name).Append(',')
                    .Append(clip.Note).Append(',')
                    .Append(clip.Ref).Append(',')
                    .Append(clip.Lane).Append(',')
                    .Append(clip.Offset).Append(',')
                    .Append(clip.Duration).Append(',')
                    .Append(clip.Start).Append(',')
                    .Append(clip.SourcePath).Append(',')
                    .Append(clip.Role).Append(',')
                    .Append(clip.SrcCh).Append(',')
                    .Append(clip.HasTimeMap ? "tm" : "-").Append(',')
                    .Append(FormatMilliseconds(clip.TimeMapPlaybackRate * 1000.0)).Append(',')
                    .Append(clip.IsAudioOnly ? "audio-only" : "-").Append(',')
                    .Append(clip.IsOfflineMedia ? "offline" : "-").Append(',')
                    .Append(clip.HasCaption ? "caption" : "-");

            // Transitions and gaps are prefixed with their counts, but markers are listed without
            // a count field.
            builder.Append("|transitions=").Append(analysis.Transitions.Count.ToString(CultureInfo.InvariantCulture));
            foreach (FcpxmlTransitionInfo transition in analysis.Transitions)
                builder.Append("|t:").Append(transition.Name).Append(',')
                    .Append(transition.Ref).Append(',')
                    .Append(transition.Offset).Append(',')
                    .Append(transition.Duration).Append(',')
                    .Append(transition.HasFilterVideo ? "v" : "-")
                    .Append(transition.HasFilterAudio ? "a" : "-");

            builder.Append("|gaps=").Append(analysis.Gaps.Count.ToString(CultureInfo.InvariantCulture));
            foreach (FcpxmlGapInfo gap in analysis.Gaps)
                builder.Append("|g:").Append(gap.Name).Append(',')
                    .Append(gap.Offset).Append(',')
                    .Append(gap.Duration);

            foreach (FcpxmlMarkerInfo marker in analysis.Markers)
                builder.Append("|m:").Append(marker.ElementName).Append(',')
                    .Append(marker.Start).Append(',')
                    .Append(marker.Duration).Append(',')
                    .Append(marker.Value);

            return builder.ToString();
        }

        /// <summary>
        /// Compares timelines by effect rather than by text. Times are written as parsed
        /// milliseconds, so strings that parse to the same value match. Version, format and effect
        /// counts, element names, refs, lanes, notes, gaps and marker kinds are left out.
        /// </summary>
        private static string BuildEditIntentSignature(FcpxmlTimelineAnalysis analysis)
        {
            var builder = new StringBuilder();
            builder.Append("dur=").Append(analysis.SequenceDuration)
                .Append("|clips=").Append(analysis.Clips.Count.ToString(CultureInfo.InvariantCulture))
                .Append("|tracks=").Append(analysis.TrackLaneCount.ToString(CultureInfo.InvariantCulture))
                .Append("|assets=").Append(analysis.AssetCount.ToString(CultureInfo.InvariantCulture))
                .Append("|transitions=").Append(analysis.Transitions.Count.ToString(CultureInfo.InvariantCulture))
                .Append("|markers=").Append(analysis.MarkerCount.ToString(CultureInfo.InvariantCulture))
                .Append("|captions=").Append(analysis.CaptionCount.ToString(CultureInfo.InvariantCulture))
                .Append("|missingMediaRep=").Append(analysis.FileBackedAssetMissingMediaRepCount.ToString(CultureInfo.InvariantCulture))
                .Append("|generatedAssetUris=").Append(analysis.GeneratedMediaAssetUriCount.ToString(CultureInfo.InvariantCulture))
                .Append("|generatedMediaReps=").Append(analysis.GeneratedMediaRepCount.ToString(CultureInfo.InvariantCulture))
                .Append("|vegasMetadata=").Append(analysis.VegasPrivateMetadataCount.ToString(CultureInfo.InvariantCulture));

            foreach (FcpxmlClipInfo clip in analysis.Clips)
                builder.Append("|clip:").Append(clip.Name).Append(',')
                    .Append(FormatMilliseconds(clip.OffsetMilliseconds)).Append(',')
                    .Append(FormatMilliseconds(clip.DurationMilliseconds)).Append(',')
                    .Append(clip.SourcePath).Append(',')
                    .Append(clip.Role).Append(',')
                    .Append(clip.SrcCh).Append(',')
                    .Append(clip.HasTimeMap ? FormatMilliseconds(clip.TimeMapPlaybackRate * 1000.0) : "1000").Append(',')
                    .Append(clip.IsOfflineMedia ? "offline" : "-").Append(',')
                    .Append(clip.HasCaption ? "caption" : "-");

            foreach (FcpxmlTransitionInfo transition in analysis.Transitions)
                builder.Append("|transition:").Append(transition.Name).Append(',')
                    .Append(FormatMilliseconds(transition.OffsetMilliseconds)).Append(',')
                    .Append(FormatMilliseconds(transition.DurationMilliseconds));

            foreach (FcpxmlMarkerInfo marker in analysis.Markers)
                builder.Append("|marker:").Append(FormatMilliseconds(marker.StartMilliseconds)).Append(',')
                    .Append(FormatMilliseconds(marker.DurationMilliseconds)).Append(',')
                    .Append(marker.Value);

            return builder.ToString();
        }

        /// <summary>
        /// Gives at most three decimals with no trailing zeros in the invariant culture: 2000 gives
        /// "2000", 1234.5 gives "1234.5" and 0.12345 gives "0.123".
        /// </summary>
        private static string FormatMilliseconds(double milliseconds)
        {
            return milliseconds.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static int CountInvalidZeroDurationClipAnchors(XmlDocument document)
        {
            // Matches only clips whose duration is exactly the text "0s", with no ref attribute
            // and no child elements; "0/1s" does not match.
            XmlNodeList nodes = document.SelectNodes("//clip[@duration='0s' and not(@ref) and not(*)]");
            return nodes != null ? nodes.Count : 0;
        }

        /// <summary>
        /// An asset counts as file-backed if its src starts with "file:" in any letter case, or if
        /// a direct media-rep src starts with lowercase "file:". It is counted when no direct
        /// media-rep has kind original-media with a "file:" src. For example, an asset whose only
        /// file media-rep has kind proxy-media is counted.
        /// </summary>
        private static int CountFileBackedAssetsMissingOriginalMediaRep(XmlDocument document)
        {
            XmlNodeList assets = document.SelectNodes("//resources/asset");
            if (assets == null) return 0;

            int count = 0;
            foreach (XmlNode node in assets)
            {
                XmlElement asset = node as XmlElement;
                if (asset == null) continue;

                bool fileBacked = StartsWithFileUri(asset.GetAttribute("src")) ||
                                  asset.SelectSingleNode("media-rep[starts-with(@src,'file:')]") != null;
                if (fileBacked && asset.SelectSingleNode("media-rep[@kind='original-media' and starts-with(@src,'file:')]") == null)
                    count++;
            }

            return count;
        }

        private static int CountGeneratedMediaAssetUris(XmlDocument document)
        {
            return CountNodes(document, "//resources/asset[starts-with(@src,'vegas://generated/')]");
        }

        private static int CountGeneratedMediaReps(XmlDocument document)
        {
            // Counts media-rep elements anywhere in the document, not only those under resources.
            return CountNodes(document, "//media-rep[starts-with(@src,'vegas://generated/')]");
        }

        private static int CountVegasPrivateMetadata(XmlDocument document)
        {
            return CountNodes(document, "//metadata/md[starts-with(@key,'vegas.')]");
        }

        private static bool StartsWithFileUri(string value)
        {
            return !string.IsNullOrEmpty(value) &&
                   value.StartsWith("file:", StringComparison.OrdinalIgnoreCase);
        }

        private static int CountNodes(XmlDocument document, string xpath)
        {
            XmlNodeList nodes = document.SelectNodes(xpath);
            return nodes != null ? nodes.Count : 0;
        }
    }
}
