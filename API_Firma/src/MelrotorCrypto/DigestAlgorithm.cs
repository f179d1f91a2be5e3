/*
 * Turns a digest name into a pair of that name and its OID. The name serves BouncyCastle lookups
 * and signature names, and the OID goes into ASN.1 structures and timestamp requests.
 */
using System;

namespace Org.Melrotor.MelrotorSign.MelrotorCrypto
{
    /// <summary>
    /// A digest algorithm by its name, with its object identifier.
    /// </summary>
    public class DigestAlgorithm
    {
        public readonly String Name;
        public readonly String Oid;

        private DigestAlgorithm(String name, String oid)
        {
            Name = name;
            Oid = oid;
        }

        public static DigestAlgorithm FromName(String name)
        {
            // Matching is exact and case-sensitive, so sha256 or SHA-256 throws ArgumentException.
            switch (name)
            {
                case "SHA1": return new DigestAlgorithm(name, "1.3.14.3.2.26");
                case "SHA256": return new DigestAlgorithm(name, "2.16.840.1.101.3.4.2.1");
                case "SHA384": return new DigestAlgorithm(name, "2.16.840.1.101.3.4.2.2");
                case "SHA512": return new DigestAlgorithm(name, "2.16.840.1.101.3.4.2.3");
            }
            throw new ArgumentException("Unknown digest algorithm: " + name);
        }
    }
}
