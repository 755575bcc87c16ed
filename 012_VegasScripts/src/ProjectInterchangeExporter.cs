/*
 * Adds commands to Vegas that export the open project to Premiere/After Effects, Final Cut Pro 7
 * XML or FCPXML. GetCustomCommands registers one archive type per format in the shared
 * ArchiveTypeRegistry, and each type carries a factory that builds the format's IExporter. It then
 * returns either the legacy save-dialog commands or the archive commands. Whichever command runs,
 * the exporter is obtained and ExportAll feeds it media bins and items, timeline events, markers
 * and regions before calling Export. The instance fields hold the state of one export run: the
 * exporter, the logger, the set of exported media IDs and a pending FCPXML selection. Entry points
 * set these fields before exporting and clear them afterwards, and features the export cannot
 * carry over are written to the log.
 */
using ProjectInterchange.Resources.Import;
using ProjectInterchange.Resources.Export;
using CalsaVel.RaldaVo.Archive;
using CalsaVel.Vegas;
using CalsaVel.Vegas.VegasUtilities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VegasScripts.FcpX;
using VegasScripts.Export.FcpX;

namespace VegasScripts
{
    /// <summary>
    /// Exports current project as an <see cref="IExporter"/>.
    /// </summary>
    public class ProjectInterchangeExporter : ICustomCommandModule
    {
        /// <summary>
        /// Settings key read in GetCustomCommands. When it is stored as true, the legacy commands
        /// are returned instead of the archive commands. When the key is missing, false is written
        /// and saved.
        /// </summary>
        private static readonly string prefName_useOldCmds = "UseVegas12Commands";
        /// <summary>
        /// Settings key read by the fcpx exporter factory. A stored value replaces the selection's
        /// EmbedDiagnosticsComment default, and any read failure keeps that default.
        /// </summary>
        private static readonly string prefName_embedDiagnosticsComment = "EmbedFcpxmlDiagnosticsComment";
        /// <summary>
        /// Binds one project and one undo name so that exporters can receive undo block creation
        /// and disposal as two parameterless delegates.
        /// </summary>
        private class UndoBlockFactory
        {
            private UndoBlock undoExport;
            private string undoBlockName;
            private Project myProject;

            public UndoBlockFactory(Project project, string undoBlockName)
            {
                myProject = project;
                this.undoBlockName = undoBlockName;
            }
            public void CreateUndoBlock()
            {
                undoExport = new UndoBlock(myProject, undoBlockName);
            }
            public void DisposeUndoBlock()
            {
                // The null check lets DisposeUndoBlock run safely when CreateUndoBlock was never
                // called. This happens in the ExecuteSteps path, where only the exporter decides
                // whether to create a block.
                if (undoExport != null)
                {
                    undoExport.Dispose();
                }
            }
        }
        private Vegas myVegas;
        /// <summary>
        /// Exporter for the current run, returned by the getExporter delegate. ExportAll and the
        /// media and sequence walkers call into it, and TryGetFcpXmlExporterMode inspects it to
        /// decide whether generated media is kept.
        /// </summary>
        private IExporter exporter;
        // Media IDs are already proccessed.
        private List<uint> exportedMediaIDs = new List<uint>();
        /// <summary>
        /// Target for the ignored-feature log entries. Each export entry point sets it, so
        /// ProjectLogIgnored, MediaLogIgnored, TrackLogIgnored and EventLogIgnored work only while
        /// an export is running.
        /// </summary>
        private LogFile logger;
        /// <summary>
        /// Holds the FCPXML selection made in the save dialog or built from archive choices until
        /// the fcpx factory takes it. The field is needed because the ExporterDelegate parameters
        /// cannot carry a selection. TakePendingFcpXmlExportSelection consumes it once.
        /// </summary>
        private FcpXmlExportSelection pendingFcpXmlExportSelection;
        /// <summary>
        /// Loaded lazily by GetGlobalSettings and reused for the lifetime of the module.
        /// </summary>
        private XmlSettings m_settings;

        /// <summary>
        /// Cancellation is signalled through the exception message. ExecuteSteps throws an
        /// Exception with this text when no exporter is produced. HandleInvokedInternal compares
        /// ex.Message with it and logs a cancellation instead of a stack trace.
        /// </summary>
        public const string ExportCancelledExceptionMsg = "cancelled";

        public static Type CanonicalFcpXmlExporterType
        {
            get { return typeof(FcpxmlExporterAdapter); }
        }

        /// <summary>
        /// Compares the exact runtime type, so an instance of a subclass of FcpxmlExporterAdapter
        /// returns false.
        /// </summary>
        public static bool IsCanonicalFcpXmlExporter(IExporter candidate)
        {
            return candidate != null && candidate.GetType() == CanonicalFcpXmlExporterType;
        }

        /// <summary>
        /// Starts from the selection's own options. ResolveSafe mode additionally turns on
        /// CancelBeforeWriteOnPreflightLoss. A non-null override replaces EmbedDiagnosticsComment,
        /// while a null override keeps the selection's value. A null selection throws
        /// ArgumentNullException before anything is built.
        /// </summary>
        public static ExportOptions CreateFcpXmlExportOptions(FcpXmlExportSelection selection, bool? embedDiagnosticsCommentOverride = null)
        {
            if (selection == null)
            {
                throw new ArgumentNullException("selection");
            }

            ExportOptions options = selection.CreateOptions();
            if (selection.Mode == FcpXmlCompatibilityMode.ResolveSafe)
            {
                options.CancelBeforeWriteOnPreflightLoss = true;
            }

            if (embedDiagnosticsCommentOverride.HasValue)
            {
                options.EmbedDiagnosticsComment = embedDiagnosticsCommentOverride.Value;
            }

            return options;
        }

        internal static IExporter CreateFcpXmlExporter(
            string outputFile,
            Vegas vegas,
            Project project,
            LogCallback log,
            FcpXmlExportSelection selection,
            bool? embedDiagnosticsCommentOverride,
            Action createUndoBlock,
            Action disposeUndoBlock)
        {
            ExportOptions options = CreateFcpXmlExportOptions(selection, embedDiagnosticsCommentOverride);
            // When the options cancel on preflight loss, the confirm callback is set to return
            // true for every summary and mode, so no extra question is asked at write time.
            if (options.CancelBeforeWriteOnPreflightLoss)
            {
                options.ConfirmBeforeWriteOnPreflightLoss = (summary, mode) => true;
            }

            return new FcpxmlExporterAdapter(outputFile, vegas, project, log, options, createUndoBlock, disposeUndoBlock);
        }

        /// <summary>
        /// For callers that know only a mode. It builds a selection from the mode, the mode's
        /// default export version and outputFile as its path. It passes a null override, so the
        /// selection's diagnostics-comment default stays in effect.
        /// </summary>
        public static IExporter CreateFcpXmlExporter(
            string outputFile,
            Vegas vegas,
            Project project,
            LogCallback log,
            FcpXmlCompatibilityMode mode,
            Action createUndoBlock,
            Action disposeUndoBlock)
        {
            FcpXmlExportSelection selection = new FcpXmlExportSelection(
                mode,
                FcpXmlModeSelector.GetDefaultExportVersion(mode),
                outputFile);
            return CreateFcpXmlExporter(outputFile, vegas, project, log, selection, null, createUndoBlock, disposeUndoBlock);
        }

        /// <summary>
        /// Uses an 'as' cast, so subclasses of FcpxmlExporterAdapter also report their mode. For
        /// any other exporter it returns false and sets the out value to Balanced, which callers
        /// ignore because they test the return value first.
        /// </summary>
        internal static bool TryGetFcpXmlExporterMode(IExporter candidate, out FcpXmlCompatibilityMode mode)
        {
            FcpxmlExporterAdapter fcpXmlExporter = candidate as FcpxmlExporterAdapter;
            if (fcpXmlExporter != null)
            {
                mode = fcpXmlExporter.Mode;
                return true;
            }

            mode = FcpXmlCompatibilityMode.Balanced;
            return false;
        }

        // Called by Vegas to init the module.
        public void InitializeModule(Vegas vegas)
        {
            myVegas = vegas;
        }

        // Called by Vegas to obtain a list of CustomCommands.
        public System.Collections.ICollection GetCustomCommands()
        {
            // The legacy commands look up their archive type in the registry only when clicked, so
            // they use the entries registered below.
            var oldCmdFcp7 = new CustomCommand(CommandCategory.Media, "Final Cut Pro 7 Export");
            oldCmdFcp7.Invoked += (sender, args) => { HandleInvokedInternal(ArchiveTypeRegistry.Instance["fcp7"]); };
            var oldCmdAe = new CustomCommand(CommandCategory.Media, "After Effects Export");
            oldCmdAe.Invoked += (sender, args) => { HandleInvokedInternal(ArchiveTypeRegistry.Instance["premiere"]); };
            var oldCmdFcpX = new CustomCommand(CommandCategory.Media, "Final Cut Pro X Export");
            oldCmdFcpX.Invoked += (sender, args) => { HandleInvokedInternal(ArchiveTypeRegistry.Instance["fcpx"]); };

            // Fills the shared registry under the keys "premiere", "fcp7" and "fcpx". Each call of
            // GetCustomCommands replaces any earlier entries with types owned by this instance.
            ArchiveTypeRegistry.Instance["premiere"] = new ArchiveType(this)
            {
                Ext = ".prproj",
                Title = "Premiere/After Effects (*.prproj)",
                DialogLabel = "Adobe Premiere",
                Undo = "ExportAfterEffects",
                GetExporter = (string outFile, Vegas vegas, Project project, LogCallback log, Action createUndoBlock, Action disposeUndoBlock) =>
                {
                    return new AEExporter(outFile, vegas, project, log, createUndoBlock, disposeUndoBlock);
                }
            };

            ArchiveTypeRegistry.Instance["fcp7"] = new ArchiveType(this)
            {
                Ext = ".xml",
                Title = "Final Cut Pro 7/DaVinci Resolve (*.xml)",
                DialogLabel = "Final Cut Pro 7 XML",
                Undo = "ExportFCP7",
                GetExporter = (string outFile, Vegas vegas, Project project, LogCallback log, Action createUndoBlock, Action disposeUndoBlock) =>
                {
                    return new Fcp7Exporter(outFile, vegas, project, log, createUndoBlock, disposeUndoBlock);
                }
            };

            // Only the FCPXML type sets MediaManagement_CopySourceFiles. ExecuteSteps checks this
            // flag to choose the "-" media file namer.
            ArchiveTypeRegistry.Instance["fcpx"] = new ArchiveType(this)
            {
                Ext = ".fcpxml",
                Title = "Final Cut Pro X (*.fcpxml)",
                DialogLabel = "Final Cut Pro X XML",
                Undo = "ExportFcpX",
                Flags = ArchiveProjectFlags.MediaManagement_CopySourceFiles,
                GetExporter = (string outFile, Vegas vegas, Project project, LogCallback log, Action createUndoBlock, Action disposeUndoBlock) =>
                {
                    // A pending selection whose path matches outFile is preferred. Otherwise the
                    // selection dialog opens with VegasMode preselected. If both give null, the
                    // user has backed out, and the factory returns null, which callers turn into a
                    // logged or thrown cancellation.
                    FcpXmlExportSelection selection =
                        TakePendingFcpXmlExportSelection(outFile) ??
                        FcpXmlModeSelector.ShowExportSelectionDialog(FcpXmlCompatibilityMode.VegasMode);
                    if (selection == null)
                    {
                        return null;
                    }

                    // The preflight can also cancel the export; a false result returns null
                    // exactly like a cancelled dialog.
                    if (!ShowFcpXmlExportPreflight(project, selection.Mode, log))
                    {
                        return null;
                    }

                    // The default comes from the selection, and a stored preference overwrites it
                    // through the ref argument. Because this value is always passed as a non-null
                    // override, CreateFcpXmlExportOptions always applies it.
                    bool embedDiagnosticsCommentOverride = selection.CreateOptions().EmbedDiagnosticsComment;
                    try
                    {
                        XmlSettings settings = GetGlobalSettings();
                        settings.GetBool(prefName_embedDiagnosticsComment, ref embedDiagnosticsCommentOverride);
                    }
                    catch (Exception)
                    {
                        // Keep the selection's default.
                    }

                    return CreateFcpXmlExporter(
                        outFile,
                        vegas,
                        project,
                        log,
                        selection,
                        embedDiagnosticsCommentOverride,
                        createUndoBlock,
                        disposeUndoBlock);
                }
            };

            // The legacy commands are kept out of toolbars, menus and keybindings whichever list
            // is returned.
            var oldCmds = new List<CustomCommand>() { oldCmdFcp7, oldCmdAe, oldCmdFcpX };
            foreach (var cmd in oldCmds)
            {
                cmd.CanAddToToolbar = false;
                cmd.CanAddToMenu = false;
                cmd.CanAddToKeybindings = false;
            }

            // The archive command versions wrap the same registry entries the legacy commands use.
            var newCmds = new List<CustomCommand>()
            {
                new ArchiveCommand(myVegas, "Final Cut Pro 7 Export", ArchiveTypeRegistry.Instance["fcp7"]),
                new ArchiveCommand(myVegas, "After Effects Export", ArchiveTypeRegistry.Instance["premiere"]),
                new ArchiveCommand(myVegas, "Final Cut Pro X Export", ArchiveTypeRegistry.Instance["fcpx"])
            };

            // Defaults to false, so the archive commands are returned unless the preference says
            // otherwise. Any settings error is swallowed and keeps false.
            bool useOldCmds = false;

            try
            {
                XmlSettings settings = GetGlobalSettings();
                // GetBool returns false when the key is absent. In that case the default is stored
                // and the settings file is saved.
                if (!settings.GetBool(prefName_useOldCmds, ref useOldCmds))
                {
                    // The pref doesn't exist, save the default values
                    settings.SetBool(prefName_useOldCmds, useOldCmds);
                    settings.Save();
                }
            }
            catch (Exception)
            {
            }

            return useOldCmds ? oldCmds.ToArray() : newCmds.ToArray();
        }

        /// <summary>
        /// Hands the pending selection to the fcpx factory once. If the selection carries a path
        /// that differs from outputFile, it returns null and leaves the field set. Paths are
        /// compared as full paths, ignoring case. For example, "C:\a\x.fcpxml" matches
        /// "c:\A\X.FCPXML", but "C:\a\y.fcpxml" does not.
        /// </summary>
        private FcpXmlExportSelection TakePendingFcpXmlExportSelection(string outputFile)
        {
            FcpXmlExportSelection selection = pendingFcpXmlExportSelection;
            if (selection == null)
            {
                return null;
            }

            if (!string.IsNullOrEmpty(selection.OutputPath) &&
                !string.Equals(Path.GetFullPath(selection.OutputPath), Path.GetFullPath(outputFile), StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Clearing the field here means a selection is applied to one export only.
            pendingFcpXmlExportSelection = null;
            return selection;
        }

        /// <summary>
        /// Turns archive choices into an FCPXML selection. An empty outputFile falls back to
        /// choices.ProjectFile. Null choices, or a path for which the mode selector shows no FCPXML
        /// options, give null. An empty version uses the mode's default, and the path is made
        /// absolute.
        /// </summary>
        public static FcpXmlExportSelection CreateFcpXmlExportSelectionFromArchiveChoices(ArchiveChoices choices, string outputFile)
        {
            string actualOutputFile = outputFile;
            if (string.IsNullOrEmpty(actualOutputFile) && choices != null)
            {
                actualOutputFile = choices.ProjectFile;
            }

            if (choices == null || !FcpXmlModeSelector.ShouldShowFcpXmlOptions(actualOutputFile))
            {
                return null;
            }

            FcpXmlCompatibilityMode mode = MapArchiveFcpXmlWorkflow(choices.FcpXmlWorkflow);
            string version = string.IsNullOrEmpty(choices.FcpXmlVersion)
                ? FcpXmlModeSelector.GetDefaultExportVersion(mode)
                : choices.FcpXmlVersion;
            return new FcpXmlExportSelection(mode, version, Path.GetFullPath(actualOutputFile));
        }

        /// <summary>
        /// Maps workflow labels to modes by exact, case-sensitive match. A null or unknown label
        /// reaches the default branch and yields VegasMode.
        /// </summary>
        private static FcpXmlCompatibilityMode MapArchiveFcpXmlWorkflow(string workflow)
        {
            switch (workflow)
            {
                case "VEGAS roundtrip":
                    return FcpXmlCompatibilityMode.VegasMode;
                case "Resolve / Final Cut handoff":
                    return FcpXmlCompatibilityMode.ResolveSafe;
                case "Balanced interchange":
                    return FcpXmlCompatibilityMode.Balanced;
                case "Legacy compatibility":
                    return FcpXmlCompatibilityMode.MaximumCompatibility;
                case "Maximum detail":
                    return FcpXmlCompatibilityMode.MaximumFidelity;
                case "Strict FCPXML spec":
                    return FcpXmlCompatibilityMode.Strict;
                default:
                    return FcpXmlCompatibilityMode.VegasMode;
            }
        }

        /// <summary>
        /// Runs a compatibility analysis of the project for the mode, targeting Resolve18, and logs
        /// the report summary when a log is given. It returns whatever the user answers in the
        /// preflight confirmation. Any exception is logged, shown to the user and returned as
        /// false, which cancels the export.
        /// </summary>
        private static bool ShowFcpXmlExportPreflight(Project project, FcpXmlCompatibilityMode mode, LogCallback log)
        {
            try
            {
                DiagnosticCollector diagnostics = new DiagnosticCollector(log);
                ExportContext context = new ExportContext(mode, diagnostics, null, ResolveTargetVersion.Resolve18);
                CompatibilityAnalyzer analyzer = new CompatibilityAnalyzer(project, mode, context);
                CompatibilityReport report = analyzer.Analyze();
                if (log != null)
                {
                    log(report.GenerateSummary());
                }

                return FcpXmlUserFacingDiagnostics.ConfirmExportPreflight(report);

            }
            catch (Exception ex)
            {
                if (log != null)
                {
                    log(FcpXmlLocalizedText.Export("PreflightExportFailureFormat", ex.Message));
                    log(FcpXmlLocalizedText.Export("PreflightExportFailureCancelled"));
                }
                FcpXmlUserFacingDiagnostics.ShowExportPreflightFailure(ex.Message);
                return false;
            }
        }

        private XmlSettings GetGlobalSettings()
        {
            if (m_settings == null)
            {
                // Starts from the system LocalApplicationData folder and switches to the folder
                // Vegas reports when that call succeeds. The existing comment notes that the call
                // fails when tests run without Vegas.
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                try
                {
                    appData = myVegas.GetApplicationDataPath(Environment.SpecialFolder.LocalApplicationData);
                }
                catch (Exception)
                {
                    // Running tests
                }
                string path = Path.Combine(appData, "ProjectInterchange.settings");
                m_settings = new XmlSettings(path);
                try
                {
                    // Load failures are ignored; the settings object is still cached and returned,
                    // and later SetBool and Save calls use it.
                    m_settings.Load();
                }
                catch (Exception)
                {
                    // Doesn't matter
                }
            }
            return m_settings;
        }

        // Exports current project, overwriting the output file
        private void ExportAll(Project project, string outputFile)
        {
            // Hands media bins and items, then timeline events, then markers, then regions to the
            // exporter, and only then calls Export to write the result. The outputFile parameter
            // is not used here.
            ExportMediaPool(project, project.MediaPool);
            ExportSequence(project);
            ExportMarkers(project.Markers);
            ExportRegions(project.Regions);
            exporter.Export();
        }

        /// <summary>
        /// Logs project settings that the export does not carry over. The motion blur entry is
        /// written for every project, while the other entries depend on the settings.
        /// </summary>
        private void ProjectLogIgnored(Project project)
        {
            if (project.Video.OutputRotation != VideoOutputRotation.None)
            {
                logger.AddLogEntry(ExportRes.IgnoreLogProjectOutputRotation);
            }
            if (project.Video.DeinterlaceMethod != VideoDeinterlaceMethod.None)
            {
                logger.AddLogEntry(ExportRes.IgnoreLogProjectDeinterlaceMethod);
            }
            logger.AddLogEntry(ExportRes.IgnoreLogProjectMotionBlur);
            if (project.VideoBus.Effects.Count > 0)
            {
                logger.AddLogEntry(ExportRes.IgnoreLogProjectVideoOutputFx);
            }
            if (project.VideoBus.Envelopes.FindByType(EnvelopeType.MotionBlurType) != null)
            {
                logger.AddLogEntry(ExportRes.IgnoreLogProjectMotionBlurEnvelope);
            }
        }

        /// <summary>
        /// Only media that is not offline is checked for rotation, and only through its first video
        /// stream.
        /// </summary>
        private void MediaLogIgnored(Media media)
        {
            if (media.Effects.Count > 0)
            {
                logger.AddLogEntry(String.Format(ExportRes.IgnoreLogMediaEffects, media.FilePath));
            }
            if (media.IsOffline() == false)
            {
                var videoStream = media.GetVideoStreamByIndex(0);
                if (videoStream != null && !videoStream.IsOffline && videoStream.Rotation != VideoOutputRotation.None)
                {
                    logger.AddLogEntry(String.Format(ExportRes.IgnoreLogMediaRotation, media.FilePath));
                }
            }
        }

        /// <summary>
        /// A composite-mode entry is written for every video track. The motion, shadow and glow
        /// checks cast to VideoTrack, and the phase check casts to AudioTrack, only after the
        /// matching IsVideo or IsAudio test.
        /// </summary>
        private void TrackLogIgnored(Track track)
        {
            if (track.IsVideo())
            {
                logger.AddLogEntry(String.Format(ExportRes.IgnoreLogTrackCompositeMode, track.DisplayIndex));
            }
            if (track.IsVideo() && (track as VideoTrack).TrackMotion.HasMotionData)
            {
                logger.AddLogEntry(String.Format(ExportRes.IgnoreLogTrackMotion, track.DisplayIndex));
            }
            if (track.IsVideo() && (track as VideoTrack).TrackMotion.HasShadowData)
            {
                logger.AddLogEntry(String.Format(ExportRes.IgnoreLogTrackShadow, track.DisplayIndex));
            }
            if (track.IsVideo() && (track as VideoTrack).TrackMotion.HasGlowData)
            {
                logger.AddLogEntry(String.Format(ExportRes.IgnoreLogTrackGlow, track.DisplayIndex));
            }
            if (track.IsAudio())
            {
                // The audio bus track's pan type is read inside a background active state, the
                // same kind of state the export clone is wrapped in.
                using (track.Project.CreateBackgroundProjectActiveState())
                {
                    if ((track.BusTrack as AudioBusTrack).PanType != PanType.EqualPower)
                    {
                        logger.AddLogEntry(String.Format(ExportRes.IgnoreLogTrackPanType, track.DisplayIndex));
                    }
                }
            }
            if (track.Envelopes.FindByType(EnvelopeType.FadeToColorType) != null)
            {
                logger.AddLogEntry(String.Format(ExportRes.IgnoreLogTrackFadeToColorEnvelope, track.DisplayIndex));
            }
            if (track.IsAudio() && (track as AudioTrack).InvertPhase)
            {
                logger.AddLogEntry(String.Format(ExportRes.IgnoreLogTrackInvertPhase, track.DisplayIndex));
            }
            if (track.IsVideo() && (track as VideoTrack).IsCompositingChild)
            {
                logger.AddLogEntry(String.Format(ExportRes.IgnoreLogTrackCompositeChild, track.DisplayIndex));
            }
            if (track.IsVideo() && (track as VideoTrack).IsCompositingParent)
            {
                logger.AddLogEntry(String.Format(ExportRes.IgnoreLogTrackCompositeParent, track.DisplayIndex));
            }
            if (track.Effects.Count > 0)
            {
                logger.AddLogEntry(String.Format(ExportRes.IgnoreLogTrackEffects, track.DisplayIndex));
            }
        }

        /// <summary>
        /// Each entry is formatted with the event's start time and its track's display index, so
        /// the log points to the exact event.
        /// </summary>
        private void EventLogIgnored(TrackEvent trackEvent)
        {
            if ((trackEvent.IsVideo() && (trackEvent as VideoEvent).Effects.Count > 0) ||
                (trackEvent.IsAudio() && (trackEvent as AudioEvent).Effects.Count > 0))
            {
                logger.AddLogEntry(String.Format(ExportRes.IgnoreLogEventEffects, trackEvent.Start, trackEvent.Track.DisplayIndex));
            }
            if (trackEvent.IsAudio() && (trackEvent as AudioEvent).InvertPhase)
            {
                logger.AddLogEntry(String.Format(ExportRes.IgnoreLogEventInvertPhase, trackEvent.Start, trackEvent.Track.DisplayIndex));
            }
            if (trackEvent.SyncEvent != null)
            {
                logger.AddLogEntry(String.Format(ExportRes.IgnoreLogEventSyncLink, trackEvent.Start, trackEvent.Track.DisplayIndex));
            }
            if (trackEvent.Locked)
            {
                logger.AddLogEntry(String.Format(ExportRes.IgnoreLogEventLock, trackEvent.Start, trackEvent.Track.DisplayIndex));
            }
            if (trackEvent.Loop)
            {
                logger.AddLogEntry(String.Format(ExportRes.IgnoreLogEventLoop, trackEvent.Start, trackEvent.Track.DisplayIndex));
            }
        }

        private void HandleInvokedInternal(IArchiveType archiveType)
        {
            ArchiveType myType = archiveType as ArchiveType;
            // Expects the registered ArchiveType and forwards its dialog label, extension, undo
            // name, exporter factory and flags.
            HandleInvokedInternal(myType.DialogLabel, myType.Ext, myType.Undo, myType.GetExporter, myType.Flags);
        }

        /// <summary>
        /// Legacy command flow: ask for an output path, run the export with a log file next to it,
        /// and always show the log dialog at the end.
        /// </summary>
        private void HandleInvokedInternal(string saveDialogName, string saveDialogExt, string undoBlockName, ExporterDelegate getExporter, ArchiveProjectFlags flags)
        {
            string filter = String.Format(ExportRes.SaveDlgFilterTemplate, saveDialogName, saveDialogExt);
            string title = String.Format(ExportRes.SaveDlgTitleTemplate, saveDialogName);

            // Show File-Save dialog to get the output file
            string outputFile;
            // FCPXML uses its own dialog, which returns both the path and the mode and version
            // selection. The selection is stored in pendingFcpXmlExportSelection so that the fcpx
            // factory can take it without asking again.
            if (string.Equals(saveDialogExt, ".fcpxml", StringComparison.OrdinalIgnoreCase))
            {
                string defaultExportFileName = BuildDefaultExportFileName(myVegas.Project.FilePath, saveDialogExt);
                pendingFcpXmlExportSelection = FcpXmlModeSelector.ShowExportDialog(
                    defaultExportFileName,
                    filter,
                    title,
                    FcpXmlCompatibilityMode.VegasMode);
                outputFile = pendingFcpXmlExportSelection != null ? pendingFcpXmlExportSelection.OutputPath : null;
                if (outputFile == null)
                {
                    pendingFcpXmlExportSelection = null;
                    return;
                }
            }
            else
            {
                // Other formats use the plain save dialog, based on the project's file path; a
                // null result means the user cancelled.
                outputFile = ShowSaveFileDialog(
                    filter,
                    title,
                    myVegas.Project.FilePath,
                    saveDialogExt);
                if (outputFile == null)
                {
                    return;
                }
            }

            // Refresh the UI after the save dialog closed
            myVegas.UpdateUI();

            // Create log file
            LogFile logFile = new LogFile(myVegas, VegasCommon.GetLogOutputFile(outputFile));
            try
            {
                // Passing a null exportMedia makes ExportMediaIfNeeded ask the user whether to
                // copy media.
                HandleInvokedInternal(outputFile, logFile, undoBlockName, getExporter, flags, null);
            }
            finally
            {
                // Runs even when the export throws. It clears the shared state and closes the log
                // file before its text is read back and shown in the dialog.
                pendingFcpXmlExportSelection = null;
                logger = null;
                logFile.Close();
                FcpXmlLogDialog dlg = new FcpXmlLogDialog(
                    FcpXmlLocalizedText.Export("ExportLogTitle"),
                    FcpXmlLocalizedText.Export("LogFileFormat", logFile.FilePath),
                    logFile.ReadLogText(),
                    FcpXmlLocalizedText.Export("UiClose"));
                dlg.ShowDialog();
            }
        }

        /// <summary>
        /// Core export run. It works on a disposable clone of the active project, wrapped in a
        /// background active state. When outputFile is null, it only sets and then clears the
        /// logger. Exceptions are logged and not rethrown.
        /// </summary>
        internal void HandleInvokedInternal(string outputFile, LogFile logger, string undoBlockName, ExporterDelegate getExporter, ArchiveProjectFlags flags, bool? exportMedia)
        {
            this.logger = logger;
            if (outputFile != null)
            {
                using (Project projectClone = myVegas.Project.CloneProject())
                {
                    // Create background active state so that hidden tracks will not be changed to visible.
                    using (var state = projectClone.CreateBackgroundProjectActiveState())
                    {
                        // Make sure no media is written twice
                        exportedMediaIDs = new List<uint>();
                        var undoBlockFactory = new UndoBlockFactory(projectClone, undoBlockName);
                        try
                        {
                            // Media copying through ArchiveProject runs before the undo block is
                            // created and before the exporter is built.
                            ExportMediaIfNeeded(projectClone, outputFile, flags, exportMedia);

                            undoBlockFactory.CreateUndoBlock();

                            // NOTE: Must be after ArchiveProject, which messes up
                            // properties like Video.OutputRotation.
                            ProjectLogIgnored(projectClone);
                            // The exporter receives the clone, the log callback and the undo
                            // factory's delegates, so it can open and close undo blocks on the
                            // clone itself.
                            exporter = getExporter.Invoke(outputFile, myVegas, projectClone, logger.AddLogEntry,
                                undoBlockFactory.CreateUndoBlock, undoBlockFactory.DisposeUndoBlock);
                            // A null exporter means the user cancelled in a dialog or the
                            // preflight. The undo block is disposed and the method returns without
                            // exporting.
                            if (exporter == null)
                            {
                                logger.AddLogEntry(FcpXmlLocalizedText.Export("LogExportCancelled"));
                                undoBlockFactory.DisposeUndoBlock();
                                return;
                            }

                            ExportAll(projectClone, outputFile);
                        }
                        catch (Exception ex)
                        {
                            // Cancellation is recognised only by the exact message text. Any other
                            // exception is logged with its message and stack trace.
                            if (ex.Message == ExportCancelledExceptionMsg)
                            {
                                logger.AddLogEntry(FcpXmlLocalizedText.Export("LogExportCancelled"));
                            }
                            else
                            {
                                logger.AddLogEntry("Exception Message: " + ex.Message);
                                logger.AddLogEntry("Stack Trace:" + ex.StackTrace);
                            }
                        }
                        // Disposal runs after a successful export and after a caught exception
                        // alike.
                        undoBlockFactory.DisposeUndoBlock();
                    }
                }
            }
            this.logger = null;
        }

        /// <summary>
        /// Keeps the project's folder and base name and swaps the extension. For example,
        /// "D:\proj\cut.veg" with ".fcpxml" gives "D:\proj\cut.fcpxml". An unsaved project gives
        /// Untitled plus the extension in the user's Personal folder.
        /// </summary>
        private static string BuildDefaultExportFileName(string projectFilePath, string extension)
        {
            if (String.IsNullOrEmpty(projectFilePath))
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Untitled" + extension);
            }

            string withoutVeg = Path.GetFileNameWithoutExtension(projectFilePath);
            string dir = Path.GetDirectoryName(projectFilePath);

            return Path.Combine(dir, withoutVeg + extension);
        }

        /// <summary>
        /// Archive command flow. It builds stages that Steps runs in order, and the export stage
        /// calls back once for each saved project with its output path. The stage weights add up to
        /// 100 either way: with media 8+1+75+5+10+1, without media 72+1+5+1+20+1.
        /// </summary>
        internal void ExecuteSteps(ArchiveType type, ArchiveChoices choices, ArchiveLogger logger, IProgressDisplay progressDisplay, string undoBlockName, ExporterDelegate getExporter)
        {
            this.logger = logger.LogFile;
            // Make sure no media is written twice
            exportedMediaIDs = new List<uint>();
            IFileNamer mediaFileNamer = DefaultFileNamers.Media;
            // Archive types that copy source files, such as the FCPXML type, name the copied media
            // with DefaultFileNamer("-") instead of the default media namer.
            if ((type.Flags & ArchiveProjectFlags.MediaManagement_CopySourceFiles) != 0)
            {
                mediaFileNamer = new DefaultFileNamer("-");
            }
            Steps steps = new Steps(myVegas, progressDisplay, choices, logger);
            // When the steps complete, this clears the captured ArchiveLogger parameter, which the
            // export delegate below also reads. The logger field is not changed here.
            steps.Completed += delegate
            {
                logger = null;
            };
            steps.AddStage(new Stage {
                Title = "Analyze projects",
                Step = new AnalyzeProject(choices.Project, choices.ProjectFile) { MediaFileNamer = mediaFileNamer },
                ApproximatePercent = choices.IncludeMedia ? 8 : 72
            });
            steps.AddStage(new Stage {
                Title = "Validate file names",
                Step = new ValidateNames(choices),
                ApproximatePercent = 1
            });
            steps.AddStage(new Stage {
                Title = "Copy media",
                Step = new CopyAllMedia(),
                ApproximatePercent = choices.IncludeMedia ? 75 : 5
            });
            steps.AddStage(new Stage {
                Title = "Fix metadata",
                Step = new FixMetadataFiles(),
                ApproximatePercent = choices.IncludeMedia ? 5 : 1
            });
            steps.AddStage(new Stage
            {
                Title = "Export projects",
                Step = new ExportAllProjects(choices, delegate(string outputFile, Project project)
                {
                    // Exports one project. Its archive choices become the pending selection, so
                    // the fcpx factory uses them instead of showing a dialog.
                    var undoBlockFactory = new UndoBlockFactory(project, undoBlockName);
                    ProjectLogIgnored(project);
                    FcpXmlExportSelection selection = CreateFcpXmlExportSelectionFromArchiveChoices(choices, outputFile);
                    if (selection != null)
                    {
                        pendingFcpXmlExportSelection = selection;
                    }
                    try
                    {
                        exporter = getExporter.Invoke(outputFile, myVegas, project, logger.AddLogEntry, undoBlockFactory.CreateUndoBlock, undoBlockFactory.DisposeUndoBlock);
                    }
                    finally
                    {
                        // Clears the field only if it still holds the selection set above, meaning
                        // the factory did not take it. This keeps an unused selection from leaking
                        // into the next project.
                        if (pendingFcpXmlExportSelection == selection)
                        {
                            pendingFcpXmlExportSelection = null;
                        }
                    }
                    // A null exporter is turned into the cancellation exception so that the step
                    // runner stops this export.
                    if (exporter == null)
                    {
                        throw new Exception(ExportCancelledExceptionMsg);
                    }
                    ExportAll(project, outputFile);
                }),
                ApproximatePercent = choices.IncludeMedia ? 10 : 20
            });
            steps.AddStage(new Stage {
                Title = "Log results",
                Step = new LogResults(choices),
                ApproximatePercent = 1
            });

            steps.Begin();
        }

        /// <summary>
        /// Exports all media of the current project.
        /// </summary>
        private void ExportMediaIfNeeded(Project project, string outputFile, ArchiveProjectFlags flags, bool? exportMedia)
        {
            // An empty media pool skips both the question and the archive copy.
            if (project.MediaPool.Count == 0)
            {
                return;
            }

            // An explicit exportMedia value takes the place of the yes/no dialog; false skips
            // copying.
            if (exportMedia.HasValue)
            {
                if (!exportMedia.Value)
                {
                    return;
                }
            }
            else
            {
                // Show dialog asking if the media should be exported
                if (!InformationDialog.ShowDialogYesNo(
                    ExportRes.ExportMediaDlgTitle,
                    ExportRes.ExportMediaDlgText))
                {
                    return;
                }
            }

            // Copy media
            string archivePath = Path.GetDirectoryName(outputFile) +
                "\\" + Path.GetFileNameWithoutExtension(outputFile) + ".veg";
            if (!project.ArchiveProject(archivePath, flags))
            {
                throw new Exception(ExportRes.ErrorFailedToExportMedia);
            }
        }

        /// <summary>
        /// Restores the binPointer from the binPath.
        /// </summary>
        /// <param name="project">The project.</param>
        /// <param name="binPath">The bin path.</param>
        /// <returns></returns>
        private object RestoreBinPointer(Project project, string binPath)
        {
            // Resolves a slash-separated bin path from the root bin. The first segment is the
            // root's own name and is skipped. For example, "Root/Clips/B-roll/" splits into Root,
            // Clips and B-roll, and the method then steps into the child bin named Clips and then
            // into B-roll. Single throws if no child, or more than one child, matches a name.
            object binPointer = project.MediaPool.RootMediaBin;
            if (binPath == null || binPath == String.Empty)
            {
                return binPointer;
            }
            string[] splitedBinPath = binPath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < splitedBinPath.Length; ++i)
            {
                if (i == 0)
                {
                    // Already done
                }
                else
                {
                    string currBinName = splitedBinPath[i];
                    binPointer = (binPointer as MediaBin).Single(node =>
                    {
                        // Bins are recognised by the exact runtime type name "MediaBin", the same
                        // test ExportMediaPoolInternal uses.
                        return node.GetType().Name == "MediaBin" &&
                        (node as MediaBin).Name == currBinName;
                    });
                }
            }
            return binPointer;
        }

        /// <summary>
        /// Exports the media pool, recursive.
        /// </summary>
        /// <param name="project">The pool.</param>
        /// <param name="binPath">The bin path.</param>
        /// <param name="item">The media or bin item to export.</param>
        private void ExportMediaPoolInternal(Project project, string binPath, object item)
        {
            // For a bin, AddBin gets the parent path, the bin's name and a slash are appended, and
            // each child is visited recursively. The bin is looked up again by path before the
            // loop and after every child, so each index is read from a freshly obtained bin
            // object.
            if (item.GetType().Name == "MediaBin")
            {
                string binName = (item as MediaBin).Name;
                exporter.AddBin(binPath, item as MediaBin);
                binPath = binPath + binName + "/";
                item = RestoreBinPointer(project, binPath);
                for (int i = 0; i < (item as MediaBin).Count; ++i, item = RestoreBinPointer(project, binPath))
                {
                    ExportMediaPoolInternal(project, binPath, (item as MediaBin)[i]);
                }
            }
            else
            {
                // Media found in bins is exported with its bin path. ExportMediaItem's ID check
                // keeps the later flat pass in ExportMediaPool from adding it again with an empty
                // path.
                MediaLogIgnored(item as Media);
                ExportMediaItem(binPath, item as Media);
            }
        }

        /// <summary>
        /// Exports the media file, only if it needs export.
        /// </summary>
        /// <param name="binPath"></param>
        /// <param name="mediaItem">The media item.</param>
        private void ExportMediaItem(string binPath, Media mediaItem)
        {
            // Don't write same MediaFile twice
            if (exportedMediaIDs.Contains(mediaItem.MediaID))
            {
                // A repeated MediaID is skipped without a log entry.
                return;
            }
            exportedMediaIDs.Add(mediaItem.MediaID);
            exporter.AddMediaItem(binPath, mediaItem);
        }

        /// <summary>
        /// Exports the media pool.
        /// </summary>
        /// <param name="project"></param>
        /// <param name="pool">The pool.</param>
        private void ExportMediaPool(Project project, MediaPool pool)
        {
            // Export media bins recursively
            ExportMediaPoolInternal(project, "", pool.RootMediaBin);

            // Iterate media objects
            IEnumerator e = pool.GetEnumerator();
            // Flat pass over the whole pool. It adds media not already exported through a bin,
            // with an empty bin path.
            while (e.MoveNext())
            {
                Media media = e.Current as Media;
                // Don't export generated media, except in VEGAS mode
                if (VegasCommon.IsMediaGenerated(media))
                {
                    // Generated media is kept only when the exporter is an FCPXML exporter in
                    // VegasMode; for every other exporter it is logged and skipped.
                    FcpXmlCompatibilityMode exporterMode;
                    if (!TryGetFcpXmlExporterMode(exporter, out exporterMode) ||
                        exporterMode != FcpXmlCompatibilityMode.VegasMode)
                    {
                        logger.AddLogEntry(String.Format(ExportRes.IgnoreLogMediaGenerated, media.FilePath));
                        continue;
                    }
                }
                MediaLogIgnored(media);
                // Get MediaID, because the enumeration count changes after ExportMediaItem
                uint currMediaID = media.MediaID;
                ExportMediaItem("", media);
                // Vegas might active reload-from-disk a media because of this (videos with more than 2 GB),
                // and the enumeration -> iterator is always resetted by Vegas, therefore we must
                // do a count/binary search/linear search to find the media again in the pool.
                e = pool.GetEnumerator();
                // Re-enumerates from the start until the item with the saved MediaID is found
                // again, so the outer MoveNext continues after it. A pool with n items can
                // therefore take on the order of n² steps. If the ID is no longer present, the
                // loop throws.
                while (true)
                {
                    if (!e.MoveNext())
                    {
                        throw new Exception("Unexpected error!");
                    }
                    media = e.Current as Media;
                    if (media.MediaID == currMediaID) { break; }
                }
            }
        }

        /// <summary>
        /// Exports the sequence.
        /// </summary>
        /// <param name="project"></param>
        private void ExportSequence(Project project)
        {
            // Vegas draws the Y-coordinate from 0 downwards, Y increases
            for (int track_it = project.Tracks.Count - 1; track_it >= 0; track_it--)
            {
                // Tracks are walked from the last index to the first, and events on each track in
                // index order.
                Track trackItem = project.Tracks[track_it];
                TrackLogIgnored(trackItem);
                for (int event_it = 0; event_it < trackItem.Events.Count; event_it++)
                {
                    // Events with no active take, or whose take has no media, are logged with
                    // their start time and track index and are not exported.
                    Take activeTake = trackItem.Events[event_it].ActiveTake;
                    if (activeTake == null)
                    {
                        logger.AddLogEntry(String.Format(ExportRes.IgnoreLogEventNoTake, trackItem.Events[event_it].Start, trackItem.DisplayIndex));
                        continue;
                    }
                    if (activeTake.Media == null)
                    {
                        logger.AddLogEntry(String.Format(ExportRes.IgnoreLogEventMediaMissing, trackItem.Events[event_it].Start, trackItem.DisplayIndex));
                        continue;
                    }
                    // Generated media follows the same VegasMode-only rule as in ExportMediaPool.
                    if (VegasCommon.IsMediaGenerated(activeTake.Media))
                    {
                        FcpXmlCompatibilityMode exporterMode;
                        if (!TryGetFcpXmlExporterMode(exporter, out exporterMode) ||
                            exporterMode != FcpXmlCompatibilityMode.VegasMode)
                        {
                            logger.AddLogEntry(String.Format(ExportRes.IgnoreLogEventGenerated, trackItem.Events[event_it].Start, trackItem.DisplayIndex));
                            continue;
                        }
                    }
                    EventLogIgnored(trackItem.Events[event_it]);
                    trackItem = project.Tracks[track_it]; // need to update pointer explicitly
                    // The exporter receives the event index and the track's current event
                    // collection rather than the event object.
                    exporter.AddSequenceItem(event_it, trackItem.Events);
                }
            }
        }

        /// <summary>
        /// Exports the markers.
        /// </summary>
        /// <param name="markers">The marker.</param>
        private void ExportMarkers(MarkerList markers)
        {
            // Markers are handed over in the order the project's marker list enumerates them, and
            // regions the same way below.
            foreach (Marker marker in markers)
            {
                exporter.AddSequenceMarker(marker);
            }
        }

        /// <summary>
        /// Exports the regions.
        /// </summary>
        /// <param name="regions">The regions.</param>
        private void ExportRegions(RegionList regions)
        {
            foreach (Region region in regions)
            {
                exporter.AddSequenceRegion(region);
            }
        }

        /// <summary>
        /// Shows the save file dialog.
        /// </summary>
        /// <param name="filter">The filter.</param>
        /// <param name="title">The title.</param>
        /// <param name="defaultFilename">The default filename.</param>
        /// <param name="extension">The extension.</param>
        /// <returns></returns>
        private string ShowSaveFileDialog(string filter, string title, string defaultFilename, string extension)
        {
            // Replaces the default name's extension with the requested one. For example,
            // "D:\p\cut.veg" with ".xml" gives "D:\p\cut.xml".
            if (!String.IsNullOrEmpty(defaultFilename))
            {
                string filename = Path.GetFileNameWithoutExtension(defaultFilename);
                string directory = Path.GetDirectoryName(defaultFilename);
                defaultFilename = Path.Combine(directory, filename + extension);
            }

            // Create save dialog with filter, title and directory.
            SaveFileDialog saveDlg = new SaveFileDialog();
            // A null filter falls back to the all-files filter from the import resources.
            saveDlg.Filter = filter ?? ImportRes.OpenDlgAllFilesFilter;
            if (title != null)
            {
                saveDlg.Title = title;
            }
            saveDlg.CheckPathExists = true;
            saveDlg.AddExtension = true;
            if (defaultFilename != null)
            {
                string directory = Path.GetDirectoryName(defaultFilename);
                // The initial directory is set only when that folder exists, so a moved or unsaved
                // project's folder is not used.
                if (Directory.Exists(directory))
                {
                    saveDlg.InitialDirectory = directory;
                }
                saveDlg.DefaultExt = Path.GetExtension(defaultFilename);
                saveDlg.FileName = Path.GetFileName(defaultFilename);
            }

            // Return valid path or null
            if (DialogResult.OK == saveDlg.ShowDialog())
            {
                // Returns the chosen path as a full path, or null when the dialog is closed
                // without OK.
                return Path.GetFullPath(saveDlg.FileName);
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// Callback run once for each project, with the project and the path it is exported to.
        /// </summary>
        internal delegate void ExportProjectDelegate(string outputFile, Project project);
        /// <summary>
        /// Step that expands into per-project work. For each project in the order returned by
        /// SortProjectGraph, it queues ApplyReplacements followed by ExportProjectStep.
        /// </summary>
        internal class ExportAllProjects : SinglethreadStep
        {
            ExportProjectDelegate m_exportDelegate;
            public ExportAllProjects(ArchiveChoices choices, ExportProjectDelegate exportDelegate) : base()
            {
                m_exportDelegate = exportDelegate;
                m_text = String.Format(LocalizedStrings.Label_Progress_Saving, Path.GetFileName(choices.ProjectFile));
                DoWork += ExportAllProjects_DoWork;
            }

            void ExportAllProjects_DoWork()
            {
                SaveProject[] allProjects;
                // Steps.Namer is shared between steps, so every read of it here happens under a
                // lock on the namer.
                lock (Steps.Namer)
                {
                    allProjects = Steps.Namer.SortProjectGraph();
                }
                foreach (SaveProject sp in allProjects)
                {
                    string newPath = sp.newPath;
                    // Projects without a new path use the namer's mapping of their old path, which
                    // is also used for the progress text.
                    if (newPath == null)
                    {
                        lock (Steps.Namer)
                        {
                            newPath = Steps.Namer.Paths[sp.oldPath];
                        }
                    }
                    Steps.Queue(new ApplyReplacements(sp, newPath));
                    Steps.Queue(new ExportProjectStep(sp, newPath, m_exportDelegate));
                }
            }
        }


        /// <summary>
        /// Step that exports one project through the delegate and then releases the project's undo
        /// block and the project itself.
        /// </summary>
        internal class ExportProjectStep : SinglethreadStep
        {
            ExportProjectDelegate m_exportDelegate;
            readonly SaveProject m_project;

            public ExportProjectStep(SaveProject sp, string newPath, ExportProjectDelegate exportDelegate) : base()
            {
                m_exportDelegate = exportDelegate;
                m_project = sp;
                m_text = String.Format(LocalizedStrings.Label_Progress_Saving, Path.GetFileName(newPath));
                DoWork += ExportProjectStep_DoWork;
            }

            void ExportProjectStep_DoWork()
            {
                try
                {
                    // The project is marked as saved before the export runs, so the flag stays set
                    // even if the export throws.
                    m_project.saved = true;
                    string oldPath = m_project.oldPath;
                    string newPath = m_project.newPath;
                    // The output path is looked up again from the project, and the path given to
                    // the constructor is used only for progress text. A project with neither a new
                    // nor an old path throws. Otherwise the namer maps the old path and marks its
                    // custom copy as done.
                    if (newPath == null)
                    {
                        if (oldPath == null)
                        {
                            throw new ApplicationException("Failed to save project, unexpectedly");
                        }
                        lock (Steps.Namer)
                        {
                            newPath = Steps.Namer.Paths[oldPath];
                            Steps.Namer.MarkCustomCopyFileDone(oldPath);
                        }
                    }
                    try
                    {
                        Project project = m_project.project;
                        m_exportDelegate.Invoke(newPath, project);
                    }
                    finally
                    {
                        // The project's undo block is disposed and cleared whether or not the
                        // export threw.
                        if (m_project.undo != null)
                        {
                            m_project.undo.Dispose();
                            m_project.undo = null;
                        }
                    }
                    // The two log lines are written only when the export returns normally.
                    Steps.Logger.AddLogEntry("Saved project " + oldPath);
                    Steps.Logger.AddLogEntry("\tto " + newPath);
                }
                finally
                {
                    // The project is disposed and its reference cleared in every case, including
                    // when an exception propagates out of the step.
                    if (m_project.project != null)
                    {
                        m_project.project.Dispose();
                        m_project.project = null;
                    }
                }
            }
        }
    }
}
