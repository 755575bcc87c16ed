using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Linq;

namespace CalsaVel.Vegas.VegasUtilities
{
    /// <summary>
    /// Interaction logic for MxAutoSaveDialog.xaml
    /// </summary>
    public partial class MxAutoSaveDialog : Window
    {
        Vegas m_Vegas;
        const uint IDH_DLG_ADVANCED_SAVE = 35000;        

        /// <summary>
        /// Initializes MxAutoSaveDialog and sets the window's necessary values
        /// </summary>
        /// <param name="vegas"></param>
        public MxAutoSaveDialog(Vegas vegas)
        {            
            try
            {
                // data stuff
                m_Vegas = vegas;
                // setup UI components
                InitializeComponent();
                SetupControlsWithCurrentValues();
                SetupSkins();
                SetupStrings();
            }
            catch (System.Exception e)
            {
                m_Vegas.LogEvent("MxAutoSaveDialog Init Failed: " + e.Message);
            }
        }

        /// <summary>
        /// Necessary step for localization
        /// </summary>
        private void SetupStrings()
        {
            this.Title = LRZ("VEGASBackupUtility");
            m_useAdvancedBackup.Content = LRZ("UseAdvancedBackup");
            m_restoreButton.Content = LRZ("Button.Restore");
            m_BackupIntervalLabel1.Content = LRZ("Backupinterval");
            m_BackupIntervalLabel2.Content = LRZ("Backupinterval");
            m_minutesLabel.Content = LRZ("Minutes");
            m_hoursLabel.Content = LRZ("Hours");
            m_backLimitLabel1.Content = LRZ("DailyBackupLimit");
            m_backLimitLabel2.Content = LRZ("RealTimeBackupLimit");
            m_SaveLocationLabel.Content = LRZ("SaveLocation");
            m_useTempDirectory.Content = LRZ("UseVEGASTemporaryfilesfolder");
            m_browseButton.Content = LRZ("Browse");
            m_clearBackupsButton.Content = LRZ("Clearallbackups");
            m_clearProjectButton.Content = LRZ("AutoSave.ClearProjBackups");
            m_okButton.Content = LRZ("Button.ok");
            m_cancelButton.Content = LRZ("Button.cancel");
            m_lastBackupLabel.Content = LRZ("AutoSave.LastBackupLabel");
            try
            {
                m_lastBackupTime.Content = GetLastBackupForCurrentProject();
            }
            catch (System.Exception e)
            {
                m_lastBackupTime.Content = LRZ("AutoSave.None");
                m_Vegas.LogEvent("MxAutoSaveDialog Last Backup Lookup Failed: " + e.Message);
            }

            //tool tip
            m_useAdvancedBackup.ToolTip = LRZ("AutoSave.AdvancedBackupTooltip");
            m_restoreButton.ToolTip = LRZ("AutoSave.RestoreButtonTooltip");

            //real time backups section
            m_realTimeAutoSave.Content = LRZ("AutoSave.RealTimeSave");
            m_useProjDirectory.Content = LRZ("AutoSave.UseProjDir");
            m_customDirectory.Content = LRZ("AutoSave.CustomDir");
            m_BackupMaxLabel1.Content = LRZ("AutoSave.Max");
            m_BackupMaxLabel2.Content = LRZ("AutoSave.Max");
        }

        /// <summary>
        /// Retrieves the last date a backup was made for the current loaded project
        /// </summary>
        /// <returns></returns>
        private string GetLastBackupForCurrentProject()
        {
            string lastBackup = LRZ("AutoSave.None");            
            DateTime lastBackupDate = new DateTime();
            string saveDir = GetAutoSaveDirectory();
            
            //get all files in all directories that start with the project name
            string[] folders = { "MinorBackups", "MajorBackups", "CriticalBackups", "RealTimeBackups" };
            for (int i = 0; i < folders.Length; i++)
            {
                if (Directory.Exists(saveDir + "\\" + folders[i]))
                {
                    string[] files = Directory.GetFiles(saveDir + "\\" + folders[i]);
                    foreach (string path in files)
                    {
                        FileInfo fInfo = new FileInfo(path);
                        string ext = Path.GetExtension(path);
                        int extraDots = Path.GetFileNameWithoutExtension(path).Count(x => x == '.');
                        if (ext == ".veg" && 0 < extraDots)
                        {
                            string modPath = Path.GetFileNameWithoutExtension(path);
                            if (modPath.Substring(0, modPath.LastIndexOf('.')) == Path.GetFileNameWithoutExtension(Project.ActiveProject.FilePath))
                            {
                                if (lastBackupDate.Ticks == 0)
                                {
                                    lastBackupDate = fInfo.CreationTime;
                                }
                                else
                                {
                                    //set it to the most recent file creation time of the project
                                    if (fInfo.CreationTime > lastBackupDate) lastBackupDate = fInfo.CreationTime;
                                }
                            }
                        }                        
                    }
                }
            }
            if (lastBackupDate.Ticks != 0)
            {
                lastBackup = lastBackupDate.ToString();
            }
            return lastBackup;
        }

        /// <summary>
        /// Warning that the real time autosave will override the other pref's in vegas
        /// </summary>
        /// <returns></returns>
        private bool DoWarning()
        {
            InformationDialog dlg = new InformationDialog(m_Vegas, true, false, false, false, "", "", false);
            dlg.m_dlgArgs.Title = LRZ("AutoSave.RealTimeWarningTitle");
            dlg.m_dlgArgs.Description = LRZ("AutoSave.RealTimeWarningDesc");
            dlg.SetupDialogStrings();
            dlg.ShowDialog();

            return !dlg.m_dlgArgs.WasCancelled;
        }

        /// <summary>
        /// Sets the TextBox elements' values to their current value in VEGAS
        /// </summary>
        private void SetupControlsWithCurrentValues()
        {
            // checkboxes
            m_useAdvancedBackup.IsChecked = !m_Vegas.GetPreference(TPreferenceBOOLType.ptpAutoSaveToFixedBackupDir);
            m_minuteBackupsButton.IsChecked = m_Vegas.GetPreference(TPreferenceBOOLType.ptpAutoSaveMinorBackups);
            m_hourBackupsButton.IsChecked = m_Vegas.GetPreference(TPreferenceBOOLType.ptpAutoSaveMajorBackups);
            m_dailyBackupsButton.IsChecked = m_Vegas.GetPreference(TPreferenceBOOLType.ptpAutoSaveCriticalBackups);
            m_realTimeBackupsButton.IsChecked = m_Vegas.GetPreference(TPreferenceBOOLType.ptpAutoSaveRealTimeBackups);
            // spinners
            m_minorSpinner.NumValue = m_Vegas.GetPreference(TPreferenceIntType.ptpAutoSaveMinorBackupFrequencyMinutes);
            m_majorSpinner.NumValue = m_Vegas.GetPreference(TPreferenceIntType.ptpAutoSaveMajorBackupFrequencyHours);
            m_DailyMaxSpinner.NumValue = m_Vegas.GetPreference(TPreferenceIntType.ptpAutoSaveMaxCriticalBackups);
            m_RTMaxSpinner.NumValue = m_Vegas.GetPreference(TPreferenceIntType.ptpAutoSaveMaxRealTimeBackups);
            // directories
            m_saveDirectory.Text = m_Vegas.GetPreference(TPreferenceStringType.ptpAutoSaveDirectory);
            if (m_Vegas.GetPreference(TPreferenceBOOLType.ptpAutoSaveToVegasTemporaryFiles))
            {
                m_useTempDirectory.IsChecked = true;
            }
            else if (m_Vegas.GetPreference(TPreferenceBOOLType.ptpAutoSaveToProjFolder))
            {
                m_useProjDirectory.IsChecked = true;
            }
            else
            {
                m_customDirectory.IsChecked = true;
            }
            //real time backups section
            m_realTimeAutoSave.IsChecked = m_Vegas.GetPreference(TPreferenceBOOLType.ptpAutoSaveRealTime);

            //move studio doesn't have these options
            if (Appgrade.IsMovieStudio())
            {
                m_hoursSection.Visibility = System.Windows.Visibility.Collapsed;
                m_realTimeSection.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        #region Skins
        /// <summary>
        /// Obtains the colors for the different skin elements
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        Color GetWPFColor(System.Drawing.Color c)
        {
            return Color.FromArgb(c.A, c.R, c.G, c.B);
        }
        
        public Brush ColorBG
        {
            get;
            set;
        }
        public Brush ColorD
        {
            get;
            set;
        }
        public Brush ColorM
        {
            get;
            set;
        }
        public Brush ColorL
        {
            get;
            set;
        }
        public Brush TextColor
        {
            get;
            set;
        }
        public Brush SelectedColor
        {
            get;
            set;
        }
        public Brush GrayTextColor
        {
            get;
            set;
        }

        public Brush DisabledColor
        {
            get;
            set;
        }

        /// <summary>
        /// Needed method to set the color of the window elements to match the VEGAS theme
        /// </summary>
        private void SetupSkins()
        {            
            ColorL = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.ControlLightLight));
            ColorM = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.ControlLight));
            ColorD = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.ControlDark));
            ColorBG = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.ControlDarkDark));
            TextColor = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.WindowText));
            SelectedColor = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.Highlight));
            GrayTextColor = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.GrayText));
            DisabledColor = new SolidColorBrush(GetWPFColor(CalsaVel.RaldaVo.Skins.Skins.Colors.ButtonShadow));

            this.Background = ColorBG;
        }
        #endregion

        /// <summary>
        /// Actions to do on click of the OK button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            SetPreferencesInApp();
            
            Close();
        }

        /// <summary>
        /// Actions to do on click of the Cancel button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Callback method to check if the user wants to proceed with deleting all VEGAS project backups
        /// </summary>
        /// <returns></returns>
        private bool AreYouSure(bool forProject)
        {
            InformationDialog dlg = new InformationDialog(m_Vegas, true, true, false, false, "", "", false);
            dlg.m_dlgArgs.Title = LRZ("AutoSave.Warning");
            dlg.m_dlgArgs.Description = forProject ? LRZ("AutoSave.AreYouSureProject") : LRZ("AutoSave.AreYouSure");
            dlg.SetupDialogStrings();
            dlg.ShowDialog();

            return !dlg.m_dlgArgs.WasCancelled;
        }

        /// <summary>
        /// All checks are done in the COM, just call it
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ClearAll_Click(object sender, RoutedEventArgs e)
        {
            if (AreYouSure(false))
            {                
                // COM: all UI checks are performed on the COM
                Vegas.COM.PurgeAllAutoSaveFiles(false);
            }
        }

        /// <summary>
        /// All checks are done in the COM, just call it
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ClearProject_Click(object sender, RoutedEventArgs e)
        {
            if (AreYouSure(true))
            {                
                Vegas.COM.PurgeAllAutoSaveFiles(true);
            }
        }

        /// <summary>
        /// Restore button callback, shows the restore dialog
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Restore_Click(object sender, RoutedEventArgs e)
        {
            ProjectRestore restoreDialog = new ProjectRestore(m_Vegas);
            if (restoreDialog.ShowDialog().GetValueOrDefault()) //An action was taken successfully (some backup was found)
            {
                this.Close();
            }
        }

        /// <summary>
        /// Callback method for when the help button is clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            ShowHelp();
        }

        /// <summary>
        /// Sets newly provided settings in the active instance of vegas
        /// </summary>
        void SetPreferencesInApp()
        {
            // Set directory setting
            m_Vegas.SetPreference(TPreferenceBOOLType.ptpAutoSaveToVegasTemporaryFiles, m_useTempDirectory.IsChecked.GetValueOrDefault());
            m_Vegas.SetPreference(TPreferenceBOOLType.ptpAutoSaveToProjFolder, m_useProjDirectory.IsChecked.GetValueOrDefault());
            if (m_customDirectory.IsChecked.GetValueOrDefault())
            {
                string newPath = m_saveDirectory.Text;
                if (!newPath.EndsWith("\\"))
                {
                    newPath += "\\";
                }
                m_Vegas.SetPreference(TPreferenceStringType.ptpAutoSaveDirectory, newPath);
            }

            //real time autosave setting - we UI prevent the real autosave from being checked with the regular timed backups
            m_Vegas.SetPreference(TPreferenceBOOLType.ptpAutoSaveRealTime, m_realTimeAutoSave.IsChecked.GetValueOrDefault());

            if (m_useAdvancedBackup.IsChecked.GetValueOrDefault())
            {
                // Set advanced backup parameters
                m_Vegas.SetPreference(TPreferenceBOOLType.ptpAutoSaveToFixedBackupDir, false);
                m_Vegas.SetPreference(TPreferenceBOOLType.ptpAutoSaveMinorBackups, m_minuteBackupsButton.IsChecked.GetValueOrDefault());
                m_Vegas.SetPreference(TPreferenceBOOLType.ptpAutoSaveMajorBackups, m_hourBackupsButton.IsChecked.GetValueOrDefault());
                m_Vegas.SetPreference(TPreferenceBOOLType.ptpAutoSaveCriticalBackups, m_dailyBackupsButton.IsChecked.GetValueOrDefault());
                m_Vegas.SetPreference(TPreferenceBOOLType.ptpAutoSaveRealTimeBackups, m_realTimeBackupsButton.IsChecked.GetValueOrDefault());
                m_Vegas.SetPreference(TPreferenceIntType.ptpAutoSaveMinorBackupFrequencyMinutes, m_minorSpinner.NumValue);
                m_Vegas.SetPreference(TPreferenceIntType.ptpAutoSaveMajorBackupFrequencyHours, m_majorSpinner.NumValue);
                m_Vegas.SetPreference(TPreferenceIntType.ptpAutoSaveMaxCriticalBackups, m_DailyMaxSpinner.NumValue);
                m_Vegas.SetPreference(TPreferenceIntType.ptpAutoSaveMaxRealTimeBackups, m_RTMaxSpinner.NumValue);
            }
            else
            {
                m_Vegas.SetPreference(TPreferenceBOOLType.ptpAutoSaveToFixedBackupDir, true);
            }
        }

        private void m_browseButton_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                folderBrowserDialog.SelectedPath = m_saveDirectory.Text;
                System.Windows.Forms.DialogResult result = folderBrowserDialog.ShowDialog();
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    m_saveDirectory.Text = folderBrowserDialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Localization string retriever method
        /// </summary>
        /// <param name="id">The string ID to localize</param>
        /// <returns></returns>
        public static string LRZ(string id)
        {
            return Vegas.LRZ(string.Format("VegasUtilities.{0}", id));
        }

        /// <summary>
        /// Gets the directory where the autosaves are currently being saved
        /// </summary>
        /// <returns></returns>
        string GetAutoSaveDirectory()
        {
            string saveDir = m_Vegas.GetPreference(TPreferenceStringType.ptpAutoSaveDirectory);
            if (m_Vegas.GetPreference(TPreferenceBOOLType.ptpAutoSaveToVegasTemporaryFiles))
            {
                saveDir = m_Vegas.GetPreference(TPreferenceStringType.ptpTempDirectory);
            }
            return saveDir;
        }

        /// <summary>
        /// Sets up the real-time autosave - the hour and minute backup options are disabled if this is 
        /// checked since the real-time autosave is checked during the minor interval instead of the 
        /// typical minor backup parameters
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void m_realTimeBackupsButton_Checked(object sender, RoutedEventArgs e)
        {
            if (m_realTimeBackupsButton.IsChecked.GetValueOrDefault() && IsLoaded)
            {
                if (DoWarning())
                {
                    m_minuteBackupsButton.IsChecked = false;
                    m_hourBackupsButton.IsChecked = false;
                    m_dailyBackupsButton.IsChecked = false;
                }
                else
                {
                    m_realTimeBackupsButton.IsChecked = false;
                }
            }
        }

        private void m_realTimeAutoSave_Checked(object sender, RoutedEventArgs e)
        {
            if (m_realTimeAutoSave.IsChecked.GetValueOrDefault() && IsLoaded)
            {
                if (DoWarning())
                {
                    m_realTimeBackupsButton.IsChecked = false;
                }
                else
                {
                    m_realTimeAutoSave.IsChecked = false;
                }
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F1)
            {
                e.Handled = true;
                ShowHelp();
            }
        }

        private void ShowHelp()
        {
            IntPtr hwndOwner = new WindowInteropHelper(this).Handle;
            Vegas.COM.ShowHelp(hwndOwner, IDH_DLG_ADVANCED_SAVE);
        }
    }
}
