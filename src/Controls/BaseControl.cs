/*
 * Models a tree of controls in which each node keeps its children in Controls and forwards Run,
 * Restart, Draw, GetReport and HitTest to them depth-first in list order. A subclass extends a
 * pass by overriding these methods and calling base so its children stay in the pass. Each node
 * also carries four integer offsets and a rectangle, which XmlSerialize writes and XmlDeSerialize
 * reads back, together with the child list, under the same element names.
 */
using Kaczm.Commons.XML;
using calsaza.NET.Connection;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace calsaza.NET.Controls
{
    class BaseControl : IXmlSerializable
    {
        public double Period { get; set; }
        /// <summary>
        /// Every recursive method walks this list. It starts empty, so a leaf needs no setup, but
        /// assigning null here would make those loops throw.
        /// </summary>
        public List<BaseControl> Controls { get; set; } = new List<BaseControl>();

        /// <summary>
        /// *Název controlu.
        /// </summary>
        public string Name { get; set; }

        public ConnectionController Controller { get; set; }

        public int DigInOffset { get; set; }
        public int DigOutOffset { get; set; }
        public int AnInOffset { get; set; }
        public int AnOutOffset { get; set; }

        /// <summary>
        /// *Pro *vizualní* control se musí nastavit.
        /// </summary>
        public Rectangle VisualExtensionRectangle { get; set; }

		/// <summary>
		/// An override that does not call base leaves its children unrun. The same holds for
		/// Restart and Draw.
		/// </summary>
		public virtual void Run()
		{
            foreach (BaseControl control in this.Controls)
            {
                control.Run();
            }
		}

        public virtual void Restart()
        {
            foreach (BaseControl control in this.Controls)
            {
                control.Restart();
            }
        }

        public virtual void Draw(Graphics g)
        {
            foreach (BaseControl control in this.Controls)
            {
                control.Draw(g);
            }
        }

        /// <summary>
        /// For each child, appends its Name line, its own report and a "---" line, recursing so
        /// grandchildren appear inside their parent's block. Two childless children A and B give
        /// the four lines "A", "---", "B", "---", and a leaf returns an empty string.
        /// </summary>
        public virtual string GetReport()
        {
            StringBuilder sb = new StringBuilder();
            foreach (BaseControl control in this.Controls)
            {
                sb.AppendLine(control.Name);
                sb.Append(control.GetReport());
                sb.AppendLine("---");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns true at the first child that reports a hit, so later siblings are not tested.
        /// </summary>
        public virtual bool HitTest(MouseEventArgs e)
        {
            foreach (BaseControl control in this.Controls)
            {
                if (control.HitTest(e)) return true;
            }
            return false;
        }

        /// <summary>
        /// All four edges count as inside, unlike Rectangle.Contains, which excludes the right and
        /// bottom edges. For a rectangle at (10,10) of size 20x20, X values of 10 and 30 both hit,
        /// while 31 misses.
        /// </summary>
        protected static bool isClicked(MouseEventArgs e, Rectangle VisualExtensionRectangle)
        {
            return
                e.X >= VisualExtensionRectangle.Left && e.X <= VisualExtensionRectangle.Left + VisualExtensionRectangle.Width &&
                e.Y >= VisualExtensionRectangle.Top && !(e.Y > VisualExtensionRectangle.Top + VisualExtensionRectangle.Height);
        }

        public virtual void XmlSerialize(XmlDocument doc, XmlNode xmlNode)
        {
            xmlNode.AppendChild(XmlUtil.CreateElement(doc, "DigInOffset", DigInOffset));
            xmlNode.AppendChild(XmlUtil.CreateElement(doc, "DigOutOffset", DigOutOffset));
            xmlNode.AppendChild(XmlUtil.CreateElement(doc, "AnInOffset", AnInOffset));
            xmlNode.AppendChild(XmlUtil.CreateElement(doc, "AnOutOffset", AnOutOffset));

            xmlNode.AppendChild(XmlUtil.CreateElement(doc, "Location", VisualExtensionRectangle.Location));
            xmlNode.AppendChild(XmlUtil.CreateElement(doc, "Size", VisualExtensionRectangle.Size));

            XmlUtil.SerializeList(doc, xmlNode, Controls, "Controls", "Control");
        }

        public virtual void XmlDeSerialize(XmlDocument doc, XmlNode xmlNode)
        {
            DigInOffset = XmlUtil.SafeIntFromNode(xmlNode, "DigInOffset", DigInOffset);
            DigOutOffset = XmlUtil.SafeIntFromNode(xmlNode, "DigOutOffset", DigOutOffset);
            AnInOffset = XmlUtil.SafeIntFromNode(xmlNode, "AnInOffset", AnInOffset);
            AnOutOffset = XmlUtil.SafeIntFromNode(xmlNode, "AnOutOffset", AnOutOffset);
            XmlUtil.DeSerializeList(doc, xmlNode, Controls, "Controls", "Control");
            // The rectangle is rebuilt from its Location and Size elements, passing (0,0) and
            // 20x20 as third arguments, whereas the offsets above pass their current values.
            Point loc = XmlUtil.SafePointFromNode(xmlNode, "Location", new Point(0, 0));
            Size size = XmlUtil.SafeSizeFromNode(xmlNode, "Size", new Size(20, 20));
            VisualExtensionRectangle = new Rectangle(loc, size);
        }
    }
}
