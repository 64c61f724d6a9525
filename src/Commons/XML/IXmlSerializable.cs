using System.Xml;

namespace Kaczm.Commons.XML
{
    /// <summary>
    /// An object that writes itself into an XML node and reads itself back from one.
    /// </summary>
    public interface IXmlSerializable
    {
        void XmlSerialize(XmlDocument doc, XmlNode xmlNode);
        void XmlDeSerialize(XmlDocument doc, XmlNode xmlNode);
    }
}
