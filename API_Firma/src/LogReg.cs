using System;
using System.Diagnostics;

namespace Org.Melrotor.MelrotorSign.API_Firma
{
    /// <summary>
    /// Writes the failures of a run to the trace listeners.
    /// </summary>
    public class LogReg
    {
        public void Log(Exception e)
        {
            Trace.WriteLine(e.ToString());
        }
    }
}
