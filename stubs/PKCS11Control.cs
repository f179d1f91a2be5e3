// Stand-in for the smartcard proxy's control (a device): the engines only keep and hand it on.
namespace Org.Melrotor.MelrotorSign.PKCS11_proxy
{
    public class PKCS11Control
    {
    }
}
