/*
 * Holds an index, three names and an XML element for one sequence entry, and builds a display
 * label from the names.
 */
namespace VegasScripts
{
    public sealed class FcpxmlProjectSequenceInfo
    {
        public int Index { get; set; }
        public string ProjectName { get; set; }
        public string EventName { get; set; }
        public string SequenceName { get; set; }
        public System.Xml.XmlElement Element { get; set; }

        public string DisplayName
        {
            get
            {
                string project = string.IsNullOrEmpty(ProjectName) ? "Unnamed Project" : ProjectName;
                string sequence = string.IsNullOrEmpty(SequenceName) ? "sequence" : SequenceName;
                string eventName = string.IsNullOrEmpty(EventName) ? null : EventName;
                // With project "A", no sequence name and no event, this gives "A / sequence";
                // adding event "E" gives "E / A / sequence".
                return string.IsNullOrEmpty(eventName) ? project + " / " + sequence : eventName + " / " + project + " / " + sequence;
            }
        }
    }
}
