/*
 * Models one checkbox in the render-as dialog. Its type picks a localized label from a fixed
 * table. Its checked, enabled and visible states notify bound views when they are set through the
 * properties. IsChecked and SetCheckState read and write the same checked flag directly.
 */
using System;
using System.ComponentModel;

namespace CalsaVel.Vegas
{
    public class RenderOption : INotifyPropertyChanged
    {
        private Boolean     m_checkedState;
        private Boolean     m_enabled;
        private Boolean     m_visible;
        private RenderAsOption    m_type;
        private String      m_name;

        public Boolean CheckedState
        {
            get
            {
                return m_checkedState;
            }
            set
            {
                m_checkedState = value;
                OnPropertyChanged("CheckedState");
            }
        }
        public Boolean Enabled
        {
            get
            {
                return m_enabled;
            }
            set
            {
                m_enabled = value;
                OnPropertyChanged("Enabled");
            }
        }
        public Boolean Visible
        {
            get
            {
                return m_visible;
            }
            set
            {
                m_visible = value;
                OnPropertyChanged("Visible");
            }
        }
        public RenderAsOption Type
        {
            get
            {
                return m_type;
            }
            set
            {
                m_type = value;
            }
        }
        public String Name
        {
            get
            {
                return m_name;
            }
        }
        /// <summary>
        /// Indexed by the integer value of RenderAsOption, so its order must follow the enum order
        /// labelled on each line; a value past the end throws IndexOutOfRangeException in the
        /// constructor. The labels are looked up once, when the type is first used.
        /// </summary>
        private static readonly String[]    OPTIONS_NAMES = new String[]{
            LRZ( "CheckBox.RegionOnly" ),               // AsRegion            
            LRZ( "CheckBox.StretchToFill" ),            // StretchToFill,
            LRZ( "CheckBox.Rotation" ),                 // Rotation,
            LRZ( "CheckBox.SaveMarkers" ),              // SaveMarkers,
            LRZ( "CheckBox.SaveProjectPath" ),          // SaveProjectPath,
            LRZ( "CheckBox.GenerateLoudnessLog" ),      // GenerateLoudnessLog,
            LRZ( "CheckBox.MultichannelAudio" ),        // MultichannelAudio
            LRZ( "CheckBox.SwapProxies"),               // SwapProxies
            LRZ("CheckBox.AiReframe")                   // AiReframe
        };

        public RenderOption(RenderAsOption type )
        {
            m_type = type;
            m_name = OPTIONS_NAMES[(int)type];
        }
        public Boolean IsChecked()
        {
            return m_checkedState;
        }
        /// <summary>
        /// Changes the flag without raising CheckedState, so this call does not refresh a bound
        /// checkbox.
        /// </summary>
        public void SetCheckState( Boolean isChecked )
        {
            m_checkedState = isChecked;
        }
        public override String ToString()
        {
            return m_name;
        }

        public static String LRZ( String id )
        {
            // Builds keys such as "RenderAs.CheckBox.RegionOnly"; the cast gives the null a type,
            // so the call binds to the overload that takes a CultureInfo.
            return Vegas.LRZ( String.Format( "RenderAs.{0}", id ), (System.Globalization.CultureInfo)null );
        }
        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(String name)
        {
            // Same local copy as in RenderItemBase, guarding against the handler list changing
            // between the check and the call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion
    }
}
