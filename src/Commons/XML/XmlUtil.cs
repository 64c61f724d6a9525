/*
 * Converts ints, floats, points and sizes to and from XML element text in the invariant culture,
 * so a file written under one locale reads back under another. The writers only create elements,
 * and appending them is left to the caller. The Safe readers look up the first child element of
 * the given name and fall back to the caller's default. The list helpers build or walk a wrapper
 * element and leave each item's content to its IXmlSerializable methods.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Xml;

namespace Kaczm.Commons.XML
{
    /// <summary>
    /// Writes values as elements in the invariant culture and reads them back; a point and a size
    /// are written as "a,b". The Safe readers give the default when the child is missing or
    /// unreadable.
    /// </summary>
    public static class XmlUtil
    {
        private static XmlElement CreateElement(XmlDocument doc, string name, string value)
        {
            XmlElement element = doc.CreateElement(name);
            element.InnerText = value;
            return element;
        }

        public static XmlElement CreateElement(XmlDocument doc, string name, int value)
        {
            return CreateElement(doc, name, value.ToString(CultureInfo.InvariantCulture));
        }

        public static XmlElement CreateElement(XmlDocument doc, string name, float value)
        {
            return CreateElement(doc, name, value.ToString("R", CultureInfo.InvariantCulture));
        }

        public static XmlElement CreateElement(XmlDocument doc, string name, Point value)
        {
            // Point(3, -4) is written as "3,-4", the form that SafePointFromNode reads back.
            return CreateElement(doc, name, value.X.ToString(CultureInfo.InvariantCulture) + "," + value.Y.ToString(CultureInfo.InvariantCulture));
        }

        public static XmlElement CreateElement(XmlDocument doc, string name, Size value)
        {
            return CreateElement(doc, name, value.Width.ToString(CultureInfo.InvariantCulture) + "," + value.Height.ToString(CultureInfo.InvariantCulture));
        }

        public static int SafeIntFromNode(XmlNode xmlNode, string name, int defaultValue)
        {
            // A missing child gives null, and TryParse fails on null, so both a missing child and
            // unreadable text such as "12.5" give defaultValue.
            return int.TryParse(xmlNode[name]?.InnerText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : defaultValue;
        }

        public static Point SafePointFromNode(XmlNode xmlNode, string name, Point defaultValue)
        {
            return SafePairFromNode(xmlNode, name, out int x, out int y) ? new Point(x, y) : defaultValue;
        }

        public static Size SafeSizeFromNode(XmlNode xmlNode, string name, Size defaultValue)
        {
            return SafePairFromNode(xmlNode, name, out int width, out int height) ? new Size(width, height) : defaultValue;
        }

        private static bool SafePairFromNode(XmlNode xmlNode, string name, out int a, out int b)
        {
            // The out values must be set here because the TryParse calls may be skipped. "3,-4"
            // splits into two parts and gives 3 and -4. "3" and "1,2,3" fail the length check, and
            // so does a missing child, whose empty string splits into one part.
            a = b = 0;
            string[] parts = (xmlNode[name]?.InnerText ?? "").Split(',');
            return parts.Length == 2
                && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out a)
                && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out b);
        }

        /// <summary>
        /// Appends an element named listName with one itemName element per item, each filled by
        /// the item's XmlSerialize.
        /// </summary>
        public static void SerializeList<T>(XmlDocument doc, XmlNode xmlNode, List<T> list, string listName, string itemName) where T : IXmlSerializable
        {
            // The wrapper is appended even for an empty list, and the items keep the list's order.
            XmlElement listElement = doc.CreateElement(listName);
            foreach (T item in list)
            {
                XmlElement itemElement = doc.CreateElement(itemName);
                // Each item fills a fresh, empty element, which is appended only after it has been
                // filled.
                item.XmlSerialize(doc, itemElement);
                listElement.AppendChild(itemElement);
            }
            xmlNode.AppendChild(listElement);
        }

        /// <summary>
        /// Adds to the list a new item for each itemName element under listName, filled by its
        /// XmlDeSerialize.
        /// </summary>
        public static void DeSerializeList<T>(XmlDocument doc, XmlNode xmlNode, List<T> list, string listName, string itemName) where T : IXmlSerializable, new()
        {
            // A missing wrapper leaves the list as it is. Otherwise new items are added after any
            // already in the list, not in place of them.
            XmlElement listElement = xmlNode[listName];
            if (listElement == null) return;
            // SelectNodes with a plain name selects only direct children of that name, in document
            // order.
            foreach (XmlNode itemNode in listElement.SelectNodes(itemName))
            {
                T item = new T();
                item.XmlDeSerialize(doc, itemNode);
                list.Add(item);
            }
        }
    }
}
