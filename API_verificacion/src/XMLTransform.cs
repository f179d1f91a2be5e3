/*
 * getInstance maps a Transform element's Algorithm URI to a subclass, initialises it with the node
 * and its reference, and hands it back for XMLReference.verify to chain. Only the base64 URI is
 * recognised, and any other throws NotSupportedException.
 */
using System;
using System.Xml;
namespace Org.Melrotor.MelrotorSign.API_verificacion.XAdES
{
	/// <summary>
	/// One ds:Transform of a reference. getInstance makes the transform that its Algorithm names.
	/// </summary>
	internal abstract class XMLTransform
	{
		protected XmlNode node;
		protected XMLReference reference;

		internal static XMLTransform getInstance(XmlNode node, XMLReference reference)
		{
			String algorithm = ((XmlElement)node).GetAttribute("Algorithm");
			XMLTransform transform;
			switch (algorithm)
			{
				case "http://www.w3.org/2000/09/xmldsig#base64":
					transform = new XMLBase64Transform();
					break;
				default:
					throw new NotSupportedException("Unsupported transform: " + algorithm);
			}
			transform.Initialize(node, reference);
			return transform;
		}

		protected virtual bool Initialize(XmlNode node, XMLReference reference)
		{
			this.node = node;
			this.reference = reference;
			return true;
		}

		public abstract XMLOutputTransform getXmlTransform(XMLOutputTransform xnl);

		protected XmlNode getNodeList(XmlNodeList list)
		{
			// An empty list yields null, since XmlNodeList's indexer returns null out of range.
			return list[0];
		}
	}
}
