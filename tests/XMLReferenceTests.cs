/*
 * Tests XMLReference.verify on a ds:Reference that points at a sibling element through its Id and
 * applies one transform. The helper builds the whole document from strings, so each test varies
 * only the element text, the DigestValue or the transform Algorithm.
 */
using System;
using System.Xml;
using Org.Melrotor.MelrotorSign.API_verificacion.XAdES;
using Xunit;

public class XMLReferenceTests
{
    // SHA-256 of "Hello, world", whose Base64 is SGVsbG8sIHdvcmxk.
    const string Digest = "SufDtqwL7/Zx76jPVzhhUcBuWMpTp42D82EHMWzsEl8=";

    static XMLReference Reference(string text, string digest, string transform = "http://www.w3.org/2000/09/xmldsig#base64")
    {
        var doc = new XmlDocument();
        doc.LoadXml("<doc><data Id='d'>" + text + "</data><ds:Reference URI='#d' xmlns:ds='http://www.w3.org/2000/09/xmldsig#'>"
            + "<ds:Transforms><ds:Transform Algorithm='" + transform + "'/></ds:Transforms>"
            + "<ds:DigestMethod Algorithm='http://www.w3.org/2001/04/xmlenc#sha256'/><ds:DigestValue>" + digest + "</ds:DigestValue></ds:Reference></doc>");
        // LastChild is the ds:Reference, and its URI #d names the data element.
        return new XMLReference((XmlElement)doc.DocumentElement.LastChild);
    }

    [Fact]
    public void VerifiesTheDigestOfTheDecodedText()
    {
        Assert.True(Reference("SGVsbG8sIHdvcmxk", Digest).verify());
        // Only the first Base64 character of the digest is changed, and verify must return false
        // rather than throw.
        Assert.False(Reference("SGVsbG8sIHdvcmxk", "A" + Digest.Substring(1)).verify());
    }

    [Fact]
    public void RefusesTextThatIsNotBase64AndUnknownTransforms()
    {
        // Text that is not Base64 makes the base64 transform throw, rather than verify returning
        // false.
        Assert.Throws<FormatException>(() => Reference("not base64!", Digest).verify());
        var e = Assert.Throws<NotSupportedException>(() => Reference("SGVsbG8sIHdvcmxk", Digest, "urn:unknown").verify());
        Assert.Contains("urn:unknown", e.Message);
    }
}
