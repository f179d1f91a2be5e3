/*
 * Collects PDF signing options as public fields with defaults, such as the first page, the
 * lower-left position and the NORMAL type; hasImage is its only logic.
 */
using System;
using System.IO;

namespace Org.Melrotor.MelrotorSign.API_Firma
{
    /// <summary>
    /// How a PDF is opened, stamped and signed.
    /// </summary>
    public class PdfConfig
    {
        /// <summary>
        /// The password comes back through the out parameter, and the bool is the delegate's
        /// result.
        /// </summary>
        public delegate bool Ask4Pass(out String pass, String fileName);

        public class sigPage
        {
            public enum Position
            {
                FIRST,
                LAST,
                SPECIFIC
            }
        }

        public enum sigPosition
        {
            LEFT_DOWN,
            CENTER_DOWN,
            RIGHT_DOWN,
            LEFT_UP,
            CENTER_UP,
            RIGHT_UP,
            ADVANCED
        }

        public enum PDFType
        {
            NORMAL,
            PADES
        }

        public int csizeConf = 8192;
        public String pass4PDF;
        public String prevpass4PDF;
        public Ask4Pass ask4PassDel;
        public bool showStampSign;
        public String reason;
        public String location;
        public sigPage.Position Page = sigPage.Position.FIRST;
        public int pageSpecific = 1;
        public sigPosition Position = sigPosition.LEFT_DOWN;
        // Percent of the page, for the ADVANCED position.
        public float rel_x, rel_y, rel_w, rel_h;
        public String imagePath;
        public bool onlyImage;
        public PDFType Type = PDFType.NORMAL;
        public bool pkcs7sha1;
        public bool attachDigestOnDetached;

        public bool hasImage()
        {
            // Returns false for a null or empty path without touching the file system, and for a
            // path whose file does not exist.
            return !Utils.isEmpty(imagePath) && File.Exists(imagePath);
        }
    }
}
