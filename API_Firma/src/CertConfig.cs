/*
 * Carries the certificate manager whose key and chain the signing engines use.
 */
using Org.Melrotor.MelrotorSign.MelrotorCrypto;

namespace Org.Melrotor.MelrotorSign.API_Firma
{
    public class CertConfig
    {
        public CertificateManager mgr;
    }
}
