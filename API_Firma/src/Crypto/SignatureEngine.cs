using System;
using System.IO;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.Melrotor.MelrotorSign.MelrotorCrypto;

namespace Org.Melrotor.MelrotorSign.API_Firma.Crypto
{
    public static class SignatureEngine
    {
        /// <summary>
        /// Every certificate of the chain is valid now and signed by the next one, the last by
        /// itself.
        /// </summary>
        public static bool CheckChainFlags(SignConfig sign, bool throwOnError)
        {
            X509Certificate[] chain = sign.certConfig.mgr.GetSimpleChain();
            for (int i = 0; i < chain.Length; i++)
            {
                try
                {
                    chain[i].CheckValidity();
                    chain[i].Verify(chain[Math.Min(i + 1, chain.Length - 1)].GetPublicKey());
                }
                catch (Exception e)
                {
                    if (throwOnError)
                    {
                        throw new SignException("Invalid certificate " + chain[i].SubjectDN + ": " + e.Message);
                    }
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The digest of the stream read to its end. Reads stop at any count below 1, since
        /// iTextSharp's range stream gives -1 at its end.
        /// </summary>
        public static Digest GetDigestFromData(SignConfig sign, Stream data, String fileName, DigestAlgorithm alg)
        {
            if (fileName != null)
            {
                sign.change_status(fileName, status.PROCESSING);
            }
            IDigest digest = DigestUtilities.GetDigest(alg.Name);
            byte[] buffer = new byte[8192];
            int n;
            while ((n = data.Read(buffer, 0, buffer.Length)) > 0)
            {
                digest.BlockUpdate(buffer, 0, n);
            }
            return new Digest(alg, DigestUtilities.DoFinal(digest));
        }
    }
}
