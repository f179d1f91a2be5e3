/*
 * Builds test material with BouncyCastle and iTextSharp. It makes one CA key pair and one signer
 * key pair once per process, issues certificates from them, and writes a PKCS#12 store of the
 * signer's chain and a one-paragraph PDF. Each file goes under a fixed name inside the folder it
 * is given, so a second call with the same folder overwrites the first; callers therefore ask
 * NewFolder for a fresh one.
 */
using System;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

// Keys, certificates, PKCS#12 files and PDFs that the tests make, each in a folder of its own.
static class TestFiles
{
    static readonly SecureRandom Random = new SecureRandom();
    /// <summary>
    /// These fields are static, so key generation runs once and every test shares the same CA and
    /// signer keys, while P12 issues a new certificate on each call.
    /// </summary>
    public static readonly AsymmetricCipherKeyPair CaKey = NewKey(), SignerKey = NewKey();
    /// <summary>
    /// The CA certificate is self-signed: subject and issuer match, and the CA's own private key
    /// signs it.
    /// </summary>
    public static readonly X509Certificate Ca = Certificate("CN=Test CA", CaKey.Public, "CN=Test CA", CaKey.Private, DateTime.UtcNow.AddYears(1));

    public static string NewFolder()
    {
        // The folder is named by a GUID in N format (32 hex digits) under a sign-tests folder in
        // the temp path, and nothing here deletes it.
        string dir = Path.Combine(Path.GetTempPath(), "sign-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static AsymmetricCipherKeyPair NewKey()
    {
        var generator = new RsaKeyPairGenerator();
        generator.Init(new KeyGenerationParameters(Random, 2048));
        return generator.GenerateKeyPair();
    }

    public static X509Certificate Certificate(string subject, AsymmetricKeyParameter publicKey, string issuer, AsymmetricKeyParameter issuerKey, DateTime notAfter, Action<X509V3CertificateGenerator> extend = null)
    {
        var generator = new X509V3CertificateGenerator();
        // A random 64-bit probable prime serves as the serial, so certificates for the same
        // subject get different serials.
        generator.SetSerialNumber(BigInteger.ProbablePrime(64, Random));
        generator.SetIssuerDN(new X509Name(issuer));
        generator.SetSubjectDN(new X509Name(subject));
        // The certificate is valid for the two years ending at notAfter, so a notAfter of
        // yesterday gives one that has already expired.
        generator.SetNotBefore(notAfter.AddYears(-2));
        generator.SetNotAfter(notAfter);
        generator.SetPublicKey(publicKey);
        extend?.Invoke(generator);
        return generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", issuerKey));
    }

    // A PKCS#12 file (password "secret") holding the signer "CN=Test Signer" under the test CA.
    public static string P12(string dir, DateTime notAfter)
    {
        var signer = Certificate("CN=Test Signer, O=Tests", SignerKey.Public, "CN=Test CA", CaKey.Private, notAfter);
        var store = new Pkcs12StoreBuilder().Build();
        // The chain is stored signer first, then the CA.
        store.SetKeyEntry("signer", new AsymmetricKeyEntry(SignerKey.Private), new[] { new X509CertificateEntry(signer), new X509CertificateEntry(Ca) });
        string path = Path.Combine(dir, "signer.p12");
        using (var s = File.Create(path))
        {
            store.Save(s, "secret".ToCharArray(), Random);
        }
        return path;
    }

    public static string Pdf(string dir, Action<PdfWriter> setup = null)
    {
        string path = Path.Combine(dir, "doc.pdf");
        using (var s = File.Create(path))
        {
            var document = new Document();
            var writer = PdfWriter.GetInstance(document, s);
            // setup runs before Open, which is when iText needs encryption settings to be in
            // place.
            setup?.Invoke(writer);
            document.Open();
            document.Add(new Paragraph("A document to sign."));
            document.Close();
        }
        return path;
    }
}
