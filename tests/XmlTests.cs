/*
 * Writes a fresh tank's description under a "Tank" root, checks selected elements, then reads it
 * back into a plain BaseControl and checks the geometry and offsets of the tank and its three
 * children. An element with no content reads back as default values.
 */
using calsaza.NET.Controls;
using System.Drawing;
using System.Linq;
using System.Xml;
using Xunit;
using static calsaza.NET.Tests.Station;

namespace calsaza.NET.Tests
{
    /// <summary>
    /// The station description as the Save button writes it, and read back.
    /// </summary>
    public class XmlTests
    {
        static XmlDocument Save(Tank tank)
        {
            var doc = new XmlDocument();
            // XmlSerialize gets both the document, for creating nodes, and the root element to
            // fill.
            tank.XmlSerialize(doc, doc.AppendChild(doc.CreateElement("Tank")));
            return doc;
        }

        [Fact]
        public void WritesTheStationDescription()
        {
            XmlElement root = Save(NewTank(NewController())).DocumentElement;

            Assert.Equal("0.001", root["FlowAmount"].InnerText);
            Assert.Equal("2", root["MaxLevel"].InnerText);
            Assert.Equal("25", root["AmbientTemperature"].InnerText);
            Assert.Equal("100", root["MaxTemperature"].InnerText);
            Assert.Equal("5", root["DigOutOffset"].InnerText);
            Assert.Equal("70,118", root["Location"].InnerText);
            Assert.Equal(3, root["Controls"].SelectNodes("Control").Count);
        }

        [Fact]
        public void ReadsTheDescriptionBack()
        {
            XmlDocument doc = Save(NewTank(NewController()));
            var control = new BaseControl();
            // A plain BaseControl, not a Tank, can read the description back.
            control.XmlDeSerialize(doc, doc.DocumentElement);

            Assert.Equal(5, control.DigOutOffset);
            // Location 70,118 reappears as the rectangle's position.
            Assert.Equal(new Rectangle(70, 118, 136, 242), control.VisualExtensionRectangle);
            Assert.Equal(new[] { new Rectangle(65, 30, 47, 45), new Rectangle(152, 375, 47, 45), new Rectangle(92, 107, 100, 160) },
                control.Controls.Select(c => c.VisualExtensionRectangle));
            // The children's offsets step by 2, in the order filling valve, draining valve, mixer.
            Assert.Equal(new[] { 0, 2, 4 }, control.Controls.Select(c => c.DigOutOffset));

            var bare = new BaseControl();
            var empty = new XmlDocument();
            // An element with no children gives a 20 by 20 rectangle at 0,0 and no controls.
            bare.XmlDeSerialize(empty, empty.AppendChild(empty.CreateElement("Control")));
            Assert.Equal(new Rectangle(0, 0, 20, 20), bare.VisualExtensionRectangle);
            Assert.Empty(bare.Controls);
        }
    }
}
