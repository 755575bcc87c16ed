/*
 * Holds one preset shown in the picker: its plugin, names, position and thumbnail. Only Thumbnail
 * raises PropertyChanged, so a bound view updates when an image arrives but not when the other
 * properties change.
 */
using CalsaVel.Vegas;
using System.ComponentModel;

namespace CalsaVel.Vegas.TransitionWPF
{
    public class PresetItem : INotifyPropertyChanged
    {
        public string PlugInName { get; set; }
        public string PresetName { get; set; }
        /// <summary>
        /// Fixed at construction; it is false unless the constructor is given true.
        /// </summary>
        public bool IsPackage { get; }

        public string PlugInUniqueID { get; set; }
        public PresetItem(bool isPackage = false) { IsPackage = isPackage; }

        public int Index { get; set; }

        /// <summary>
        /// Built from Index, so an Index of 3 gives "Preset3".
        /// </summary>
        public string AutomationId
        {
            get { return string.Format("Preset{0}", Index); }
        }

        public PlugInNode PlugIn { get; set; }

        private System.Windows.Media.Imaging.BitmapImage _Thumbnail;
        public System.Windows.Media.Imaging.BitmapImage Thumbnail {
            get => _Thumbnail;
            set
            {
                _Thumbnail = value;
                OnPropertyChanged("Thumbnail");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
