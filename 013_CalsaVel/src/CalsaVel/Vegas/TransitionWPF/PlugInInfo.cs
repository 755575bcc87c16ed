/*
 * Describes plugin presets in a shape that XmlSerializer can read and write: a PluginInfo root
 * holding a Plugins element, with one plugin element per entry whose values are all attributes.
 * The serializer names the array element after the property and each item after the nested type,
 * so the item tags read plugin only while that type keeps its name.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace CalsaVel.Vegas.TransitionWPF
{
    /// <summary>
    ///A list of custom VEG XML file information. Always use xml namespace as PluginInfo
    /// </summary>
    [XmlRoot("PluginInfo")]
    public class PluginInfo
    {
        /// <summary>
        /// Contains a list of plugin. Always use xml namespace as plugin
        /// </summary>
        public plugin[] Plugins { get; set; }

        /// <summary>
        /// A plugin entry;
        /// note that its xml child tag name must be "plugin".
        /// </summary>
        public class plugin
        {
            /// <summary>
            /// Parameterless constructor required for serialization.  You'll get an InvalidOperationException (in a not so obvious way) otherwise.
            /// </summary>
            public plugin() { }

            /// <summary>
            /// Sets all the properties.
            /// Use "Video FX" for PluginType for video fx presets
            /// "Video Transition" for video transition presets.
            /// </summary>
            /// <param name="pluginType"></param>
            /// <param name="filePath"></param>
            /// <param name="uniqueID"></param>
            /// <param name="presetIndex"></param>
            public plugin(string pluginType, string filePath, string uniqueID, long presetIndex)
            {
                PluginType = pluginType;
                FilePath = filePath;
                UniqueID = uniqueID;
                PresetIndex = presetIndex;
                // Every entry built this way has IsPrePanCrop 0; only the setter or a file being
                // read gives it another value.
                IsPrePanCrop = 0;
            }

            /// <summary>
            /// XmlAttribute puts each value on the plugin tag itself instead of in child elements.
            /// </summary>
            [XmlAttribute]
            public string PluginType { get; set; }
            [XmlAttribute]
            public string FilePath { get; set; }
            [XmlAttribute]
            public string UniqueID { get; set; }
            [XmlAttribute]
            public long PresetIndex { get; set; }
            [XmlAttribute]
            public long IsPrePanCrop { get; set; }
        }
    }
}
