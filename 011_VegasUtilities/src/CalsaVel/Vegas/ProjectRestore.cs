/*
 * Shows a window that lists autosave backup project files and lets the user open or delete one.
 * The constructor applies skin colours, fills the list and sets the localized strings, then marks
 * the window initialized. Only after that do the radio-button handlers rebuild the list.
 * LoadBackupList scans the backup subfolders of the folder chosen by GetAutoSaveDirectory. It
 * keeps project files whose names carry an extra dotted suffix and sorts them newest first with
 * ProjectRestoreItemComparer. Loading opens the selected file either through LaunchCreatorApp or
 * in the current instance, then closes the window with a true DialogResult.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Shapes;
using System.IO;
using Path = System.IO.Path;

namespace CalsaVel.Vegas
{
    /// <summary>
    /// Interaction logic for ProjectRestore.xaml
    /// </summary>
    public partial class ProjectRestore : System.Windows.Window
    {
        #region WPFColor Helper

        /// <summary>
        /// Host object used for preferences, logging and opening projects. The constructor assigns
        /// it first, so the catch block can always log through it.
        /// </summary>
        Vegas m_Vegas;
        /// <summary>
        /// Stays false until the constructor finishes without an exception. The Checked handlers
        /// test it, so a Checked event raised before or during construction does not run
        /// LoadBackupList early. If construction fails, the flag stays false and the handlers never
        /// reload.
        /// </summary>
        bool m_isInitialized;

        /// <summary>
        /// Copies the alpha, red, green and blue bytes unchanged, so a drawing colour (255, 40, 40,
        /// 40) becomes a media colour with the same four values.
        /// </summary>
        System.Windows.Media.Color GetWPFColor(System.Drawing.Color c)
        {
            return System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        #endregion

        #region System Colors

        public System.Windows.Media.Brush ColorBG { get; set; }
        public System.Windows.Media.Brush ColorD { get; set; }
        public System.Windows.Media.Brush ColorM { get; set; }
        public System.Windows.Media.Brush ColorL { get; set; }
        public System.Windows.Media.Brush TextColor { get; set; }
        public System.Windows.Media.Brush SelectedColor { get; set; }
        public System.Windows.Media.Brush GrayTextColor { get; set; }
        public System.Windows.Media.Brush DisabledColor { get; set; }
        #endregion
        #region Skins
        /// <summary>
        /// Builds one solid brush per skin colour, then copies some of them into the window's
        /// resource dictionary under the scrollbar keys. Any style that looks up those keys picks
        /// up the skin. It needs InitializeComponent to have run, because it touches the named
        /// controls.
        /// </summary>
        void SetupSkins()
        {
            ColorL = new System.Windows.Media.SolidColorBrush(GetWPFColor(RaldaVo.Skins.Skins.Colors.ControlLightLight));
            ColorM = new System.Windows.Media.SolidColorBrush(GetWPFColor(RaldaVo.Skins.Skins.Colors.ControlLight));
            ColorD = new System.Windows.Media.SolidColorBrush(GetWPFColor(RaldaVo.Skins.Skins.Colors.ControlDark));
            ColorBG = new System.Windows.Media.SolidColorBrush(GetWPFColor(RaldaVo.Skins.Skins.Colors.ControlDarkDark));
            TextColor = new System.Windows.Media.SolidColorBrush(GetWPFColor(RaldaVo.Skins.Skins.Colors.WindowText));
            SelectedColor = new System.Windows.Media.SolidColorBrush(GetWPFColor(RaldaVo.Skins.Skins.Colors.Highlight));
            GrayTextColor = new System.Windows.Media.SolidColorBrush(GetWPFColor(RaldaVo.Skins.Skins.Colors.GrayText));
            DisabledColor = new System.Windows.Media.SolidColorBrush(GetWPFColor(RaldaVo.Skins.Skins.Colors.ButtonShadow));

            // Set scrollbar colours
            this.Resources["ScrollbarColor"] = ColorM;
            this.Resources["ScrollbarHoverColor"] = ColorL;
            this.Resources["ScrollbarBackgroundColor"] = ColorD;
            // Foreground and background both use ColorD.
            this.Resources["ScrollbarForegroundColor"] = ColorD;
            this.Resources["ScrollArrowColor"] = TextColor;

            // Colours
            this.Background = ColorBG;
            m_mainPanel.Background = ColorD;
            // Hidden rather than collapsed, so the layout keeps the checkbox's space.
            if (Appgrade.IsMovieStudio())
            {
                m_openInAnotherInstance.Visibility = Visibility.Hidden;
            }

        }
        #endregion

        #region Localize Table

        /// <summary>
        /// Set up the UI strings to the correct culture
        /// </summary>
        void SetupStrings()
        {
            // Each key gets the "VegasUtilities." prefix from LRZ, so "Button.cancel" is looked up
            // as "VegasUtilities.Button.cancel".
            this.Title = LRZ("ProjectRestore");
            m_allBackupsButton.Content = LRZ("AllBackups");
            m_currentProjectOnlyButton.Content = LRZ("CurrentProjectOnly");
            m_loadBackupButton.Content = LRZ("LoadSelected");
            m_cancelButton.Content = LRZ("Button.cancel");
            m_deleteSelectedButton.Content = LRZ("AutoSave.DeleteSelected");
            m_headerNameLabel.Content = LRZ("AutoSave.NameLabel");
            m_headerTypeLabel.Content = LRZ("AutoSave.TypeLabel");
            m_headerDateLabel.Content = LRZ("AutoSave.DateLabel");
            m_openInAnotherInstance.Content = LRZ("AutoSave.OpenInNewInstance");

        }
        #endregion


        /// <summary>
        /// Class Constructor
        /// </summary>
        public ProjectRestore(Vegas vegas)
        {
            // The order matters. InitializeComponent creates the controls that the later steps
            // use, and LoadBackupList reads m_allBackupsButton.IsChecked. An exception at any step
            // is only logged, so the window still exists but may be half set up.
            try {
                m_Vegas = vegas;
                InitializeComponent();
                SetupSkins();
                LoadBackupList();
                SetupStrings();
                m_isInitialized = true;
            }
            catch (Exception ex) {
                m_Vegas.LogEvent("ProjectRestore Init Failed: " + ex.Message);
            }
        }

        
        /// <summary>
        /// Starts from the autosave folder preference. The project media folder wins when its flag
        /// is set. Otherwise the current project's folder is used when its flag is set and the
        /// project has a path; for example, C:\Work\Song.veg gives C:\Work. In every other case the
        /// autosave folder is kept.
        /// </summary>
        private string GetAutoSaveDirectory()
        {
            string folderPath = m_Vegas.GetPreference(TPreferenceStringType.pstAutoSaveFolder);
            if (m_Vegas.GetPreference(TPreferenceBOOLType.pbrAutoSaveInProjectMediaFolder)) {
                folderPath = m_Vegas.GetPreference(TPreferenceStringType.pstProjectMediaFolder);
            } else if (m_Vegas.GetPreference(TPreferenceBOOLType.pbrAutoSaveInProjectFolder)) {
                // A project with no file path keeps the autosave folder.
                if (Project.COM.FilePath != null) {
                    folderPath = Path.GetDirectoryName(Project.COM.FilePath);
                }
            }
            return folderPath;
        }
        /// <summary>
        /// Rebuilds the whole list from disk on each call. Checks the four backup subfolders, keeps
        /// matching project files, and filters them to the active project unless "all backups" is
        /// checked.
        /// </summary>
        private void LoadBackupList()
        {
            List<ProjectRestoreItem> autosavelist = new List<ProjectRestoreItem>();

            string folderPath = GetAutoSaveDirectory();

            // A trailing backslash lets the subfolder names be appended directly.
            if (!folderPath.EndsWith("\\")) {
                folderPath += "\\";
            }

            // Parallel arrays: index i gives both the folder name and its display label, so the
            // two must stay the same length and in the same order.
            string[] backupType = { "MinorBackups", "MajorBackups", "CriticalBackups", "RealTimeBackups" };
            string[] backupName = { "Minor backup", "Major Backup", "Critical Backup", "RealTime Backup" };

            for (int i = 0; i < backupType.Length; i++) {
                if (Directory.Exists(folderPath + backupType[i])) {
                    string[] files = Directory.GetFiles(folderPath + backupType[i]);
                    foreach (string s in files) {
                        FileInfo f = new FileInfo(s);
                        string ext = Path.GetExtension(s);
                        // Counts the dots left after the extension is removed. For "Song.12.veg"
                        // the base is "Song.12", with one dot, so the file qualifies and the
                        // original name is "Song". LastIndexOf keeps inner dots, so "My.Song.12"
                        // gives "My.Song".
                        int doubleExt = Path.GetFileNameWithoutExtension(s).Count(x => x == '.');
                        // The extension depends on the product, and the comparison is
                        // case-sensitive, so ".VEG" files are skipped.
                        if(ext == (Appgrade.IsVegasPro() ? ".veg" : ".vf") && 0 < doubleExt) {
                            string baseName = Path.GetFileNameWithoutExtension(s);
                            string originalName = baseName.Substring(0, baseName.LastIndexOf('.'));

                            // When the active project has no file path,
                            // GetFileNameWithoutExtension returns null and no backup matches
                            // unless all backups are shown.
                            if ((originalName == Path.GetFileNameWithoutExtension(Project.ActiveProject.FilePath)) || (m_allBackupsButton.IsChecked == true)) {
                                autosavelist.Add(new ProjectRestoreItem {
                                    Name = Path.GetFileNameWithoutExtension(s),
                                    Time = f.CreationTime.ToString(),
                                    Type = backupName[i],
                                    Path = s,
                                    dateTime = f.CreationTime
                                });
                            }
                        }
                    }
                }
            }

            // Sorts newest first by creation time; the display string in Time plays no part in
            // ordering.
            autosavelist.Sort(new ProjectRestoreItemComparer());
            // Assigning a new list replaces the displayed items, and the previous selection is
            // lost.
            m_projectList.ItemsSource = autosavelist;
        }

        private void m_allBackupsButton_Checked(object sender, RoutedEventArgs e)
        {
            if (m_isInitialized) {
                LoadBackupList();
            }
        }

        private void m_currentProjectOnlyButton_Checked(object sender, RoutedEventArgs e)
        {
            if (m_isInitialized) {
                LoadBackupList();
            }
        }

        /// <summary>
        /// Does nothing when no row is selected. Otherwise it opens the chosen file and closes with
        /// DialogResult true.
        /// </summary>
        private void m_loadBackupButton_Click(object sender, RoutedEventArgs e)
        {
            ProjectRestoreItem restoreItem = (ProjectRestoreItem)m_projectList.SelectedItem;
            if (restoreItem == null) {
                return;
            }
            if (m_openInAnotherInstance.IsChecked == true) {
                Vegas.COM.LaunchCreatorApp(restoreItem.Path);
            } else {
                m_Vegas.OpenProject(restoreItem.Path);
                m_Vegas.Project.SetUntitledFlag();
            }
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Closes without setting DialogResult, so ShowDialog returns false to its caller.
        /// </summary>
        private void m_cancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Deletes the selected file from disk straight away, with no confirmation, then rescans so
        /// the row disappears.
        /// </summary>
        private void m_deleteSelectedButton_Click(object sender, RoutedEventArgs e)
        {
            ProjectRestoreItem restoreItem = (ProjectRestoreItem)m_projectList.SelectedItem;
            if (restoreItem == null) {
                return;
            }
            File.Delete(restoreItem.Path);
            LoadBackupList();
        }

        /// <summary>
        /// Prefixes the id with "VegasUtilities." and passes null as the second argument of
        /// Vegas.LRZ.
        /// </summary>
        public static String LRZ(string id)
        {
            return Vegas.LRZ(string.Format("VegasUtilities.{0}", id), null);
        }
    }


    /// <summary>
    /// One row of the backup list. Time is the creation time formatted for display; dateTime is the
    /// same instant, kept for sorting.
    /// </summary>
    public class ProjectRestoreItem
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Time { get; set;}
        public string Path { get; set;}
        public DateTime dateTime { get; set; }
    }
    /// <summary>
    /// Orders items by descending dateTime. For a at 10:00 and b at 09:00 it returns -1, so a comes
    /// first; equal times return 0.
    /// </summary>
    public class ProjectRestoreItemComparer : IComparer<ProjectRestoreItem>
    {
        public int Compare(ProjectRestoreItem a, ProjectRestoreItem b)
        {
            if (a.dateTime == b.dateTime) {
                return 0;
            } else if(a.dateTime > b.dateTime) {
                return -1;
            } else {
                return 1;
            }
        }
    }
}
