using System;

namespace Org.Melrotor.MelrotorSign.API_Firma
{
    public class TimeStampConfig
    {
        public bool useTS;
        // The time-stamping authority's address.
        public String url;
    }
}
