/*
 * Registers three import commands with the Vegas host. Each one asks for a source file, opens a
 * new project, and runs an IImporter inside an undo block while sending messages to a per-file
 * Logger. Only when the importer is exactly FcpXImporter does a compatibility preflight run first,
 * which the user can decline; that path also passes false to WriteLog unless an exception occurs,
 * and it offers a log dialog after a successful import. ClipTrackItemInfo is a plain holder for
 * one clip's position, timing, media identity and channel data.
 */
using CalsaVel.Vegas;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using VegasScripts;
using VegasScripts.FcpX;

namespace VegasScripts
{
    /// <summary>
    /// The host must call InitializeModule before any command handler runs, because every handler
    /// reads myVegas.Project and calls methods on myVegas.
    /// </summary>
    public class ProjectInterchangeImporter : ICustomCommandModule
    {
        private Vegas myVegas;
        private Logger logger;
        /// <summary>
        /// Replaced on each CreateUndoBlock call, so the importer can close the current block and
        /// open a new one through the two callbacks it receives.
        /// </summary>
        private UndoBlock undoImport;
        /// <summary>
        /// Must be assigned before CreateUndoBlock runs, since the UndoBlock takes its name from
        /// this field.
        /// </summary>
        private string undoBlockName;

        public static Type CanonicalFcpXmlImporterType
        {
            get { return typeof(FcpXImporter); }
        }

        public static IImporter CreateFcpXmlImporter()
        {
            return new FcpXImporter();
        }

        /// <summary>
        /// The exact-type comparison means a subclass of FcpXImporter does not count, and neither
        /// does null, so both get the plain log path with no preflight.
        /// </summary>
        public static bool IsCanonicalFcpXmlImporter(IImporter importer)
        {
            return importer != null && importer.GetType() == CanonicalFcpXmlImporterType;
        }

        public static FcpXmlCompatibilityMode ResolveFcpXmlImportPreflightMode(
            string inputFile,
            DiagnosticCollector diagnostics)
        {
            // The second argument is null here, so the mode is resolved from the file and the
            // diagnostics alone.
            return FcpXImporter.ResolveImportModeForRequest(inputFile, null, diagnostics);
        }

        #region InitializeModule
        public void InitializeModule(Vegas vegas)
        {
            myVegas = vegas;
        }
        #endregion

        // Initialize custom command (add item in Tools/script menu)
        #region GetCustomCommands
        public System.Collections.ICollection GetCustomCommands()
        {
            // All three commands turn off toolbar, menu and keybinding placement, so the host only
            // lists them as Tools commands.
            CustomCommand scriptImportFcp7 = new CustomCommand(CommandCategory.Tools, "Final Cut Pro 7 Import");
            scriptImportFcp7.DisplayName = "Final Cut Pro 7 Import";
            scriptImportFcp7.Invoked += new System.EventHandler(ImportFcp7HandleInvoked);
            scriptImportFcp7.CanAddToToolbar = false;
            scriptImportFcp7.CanAddToMenu = false;
            scriptImportFcp7.CanAddToKeybindings = false;

            CustomCommand scriptImportFcpX = new CustomCommand(CommandCategory.Tools, "Final Cut Pro X Import");
            scriptImportFcpX.DisplayName = "Final Cut Pro X Import";
            scriptImportFcpX.Invoked += new System.EventHandler(ImportFcpXHandleInvoked);
            scriptImportFcpX.CanAddToToolbar = false;
            scriptImportFcpX.CanAddToMenu = false;
            scriptImportFcpX.CanAddToKeybindings = false;

            CustomCommand scriptImportAE = new CustomCommand(CommandCategory.Tools, "After Effects Import");
            scriptImportAE.DisplayName = "After Effects Import";
            scriptImportAE.Invoked += new System.EventHandler(ImportAEHandleInvoked);
            scriptImportAE.CanAddToToolbar = false;
            scriptImportAE.CanAddToMenu = false;
            scriptImportAE.CanAddToKeybindings = false;

            return new CustomCommand[] { scriptImportFcp7, scriptImportFcpX, scriptImportAE };
        }
        #endregion

        #region ShowOpenFileDialog
        /// <summary>
        /// Returns the full path the user picked, or null if the dialog is not confirmed.
        /// </summary>
        private string ShowOpenFileDialog(string filter, string title, string defaultFilename, string extension)
        {
            // Swaps the extension of the project path for the requested one, e.g. C:\proj\show.veg
            // with .xml becomes C:\proj\show.xml, which sets the dialog's default extension.
            if (!String.IsNullOrEmpty(defaultFilename))
            {
                String filenameWOExtension = Path.GetFileNameWithoutExtension(defaultFilename);
                String fileDirectory = Path.GetDirectoryName(defaultFilename);
                defaultFilename = Path.Combine(fileDirectory, filenameWOExtension + extension);
            }
            OpenFileDialog fileDlg = new OpenFileDialog();
            // A null filter falls back to the all-files resource filter.
            fileDlg.Filter = filter == null ? ProjectInterchange.Resources.Import.ImportRes.OpenDlgAllFilesFilter : filter;
            
            if (title != null) fileDlg.Title = title;
            fileDlg.CheckPathExists = true;
            fileDlg.AddExtension = true;

            if (defaultFilename != null)
            {
                String fileDirectory = Path.GetDirectoryName(defaultFilename);
                // The initial directory is used only if it still exists, so a moved project does
                // not point the dialog at a missing folder.
                if (Directory.Exists(fileDirectory))
                    fileDlg.InitialDirectory = fileDirectory;
                fileDlg.DefaultExt = Path.GetExtension(defaultFilename);
            }

            if (System.Windows.Forms.DialogResult.OK == fileDlg.ShowDialog())
                return Path.GetFullPath(fileDlg.FileName);
            else
                return null;
        }
        #endregion

        #region CreateUndoBlock
        private void CreateUndoBlock()
        {
            undoImport = new UndoBlock(myVegas.Project, undoBlockName);
        }
        #endregion

        #region DisposeUndoBlock
        private void DisposeUndoBlock()
        {
            // Disposing the block closes it. This runs both from the importer's callback and from
            // the finally block in HandleInvokedInternal.
            undoImport.Dispose();
        }
        #endregion

        #region HandleInvokedInternal
        /// <summary>
        /// The flow is: pick a file, create a logger, run the optional preflight, open a new
        /// project, run the import inside an undo block, write the log, then close the last undo
        /// block.
        /// </summary>
        private void HandleInvokedInternal(String openDialogName, String openDialogExt, String undoBlockName, IImporter importer)
        {
            // With no open project, no default path is passed and the dialog keeps its own
            // starting folder.
            String defaultFile = myVegas.Project != null ? myVegas.Project.FilePath : null;
            String inputFile = ShowOpenFileDialog(String.Format(ProjectInterchange.Resources.Import.ImportRes.OpenDlgFilterTemplate, openDialogName, openDialogExt),
                                                  String.Format(ProjectInterchange.Resources.Import.ImportRes.OpenDlgTitleTemplate, openDialogName),
                                                  defaultFile,
                                                  openDialogExt);

            if (inputFile != null)
            {
                // Create Logger
                logger = new Logger(VegasCommon.GetLogOutputFile(inputFile));
                // Preflight, the completion dialog and WriteLog(false) on success all depend on
                // this single check.
                bool modalLogEligible = IsCanonicalFcpXmlImporter(importer);
                bool writeLogToFile = !modalLogEligible;
                bool completed = false;

                if (modalLogEligible &&
                    !ShowFcpXmlImportPreflight(inputFile, logger.AddLogEntry))
                {
                    // Declining or failing preflight stops the command before any project or undo
                    // block is created.
                    logger.WriteLog(false);
                    return;
                }

                // Create new project
                if (!myVegas.NewProject(true, false))
                {
                    // If NewProject returns false, the command returns before any undo block
                    // exists, so there is nothing to dispose.
                    logger.AddLogEntry(FcpXmlLocalizedText.Import("LogImportCancelledBeforeProject"));
                    logger.WriteLog(writeLogToFile);
                    return;
                }

                // This assignment must come before CreateUndoBlock, which reads the field.
                this.undoBlockName = undoBlockName;
                CreateUndoBlock();
                try
                {
                    // The importer gets the log callback and both undo callbacks, so any block it
                    // opens through CreateUndoBlock replaces undoImport.
                    importer.Import(inputFile, myVegas, myVegas.Project, logger.AddLogEntry, CreateUndoBlock, DisposeUndoBlock);
                    myVegas.UpdateUI();
                    completed = true;
                }
                catch (Exception e)
                {
                    // Any exception forces WriteLog(true) even on the preflight path, and the
                    // message and stack trace are logged.
                    writeLogToFile = true;
                    logger.AddLogEntry("Exception Message: " + e.Message);
                    logger.AddLogEntry("Stack Trace:" + e.StackTrace);
                }
                finally
                {
                    logger.WriteLog(writeLogToFile);
                    // The completion notice appears only when the import finished without an
                    // exception. The delegate builds the log dialog only if ShowImportCompleted
                    // invokes it.
                    if (modalLogEligible && completed)
                    {
                        FcpXmlUserFacingDiagnostics.ShowImportCompleted(delegate
                        {
                            FcpXmlLogDialog dialog = new FcpXmlLogDialog(
                                FcpXmlLocalizedText.Import("ImportLogTitle"),
                                FcpXmlLocalizedText.Import("LogFileFormat", logger.LogFilePath),
                                logger.GetLogText(),
                                FcpXmlLocalizedText.Import("UiClose"));
                            dialog.ShowDialog();
                        });
                    }
                    // Runs last, so the undo block opened before the import, or the importer's
                    // most recent one, is closed on both success and failure.
                    DisposeUndoBlock();
                }
            }
        }

        /// <summary>
        /// Returns true only when the user confirms the report. Any exception is logged, shown to
        /// the user, and turned into false, which cancels the import.
        /// </summary>
        private static bool ShowFcpXmlImportPreflight(string inputFile, LogCallback log)
        {
            try
            {
                DiagnosticCollector diagnostics = new DiagnosticCollector(log);
                FcpXmlCompatibilityMode mode = ResolveFcpXmlImportPreflightMode(inputFile, diagnostics);
                ImportCompatibilityAnalyzer analyzer = new ImportCompatibilityAnalyzer(inputFile, mode, diagnostics);
                ImportCompatibilityReport report = analyzer.Analyze();
                // The log callback may be null, in which case the summary goes nowhere but the
                // confirmation still runs.
                if (log != null)
                    log(report.GenerateSummary());
                return FcpXmlUserFacingDiagnostics.ConfirmImportPreflight(report);
            }
            catch (Exception ex)
            {
                if (log != null)
                {
                    log(FcpXmlLocalizedText.Import("PreflightImportFailureFormat", ex.Message));
                    log(FcpXmlLocalizedText.Import("PreflightImportFailureCancelled"));
                }
                FcpXmlUserFacingDiagnostics.ShowImportPreflightFailure(ex.Message);
                return false;
            }
        }
        #endregion

        #region ImportFcp7HandleInvoked
        private void ImportFcp7HandleInvoked(Object sender, EventArgs args)
        {
            HandleInvokedInternal("Final Cut Pro 7 XML", ".xml", "ImportFCP7", new Fcp7Importer());
        }
        #endregion

        #region ImportFcpXHandleInvoked
        private void ImportFcpXHandleInvoked(Object sender, EventArgs args)
        {
            HandleInvokedInternal("Final Cut Pro X XML", ".fcpxml", "ImportFcpX", CreateFcpXmlImporter());
        }
        #endregion

        #region ImportAEHandleInvoked
        private void ImportAEHandleInvoked(Object sender, EventArgs args)
        {
            HandleInvokedInternal("Adobe Premiere", ".prproj", "ImportAE", new AEImporter());
        }
        #endregion
    }

    /// <summary>
    /// Holds data for one clip on one track. Only the constructor sets values; everything else is
    /// filled in by callers.
    /// </summary>
    public class ClipTrackItemInfo
    {
        public ClipTrackItemInfo(Project project, int clipIdx, int trackIdx)
        {
            this.clipIdx = clipIdx;
            this.trackIdx = trackIdx;
            // The three timecodes start at zero nanoseconds for the given project, and channels
            // starts as an empty list. The other fields keep their defaults of zero or null.
            inPoint = ProjectTimecode.FromNanos(project, 0);
            outPoint = ProjectTimecode.FromNanos(project, 0);
            duration = ProjectTimecode.FromNanos(project, 0);
            channels = new List<Int32>();
        }
        public Int32 clipIdx;
        public Int32 trackIdx;
        public Int64 start;
        public Int64 end;
        public Single gain;
        public Timecode inPoint;
        public Timecode outPoint;
        public Timecode duration;
        public String mediaPath;
        public String mediaUID;
        public String masterUID;
        public System.Xml.XmlElement eltClipTrackItem;
        public List<Int32> channels;
    }
}
