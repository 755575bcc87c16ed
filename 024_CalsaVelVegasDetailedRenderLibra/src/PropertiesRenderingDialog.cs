/*
 * Holds five settable flags, all false by default, for which sections of the rendering dialog are
 * expanded and whether its open-file or close actions were clicked.
 */
using System.Management;
using System.Windows;
using System.Xml.Serialization;
using CalsaVel.Vegas;

namespace CalsaVel.Vegas.DetailedRenderLibrary
{
    public class PropertiesRenderingDialog
    {
        public bool isEstimatedPropertiesExtended { get; set; }
        public bool isPerformanceExtended { get; set; }
        public bool isOptionsExtended { get; set; }
        public bool isOpenFileClicked { get; set; }
        public bool isCloseDialogClicked { get; set; }
    }
}
