using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;

namespace Org.Melrotor.MelrotorSign.MelrotorCrypto
{
    /// <summary>
    /// The signer's key and certificate chain, loaded from a PKCS#12 file.
    /// </summary>
    public class CertificateManager
    {
        private readonly AsymmetricKeyParameter key;
        private readonly X509Certificate[] chain;
        // Revocation data of the chain, added by the caller for CAdES-XL.
        public List<X509Crl> crls = new List<X509Crl>();

        public CertificateManager(String p12Path, String password)
        {
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            using (Stream s = File.OpenRead(p12Path))
            {
                store.Load(s, password.ToCharArray());
            }
            String alias = store.Aliases.First(a => store.IsKeyEntry(a));
            key = store.GetKey(alias).Key;
            chain = store.GetCertificateChain(alias).Select(e => e.Certificate).ToArray();
        }

        public X509Certificate GetCertificateBC()
        {
            return chain[0];
        }

        /// <summary>
        /// The chain, signer first.
        /// </summary>
        public X509Certificate[] GetSimpleChain()
        {
            return chain;
        }

        /// <summary>
        /// The bytes of the chain's encodings.
        /// </summary>
        public int GetChainLength()
        {
            return chain.Sum(c => c.GetEncoded().Length);
        }

        public AsymmetricKeyParameter GetPrivateKey()
        {
            return key;
        }

        public int GetTotalRevocationSize()
        {
            return crls.Sum(c => c.GetEncoded().Length);
        }
    }
}
