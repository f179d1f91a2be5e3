/*
 * Turns the Base64 text of a node picked from the input into decoded bytes, wrapped as new
 * transform output.
 */
using System;
using System.Xml;
namespace Org.Melrotor.MelrotorSign.API_verificacion.XAdES
{
	internal class XMLBase64Transform : XMLTransform
	{
		internal XMLBase64Transform()
		{
		}
		protected override bool Initialize(XmlNode node, XMLReference reference)
		{
			base.Initialize(node, reference);
			return true;
		}
		public override XMLOutputTransform getXmlTransform(XMLOutputTransform xnl)
		{
			if (xnl == null)
			{
				return null;
			}
			// An empty node list passes through unchanged, so no decoding is attempted.
			if (xnl.getNodeList().Count == 0)
			{
				return xnl;
			}
			XmlNode node = this.getNodeList(xnl.getNodeList());
			return new XMLOutputTransform(Convert.FromBase64String(node.InnerText));
		}
	}
}
