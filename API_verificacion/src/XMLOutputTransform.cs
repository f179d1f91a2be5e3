using System.IO;
using System.Security.Cryptography.Xml;
using System.Xml;
namespace Org.Melrotor.MelrotorSign.API_verificacion.XAdES
{
	/// <summary>
	/// What a transform hands to the next one: a node list or octets.
	/// </summary>
	internal class XMLOutputTransform
	{
		private readonly XmlNodeList nodeList;
		private readonly byte[] bytes;

		public XMLOutputTransform(XmlNodeList nodeList)
		{
			this.nodeList = nodeList;
		}

		public XMLOutputTransform(byte[] bytes)
		{
			this.bytes = bytes;
		}

		public XmlNodeList getNodeList()
		{
			return nodeList;
		}

		/// <summary>
		/// The octets, or the node list canonicalised.
		/// </summary>
		public byte[] getBytes()
		{
			if (bytes != null)
			{
				return bytes;
			}
			XmlDsigC14NTransform c14n = new XmlDsigC14NTransform();
			c14n.LoadInput(nodeList);
			MemoryStream output = new MemoryStream();
			((Stream)c14n.GetOutput(typeof(Stream))).CopyTo(output);
			return output.ToArray();
		}
	}
}
