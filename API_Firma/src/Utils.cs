/*
 * Helpers for a null-or-empty string test and for a stream close that skips a null stream and
 * swallows any exception.
 */
using System;
using System.IO;

namespace Org.Melrotor.MelrotorSign.API_Firma
{
    public static class Utils
    {
        public static bool isEmpty(String s)
        {
            return String.IsNullOrEmpty(s);
        }

        /// <summary>
        /// Closes the stream, ignoring failures.
        /// </summary>
        public static void tryClose(Stream s)
        {
            try
            {
                s?.Close();
            }
            catch
            {
            }
        }
    }
}
