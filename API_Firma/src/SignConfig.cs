/*
 * Gathers the settings of one run; change_status forwards to changeStatusDel and does nothing when
 * no delegate is set.
 */
using System;
using Org.Melrotor.MelrotorSign.MelrotorCrypto.cms;

namespace Org.Melrotor.MelrotorSign.API_Firma
{
    /// <summary>
    /// Everything one signing run needs, and the caller's status delegate.
    /// </summary>
    public class SignConfig : ICloneable
    {
        public PdfConfig pdfConfig = new PdfConfig();
        public GenericConfig genericConfig = new GenericConfig();
        public CertConfig certConfig = new CertConfig();
        public TimeStampConfig timeStampConfig = new TimeStampConfig();
        /// <summary>
        /// Must be a name DigestAlgorithm.FromName accepts: SHA1, SHA256, SHA384 or SHA512.
        /// </summary>
        public String signAlgorithm = "SHA256";
        public CMSType cmstype = CMSType.CAdES_BES;
        public LogReg LogReg = new LogReg();
        public Action<String, status, String> changeStatusDel;

        public void change_status(String fileName, status st)
        {
            change_status(fileName, st, null);
        }

        public void change_status(String fileName, status st, String info)
        {
            changeStatusDel?.Invoke(fileName, st, info);
        }

        public object Clone()
        {
            // The copy is shallow, so a clone shares the nested configs: setting
            // clone.pdfConfig.reason also changes the original's.
            return MemberwiseClone();
        }
    }
}
