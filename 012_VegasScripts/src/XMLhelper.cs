/*
 * Static helpers that build XML by appending a named child element to a parent and setting its
 * text. Every typed overload turns its value into a string and passes it to ChildString.
 * ChildString creates the element through the parent's OwnerDocument, appends it, and sets
 * InnerText only when the value is non-null. Numbers use invariant formatting, so decimal
 * separators do not follow the machine's culture.
 */
using System;
using System.Globalization;
using System.Xml;
using CalsaVel.Vegas;
namespace VegasScripts
{
    public class XmlHelper
    {
        private static NumberFormatInfo myNumberFormat = NumberFormatInfo.InvariantInfo;
        /// <summary>
        /// The private constructor stops instances being created, since all members are static.
        /// </summary>
        private XmlHelper()
        {
        }

        public static XmlElement ChildBoolean(
            XmlElement parent,
            String childName,
            bool childValue)
        {
            // Booleans are upper-cased, so true is written as TRUE and false as FALSE.
            return XmlHelper.ChildString(parent, childName, childValue.ToString().ToUpper());
        }

        public static XmlElement ChildDouble(
            XmlElement parent,
            String childName,
            Double childValue)
        {
            // With invariant info, 1.5 is written as 1.5 even where the current culture would
            // write 1,5.
            return XmlHelper.ChildString(parent, childName, childValue.ToString(myNumberFormat));
        }

        public static XmlElement ChildSingle(
            XmlElement parent,
            String childName,
            Single childValue)
        {
            return XmlHelper.ChildString(parent, childName, childValue.ToString(myNumberFormat));
        }

        public static XmlElement ChildInt64(
            XmlElement parent,
            String childName,
            Int64 childValue)
        {
            return XmlHelper.ChildString(parent, childName, childValue.ToString(myNumberFormat));
        }

        public static XmlElement ChildInt32(
            XmlElement parent,
            String childName,
            Int32 childValue)
        {
            return XmlHelper.ChildString(parent, childName, childValue.ToString(myNumberFormat));
        }

        public static XmlElement ChildUInt32(
            XmlElement parent,
            String childName,
            UInt32 childValue)
        {
            return XmlHelper.ChildString(parent, childName, childValue.ToString(myNumberFormat));
        }

        public static XmlElement ChildLong(
            XmlElement parent,
            String childName,
            Int64 childValue)
        {
            return XmlHelper.ChildString(parent, childName, childValue.ToString(myNumberFormat));
        }

        public static XmlElement ChildObject(
            XmlElement parent,
            String childName,
            Object childValue)
        {
            // Uses the object's own ToString with no format provider. A null childValue throws
            // here instead of giving an empty element.
            return XmlHelper.ChildString(parent, childName, childValue.ToString());
        }

        public static XmlElement ChildString(
            XmlElement parent,
            String childName,
            String childValue)
        {
            XmlElement child = parent.OwnerDocument.CreateElement(childName);
            parent.AppendChild(child);
            // A null value leaves the element empty, and AddChild relies on this to create bare
            // container elements.
            if (childValue != null)
            {
                child.InnerText = childValue.ToString();
            }
            return child;
        }

        public static XmlElement AddChild(
            XmlElement parent,
            String childName)
        {
            return XmlHelper.ChildString(parent, childName, null);
        }

        public static XmlElement AddMetadataElement(XmlElement eltMetadata, string key, string value)
        {
            // Each call adds a separate md element, so duplicate keys are not merged.
            XmlElement eltMdItem = XmlHelper.AddChild(eltMetadata, "md");
            eltMdItem.SetAttribute("key", key);
            eltMdItem.SetAttribute("value", value);
            return eltMdItem;
        }
    } // XmlHelper
}
