/*
 * Holds one asset entry for the browser list. Plain properties carry the hub asset, its parent
 * collection and its file details. IsLocal, IsCloud, IsSynching and Thumb raise PropertyChanged on
 * every set, so bound views refresh sync badges and thumbnails. The two date display strings are
 * computed on each read from the stored UTC dates.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;
using Belrinor.Hub.Sdk.SdkInterface;
using TimeZoneInfo = System.TimeZoneInfo;

namespace CalsaVel.Vegas.HubExplorer
{
    public class UserContent : INotifyPropertyChanged
    {
        #region Attributes

        private BitmapImage thumb;
        private bool isLocal;
        private bool isCloud;
        private bool isSynching;

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Properties

        public MxAssetFile AssetFile { get; set; }

        public MxAssetCollection MxParent { get; set; }

        public string Name { get; set; }

        public long Size { get; set; }

        public string MimeType { get; set; }

        public bool IsAssetPartOfVEGASProjects { get; set; }

        public bool IsSubClip { get; set; }

        public bool IsFileDropAsset { get; set; }

        /// <summary>
        /// Raises PropertyChanged on every assignment, even when the value is unchanged. IsCloud,
        /// IsSynching and Thumb follow the same pattern.
        /// </summary>
        public bool IsLocal
        {
            get => isLocal;
            set
            {
                isLocal = value;
                OnPropertyChanged(nameof(IsLocal));
            }
        }

        public bool IsCloud
        {
            get => isCloud;
            set
            {
                isCloud = value;
                OnPropertyChanged(nameof(IsCloud));
            }
        }

        public bool IsSynching
        {
            get => isSynching;
            set
            {
                isSynching = value;
                OnPropertyChanged(nameof(IsSynching));
            }
        }

        /// <summary>
        /// Returns Name, so it changes whenever Name does.
        /// </summary>
        public String AutomationId => Name;

        public CalsaVel.Vegas.HubExplorer.Type Type { get; set; }

        public DateTime UploadDate { get; set; }

        public DateTime CreationDate { get; set; }

        public GridLength Start { get; set; }

        public GridLength Mid { get; set; }

        public GridLength End { get; set; }

        /// <summary>
        /// Recomputed from UploadDate on each read. No change notification is raised for it, so a
        /// binding shows a new date only when it reads the property again.
        /// </summary>
        public string UploadDateDisplayString => ConvertToLocalDateTimeString(UploadDate);

        public string CreationDateDisplayString => ConvertToLocalDateTimeString(CreationDate);

        #endregion

        public BitmapImage Thumb
        {
            get => thumb;
            set
            {
                thumb = value;
                OnPropertyChanged(nameof(Thumb));
            }
        }

        /// <summary>
        /// A null or empty name tells WPF bindings that all properties may have changed.
        /// </summary>
        private void OnPropertyChanged(string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #region Methods

        ~UserContent()
        {
            thumb = null;
        }

        /// <summary>
        /// Expects a UTC value. MinValue and MaxValue mark an unknown date and become the localized
        /// not-applicable text.
        /// </summary>
        private String ConvertToLocalDateTimeString(DateTime utcDateTime)
        {
            try
            {
                if (utcDateTime == DateTime.MinValue ||
                    utcDateTime == DateTime.MaxValue)
                {
                    return Vegas.LRZ("HubExplorer.NotApplicable");
                }

                TimeZoneInfo timeZoneInfo = TimeZoneInfo.Local;
                // ConvertTimeFromUtc throws when the value's Kind is Local, and the catch then
                // falls back to the unconverted string. Example: 14:00 UTC in a UTC+2 zone is
                // shown as 16:00 in the current culture's format.
                DateTime localTimeDateTime = TimeZoneInfo.ConvertTimeFromUtc(utcDateTime, timeZoneInfo);

                return localTimeDateTime.ToString();
            }
            catch
            {
            }

            return utcDateTime.ToString();
        }

        #endregion
    }
}
