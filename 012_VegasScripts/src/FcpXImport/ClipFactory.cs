using System;
using System.IO;
using System.Xml;
using CalsaVel.Vegas;
using CalsaVel.RaldaVo.Archive;

namespace VegasScripts.FcpXImport
{
    /// <summary>
    /// Creates TrackEvents with Takes from FCPXML asset-clip elements.
    /// Resolves media via resolver, imports into project MediaPool, then adds an event at the correct offset.
    /// </summary>
    public sealed class ClipFactory
    {
        private readonly CalsaVel.Vegas.Vegas _vegas;
        private readonly CalsaVel.Vegas.Project _project;
        private readonly ResourceResolver _resolver;
        private readonly ImportDiagnosticsReport _diag;
        private VegasScripts.Import.FcpX.MediaGeneratorImporter _generatorImporter;


        public ClipFactory(
            CalsaVel.Vegas.Vegas vegas,
            CalsaVel.Vegas.Project project,
            ResourceResolver resolver,
            ImportDiagnosticsReport diag)
        {
            _vegas = vegas ?? throw new ArgumentNullException("vegas");
            _project = project ?? throw new ArgumentNullException("project");
            _resolver = resolver ?? throw new ArgumentNullException("resolver");
            _diag = diag ?? throw new ArgumentNullException("diag");
        }

        /// <summary>Set the generator importer reference for re-instantiating generated media assets.</summary>
        public void SetGeneratorImporter(VegasScripts.Import.FcpX.MediaGeneratorImporter importer)
        {
            _generatorImporter = importer;
        }

        /// <summary>
        /// Resolve media from resource asset ref, import into project MediaPool, and create a TrackEvent at the given offset.
        /// Returns the created event, or null if the clip has no usable reference or duration.
        /// </summary>
        public TrackEvent CreateClip(
            XmlElement eltClip,
            Track track,
            Timecode currentPosition)
        {
            string refId = FcpXImporter.GetTimelineMediaReference(eltClip);
            if (string.IsNullOrEmpty(refId))
            {
                _diag.Warning("Clip", "Clip has no ref attribute; skipped.", null);
                return null;
            }

            ResourceResolver.AssetInfo? assetInfo = _resolver.GetAsset(refId);
            if (!assetInfo.HasValue)
            {
                _diag.Warning("Clip", "Asset ref=" + refId + " not found in resources; skipped.", null);
                return null;
            }

            ResourceResolver.AssetInfo info = assetInfo.Value;

            // Parse offset, duration, and optional source-media start.
            string offsetStr = eltClip.GetAttribute("offset");
            string durStr = eltClip.GetAttribute("duration");
            string startStr = eltClip.GetAttribute("start");
            Timecode offset = ParseTime(offsetStr, currentPosition);
            Timecode duration = ParseTime(durStr, ProjectTimecode.FromFrames(_project, 0));
            Timecode sourceStart = ParseTime(startStr, ProjectTimecode.FromFrames(_project, 0));

            if (duration.FrameCount == 0)
            {
                _diag.Warning("Clip", "Clip has zero duration; skipped.", null);
                return null;
            }

            // Generated media cannot be imported from disk; try to re-instantiate it,
            // falling back to an offline placeholder that preserves timeline position and duration.
            if (info.IsGeneratedMedia)
            {
                return ImportGeneratedMediaClip(eltClip, track, offset, duration, sourceStart, refId, info);
            }

            // Load media from the project MediaPool or from disk.
            Media media = LoadMedia(info);
            if (media == null)
            {
                _diag.Error("Clip", "Could not load media for ref=" + refId + " path=" + info.LocalPath + ". Creating offline placeholder to preserve timeline position.", null);
                return CreateOfflinePlaceholder(track, offset, duration, info, eltClip);
            }

            // Create event with take based on track type.
            TrackEvent ev = null;
            if (track.IsVideo() && media.HasVideo())
            {
                VideoStream vStream = media.GetVideoStreamByIndex(0);
                ev = new VideoEvent(_project, offset, duration, null);
                track.Events.Add(ev);
                Take take = Take.CreateInstance(_project, vStream, true, null);
                take.Offset = sourceStart;
                ev.Takes.Add(take);
            }
            else if (track.IsAudio() && media.HasAudio())
            {
                AudioStream aStream = media.GetAudioStreamByIndex(0);
                ev = new AudioEvent(_project, offset, duration, null);
                track.Events.Add(ev);
                Take take = Take.CreateInstance(_project, aStream, true, null);
                take.Offset = sourceStart;
                ev.Takes.Add(take);
            }
            else
            {
                // Media type does not match track type. Create offline placeholder instead of
                // silently dropping — preserves timeline position and duration.
                _diag.Warning("Clip", "Media stream type mismatch (track=" + track.MediaType + ", media has video=" + media.HasVideo() + ", audio=" + media.HasAudio() + "). Creating offline placeholder.", null);
                return CreateOfflinePlaceholder(track, offset, duration, info, eltClip);
            }

            ApplyImportedClipMetadata(ev, eltClip, info.Name, refId, offset);
            ApplyAudioMetadata(ev, eltClip);
            return ev;
        }

        /// <summary>
        /// Restore event-level metadata attached to clips in FCPXML: the clip name, the
        /// disabled state and the clip note.
        /// </summary>
        private void ApplyImportedClipMetadata(TrackEvent ev, XmlElement eltClip, string assetName, string refId, Timecode offset, bool updateName = true)
        {
            if (ev == null || eltClip == null)
            {
                return;
            }

            if (updateName)
            {
                string clipName = eltClip.GetAttribute("name");
                if (!string.IsNullOrEmpty(clipName) && clipName != assetName)
                {
                    ev.Name = clipName;
                }
            }

            // FCPXML exposes "active=0" for disabled clips; map it to TrackEvent.Mute
            // without unmuting clips that are already muted.
            string active = eltClip.GetAttribute("active");
            if (active == "0")
            {
                ev.Mute = true;
            }

            string clipNote = FcpXCommon.GetClipNoteText(eltClip);
            if (!string.IsNullOrWhiteSpace(clipNote))
            {
                if (FcpXCommon.StoreImportedClipNote(ev, clipNote))
                {
                    _diag.Info("Clip", "Imported FCPXML note for ref=" + refId + " at " + offset + ".", null);
                }
                else
                {
                    _diag.Warning("Clip", "FCPXML note for ref=" + refId + " at " + offset + " could not be stored on the VEGAS event.", null);
                }
            }
        }

        /// <summary>
        /// Apply FCPXML audio hints to newly imported VEGAS audio events: the audio role
        /// becomes the track name, and srcCh selects which source channels are routed.
        /// </summary>
        private void ApplyAudioMetadata(TrackEvent ev, XmlElement eltClip)
        {
            AudioEvent audioEvent = ev as AudioEvent;
            if (audioEvent == null || eltClip == null)
            {
                return;
            }

            // Preserve the FCPXML audio role on the track name.
            string audioRole = FcpXImporter.GetTimelineRole(eltClip);
            if (!string.IsNullOrEmpty(audioRole) && audioEvent.Track != null)
            {
                audioEvent.Track.Name = "Audio - " + audioRole;
                _diag.Info("Audio", "Imported FCPXML audio role '" + audioRole + "' for event at " + audioEvent.Start + ".", null);
            }

            string srcCh = eltClip.GetAttribute("srcCh");
            if (string.IsNullOrEmpty(srcCh))
            {
                return;
            }

            int firstSourceChannel;
            int nominalChannelCount;
            int playableChannelCount;
            int desiredStereoChannel;
            if (!FcpXImporter.TryParseSrcChannelSelection(srcCh, out firstSourceChannel, out nominalChannelCount, out playableChannelCount, out desiredStereoChannel))
            {
                _diag.Warning("Audio", "Could not parse Resolve/FCPXML srcCh='" + srcCh + "' for audio event.", "Review audio channel routing after import.");
                return;
            }

            try
            {
                if (audioEvent.ActiveTake != null && audioEvent.ActiveTake.Media != null && audioEvent.ActiveTake.Media.HasAudio())
                {
                    AudioStream mediaAudio = audioEvent.ActiveTake.Media.GetAudioStreamByIndex(0);
                    int mediaChannelCount = mediaAudio == null ? 0 : mediaAudio.Channels;

                    // For multichannel media, route the selected playable channels directly,
                    // limited to the channels the media actually has.
                    if (mediaChannelCount >= 3 && desiredStereoChannel >= 0)
                    {
                        int availableChannels = mediaChannelCount - desiredStereoChannel;
                        int routedChannels = Math.Min(playableChannelCount, availableChannels);
                        if (routedChannels > 0)
                        {
                            audioEvent.ActiveTake.SetAudioChannels(desiredStereoChannel, routedChannels);
                            _diag.Info("Audio", "Mapped Resolve/FCPXML srcCh='" + srcCh + "' to audio channel range starting at " + firstSourceChannel + ".", null);
                            return;
                        }
                    }
                }

                // Otherwise map the selection to a stereo channel remapping.
                audioEvent.Channels = FcpXImporter.GetStereoChannelRemappingForSrcChannels(firstSourceChannel, playableChannelCount);
                _diag.Info("Audio", "Mapped Resolve/FCPXML srcCh='" + srcCh + "' to stereo channel remapping " + audioEvent.Channels + ".", null);
            }
            catch (Exception ex)
            {
                _diag.Warning("Audio", "Could not apply Resolve/FCPXML srcCh='" + srcCh + "': " + ex.Message, "Review audio channel routing after import.");
            }
        }

        /// <summary>
        /// Attempt to create a real VEGAS event from a Vegas-generated media resource (generator/title)
        /// using the configured MediaGeneratorImporter. Falls back to an offline placeholder if
        /// the importer is not available or cannot instantiate the media type.
        /// </summary>
        private TrackEvent ImportGeneratedMediaClip(XmlElement eltClip, Track track,
            Timecode offset, Timecode duration, Timecode sourceStart,
            string refId, ResourceResolver.AssetInfo assetInfo)
        {
            // Look up the asset element from the XML document.
            XmlElement assetElement = null;
            if (eltClip.OwnerDocument != null)
            {
                XmlNodeList assetNodes = eltClip.OwnerDocument.SelectNodes("//resources/asset");
                if (assetNodes != null)
                {
                    foreach (XmlNode node in assetNodes)
                    {
                        XmlElement candidate = node as XmlElement;
                        if (candidate != null && candidate.GetAttribute("id") == refId)
                        {
                            assetElement = candidate;
                            break;
                        }
                    }
                }
            }

            if (_generatorImporter != null && assetElement != null && _generatorImporter.IsGeneratedMediaAsset(assetElement))
            {
                try
                {
                    Media media = _generatorImporter.ImportGeneratedMedia(assetElement, _project);
                    if (media != null)
                    {
                        TrackEvent ev = null;
                        if (track.IsVideo() && media.HasVideo())
                        {
                            VideoStream vStream = media.GetVideoStreamByIndex(0);
                            ev = new VideoEvent(_project, offset, duration, null);
                            track.Events.Add(ev);
                            Take take = Take.CreateInstance(_project, vStream, true, null);
                            take.Offset = sourceStart;
                            ev.Takes.Add(take);
                        }
                        else if (track.IsAudio() && media.HasAudio())
                        {
                            AudioStream aStream = media.GetAudioStreamByIndex(0);
                            ev = new AudioEvent(_project, offset, duration, null);
                            track.Events.Add(ev);
                            Take take = Take.CreateInstance(_project, aStream, true, null);
                            take.Offset = sourceStart;
                            ev.Takes.Add(take);
                        }

                        if (ev != null)
                        {
                            ApplyImportedClipMetadata(ev, eltClip, assetInfo.Name, refId, offset);
                            ApplyAudioMetadata(ev, eltClip);
                            _diag.Info("Clip", "Generator re-instantiated for ref=" + refId + " at " + offset + ".", null);
                            return ev;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _diag.Warning("Clip", "Generator re-instantiation failed for ref=" + refId + ": " + ex.Message + ". Falling back to offline placeholder.", "Install the required generator plugin and re-import.");
                }
            }

            // Fallback: create offline placeholder.
            _diag.Warning("Clip", "Asset ref=" + refId + " is a Vegas generated media URI (" + assetInfo.Src + "). Creating offline placeholder — generator plugin not available or importer not configured.", "To restore generated media, re-create the generator in VEGAS after import.");
            return CreateOfflinePlaceholder(track, offset, duration, assetInfo, eltClip);
        }

        /// <summary>
        /// Create an offline placeholder clip for media that cannot be loaded.
        /// The placeholder preserves timeline position and duration so the editor can
        /// see the gap and relink or replace later. The event is muted and named
        /// with an "[offline] " prefix for visibility.
        /// </summary>
        private TrackEvent CreateOfflinePlaceholder(Track track, Timecode offset, Timecode duration, ResourceResolver.AssetInfo assetInfo, XmlElement eltClip)
        {
            try
            {
                TrackEvent ev;
                if (track.IsAudio())
                {
                    ev = new AudioEvent(_project, offset, duration, null);
                }
                else
                {
                    ev = new VideoEvent(_project, offset, duration, null);
                }

                ev.Mute = true;

                string offlineName = eltClip.GetAttribute("name");
                if (string.IsNullOrEmpty(offlineName))
                {
                    offlineName = assetInfo.Name;
                }
                if (string.IsNullOrEmpty(offlineName))
                {
                    offlineName = assetInfo.Id;
                }
                ev.Name = "[offline] " + offlineName;

                track.Events.Add(ev);
                ApplyImportedClipMetadata(ev, eltClip, assetInfo.Name, assetInfo.Id, offset, false);
                ApplyAudioMetadata(ev, eltClip);

                _diag.Warning("Clip", "Offline placeholder created for '" + offlineName + "' at " + offset + " duration=" + duration + ". Timeline position preserved.", "Relink or re-create the media to restore this clip.");
                return ev;
            }
            catch (Exception ex)
            {
                _diag.Error("Clip", "Could not create offline placeholder for '" + assetInfo.Name + "': " + ex.Message + ". Timeline gap will occur here.", null);
                return null;
            }
        }

        private Media LoadMedia(ResourceResolver.AssetInfo assetInfo)
        {
            if (assetInfo.IsGeneratedMedia)
            {
                return null;
            }

            string path = assetInfo.LocalPath;

            // First check if already in project media pool; avoid duplicate import.
            foreach (CalsaVel.Vegas.Media existing in _project.MediaPool)
            {
                if (string.Equals(existing.FilePath, path, StringComparison.OrdinalIgnoreCase))
                    return existing;
            }

            // Import from disk.
            if (!File.Exists(path))
            {
                _diag.Warning("Media", "File not found: " + path, null);
                return null;
            }

            try
            {
                CalsaVel.Vegas.Media media = _project.MediaPool.AddMedia(path);
                return media;
            }
            catch (Exception ex)
            {
                _diag.Error("Media", "Failed to load media: " + path + " (" + ex.Message + ")", null);
                return null;
            }
        }

        private Timecode ParseTime(string expr, Timecode fallback)
        {
            if (string.IsNullOrEmpty(expr))
                return fallback;

            if (expr == "0s")
                return ProjectTimecode.FromFrames(_project, 0);

            if (expr.EndsWith("s"))
            {
                string num = expr.Substring(0, expr.Length - 1);
                string[] parts = num.Split('/');
                if (parts.Length == 2)
                {
                    long numr, denr;
                    if (long.TryParse(parts[0], out numr) && long.TryParse(parts[1], out denr) && denr > 0)
                    {
                        double seconds = (double)numr / (double)denr;
                        return ProjectTimecode.FromSeconds(_project, seconds);
                    }
                }
                else if (parts.Length == 1)
                {
                    long wholeSeconds;
                    if (long.TryParse(parts[0], out wholeSeconds))
                    {
                        return ProjectTimecode.FromSeconds(_project, (double)wholeSeconds);
                    }
                }
            }

            _diag.Warning("Timing", "Could not parse time expression: " + expr + "; using fallback.", null);
            return fallback;
        }
    }
}
