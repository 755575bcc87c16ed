/*
 * Builds a VEGAS project from parsed FCPXML: it adds timeline markers and regions, applies
 * VEGAS-mode project settings, imports media resources, and provides the timing helpers the
 * timeline import relies on. ImportMedia walks the resources element. Each asset goes through
 * ImportSingleAsset, which chooses between generator media, a placeholder, and a file added to the
 * media pool. Each compound media element is then either aliased to an asset that is already
 * imported or rebuilt as a nested project that is saved and imported back. All of this fills the
 * shared idToMediaMap, mediaPathToMediaMap and unresolvedAssetPathById maps and the import
 * counters. Marker collection is a static recursive walk that returns a flat list, which
 * ImportTimelineMarkers then turns into VEGAS markers and regions.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace VegasScripts
{
    public partial class FcpXImporter : IImporter
    {
        // Vegas timeline markers and ruler regions come from FCPXML Event Markers:
        // markers use marker elements and regions use chapter-marker elements.
        // completed/todo/posterOffset are reported because they have no direct
        // VEGAS marker equivalent.
        private void ImportTimelineMarkers(CalsaVel.Vegas.Project project, XmlElement sequenceElement)
        {
            // The collector has already turned FCPXML start times into timeline milliseconds and
            // logged its own warnings for skipped or downgraded entries, so this loop only
            // converts and adds.
            var markers = CollectTimelineMarkers(sequenceElement, diagnostics);
            int imported = 0;
            int importedRegions = 0;
            foreach (var marker in markers)
            {
                // Each marker gets its own try, so a marker VEGAS rejects is skipped with a
                // warning and the rest of the list is still added.
                try
                {
                    // Positions are held as milliseconds and turned into a Timecode through the
                    // target project only at this point.
                    CalsaVel.Vegas.Timecode position = CalsaVel.Vegas.ProjectTimecode.FromMilliseconds(project, marker.PositionMilliseconds);
                    // Chapter-markers without a positive duration were already rebuilt by the
                    // collector as plain markers with DurationMilliseconds 0, so only chapters
                    // with a usable length should reach the region path.
                    if (marker.IsRegion)
                    {
                        CalsaVel.Vegas.Timecode duration = CalsaVel.Vegas.ProjectTimecode.FromMilliseconds(project, marker.DurationMilliseconds);
                        project.Regions.Add(new CalsaVel.Vegas.Region(position, duration, marker.Label));
                        importedRegions++;
                    }
                    else
                    {
                        project.Markers.Add(new CalsaVel.Vegas.Marker(position, marker.Label));
                        imported++;
                    }
                }
                catch (Exception ex)
                {
// The position is shown in seconds: 6500 ms is reported as 6.5.
diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_A455E40FC828", new object[] { marker.SourceElementName, marker.Label, marker.PositionMilliseconds / 1000.0, ex.Message }),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_7FB2C4056C2E"),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_4F305C77D480"),
                        FcpX.DiagnosticCode.FeatureNotSupported);
                }
            }

            // The summary is logged only when at least one marker or region was added.
            if (imported > 0 || importedRegions > 0)
            {
diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_2810CC0E4526", new object[] { imported, importedRegions }), null, null, FcpX.DiagnosticCode.Success);
            }
            // The counters are added to rather than assigned, so totals from earlier calls on this
            // importer are kept.
            markersImported += imported;
            regionsImported += importedRegions;
        }

        #region Import log helpers

        // VegasMode format uses metadata/md elements to carry VEGAS project settings
        private void ImportVegasModeProjectMetadata(CalsaVel.Vegas.Project project, XmlElement eltProjectFormat)
        {
            // Try to find VegasMode metadata
            XmlElement eltMetadata = safeXml.SafeSelectSingleNode(eltProjectFormat, "metadata", "VegasMode metadata");

            // A project format with no metadata child is not a failure; it is logged as info and
            // no settings are changed.
            if (eltMetadata == null)
            {
diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_6863C29405CA"),
                           null, null, FcpX.DiagnosticCode.Success);
                return;
            }

            // Extract metadata elements
            XmlNodeList mdElements = eltMetadata.SelectNodes("md");
            if (mdElements == null)
            {
                return;
            }

            // Only direct md children are read, and each one is handled independently.
            foreach (XmlElement md in mdElements)
            {
                string key = safeXml.SafeGetAttribute(md, "key", null);
                string value = safeXml.SafeGetAttribute(md, "value", null);

                // An md element missing either the key or the value attribute is skipped without
                // any diagnostic.
                if (key != null && value != null)
                {
                    try
                    {
                        // A key that matches no case falls through without changing the project,
                        // yet the info message below is still logged for it.
                        switch (key)
                        {
                            case "vegas.video.pixelAspectRatio":
                                // 1.0 is passed to the safe parser as the fallback for a value
                                // that cannot be parsed.
                                project.Video.PixelAspectRatio = safeXml.SafeParseDouble(value, 1.0, key);
                                break;

                            case "vegas.video.outputRotation":
                                int rotation = safeXml.SafeParseInt(value, 0, key);
                                // The integer is cast straight to the enum, so the file must carry
                                // the numeric enum value rather than its name.
                                project.Video.OutputRotation = (CalsaVel.Vegas.VideoOutputRotation)rotation;
                                break;

                            case "vegas.video.renderQuality":
                                int renderQuality = safeXml.SafeParseInt(value, 2, key);
                                project.Video.RenderQuality = (CalsaVel.Vegas.VideoRenderQuality)renderQuality;
                                break;

                            case "vegas.video.motionBlurType":
                                int motionBlur = safeXml.SafeParseInt(value, 0, key);
                                project.Video.MotionBlurType = (CalsaVel.Vegas.MotionBlurType)motionBlur;
                                break;

                            case "vegas.video.deinterlaceMethod":
                                int deinterlace = safeXml.SafeParseInt(value, 0, key);
                                project.Video.DeinterlaceMethod = (CalsaVel.Vegas.VideoDeinterlaceMethod)deinterlace;
                                break;

                            case "vegas.audio.bitDepth":
                                // Bit depth is parsed as unsigned, with 16 as the fallback.
                                project.Audio.BitDepth = safeXml.SafeParseUInt(value, 16, key);
                                break;

                            case "vegas.audio.resampleQuality":
                                int resampleQuality = safeXml.SafeParseInt(value, 2, key);
                                project.Audio.ResampleQuality = (CalsaVel.Vegas.AudioResampleQuality)resampleQuality;
                                break;

                            case "vegas.ruler.beatsPerMinute":
                                // Ruler tempo falls back to 120 BPM, and beats per measure below
                                // falls back to 4.
                                project.Ruler.BeatsPerMinute = safeXml.SafeParseDouble(value, 120.0, key);
                                break;

                            case "vegas.ruler.beatsPerMeasure":
                                project.Ruler.BeatsPerMeasure = safeXml.SafeParseUInt(value, 4, key);
                                break;
                        }

// This info line is logged for every md element that has both attributes, whichever case ran.
diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_90E6577724DA", new object[] { key }), null, null, FcpX.DiagnosticCode.Success);
                    }
                    catch (Exception ex)
                    {
// An exception from a project setter is caught per key, so one rejected setting does not stop the
// remaining md elements.
diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_CE710C293F2C", new object[] { key, ex.Message }),
                            FcpXmlLocalizedText.Import("Diagnostic_Import_0C504FA51451"), null, FcpX.DiagnosticCode.Success);
                    }
                }
            }
        }

        #endregion

        #region Import media
        private void ImportMedia(CalsaVel.Vegas.Vegas vegas, CalsaVel.Vegas.Project project, XmlDocument doc)
        {
            // The "//resources" path searches the whole document and takes the first match.
            XmlElement eltResources = safeXml.SafeSelectSingleNode(doc, "//resources", "media resources");

            // Without resources nothing is added to the id maps, so later clip references will
            // find no media.
            if (eltResources == null)
            {
diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_DD5D615EF6E1"),
                          null, null, FcpX.DiagnosticCode.Success);
                return;
            }

            // Import asset media
            XmlNodeList nlAssets = safeXml.SafeSelectNodes(eltResources, "asset", "asset list");
            // Assets must be imported before media elements, because
            // TryMapMediaResourceToExistingAsset looks them up in idToMediaMap.
            if (nlAssets != null)
            {
                foreach (XmlElement eltAsset in nlAssets)
                {
                    try
                    {
                        // A throwing asset is logged as an error and counted in skippedClipsCount,
                        // and the loop moves on to the next asset.
                        ImportSingleAsset(project, eltAsset);
                    }
                    catch (Exception ex)
                    {
                        string assetId = safeXml.SafeGetAttribute(eltAsset, "id", "unknown");
diagnostics.AddError(FcpXmlLocalizedText.Import("Diagnostic_Import_0DEFD75D55F9", new object[] { assetId }),
                                FcpXmlLocalizedText.Import("Diagnostic_Import_9B37BB25F645"), ex, FcpX.DiagnosticCode.UnknownError);
                        skippedClipsCount++;
                    }
                }
            }

			// Import compound clips
            XmlNodeList nlCompoundClips = safeXml.SafeSelectNodes(eltResources, "media", "compound clip list");
            if (nlCompoundClips != null)
            {
                foreach (XmlElement eltMedia in nlCompoundClips)
                {
                    try
                    {
                        string mediaId = safeXml.SafeGetAttribute(eltMedia, "id", null);
                        if (!string.IsNullOrEmpty(mediaId))
                        {
                            // The element is recorded by id before any import is tried, so it
                            // stays in mediaResourceElementMap even if the import below throws.
                            mediaResourceElementMap[mediaId] = eltMedia;
                        }
						// Outside VegasMode a compound clip is not rebuilt as a nested project;
						// its id is only aliased to an asset it references.
						if (context.Mode != FcpX.FcpXmlCompatibilityMode.VegasMode) {
							TryMapMediaResourceToExistingAsset(eltMedia);
						} else {
							// ImportSingleCompoundClip rethrows after logging its own error, so a
							// failure there produces a second error here and is counted as a
							// skipped clip.
							ImportSingleCompoundClip(vegas, project, eltMedia);
						}
                    }
                    catch (Exception ex)
                    {
                        string mediaId = safeXml.SafeGetAttribute(eltMedia, "id", "unknown");
diagnostics.AddError(FcpXmlLocalizedText.Import("Diagnostic_Import_0C1D43CACDFF", new object[] { mediaId }),
                                FcpXmlLocalizedText.Import("Diagnostic_Import_2B5933622DBB"), ex, FcpX.DiagnosticCode.UnknownError);
                        skippedClipsCount++;
                    }
                }
            }
        }

        private void TryMapMediaResourceToExistingAsset(XmlElement eltMedia)
        {
            string mediaId = safeXml.SafeGetAttribute(eltMedia, "id", null);
            if (string.IsNullOrEmpty(mediaId))
                return;

            XmlElement innerAsset = safeXml.SafeSelectSingleNode(eltMedia, ".//*[@ref]", "media resource ref lookup");
            if (innerAsset == null)
            {
diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_F83DE7A89E9E", new object[] { mediaId }),
                          null, null, FcpX.DiagnosticCode.Success);
                return;
            }

            string refId = safeXml.SafeGetAttribute(innerAsset, "ref", null);
            MediaInfo existingMedia;
            // An alias is created only when the referenced asset already has media; otherwise the
            // method returns without a diagnostic.
            if (!string.IsNullOrEmpty(refId) && idToMediaMap.TryGetValue(refId, out existingMedia))
            {
                // The referenced asset's MediaInfo is stored under the media id, so clips that use
                // either id resolve to the same media.
                idToMediaMap[mediaId] = existingMedia;
                mediaResourceIdsMappedToAssets.Add(mediaId);
diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_BB358197D654", new object[] { mediaId, refId }),
                          null, null, FcpX.DiagnosticCode.Success);
            }
        }

        private void ImportSingleAsset(CalsaVel.Vegas.Project project, XmlElement eltAsset)
        {
            string id = safeXml.SafeGetAttribute(eltAsset, "id", null);
            // An asset without an id cannot be referenced by clips, so it is skipped with a
            // warning.
            if (id == null)
            {
diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_AA806F345C9D"),
                          null, null, FcpX.DiagnosticCode.Success);
                return;
            }

            string name = safeXml.SafeGetAttribute(eltAsset, "name", null);
            string src = safeXml.SafeGetAttribute(eltAsset, "src", null);
            // A media-rep child's src takes precedence over the asset's own src attribute.
            string preferredMediaRepSrc = GetPreferredMediaRepSrc(eltAsset);
            if (!string.IsNullOrEmpty(preferredMediaRepSrc))
            {
                // The override is noted only when the two paths differ, compared
                // case-insensitively.
                if (!string.IsNullOrEmpty(src) && !string.Equals(src, preferredMediaRepSrc, StringComparison.OrdinalIgnoreCase))
                {
diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_428CBD36D09B", new object[] { id }), null, null, FcpX.DiagnosticCode.Success);
                }

                src = preferredMediaRepSrc;
diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_F9527A84357B", new object[] { id }), null, null, FcpX.DiagnosticCode.Success);
            }

            // At least one of name or src is needed to locate or label the media.
            if (name == null && src == null)
            {
diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_0999E0E8B28C", new object[] { id }),
                          null, null, FcpX.DiagnosticCode.Success);
                return;
            }

            // src is preferred and name is the fallback: with no src and a name of "Title 1", the
            // path becomes "Title 1".
            string assetPath = src ?? name;
            // The unresolved path is recorded before any lookup, so assets that later fail still
            // have their path on record.
            unresolvedAssetPathById[id] = assetPath;

            var generatorImporter = new VegasScripts.Import.FcpX.MediaGeneratorImporter(context, safeXml, diagnostics, vegas);
            // The branches are checked in order: Resolve offline generator placeholders, assets
            // that look like generated media, resolved paths that turn out to be generated-media
            // URIs, and finally real files.
            if (VegasScripts.Import.FcpX.MediaGeneratorImporter.IsResolveGeneratedOfflinePlaceholderAsset(eltAsset))
            {
                CalsaVel.Vegas.Media media = generatorImporter.ImportGeneratedMedia(eltAsset, project);
                string generatorId = null;
                // When ImportGeneratedMedia returns null, the asset name is parsed for a VEGAS
                // generator identity and a generator is created from that identity.
                if (media == null && VegasScripts.Import.FcpX.MediaGeneratorImporter.TryParseVegasGeneratorIdentity(name, out generatorId))
                    media = generatorImporter.TryCreateGeneratorByIdentity(project, 
                        generatorId, new[] { name });

                if (media != null)
                {
                    MediaInfo info = new MediaInfo(media, isGenerated: true);
                    idToMediaMap[id] = info;
                    mediaAssetsImported++;
                    diagnostics.AddInfo("ResolveSafe generator placeholder '" + id + "' was matched to installed VEGAS generator '" + generatorId + "'.", null, null, FcpX.DiagnosticCode.Success);
                    return;
                }

                // If neither attempt produced media, a generated-media placeholder stands in for
                // the asset.
                CreateGeneratedMediaPlaceholder(project, id, name, assetPath);
                return;
            }

            if (generatorImporter.IsGeneratedMediaAsset(eltAsset))
            {
                // Only VegasMode tries to rebuild the generator; every other mode goes straight to
                // a placeholder.
                if (context.Mode == FcpX.FcpXmlCompatibilityMode.VegasMode)
                {
                    CalsaVel.Vegas.Media generatedMedia = generatorImporter.ImportGeneratedMedia(eltAsset, project);
                    if (generatedMedia != null)
                    {
                        MediaInfo mediaInfo = new MediaInfo(generatedMedia, isGenerated: true);
                        idToMediaMap[id] = mediaInfo;
                        mediaAssetsImported++;
diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_38907E3225AE", new object[] { id }),
                                  null, null, FcpX.DiagnosticCode.Success);
                        return;
                    }

diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_4C2D35E48123", new object[] { id }),
                                 FcpXmlLocalizedText.Import("Diagnostic_Import_DE1F7F195730"),
                                 FcpXmlLocalizedText.Import("Diagnostic_Import_EFE3FA86C6F9"),
                                  FcpX.DiagnosticCode.Success);
                    CreateGeneratedMediaPlaceholder(project, id, name, assetPath);
                    return;
                }

                CreateGeneratedMediaPlaceholder(project, id, name, assetPath);
                return;
            }

            // Resolution is attempted only for assets that are not generated media.
            string resolvedPath = mediaResolver.ResolvePath(assetPath, id);

            // The resolver can return a generated-media URI even when the asset element did not
            // look generated, so that case repeats the generator handling above.
            if (VegasScripts.FcpXImport.ResourceResolver.IsGeneratedMediaUri(resolvedPath))
            {
                if (context.Mode == FcpX.FcpXmlCompatibilityMode.VegasMode)
                {
                    CalsaVel.Vegas.Media generatedMedia = generatorImporter.ImportGeneratedMedia(eltAsset, project);
                    if (generatedMedia != null)
                    {
                        MediaInfo mediaInfo = new MediaInfo(generatedMedia, isGenerated: true);
                        idToMediaMap[id] = mediaInfo;
                        mediaAssetsImported++;
diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_38907E3225AE", new object[] { id }),
                                  null, null, FcpX.DiagnosticCode.Success);
                        return;
                    }

diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_4C2D35E48123", new object[] { id }),
                                 FcpXmlLocalizedText.Import("Diagnostic_Import_DE1F7F195730"),
                                 FcpXmlLocalizedText.Import("Diagnostic_Import_EFE3FA86C6F9"),
                                  FcpX.DiagnosticCode.Success);
                    CreateGeneratedMediaPlaceholder(project, id, name, assetPath);
                    return;
                }

                CreateGeneratedMediaPlaceholder(project, id, name, assetPath);
                return;
            }

            // A null path means the file was not found: the asset is marked missing, a placeholder
            // is tried, and an error is logged only if the placeholder also cannot be created.
            if (resolvedPath == null)
            {
                MarkMediaAssetMissing(id);
                CalsaVel.Vegas.Media placeholderMedia = CreatePlaceholderMedia(project, id);
                if (placeholderMedia == null)
                {
diagnostics.AddError(FcpXmlLocalizedText.Import("Diagnostic_Import_B144F37C7529", new object[] { FormatMissingMediaPlaceholderDiagnostic(id, assetPath) }),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_21785606C8D0"), null, FcpX.DiagnosticCode.MediaNotFound);
                }
                return;
            }

            try
            {
                MediaInfo mediaInfo;
                // Media is deduplicated by resolved path. Two asset ids whose src resolves to the
                // same file share one media pool entry, and only the first adds to the pool.
                if (mediaPathToMediaMap.TryGetValue(resolvedPath, out mediaInfo) && mediaInfo.media != null)
                {
                    idToMediaMap[id] = mediaInfo;
diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_8755AE25C116", new object[] { id, resolvedPath }),
                              null, null, FcpX.DiagnosticCode.Success);
                    return;
                }

                // AddMedia can throw for a file VEGAS cannot open; the catch then marks the asset
                // missing instead of aborting the import.
                CalsaVel.Vegas.Media media = project.MediaPool.AddMedia(resolvedPath);
                MediaInfo newMediaInfo = new MediaInfo(media);
                idToMediaMap[id] = newMediaInfo;
                // The resolved path is recorded so later assets pointing at the same file take the
                // dedup branch.
                mediaPathToMediaMap[resolvedPath] = newMediaInfo;
                // Only new pool entries are counted; dedup hits above return before reaching this
                // line.
                mediaAssetsImported++;
            }
            catch (Exception ex)
            {
                MarkMediaAssetMissing(id);
diagnostics.AddError(FcpXmlLocalizedText.Import("Diagnostic_Import_FC524313EA10", new object[] { resolvedPath, id }),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_FE0FFCF42F10"), ex, FcpX.DiagnosticCode.MediaNotFound);
            }
        }

        private string GetPreferredMediaRepSrc(XmlElement eltAsset)
        {
            XmlNodeList mediaReps = safeXml.SafeSelectNodes(eltAsset, "media-rep", "asset media-rep");
            if (mediaReps == null)
                return null;

            // The first media-rep whose kind is "original-media" (case-insensitive) wins,
            // otherwise the first rep with a non-empty src. For example, reps [proxy a,
            // original-media b] give b, and [proxy a, proxy c] give a.
            string firstCandidate = null;
            foreach (XmlElement mediaRep in mediaReps)
            {
                string src = safeXml.SafeGetAttribute(mediaRep, "src", null);
                if (string.IsNullOrEmpty(src))
                    continue;

                if (firstCandidate == null)
                    firstCandidate = src;

                string kind = safeXml.SafeGetAttribute(mediaRep, "kind", null);
                if (string.Equals(kind, "original-media", StringComparison.OrdinalIgnoreCase))
                    return src;
            }

            // This returns null when no rep has a usable src, and the caller then keeps the
            // asset's own src.
            return firstCandidate;
        }

        private void ImportSingleCompoundClip(CalsaVel.Vegas.Vegas vegas, CalsaVel.Vegas.Project project, XmlElement eltMedia)
        {
            string mediaId = safeXml.SafeGetAttribute(eltMedia, "id", null);
            if (mediaId == null)
            {
diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_F272D02395A7"),
                          null, null, FcpX.DiagnosticCode.Success);
                return;
            }

            // Past the nesting limit, ResolveSafe and MaximumCompatibility skip the clip, while
            // other modes log the warning and still build it.
            if (currentNestingDepth >= context.MaxNestingDepth)
            {
diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_E0396C8E0396", new object[] { mediaId, context.MaxNestingDepth }),
                              FcpXmlLocalizedText.Import("Diagnostic_Import_7130B2420718"),
                              FcpXmlLocalizedText.Import("Diagnostic_Import_EE49BC4DB30E"),
                              FcpX.DiagnosticCode.Success);
				if (context.Mode == FcpX.FcpXmlCompatibilityMode.ResolveSafe ||
					context.Mode == FcpX.FcpXmlCompatibilityMode.MaximumCompatibility) {
diagnostics.AddInfo(FcpXmlLocalizedText.Import("Diagnostic_Import_65A0B4EFFB82", new object[] { mediaId, FcpXmlModeSelector.GetLocalizedModeName(context.Mode) }),
								null, null, FcpX.DiagnosticCode.Success);
                    return;
                }
            }

            // A compound clip needs a sequence with a spine; without either it gets no media and
            // clips referencing it will not resolve.
            XmlElement eltSequence = safeXml.SafeSelectSingleNode(eltMedia, "sequence", "compound clip sequence");
            if (eltSequence == null)
            {
diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_10867EB1BE42", new object[] { mediaId }),
                          null, null, FcpX.DiagnosticCode.Success);
                return;
            }

            XmlElement eltSpine = safeXml.SafeSelectSingleNode(eltSequence, "spine", "compound clip spine");
            if (eltSpine == null)
            {
diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_D9C6C7A4DC29", new object[] { mediaId }),
                          null, null, FcpX.DiagnosticCode.Success);
                return;
            }

            // Create a nested project for the compound clip
            string subprojectName = safeXml.SafeGetAttribute(eltMedia, "name", "unnamed");
            // The nested project's file name is chosen from the media name, with "unnamed" used
            // when that attribute is missing.
            string projectName = ChooseNestedProjectFileName(subprojectName);

            try
            {
                // Depth is raised before the timeline is built, so compound clips met while
                // importing this spine see the deeper level; the finally block lowers it again.
                currentNestingDepth++;

                CalsaVel.Vegas.Media nestedMedia;
                // The temporary project is disposed once it has been saved, and its edits are
                // wrapped in an undo block.
                using (CalsaVel.Vegas.Project newProject = vegas.CreateEmptyProject())
                using (new CalsaVel.Vegas.UndoBlock(newProject, "nested media"))
                {
                    // Create nested project tracks and import timeline
                    List<NewTrackInfo> newTrackInfoList = new List<NewTrackInfo>();
                    // Tracks are collected from the spine and sorted before ImportTimeline
                    // consumes the list, so this order must be kept.
                    LoadStorylineElement(eltSpine, 0, null, newTrackInfoList);
                    SortTracks(newTrackInfoList);
                    ImportTimeline(vegas, newProject, newTrackInfoList, eltSpine);

                    // The nested timeline is saved to disk because it re-enters the main project
                    // only as an imported file.
                    newProject.SaveProject(projectName);
                }

                // Import the nested project back
                vegas.ImportFile(projectName, autoOpenMedia: true, openAsNew: false);
                // Add MC media to media pool before wait for idle, because VEGAS will reset the media pool after every WaitForIdle()
                // which would cause an AccessViolation exception as the media object is stale
                vegas.WaitForIdle();
                // The media is looked up by file name only after WaitForIdle, so the object held
                // is the one VEGAS has after the wait.
                nestedMedia = project.MediaPool.Find(projectName);

                // If the imported project cannot be found in the pool, an error is logged and no
                // id mapping is made, so clips using this media id find nothing.
                if (nestedMedia!=null)
                {
                    MediaInfo mediaInfo = new MediaInfo(nestedMedia);
                    idToMediaMap[mediaId] = mediaInfo;                    
mediaAssetsImported++;
                }
                else
                {
diagnostics.AddError(FcpXmlLocalizedText.Import("Diagnostic_Import_A630BDF4A6C8", new object[] { mediaId }),
                              FcpXmlLocalizedText.Import("Diagnostic_Import_31AC88D5DB5C"), null, FcpX.DiagnosticCode.UnknownError);
                }
            }
            catch (Exception ex)
            {
diagnostics.AddError(FcpXmlLocalizedText.Import("Diagnostic_Import_1B637059DBD8", new object[] { mediaId }),
                        FcpXmlLocalizedText.Import("Diagnostic_Import_CFDB905DFC93"), ex, FcpX.DiagnosticCode.UnknownError);
                // Rethrowing lets ImportMedia log the failure as well and count it as a skipped
                // clip.
                throw;
            }
            finally
            {
                // Depth is restored on success and on failure, so one bad compound clip does not
                // push later clips over the limit.
                currentNestingDepth--;
            }
        }
        #endregion

        #region Timecode helpers

        /// <summary>
        /// Converts FCPXML duration string (rational seconds) to milliseconds.
        /// Formats: "3003/24000s" (24fps), "1001/30000s" (29.97fps drop)
        /// </summary>
        private double GetMillisecondsFromFcpDuration(string duration)
        {
            // ParseFcpDurationMilliseconds appends a missing "s" suffix; "3003/24000s" gives
            // 0.125125 s, which is 125.125 ms.
            return ParseFcpDurationMilliseconds(duration);
        }
        #endregion

        #region Helpers
        private bool ElementIsContained(XmlElement elt)
        {
            // A null element, or one with no lane attribute, counts as being on the main
            // storyline.
            if (elt == null || !elt.HasAttribute("lane"))
            {
                return true;
            }

            string laneStr = safeXml.SafeGetAttribute(elt, "lane", "0");
            int lane = safeXml.SafeParseInt(laneStr, 0, "lane");
            // Only lane 0 counts as contained, so lane="2" and lane="-1" both return false; "0" is
            // passed as the fallback for an unparseable lane.
            return lane == 0;
        }

		private bool ElementIsEnabled(XmlElement elt) {
            // A missing enabled attribute defaults to "1", so elements are enabled unless they
            // explicitly say otherwise.
            string enabledStr = safeXml.SafeGetAttribute(elt, "enabled", "1");
            return safeXml.SafeParseBool(enabledStr, true, "enabled");
        }

        /// <summary>
        /// Extracts project timeline markers from FCPXML sequence markers and recursively
        /// collects nested markers and chapter markers owned by timeline clips.
        /// Start time is measured on the main story timeline. For child-owned markers,
        /// the parent clip offset is added to each marker start.
        /// </summary>
        public static List<ImportedTimelineMarkerInfo> CollectTimelineMarkers(XmlElement sequenceElement, FcpX.DiagnosticCollector diagnostics)
        {
            var markers = new List<ImportedTimelineMarkerInfo>();

            // A null sequence gives an empty list rather than an exception.
            if (sequenceElement == null)
                return markers;

            // The walk starts at offset zero on the main story timeline.
            CollectTimelineMarkersRecursive(sequenceElement, 0.0, markers, diagnostics);
            return markers;
        }

        private static void CollectTimelineMarkersRecursive(XmlElement element, double inheritedOffsetMs, List<ImportedTimelineMarkerInfo> markers, FcpX.DiagnosticCollector diagnostics)
        {
            if (element == null)
                return;

            // By default a child inherits its parent's base offset unchanged.
            double currentOffsetMs = inheritedOffsetMs;

            // Only the listed clip-like names that carry an offset attribute change the base;
            // spine, sequence and other elements pass their inherited value through.
            if (IsTimelineMarkerOffsetContainer(element.Name) && element.HasAttribute("offset"))
            {
                // FCPXML event blocks can repeat element names at different nesting levels.
                // A child such as <video ref="..."><filter-*...></video> must not consume
                // the parent <ref-clip> timeline offset; only direct timeline markers
                // (<marker> and <chapter-marker>) inherit the nearest shifted parent.
                currentOffsetMs = ShouldUseOwnMarkerOffset(element)
                    ? ParseFcpDurationMilliseconds(element.GetAttribute("offset"))
                    : inheritedOffsetMs;
            }

            // ChildNodes also holds text and comment nodes, which are skipped.
            foreach (XmlNode node in element.ChildNodes)
            {
                XmlElement child = node as XmlElement;
                if (child == null)
                    continue;

                // Marker and chapter-marker elements are leaves; nothing inside them is searched.
                if (child.Name == "marker")
                {
                    var markerInfo = CreateImportedMarkerInfo(child, currentOffsetMs, diagnostics);
                    if (markerInfo != null)
                        markers.Add(markerInfo);
                    continue;
                }

                if (child.Name == "chapter-marker")
                {
                    var regionInfo = CreateImportedRegionInfo(child, currentOffsetMs, diagnostics);
                    if (regionInfo != null)
                        markers.Add(regionInfo);
                    continue;
                }

                // Metadata blocks are never recursed into. They raise one warning when any md
                // inside them mentions markers.
                if (child.Name == "metadata")
                {
                    if (ContainsMarkerMetadata(child))
                    {
diagnostics?.AddWarning("FCPXML marker metadata block was not imported; only marker and chapter-marker elements are supported.",
                                      "marker import",
                                      "Convert marker metadata to standard FCPXML marker elements before import if it must roundtrip.",
                                      FcpX.DiagnosticCode.FeatureNotSupported);
                    }
                    continue;
                }

                // Every other child element is searched with the current base offset.
                CollectTimelineMarkersRecursive(child, currentOffsetMs, markers, diagnostics);
            }
        }

        private static ImportedTimelineMarkerInfo CreateImportedMarkerInfo(XmlElement markerElement, double parentOffsetMs, FcpX.DiagnosticCollector diagnostics)
        {
            string startValue = markerElement.GetAttribute("start");
            // A marker with a missing or empty start is skipped instead of being placed at zero.
            if (string.IsNullOrEmpty(startValue))
            {
diagnostics?.AddWarning("FCPXML marker without start time was skipped.",
                                  "marker import",
                                  "Re-export with marker start times.",
                                  FcpX.DiagnosticCode.FeatureNotSupported);
                return null;
            }

            ReportUnsupportedMarkerAttributes(markerElement, diagnostics);

            // Position is the container offset plus the marker start: an offset of 5000 ms and a
            // start of "3/2s" give 6500 ms.
            return new ImportedTimelineMarkerInfo
            {
                Kind = "marker",
                Label = GetMarkerLabel(markerElement, "Marker"),
                PositionMilliseconds = parentOffsetMs + ParseFcpDurationMilliseconds(startValue),
                DurationMilliseconds = 0.0,
                SourceElementName = markerElement.Name
            };
        }

        private static ImportedTimelineMarkerInfo CreateImportedRegionInfo(XmlElement markerElement, double parentOffsetMs, FcpX.DiagnosticCollector diagnostics)
        {
            string startValue = markerElement.GetAttribute("start");
            if (string.IsNullOrEmpty(startValue))
            {
diagnostics?.AddWarning("FCPXML chapter-marker without start time was skipped.",
                                  "marker import",
                                  "Re-export with chapter marker start times.",
                                  FcpX.DiagnosticCode.FeatureNotSupported);
                return null;
            }

            // A missing duration parses to 0 and so takes the downgrade path below.
            string durationValue = markerElement.GetAttribute("duration");
            double durationMs = ParseFcpDurationMilliseconds(durationValue);
            // Zero and negative durations both make the chapter a plain marker, still labelled
            // with the "Chapter" fallback.
            if (durationMs <= 0)
            {
diagnostics?.AddWarning("FCPXML chapter-marker '" + GetMarkerLabel(markerElement, "Chapter") +
                                      "' has no usable duration and was imported as a marker instead of a region.",
                                  "marker import",
                                  "Set a chapter-marker duration if this should become a VEGAS region.",
                                  FcpX.DiagnosticCode.FeatureNotSupported);
                return new ImportedTimelineMarkerInfo
                {
                    Kind = "marker",
                    Label = GetMarkerLabel(markerElement, "Chapter"),
                    PositionMilliseconds = parentOffsetMs + ParseFcpDurationMilliseconds(startValue),
                    DurationMilliseconds = 0.0,
                    SourceElementName = markerElement.Name
                };
            }

            // Unsupported-attribute warnings are raised only for chapters that become regions, not
            // for downgraded ones.
            ReportUnsupportedMarkerAttributes(markerElement, diagnostics);

            return new ImportedTimelineMarkerInfo
            {
                Kind = "region",
                Label = GetMarkerLabel(markerElement, "Chapter"),
                PositionMilliseconds = parentOffsetMs + ParseFcpDurationMilliseconds(startValue),
                DurationMilliseconds = durationMs,
                SourceElementName = markerElement.Name
            };
        }

        private static bool IsTimelineMarkerOffsetContainer(string elementName)
        {
            // These are the elements whose offset attribute places their children on the parent
            // timeline; gap is included so markers on gaps are positioned too.
            switch (elementName)
            {
                case "asset-clip":
                case "clip":
                case "video":
                case "audio":
                case "ref-clip":
                case "audition":
                case "sync-clip":
                case "mc-clip":
                case "gap":
                    return true;
                default:
                    return false;
            }
        }

        private static bool ShouldUseOwnMarkerOffset(XmlElement element)
        {
            if (element == null)
                return false;

            // FCPXML event blocks commonly contain a child <video ref="..."> element
            // that has the same name as a <video ref-clip="..."> container but only
            // represents the media/filter reference. Another common shape is a child
            // <video> nested inside parent <audio>. If the parent is already a timeline
            // container, this node is a media/filter child and must not create a second
            // root coordinate system, or markers are re-shifted. Keep the root/nested
            // <ref-clip><video> case and standard nested <ref-clip><spine>... case.
            if (element.Name == "video" || element.Name == "audio")
            {
                // A video or audio element directly inside another container is treated as a media
                // or filter child and keeps the inherited offset.
                XmlElement parent = element.ParentNode as XmlElement;
                if (parent != null && IsTimelineMarkerOffsetContainer(parent.Name))
                    return false;
            }

            // Every other container element, including root or nested ref-clip video, uses its own
            // offset.
            return true;
        }

        private static bool ContainsMarkerMetadata(XmlElement metadataElement)
        {
            if (metadataElement == null)
                return false;

            // ".//md" finds md elements at any depth under the metadata block.
            XmlNodeList mdNodes = metadataElement.SelectNodes(".//md");
            if (mdNodes == null)
                return false;

            foreach (XmlElement md in mdNodes)
            {
                string key = md.GetAttribute("key");
                string value = md.GetAttribute("value");
                if (ContainsMarkerKeyword(key) || ContainsMarkerKeyword(value))
                    return true;
            }

            return false;
        }

        private static bool ContainsMarkerKeyword(string value)
        {
            // This is a case-insensitive substring test, so keys such as "chapterMarkerColor" also
            // match.
            return !string.IsNullOrEmpty(value) &&
                   value.IndexOf("marker", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string GetMarkerLabel(XmlElement markerElement, string fallback)
        {
            // The label is the first non-empty attribute among value, name and note, and the
            // fallback is used only if all three are empty.
            string[] attributeNames = { "value", "name", "note" };
            foreach (string attributeName in attributeNames)
            {
                string value = markerElement.GetAttribute(attributeName);
                if (!string.IsNullOrEmpty(value))
                    return value;
            }

            return fallback;
        }

        private static void ReportUnsupportedMarkerAttributes(XmlElement markerElement, FcpX.DiagnosticCollector diagnostics)
        {
            // Without a collector there is nowhere to report, so the check is skipped.
            if (diagnostics == null || markerElement == null)
                return;

            string[] unsupportedAttributes = { "completed", "posterOffset", "todo" };
            foreach (string attributeName in unsupportedAttributes)
            {
                if (markerElement.HasAttribute(attributeName))
                {
diagnostics.AddWarning(FcpXmlLocalizedText.Import("Diagnostic_Import_FA74C67FA76C", new object[] { attributeName, GetMarkerLabel(markerElement, markerElement.Name) }),
                                          FcpXmlLocalizedText.Import("Diagnostic_Import_7FB2C4056C2E"),
                                          FcpXmlLocalizedText.Import("Diagnostic_Import_C691EADB8CB2"),
                                          FcpX.DiagnosticCode.FeatureNotSupported);
                }
            }
        }

        public static double ParseFcpDurationMilliseconds(string duration)
        {
            if (string.IsNullOrEmpty(duration))
                return 0;

            // A bare rational gets an "s" suffix: "1001/30000" becomes "1001/30000s", about 33.367
            // ms.
            string candidate = duration.EndsWith("s") ? duration : duration + "s";
            double seconds;
            // A parse failure returns 0, the same value as an empty input, so callers cannot tell
            // a bad duration from a zero one.
            if (!FcpXCommon.TryParseFcpxmlSeconds(candidate, out seconds))
                return 0;

            return seconds * 1000.0;
        }

        /// <summary>
        /// Calculates output-timeline position and source start from FCPXML logical
        /// clip timing. Resolve 21 often stores file/stream origin in
        /// <c>asset-start</c>; subtracting that origin keeps the VEGAS event
        /// timeline contiguous while preserving the clip's source policy.
        /// </summary>
        internal static ResolvedEventTiming ResolveStandardEventTiming(XmlElement mediaElement, XmlElement timelineBoundary)
        {
            // A null media element is rejected up front because every timing value below is read
            // from it or its parent.
            if (mediaElement == null)
                throw new ArgumentNullException("mediaElement");

            // Current Resolve exports native clips in two layers:
            //   <clip>  timeline placement/duration
            //   <video> source origin/media rate/timeMap
            // Older/normal FCPXML (and Vegas round-trips) put the media data on
            // the same element. Prefer the wrapper when present, falling back to
            // the media element itself for all non-Resolve callers.
            XmlElement resolveMediaWrapper = GetResolveMediaWrapper(mediaElement);
            // All three sources resolve to the same element: the Resolve wrapper clip when one
            // exists, otherwise the media element.
            XmlElement timelineContainer = resolveMediaWrapper ?? mediaElement;
            XmlElement durationSource = resolveMediaWrapper ?? mediaElement;
            XmlElement sourceOriginSource = resolveMediaWrapper ?? mediaElement;

            // Timeline start, duration and source start are all kept as nanoseconds, so no
            // rounding to milliseconds happens here.
            long timelineStart = ResolveTimelineStartNanos(timelineContainer, timelineBoundary);
            long duration = ParseFcpTimeNanos(durationSource.GetAttribute("duration"));
            long start = ParseFcpTimeNanos(sourceOriginSource.GetAttribute("start"));

            XmlElement timeMap = sourceOriginSource["timeMap"];
            RetimeMap map;
            string mapError;
            // If the timeMap fails to parse, the error is ignored and the unmapped start is used.
            if (timeMap != null && RetimeMap.TryParse(timeMap, out map, out mapError))
            {
                long sourceStart = ParseFcpTimeNanos(sourceOriginSource.GetAttribute("start"));
                // The retime slice runs only for a positive duration; it maps the output window
                // onto source time to get the retimed source start.
                if (duration > 0L)
                {
                    RetimeMap sliced = map.SliceOutput(sourceStart, duration);
                    start = sliced.SourceStartNanos;
                }
            }

            // The referenced asset's start is subtracted, so a clip start of 3600 s on an asset
            // starting at 3600 s gives a source start of 0.
            long assetStart = GetReferencedAssetStartNanos(mediaElement);
            return new ResolvedEventTiming
            {
                TimelineStartNanos = timelineStart,
                DurationNanos = duration,
                SourceStartNanos = start - assetStart
            };
        }

        private static XmlElement GetResolveMediaWrapper(XmlElement mediaElement)
        {
            XmlElement parent = mediaElement != null ? mediaElement.ParentNode as XmlElement : null;
            // Only a parent clip without a ref attribute can act as the wrapper; otherwise null
            // means the media element is used on its own.
            if (parent == null || parent.Name != "clip" || parent.HasAttribute("ref"))
                return null;
            // The media element must also be a direct media child of that container clip before
            // the parent is returned as its wrapper.
            if (!IsDirectMediaChildOfContainerClip(mediaElement))
                return null;
            return parent;
        }
        #endregion
    }
}
