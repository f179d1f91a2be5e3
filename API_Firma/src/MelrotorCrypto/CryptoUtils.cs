using System;
using System.Collections.Generic;
using Org.BouncyCastle.Asn1.X509;

namespace Org.Melrotor.MelrotorSign.MelrotorCrypto
{
    public static class CryptoUtils
    {
        /// <summary>
        /// The CN of a distinguished name, or the name itself when it has none.
        /// </summary>
        public static String getSimpleName(String dn)
        {
            IList<String> cn = new X509Name(dn).GetValueList(X509Name.CN);
            return cn.Count > 0 ? cn[0] : dn;
        }
    }
}
