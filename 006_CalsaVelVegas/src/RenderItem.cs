/*
 * Represents one output format in the render-as list. It adds audio and video support flags, the
 * rendering engine object and an observable list of templates to the shared base model. Its
 * capabilities are either copied once from a Renderer, or derived from the name's prefix when only
 * a name and id are given. Templates are found by Guid through linear scans of the same collection
 * a view binds to.
 */
using System;
using System.Collections.ObjectModel;

namespace CalsaVel.Vegas
{
    public class RenderItem : RenderItemBase
    {
    #region Data Members
        private Renderer                m_renderer;           // rendering engine	
        private bool                    m_supportsAudio;
        private bool                    m_supportsVideo;

        /// <summary>
        /// Created along with the item, so Templates is never null; the getter hands out this same
        /// instance, so templates added to it are seen by any view observing the collection.
        /// </summary>
        private ObservableCollection<PlateItem>   m_Templates = new ObservableCollection<PlateItem>();
    #endregion

    #region Properties
        public Renderer Renderer
        {
            get
            {
                return m_renderer;
            }
            set
            {
                m_renderer = value;
            }
        }
        public Boolean SupportsAudio
        {
            get
            {
                return m_supportsAudio;
            }
        }
        public Boolean SupportsVideo
        {
            get
            {
                return m_supportsVideo;
            }
        }
        public ObservableCollection<PlateItem> Templates 
        { 
            get 
            { 
                return m_Templates; 
            } 
        }
    #endregion

    #region Constructors

        /// <summary>
        /// Builds an item with no engine: Renderer stays null and capabilities follow the name, so
        /// "Video Test" gets audio and video but not multichannel, while "Audio Test" gets audio
        /// and multichannel only.
        /// </summary>
        public RenderItem( String name, Guid id ) : base( name, id, new String[] { "*.test" } )
        {
            m_supportsAudio     = true;
            m_supportsVideo     = name.StartsWith("Video");
            m_canEditTemplates  = false;
            m_hasAboutBox       = false;
            m_supportsMultichannel = name.StartsWith("Audio");
        }
        /// <summary>
        /// Copies each capability from the renderer once; later changes on the renderer are not
        /// reflected in these fields.
        /// </summary>
        public RenderItem(Renderer renderer)
            :
            base(renderer.Name, renderer.ClassID, renderer.FileExtensions )
        {
            Renderer = renderer;
            m_supportsAudio     = renderer.SupportsAudio;
            m_supportsVideo     = renderer.SupportsVideo;
            m_canEditTemplates  = renderer.CanEditTemplates;
            m_hasAboutBox       = renderer.HasAboutBox;
            m_supportsMarkers   = renderer.SupportsMarkers;
            m_supportsLinkedProject = renderer.SupportsLinkedProject;
            m_supportsMultichannel = renderer.SupportsMultichannel;
        }
    #endregion

    #region Methods
        /// <summary>
        /// Linear scan returning the first template whose Guid matches, or null when none does or
        /// the list is empty.
        /// </summary>
        public PlateItem FindPlate(Guid plateID)
        {
            foreach (PlateItem item in m_Templates)
            {
                if (item.Guid == plateID)
                    return item;
            }
            return null;
        }        
        /// <summary>
        /// Returns a new list in collection order, so later edits to Templates do not change it.
        /// </summary>
        public System.Collections.Generic.List<Guid> GetTemplateGuidList()
        {
            System.Collections.Generic.List<Guid> list = new System.Collections.Generic.List<Guid>();
            foreach (PlateItem j in m_Templates)
            {
                list.Add(j.Guid);
            }
            return list;
        }
    #endregion
    }
}
