/*
 * Builds a CMS SignedData over the given data with the key and chain held in sign.certConfig.mgr.
 * The input is first copied into memory, and one signer info is set up either as a direct
 * signature or with the ESS signing-certificate-v2 attribute. The whole chain is added, plus the
 * manager's CRLs for CAdES_XL. When timestamping is on, TimeStampEngine stamps the signature
 * value, and the token goes in as an unsigned attribute, which rebuilds the signer and the
 * SignedData. Every failure is caught and reported through rd with a null return.
 */
using System;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using Org.Melrotor.MelrotorSign.MelrotorCrypto;
using Org.Melrotor.MelrotorSign.MelrotorCrypto.cms;
using Org.Melrotor.MelrotorSign.PKCS11_proxy;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using AttributeTable = Org.BouncyCastle.Asn1.Cms.AttributeTable;

namespace Org.Melrotor.MelrotorSign.API_Firma.Crypto
{
    /// <summary>
    /// Makes a CMS SignedData over the data with the certificate manager's key and chain.
    /// lastHashCrypted is the Base64 of the signature value.
    /// </summary>
    public class CMSSignatureEngine
    {
        /// <summary>
        /// Only the success path assigns it, so after a failed call it still holds the previous
        /// run's value.
        /// </summary>
        public String lastHashCrypted = null;
        private PKCS11Control pkcs11Control = null;

        /// <summary>
        /// Bytes are encapsulated, a stream is signed detached. pkcs1 signs with no signed
        /// attributes; otherwise they carry the ESS signing-certificate-v2 (CAdES-BES).
        /// </summary>
        public CmsSignedData DoSignatureToCms(SignConfig sign, DataToSign data, out ResultDetailed rd, bool pkcs1)
        {
            try
            {
                CertificateManager mgr = sign.certConfig.mgr;
                X509Certificate cert = mgr.GetCertificateBC();
                AsymmetricKeyParameter key = mgr.GetPrivateKey();
                // FromName throws for any name other than SHA1, SHA256, SHA384 or SHA512, and the
                // catch below turns that into a FAIL result.
                DigestAlgorithm alg = DigestAlgorithm.FromName(sign.signAlgorithm);

                // Read in a loop that stops at any count below 1: iTextSharp's range stream
                // gives -1 at its end.
                MemoryStream content = new MemoryStream();
                Stream input = data.OpenStream();
                byte[] buffer = new byte[8192];
                int n;
                while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    content.Write(buffer, 0, n);
                }

                SignerInfoGeneratorBuilder builder = new SignerInfoGeneratorBuilder();
                if (pkcs1)
                {
                    builder.SetDirectSignature(true);
                }
                else
                {
                    IssuerSerial issuerSerial = new IssuerSerial(new GeneralNames(new GeneralName(cert.IssuerDN)), new DerInteger(cert.SerialNumber));
                    // The certificate hash uses the signature's own digest: with SHA256 it is 32
                    // bytes tagged 2.16.840.1.101.3.4.2.1, and with SHA1 it is 20 bytes tagged
                    // 1.3.14.3.2.26.
                    EssCertIDv2 essCert = new EssCertIDv2(new AlgorithmIdentifier(new DerObjectIdentifier(alg.Oid)), DigestUtilities.CalculateDigest(alg.Name, cert.GetEncoded()), issuerSerial);
                    Attribute signingCertificate = new Attribute(PkcsObjectIdentifiers.IdAASigningCertificateV2, new DerSet(new SigningCertificateV2(new[] { essCert })));
                    // BouncyCastle's default generator adds content type, signing time and message
                    // digest to this table, so only the signing-certificate attribute is supplied
                    // here.
                    builder.WithSignedAttributeGenerator(new DefaultSignedAttributeTableGenerator(new AttributeTable(new Asn1EncodableVector(signingCertificate))));
                }
                // Any key that is not an EC key is taken as RSA, so with SHA256 the factory name
                // becomes SHA256withECDSA or SHA256withRSA.
                String keyAlgorithm = key is ECPrivateKeyParameters ? "ECDSA" : "RSA";
                CmsSignedDataGenerator generator = new CmsSignedDataGenerator();
                generator.AddSignerInfoGenerator(builder.Build(new Asn1SignatureFactory(alg.Name + "with" + keyAlgorithm, key), cert));
                generator.AddCertificates(CollectionUtilities.CreateStore(mgr.GetSimpleChain()));
                if (sign.cmstype == CMSType.CAdES_XL)
                {
                    // The list starts empty in CertificateManager, so nothing is embedded unless
                    // the caller has filled it.
                    generator.AddCrls(CollectionUtilities.CreateStore(mgr.crls));
                }
                // IsStream is true for a file source as well as a stream, so a file also yields
                // detached SignedData.
                CmsSignedData sd = generator.Generate(new CmsProcessableByteArray(content.ToArray()), !data.IsStream());

                // Exactly one signer info generator was added, so the first signer is the only
                // one.
                SignerInformation signer = sd.GetSignerInfos().GetSigners().First();
                if (sign.timeStampConfig.useTS)
                {
                    // The signature timestamp covers the signature value.
                    TimeStampResponse tsr = new TimeStampEngine().DoSignatureToTSR(sign, new DataToSign(signer.GetSignature()), out rd);
                    if (tsr == null)
                    {
                        // rd already carries the timestamp engine's FAIL result and message, so it
                        // is passed on unchanged.
                        return null;
                    }
                    Attribute token = new Attribute(PkcsObjectIdentifiers.IdAASignatureTimeStampToken, new DerSet(tsr.TimeStampToken.ToCmsSignedData().ContentInfo));
                    // Unsigned attributes lie outside what was signed, so adding the token leaves
                    // the signature value valid. ReplaceUnsignedAttributes returns a new object,
                    // hence the ReplaceSigners step that puts it back into the SignedData.
                    signer = SignerInformation.ReplaceUnsignedAttributes(signer, new AttributeTable(new Asn1EncodableVector(token)));
                    sd = CmsSignedData.ReplaceSigners(sd, new SignerInformationStore(signer));
                }
                lastHashCrypted = Convert.ToBase64String(signer.GetSignature());
                rd = new ResultDetailed(ResultDetailed.Result.OK);
                return sd;
            }
            catch (Exception e)
            {
                rd = new ResultDetailed(ResultDetailed.Result.FAIL, e.Message);
                return null;
            }
        }

        internal void SetPKCS11(PKCS11Control pkcs11Control)
        {
            this.pkcs11Control = pkcs11Control;
        }
    }
}
