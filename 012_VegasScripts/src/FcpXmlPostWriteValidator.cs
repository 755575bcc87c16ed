/*
 * Checks an FCPXML file or in-memory document after export, reports each problem as an
 * XmlMalformed error on a DiagnosticCollector, and returns true only when nothing was found.
 * ValidateFile reads the raw text for the header checks, parses the file, and then runs the shared
 * private ValidateDocument with success reporting turned off, so it can add the single success
 * message itself once its header checks pass. ValidateDocument runs the structural, version,
 * reference and DTD-shape checks, plus extra checks for the Resolve17, Resolve18 and Resolve19
 * profiles, and collects their messages into one list. It then reports them together under a
 * common prefix. A null collector is accepted: messages are dropped, but the return value still
 * gives the outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using VegasScripts.FcpX;

namespace VegasScripts
{
    public static class FcpXmlPostWriteValidator
    {
        /// <summary>
        /// Checks with no target version and the Generic profile, so the version only has to be a
        /// registered one and the Resolve-specific checks are skipped.
        /// </summary>
        public static bool ValidateFile(string outputPath, DiagnosticCollector diagnostics)
        {
            return ValidateFile(outputPath, diagnostics, null);
        }

        public static bool ValidateFile(string outputPath, DiagnosticCollector diagnostics, string expectedVersion)
        {
            return ValidateFile(outputPath, diagnostics, expectedVersion, FcpXmlPostWriteValidationProfile.Generic);
        }

        /// <summary>
        /// A missing file, a duplicate DOCTYPE, a parse failure and any read error all add an error
        /// and return false. A duplicate DOCTYPE returns before parsing, so no structural errors
        /// are reported alongside it.
        /// </summary>
        public static bool ValidateFile(string outputPath, DiagnosticCollector diagnostics, string expectedVersion,
            FcpXmlPostWriteValidationProfile validationProfile)
        {
            if (string.IsNullOrEmpty(outputPath) || !File.Exists(outputPath))
            {
                AddValidationError(diagnostics, "FCPXML output file was not written: " + (outputPath ?? "(null)"));
                return false;
            }

            try
            {
                string content = File.ReadAllText(outputPath);
                // Leading whitespace before the declaration is allowed; the match is ordinal and
                // case-sensitive.
                bool hasXmlDeclaration = content.TrimStart().StartsWith("<?xml", StringComparison.Ordinal);
                // Counted on the raw text because the parse below skips the DOCTYPE. Matches are
                // non-overlapping and exact, so a lowercase '<!doctype fcpxml' is not counted.
                int headerCount = CountOccurrences(content, "<!DOCTYPE fcpxml");
                bool hasFcpxmlDoctype = headerCount > 0;
                if (headerCount > 1)
                {
                    AddValidationError(diagnostics,
                        "Post-write FCPXML validation failed: FCPXML output contains multiple <!DOCTYPE fcpxml> declarations");
                    return false;
                }

                XmlDocument document = new XmlDocument();
                XmlReaderSettings settings = new XmlReaderSettings();
                // With DtdProcessing.Ignore the reader skips the DOCTYPE instead of throwing on
                // it. The loaded document therefore has no DocumentType, which is why the header
                // is checked from the text above.
                settings.DtdProcessing = DtdProcessing.Ignore;
                using (XmlReader reader = XmlReader.Create(outputPath, settings))
                {
                    document.Load(reader);
                }

                // requireDocumentHeader is false because the parsed document has no DOCTYPE node.
                // reportSuccess is false so that success is announced only after the header checks
                // below also pass.
                bool valid = ValidateDocument(document, diagnostics, expectedVersion, false, validationProfile, false);
                List<string> headerErrors = new List<string>();
                if (!hasXmlDeclaration)
                    headerErrors.Add("FCPXML output is missing XML declaration");
                if (!hasFcpxmlDoctype)
                    headerErrors.Add("FCPXML output is missing <!DOCTYPE fcpxml>");

                foreach (string message in headerErrors)
                {
                    AddValidationError(diagnostics, "Post-write FCPXML validation failed: " + message);
                }

                // Structural and header errors have both been reported by this point; either kind
                // makes the result false.
                bool passed = valid && headerErrors.Count == 0;
                if (passed)
                {
                    if (diagnostics != null)
                        diagnostics.AddInfo(
                            FcpXmlLocalizedText.Export("Diagnostic_Export_PostWriteValidationPassed"),
                            null, null, DiagnosticCode.Success);
                }

                return passed;
            }
            catch (Exception ex)
            {
                // Catches read and parse failures, such as malformed XML or an unreadable file, as
                // well as anything thrown by the checks; the exception message is appended to the
                // error.
                AddValidationError(diagnostics, "FCPXML output could not be reloaded after writing: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Checks a document with no target version, no header requirement and the Generic profile,
        /// and reports success itself when clean.
        /// </summary>
        public static bool ValidateDocument(XmlDocument document, DiagnosticCollector diagnostics)
        {
            return ValidateDocument(document, diagnostics, null, false);
        }

        public static bool ValidateDocument(XmlDocument document, DiagnosticCollector diagnostics,
            string expectedVersion, bool requireDocumentHeader)
        {
            return ValidateDocument(document, diagnostics, expectedVersion, requireDocumentHeader,
                FcpXmlPostWriteValidationProfile.Generic);
        }

        /// <summary>
        /// This public path always reports success on a clean result, unlike the private call that
        /// ValidateFile makes.
        /// </summary>
        public static bool ValidateDocument(XmlDocument document, DiagnosticCollector diagnostics,
            string expectedVersion, bool requireDocumentHeader, FcpXmlPostWriteValidationProfile validationProfile)
        {
            return ValidateDocument(document, diagnostics, expectedVersion, requireDocumentHeader,
                validationProfile, true);
        }

        /// <summary>
        /// Every check appends a plain message to one list and nothing is reported until all have
        /// run, so all problems are listed in one pass. The return value is whether the list stayed
        /// empty.
        /// </summary>
        private static bool ValidateDocument(XmlDocument document, DiagnosticCollector diagnostics,
            string expectedVersion, bool requireDocumentHeader, FcpXmlPostWriteValidationProfile validationProfile,
            bool reportSuccess)
        {
            List<string> errors = new List<string>();
            if (document == null)
            {
                errors.Add("document is null");
            }
            else
            {
                if (requireDocumentHeader)
                    ValidateDocumentHeader(document, errors);

                XmlElement root = document.DocumentElement;
                // Name is the qualified name, so a prefixed root such as 'x:fcpxml' fails. When
                // the root is wrong, every further check is skipped.
                if (root == null || root.Name != "fcpxml")
                {
                    errors.Add("root element must be <fcpxml>");
                }
                else
                {
                    string version = root.GetAttribute("version");
                    if (string.IsNullOrEmpty(version))
                    {
                        errors.Add("<fcpxml> is missing version");
                    }
                    else
                    {
                        ValidateFcpxmlVersion(root, version, expectedVersion, errors);
                    }

                    if (root.SelectSingleNode("resources") == null)
                    {
                        errors.Add("<resources> section is missing");
                    }

                    // Only the first sequence on the library/event/project path is examined here.
                    XmlElement sequence = root.SelectSingleNode("library/event/project/sequence") as XmlElement;
                    if (sequence == null)
                    {
                        errors.Add("<sequence> is missing");
                    }
                    else
                    {
                        if (sequence.SelectSingleNode("spine") == null)
                            errors.Add("<sequence> is missing <spine>");

                        // An empty format attribute is reported here; ValidateResourceReferences
                        // then checks only non-empty references against resource ids.
                        string formatRef = sequence.GetAttribute("format");
                        if (string.IsNullOrEmpty(formatRef))
                            errors.Add("<sequence> is missing format reference");
                    }

                    // These checks run even when <sequence> is missing: the reference check and
                    // the nested frame-rate check return early when they find no project sequence.
                    ValidateResourceReferences(root, errors);
                    ValidateDtdSensitiveStructure(root, errors);
                    // Resolve constraints apply only to the three Resolve profiles; Generic, or
                    // any other profile value, skips them.
                    if (IsResolveValidationProfile(validationProfile))
                        ValidateResolveImportConstraints(root, errors, validationProfile);
                }
            }

            foreach (string error in errors)
            {
                AddValidationError(diagnostics, "Post-write FCPXML validation failed: " + error);
            }

            // Success is added only when requested, so ValidateFile can hold it back until its own
            // header checks also pass.
            if (errors.Count == 0 && reportSuccess)
            {
                if (diagnostics != null)
                    diagnostics.AddInfo(
                        FcpXmlLocalizedText.Export("Diagnostic_Export_PostWriteValidationPassed"),
                        null, null, DiagnosticCode.Success);
            }
            return errors.Count == 0;
        }

        /// <summary>
        /// Maps a Resolve target to its validation profile. Resolve17 and Resolve19 map directly,
        /// and every other value, including Resolve18, falls to Resolve18.
        /// </summary>
        public static FcpXmlPostWriteValidationProfile ResolveProfileFor(
            ResolveTargetVersion targetVersion)
        {
            switch (targetVersion)
            {
                case ResolveTargetVersion.Resolve17:
                    return FcpXmlPostWriteValidationProfile.Resolve17;
                case ResolveTargetVersion.Resolve19:
                    return FcpXmlPostWriteValidationProfile.Resolve19;
                default:
                    return FcpXmlPostWriteValidationProfile.Resolve18;
            }
        }

        private static bool IsResolveValidationProfile(FcpXmlPostWriteValidationProfile validationProfile)
        {
            return validationProfile == FcpXmlPostWriteValidationProfile.Resolve17 ||
                   validationProfile == FcpXmlPostWriteValidationProfile.Resolve18 ||
                   validationProfile == FcpXmlPostWriteValidationProfile.Resolve19;
        }

        /// <summary>
        /// Runs the three Resolve checks in a fixed order. Each prefixes its messages with the
        /// profile name, and none stops the others.
        /// </summary>
        private static void ValidateResolveImportConstraints(XmlElement root, List<string> errors,
            FcpXmlPostWriteValidationProfile validationProfile)
        {
            ValidateResolveGapDurations(root, errors, validationProfile);
            ValidateResolveAssetClipSourceEnable(root, errors, validationProfile);
            ValidateResolveNestedSequenceFrameRates(root, errors, validationProfile);
        }

        private static void ValidateResolveGapDurations(XmlElement root, List<string> errors,
            FcpXmlPostWriteValidationProfile validationProfile)
        {
            // Searches every descendant of the root, so gaps inside nested sequences under
            // resources are included. An empty duration attribute counts as missing.
            foreach (XmlElement gap in root.SelectNodes(".//gap"))
            {
                if (string.IsNullOrEmpty(gap.GetAttribute("duration")))
                    errors.Add(GetResolveProfileName(validationProfile) +
                        " <gap> is missing duration");
            }
        }

        private static void ValidateResolveAssetClipSourceEnable(XmlElement root, List<string> errors,
            FcpXmlPostWriteValidationProfile validationProfile)
        {
            foreach (XmlElement clip in root.SelectNodes(".//asset-clip"))
            {
                // Either spelling satisfies the check, and only presence matters: an attribute
                // with an empty value still passes.
                if (!clip.HasAttribute("srcEnable") && !clip.HasAttribute("src-enable"))
                {
                    // The clip name is quoted only when present, e.g. "Resolve18 <asset-clip>
                    // 'Intro' is missing explicit srcEnable".
                    string name = clip.GetAttribute("name");
                    errors.Add(GetResolveProfileName(validationProfile) +
                        " <asset-clip>" + (string.IsNullOrEmpty(name) ? string.Empty : " '" + name + "'") +
                        " is missing explicit srcEnable");
                }
            }
        }

        private static void ValidateResolveNestedSequenceFrameRates(XmlElement root, List<string> errors,
            FcpXmlPostWriteValidationProfile validationProfile)
        {
            // Maps each format id to its frameDuration text. Formats missing either value are left
            // out, and a repeated id keeps the last value read.
            Dictionary<string, string> frameDurationsByFormatId =
                new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (XmlElement format in root.SelectNodes("resources/format[@id]"))
            {
                string id = format.GetAttribute("id");
                string frameDuration = format.GetAttribute("frameDuration");
                if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(frameDuration))
                    frameDurationsByFormatId[id] = frameDuration;
            }

            XmlElement projectSequence = root.SelectSingleNode("library/event/project/sequence") as XmlElement;
            string projectFrameDuration = GetSequenceFrameDuration(projectSequence, frameDurationsByFormatId);
            // When the project sequence or its format's frameDuration cannot be resolved, there is
            // nothing to compare against, so the check ends silently.
            if (string.IsNullOrEmpty(projectFrameDuration))
                return;

            foreach (XmlElement nestedSequence in root.SelectNodes("resources/media/sequence[@format]"))
            {
                // Nested sequences whose frame duration cannot be resolved are skipped rather than
                // reported.
                string nestedFrameDuration = GetSequenceFrameDuration(nestedSequence, frameDurationsByFormatId);
                if (string.IsNullOrEmpty(nestedFrameDuration))
                    continue;
                // Comparison is ordinal on the attribute text, so '1001/30000s' matches only the
                // identical string, not an equal fraction written another way.
                if (string.Equals(projectFrameDuration, nestedFrameDuration, StringComparison.Ordinal))
                    continue;

                // The name comes from the enclosing <media> element, since the selection path
                // places the sequence directly under resources/media.
                XmlElement media = nestedSequence.ParentNode as XmlElement;
                string name = media != null ? media.GetAttribute("name") : string.Empty;
                errors.Add(GetResolveProfileName(validationProfile) +
                    " nested sequence" + (string.IsNullOrEmpty(name) ? string.Empty : " '" + name + "'") +
                    " frameDuration '" + nestedFrameDuration +
                    "' differs from project frameDuration '" + projectFrameDuration + "'");
            }
        }

        /// <summary>
        /// Builds the message prefix for Resolve checks. Any value other than Resolve17 or
        /// Resolve19 is labelled Resolve18, matching ResolveProfileFor.
        /// </summary>
        private static string GetResolveProfileName(FcpXmlPostWriteValidationProfile validationProfile)
        {
            switch (validationProfile)
            {
                case FcpXmlPostWriteValidationProfile.Resolve17:
                    return "Resolve17";
                case FcpXmlPostWriteValidationProfile.Resolve19:
                    return "Resolve19";
                default:
                    return "Resolve18";
            }
        }

        /// <summary>
        /// Returns null when the sequence is null, has no format attribute, or names a format
        /// absent from the map; callers treat null as a reason to skip.
        /// </summary>
        private static string GetSequenceFrameDuration(XmlElement sequence,
            IDictionary<string, string> frameDurationsByFormatId)
        {
            if (sequence == null)
                return null;
            string formatId = sequence.GetAttribute("format");
            if (string.IsNullOrEmpty(formatId))
                return null;
            string frameDuration;
            return frameDurationsByFormatId.TryGetValue(formatId, out frameDuration) ?
                frameDuration : null;
        }

        /// <summary>
        /// Only the document's top-level nodes are searched for the declaration, and the DOCTYPE
        /// must be named exactly 'fcpxml'. Runs only when a caller asks for header checks on an
        /// in-memory document.
        /// </summary>
        private static void ValidateDocumentHeader(XmlDocument document, List<string> errors)
        {
            bool hasXmlDeclaration = false;
            foreach (XmlNode node in document.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.XmlDeclaration)
                {
                    hasXmlDeclaration = true;
                    break;
                }
            }

            if (!hasXmlDeclaration)
                errors.Add("FCPXML output is missing XML declaration");
            if (document.DocumentType == null || document.DocumentType.Name != "fcpxml")
                errors.Add("FCPXML output is missing <!DOCTYPE fcpxml>");
        }

        /// <summary>
        /// An unregistered version ends the check early, so no target-match or feature-gate errors
        /// are added for it.
        /// </summary>
        private static void ValidateFcpxmlVersion(XmlElement root, string version, string expectedVersion, List<string> errors)
        {
            if (!IsKnownFcpxmlVersion(version))
            {
                errors.Add("unsupported FCPXML version '" + version + "'");
                return;
            }

            // The target match is an exact ordinal string compare, so '1.10' and '1.1' differ. An
            // empty or null target skips this test.
            if (!string.IsNullOrEmpty(expectedVersion) && string.Equals(version, expectedVersion, StringComparison.Ordinal) == false)
            {
                errors.Add("FCPXML version '" + version + "' does not match target version '" + expectedVersion + "'");
            }

            // Each gate searches the whole tree and adds at most one message per feature, however
            // many elements use it.
            if (!VersionSupportsAudioRoleSource(version) && root.SelectSingleNode(".//audio-role-source") != null)
                errors.Add("<audio-role-source> requires FCPXML 1.9 or newer");
            if (!VersionSupportsAdjustBlendModes(version) && root.SelectSingleNode(".//adjust-blend[@mode]") != null)
                errors.Add("<adjust-blend mode='...'> requires FCPXML 1.9 or newer");
            if (!VersionSupportsConformRate(version) && root.SelectSingleNode(".//conform-rate") != null)
                errors.Add("<conform-rate> requires FCPXML 1.9 or newer");
            if (!VersionSupportsNote(version) && root.SelectSingleNode(".//note") != null)
                errors.Add("<note> requires FCPXML 1.8 or newer");
            if (!VersionSupportsChapterMarker(version) && root.SelectSingleNode(".//chapter-marker") != null)
                errors.Add("<chapter-marker> requires FCPXML 1.8 or newer");
            if (!VersionSupportsBundleElement(version) && root.SelectSingleNode(".//bundle") != null)
                errors.Add("<bundle> requires FCPXML 1.10 or newer");
        }

        /// <summary>
        /// Checks for exact string membership in the registered list with no numeric parsing, so
        /// '1.9' and '1.90' are different values.
        /// </summary>
        private static bool IsKnownFcpxmlVersion(string version)
        {
            if (version == null) return false;
            foreach (string known in FcpxmlVersionProfile.RegisteredVersions())
            {
                if (known == version) return true;
            }
            return false;
        }

        private static bool VersionSupportsAudioRoleSource(string version)
        {
            return FcpxmlVersionProfile.IsAtLeast(version, "1.9");
        }

        private static bool VersionSupportsAdjustBlendModes(string version)
        {
            return FcpxmlVersionProfile.IsAtLeast(version, "1.9");
        }

        private static bool VersionSupportsConformRate(string version)
        {
            return FcpxmlVersionProfile.IsAtLeast(version, "1.9");
        }

        private static bool VersionSupportsNote(string version) { return FcpxmlVersionProfile.IsAtLeast(version, "1.8"); }
        private static bool VersionSupportsChapterMarker(string version) { return FcpxmlVersionProfile.IsAtLeast(version, "1.8"); }
        private static bool VersionSupportsBundleElement(string version) { return FcpxmlVersionProfile.IsAtLeast(version, "1.10"); }

        /// <summary>
        /// Collects ids from direct children of &lt;resources&gt; only. It then checks the project
        /// sequence's format and every ref attribute at any depth beneath that sequence; refs
        /// elsewhere, such as inside nested sequences under resources, are not checked.
        /// </summary>
        private static void ValidateResourceReferences(XmlElement root, List<string> errors)
        {
            // Duplicate ids collapse in the set, so repeated ids are not reported here.
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (XmlElement element in root.SelectNodes("resources/*[@id]"))
            {
                ids.Add(element.GetAttribute("id"));
            }

            XmlElement sequence = root.SelectSingleNode("library/event/project/sequence") as XmlElement;
            if (sequence == null)
                return;

            string formatRef = sequence.GetAttribute("format");
            if (!string.IsNullOrEmpty(formatRef) && !ids.Contains(formatRef))
                errors.Add("sequence format reference '" + formatRef + "' has no matching resource");

            // Empty ref values are skipped, and each unresolved occurrence adds its own message,
            // so one missing id used three times yields three errors.
            foreach (XmlAttribute refAttr in sequence.SelectNodes(".//@ref"))
            {
                string refId = refAttr.Value;
                if (!string.IsNullOrEmpty(refId) && !ids.Contains(refId))
                    errors.Add("timeline ref '" + refId + "' has no matching resource");
            }
        }

        /// <summary>
        /// Flags shapes that parse as XML but break the FCPXML DTD. It adds one message for each
        /// asset carrying src directly, and one for each video or audio element anywhere that has a
        /// direct &lt;metadata&gt; child.
        /// </summary>
        private static void ValidateDtdSensitiveStructure(XmlElement root, List<string> errors)
        {
            foreach (XmlElement asset in root.SelectNodes("resources/asset[@src]"))
            {
                errors.Add("<asset> must store its source URL in <media-rep src='...'>, not asset@src");
            }

            foreach (XmlElement metadataTarget in root.SelectNodes(".//video[metadata] | .//audio[metadata]"))
            {
                errors.Add("<" + metadataTarget.Name + "> cannot contain <metadata> in the FCPXML DTD; use a metadata-capable clip element");
            }
        }

        /// <summary>
        /// All validator errors share the 'post-write validation' source and the XmlMalformed code;
        /// with a null collector the message is discarded.
        /// </summary>
        private static void AddValidationError(DiagnosticCollector diagnostics, string message)
        {
            if (diagnostics != null)
                diagnostics.AddError(message, "post-write validation", null, DiagnosticCode.XmlMalformed);
        }

        /// <summary>
        /// Counts non-overlapping ordinal matches by resuming after each hit, e.g. 'aaaa' with 'aa'
        /// gives 2, not 3. Empty text or an empty value gives 0, which also stops the loop from
        /// repeating at the same index without advancing.
        /// </summary>
        private static int CountOccurrences(string text, string value)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(value))
                return 0;

            int count = 0;
            int index = 0;
            while ((index = text.IndexOf(value, index, StringComparison.Ordinal)) >= 0)
            {
                count++;
                index += value.Length;
            }
            return count;
        }
    }
}
