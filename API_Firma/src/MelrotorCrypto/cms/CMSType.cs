namespace Org.Melrotor.MelrotorSign.MelrotorCrypto.cms
{
    /// <summary>
    /// The CAdES level of a signature.
    /// </summary>
    public enum CMSType
    {
        CAdES_BES,
        CAdES_C,
        CAdES_XL
    }
}
