using System;
using System.Xml;

namespace Ixdara.Common.IFSF
{
	/// <summary>
	/// A text line is a string and a table for what whether the line is to be centred, left or right aligned
	/// </summary>
	public struct IFSFTextLine
	{
		public IFSFTextAlignment Alignment;
		public string Text;
		public string MenuItem;

		/// <summary>
		/// A new line in the form of a string
		/// </summary>
		/// <param name="line">The text in the line</param>
		public IFSFTextLine(string line)
		{
			this.Alignment = IFSFTextAlignment.Center;
			this.Text = line;
			this.MenuItem = null;
		}

		/// <summary>
		/// A new line in the form of a string
		/// </summary>
		/// <param name="line">The text in the line</param>
		public IFSFTextLine(string line, string menuItem)
		{
			this.Alignment = IFSFTextAlignment.Center;
			this.Text = line;
			this.MenuItem = menuItem;
		}

		/// <summary>
		/// Constructor : Constructs from an (possibly see-through) XmlElement of the IFSFTextLine schema
		/// </summary>
		/// <param name="textLineElement">The XmlElement containing the line</param>
		public IFSFTextLine(XmlElement textLineElement)
		{
			this.Alignment = IFSFTextAlignment.Center;
			this.MenuItem = null;
			if (textLineElement.HasAttribute("Alignment"))
				this.Alignment = (IFSFTextAlignment) Enum.Parse(typeof(IFSFTextAlignment), textLineElement.Attributes["Alignment"].Value);
			if(textLineElement.HasAttribute("MenuItem"))
				this.MenuItem = textLineElement.Attributes["MenuItem"].Value;
			// InnerText joins the text of all child nodes.
			this.Text = textLineElement.InnerText;
		}

		/// <summary>
		/// Add a line to an XML document when composing a new document
		/// </summary>
		/// <param name="element">The element to contain the line</param>
		/// <param name="doc">The XmlDocument containing the element</param>
		public void AddToElement(XmlElement element, XmlDocument doc)
		{
			XmlElement lineContent = doc.CreateElement("TextLine");
			lineContent.InnerText = this.Text;
			// Alignment is always written, even when Center, so reading the element back restores
			// it. MenuItem is omitted when null, which the XmlElement constructor reads back as
			// null.
			lineContent.SetAttribute("Alignment", this.Alignment.ToString());
			if( MenuItem != null )
				lineContent.SetAttribute("MenuItem", this.MenuItem);
			element.AppendChild(lineContent);
		}

		public override string ToString()
		{
			return Text;
		}
	}
}
