/*
 * Supports FCPXML import into VEGAS. Static helpers work on the XML tree: they place an element on
 * the timeline by walking up its ancestors' offset, start and lane time maps, sort element names
 * into media-reference and known sets, and search children for a media ref, a role or a duration.
 * ExpandResolveRefClipPayloads changes the document in place, swapping each expandable ref-clip
 * for trimmed clones of its media's spine, so anything that reads the tree afterwards sees the
 * flattened clips. The instance methods apply timeMap speed and srcCh channel choices to events
 * that already exist, reporting through the shared diagnostics collector and looking up media in
 * mediaResourceElementMap.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using CalsaVel.Vegas;
using System.Linq;
using VegasScripts;
using System.Xml.XPath;
using VegasScripts.FcpX;
using VegasScripts.Import.FcpX;

namespace VegasScripts {
   public partial class FcpXImporter : IImporter {
      /// <summary>
      /// Turns the element's own offset into a time relative to boundary, one ancestor at a time.
      /// At each step the value is in the parent's source time, so the parent's start is subtracted
      /// and its offset added. For example, offset 10s inside a parent with start 4s and offset
      /// 100s gives 106s. If the root is reached without meeting boundary, the total so far is
      /// returned.
      /// </summary>
      static long ResolveTimelineStartNanos(XmlElement element, XmlElement boundary) {
         long localStart = ParseFcpTimeNanos(element.GetAttribute("offset"));
         XmlElement current = element;
         while (current != null) {
            XmlElement parent = current.ParentNode as XmlElement;
            if (parent == null)
               break;
            // A spine boundary adds nothing. Any other boundary only has its start removed: offset
            // 10s under a boundary with start 4s gives 6s.
            if (parent == boundary) {
               if (boundary.Name == "spine")
                  return localStart;
               return localStart - ParseFcpTimeNanos(boundary.GetAttribute("start"));
            }
            long sourceOffset = localStart;
            // A missing lane or lane "0" counts as the primary storyline, so only connected
            // elements are run through the parent's time map.
            bool isSecondaryLane = current.HasAttribute("lane") && current.GetAttribute("lane") != "0";
            RetimeMap map;
            long outputOffset;
            string retimeError;
            // The parent's timeMap converts the source position straight into output time,
            // replacing the start subtraction. If the map is missing, cannot be parsed or cannot
            // map the value, the plain start subtraction is used.
            if (isSecondaryLane && parent["timeMap"] != null && RetimeMap.TryParse(parent["timeMap"], out map, out retimeError) && map.TryMapSourceToOutput(sourceOffset, out outputOffset))
               localStart = outputOffset;
            else
               localStart -= ParseFcpTimeNanos(parent.GetAttribute("start"));
            // The parent's offset is added in both branches, moving the value into the
            // grandparent's time space before the next step.
            localStart += ParseFcpTimeNanos(parent.GetAttribute("offset"));
            current = parent;
         }
         return localStart;
      }

      /// <summary>
      /// Scans every asset with an id in the owning document and returns the start of the first
      /// asset whose id matches ref exactly (case-sensitive). It returns 0 when there is no
      /// element, no ref attribute or no matching asset.
      /// </summary>
      static long GetReferencedAssetStartNanos(XmlElement mediaElement) {
         if (mediaElement == null || !mediaElement.HasAttribute("ref"))
            return 0;
         string refId = mediaElement.GetAttribute("ref");
         XmlNodeList resources = mediaElement.OwnerDocument.SelectNodes("//asset[@id]");
         foreach (XmlElement asset in resources) {
            if (string.Equals(asset.GetAttribute("id"), refId, StringComparison.Ordinal))
               return ParseFcpTimeNanos(asset.GetAttribute("start"));
         }
         return 0;
      }

      static long ParseFcpTimeNanos(string value) {
         if (string.IsNullOrEmpty(value)) return 0;
         // Adds the seconds suffix when it is missing, so a bare value such as "3/25" is parsed as
         // "3/25s".
         string normalized = value.EndsWith("s", StringComparison.Ordinal) ? value : value + "s";
         long nanos;
         // A parse failure gives 0, just as an empty value does, so malformed times count as zero
         // instead of raising an error.
         return FcpXCommon.TryParseFcpxmlNanos(normalized, out nanos) ? nanos : 0;
      }

      /// <summary>
      /// The nine element names that can carry a media ref. Other helpers use this set to decide
      /// which children to search and which elements take an offset.
      /// </summary>
      public static bool IsTimelineMediaReferenceElementName(string elementName) {
         switch (elementName) {
            case "asset-clip":
            case "title":
            case "video":
            case "audio":
            case "clip":
            case "ref-clip":
            case "audition":
            case "sync-clip":
            case "mc-clip":
               return true;
            default:
               return false;
         }
      }

      /// <summary>
      /// Adds structural and annotation elements to the media-reference names. Ref-clip expansion
      /// uses this set to pick spine children to copy, and the unsupported-element diagnostic uses
      /// it to stay quiet.
      /// </summary>
      public static bool IsKnownTimelineElementName(string elementName) {
         if (IsTimelineMediaReferenceElementName(elementName))
            return true;
         switch (elementName) {
            case "spine":
            case "gap":
            case "transition":
            case "marker":
            case "rating":
            case "filter":
            case "chapter-marker":
            case "keyword":
            case "timeMap":
            case "filter-video":
            case "filter-audio":
            case "adjust-blend":
            case "adjust-volume":
            case "metadata":
            case "sync-source":
            case "audio-role-source":
            case "video-role-source":
               return true;
            default:
               return false;
         }
      }

      /// <summary>
      /// Returns the element's own non-empty ref if it is a media-reference element. Otherwise it
      /// searches depth-first through the children, in document order, and returns the first ref
      /// found, or null if there is none.
      /// </summary>
      public static string GetTimelineMediaReference(XmlElement timelineElement) {
         if (timelineElement == null)
            return null;

         if (IsTimelineMediaReferenceElementName(timelineElement.Name) && timelineElement.HasAttribute("ref")) {
            string directRef = timelineElement.GetAttribute("ref");
            if (!string.IsNullOrEmpty(directRef))
               return directRef;
         }

         foreach (XmlNode childNode in timelineElement.ChildNodes) {
            XmlElement child = childNode as XmlElement;
            if (child == null)
               continue;

            // Only media-reference elements, spines and sync/role source wrappers are searched, so
            // refs under other children such as markers or filters are never returned.
            if (!IsTimelineMediaReferenceElementName(child.Name)
                  && child.Name != "spine"
                  && child.Name != "sync-source"
                  && child.Name != "audio-role-source"
                  && child.Name != "video-role-source")
               continue;

            string nestedRef = GetTimelineMediaReference(child);
            if (!string.IsNullOrEmpty(nestedRef))
               return nestedRef;
         }

         return null;
      }

      /// <summary>
      /// Checks role, then audioRole, then videoRole on the element itself; the first non-empty
      /// value wins. If none is set, it searches the wrapper and media children depth-first in the
      /// same way as GetTimelineMediaReference.
      /// </summary>
      public static string GetTimelineRole(XmlElement timelineElement) {
         if (timelineElement == null)
            return null;

         string[] roleAttributes = new[] { "role", "audioRole", "videoRole" };
         foreach (string roleAttribute in roleAttributes) {
            if (!timelineElement.HasAttribute(roleAttribute))
               continue;
            string roleValue = timelineElement.GetAttribute(roleAttribute);
            if (!string.IsNullOrEmpty(roleValue))
               return roleValue;
         }

         foreach (XmlNode childNode in timelineElement.ChildNodes) {
            XmlElement child = childNode as XmlElement;
            if (child == null)
               continue;

            // Unlike the media-ref search, this child filter also descends into
            // audio-channel-source.
            if (child.Name != "audio-role-source"
                  && child.Name != "audio-channel-source"
                  && child.Name != "video-role-source"
                  && child.Name != "spine"
                  && child.Name != "sync-source"
                  && !IsTimelineMediaReferenceElementName(child.Name))
               continue;

            string nestedRole = GetTimelineRole(child);
            if (!string.IsNullOrEmpty(nestedRole))
               return nestedRole;
         }

         return null;
      }

      /// <summary>
      /// Media sitting directly in a clip without a ref takes the container clip's duration when
      /// that clip has one. Any other element uses its own duration attribute, or null if it has
      /// none.
      /// </summary>
      public static string GetEffectiveTimelineDurationExpression(XmlElement timelineElement) {
         if (timelineElement == null)
            return null;

         if (IsDirectMediaChildOfContainerClip(timelineElement)) {
            XmlElement parent = timelineElement.ParentNode as XmlElement;
            if (parent != null && parent.HasAttribute("duration"))
               return parent.GetAttribute("duration");
         }

         if (!timelineElement.HasAttribute("duration"))
            return null;

         return timelineElement.GetAttribute("duration");
      }

      /// <summary>
      /// True only for a video, audio or asset-clip element that has a ref and whose direct parent
      /// is a clip without a ref. The pattern variable parentElement is bound inside the condition
      /// itself.
      /// </summary>
      static bool IsDirectMediaChildOfContainerClip(XmlElement timelineElement) {
         if (timelineElement == null
               || !timelineElement.HasAttribute("ref")
               || !(timelineElement.ParentNode is XmlElement parentElement)
               || parentElement.Name != "clip"
               || parentElement.HasAttribute("ref"))
            return false;

         if (timelineElement.Name != "video"
               && timelineElement.Name != "audio"
               && timelineElement.Name != "asset-clip")
            return false;

         return true;
      }

      /// <summary>
      /// Looks only at direct children. Any media-reference element, spine or transition counts as
      /// content; nested content under other children is not seen.
      /// </summary>
      public static bool HasTimelinePayload(XmlElement containerElement) {
         if (containerElement == null)
            return false;

         foreach (XmlNode childNode in containerElement.ChildNodes) {
            XmlElement child = childNode as XmlElement;
            if (child == null)
               continue;
            if (IsTimelineMediaReferenceElementName(child.Name)
                  || child.Name == "spine"
                  || child.Name == "transition")
               return true;
         }

         return false;
      }

      /// <summary>
      /// Returns how many ref-clips were replaced by their media's spine content. It returns 0
      /// without touching the tree when there is no root or no media resources. Ref ids in the
      /// optional set are left as they are.
      /// </summary>
      public static int ExpandResolveRefClipPayloads(XmlElement rootElement, IDictionary<string, XmlElement> mediaResources, DiagnosticCollector diagnostics, ISet<string> mediaResourceIdsMappedToAssets = null) {
         if (rootElement == null || mediaResources == null || mediaResources.Count == 0)
            return 0;

         int expandedCount = 0;
         ExpandResolveRefClipPayloadsRecursive(rootElement, mediaResources, diagnostics, mediaResourceIdsMappedToAssets, ref expandedCount);
         return expandedCount;
      }

      static void ExpandResolveRefClipPayloadsRecursive(XmlElement element, IDictionary<string, XmlElement> mediaResources, DiagnosticCollector diagnostics, ISet<string> mediaResourceIdsMappedToAssets, ref int expandedCount) {
         if (element == null)
            return;

         // The children are copied to a list first, because a successful expansion inserts and
         // removes siblings of element while the loop runs. Clones inserted during this pass are
         // not in the list, so they are not scanned again here.
         List<XmlElement> childElements = new List<XmlElement>();
         foreach (XmlNode childNode in element.ChildNodes) {
            XmlElement childElement = childNode as XmlElement;
            if (childElement != null)
               childElements.Add(childElement);
         }

         foreach (XmlElement childElement in childElements) {
            if (childElement.Name == "ref-clip") {
               string refClipMediaRef = childElement.GetAttribute("ref");
               // A ref-clip whose ref is mapped to assets is skipped completely; its children are
               // not searched either.
               if (mediaResourceIdsMappedToAssets != null && mediaResourceIdsMappedToAssets.Contains(refClipMediaRef)) {
                  continue;
               }
               if (TryExpandResolveRefClipPayload(childElement, mediaResources, diagnostics)) {
                  expandedCount++;
                  continue;
               }
            }
            // A ref-clip that could not be expanded stays in place, and its own children are still
            // searched for nested ref-clips.
            ExpandResolveRefClipPayloadsRecursive(childElement, mediaResources, diagnostics, mediaResourceIdsMappedToAssets, ref expandedCount);
         }
      }

      /// <summary>
      /// Replaces a ref-clip with clones of the known children of its media's sequence/spine,
      /// limited to the window the ref-clip shows. It returns false and leaves the tree unchanged
      /// when the ref is empty or unknown, when the spine is missing or empty, or when no child
      /// qualifies.
      /// </summary>
      static bool TryExpandResolveRefClipPayload(XmlElement refClipElement, IDictionary<string, XmlElement> mediaResources, DiagnosticCollector diagnostics) {
         if (refClipElement == null || refClipElement.ParentNode == null)
            return false;

         string mediaRef = refClipElement.GetAttribute("ref");
         XmlElement mediaResource;
         if (string.IsNullOrEmpty(mediaRef) || !mediaResources.TryGetValue(mediaRef, out mediaResource))
            return false;

         XmlElement mediaSpine = mediaResource.SelectSingleNode("sequence/spine") as XmlElement;
         if (mediaSpine == null || !mediaSpine.HasChildNodes) {
            diagnostics?.AddWarning($"ref-clip ref='{mediaRef}' references a media resource without importable <sequence><spine> payload; preserving ref-clip as placeholder.",
                  "ref-clip import",
                  "Flatten compound clips in Resolve before export if the referenced media sequence should be fully editable.",
                  DiagnosticCode.FeatureNotSupported);
            return false;
         }

         XmlElement parent = refClipElement.ParentNode as XmlElement;
         if (parent == null)
            return false;

         string refClipOffset = refClipElement.GetAttribute("offset");
         string refClipLane = refClipElement.GetAttribute("lane");
         long windowStart = ParseFcpTimeNanos(refClipElement.GetAttribute("start"));
         long windowDuration = ParseFcpTimeNanos(refClipElement.GetAttribute("duration"));
         // A missing or zero duration gives an open-ended window, so every child from windowStart
         // onward is kept.
         long windowEnd = windowDuration > 0 ? windowStart + windowDuration : long.MaxValue;
         int importableChildCount = 0;

         // Insert referenced media payload material into the compound clip slot window.
         foreach (XmlNode mediaChildNode in mediaSpine.ChildNodes) {
            XmlElement mediaChild = mediaChildNode as XmlElement;
            if (mediaChild == null || !IsKnownTimelineElementName(mediaChild.Name))
               continue;

            XmlElement clone = (XmlElement)mediaChild.CloneNode(true);
            // Known elements that carry no offset, such as markers, filters and metadata, are
            // copied without any retiming.
            if (IsTimelineOffsetBearingElement(clone.Name)) {
               long childStart = ParseFcpTimeNanos(clone.GetAttribute("offset"));
               long childDuration = ParseFcpTimeNanos(clone.GetAttribute("duration"));
               long childEnd = childStart + childDuration;
               // Drops children that start at or after the window end, and children that end at or
               // before the window start while also starting before it. A zero-length child
               // exactly at windowStart is kept.
               if (childStart >= windowEnd || (childEnd <= windowStart && childStart < windowStart))
                  continue;
               // Trims the front of a child that starts before the window. With a window of
               // 5s–15s, a child at offset 2s with duration 8s and start 0s is cut by 3s, becoming
               // start 3s and duration 5s, and then sits at relative offset 0.
               if (childDuration > 0 && childStart < windowStart) {
                  long cut = windowStart - childStart;
                  clone.SetAttribute("start", FcpXCommon.GetPreciseDuration(ParseFcpTimeNanos(clone.GetAttribute("start")) + cut));
                  childStart = windowStart;
                  clone.SetAttribute("duration", FcpXCommon.GetPreciseDuration(childEnd - childStart));
               }
               // Trims the tail: a child at offset 12s with duration 6s, in a window ending at
               // 15s, gets duration 3s and relative offset 7s.
               if (childDuration > 0 && childEnd > windowEnd)
                  clone.SetAttribute("duration", FcpXCommon.GetPreciseDuration(windowEnd - childStart));
               string childOffset = FcpXCommon.GetPreciseDuration(childStart - windowStart);
               // The child's offset inside the window is combined with the ref-clip's own offset,
               // which places the clone at the ref-clip's slot in the parent.
               clone.SetAttribute("offset", SpineNormalizer.CombineTimelineOffsets(refClipOffset, childOffset));
               // The ref-clip's lane is copied only onto clones that have no lane of their own.
               if (!string.IsNullOrEmpty(refClipLane) && !clone.HasAttribute("lane"))
                  clone.SetAttribute("lane", refClipLane);
            }

            // Each clone is inserted before the ref-clip, so the clones keep the media spine's
            // order.
            parent.InsertBefore(clone, refClipElement);
            importableChildCount++;
         }

         // A zero count means nothing was inserted, so keeping the ref-clip leaves the document
         // exactly as it was.
         if (importableChildCount == 0) {
            diagnostics?.AddWarning($"ref-clip ref='{mediaRef}' media sequence contains no importable timeline payload; preserving ref-clip as placeholder.",
                  "ref-clip import",
                  "Flatten or render the compound clip in Resolve before export.",
                  DiagnosticCode.FeatureNotSupported);
            return false;
         }

         // The ref-clip is removed only after at least one clone has taken its place.
         parent.RemoveChild(refClipElement);
         diagnostics?.AddWarning($"Expanded ref-clip ref='{mediaRef}' from its <media><sequence> payload for Resolve-compatible import.",
               "ref-clip import",
               "Compound clip container identity is simplified; child clip timing is preserved.",
               DiagnosticCode.SimplificationApplied);
         return true;
      }

      static bool IsTimelineOffsetBearingElement(string elementName) {
         return IsTimelineMediaReferenceElementName(elementName)
               || elementName == "gap"
               || elementName == "spine"
               || elementName == "transition";
      }

      /// <summary>
      /// Warns about a timeline element whose name is not in the known set. The label includes the
      /// element's name attribute when it has a non-empty one. It does nothing when diagnostics is
      /// null.
      /// </summary>
      public static void AddUnsupportedTimelineElementDiagnostic(DiagnosticCollector diagnostics, XmlElement timelineElement) {
         if (diagnostics == null || timelineElement == null || IsKnownTimelineElementName(timelineElement.Name))
            return;

         string name = timelineElement.HasAttribute("name") ? timelineElement.GetAttribute("name") : null;
         string elementLabel = string.IsNullOrEmpty(name)
               ? timelineElement.Name
               : timelineElement.Name + " '" + name + "'";
         diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_FB9170EFF05E", new object[] { elementLabel }),
               FcpXmlLocalizedText.Import("Diagnostic_Import_D3C3F10B691B"),
               FcpXmlLocalizedText.Import("Diagnostic_Import_AD17E0702F27"),
               DiagnosticCode.FeatureNotSupported);
      }



      bool EltHasSpeedChange(XmlElement elt) {
         // True when a timeMap child has any child nodes, whatever their kind.
         return (elt != null) && (elt["timeMap"] != null) && (elt["timeMap"].ChildNodes.Count > 0);
      }




      /// <summary>
      /// Reads the timeMap of the Resolve media wrapper when there is one, otherwise of elt, and
      /// applies it to trackEvent. It returns 1.0 when there is no map, fewer than two timept
      /// children, a parse failure, a still-image hold or an exception. Otherwise it returns the
      /// base rate reported by the retime map.
      /// </summary>
      double ImportEventSpeed(Project project, NewTrackEventInfo eventInfo, TrackEvent trackEvent) {
         XmlElement elt = eventInfo.elt;
         if ((elt == null) || (trackEvent == null)) return 1.0;

         double new_rate = 1.0;
         XmlElement mediaElt = GetResolveMediaWrapper(elt) ?? elt;
         XmlElement timeMapElt = (XmlElement)mediaElt["timeMap"];
         if ((timeMapElt == null) || !timeMapElt.HasChildNodes)
            return new_rate;

         // Timemap reference: https://developer.apple.com/documentation/professional-video-applications/about-fcpxml-elements
         //    FCP 10.4.8 allowed only 2 timepts, specifying speed from the first field
         //    FCP 10.4.9 allows unlimited timepts to allow time remapping

         XmlNodeList timemaps = timeMapElt.ChildNodes;
         List<XmlElement> timepts = new List<XmlElement>();
         foreach (XmlNode node in timemaps) {
            if (!(node is XmlElement timeptElt) || (timeptElt.Name != "timept"))
               continue;
            timepts.Add(timeptElt);
         }

         // Children that are not timept elements are ignored, so at least two real timept points
         // are needed for a speed change.
         if (timepts.Count < 2) {
            diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_81CCB1BFD591"),
                  FcpXmlLocalizedText.Import("Diagnostic_Import_A94BE94B416E"));
            return 1.0;
         }

         RetimeMap retimeMap;
         string parseError;
         if (!RetimeMap.TryParse(timeMapElt, out retimeMap, out parseError)) {
            diagnostics.AddWarning(parseError, FcpXmlLocalizedText.Import("Diagnostic_Import_A94BE94B416E"));
            return 1.0;
         }
         // The media element's start sets where the output slice begins. The event's length sets
         // how long it is, and a zero length keeps the whole map.
         long timelineStartNanos = ParseFcpTimeNanos(mediaElt.GetAttribute("start"));
         if (trackEvent.Length.Nanos > 0)
            retimeMap = retimeMap.SliceOutput(timelineStartNanos, trackEvent.Length.Nanos);

         // A still-image hold is handled before any playback attributes or rates are written to
         // the event.
         if (IsResolveStillImageHoldMap(eventInfo, timeMapElt))
            return 1.0;

         ApplyTimeMapPlaybackAttributes(timeMapElt, trackEvent);

         try {
            bool variableRate;
            bool playbackRateWasClamped;
            // ApplyToVegasEvent writes the rate onto the event and reports whether the rate varies
            // and whether it had to be clamped.
            double baseRate = retimeMap.ApplyToVegasEvent(trackEvent, out variableRate, out playbackRateWasClamped);
            if (variableRate) {
               return ReportVariableRateTimeMap(eventInfo, retimeMap, baseRate, playbackRateWasClamped);
            }

            diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_843B0EDBC6C8", baseRate));
            if (playbackRateWasClamped) {
               diagnostics.AddWarning($"FCPXML playback rate exceeds the VEGAS event-rate range; it was clamped to {baseRate}.",
                     "Speed import",
                     "Review source-frame timing.");
            }
            return baseRate;
         }
         catch (Exception exc) {
            diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_DFB3959BFAF6", exc.Message),
                  FcpXmlLocalizedText.Import("Diagnostic_Import_A94BE94B416E"));
            return 1.0;
         }
      }
      /// <summary>
      /// True only for a ref-clip whose media spine has a video referring to an asset with hasVideo
      /// "1", no hasAudio attribute and a zero or missing duration, and whose timeMap has two
      /// consecutive timept points with the same value, such as 0s then 0s.
      /// </summary>
      bool IsResolveStillImageHoldMap(NewTrackEventInfo eventInfo, XmlElement timeMapElt) {
         if (eventInfo == null || eventInfo.elt == null || timeMapElt == null || eventInfo.elt.Name != "ref-clip") return false;
         string refId = safeXml.SafeGetAttribute(eventInfo.elt, "ref");
         if (string.IsNullOrEmpty(refId) || !mediaResourceElementMap.TryGetValue(refId, out XmlElement media)) return false;
         XmlElement video = safeXml.SafeSelectSingleNode(media, "sequence/spine/video[@ref]", "Resolve still-image payload");
         if (video == null) return false;
         // Ids containing an apostrophe are rejected because the id is placed inside a
         // single-quoted XPath literal, where a quote would end the literal.
         string assetId = safeXml.SafeGetAttribute(video, "ref"); if (string.IsNullOrEmpty(assetId) || assetId.IndexOf('\'') >= 0) return false;
         XmlElement asset = safeXml.SafeSelectSingleNode(eventInfo.elt.OwnerDocument, "//resources/asset[@id='" + assetId + "']", "Resolve still-image asset"); if (asset == null) return false;
         if (asset.GetAttribute("hasVideo") != "1" || asset.HasAttribute("hasAudio") || ParseFcpTimeNanos(asset.GetAttribute("duration")) != 0) return false;
         long previous = 0; bool hasPrevious = false;
         foreach (XmlNode node in timeMapElt.ChildNodes) {
            XmlElement point = node as XmlElement; if (point == null || point.Name != "timept") continue;
            long value;
            // Any value that cannot be parsed, reached before a repeated pair is found, makes the
            // map count as not a hold.
            if (!FcpXCommon.TryParseFcpxmlNanos(point.GetAttribute("value"), out value)) return false;
            if (hasPrevious && value == previous) return true; previous = value; hasPrevious = true;
         }
         return false;
      }

      /// <summary>
      /// A frameSampling of floor or nearest-neighbor turns video resampling off, and any other
      /// value forces it on. A preservesPitch of anything but "0" turns pitch lock on. Each setting
      /// is touched only when its attribute is present.
      /// </summary>
      static void ApplyTimeMapPlaybackAttributes(XmlElement timeMap, TrackEvent trackEvent) {
         if (trackEvent is VideoEvent videoEvent && timeMap.HasAttribute("frameSampling")) {
            string resample = timeMap.GetAttribute("frameSampling");
            videoEvent.ResampleMode = resample == "floor" || resample == "nearest-neighbor"
                  ? VideoResampleMode.Disable
                  : VideoResampleMode.Force;
         }

         if (trackEvent is AudioEvent audioEvent && timeMap.HasAttribute("preservesPitch"))
            audioEvent.PitchLock = timeMap.GetAttribute("preservesPitch") != "0";
      }

      double ReportVariableRateTimeMap(NewTrackEventInfo eventInfo, RetimeMap map, double baseRate, bool playbackRateWasClamped) {
         // N points make N-1 segments; for example, four timept points are reported as three
         // segments.
         int variableSegments = map.Points.Count - 1;
         diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_084DB47D8AD4", variableSegments), null, null, DiagnosticCode.Success);

         // Interpolation is compared case-insensitively; any point that is not "linear" triggers
         // the ramp-shape warning.
         if (map.Points.Any(p => !string.Equals(p.Interpolation, "linear", StringComparison.OrdinalIgnoreCase))) {
            diagnostics.AddWarning("FCPXML smooth/smooth2 timeMap interpolation was imported as piecewise-linear source-time segments.",
                  "Speed interpolation",
                  "The timing points are preserved; review the ramp shape.");
         }
         if (playbackRateWasClamped) {
            diagnostics.AddWarning("The variable timeMap exceeds the combined VEGAS PlaybackRate/Velocity range.",
                  "Speed import",
                  "Review source-frame timing.");
         }
         return baseRate;
      }

      static long MillisecondsToNanos(double milliseconds) {
         // The cast truncates toward zero: 1.5 ms gives 1,500,000 ns.
         return (long)(milliseconds * 1e6);
      }

      /// <summary>
      /// Slope of output value over timeline time: time 0–1000 ms mapping to value 0–2000 ms gives
      /// 2.0. A zero or negative time span gives NaN.
      /// </summary>
      public static double ComputeTimeMapSegmentPlaybackRate(double timeStartMs, double timeEndMs, double valueStartMs, double valueEndMs) {
         double deltaT = timeEndMs - timeStartMs;
         if (deltaT <= 0.0)
            return Double.NaN;
         return (valueEndMs - valueStartMs) / deltaT;
      }

      /// <summary>
      /// Returns true only when the map parses to a single linear rate that is finite. A missing,
      /// unparseable or multi-rate map returns false with a message, and playbackRate reset to 1.0
      /// where the code sets it.
      /// </summary>
      public static bool TryComputeConstantTimeMapPlaybackRate(XmlElement timeMapElement, out double playbackRate, out string diagnostic) {
         playbackRate = 1.0;
         diagnostic = null;

         if (timeMapElement == null) {
            diagnostic = "timeMap is missing; speed change not applied.";
            return false;
         }
         RetimeMap map;
         if (!RetimeMap.TryParse(timeMapElement, out map, out diagnostic))
            return false;
         if (!map.HasSingleLinearRate(out playbackRate)) {
            playbackRate = 1.0;
            diagnostic = "timeMap has multiple rates or non-linear interpolation and is not a constant-rate speed change.";
            return false;
         }
         return !double.IsNaN(playbackRate) && !double.IsInfinity(playbackRate);
      }

      public static double ClampPlaybackRate(double playbackRate) {
         // Limits the rate to between 0.05 and 4.0: 6.0 becomes 4.0 and 0.01 becomes 0.05.
         return Math.Max(0.05, Math.Min(4.0, playbackRate));
      }

      /// <summary>
      /// Applies the element's srcCh choice to an audio event that has an active take. Sources with
      /// three or more channels get a 0-based channel range on the take. Otherwise, and also when
      /// that range cannot be formed or setting it throws, the code falls back to a stereo
      /// remapping.
      /// </summary>
      void SetTrackEventAudioChannels(Project project, XmlElement elt, TrackEvent trackEvent) {
         if ((elt == null) || (trackEvent == null)) return;

         AudioEvent audioEvent = trackEvent as AudioEvent;
         if ((audioEvent == null) || (audioEvent.ActiveTake == null))
            return;

         AudioChannelSelection selection = AudioTopology.FromFcpxml(elt);
         string selectionText = selection.ToSourceChannelAttribute();
         if (!selection.HasExplicitChannels)
            return;

         int firstChannel = selection.SourceChannels[0];
         int channelCount = selection.SourceChannels.Count;
         // srcCh channels count from 1, while SetAudioChannels takes a 0-based index.
         int firstChannelIndex = firstChannel - 1;
         try {
            AudioStream audioStream = audioEvent.ActiveTake.MediaStream as AudioStream;
            int channels = (audioStream != null) ? audioStream.Channels : 0;
            if (channels >= 3) {
               bool contiguous = true;
               for (int index = 1; index < selection.SourceChannels.Count; index++) {
                  if (selection.SourceChannels[index] != selection.SourceChannels[index - 1] + 1) { contiguous = false; break; }
               }
               // A gap in the channel list or more than two channels is reduced to the single
               // first channel. For example, channels 5,6,7 on a six-channel file become index 4,
               // count 1.
               if (!contiguous || channelCount > 2) {
                  diagnostics.AddWarning("FCPXML audio component srcCh='" + selectionText + "' cannot be represented by one VEGAS audio event without changing its channel topology.",
                        "Only the first contiguous mono/stereo component will be selected.",
                        "Split the source into mono/stereo audio components for exact editing.",
                        DiagnosticCode.SimplificationApplied);
                  channelCount = 1;
               }
               // A range that runs past the stream is shortened to at most two of the remaining
               // channels. Channel 7 on a six-channel file leaves zero channels, so the take is
               // skipped and the stereo remapping is used instead.
               if ((firstChannelIndex + channelCount) > channels)
                  channelCount = Math.Min(2, channels - firstChannelIndex);
               if (firstChannelIndex >= 0 && channelCount >= 1) {
                  audioEvent.ActiveTake.SetAudioChannels(firstChannelIndex, channelCount);
                  diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_E44ADF4BA542", firstChannelIndex, channelCount, selectionText));
                  return;
               }
            }
         }
         catch (Exception exc) {
            diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_C7CCA68D4752", selectionText, exc.Message),
                  FcpXmlLocalizedText.Import("Diagnostic_Import_87159C82F487"));
         }

         try {
            ChannelRemapping remapping = selection.GetStereoRemapping();
            audioEvent.Channels = remapping;
            diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_5F6430CCA0A0", selectionText, audioEvent.Channels));
         }
         catch (Exception exc) {
            diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_59D1EA057D0F", selectionText, exc.Message),
                  FcpXmlLocalizedText.Import("Diagnostic_Import_87159C82F487"));
         }
      }

      /// <summary>
      /// Parses only srcCh and caps the count at two. A selection of channels 3 and 4 gives first
      /// 3, second 4, count 2 and index 2; a single channel leaves second at -1.
      /// </summary>
      public static bool TryParseSrcChannelSelection(string srcCh, out int firstChannel, out int secondChannel, out int channelCount, out int firstChannelIndex) {
         firstChannel = -1;
         secondChannel = -1;
         channelCount = 0;
         firstChannelIndex = -1;

         AudioChannelSelection selection = AudioChannelSelection.Parse(null, srcCh, null);
         if (!selection.HasExplicitChannels)
            return false;
         firstChannel = selection.SourceChannels[0];
         secondChannel = selection.SourceChannels.Count > 1 ? selection.SourceChannels[1] : -1;
         channelCount = Math.Min(2, selection.SourceChannels.Count);
         firstChannelIndex = firstChannel - 1;
         return true;
      }

      public static ChannelRemapping GetStereoChannelRemappingForSrcChannels(int firstChannel, int channelCount) {
         // Two or more channels keep the standard mapping; a single channel 2 maps to right, and
         // any other single channel maps to left.
         if (channelCount > 1)
            return ChannelRemapping.Standard;

         return firstChannel == 2 ? ChannelRemapping.Right : ChannelRemapping.Left;
      }

      public static AudioChannelSelection ParseAudioChannelSelection(string srcId, string srcCh, string outCh) {
         return AudioChannelSelection.Parse(srcId, srcCh, outCh);
      }

      /// <summary>
      /// True for a clip without a ref that has at least one audio child, or a spine child
      /// containing no video, and no direct video child. Other children do not affect the result.
      /// </summary>
      bool IsAudioOnlyContainer(XmlElement clipElt) {
         if (clipElt == null || clipElt.Name != "clip") return false;
         if (clipElt.HasAttribute("ref")) return false;

         bool hasAudio = false;
         bool hasVideo = false;

         foreach (XmlNode node in clipElt.ChildNodes) {
            XmlElement child = node as XmlElement;
            if (child == null) continue;
            if ((child.Name == "audio") || ((child.Name == "spine") && ContainsOnlyAudio(child)))
               hasAudio = true;
            else if (child.Name == "video")
               hasVideo = true;
         }

         return hasAudio && !hasVideo;
      }

      /// <summary>
      /// Checks only direct children, so an empty spine counts as audio-only and video nested
      /// deeper is not seen.
      /// </summary>
      bool ContainsOnlyAudio(XmlElement spineElt) {
         foreach (XmlNode node in spineElt.ChildNodes) {
            XmlElement child = node as XmlElement;
            if ((child != null) && (child.Name == "video"))
               return false;
         }
         return true;
      }
   }
}
