/*
 * Holds the name, id, file extensions and capability flags shared by render formats. It raises
 * property-change notifications for the values a view tracks, search visibility and multichannel
 * support. The constructor normalizes the name and extensions so the other methods can use them
 * without null checks. MakeSearchTerms is a static helper that turns typed text into lowercase
 * terms with digit-grouping separators removed.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows;
using System.Text;
using System.Globalization;

namespace CalsaVel.Vegas
{
    public class RenderItemBase : INotifyPropertyChanged
    {
        #region Data Members
        protected String        m_name;
        protected Guid          m_guid;
        /// <summary>
        /// Never null after construction, because the constructor substitutes an empty array;
        /// GetFileExtension and AllExtensions rely on this.
        /// </summary>
        protected String[]      m_extensions;
        protected Boolean       m_supportsMarkers;
        protected Boolean       m_supportsLinkedProject;
        protected Boolean       m_isSelected;
        protected Boolean       m_canEditTemplates;
        protected Boolean       m_hasAboutBox;
        protected Boolean       m_supportsMultichannel;

        /// <summary>
        /// Starts collapsed; changes go through SearchViz, which notifies the view.
        /// </summary>
        private Visibility      m_searchViz = Visibility.Collapsed;
        #endregion

        #region Properties
        public String Name
        {
            get
            {
                return m_name;
            }
            set
            {
                m_name = value;
            }
        }
        public Guid Guid
        {
            get
            {
                return m_guid;
            }
        }
        public String[] Extensions
        {
            get
            {
                return m_extensions;
            }
        }
        public Boolean SupportsMarkers
        {
            get
            {
                return m_supportsMarkers;
            }
            set
            {
                m_supportsMarkers = value;
            }
        }
        public Boolean SupportsLinkedProject
        {
            get
            {
                return m_supportsLinkedProject;
            }
            set
            {
                m_supportsLinkedProject = value;
            }
        }
        public Visibility SearchViz
        {
            get { return m_searchViz; }
            set { m_searchViz = value; OnPropertyChanged("SearchViz"); }
        }
        public Boolean IsSelected
        {
            get { return m_isSelected; }
            set { m_isSelected = value; /* no notification on this please */ }
        }
        public Boolean CanEditTemplates
        {
            get { return m_canEditTemplates; }
            set { m_canEditTemplates = value; }
        }
        public Boolean HasAboutBox
        {
            get { return m_hasAboutBox; }
            set { m_hasAboutBox = value; }
        }
        /// <summary>
        /// Virtual so subclasses can change how multichannel support is reported; the base setter
        /// always raises SupportsMultichannel.
        /// </summary>
        public virtual Boolean SupportsMultichannel
        {
            get { return m_supportsMultichannel; }
            set { m_supportsMultichannel = value; OnPropertyChanged("SupportsMultichannel"); }
        }
        public virtual String Description
        {
            get { return String.Empty; }
        }
        #endregion

        #region Constructors
        public RenderItemBase( String name, Guid id, String[] extz )
        {
            // A null or empty name becomes "Unknown". A name ending in a null character has every
            // null character removed, e.g. "MP4\0" becomes "MP4".
            if( String.IsNullOrEmpty( name ) )
            {
                Name = "Unknown";
            }
            else if( name.EndsWith("\0") )
            {
                Name = name.Replace( "\0", "" );
            }
            else
            {
                Name = name;
            }
            m_guid = id;
            
            if( null == extz )
            {
                m_extensions            = new String[] { };
            }
            else
            {
                m_extensions            = extz;
            }
            // Markers and linked projects default to off; subclass constructors set them
            // afterwards when supported.
            m_supportsMarkers           = false;
            m_supportsLinkedProject     = false;
        }
        #endregion

        #region Methods
        // strip unuseful characters from the search term
        static readonly String[]   STRIP_WORD_CHARS = new String[]{ System.Globalization.CultureInfo.CurrentUICulture.NumberFormat.NumberGroupSeparator };
        /// <summary>
        /// Splitting with a null separator breaks on any whitespace, and runs of whitespace yield
        /// empty pieces that the final empty check drops. Each piece has the current UI culture's
        /// digit-grouping separator removed before lowercasing; that separator is read once, when
        /// the class is first used. With a comma separator, "Video  1,080" gives "video" and
        /// "1080". A null, empty or whitespace-only input gives an empty list.
        /// </summary>
        public static List<String> MakeSearchTerms( String raw )
        {
            List<String>    stripped_terms = new List<String>();

            // strip unusefuls from each term
            if( false == String.IsNullOrEmpty( raw ) )
            {
                String[]    split_terms = raw.Split( null );
                if( 0 < split_terms.Length )
                {
                    foreach( String s in split_terms )
                    {
                        String  stripped = s;
                        foreach( String strip in STRIP_WORD_CHARS )
                        {
                            stripped = stripped.Replace( strip, String.Empty );
                            // Stops stripping once nothing is left; the empty piece is then
                            // skipped below.
                            if( String.IsNullOrEmpty( stripped ) )
                            {
                                break;
                            }

                        }
                        if( false == String.IsNullOrEmpty( stripped ) )
                        {
                            // ToLower applies the current culture's casing rules.
                            stripped_terms.Add( stripped.ToLower() );
                        }
                    }
                }
            }
            return stripped_terms;
        }

        // one extension only
        public String GetFileExtension()
        {
            // Zero extensions give an empty string rather than an index error.
            if(0 < m_extensions.Length)
            {
                return m_extensions[0];
            }
            return String.Empty;
        }

        /// <summary>
        /// Joins two or more extensions with semicolons, e.g. {"*.mp4", "*.m4v"} gives
        /// "*.mp4;*.m4v"; with one or none it falls back to GetFileExtension.
        /// </summary>
        public String AllExtensions()
        {
            if (1 < m_extensions.Length)
            {
                StringBuilder sb = new StringBuilder();
                foreach (String ext in m_extensions)
                {
                    // Adds a separator only after something has been written, so none comes before
                    // the first extension.
                    if (0 < sb.Length)
                    {
                        sb.Append(";");
                    }
                    sb.Append(ext);
                }
                return sb.ToString();
            }
            else
            {
                return GetFileExtension();
            }
        }
        public override String ToString()
        {
            return Name;
        }
        #endregion

        #region Events
        #region PropertyChanged Handling
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(String name)
        {
            // Copies the delegate first, so a handler removed by another thread between the null
            // check and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion
        #endregion
    }
}
