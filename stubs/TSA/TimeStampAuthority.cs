// Stand-in for a time-stamping authority (RFC 3161) on this machine: an HTTP listener on the
// loopback prefix it is given, with a key and TSA certificate made at start, answering each
// request with a token from BouncyCastle's TimeStampResponseGenerator.
using System;
using System.Net;
using System.Threading;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

public class TimeStampAuthority : IDisposable
{
    public readonly X509Certificate Certificate;
    private readonly AsymmetricKeyParameter key;
    private readonly HttpListener listener = new HttpListener();
    private long serial;

    public TimeStampAuthority(string prefix)
    {
        var keyGenerator = new RsaKeyPairGenerator();
        keyGenerator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
        AsymmetricCipherKeyPair keys = keyGenerator.GenerateKeyPair();
        key = keys.Private;
        var generator = new X509V3CertificateGenerator();
        generator.SetSerialNumber(BigInteger.One);
        generator.SetIssuerDN(new X509Name("CN=Test TSA"));
        generator.SetSubjectDN(new X509Name("CN=Test TSA"));
        generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        generator.SetNotAfter(DateTime.UtcNow.AddYears(1));
        generator.SetPublicKey(keys.Public);
        generator.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping));
        // The TSA certificate here is self-signed and made anew for each instance, so a token
        // validates only against this object's Certificate, unlike a public authority whose
        // certificate chains up to a known root.
        Certificate = generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", key));

        listener.Prefixes.Add(prefix);
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    private void Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = listener.GetContext();
            }
            catch (Exception)
            {
                return;
            }
            try
            {
                var request = new TimeStampRequest(context.Request.InputStream);
                var tokenGenerator = new TimeStampTokenGenerator(key, Certificate, TspAlgorithms.Sha256, "1.3.6.1.4.1.99999.1");
                tokenGenerator.SetCertificates(CollectionUtilities.CreateStore(new[] { Certificate }));
                var responseGenerator = new TimeStampResponseGenerator(tokenGenerator, TspAlgorithms.Allowed);
                byte[] body = responseGenerator.Generate(request, BigInteger.ValueOf(Interlocked.Increment(ref serial)), DateTime.UtcNow).GetEncoded();
                context.Response.ContentType = "application/timestamp-reply";
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            catch (Exception)
            {
                context.Response.StatusCode = 400;
            }
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        listener.Close();
    }

    // Usage: TSA.exe http://127.0.0.1:8318/
    public static void Main(string[] args)
    {
        using (new TimeStampAuthority(args[0]))
        {
            Console.WriteLine("Time-stamping authority listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
