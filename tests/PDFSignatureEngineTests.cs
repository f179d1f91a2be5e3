/*
 * Drives PDFSignatureEngine.DoSignatureToFile over PDFs and PKCS#12 signers made by TestFiles,
 * then reopens the written file with iTextSharp to check the signature, its subfilter and the
 * status reported last. Config builds a SignConfig whose changeStatusDel appends each reported
 * status to the shared statuses list, so a test looks only at its final entry. Pdf must run before
 * Output or Verified, because it records the new file's path in pdf and Output is derived from
 * that path. As a result, Output names the output of the most recent input. xUnit makes a new
 * instance for each test, so dir, statuses and pdf start fresh every time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using iTextSharp.text.pdf;
using Org.Melrotor.MelrotorSign.API_Firma;
using Org.Melrotor.MelrotorSign.API_Firma.Crypto;
using Org.Melrotor.MelrotorSign.MelrotorCrypto;
using Xunit;

public class PDFSignatureEngineTests
{
    /// <summary>
    /// Holds only the signer's PKCS#12 file, because each input PDF gets a folder of its own from
    /// Pdf.
    /// </summary>
    readonly string dir = TestFiles.NewFolder();
    readonly List<status> statuses = new List<status>();

    /// <summary>
    /// A notAfter in the past, as in RefusalsLeaveNoOutput, yields a signer certificate that has
    /// already expired; the default is one year ahead.
    /// </summary>
    SignConfig Config(DateTime? notAfter = null)
    {
        var sign = new SignConfig();
        sign.certConfig.mgr = new CertificateManager(TestFiles.P12(dir, notAfter ?? DateTime.UtcNow.AddYears(1)), "secret");
        sign.pdfConfig.showStampSign = true;
        sign.pdfConfig.reason = "Approval";
        sign.pdfConfig.location = "Madrid";
        sign.changeStatusDel = (file, st, info) => statuses.Add(st);
        return sign;
    }

    string pdf;
    /// <summary>
    /// A path ending in doc.pdf, for example, gives one ending in doc_signed.pdf, which is where
    /// the tests expect the engine to write.
    /// </summary>
    string Output => pdf.Replace(".pdf", "_signed.pdf");

    // Each PDF in a folder of its own: the engine leaves its input open.
    string Pdf(Action<PdfWriter> setup = null) => pdf = TestFiles.Pdf(TestFiles.NewFolder(), setup);

    /// <summary>
    /// Signs the path it is given, not the pdf field, though callers pass the value that Pdf has
    /// just stored.
    /// </summary>
    ResultDetailed Sign(SignConfig sign, string pdf) => new PDFSignatureEngine().DoSignatureToFile(sign, new DataToSign(pdf));

    // The output's one signature, verified by the port; returns its subfilter.
    string Verified(string signer = "CN=Test Signer,O=Tests")
    {
        var fields = new PdfReader(Output).AcroFields;
        // Assert.Single fails on zero signatures or on more than one, so the output must carry
        // exactly the signature just added.
        string name = Assert.Single(fields.GetSignatureNames());
        var pkcs7 = fields.VerifySignature(name);
        Assert.True(pkcs7.Verify());
        // TestFiles writes the subject as CN=Test Signer, O=Tests, and BouncyCastle prints it back
        // with no space after the comma, hence the default.
        Assert.Equal(signer, pkcs7.SigningCertificate.SubjectDN.ToString());
        Assert.Equal(status.FINISHED, statuses[statuses.Count - 1]);
        // PdfName.ToString keeps the leading slash, so callers compare against names such as
        // /adbe.pkcs7.detached.
        return fields.GetSignatureDictionary(name).GetAsName(PdfName.Subfilter).ToString();
    }

    [Fact]
    public void SignsAPdfWithAVisibleStamp()
    {
        var sign = Config();
        Assert.Equal(ResultDetailed.Result.OK, Sign(sign, Pdf()).result);
        Assert.Equal("/adbe.pkcs7.detached", Verified());
        // Opens a fresh reader on the output and expects the engine's field to be named Signature1
        // and to carry the configured reason.
        Assert.Equal("Approval", new PdfReader(Output).AcroFields.VerifySignature("Signature1").Reason);
    }

    [Fact]
    public void SignsInTheSha1AndPadesModes()
    {
        var sha1 = Config();
        // The SHA1 mode sets both the digest name and the pkcs7sha1 flag.
        sha1.signAlgorithm = "SHA1";
        sha1.pdfConfig.pkcs7sha1 = true;
        Assert.Equal(ResultDetailed.Result.OK, Sign(sha1, Pdf()).result);
        Assert.Equal("/adbe.pkcs7.sha1", Verified());

        // Each mode signs a PDF of its own, and Verified reads the output of the latest one
        // through Output.
        var pades = Config();
        pades.pdfConfig.Type = PdfConfig.PDFType.PADES;
        Assert.Equal(ResultDetailed.Result.OK, Sign(pades, Pdf()).result);
        Assert.Equal("/ETSI.CAdES.detached", Verified());
    }

    /// <summary>
    /// Sets no user password, so the file opens freely, but changing it needs the owner password
    /// owner; printing stays allowed under 128-bit standard encryption.
    /// </summary>
    static void OwnerPassword(PdfWriter writer) => writer.SetEncryption(null, System.Text.Encoding.ASCII.GetBytes("owner"), PdfWriter.AllowPrinting, PdfWriter.STANDARD_ENCRYPTION_128);

    [Fact]
    public void SignsAPdfWithAnOwnerPassword()
    {
        var sign = Config();
        // In the first way in, the password is given ahead of time in pass4PDF.
        sign.pdfConfig.pass4PDF = "owner";
        Assert.Equal(ResultDetailed.Result.OK, Sign(sign, Pdf(OwnerPassword)).result);
        Verified();

        sign = Config();
        // In the second way in, pass4PDF is unset, so the engine is expected to ask through
        // ask4PassDel and keep the answer in prevpass4PDF.
        sign.pdfConfig.ask4PassDel = (out string pass, string file) => { pass = "owner"; return true; };
        Assert.Equal(ResultDetailed.Result.OK, Sign(sign, Pdf(OwnerPassword)).result);
        Verified();
        Assert.Equal("owner", sign.pdfConfig.prevpass4PDF);
    }

    [Fact]
    public void RefusalsLeaveNoOutput()
    {
        // Clears statuses first so the last entry checked comes from this call; Output still names
        // the file from the latest Pdf call, which each case makes just before calling.
        void Refused(SignConfig sign, DataToSign data, string message)
        {
            statuses.Clear();
            ResultDetailed rd = new PDFSignatureEngine().DoSignatureToFile(sign, data);
            Assert.Equal(ResultDetailed.Result.FAIL, rd.result);
            Assert.StartsWith(message, rd.info);
            Assert.Equal(status.ERROR, statuses[statuses.Count - 1]);
            Assert.False(File.Exists(Output));
        }
        PdfDictionary Dict(PdfName key, PdfObject value) { var d = new PdfDictionary(); d.Put(key, value); return d; }

        // Passes bytes rather than a path, and the PDF mode refuses in-memory input.
        Refused(Config(), new DataToSign(File.ReadAllBytes(Pdf())), "El modo PDF requiere un archivo.");
        // A DocMDP reference whose TransformParams set P to 1, the PDF level that permits no
        // changes, marks the document as certified.
        var certified = new PdfArray(Dict(PdfName.Transformparams, Dict(PdfName.P, new PdfNumber(1))));
        Refused(Config(), new DataToSign(Pdf(w => w.ExtraCatalog.Put(PdfName.Perms, Dict(PdfName.Docmdp, Dict(PdfName.Reference, certified))))),
            "Certified PDF. These documents can't be modified.");
        // A UR entry under Perms marks the document as having usage rights.
        Refused(Config(), new DataToSign(Pdf(w => w.ExtraCatalog.Put(PdfName.Perms, Dict(PdfName.Ur, new PdfDictionary())))),
            "PDF with Usage Rights cannot be modified.");
        var small = Config();
        // The test expects a csizeConf of minus the chain length to leave the reserved signature
        // space too small.
        small.pdfConfig.csizeConf = -small.certConfig.mgr.GetChainLength();
        Refused(small, new DataToSign(Pdf()), "Signature buffer not big enough.");
        // The signer certificate expired a day ago, and its validity began two years before that.
        Refused(Config(DateTime.UtcNow.AddDays(-1)), new DataToSign(Pdf()), "Invalid certificate CN=Test Signer");
        var nowhere = Config();
        // The output folder does not exist, so writing the result fails.
        nowhere.genericConfig.modoDeSalida.folder = Path.Combine(dir, "missing");
        Refused(nowhere, new DataToSign(Pdf()), "Problem on file access");
        var wrong = Config();
        // The delegate answers the password prompt with a wrong owner password.
        wrong.pdfConfig.ask4PassDel = (out string pass, string file) => { pass = "wrong"; return true; };
        Refused(wrong, new DataToSign(Pdf(OwnerPassword)), "Invalid PDF password.");
    }
}
