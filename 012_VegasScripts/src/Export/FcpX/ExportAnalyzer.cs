/*
 * Scans a VEGAS project before FCPXML export and turns media, track, event, effect, transition and
 * nesting problems into CompatibilityIssue records, then wraps them in a CompatibilityReport that
 * counts them by category and builds a text summary. CompatibilityAnalyzer.Analyze clears its
 * shared issue list and runs the project, media, track and nesting passes in that order. Each pass
 * appends to that list, and the report takes a copy of it. The chosen compatibility mode and the
 * ExportContext flags decide which findings are recorded, and VegasMode suppresses most loss
 * findings. Track-level properties such as envelopes, pan and solo go straight to
 * context.Diagnostics instead of the issue list, so they never show up in the report's counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CalsaVel.Vegas;
using VegasScripts.FcpX;

namespace VegasScripts.Export.FcpX
{
    /// <summary>
    /// One finding from the analyzer: the item it concerns, where it sits, what will happen and
    /// what to do. BlocksExport marks findings that make CompatibilityReport.CanExport false.
    /// </summary>
    public class CompatibilityIssue
    {
        public CompatibilityIssueType Type { get; set; }
        public string ItemName { get; set; }
        public string ItemLocation { get; set; }
        public string Description { get; set; }
        public string Recommendation { get; set; }
        public bool BlocksExport { get; set; }

        /// <summary>
        /// blocks defaults to false, so only callers that pass true create blocking issues; in this
        /// file those are only the missing and offline media checks.
        /// </summary>
        public CompatibilityIssue(CompatibilityIssueType type, string itemName, string location, 
            string description, string recommendation, bool blocks = false)
        {
            Type = type;
            ItemName = itemName;
            ItemLocation = location;
            Description = description;
            Recommendation = recommendation;
            BlocksExport = blocks;
        }
    }

    /// <summary>
    /// Holds one project, mode and context for its lifetime; Analyze can be called repeatedly
    /// because it clears the accumulated list first.
    /// </summary>
    public class CompatibilityAnalyzer
    {
        private readonly Project project;
        private readonly VegasScripts.FcpX.FcpXmlCompatibilityMode mode;
        private readonly ExportContext context;
        /// <summary>
        /// Shared accumulator written by every Analyze* pass and reset at the start of each Analyze
        /// call.
        /// </summary>
        private readonly System.Collections.Generic.List<CompatibilityIssue> issues;

        public CompatibilityAnalyzer(Project project, VegasScripts.FcpX.FcpXmlCompatibilityMode mode, ExportContext context)
        {
            this.project = project;
            this.mode = mode;
            this.context = context;
            this.issues = new System.Collections.Generic.List<CompatibilityIssue>();
        }

        public CompatibilityReport Analyze()
        {
            // Clearing here keeps a second Analyze call from repeating the first run's issues; the
            // report built below copies the list, so earlier reports are not affected.
            issues.Clear();
            AnalyzeProjectProperties();
            AnalyzeMedia();
            AnalyzeTracks();
            AnalyzeNesting();
            return new CompatibilityReport(issues, mode);
        }

        private void AnalyzeProjectProperties()
        {
        }

        private void AnalyzeMedia()
        {
            int offlineCount = 0;
            int missingCount = 0;

            foreach (Media media in project.MediaPool)
            {
                // Generated media is skipped because it has no backing file. For all other media
                // an issue is raised only when the file path does not exist on disk, and the
                // offline flag picks between the two issue types. Both are created as blocking, so
                // any one of them makes the report's CanExport false.
                if (!VegasCommon.IsMediaGenerated(media) && !File.Exists(media.FilePath))
                {
                    if (media.IsOffline())
                    {
                        offlineCount++;
                        issues.Add(new CompatibilityIssue(
                            CompatibilityIssueType.MediaOffline,
                            media.FilePath,
                            FcpXmlLocalizedText.Export("Diagnostic_Export_77DC7A5C8A0C"),
                            FcpXmlLocalizedText.Export("Diagnostic_Export_16E3D85E50E8"),
                            FcpXmlLocalizedText.Export("Diagnostic_Export_91209D42AEDA"),
                            true
                        ));
                    }
                    else
                    {
                        missingCount++;
                        issues.Add(new CompatibilityIssue(
                            CompatibilityIssueType.MediaNotFound,
                            media.FilePath,
                            FcpXmlLocalizedText.Export("Diagnostic_Export_77DC7A5C8A0C"),
                            FcpXmlLocalizedText.Export("Diagnostic_Export_C321A855333C"),
                            FcpXmlLocalizedText.Export("Diagnostic_Export_93DE2BBAF20C"),
                            true
                        ));
                    }
                }
            }
        }

        private void AnalyzeTracks()
        {
            // 1-based count in the order the Tracks collection yields tracks, used in location
            // text; it is independent of track.DisplayIndex, which the track-property diagnostics
            // use instead.
            int trackIndex = 0;
            foreach (Track track in project.Tracks)
            {
                trackIndex++;
                AnalyzeTrackProperties(track);

                // Name and location are computed once per event and shared by every check below,
                // so all issues for one event point at the same place.
                foreach (TrackEvent trackEvent in track.Events)
                {
                    string eventName = GetEventName(trackEvent);
                    string eventLocation = BuildEventLocation(track, trackIndex, trackEvent, eventName);
                    AnalyzeGeneratedMedia(trackEvent, eventName, eventLocation);

                    // Video events get effect and pan/crop checks, audio events only effect
                    // checks; an event that is neither is still checked for generated media and
                    // transitions.
                    if (trackEvent.IsVideo())
                    {
                        VideoEvent videoEvent = (VideoEvent)trackEvent;
                        AnalyzeEffects(videoEvent.Effects, eventName, eventLocation);
                        AnalyzePanCrop(videoEvent, eventName, eventLocation);
                    }
                    else if (trackEvent.IsAudio())
                    {
                        AudioEvent audioEvent = (AudioEvent)trackEvent;
                        AnalyzeEffects(audioEvent.Effects, eventName, eventLocation);
                    }

                    // A transition issue needs both a fade whose transition is a plugin Effect and
                    // SimplifyTransitions turned on. It is recorded as non-blocking in every mode,
                    // including VegasMode.
                    if (HasCustomTransitionPlugin(trackEvent) && context.SimplifyTransitions)
                    {
                        issues.Add(new CompatibilityIssue(
                            CompatibilityIssueType.TransitionWillBeSimplified,
                            eventName,
                            eventLocation,
                            FcpXmlLocalizedText.Export("Diagnostic_Export_62CB9839E9F9", FcpXmlModeSelector.GetLocalizedModeName(mode)),
                            FcpXmlLocalizedText.Export("Diagnostic_Export_CDE057D3483E"),
                            false
                        ));
                    }
                }

                // Track-level effects are checked after all of the track's events, so their issues
                // follow that track's event issues in the report.
                AnalyzeTrackEffects(track, trackIndex);
            }
        }

        /// <summary>
        /// Reports track properties that FCPXML cannot carry directly; results go to
        /// context.Diagnostics as info or warnings rather than to the issue list.
        /// </summary>
        private void AnalyzeTrackProperties(Track track)
        {
            // This early return for missing diagnostics also covers AddTrackPropertyDiagnostic,
            // which dereferences context.Diagnostics without its own check.
            if (track == null || context == null || context.Diagnostics == null)
            {
                return;
            }

            if (track.Envelopes.FindByType(EnvelopeType.Fader) != null)
            {
                context.Diagnostics.AddInfo(
                    FcpXmlLocalizedText.Export("Diagnostic_Export_8F16A4129295", track.DisplayIndex),
                    null,
                    null,
                    DiagnosticCode.Success
                );
            }

            Envelope trackVolumeEnvelope = track.Envelopes.FindByType(EnvelopeType.Volume);
            if (trackVolumeEnvelope != null)
            {
                context.Diagnostics.AddInfo(
                    FcpXmlLocalizedText.Export("Diagnostic_Export_15D44EC7D8B9", track.DisplayIndex),
                    null,
                    null,
                    DiagnosticCode.Success
                );

                // Warns only outside VegasMode and only when at least one volume point uses a
                // non-linear curve; an envelope whose points are all Linear gets just the info
                // line above.
                if (mode != FcpXmlCompatibilityMode.VegasMode && trackVolumeEnvelope.Points.Any(point => point.Curve != CurveType.Linear))
                {
                    context.Diagnostics.AddWarning(
                        "Audio volume envelope curves on track " + track.DisplayIndex + " were mapped to the closest standard FCPXML interpolation.",
                        "audio volume automation",
                        "Keyframe times and gain values are preserved; VEGAS logarithmic, cubic, and hold curves do not have exact FCPXML equivalents.",
                        DiagnosticCode.Success
                    );
                }
            }

            AudioTrack audioTrack = track as AudioTrack;
            // Any non-zero pan value counts, so -0.25 and 0.1 both trigger the diagnostic, while
            // exactly 0.0f does not.
            if (audioTrack != null && audioTrack.PanX != 0.0f)
            {
                AddTrackPropertyDiagnostic(
                    string.Format("Track pan for track {0} preserved in VegasMode metadata.", track.DisplayIndex),
                    string.Format("Track pan for track {0} has no FCPXML equivalent and will be lost.", track.DisplayIndex)
                );
            }

            if (track.Envelopes.FindByType(EnvelopeType.Pan) != null)
            {
                AddTrackPropertyDiagnostic(
                    string.Format("Track pan envelope for track {0} preserved in VegasMode metadata.", track.DisplayIndex),
                    string.Format("Track pan envelope for track {0} has no FCPXML equivalent and will be lost.", track.DisplayIndex)
                );
            }

            if (track.Envelopes.FindByType(EnvelopeType.Mute) != null)
            {
                AddTrackPropertyDiagnostic(
                    string.Format("Track mute envelope for track {0} preserved in VegasMode metadata.", track.DisplayIndex),
                    string.Format("Track mute envelope for track {0} has no FCPXML equivalent and will be lost.", track.DisplayIndex)
                );
            }

            if (track.Solo)
            {
                AddTrackPropertyDiagnostic(
                    string.Format("Track solo for track {0} preserved in VegasMode metadata.", track.DisplayIndex),
                    string.Format("Track solo for track {0} has no FCPXML equivalent and will be lost.", track.DisplayIndex)
                );
            }
        }

        /// <summary>
        /// Chooses a message by mode: VegasMode records the preserved message as info, and every
        /// other mode records the loss message as a warning. Callers must ensure that
        /// context.Diagnostics is non-null.
        /// </summary>
        private void AddTrackPropertyDiagnostic(string vegasModeMessage, string lossMessage)
        {
            if (mode == FcpXmlCompatibilityMode.VegasMode)
            {
                context.Diagnostics.AddInfo(vegasModeMessage, null, null, DiagnosticCode.Success);
            }
            else
            {
                context.Diagnostics.AddWarning(lossMessage, null, null, DiagnosticCode.Success);
            }
        }

        private void AnalyzeGeneratedMedia(TrackEvent trackEvent, string eventName, string location)
        {
            // The null-conditional handles events with no active take. The method then returns
            // unless the media is generated and the context asks for generated media to be
            // omitted.
            Media sourceMedia = trackEvent.ActiveTake?.Media;

            if (sourceMedia == null || !VegasCommon.IsMediaGenerated(sourceMedia) ||
                context == null || !context.ShouldOmitGeneratedMedia())
            {
                return;
            }

            issues.Add(new CompatibilityIssue(
                CompatibilityIssueType.FeatureWillBeLost,
                eventName,
                location,
                FcpXmlLocalizedText.Export("Diagnostic_Export_1D57F0D9784C", FcpXmlModeSelector.GetLocalizedModeName(mode)),
                FcpXmlLocalizedText.Export("Diagnostic_Export_3CC02E25D9CF"),
                false
            ));
        }

        /// <summary>
        /// OFX effects raise EffectNotSupported only outside VegasMode and with SimplifyEffects on.
        /// A non-OFX effect outside the standard list raises EffectWillBeSimplified whenever
        /// SimplifyEffects is on, regardless of mode. Standard effects, and any effect when
        /// SimplifyEffects is off, produce nothing.
        /// </summary>
        private void AnalyzeEffects(Effects effects, string eventName, string location)
        {
            foreach (Effect effect in effects)
            {
                if (effect.IsOFX)
                {
                    if (mode != FcpXmlCompatibilityMode.VegasMode && context.SimplifyEffects)
                    {
                        issues.Add(new CompatibilityIssue(
                            CompatibilityIssueType.EffectNotSupported,
                            FcpXmlLocalizedText.Export("Diagnostic_Export_365DE584D8AA", eventName, effect.PlugIn.Name),
                            location,
                            FcpXmlLocalizedText.Export("Diagnostic_Export_B0BF5F07D59D", FcpXmlModeSelector.GetLocalizedModeName(mode)),
                            FcpXmlLocalizedText.Export("Diagnostic_Export_9A49D6246354"),
                            false
                        ));
                    }
                }
                else if (context.SimplifyEffects && !IsStandardEffect(effect))
                {
                    issues.Add(new CompatibilityIssue(
                        CompatibilityIssueType.EffectWillBeSimplified,
                        FcpXmlLocalizedText.Export("Diagnostic_Export_365DE584D8AA", eventName, effect.PlugIn.Name),
                        location,
                        FcpXmlLocalizedText.Export("Diagnostic_Export_92FEDA9F35F4"),
                        FcpXmlLocalizedText.Export("Diagnostic_Export_AA121D1FD4C7"),
                        false
                    ));
                }
            }
        }

        /// <summary>
        /// Raises one non-blocking EffectNotSupported issue per track effect, located by track
        /// rather than by event.
        /// </summary>
        private void AnalyzeTrackEffects(Track track, int trackIndex)
        {
            if (track == null || track.Effects == null || track.Effects.Count == 0 || mode == FcpXmlCompatibilityMode.VegasMode)
            {
                return;
            }

            // When a context exists, issues are recorded only if effects will be either omitted or
            // simplified; with both options off nothing is added. A null context skips this check
            // and falls through to reporting.
            if (context != null && !context.OmitUnsupportedEffects && !context.SimplifyEffects)
            {
                return;
            }

            int effectIndex = 0;
            foreach (Effect effect in track.Effects)
            {
                effectIndex++;
                string effectName = GetEffectName(effect);
                issues.Add(new CompatibilityIssue(
                    CompatibilityIssueType.EffectNotSupported,
                    FcpXmlLocalizedText.Export("Diagnostic_Export_263754CFE405", effectName),
                    BuildTrackLocation(track, trackIndex),
                    FcpXmlLocalizedText.Export("Diagnostic_Export_709DEA3B4CAA", effectName, FcpXmlModeSelector.GetLocalizedModeName(mode)),
                    FcpXmlLocalizedText.Export("Diagnostic_Export_BCEC91D4D430"),
                    false));
            }
        }

        /// <summary>
        /// Skipped in VegasMode and for events whose pan/crop export type is ExportNotSet.
        /// Otherwise an issue is raised only when FcpXmlSpatialInterop reports that the event's
        /// spatial settings cannot be exported.
        /// </summary>
        private void AnalyzePanCrop(VideoEvent videoEvent, string eventName, string location)
        {
            if (videoEvent == null || mode == FcpXmlCompatibilityMode.VegasMode)
            {
                return;
            }

            PanCropExport exportType = VegasScripts.VegasCommon.GetPanCropExportType(videoEvent);
            if (exportType == PanCropExport.ExportNotSet)
            {
                return;
            }

            if (!FcpXmlSpatialInterop.CanExport(videoEvent, project))
            {
                issues.Add(new CompatibilityIssue(
                    CompatibilityIssueType.FeatureWillBeLost,
                    eventName,
                    location,
                    FcpXmlLocalizedText.Export("Diagnostic_Export_3F577C2D4D6D", FcpXmlModeSelector.GetLocalizedModeName(mode)),
                    FcpXmlLocalizedText.Export("Diagnostic_Export_BE2ADF9E61C6"),
                    false
                ));
            }
        }

        private void AnalyzeNesting()
        {
            int maxDepth = AnalyzeNestingDepth(project.Tracks, 0);
            // Both conditions must hold: depth above the context limit and flattening enabled.
            // Example: one top-level event using a .veg file gives depth 1; with MaxNestingDepth 0
            // and FlattenNesting on an issue is added, and with MaxNestingDepth 1 none is.
            if (maxDepth > context.MaxNestingDepth && context.FlattenNesting)
            {
                issues.Add(new CompatibilityIssue(
                    CompatibilityIssueType.NestingWillBeFlattenened,
                    FcpXmlLocalizedText.Export("Diagnostic_Export_E73CDA6C49FB"),
                    FcpXmlLocalizedText.Export("Diagnostic_Export_985959785319"),
                    FcpXmlLocalizedText.Export("Diagnostic_Export_9128912CE43F", maxDepth, context.MaxNestingDepth, FcpXmlModeSelector.GetLocalizedModeName(mode)),
                    FcpXmlLocalizedText.Export("Diagnostic_Export_7AB1C82BD01D"),
                    false
                ));
            }
        }

        /// <summary>
        /// Looks only at the given tracks and does not open nested projects. The result is
        /// currentDepth when no event uses a .veg file and currentDepth + 1 when at least one does.
        /// </summary>
        private int AnalyzeNestingDepth(Tracks tracks, int currentDepth)
        {
            int maxDepth = currentDepth;

            foreach (Track track in tracks)
            {
                foreach (TrackEvent trackEvent in track.Events)
                {
                    if (trackEvent.ActiveTake != null && trackEvent.ActiveTake.Media != null)
                    {
                        Media media = trackEvent.ActiveTake.Media;
                        if (IsNestedProject(media))
                        {
                            maxDepth = Math.Max(maxDepth, currentDepth + 1);
                        }
                    }
                }
            }

            return maxDepth;
        }

        /// <summary>
        /// Identifies nested projects purely by file extension, compared case-insensitively so
        /// ".VEG" and ".veg" both match; null media or an empty path returns false.
        /// </summary>
        private bool IsNestedProject(Media media)
        {
            if (media == null || string.IsNullOrEmpty(media.FilePath))
                return false;

            string extension = Path.GetExtension(media.FilePath);
            return string.Equals(extension, ".veg", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches substrings against a fixed list, so a plugin named "Fast Gaussian Blur v2"
        /// counts as standard. string.Contains is case-sensitive here, so "gaussian blur" does not
        /// match.
        /// </summary>
        private bool IsStandardEffect(Effect effect)
        {
            string[] standardEffects = new string[]
            {
                "Color Corrector",
                "Brightness and Contrast",
                "Gaussian Blur",
                "Levels"
            };

            string effectName = effect.PlugIn.Name;
            foreach (string stdEffect in standardEffects)
            {
                if (effectName.Contains(stdEffect))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True when either the fade-in or the fade-out carries a transition that is an Effect with
        /// a plugin; a null event, or fades without transitions, give false.
        /// </summary>
        private static bool HasCustomTransitionPlugin(TrackEvent trackEvent)
        {
            if (trackEvent == null)
                return false;

            return HasTransitionPlugin(trackEvent.FadeIn) || HasTransitionPlugin(trackEvent.FadeOut);
        }

        private static bool HasTransitionPlugin(Fade fade)
        {
            if (fade == null || fade.Transition == null)
                return false;

            Effect transitionEffect = fade.Transition as Effect;
            return transitionEffect != null && transitionEffect.PlugIn != null;
        }

        /// <summary>
        /// Falls back in this order: plugin name, then effect description, then a localized
        /// placeholder, which is also returned for a null effect.
        /// </summary>
        private static string GetEffectName(Effect effect)
        {
            if (effect == null)
            {
                return FcpXmlLocalizedText.Export("Diagnostic_Export_330C25294942");
            }

            if (effect.PlugIn != null && !string.IsNullOrEmpty(effect.PlugIn.Name))
            {
                return effect.PlugIn.Name;
            }

            if (!string.IsNullOrEmpty(effect.Description))
            {
                return effect.Description;
            }

            return FcpXmlLocalizedText.Export("Diagnostic_Export_330C25294942");
        }

        /// <summary>
        /// Includes the track name when it is non-empty; otherwise the location is built from the
        /// 1-based trackIndex alone.
        /// </summary>
        private static string BuildTrackLocation(Track track, int trackIndex)
        {
            if (track != null && !string.IsNullOrEmpty(track.Name))
            {
                return FcpXmlLocalizedText.Export("Diagnostic_Export_AD63EF1B286E", trackIndex, track.Name);
            }

            return FcpXmlLocalizedText.Export("Diagnostic_Export_7CD9419BFC25", trackIndex);
        }

        /// <summary>
        /// Chooses one of four localized formats by which of eventName and mediaPath are non-empty.
        /// For example, eventName "Take 1" with no media path gives the EventLocationClip form with
        /// the track location and the event start.
        /// </summary>
        private static string BuildEventLocation(Track track, int trackIndex, TrackEvent trackEvent, string eventName)
        {
            string mediaPath = GetMediaPath(trackEvent);
            string trackLocation = BuildTrackLocation(track, trackIndex);

            if (!string.IsNullOrEmpty(eventName) && !string.IsNullOrEmpty(mediaPath))
            {
                return FcpXmlLocalizedText.Export("EventLocationClipMedia", trackLocation, trackEvent.Start, eventName, mediaPath);
            }

            if (!string.IsNullOrEmpty(eventName))
            {
                return FcpXmlLocalizedText.Export("EventLocationClip", trackLocation, trackEvent.Start, eventName);
            }

            if (!string.IsNullOrEmpty(mediaPath))
            {
                return FcpXmlLocalizedText.Export("EventLocationMedia", trackLocation, trackEvent.Start, mediaPath);
            }

            return FcpXmlLocalizedText.Export("EventLocation", trackLocation, trackEvent.Start);
        }

        /// <summary>
        /// Returns null rather than throwing when the event, its active take or the take's media is
        /// missing.
        /// </summary>
        private static string GetMediaPath(TrackEvent trackEvent)
        {
            if (trackEvent == null || trackEvent.ActiveTake == null || trackEvent.ActiveTake.Media == null)
            {
                return null;
            }

            return trackEvent.ActiveTake.Media.FilePath;
        }

        /// <summary>
        /// The take name is used whenever it is non-null, even if it is empty; BuildEventLocation
        /// then treats an empty name as absent. Without a take name the media file name is used,
        /// and with neither the name is built from the event start time.
        /// </summary>
        private string GetEventName(TrackEvent trackEvent)
        {
            if (trackEvent.ActiveTake != null && trackEvent.ActiveTake.Name != null)
                return trackEvent.ActiveTake.Name;

            if (trackEvent.ActiveTake != null && trackEvent.ActiveTake.Media != null)
                return Path.GetFileName(trackEvent.ActiveTake.Media.FilePath);

            return FcpXmlLocalizedText.Export("Diagnostic_Export_EC32C77CD2FC", trackEvent.Start);
        }
    }

    /// <summary>
    /// Fixed snapshot of one analysis: the issues, mode and time, plus counts that LINQ derives
    /// from the issue list on each read.
    /// </summary>
    public class CompatibilityReport
    {
        public System.Collections.Generic.IReadOnlyList<CompatibilityIssue> Issues { get; private set; }
        public VegasScripts.FcpX.FcpXmlCompatibilityMode Mode { get; private set; }
        public DateTime AnalysisTime { get; private set; }
        public PreExportLossSummary LossSummary { get; private set; }

        public int TotalIssues => Issues.Count;
        /// <summary>
        /// These counts are recomputed on every read; the report stores only the issue list.
        /// </summary>
        public int BlockingIssues => Issues.Count(i => i.BlocksExport);
        public int EffectIssues => Issues.Count(i => i.Type == CompatibilityIssueType.EffectNotSupported
            || i.Type == CompatibilityIssueType.EffectWillBeSimplified);
        public int TransitionIssues => Issues.Count(i => i.Type == CompatibilityIssueType.TransitionNotSupported
            || i.Type == CompatibilityIssueType.TransitionWillBeSimplified);
        public int MediaIssues => Issues.Count(i => i.Type == CompatibilityIssueType.MediaOffline
            || i.Type == CompatibilityIssueType.MediaNotFound);
        public int NestingIssues => Issues.Count(i => i.Type == CompatibilityIssueType.NestingTooDeep
            || i.Type == CompatibilityIssueType.NestingWillBeFlattenened);
        public int FeatureLossIssues => Issues.Count(i => i.Type == CompatibilityIssueType.FeatureWillBeLost);
        /// <summary>
        /// A subset of FeatureLossIssues: the feature-loss issues whose description or item name
        /// contains "Generated media" in any case. Null text is treated as empty and never matches.
        /// </summary>
        public int GeneratedMediaIssues => Issues.Count(i => i.Type == CompatibilityIssueType.FeatureWillBeLost
            && ((i.Description ?? string.Empty).IndexOf("Generated media", StringComparison.OrdinalIgnoreCase) >= 0
                || (i.ItemName ?? string.Empty).IndexOf("Generated media", StringComparison.OrdinalIgnoreCase) >= 0));

        /// <summary>
        /// Only blocking issues stop export; HasWarnings is true for any issue at all, blocking or
        /// not.
        /// </summary>
        public bool CanExport => BlockingIssues == 0;
        public bool HasWarnings => TotalIssues > 0;

        public CompatibilityReport(System.Collections.Generic.List<CompatibilityIssue> issues, VegasScripts.FcpX.FcpXmlCompatibilityMode mode)
        {
            // Copies the analyzer's list before wrapping it read-only, so a later Analyze call
            // that clears the analyzer's list leaves this report unchanged.
            Issues = new System.Collections.Generic.List<CompatibilityIssue>(issues).AsReadOnly();
            Mode = mode;
            AnalysisTime = DateTime.Now;
            // Runs last because it receives this partly built report: Issues and Mode are already
            // set, but LossSummary is still null while FromCompatibilityReport runs.
            LossSummary = VegasScripts.FcpX.PreExportLossSummary.FromCompatibilityReport(this);
        }

        public string GenerateSummary()
        {
            // With no issues the summary is the single mode line. Otherwise it lists the header,
            // the total, one line per non-zero category, any loss summary, and a closing line
            // chosen by whether blocking issues exist.
            if (TotalIssues == 0)
            {
                return FcpXmlLocalizedText.Export("Diagnostic_Export_635E3C1943DC", FcpXmlModeSelector.GetLocalizedModeName(Mode));
            }

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_2B71A90CCDFF", FcpXmlModeSelector.GetLocalizedModeName(Mode)));
            sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_84FC80613184", TotalIssues));

            if (MediaIssues > 0)
                sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_6CB544425EEB", MediaIssues));
            if (EffectIssues > 0)
                sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_9EB4DA11E225", EffectIssues));
            if (TransitionIssues > 0)
                sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_090841BE248F", TransitionIssues));
            if (NestingIssues > 0)
                sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_42F9D27D02E1", NestingIssues));
            if (GeneratedMediaIssues > 0)
                sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_324730B46B6B", GeneratedMediaIssues));
            // Never negative, because generated-media issues are counted among the feature-loss
            // ones. For example, 3 feature-loss issues of which 1 is generated media print 1
            // generated and 2 other.
            int otherFeatureLossCount = FeatureLossIssues - GeneratedMediaIssues;
            if (otherFeatureLossCount > 0)
                sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_452AA0CE1F4B", otherFeatureLossCount));

            // A blank line separates the loss summary from the category counts.
            if (LossSummary != null && LossSummary.HasAnyLoss)
            {
                sb.AppendLine();
                sb.AppendLine(LossSummary.GetUserMessage(Mode));
            }

            if (BlockingIssues > 0)
                sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_3811A85CCF51", BlockingIssues));
            else
                sb.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_6272ED578848"));

            // Removes every U+FFFD replacement character from the finished text, including any
            // that come from the localized strings or the loss summary.
            return sb.ToString().Replace("\uFFFD", string.Empty);
        }

        /// <summary>
        /// Deferred LINQ filter over the read-only list; each enumeration checks the issue types
        /// again.
        /// </summary>
        public System.Collections.Generic.IEnumerable<CompatibilityIssue> GetIssuesByType(CompatibilityIssueType type)
        {
            return Issues.Where(i => i.Type == type);
        }
    }
}
