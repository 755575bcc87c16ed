/*
 * Describes a menu as XML with root element TransferMenu: each EventMenu entry becomes a child
 * element whose label and track, event and menu indices are written as attributes.
 */
using System.Xml.Serialization;


namespace MotionTrackWindow
{
    [System.Xml.Serialization.XmlRootAttribute("TransferMenu")]
    public class TransferInfo
    {

        public eventMenu[] EventMenu { get; set; }

        /// <summary>
        /// XmlSerializer needs this and the eventMenu parameterless constructor below to create
        /// objects while reading XML.
        /// </summary>
        public TransferInfo()
        {

        }


        public class eventMenu
        {
            public eventMenu()
            {
            }

            public eventMenu(string label, long trkIndex, long evntIndex, long fxMenuIndex)
            {
                MenuLabel = label;
                TrackIndex = trkIndex;
                EventIndex = evntIndex;
                MenuIndex = fxMenuIndex;
            }

            [XmlAttribute]
            public long TrackIndex { get; set; }

            [XmlAttribute]
            public long EventIndex { get; set;}

            [XmlAttribute]
            public long MenuIndex { get; set; }

            [XmlAttribute]
            public string MenuLabel { get; set; }
        }

    }
}
