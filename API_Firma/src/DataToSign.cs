/*
 * Holds one source, a file name, a caller's stream or a byte array, according to the constructor
 * used.
 */
using System;
using System.IO;

namespace Org.Melrotor.MelrotorSign.API_Firma
{
    /// <summary>
    /// What is signed: a file, a stream or bytes, with the run's output files.
    /// </summary>
    public class DataToSign
    {
        public String FileName;
        public IOStreams outStreams = new IOStreams();
        private readonly Stream stream;
        private readonly byte[] bytes;

        public DataToSign(String fileName)
        {
            FileName = fileName;
        }

        public DataToSign(Stream stream)
        {
            this.stream = stream;
        }

        public DataToSign(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public bool IsStream()
        {
            return bytes == null;
        }

        public Stream OpenStream()
        {
            if (bytes != null)
            {
                return new MemoryStream(bytes);
            }
            // Bytes get a fresh reader on each call, a caller's stream is handed back as the same
            // object every time, and otherwise FileName is opened for reading.
            return stream ?? new FileStream(FileName, FileMode.Open, FileAccess.Read);
        }
    }
}
