/*
 * Rewrites an FCPXML spine tree in place so that nested container structures become flat runs of
 * clips inside their parent. NormalizeSpine walks the tree depth-first. On entry, each sync-clip
 * stamps its timeline descendants with a per-call identity. Children are processed before their
 * parent, and only then is the parent checked for nested duplicate audio, container or gap
 * flattening, and transition renaming. Flattening lifts a container's children in front of it,
 * gives them its name, lane, role and offset, copies its markers and filters onto them, and
 * removes the container. Offsets are summed as rational "n/ds" strings where possible and as
 * decimal seconds otherwise, and notes go to an optional diagnostic collector.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using VegasScripts.FcpX;

namespace VegasScripts.Import.FcpX
{
    // ------------------------------------------------------------
    // SPINE NORMALIZER
    // ------------------------------------------------------------
    public sealed class SpineNormalizer
    {
        /// <summary>
        /// May be null: every report uses a null-conditional call, so normalization behaves the
        /// same without a collector.
        /// </summary>
        private readonly DiagnosticCollector _diagnostics;
        /// <summary>
        /// Counter behind the "sync-N" identities. It is reset at the start of each NormalizeSpine
        /// call, so identities are unique only within one call's tree.
        /// </summary>
        private int nextSyncClipIdentity;

        public SpineNormalizer(DiagnosticCollector diagnostics)
        {
            _diagnostics = diagnostics;
        }

        /// <summary>
        /// The reader argument is neither stored nor used, so this overload behaves exactly like
        /// the single-argument constructor.
        /// </summary>
        public SpineNormalizer(DiagnosticCollector diagnostics, SafeXmlReader safeXmlReader) : this(diagnostics)
        {
        }

        /// <summary>
        /// The result counts one per flattened container or gap plus one per removed nested audio
        /// element; transition renames are not counted. A null spine returns 0 without resetting
        /// the identity counter.
        /// </summary>
        public int NormalizeSpine(XmlElement spineElement)
        {
            if (spineElement == null)
            {
                return 0;
            }

            int normalizedCount = 0;
            nextSyncClipIdentity = 0;
            NormalizeElement(spineElement, ref normalizedCount);
            return normalizedCount;
        }

        /// <summary>
        /// Chooses a label in priority order. A video filter name comes first, then an audio filter
        /// name, but only when the transition's own name is "Cross Dissolve" or "Transition".
        /// Otherwise the own name wins, then either filter name, and finally "Cross Dissolve". For
        /// example, name="Cross Dissolve" with a filter-video resolving to "Wipe" gives "Wipe",
        /// while name="Swap" keeps "Swap". Every returned name is trimmed.
        /// </summary>
        public static string GetTransitionDisplayName(XmlElement transitionElement)
        {
            if (transitionElement == null)
            {
                // A null transition gets the same default label as one with no usable name at all.
                return "Cross Dissolve";
            }

            string name = transitionElement.GetAttribute("name");
            string videoName = GetChildFilterName(transitionElement, "filter-video");
            string audioName = GetChildFilterName(transitionElement, "filter-audio");

            if (!string.IsNullOrWhiteSpace(videoName) && IsGenericCrossDissolveName(name))
            {
                return videoName.Trim();
            }

            if (!string.IsNullOrWhiteSpace(audioName) && IsGenericCrossDissolveName(name))
            {
                return audioName.Trim();
            }

            if (!string.IsNullOrWhiteSpace(name))
            {
                return name.Trim();
            }

            if (!string.IsNullOrWhiteSpace(videoName))
            {
                return videoName.Trim();
            }

            if (!string.IsNullOrWhiteSpace(audioName))
            {
                return audioName.Trim();
            }

            return "Cross Dissolve";
        }

        private static string GetChildFilterName(XmlElement transitionElement, string childName)
        {
            // The indexer yields the first direct child element with this name, so only the first
            // filter-video or filter-audio is consulted.
            XmlElement child = transitionElement[childName] as XmlElement;
            if (child == null)
            {
                return null;
            }

            string name = child.GetAttribute("name");
            // A filter named "Transition" is treated as unnamed, so the lookup falls through to
            // the referenced effect's name. The name is returned untrimmed;
            // GetTransitionDisplayName trims it.
            if (!string.IsNullOrWhiteSpace(name) && !string.Equals(name.Trim(), "Transition", StringComparison.OrdinalIgnoreCase))
            {
                return name;
            }

            string effectRef = child.GetAttribute("ref");
            if (string.IsNullOrWhiteSpace(effectRef) || transitionElement.OwnerDocument == null)
            {
                return null;
            }

            XmlElement effect = null;
            // The effect is found by scanning every resources/effect element in the whole owning
            // document for a matching id. The first match wins, and no match yields null.
            foreach (XmlNode candidate in transitionElement.OwnerDocument.SelectNodes("//resources/effect"))
            {
                XmlElement candidateElement = candidate as XmlElement;
                if (candidateElement != null && candidateElement.GetAttribute("id") == effectRef)
                {
                    effect = candidateElement;
                    break;
                }
            }

            if (effect == null)
            {
                return null;
            }

            name = effect.GetAttribute("name");
            return !string.IsNullOrWhiteSpace(name) ? name : null;
        }

        private static bool IsGenericCrossDissolveName(string name)
        {
            return !string.IsNullOrWhiteSpace(name) &&
                   (string.Equals(name.Trim(), "Cross Dissolve", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name.Trim(), "Transition", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Order matters here. Sync-clip stamping happens before descending, while audio cleanup,
        /// flattening and renaming happen after all children are done. A parent therefore sees its
        /// children already flattened.
        /// </summary>
        private void NormalizeElement(XmlElement element, ref int normalizedCount)
        {
            if (element == null) return;

            if (element.Name == "sync-clip")
            {
                // Example: the first sync-clip met in a call gets "sync-0" and the next gets
                // "sync-1". A nested sync-clip is visited after its parent has stamped, so its own
                // stamp overwrites the parent's on its descendants.
                string identity = "sync-" + nextSyncClipIdentity.ToString(CultureInfo.InvariantCulture);
                nextSyncClipIdentity++;
                StampSynchronizedDescendants(element, identity);
            }

            // Children are snapshotted first because recursing into a child can flatten it, which
            // inserts nodes into this element and removes the child; enumerating ChildNodes live
            // would break. Nodes lifted this way were already visited as grandchildren and are not
            // visited again.
            List<XmlElement> children = new List<XmlElement>();
            foreach (XmlNode child in element.ChildNodes)
            {
                XmlElement childElement = child as XmlElement;
                if (childElement != null)
                {
                    children.Add(childElement);
                }
            }

            foreach (XmlElement child in children)
            {
                NormalizeElement(child, ref normalizedCount);
            }

            if (element.Name == "audio")
            {
                RemoveNestedAudioElements(element, ref normalizedCount);
            }

            // Returning here skips the gap and transition checks, which cannot match these element
            // names anyway.
            if (IsFlattenableFcpContainer(element))
            {
                FlattenFcpContainerElement(element);
                normalizedCount++;
                return;
            }

            // Resolve-style gap containers need flattening because the importer can treat
            // timeline-like containers inside gaps incorrectly. Other compound FCPXML
            // structures are converted to flat clips before the normal timeline import sees them.
            if (element.Name == "gap" && HasTimelinePayload(element))
            {
                // Unlike container flattening, a flattened gap is reported as an informational
                // note rather than a warning.
                FlattenContainerGap(element);
                normalizedCount++;
            }

            if (element.Name == "transition")
            {
                NormalizeTransitionName(element);
            }
        }

        /// <summary>
        /// Walks all descendants, not just direct children, and stamps every timeline element
        /// except spine. Non-timeline elements are not stamped but are still descended into. The
        /// stamp is an ordinary attribute, so lifted clips still carry the identity of the
        /// sync-clip they came from.
        /// </summary>
        private static void StampSynchronizedDescendants(XmlElement container, string identity)
        {
            foreach (XmlNode child in container.ChildNodes)
            {
                XmlElement childElement = child as XmlElement;
                if (childElement == null) continue;

                if (IsTimelineElement(childElement.Name) && childElement.Name != "spine")
                {
                    childElement.SetAttribute("vegasImport.syncClipIdentity", identity);
                }

                StampSynchronizedDescendants(childElement, identity);
            }
        }

        /// <summary>
        /// Rewrites and reports only when the trimmed current name differs from the chosen label,
        /// ignoring case. A name that already matches, even with different case or surrounding
        /// spaces, is left as is.
        /// </summary>
        private void NormalizeTransitionName(XmlElement transitionElement)
        {
            if (transitionElement == null) return;

            string existingName = transitionElement.GetAttribute("name");
            string displayName = GetTransitionDisplayName(transitionElement);
            if (!string.IsNullOrWhiteSpace(existingName) && string.Equals(existingName.Trim(), displayName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            transitionElement.SetAttribute("name", displayName);
            _diagnostics?.AddInfo(
                FcpXmlLocalizedText.Import("Diagnostic_Import_SpineTransitionNameNormalized", displayName),
                null,
                null,
                DiagnosticCode.Success);
        }

        /// <summary>
        /// Looks only at direct children, so a gap whose timeline elements sit deeper is not
        /// flattened. This is the same test as HasTimelinePayloadStatic.
        /// </summary>
        private bool HasTimelinePayload(XmlElement gapElement)
        {
            foreach (XmlNode child in gapElement.ChildNodes)
            {
                XmlElement childElement = child as XmlElement;
                if (childElement != null && IsTimelineElement(childElement.Name))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// These names decide payload detection, sync stamping, and which lifted children receive
        /// container attributes and adjustments. Note that spine and transition count as timeline
        /// elements too.
        /// </summary>
        private static bool IsTimelineElement(string elementName)
        {
            return elementName == "clip" ||
                   elementName == "video" ||
                   elementName == "audio" ||
                   elementName == "asset-clip" ||
                   elementName == "ref-clip" ||
                   elementName == "sync-clip" ||
                   elementName == "mc-clip" ||
                   elementName == "audition" ||
                   elementName == "sync-source" ||
                   elementName == "audio-role-source" ||
                   elementName == "video-role-source" ||
                   elementName == "transition" ||
                   elementName == "spine";
        }

        private void FlattenContainerGap(XmlElement gapElement)
        {
            FlattenContainerElement(gapElement);

            _diagnostics?.AddInfo(
                FcpXmlLocalizedText.Import("Diagnostic_Import_ResolveGapContainerFlattened"),
                null,
                null,
                DiagnosticCode.Success);
        }

        /// <summary>
        /// Label example: a sync-clip named "Scene 1" is reported as &lt;sync-clip 'Scene 1'&gt;,
        /// and an unnamed mc-clip as &lt;mc-clip&gt;. The label is built before flattening removes
        /// the element.
        /// </summary>
        private void FlattenFcpContainerElement(XmlElement containerElement)
        {
            string containerName = containerElement.GetAttribute("name");
            string label = string.IsNullOrEmpty(containerName)
                ? containerElement.Name
                : containerElement.Name + " '" + containerName + "'";

            FlattenContainerElement(containerElement);

            _diagnostics?.AddWarning(
                "Flattened FCPXML container <" + label + "> during import normalization.",
                "timeline structure import",
                "Nested sync, multicam, audition, or role-source structure was simplified to preserve importable child clips.",
                DiagnosticCode.SimplificationApplied);
        }

        /// <summary>
        /// Requires at least one direct timeline child, so a container holding only adjustments or
        /// unknown elements stays in place.
        /// </summary>
        private static bool IsFlattenableFcpContainer(XmlElement element)
        {
            if (element == null || !HasTimelinePayloadStatic(element))
            {
                return false;
            }

            switch (element.Name)
            {
                case "sync-clip":
                case "mc-clip":
                case "audition":
                case "sync-source":
                case "audio-role-source":
                case "video-role-source":
                    return true;
                // A clip is flattened only when it has no ref attribute and either lacks a direct
                // video, audio or asset-clip child carrying a ref, or sits directly inside a gap.
                // A ref-less clip inside a gap is flattened even when it has such a child.
                case "clip":
                    // Normal FCPXML wrapper clips normally have a direct child such as video,
                    // audio, or asset-clip. Those are valid containers, not source-less
                    // wrappers around syncSources/spines.
                    return !element.HasAttribute("ref") && (!HasDirectMediaReferenceChild(element) || IsInsideGapContainer(element));
                default:
                    return false;
            }
        }

        private static bool IsInsideGapContainer(XmlElement element)
        {
            XmlElement parent = element == null ? null : element.ParentNode as XmlElement;
            return parent != null && parent.Name == "gap";
        }

        /// <summary>
        /// Only direct children that carry a ref attribute count; a media child without ref does
        /// not make the clip a wrapper.
        /// </summary>
        private static bool HasDirectMediaReferenceChild(XmlElement element)
        {
            foreach (XmlNode child in element.ChildNodes)
            {
                XmlElement childElement = child as XmlElement;
                if (childElement != null &&
                    (childElement.Name == "video" || childElement.Name == "audio" || childElement.Name == "asset-clip") &&
                    childElement.HasAttribute("ref"))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool HasTimelinePayloadStatic(XmlElement containerElement)
        {
            foreach (XmlNode child in containerElement.ChildNodes)
            {
                XmlElement childElement = child as XmlElement;
                if (childElement != null && IsTimelineElement(childElement.Name))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Lifts every child element into the parent immediately before the container, preserving
        /// their order, then deletes the container. Non-element nodes such as text or comments
        /// inside it are dropped along with it. If the container has no parent element, nothing
        /// changes.
        /// </summary>
        private void FlattenContainerElement(XmlElement containerElement)
    {
        XmlNode parentNode = containerElement.ParentNode;
        XmlElement parentElement = parentNode as XmlElement;
        if (parentElement == null) return;

        List<XmlElement> childElements = new List<XmlElement>();
        foreach (XmlNode child in containerElement.ChildNodes)
        {
                XmlElement childElement = child as XmlElement;
                if (childElement != null)
                {
                    childElements.Add(childElement);
                }
            }

            // The container's attributes are read once up front, because the container is emptied
            // while its children are moved.
            string containerLane = containerElement.GetAttribute("lane");
            string containerOffset = containerElement.GetAttribute("offset");
            string containerStart = containerElement.GetAttribute("start");
            string containerRole = GetTimelineRoleAttribute(containerElement);
            string containerName = containerElement.GetAttribute("name");
            // Markers, chapter markers and filter-/adjust- elements are not lifted; copies of them
            // are attached to the lifted timeline children instead. This list is shared across all
            // children, and AppendIntrinsicAudioAdjustments strips markers from it after the first
            // use. As a result, markers are copied only onto the first timeline child that
            // receives them, while filters and adjusts are copied onto each one.
            List<XmlElement> intrinsicAudioAdjustments = childElements.FindAll(e => IsContainerAdjustment(e.Name));

            foreach (XmlElement childElement in childElements)
            {
                if (IsContainerAdjustment(childElement.Name))
                {
                    continue;
                }

                // Detaching before reinserting moves the node. The skipped adjustment originals
                // stay in the container and vanish with it.
                containerElement.RemoveChild(childElement);
                // A spine holding timeline items is dissolved too: its children are lifted, not
                // the spine itself. A spine without timeline items is lifted like any other child.
                if (childElement.Name == "spine" && HasTimelinePayloadStatic(childElement))
                {
                    FlattenNestedSpineChild(
                        parentElement,
                        containerElement,
                        childElement,
                        containerLane,
                        containerOffset,
                        containerStart,
                        containerRole,
                        containerName,
                        intrinsicAudioAdjustments);
                    continue;
                }

                ApplyContainerAttributes(
                    childElement,
                    containerLane,
                    containerOffset,
                    containerStart,
                    containerRole,
                    containerName);
                AppendIntrinsicAudioAdjustments(childElement, intrinsicAudioAdjustments);
                // Inserting before the container keeps each lifted child at the container's
                // position in document order.
                parentElement.InsertBefore(childElement, containerElement);
            }

            parentElement.RemoveChild(containerElement);
        }

        /// <summary>
        /// Lane and role come from the spine if set, otherwise from the container. The offset is
        /// the container offset plus the spine offset, and that sum then serves as the base for
        /// each child's own offset. Example with no start: container 10s, spine 2s, child 1s gives
        /// 12s, then 13s. The spine element itself is discarded, together with any non-element
        /// nodes.
        /// </summary>
        private static void FlattenNestedSpineChild(
            XmlElement parentElement,
            XmlElement insertionPoint,
            XmlElement spineElement,
            string containerLane,
            string containerOffset,
            string containerStart,
            string containerRole,
            string containerName,
            IList<XmlElement> intrinsicAudioAdjustments)
        {
            string lane = string.IsNullOrEmpty(spineElement.GetAttribute("lane")) ? containerLane : spineElement.GetAttribute("lane");
            string offset = CombineOffsets(containerOffset, spineElement.GetAttribute("offset"));
            string role = string.IsNullOrEmpty(GetTimelineRoleAttribute(spineElement)) ? containerRole : GetTimelineRoleAttribute(spineElement);
            List<XmlElement> children = new List<XmlElement>();
            foreach (XmlNode child in spineElement.ChildNodes)
            {
                XmlElement childElement = child as XmlElement;
                if (childElement != null)
                {
                    children.Add(childElement);
                }
            }

            foreach (XmlElement childElement in children)
            {
                spineElement.RemoveChild(childElement);
                ApplyContainerAttributes(childElement, lane, offset, containerStart, role, containerName);
                AppendIntrinsicAudioAdjustments(childElement, intrinsicAudioAdjustments);
                parentElement.InsertBefore(childElement, insertionPoint);
            }
        }

        /// <summary>
        /// Names treated as belonging to a container rather than being items of their own. The
        /// prefixes match any filter- or adjust- element.
        /// </summary>
        private static bool IsContainerAdjustment(string elementName)
        {
            return elementName == "marker" ||
                   elementName == "chapter-marker" ||
                   elementName.StartsWith("filter-", StringComparison.Ordinal) ||
                   elementName.StartsWith("adjust-", StringComparison.Ordinal);
        }

        /// <summary>
        /// Non-timeline elements get nothing and leave the list untouched. For timeline elements,
        /// copies are appended after the element's existing children. Afterwards every entry whose
        /// name ends in "marker" is removed from the shared list. The loop walks backwards so that
        /// each removal does not shift indexes still to be checked.
        /// </summary>
        private static void AppendIntrinsicAudioAdjustments(XmlElement timelineElement, IList<XmlElement> adjustments)
        {
            if (timelineElement == null ||
                adjustments == null ||
                adjustments.Count == 0 ||
                !IsTimelineElement(timelineElement.Name))
            {
                return;
            }

            foreach (XmlElement adjustment in adjustments)
            {
                // ImportNode makes a deep copy within the same document, so the original
                // adjustment node stays under the container.
                XmlNode imported = timelineElement.OwnerDocument.ImportNode(adjustment, true);
                timelineElement.AppendChild(imported);
            }

            for (int i = adjustments.Count - 1; i >= 0; i--)
            {
                if (adjustments[i].Name.EndsWith("marker", StringComparison.Ordinal))
                {
                    adjustments.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Non-timeline children are left untouched. Name and lane are filled only when the child
        /// has no such attribute. Role is filled only when the child has none of role, audioRole or
        /// videoRole, and is always written as "role". The offset, by contrast, is always rewritten
        /// whenever the container has one, moving the child onto the parent's timeline.
        /// </summary>
        private static void ApplyContainerAttributes(
            XmlElement child,
            string containerLane,
            string containerOffset,
            string containerStart,
            string containerRole,
            string containerName)
        {
            if (!IsTimelineElement(child.Name))
            {
                return;
            }

            if (!string.IsNullOrEmpty(containerName) && !child.HasAttribute("name"))
            {
                child.SetAttribute("name", containerName);
            }

            if (!string.IsNullOrEmpty(containerLane) && !child.HasAttribute("lane"))
            {
                child.SetAttribute("lane", containerLane);
            }

            if (!string.IsNullOrEmpty(containerOffset))
            {
                string childOffset = child.GetAttribute("offset");
                child.SetAttribute("offset", CombineContainerTimelineOffset(containerOffset, containerStart, childOffset));
            }

            if (!string.IsNullOrEmpty(containerRole) && string.IsNullOrEmpty(GetTimelineRoleAttribute(child)))
            {
                child.SetAttribute("role", containerRole);
            }
        }

        /// <summary>
        /// Runs after the audio element's own children were normalized. Only direct audio children
        /// are considered. Those that AudioTopology reports as connected timeline items are kept,
        /// and the rest are removed only if they duplicate part of the parent.
        /// </summary>
        private static void RemoveNestedAudioElements(XmlElement audioElement, ref int normalizedCount)
        {
            // Collected first so that removing children does not disturb the ChildNodes
            // enumeration.
            List<XmlElement> directAudioChildren = new List<XmlElement>();
            foreach (XmlNode child in audioElement.ChildNodes)
            {
                XmlElement childElement = child as XmlElement;
                if (childElement != null && childElement.Name == "audio")
                {
                    directAudioChildren.Add(childElement);
                }
            }

            foreach (XmlElement childElement in directAudioChildren)
            {
                if (AudioTopology.IsConnectedTimelineItem(childElement))
                {
                    continue;
                }

                if (!IsContainedDuplicateAudio(audioElement, childElement))
                {
                    continue;
                }

                audioElement.RemoveChild(childElement);
                normalizedCount++;
            }
        }

        /// <summary>
        /// Refs rule a child out only when both are set and differ; a missing ref on either side
        /// does not. The sources must then match. A child with no explicit channel selection counts
        /// as a duplicate. A child with explicit channels counts only if the parent also lists
        /// channels and includes every one of them. Example: parent {1,2} with child {2} is a
        /// duplicate; child {3}, or a parent without explicit channels, is not.
        /// </summary>
        private static bool IsContainedDuplicateAudio(XmlElement parent, XmlElement child)
        {
            string parentRef = parent.GetAttribute("ref");
            string childRef = child.GetAttribute("ref");
            if (!string.IsNullOrEmpty(parentRef) &&
                !string.IsNullOrEmpty(childRef) &&
                !string.Equals(parentRef, childRef, StringComparison.Ordinal))
            {
                return false;
            }

            AudioChannelSelection parentChannels = AudioTopology.FromFcpxml(parent);
            AudioChannelSelection childChannels = AudioTopology.FromFcpxml(child);
            if (parentChannels.SourceId != childChannels.SourceId)
            {
                return false;
            }

            if (!childChannels.HasExplicitChannels)
            {
                return true;
            }

            return parentChannels.HasExplicitChannels &&
                   System.Linq.Enumerable.All(childChannels.SourceChannels, channel => System.Linq.Enumerable.Contains(parentChannels.SourceChannels, channel));
        }

        /// <summary>
        /// An empty side yields the other side unchanged. Two "n/ds" rationals are added exactly.
        /// Equal denominators just add numerators without reducing, e.g. 1001/30000s + 2002/30000s
        /// = 3003/30000s. Otherwise they are cross-multiplied and reduced, e.g. 1/2s + 1/3s = 5/6s.
        /// If either is not a rational, both are read as seconds and summed as decimals, e.g. 10s +
        /// 1/2s = 10.5s. If either fails to parse, the child offset is returned as is.
        /// </summary>
        private static string CombineOffsets(string baseOffset, string childOffset)
        {
            if (string.IsNullOrEmpty(baseOffset)) return childOffset;
            if (string.IsNullOrEmpty(childOffset)) return baseOffset;

            long baseNumerator;
            long baseDenominator;
            long childNumerator;
            long childDenominator;
            double baseSeconds;
            double childSeconds;

            if (TryParseFractionSeconds(baseOffset, out baseNumerator, out baseDenominator) &&
                TryParseFractionSeconds(childOffset, out childNumerator, out childDenominator))
            {
                if (baseDenominator == childDenominator)
                {
                    return (baseNumerator + childNumerator).ToString(CultureInfo.InvariantCulture) + "/" + baseDenominator.ToString(CultureInfo.InvariantCulture) + "s";
                }

                long combinedNumerator = baseNumerator * childDenominator + childNumerator * baseDenominator;
                long combinedDenominator = baseDenominator * childDenominator;
                long divisor = GreatestCommonDivisor(Math.Abs(combinedNumerator), Math.Abs(combinedDenominator));
                return (combinedNumerator / divisor).ToString(CultureInfo.InvariantCulture) + "/" + (combinedDenominator / divisor).ToString(CultureInfo.InvariantCulture) + "s";
            }

            if (TryParseSeconds(baseOffset, out baseSeconds) && TryParseSeconds(childOffset, out childSeconds))
            {
                return (baseSeconds + childSeconds).ToString("G15", CultureInfo.InvariantCulture) + "s";
            }

            return childOffset;
        }

        /// <summary>
        /// Adds the container offset to the child offset. When the container has a parsable start
        /// and the child offset is at or after it, that start is then subtracted. Example: offset
        /// 10s, start 3600s, child 3602s gives 3612s - 3600s = 12s. A child before the start, or
        /// any unparsable value, keeps the plain sum, and an empty child offset yields just the
        /// container offset. Subtracting always produces G15 decimal seconds, so an exact rational
        /// sum becomes a decimal.
        /// </summary>
        private static string CombineContainerTimelineOffset(string containerOffset, string containerStart, string childOffset)
        {
            string timelineOffset = CombineOffsets(containerOffset, childOffset);
            double childSeconds;
            double timelineSeconds;
            double startSeconds;
            if (string.IsNullOrEmpty(containerStart) ||
                !TryParseSeconds(childOffset, out childSeconds) ||
                !TryParseSeconds(timelineOffset, out timelineSeconds) ||
                !TryParseSeconds(containerStart, out startSeconds) ||
                childSeconds < startSeconds)
            {
                return timelineOffset;
            }

            return (timelineSeconds - startSeconds).ToString("G15", CultureInfo.InvariantCulture) + "s";
        }

        /// <summary>
        /// Returns the first non-empty value of role, audioRole and videoRole, in that order, or
        /// null when none is set. Because all three are checked, a child's audioRole or videoRole
        /// blocks it from inheriting the container's role.
        /// </summary>
        private static string GetTimelineRoleAttribute(XmlElement element)
        {
            if (element == null) return null;

            foreach (string attributeName in new[] { "role", "audioRole", "videoRole" })
            {
                string value = element.GetAttribute(attributeName);
                if (!string.IsNullOrEmpty(value)) return value;
            }

            return null;
        }

        /// <summary>
        /// Public entry point to the same offset addition, with identical empty and parse-failure
        /// behaviour.
        /// </summary>
        public static string CombineTimelineOffsets(string baseOffset, string childOffset)
        {
            return CombineOffsets(baseOffset, childOffset);
        }

        /// <summary>
        /// Accepts only "n/ds" with exactly one slash, integer parts (a sign is allowed) and a
        /// non-zero denominator. Values such as "10s" or "1.5/2s" return false, leaving both
        /// outputs 0.
        /// </summary>
        private static bool TryParseFractionSeconds(string value, out long numerator, out long denominator)
        {
            numerator = 0;
            denominator = 0;
            if (string.IsNullOrEmpty(value) || !value.EndsWith("s")) return false;

            string trimmed = value.Substring(0, value.Length - 1);
            string[] parts = trimmed.Split('/');
            if (parts.Length != 2) return false;

            return long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out numerator) &&
                   long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out denominator) &&
                   denominator != 0;
        }

        /// <summary>
        /// The trailing "s" is optional here. A two-part value with a non-zero denominator is
        /// divided, e.g. "3/2s" gives 1.5. Anything else, including a zero denominator, falls back
        /// to parsing the whole text as a plain number, which fails for text containing a slash.
        /// </summary>
        private static bool TryParseSeconds(string value, out double seconds)
        {
            seconds = 0;
            if (string.IsNullOrEmpty(value)) return false;

            string trimmed = value.EndsWith("s") ? value.Substring(0, value.Length - 1) : value;
            string[] parts = trimmed.Split('/');
            double numerator;
            double denominator;

            if (parts.Length == 2 &&
                double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out numerator) &&
                double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out denominator) &&
                denominator != 0)
            {
                seconds = numerator / denominator;
                return true;
            }

            return double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds);
        }

        /// <summary>
        /// Euclid's algorithm on non-negative inputs. It returns 1 rather than 0 when both inputs
        /// are zero, so the caller's division has a non-zero divisor. With a zero numerator the
        /// result is the denominator, so 0/6 reduces to 0/1.
        /// </summary>
        private static long GreatestCommonDivisor(long a, long b)
        {
            while (b != 0)
            {
                long temp = b;
                b = a % b;
                a = temp;
            }

            return a == 0 ? 1 : a;
        }
    }
}
