/*
 * Stores a sort property name and direction as XML attributes, with value equality. Two instances
 * are equal when their names match by ordinal comparison and their directions match. The ==
 * operator also treats two nulls as equal.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace CalsaVel.Vegas.RenderDialog
{
  [Serializable]
  public class SortSettings : IEquatable<SortSettings>
  {
    [XmlAttribute]
    public ListSortDirection Direction { get; set; }
    [XmlAttribute]
    public string PropertyName { get; set; } = string.Empty;

    /// <summary>
    /// Parameterless constructor needed by XmlSerializer.
    /// </summary>
    public SortSettings() { }

    public SortSettings(string propertyName, ListSortDirection direction)
    {
      PropertyName = propertyName;
      Direction = direction;
    }

    public override bool Equals(object obj)
    {
      return Equals(obj as SortSettings);
    }

    public bool Equals(SortSettings other)
    {
      return !(other is null) &&
          string.Equals(PropertyName, other.PropertyName) &&
          Direction == other.Direction;
    }

    public override int GetHashCode()
    {
      int hashcode = PropertyName?.GetHashCode() ?? 0;
      // The name hash is shifted left by one bit and the direction value is added. With a null
      // name and Descending (1), the result is 1. The shift wraps silently on overflow.
      return (hashcode << 1) + (int)Direction;
    }

    public static bool operator==(SortSettings left, SortSettings right)
    {
      if (left is null)
        return right is null;
      return left.Equals(right);
    }

    public static bool operator!=(SortSettings left, SortSettings right)
    {
      return !(left == right);
    }
  }
}
