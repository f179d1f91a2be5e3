using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
namespace Org.Melrotor.MelrotorSign.API_verificacion.XAdES
{
	/// <summary>
	/// A ds:Reference of a signature: verify() digests its same-document target through its
	/// transforms and compares the result with its DigestValue.
	/// </summary>
	public class XMLReference
	{
		private readonly XmlElement reference;

		public XMLReference(XmlElement reference)
		{
			this.reference = reference;
		}

		public bool verify()
		{
			XmlNamespaceManager nm = new XmlNamespaceManager(reference.OwnerDocument.NameTable);
			nm.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
			XMLOutputTransform output = new XMLOutputTransform(resolve(reference.GetAttribute("URI")));
			foreach (XmlNode node in reference.SelectNodes("ds:Transforms/ds:Transform", nm))
			{
				output = XMLTransform.getInstance(node, this).getXmlTransform(output);
			}
			String method = ((XmlElement)reference.SelectSingleNode("ds:DigestMethod", nm)).GetAttribute("Algorithm");
			byte[] digest = ((HashAlgorithm)CryptoConfig.CreateFromName(method)).ComputeHash(output.getBytes());
			return Convert.ToBase64String(digest) == reference.SelectSingleNode("ds:DigestValue", nm).InnerText.Trim();
		}

		/// <summary>
		/// The target of a same-document URI: the whole document when empty, else the element
		/// whose Id, ID or id is the name after '#'.
		/// </summary>
		private XmlNodeList resolve(String uri)
		{
			XmlDocument doc = reference.OwnerDocument;
			if (uri.Length == 0)
			{
				return doc.SelectNodes("/");
			}
			String id = uri.StartsWith("#") ? uri.Substring(1) : null;
			foreach (XmlElement element in doc.GetElementsByTagName("*"))
			{
				if (id != null && (element.GetAttribute("Id") == id || element.GetAttribute("ID") == id || element.GetAttribute("id") == id))
				{
					return element.SelectNodes(".");
				}
			}
			throw new CryptographicException("Reference not found: " + uri);
		}
	}
}
