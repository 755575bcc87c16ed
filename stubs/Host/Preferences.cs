// Stand-in for the host editor's preference ids and store (namespace CalsaVel.Vegas): values
// live in memory; an id never set reads as the stand-in's default (false, 0, empty).
namespace CalsaVel.Vegas
{
    public enum TPreferenceBOOLType { AllowHardwareRendering, AutoSaveHub, ConfirmPowerUserMode, DisableUIForVEGASHubLogin, ForceTextBasedEditing, MediaTrackerOverlayOnMouseMove, PREF_BOOL_ALWAYS_ARM_TRACK_AND_RECORD, PREF_BOOL_DONT_ASK_ARM_RECORD, PREF_bUseAutoLoginUrlString, PREF_bUseBelrinorIntegrationSDK, PREF_bUseLogoutUrlString, PROJE_UseDefaultsInSubtitlesDlg, PrefBoolShowSortOrderOverrideWarning, ShowMultiVersionWarning, ShowWarningForVEGASHubLogout, Snapping_EnableSnapping, TPreferenceBOOL_VIDEOPREFS_DISPLAYEFFECTS, ToolbarAutoRipple, _LEAVE_GAP_WHEN_INSERTING_EDITOR_PASTE_MODE, pbrAutoSaveInProjectFolder, pbrAutoSaveInProjectMediaFolder, ptpAutoSaveCriticalBackups, ptpAutoSaveMajorBackups, ptpAutoSaveMinorBackups, ptpAutoSaveRealTime, ptpAutoSaveRealTimeBackups, ptpAutoSaveToFixedBackupDir, ptpAutoSaveToProjFolder, ptpAutoSaveToVegasTemporaryFiles, subtitleFromRegion_UseDefaultPreset }
    public enum TPreferenceBoolType { UseOnlineHelpCustomURL, classicAuxInAudioInputMode }
    public enum TPreferenceIntType { MaxRecentDir, MaxRecentRenderTemplate, PN_INT_OFXRESOLUTION, PROJE_SubtitlesDefaultPresetIndex, TimersMinimumRefreshTreshold, ptpAutoSaveMajorBackupFrequencyHours, ptpAutoSaveMaxCriticalBackups, ptpAutoSaveMaxRealTimeBackups, ptpAutoSaveMinorBackupFrequencyMinutes, subtitleFromRegion_DefaultPresetIndex }
    public enum TPreferenceLongLongType { FreezeDuration }
    public enum TPreferenceStringType { CurrentDocumentsPath, LASTMEDIAPATH, OnlineHelpCustomURL, PREF_STR_AIMEDIASERVICEDIR, SharedFilesFolder, TPT_szSpeechRecognitionURL, TPT_szVEGASHubProductKey, VegasFXPackagePath, WORKBENCHEDGEMODEDITOR_PRODUCTKEY, WORKBENCHEDGEMODEDITOR_URLBASEPATH, k_Vegas13_PREF_HubProductId, k_Vegas13_PREF_HubWebURL, k_Vegas22_PREF_UrlProvider, pstAutoSaveFolder, pstProjectMediaFolder, ptpAutoSaveDirectory, ptpTempDirectory }
    public enum TPreferenceUnsignedIntType { ToolbarAutoRippleMode }

    public partial class Vegas
    {
        public bool GetPreference(TPreferenceBOOLType id) => Preferences.TryGetValue(id.ToString(), out object v) ? (bool)v : false;
        public void SetPreference(TPreferenceBOOLType id, bool value) => Preferences[id.ToString()] = value;
        public bool GetPreference(TPreferenceBoolType id) => Preferences.TryGetValue(id.ToString(), out object v) ? (bool)v : false;
        public void SetPreference(TPreferenceBoolType id, bool value) => Preferences[id.ToString()] = value;
        public int GetPreference(TPreferenceIntType id) => Preferences.TryGetValue(id.ToString(), out object v) ? (int)v : 0;
        public void SetPreference(TPreferenceIntType id, int value) => Preferences[id.ToString()] = value;
        public long GetPreference(TPreferenceLongLongType id) => Preferences.TryGetValue(id.ToString(), out object v) ? (long)v : 0;
        public void SetPreference(TPreferenceLongLongType id, long value) => Preferences[id.ToString()] = value;
        public string GetPreference(TPreferenceStringType id) => Preferences.TryGetValue(id.ToString(), out object v) ? (string)v : "";
        public void SetPreference(TPreferenceStringType id, string value) => Preferences[id.ToString()] = value;
        public uint GetPreference(TPreferenceUnsignedIntType id) => Preferences.TryGetValue(id.ToString(), out object v) ? (uint)v : 0;
        public void SetPreference(TPreferenceUnsignedIntType id, uint value) => Preferences[id.ToString()] = value;
    }
}
