/*
 * Holds one status entry for display: title, location, description and recommendation text, plus a
 * severity and a WPF brush.
 */
using System.Drawing;
using System.Windows.Forms;

namespace VegasScripts
{
    internal sealed class FcpXmlStatusItem
    {
        public string Title { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public string Recommendation { get; set; }

        internal FcpXmlStatusSeverity Severity { get; set; }
        public System.Windows.Media.Brush StatusBrush { get; set; }
    }
}
