/*
 * Settings read once from an INI file when the object is constructed: recording and replaying of
 * actions, an alternate download folder, project behaviour, logging and placeholder media choices.
 * Fields are public and mutable, and later edits to the file are not seen by an existing instance.
 */
using Newtonsoft.Json;

namespace CalsaVel.Vegas.ChatEDT
{
    public class Config
    {
        public bool recordActions;
        public string recordActionsFilePath;
        
        public bool replayActions;
        public string replayActionsFilePath;
        
        public bool useAlternateDownloadFolder;
        public string alternateDownloadFolder;
        
        public bool saveInCreateProject;
        
        public int zoomFactor; // Zoom factor in percent
        
        public bool useThumbnailInPlaceholder;
        public bool usePreviewInPlaceholder;
        
        public string logLevel;
        public string logFilePath;

        /// <summary>
        /// Each read names a section and a key; the last argument is the value used when the key is
        /// absent.
        /// </summary>
        public Config(IniFile iniFile)
        {
            recordActions = iniFile.ReadValueAsBool("Debug", "recordActions", false);
            // The INI key is recordActionFileName, not the field name, so the file must use that
            // spelling.
            recordActionsFilePath = iniFile.ReadValueAsString("Debug", "recordActionFileName", @"C:\temp\chatedt.debug\actions.record");
            replayActions = iniFile.ReadValueAsBool("Debug", "replayActions", false);
            replayActionsFilePath = iniFile.ReadValueAsString("Debug", "replayActionFilePath", @"C:\temp\chatedt.debug\actions.replay");
            useAlternateDownloadFolder = iniFile.ReadValueAsBool("Debug", "useAlternateDownloadFolder", false);
            alternateDownloadFolder = iniFile.ReadValueAsString("Debug", "alternateDownloadFolder", @"C:\temp\chatedt.debug\media");
            saveInCreateProject = iniFile.ReadValueAsBool("Behavior", "saveInCreateProject", false);
            zoomFactor = iniFile.ReadValueAsInt("Behavior", "zoomFactor", 90);
            
            logLevel = iniFile.ReadValueAsString("Logging", "logLevel", "Info");
            logFilePath = iniFile.ReadValueAsString("Logging", "logFilePath", @"C:\temp\chatedt.debug\chatedt.log4net");
            useThumbnailInPlaceholder = iniFile.ReadValueAsBool("Behavior", "useThumbnailInPlaceholder", false);
            // Preview defaults to on and thumbnail to off when the INI omits them.
            usePreviewInPlaceholder = iniFile.ReadValueAsBool("Behavior", "usePreviewInPlaceholder", true);
        }
    }
}
