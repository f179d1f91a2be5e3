using System;

namespace Org.Melrotor.MelrotorSign.API_Firma
{
    /// <summary>
    /// A refusal to sign, whose message is reported to the caller.
    /// </summary>
    public class SignException : Exception
    {
        public SignException(String message) : base(message)
        {
        }
    }
}
