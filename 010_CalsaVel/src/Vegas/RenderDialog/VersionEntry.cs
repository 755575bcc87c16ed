/*
 * Key and version number pair, serialized as two XML attributes.
 */
using System;
using System.Xml.Serialization;

namespace CalsaVel.Vegas.RenderDialog
{
  [Serializable]
  public class VersionEntry
  {
    [XmlAttribute]
    public string Key { get; set; }
    [XmlAttribute]
    public int Version { get; set; }
  }
}
