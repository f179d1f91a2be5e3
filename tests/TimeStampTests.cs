/*
 * Runs the engine's two time-stamping paths against a TimeStampAuthority listening on a loopback
 * port. It then parses the CMS in the output's /Contents with BouncyCastle and checks the token
 * against the authority's certificate and the bytes the token should cover. Each test instance
 * makes its own PDF, port and authority, and xUnit calls Dispose after each test, which closes the
 * listener. A third test points at a port with nothing listening and expects a failure with no
 * output.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using PkcsObjectIdentifiers = Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.Melrotor.MelrotorSign.API_Firma;
using Org.Melrotor.MelrotorSign.API_Firma.Crypto;
using Org.Melrotor.MelrotorSign.MelrotorCrypto;
using Xunit;

// The stand-in authority runs in-process on a free loopback port.
public class TimeStampTests : IDisposable
{
    readonly string pdf = TestFiles.Pdf(TestFiles.NewFolder());
    /// <summary>
    /// Field initializers run before the constructor body, so url is ready when the authority
    /// starts on it.
    /// </summary>
    readonly string url = "http://127.0.0.1:" + FreePort() + "/";
    readonly TimeStampAuthority tsa;

    public TimeStampTests()
    {
        tsa = new TimeStampAuthority(url);
    }

    public void Dispose() => tsa.Dispose();

    static int FreePort()
    {
        // Port 0 lets the OS pick a free port, which is read and released at once; another process
        // could take it before the listener binds.
        var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        int port = ((IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();
        return port;
    }

    string Output => pdf.Replace(".pdf", "_signed.pdf");

    // The CMS in /Contents of the output's one signature, and its dictionary.
    CmsSignedData Contents(out PdfDictionary dic)
    {
        var fields = new PdfReader(Output).AcroFields;
        dic = fields.GetSignatureDictionary(fields.GetSignatureNames().Single());
        // GetOriginalBytes gives the raw /Contents, whose reserved space is padded after the DER;
        // ReadObject reads only the first object, so the padding is left unread.
        return new CmsSignedData(ContentInfo.GetInstance(new Asn1InputStream(dic.GetAsString(PdfName.Contents).GetOriginalBytes()).ReadObject()));
    }

    [Fact]
    public void AddsADocumentTimestamp()
    {
        var sign = new SignConfig();
        sign.timeStampConfig.url = url;
        Assert.Equal(ResultDetailed.Result.OK, new PDFSignatureEngine().DoTimestampToFile(sign, new DataToSign(pdf)).result);

        var token = new TimeStampToken(Contents(out PdfDictionary dic));
        // Throws if the token was not signed with this authority's certificate.
        token.Validate(tsa.Certificate);
        Assert.Equal("/DocTimeStamp", dic.GetAsName(PdfName.TYPE).ToString());
        Assert.Equal("/ETSI.RFC3161", dic.GetAsName(PdfName.Subfilter).ToString());
        byte[] file = File.ReadAllBytes(Output);
        var range = dic.GetAsArray(PdfName.Byterange).ArrayList.Select(n => ((PdfNumber)n).IntValue).ToArray();
        // ByteRange holds pairs of start and length: for example, [0, 1000, 9194, 500] takes bytes
        // 0 to 999 and 9194 to 9693, skipping the /Contents string between them.
        byte[] signedBytes = file.Skip(range[0]).Take(range[1]).Concat(file.Skip(range[2]).Take(range[3])).ToArray();
        Assert.Equal(DigestUtilities.CalculateDigest("SHA256", signedBytes), token.TimeStampInfo.GetMessageImprintDigest());
    }

    [Fact]
    public void SignsWithASignatureTimestamp()
    {
        var sign = new SignConfig();
        sign.certConfig.mgr = new CertificateManager(TestFiles.P12(TestFiles.NewFolder(), DateTime.UtcNow.AddYears(1)), "secret");
        sign.timeStampConfig.useTS = true;
        sign.timeStampConfig.url = url;
        Assert.Equal(ResultDetailed.Result.OK, new PDFSignatureEngine().DoSignatureToFile(sign, new DataToSign(pdf)).result);

        var signer = Contents(out PdfDictionary dic).GetSignerInfos().GetSigners().Single();
        // A signature timestamp sits among the signer's unsigned attributes, since it is added
        // after signing.
        var attribute = signer.UnsignedAttributes[PkcsObjectIdentifiers.IdAASignatureTimeStampToken];
        var token = new TimeStampToken(new CmsSignedData(ContentInfo.GetInstance(attribute.AttrValues[0])));
        token.Validate(tsa.Certificate);
        // Its imprint covers the signer's signature value, not the document bytes.
        Assert.Equal(DigestUtilities.CalculateDigest("SHA256", signer.GetSignature()), token.TimeStampInfo.GetMessageImprintDigest());
    }

    [Fact]
    public void FailsWhenNoAuthorityAnswers()
    {
        var sign = new SignConfig();
        // Uses a second free port with no listener, so the request cannot connect.
        sign.timeStampConfig.url = "http://127.0.0.1:" + FreePort() + "/";
        ResultDetailed rd = new PDFSignatureEngine().DoTimestampToFile(sign, new DataToSign(pdf));
        Assert.Equal(ResultDetailed.Result.FAIL, rd.result);
        Assert.False(string.IsNullOrEmpty(rd.info));
        Assert.False(File.Exists(Output));
    }
}
