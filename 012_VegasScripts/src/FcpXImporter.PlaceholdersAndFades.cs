/*
 * Builds VEGAS media and per-event settings that cannot come straight from a plain asset. Compound
 * clips become nested projects saved to disk and imported back, with currentNestingDepth limiting
 * recursion. Effect resources can become generator media. Missing or generated sources become
 * offline placeholders at derived paths, registered in idToMediaMap and mediaPathToMediaMap and
 * counted once per id. The rest maps FCPXML fades, opacity, audio levels, pan/crop, split keyframe
 * lists and filters onto events, tracks and envelopes. Most of these per-event importers catch
 * their own exceptions and report warnings, so one bad clip does not stop the import.
 */
#pragma warning disable CS0618

// FCPXML Importer for VEGAS Pro
using CalsaVel.Vegas;
using CalsaVel.RaldaVo.Archive;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Windows.Forms;
using System.Linq;
using System.Security;
using VegasScripts.Import.FcpX;
using VegasScripts.FcpX;
using VegasScripts.FcpXImport;
using Timecode = CalsaVel.Vegas.Timecode;
using EnvelopePoint = CalsaVel.Vegas.EnvelopePoint;
using System.Windows;

namespace VegasScripts
{
	// Custom class to include clip assets in project import
	public partial class FcpXImporter : IImporter
	{
			/// <summary>
			/// Builds the compound clip's interior as a separate project using eventInfo.tracks,
			/// saves it to a chosen file, imports that file and returns the media found under that
			/// path in the main project's media pool. It returns null when the nesting limit is
			/// reached. ImportTimeline can reach this method again for inner compounds, which is
			/// why depth is tracked.
			/// </summary>
			private CalsaVel.Vegas.Media CreateNestedProjectForCompoundClip(
				CalsaVel.Vegas.Vegas vegas,
				CalsaVel.Vegas.Project project,
				CalsaVel.Vegas.Track track,
				NewTrackEventInfo eventInfo,
				XmlElement eltSequenceMainSpine)
		{
			
			// Example: with MaxNestingDepth 3, calls at depths 0, 1 and 2 proceed, and a fourth
			// level returns null with a warning.
			if (currentNestingDepth >= context.MaxNestingDepth)
			{
				string compoundName = safeXml.SafeGetAttribute(eventInfo.elt, "name", "unnamed");
				diagnostics.AddWarning(
					FcpXmlLocalizedText.Import(
						"Diagnostic_Import_810E63F8C561",
						compoundName,
						context.MaxNestingDepth),
					FcpXmlLocalizedText.Import("Diagnostic_Import_7130B2420718"),
					FcpXmlLocalizedText.Import("Diagnostic_Import_94ACA76E266C"),
					DiagnosticCode.Success);
				return null;
			}
			
			int trackIndex = track.Index;
			string clipName = safeXml.SafeGetAttribute(eventInfo.elt, "name", null);
			string tempPath = ChooseNestedProjectFileName(clipName);

			try
			{
				// The increment is the first statement inside the try, so the finally block always
				// undoes exactly this increment.
				currentNestingDepth++;

				// Create a project with exactly the same settings as the main project
				using (Project nestedProject = vegas.CreateEmptyProject())
				{
					// Apply undo block on nestedProject so Nested projects will open without Project Media errors.
					using (UndoBlock undoBlock = new UndoBlock(nestedProject, "create nested project"))
					{

						ApplyNestedProjectSettings(nestedProject, eltSequenceMainSpine);

						// FCPXML compound clips have an intrinsic start time offset
						// The interior timeline begins at 'start', not at 0
						// Format is "start" (required attribute) in multiple time units (s, f, ms)
						string startMarker = safeXml.SafeGetAttribute(eventInfo.elt, "start", null);
						if (startMarker != null)
						{
							try
							{
								double startMsec = GetMillisecondsFromFcpDuration(startMarker);
								
								// Only the first child node is examined. The ruler start is
								// changed only when that child is a contained element.
								XmlElement eltEvent = eventInfo.elt.HasChildNodes ? (XmlElement)eventInfo.elt.FirstChild : null;
								if (eltEvent != null && ElementIsContained(eltEvent))
								{
									string clipOffset = safeXml.SafeGetAttribute(eltEvent, "offset", null);
									if (clipOffset != null)
									{
										double clipStartMsec = GetMillisecondsFromFcpDuration(clipOffset);
										// Uses the later of the compound's start and the first
										// child's offset. Example: start 3600 s and child offset
										// 3602 s set the ruler start to 3,602,000 ms.
										if (clipStartMsec > startMsec)
										{
											startMsec = clipStartMsec; // Use the greater value for nested project timeline start.
										}
									}
									// A parse failure in this block leaves the ruler start at its
									// default and adds only a warning.
									nestedProject.Ruler.StartTime = ProjectTimecode.FromMilliseconds(nestedProject, startMsec);
								}
							}
							catch (Exception)
							{
								diagnostics.AddWarning(
									FcpXmlLocalizedText.Import("Diagnostic_Import_A64651727899"),
									FcpXmlLocalizedText.Import("Diagnostic_Import_D204E21D2E60"),
									null,
									DiagnosticCode.Success);
							}
						}

						// Import ALL tracks from the interior timeline using main importer
						ImportTimeline(vegas, nestedProject, eventInfo.tracks, eltSequenceMainSpine);

						//Save the project
						nestedProject.SaveProject(tempPath);
					}
				}

				 // Import into project (initially goes to MediaPool)
				vegas.ImportFile(tempPath, true, false);
				// Waits for VEGAS to go idle after the import before the media pool is searched by
				// the saved path.
				vegas.WaitForIdle();
				return project.MediaPool.Find(tempPath);
			}
			finally
			{
				// Always decrement, even if exception thrown
				currentNestingDepth--;
				// Leave temp file - nested projects need external file to open properly
			}
		}

		/// <summary>
		/// Each distinct id is counted once; null or empty ids are all counted under "unknown".
		/// </summary>
		private void MarkMediaAssetMissing(string mediaId)
		{
			string normalized = string.IsNullOrEmpty(mediaId) ? "unknown" : mediaId;
			if (missingMediaAssetIds.Add(normalized))
				mediaAssetsMissing++;
		}

		/// <summary>
		/// Tries to import an effect resource (e.g. a DaVinci Resolve GFX Title element)
		/// as a generator media. Called when asset-clip ref is missing and the ref matches
		/// an effect resource ID rather than a media asset ID.
		/// </summary>
		private CalsaVel.Vegas.Media TryImportEffectResourceAsGenerator(
			CalsaVel.Vegas.Project project, string refId, XmlElement timelineElement, CalsaVel.Vegas.Vegas vegas)
		{
			// Any missing input returns null with no diagnostic.
			if (string.IsNullOrEmpty(refId) || timelineElement == null || vegas == null || project == null)
				return null;
			var xmlDoc = timelineElement.OwnerDocument;
			if (xmlDoc == null) return null;

			// Quote the id so that it cannot alter the XPath expression
			string quote = refId.Contains("'") ? "\"" : "'";
			if (refId.Contains(quote))
				return null;

			// Find the effect element in resources
			XmlElement effectElement = safeXml.SafeSelectSingleNode(xmlDoc, "//resources/effect[@id=" + quote + refId + quote + "]", "effect resource lookup");
			if (effectElement == null)
				return null;

			// Prefer the timeline element's name if present and not a generic placeholder.
			// DaVinci Resolve uses <title name="Custom"> on timeline elements with the real
			// title name stored only on the <effect> resource element.
			string effectName = safeXml.SafeGetAttribute(timelineElement, "name", null);
			// A missing timeline name, or the placeholder name "Custom" in any case, falls back to
			// the effect resource's name.
			if (string.IsNullOrEmpty(effectName) || effectName.Equals("Custom", StringComparison.OrdinalIgnoreCase))
				effectName = safeXml.SafeGetAttribute(effectElement, "name", null);
			diagnostics.AddInfo(
				FcpXmlLocalizedText.Import(
					"Diagnostic_Import_E8C00E1F3964",
					refId,
					effectName),
				null,
				null,
				DiagnosticCode.Success);

			// Try to find as a generator by name
			Import.FcpX.MediaGeneratorImporter generatorImporter = new Import.FcpX.MediaGeneratorImporter(context, safeXml, diagnostics, vegas);
			// The lookup gets the resource uid, the chosen display name and the resource's own
			// name.
			Media generator = generatorImporter.TryCreateGeneratorByIdentity(
				project, effectElement.GetAttribute("uid"), effectName, effectElement.GetAttribute("name"));
			
			if (generator != null)
			{
				if (generator.Generator != null) {
					// If restoring settings fails, the generator is still returned and only a
					// warning is added.
					try {
						// Restore the settings stored on the timeline element.
						RestoreExternalEffectState(generator.Generator, timelineElement);
					} catch (Exception restoreEx) {
						diagnostics.AddWarning(
							$"Generator was created but some settings could not be restored: {restoreEx.Message}",
							null, null, DiagnosticCode.Success);
					}
				}
				// Counted as an imported media asset only when a generator was created.
				mediaAssetsImported++;
				diagnostics.AddInfo(
					FcpXmlLocalizedText.Import(
						"Diagnostic_Import_E36C7B11CE3E",
						effectName,
						refId),
					null,
					null,
					DiagnosticCode.Success);
			}
			else
			{
				diagnostics.AddWarning(
					FcpXmlLocalizedText.Import(
						"Diagnostic_Import_3EE2E163380A",
						effectName,
						refId),
					FcpXmlLocalizedText.Import("Diagnostic_Import_DE1F7F195730"),
					FcpXmlLocalizedText.Import("Diagnostic_Import_9BD7AE548622", effectName),
					DiagnosticCode.EffectSkipped);
			}
			return generator;
		}

		/// <summary>
		/// Each distinct id is counted once; null or empty ids share the key "unknown".
		/// </summary>
		private void MarkOfflinePlaceholderCreated(string mediaId)
		{
			string normalized = string.IsNullOrEmpty(mediaId) ? "unknown" : mediaId;
			if (placeholderMediaAssetIds.Add(normalized))
				offlinePlaceholdersCreated++;
		}

		/// <summary>
		/// Creates an offline media at a path derived from the unresolved source. It registers the
		/// media under its id and path so later lookups reuse it, and records an error and the
		/// placeholder count. Any exception returns null with an error diagnostic. By then the id
		/// may already be counted as missing.
		/// </summary>
		private Media CreatePlaceholderMedia(CalsaVel.Vegas.Project project, string mediaId)
		{
			try
			{
				MarkMediaAssetMissing(mediaId);

				string originalSourcePath;
				// When no original path is known this stays null, and the path builder falls back
				// to a name based on the id.
				unresolvedAssetPathById.TryGetValue(mediaId, out originalSourcePath);

				string placeholderPath = BuildMissingMediaPlaceholderPath(inputFileName, mediaId, originalSourcePath);
				Media placeholder = new Media(placeholderPath);
				MediaInfo placeholderMediaInfo = new MediaInfo(placeholder, false, true);

				idToMediaMap[mediaId] = placeholderMediaInfo;
				if (!string.IsNullOrEmpty(placeholderMediaInfo.mediaPath))
					mediaPathToMediaMap[placeholderMediaInfo.mediaPath] = placeholderMediaInfo;

				diagnostics.AddError(
					FcpXmlLocalizedText.Import(
						"Diagnostic_Import_661130943A73",
						FormatMissingMediaPlaceholderDiagnostic(mediaId, originalSourcePath ?? placeholderPath)),
					FcpXmlLocalizedText.Import("Diagnostic_Import_B382B16EB8AF"),
					null,
					DiagnosticCode.MediaOffline);

				MarkOfflinePlaceholderCreated(mediaId);

				return placeholder;
			}
			catch (Exception ex)
			{
				diagnostics.AddError(
					FcpXmlLocalizedText.Import("Diagnostic_Import_C0B21C908626", mediaId),
					FcpXmlLocalizedText.Import("Diagnostic_Import_089B516A02B8"),
					ex,
					DiagnosticCode.MediaNotFound);
				return null;
			}
		}

		/// <summary>
		/// Like CreatePlaceholderMedia but for generated sources. It reports a lossy conversion
		/// instead of an error and does not count the id as missing.
		/// </summary>
		private Media CreateGeneratedMediaPlaceholder(CalsaVel.Vegas.Project project, string mediaId, string assetName, string sourceUri)
		{
			try
			{
				string placeholderPath = BuildGeneratedMediaPlaceholderPath(inputFileName, mediaId);
				Media placeholder = new Media(placeholderPath);
				MediaInfo placeholderMediaInfo = new MediaInfo(placeholder, false, true);

				idToMediaMap[mediaId] = placeholderMediaInfo;
				if (!string.IsNullOrEmpty(placeholderMediaInfo.mediaPath))
					mediaPathToMediaMap[placeholderMediaInfo.mediaPath] = placeholderMediaInfo;

				diagnostics.AddLossyConversion(
					FcpXmlLocalizedText.Import(
						"Diagnostic_Import_9F1D7BC133C8",
						FormatGeneratedMediaPlaceholderDiagnostic(mediaId, sourceUri, assetName, context.Mode)),
					FcpXmlLocalizedText.Import("Diagnostic_Import_F304A5FA0065"),
					FcpXmlLocalizedText.Import("Diagnostic_Import_7446931DF05A"),
					DiagnosticCode.DataLoss);

				MarkOfflinePlaceholderCreated(mediaId);

				return placeholder;
			}
			catch (Exception ex)
			{
				diagnostics.AddError(
					FcpXmlLocalizedText.Import("Diagnostic_Import_A2E86344E7A0", mediaId),
					FcpXmlLocalizedText.Import("Diagnostic_Import_F304A5FA0065"),
					ex,
					DiagnosticCode.MediaNotFound);
				return null;
			}
		}

		/// <summary>
		/// Generated-media URIs get the generated placeholder name. Otherwise a rooted source path
		/// is returned as is, and a relative one is resolved against the FCPXML file's folder.
		/// Example: if normalization yields media\clip.mov for C:\proj\a.fcpxml, the result is
		/// C:\proj\media\clip.mov. With no source path, an "offline" file name built from the id is
		/// placed in the FCPXML folder or, failing that, the Personal folder.
		/// </summary>
		public static string BuildMissingMediaPlaceholderPath(string fcpxmlPath, string mediaId, string sourcePath)
		{
			if (FcpXImport.ResourceResolver.IsGeneratedMediaUri(sourcePath))
				return BuildGeneratedMediaPlaceholderPath(fcpxmlPath, mediaId);

			string normalizedSourcePath = NormalizeFcpMediaPath(sourcePath);
			string safeFcpxmlDir = GetSafeDirectoryName(fcpxmlPath);

			if (!string.IsNullOrEmpty(normalizedSourcePath))
			{
				try
				{
					if (Path.IsPathRooted(normalizedSourcePath))
						return normalizedSourcePath;

					if (!string.IsNullOrEmpty(safeFcpxmlDir))
						return Path.GetFullPath(Path.Combine(safeFcpxmlDir, normalizedSourcePath));
				}
				catch (Exception)
				{
					// If the combined path cannot be made absolute, the normalized relative path
					// is returned unchanged.
					return normalizedSourcePath;
				}

				// A relative path with no known FCPXML folder is returned as is.
				return normalizedSourcePath;
			}

			string fallbackDirectory = !string.IsNullOrEmpty(safeFcpxmlDir)
				? safeFcpxmlDir
				: Environment.GetFolderPath(Environment.SpecialFolder.Personal);

			return Path.Combine(
				fallbackDirectory,
				"Missing Media - " + SanitizeMissingMediaId(mediaId) + ".offline.mov");
		}

		/// <summary>
		/// Example: id r3 beside C:\proj\a.fcpxml gives C:\proj\Missing Generated Media -
		/// r3.offline.mov.
		/// </summary>
		public static string BuildGeneratedMediaPlaceholderPath(string fcpxmlPath, string mediaId)
		{
			string safeFcpxmlDir = GetSafeDirectoryName(fcpxmlPath);
			string fallbackDirectory = !string.IsNullOrEmpty(safeFcpxmlDir)
				? safeFcpxmlDir
				: Environment.GetFolderPath(Environment.SpecialFolder.Personal);

			return Path.Combine(
				fallbackDirectory,
				"Missing Generated Media - " + SanitizeMissingMediaId(mediaId) + ".offline.mov");
		}

		public static string FormatMissingMediaPlaceholderDiagnostic(string mediaId, string sourcePath)
		{
			// An empty source path is replaced by a localized "unknown" text.
			string normalizedSourcePath = string.IsNullOrEmpty(sourcePath)
				? FcpXmlLocalizedText.Import("UnknownSourcePath")
				: sourcePath;

			return FcpXmlLocalizedText.Import("MissingMediaPlaceholderDiagnostic", mediaId, normalizedSourcePath);
		}

		public static string FormatGeneratedMediaPlaceholderDiagnostic(
			string mediaId,
			string sourceUri,
			string assetName,
			FcpXmlCompatibilityMode mode)
		{
			// Falls back to the media id when no asset name is given.
			string displayName = string.IsNullOrEmpty(assetName) ? mediaId : assetName;
			string normalizedSourceUri = string.IsNullOrEmpty(sourceUri)
				? FcpXmlLocalizedText.Import("UnknownGeneratedMediaSource")
				: sourceUri;

			return FcpXmlLocalizedText.Import(
				"GeneratedMediaPlaceholderDiagnostic",
				displayName,
				mediaId,
				normalizedSourceUri,
				FcpXmlModeSelector.GetLocalizedModeName(mode));
		}

		private static string NormalizeFcpMediaPath(string sourcePath)
		{
			return FcpX.MediaPathResolver.NormalizeMediaReference(sourcePath).NormalizedPath;
		}

		/// <summary>
		/// Returns null for empty input or when Path.GetDirectoryName throws on an invalid path.
		/// </summary>
		private static string GetSafeDirectoryName(string path)
		{
			if (string.IsNullOrEmpty(path))
				return null;

			try
			{
				return Path.GetDirectoryName(path);
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Replaces each invalid file-name character with an underscore, then trims. Example on
		/// Windows: a/b:c becomes a_b_c. Null, empty or whitespace-only results become "unknown".
		/// </summary>
		private static string SanitizeMissingMediaId(string mediaId)
		{
			string normalized = string.IsNullOrEmpty(mediaId) ? "unknown" : mediaId;
			char[] invalidChars = Path.GetInvalidFileNameChars();
			char[] sanitizedChars = normalized.Select(ch => invalidChars.Contains(ch) ? '_' : ch).ToArray();
			string sanitized = new string(sanitizedChars).Trim();
			return string.IsNullOrEmpty(sanitized) ? "unknown" : sanitized;
		}

		/// <summary>
		/// Looks under adjust-blend first and only then under adjust-volume, so a blend fade wins
		/// when both exist. fadeType is joined directly into the XPath as an element name.
		/// </summary>
		private XmlElement GetFadeElement(NewTrackEventInfo eventInfo, string fadeType)
		{
			XmlElement eltParam = (XmlElement)eventInfo.elt.SelectSingleNode("./adjust-blend/param[@name=\"amount\"]/" + fadeType);
			return eltParam ?? (XmlElement)eventInfo.elt.SelectSingleNode("./adjust-volume/param[@name=\"amount\"]/" + fadeType);
		}

		private bool TrackEventHasFade(NewTrackEventInfo eventInfo, string fadeType)
		{
			XmlElement eltParam = null;
			eltParam = GetFadeElement(eventInfo, fadeType);
			return eltParam != null;
		}

		/// <summary>
		/// Without a fade element the length is zero and the curve is mapped from a null type. An
		/// unparsable duration throws a FormatException that is not caught here. Only "fadeIn" and
		/// "fadeOut" change the event.
		/// </summary>
		private void ImportTrackEventFade(CalsaVel.Vegas.Project project, NewTrackEventInfo eventInfo, TrackEvent trackEvent, string fadeType)
		{
			long fadeDurationNanos = 0;
			XmlElement eltParam = null;

			eltParam = GetFadeElement(eventInfo, fadeType);
			if (eltParam != null)
			{
				// Use fractional-second helper to parse fadeDuration 
				string fadeDurationText = eltParam.GetAttribute("duration");
				if (!FcpXCommon.TryParseFcpxmlNanos(fadeDurationText, out fadeDurationNanos))
					throw new FormatException("Invalid FCPXML fade duration '" + fadeDurationText + "'.");
			}

			// Use project-aware timecode creation to preserve frame rate and drop frame settings
			Timecode fadeLength = ProjectTimecode.FromNanos(project, fadeDurationNanos);
			CurveType curve = TransitionMapper.MapFcpxmlCurveToVegas(eltParam != null ? eltParam.GetAttribute("type") : null);

			if (fadeType == "fadeIn")
			{
				trackEvent.FadeIn.Length = fadeLength;
				trackEvent.FadeIn.Curve = curve;
			}
			else if (fadeType == "fadeOut")
			{
				trackEvent.FadeOut.Length = fadeLength;
				trackEvent.FadeOut.Curve = curve;
			}
		}

		/// <summary>
		/// A static opacity attribute takes priority; keyframes and fade settings are read only
		/// when it is absent. The value is written to the track's CompositeLevel, so it applies to
		/// the whole track rather than only this event.
		/// </summary>
		private void SetOpacity(CalsaVel.Vegas.Project project, NewTrackEventInfo eventInfo, TrackEvent trackEvent)
		{
			try
			{
				XmlElement tmpElt = eventInfo.elt;

				// Get the adjust-blend element
				XmlElement eltAdjustBlend = safeXml.SafeSelectSingleNode(tmpElt, "adjust-blend", "opacity");
				if (eltAdjustBlend == null)
					return;

				// Get opacity attribute (static opacity value: 0-100)
				string opacity = safeXml.SafeGetAttribute(eltAdjustBlend, "opacity", null);
				if (!string.IsNullOrEmpty(opacity))
				{
					// Convert FCP opacity (0-100) to Vegas CompositeLevel (0-1)
					float opacityValue = safeXml.SafeParseFloat(opacity, 100f, "opacity");
					// The 0–100 value is scaled and clamped. Example: 50 gives 0.5, 150 gives 1.0
					// and −20 gives 0. 100 is passed as the fallback value for parsing.
					float compositeLevel = Math.Max(0f, Math.Min(1f, opacityValue / 100f));
					((VideoTrack)trackEvent.Track).CompositeLevel = compositeLevel;

					diagnostics.AddInfo(
						FcpXmlLocalizedText.Import(
							"Diagnostic_Import_F90FBFA70A8B",
							opacityValue,
							trackEvent.Track.Index),
						FcpXmlLocalizedText.Import("Diagnostic_Import_18F0DBC61A75"),
						null,
						DiagnosticCode.Success);
					return; // Static opacity found, done
				}

				// Check for param[@name='amount'] with keyframes
				XmlElement eltParam = (XmlElement)eltAdjustBlend.SelectSingleNode("param[@name='amount']");
				if (eltParam == null)
					return;

				// Look for keyframes inside param
				XmlNodeList kfNodes = eltParam.SelectNodes("keyframe");
				// Keyframed amounts become a composite envelope, and fade gains and curves are
				// then not read.
				if (kfNodes != null && kfNodes.Count > 0)
				{
					ImportCompositeEnvelopeKeyframes(eltParam, kfNodes, trackEvent, project);
					return;
				}

				// Fallback: existing fade gain/curve handling
				// Check for fade-in
				ImportFadeGainFromParam(eltParam, "fadeIn", trackEvent);

				// Check for fade-out
				ImportFadeGainFromParam(eltParam, "fadeOut", trackEvent);

				// Import fade curve settings
				ImportFadeCurveFromParam(eltParam, "fadeIn", trackEvent);
				ImportFadeCurveFromParam(eltParam, "fadeOut", trackEvent);
			}
			catch (Exception ex)
			{
				diagnostics.AddWarning(
					FcpXmlLocalizedText.Import(
						"Diagnostic_Import_0DD2ED9071EA",
						trackEvent.Start,
						ex.Message),
					FcpXmlLocalizedText.Import("Diagnostic_Import_18F0DBC61A75"),
					null,
					DiagnosticCode.Success);
			}
		}

		/// <summary>
		/// Every adjust-volume on the owner element contributes a gain curve, and the curves are
		/// merged into one before being applied. Fade settings are read from each element in turn,
		/// so a later adjust-volume overwrites an earlier one's fade values.
		/// </summary>
		private void SetAudioGain(NewTrackEventInfo eventInfo, TrackEvent trackEvent)
		{
			try
			{
				XmlElement audioElement = GetAudioAdjustmentOwner(eventInfo.elt);

				// Look for adjust-volume elements
				XmlNodeList adjustVolumeNodes = audioElement.SelectNodes("adjust-volume");
				if (adjustVolumeNodes == null || adjustVolumeNodes.Count == 0)
					return;

				List<AudioGainCurve> gainCurves = new List<AudioGainCurve>();
				foreach (XmlElement eltAdjustVolume in adjustVolumeNodes)
				{
					AudioGainCurve gainCurve;
					if (AudioGainCurve.TryParse(eltAdjustVolume, out gainCurve))
						gainCurves.Add(gainCurve);

					XmlElement eltParam = eltAdjustVolume.SelectSingleNode("param[@name='amount']") as XmlElement;
					if (eltParam != null)
					{
						ImportFadeGainFromParam(eltParam, "fadeIn", trackEvent);
						ImportFadeGainFromParam(eltParam, "fadeOut", trackEvent);
						ImportFadeCurveFromParam(eltParam, "fadeIn", trackEvent);
						ImportFadeCurveFromParam(eltParam, "fadeOut", trackEvent);
					}
				}

				AudioGainCurve gainCurveToApply = AudioGainCurve.Combine(gainCurves);
				if (gainCurveToApply != null)
				{
					ApplyAudioGainCurve(trackEvent, gainCurveToApply);
					diagnostics.AddInfo(
						FcpXmlLocalizedText.Import(
							"Diagnostic_Import_768692FDD6FE",
							gainCurveToApply.IsAnimated
								? "animated"
								: AudioGainCurve.FormatDecibels(gainCurveToApply.StaticGain),
							trackEvent.Track.Index),
						FcpXmlLocalizedText.Import("Diagnostic_Import_A01F549CCC09"),
						null,
						DiagnosticCode.Success);
				}
			}
			catch (Exception ex)
			{
				diagnostics.AddWarning(
					FcpXmlLocalizedText.Import(
						"Diagnostic_Import_A49264E708C4",
						trackEvent.Start,
						ex.Message),
					FcpXmlLocalizedText.Import("Diagnostic_Import_A01F549CCC09"),
					null,
					DiagnosticCode.Success);
			}
		}

		/// <summary>
		/// FCPXML stores generic audio controls on child elements such as adjust-volume. For an
		/// audio element inside a clip without a ref, those adjustments belong to the parent clip;
		/// otherwise they start at the element itself.
		/// </summary>
		internal static XmlElement GetAudioAdjustmentOwner(XmlElement audioElement)
		{
			// Example: an audio child of a clip without a ref returns that clip. An audio child of
			// an asset-clip, or any non-audio element, returns the element itself.
			if (audioElement != null && audioElement.Name == "audio")
			{
				XmlElement clipElement = audioElement.ParentNode as XmlElement;
				if (clipElement != null && clipElement.Name == "clip" && !clipElement.HasAttribute("ref"))
					return clipElement;
			}

			return audioElement;
		}

		/// <summary>
		/// Applies explicit FCPXML audio-level semantics to the Vegas event.
		///
		/// A clip without an explicit level is left unchanged. A static level is applied through the
		/// event's normalization gain; an animated level is written as volume envelope points.
		/// </summary>
		internal static void ApplyAudioGainCurve(TrackEvent trackEvent, AudioGainCurve gainCurve)
		{
			// Non-audio events, a null curve, or a curve without an explicit level leave the event
			// unchanged.
			AudioEvent audioEvent = trackEvent as AudioEvent;
			if (audioEvent == null || gainCurve == null || !gainCurve.IsExplicit)
				return;

			// A static level, or an animated one with fewer than two points, uses normalization
			// gain. Normalization is switched on only when the gain differs from unity by more
			// than 1e-9.
			if (!gainCurve.IsAnimated || gainCurve.Points.Count < 2)
			{
				double unityRelativeLinearGain = AudioGainCurve.SanitizeLinearGain(gainCurve.StaticGain);
				audioEvent.SetNormalize(
					Math.Abs(unityRelativeLinearGain - 1.0) > 1e-9,
					unityRelativeLinearGain);
				return;
			}

			// Animated levels go into the track's volume envelope, which is shared by every event
			// on that track. The envelope is created if it is missing.
			Envelope envelope = trackEvent.Track.Envelopes.FindByType(EnvelopeType.Volume);
			if (envelope == null)
			{
				envelope = new Envelope(EnvelopeType.Volume);
				trackEvent.Track.Envelopes.Add(envelope);
			}

			foreach (AudioGainCurve.Point point in gainCurve.Points)
			{
				// Points are clamped to the event's span and then moved to timeline time. Example:
				// an event at 10 s lasting 4 s puts a 5 s point at 14 s and a negative point at 10
				// s.
				long eventRelativeNanos = Math.Max(0, Math.Min(trackEvent.Length.Nanos, point.TimeNanos));
				Timecode pointTime = ProjectTimecode.FromNanos(
					trackEvent.Project,
					trackEvent.Start.Nanos + eventRelativeNanos);
				// An existing point at the same time is updated rather than duplicated.
				EnvelopePoint existingPoint = envelope.Points.GetPointAtX(pointTime);
				if (existingPoint != null)
				{
					existingPoint.Y = point.LinearGain;
					existingPoint.Curve = point.Curve;
				}
				else
				{
					envelope.Points.Add(new EnvelopePoint(pointTime, point.LinearGain, point.Curve));
				}
			}
		}

		/// <summary>
		/// Writes keyframes into the track's composite envelope, creating it if needed. Keyframes
		/// missing time or value, or whose value does not parse, are skipped silently, and a
		/// diagnostic is written only if at least one point was added.
		/// </summary>
		private void ImportCompositeEnvelopeKeyframes(XmlElement eltParam, XmlNodeList kfNodes, TrackEvent trackEvent, CalsaVel.Vegas.Project project)
		{
			Envelope compositeEnvelope = trackEvent.Track.Envelopes.FindByType(EnvelopeType.Composite);
			if (compositeEnvelope == null)
			{
				compositeEnvelope = new Envelope(EnvelopeType.Composite);
				trackEvent.Track.Envelopes.Add(compositeEnvelope);
			}

			int pointCount = 0;
			foreach (XmlElement eltKf in kfNodes)
			{
				string timeAttr = eltKf.GetAttribute("time");
				string valueAttr = eltKf.GetAttribute("value");

				if (!string.IsNullOrEmpty(timeAttr) && !string.IsNullOrEmpty(valueAttr))
				{
					try
					{
						
						double relativeMsec = GetMillisecondsFromFcpDuration(timeAttr);
						// Keyframe times are relative to the event start. Example: an event
						// starting at 2000 ms and a keyframe parsing to 1500 ms give a point at
						// 3500 ms.
						Timecode pointTime = ProjectTimecode.FromMilliseconds(project ?? trackEvent.Track.Project, trackEvent.Start.ToMilliseconds() + relativeMsec);
						double value;
						if (double.TryParse(valueAttr, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value))
						{
							// Values are clamped to 0–1; for example, 1.2 becomes 1.0.
							value = Math.Max(0.0, Math.Min(1.0, value));
							CurveType curve = AudioGainCurve.CurveFromFcpxml(eltKf.GetAttribute("interp"), eltKf.GetAttribute("curve"));
							EnvelopePointsExt.AddSafe(compositeEnvelope.Points, new EnvelopePoint(pointTime, value, curve));
							pointCount++;
						}
					}
					catch
					{
						// skip invalid
					}
				}
			}
			if (pointCount > 0)
			{
				diagnostics.AddInfo(
					FcpXmlLocalizedText.Import(
						"Diagnostic_Import_0774CE78EC45",
						pointCount,
						trackEvent.Track.Index),
					FcpXmlLocalizedText.Import("Diagnostic_Import_18F0DBC61A75"),
					null,
					DiagnosticCode.Success);
			}
		}

		/// <summary>
		/// Reads the gain attribute as an invariant-culture float. A missing or unparsable gain
		/// leaves the event unchanged. Any fadeType other than "fadeIn" writes to FadeOut.
		/// </summary>
		private void ImportFadeGainFromParam(XmlElement eltParam, string fadeType, TrackEvent trackEvent)
		{
			XmlElement eltFade = (XmlElement)eltParam.SelectSingleNode(fadeType);
			if (eltFade == null)
				return;

			// Extract fade gain in decibels
			string gain = eltFade.GetAttribute("gain");
			if (string.IsNullOrEmpty(gain))
				return;

			// Convert FCP gain (dB) to Vegas gain
			// FCP gain is in dB, Vegas Gain property is also in dB
			float fadeGain;
			if (!float.TryParse(gain, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out fadeGain))
				return;

			if (fadeType == "fadeIn")
				trackEvent.FadeIn.Gain = fadeGain;
			else
				trackEvent.FadeOut.Gain = fadeGain;
		}

		/// <summary>
		/// Only a vegasCurve attribute changes the curve. It is matched to a CurveType name
		/// ignoring case, and names that do not match are ignored. Enum.Parse also accepts numeric
		/// strings.
		/// </summary>
		private void ImportFadeCurveFromParam(XmlElement eltParam, string fadeType, TrackEvent trackEvent)
		{
			XmlElement eltFade = (XmlElement)eltParam.SelectSingleNode(fadeType);
			if (eltFade == null)
				return;

			// Check for preserved Vegas curve type (round-trip)
			string vegasCurve = eltFade.GetAttribute("vegasCurve");
			if (string.IsNullOrEmpty(vegasCurve))
				return; // No preserved curve, keep default

			// Map to Vegas curve type
			try
			{
				CurveType curveType = (CurveType)Enum.Parse(typeof(CurveType), vegasCurve, true);
				if (fadeType == "fadeIn")
					trackEvent.FadeIn.Curve = curveType;
				else
					trackEvent.FadeOut.Curve = curveType;
			}
			catch
			{
				// Invalid curve type, skip
			}
		}

		/// <summary>
		/// Returns 1 when the gain text cannot be parsed.
		/// </summary>
		private static float ParseGainAttribute(string s)
		{
			double parsed;
			return AudioGainCurve.TryParseGain(s, out parsed) ? (float)parsed : 1f;
		}

		// ===== PAN / CROP =====

		private void ImportPanCrop(VideoEvent trackEvent, NewTrackEventInfo eventInfo)
		{
			// Passing null makes the full overload take the project from the active take's media.
			ImportPanCrop(trackEvent, eventInfo, null);
		}

		private void ImportPanCrop(
			VideoEvent trackEvent,
			NewTrackEventInfo eventInfo,
			CalsaVel.Vegas.Project project)
		{
			try
			{
				if (trackEvent == null || eventInfo == null || eventInfo.elt == null)
					return;

				// The interop helper converts the FCPXML spatial adjustments to Pan/Crop.
				var targetProject = project ?? trackEvent.ActiveTake.Media.Project;
				bool imported = FcpXmlSpatialInterop.Import(
					eventInfo.elt,
					trackEvent,
					targetProject);

				// Warns only when the interop import reports no result and the element has an
				// adjust-corners child.
				if (!imported && eventInfo.elt["adjust-corners"] != null)
				{
					diagnostics.AddWarning(
						"FCPXML corner distortion cannot be represented by VEGAS Pan/Crop.",
						"pan/crop import",
						"The clip was imported without the corner distortion.",
						DiagnosticCode.Success);
				}
			}
			catch (Exception ex)
			{
				diagnostics.AddWarning(
					FcpXmlLocalizedText.Import("Diagnostic_Import_762EC2E940AF", ex.Message),
					FcpXmlLocalizedText.Import("Diagnostic_Import_AF0DCE23FCD2"),
					null,
					DiagnosticCode.Success);
			}
		}

		/// <summary>
		/// Splits the semicolon lists and drops empty entries. If either attribute is missing, the
		/// ref arguments are left untouched. Mismatched counts, such as "0;50;100" against "0;1",
		/// produce a warning and set both arrays to null.
		/// </summary>
		private void GetSplitKeyframes(
			XmlElement eltParam,
			ref string[] keyValues,
			ref string[] keyTimes)
		{
			if (eltParam == null)
				return;

			string kfValues = safeXml.SafeGetAttribute(eltParam, "keyValues", null);
			string kfTimes = safeXml.SafeGetAttribute(eltParam, "keyTimes", null);

			if (string.IsNullOrEmpty(kfValues) || string.IsNullOrEmpty(kfTimes))
				return;

			keyValues = kfValues.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
			keyTimes = kfTimes.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

			if (keyValues.Length != keyTimes.Length)
			{
				diagnostics.AddWarning(
					FcpXmlLocalizedText.Import("Diagnostic_Import_89DF15652E30"),
					FcpXmlLocalizedText.Import("Diagnostic_Import_AB2312D5001D"),
					null,
					DiagnosticCode.Success);
				keyValues = null;
				keyTimes = null;
			}
		}

		/// <summary>
		/// Collects filter elements plus either filter-video or filter-audio children. The
		/// element's own filters come first, followed by those of its Resolve media wrapper when
		/// one exists.
		/// </summary>
		internal static List<XmlElement> GetExternalEventFilters(
			XmlElement element,
			bool video)
		{
			string path = video
				? "filter | filter-video"
				: "filter | filter-audio";
			var filters = element.SelectNodes(path).Cast<XmlElement>().ToList();
			XmlElement wrapper = GetResolveMediaWrapper(element);
			if (wrapper != null)
				filters.AddRange(wrapper.SelectNodes(path).Cast<XmlElement>());
			return filters;
		}
	}
}
