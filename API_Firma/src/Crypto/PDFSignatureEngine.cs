/*
 * Signs or timestamps a PDF file by writing a new revision into an output stream. The two public
 * entry points choose between a signature and a document timestamp, and one private routine does
 * the work. That routine opens the PDF, falling back to a remembered password, a configured
 * password and then an interactive prompt. It refuses certified or usage-rights documents, lays
 * out an optional visible stamp, builds the signature dictionary, reserves space with PreClose,
 * has the CMS or timestamp engine sign the byte range, and pads the result into that space. The
 * PKCS#11 control set through SetPKCS11 and the lastHashCrypted field are instance state kept
 * across calls.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Cms;
using Org.Melrotor.MelrotorSign.MelrotorCrypto;
using Org.Melrotor.MelrotorSign.PKCS11_proxy;
using Org.Melrotor.MelrotorSign.MelrotorCrypto.cms;

namespace Org.Melrotor.MelrotorSign.API_Firma.Crypto
{
    public class PDFSignatureEngine
    {
        /// <summary>
        /// Assigned only after the inner CMS or timestamp engine has produced a result, so a call
        /// that fails before that point keeps the value from the previous call.
        /// </summary>
        public String lastHashCrypted = null;
        /// <summary>
        /// Handed to each CMSSignatureEngine created for signing; it is null until SetPKCS11 is
        /// called, and the timestamp path never reads it.
        /// </summary>
        private PKCS11Control pkcs11Control = null;

        /// <summary>
        /// Does PDF timestamp
        /// </summary>
        /// <param name="sign">config</param>
        /// <param name="data">data</param>
        /// <returns>detailed result</returns>
        public ResultDetailed DoTimestampToFile(SignConfig sign, DataToSign data)
        {
            // Passes doTS = true, so no signer certificate or chain is involved and the result is
            // a DocTimeStamp entry.
            return DoSignatureToFile(sign, data, true);
        }

        /// <summary>
        /// Perform PDF signature tasks. Supports optionally timestamping
        /// </summary>
        /// <param name="sign">configuration object</param>
        /// <param name="data">data to sign</param>
        /// <returns>detailed result</returns>
        public ResultDetailed DoSignatureToFile(SignConfig sign, DataToSign data)
        {
            // Passes doTS = false, giving a regular signature made with the configured
            // certificate.
            return DoSignatureToFile(sign, data, false);
        }

        /// <summary>
        /// Perform PDF signature or timestamp tasks
        /// </summary>
        /// <param name="sign">configuration object</param>
        /// <param name="data">data to sign</param>
        /// <param name="doTS">tells if we must perform a mere timestamp instead of signing</param>
        /// <returns>detailed result</returns>
        private ResultDetailed DoSignatureToFile(SignConfig sign, DataToSign data, bool doTS)
        {
            // Most failures are caught below and come back as a FAIL result with a status update.
            // Every failure after the output is opened erases the open output streams, so a
            // partly written file is not left behind.
            try
            {
                if (!doTS)
                {
                    // Chain flags are checked only when a certificate will actually sign; a
                    // timestamp has no signer chain to check.
                    SignatureEngine.CheckChainFlags(sign, true);
                }

                //PDF mode needs a file
                if (!data.IsStream())
                {
                    // Reported before any output is opened, so there is nothing to erase here.
                    sign.change_status(data.FileName, status.ERROR, "El modo PDF requiere un archivo.");
                    return new ResultDetailed(ResultDetailed.Result.FAIL, "El modo PDF requiere un archivo.");
                }

                // csize starts at the configured base size and is enlarged further down, before
                // the placeholder is reserved.
                PdfConfig pdfConfig = sign.pdfConfig;

                //Predeclare inital csize
                int csize = pdfConfig.csizeConf;

                //Some variables
                bool needpass = false;
                // needpass and needAskPass chain the fallbacks: each is set only when the attempt
                // before it failed or had no password to try.
                bool needAskPass = false;

                //Obtain input data
                Stream infile = data.OpenStream();
                Stream outfile = null;

                //Create output streams
                IOStreams dataStreams = data.outStreams;
                // The output path comes from the configured output mode; a null path becomes an
                // IOException so that the shared IOException handler reports it.
                String pathSalida = sign.genericConfig.modoDeSalida.getPathSalida(data.FileName, sign);
                if (pathSalida == null)
                {
                    throw new IOException(Lang.getString("Problem on file access"));
                }

                // Registered under the key "outfile" so that EraseAllOpen on any failure path can
                // remove it and Close("outfile") can finish it.
                dataStreams.Add("outfile", pathSalida);

                //Try to create signature environment
                iTextSharp.text.pdf.PdfReader reader = null;
                iTextSharp.text.pdf.PdfStamper stp = null;

                sign.change_status(data.FileName, status.PROCESSING);

                // First attempt to stamp without being needed to open with password
                bool error = false;
                // The output is created before the first open attempt, and every retry below
                // attaches its stamper to this same stream.
                outfile = dataStreams.Open("outfile", FileMode.Create);
                try
                {
                    reader = new iTextSharp.text.pdf.PdfReader(infile);
                    // The last argument puts the stamper in append mode, so the original bytes are
                    // kept and the signature is added as an incremental update.
                    stp = iTextSharp.text.pdf.PdfStamper.CreateSignature(reader, outfile, '\0', null, true);
                }
#pragma warning disable 0168
                catch (System.ArgumentException e)
#pragma warning restore 0168
                {
                    error = true;
                }
                catch(BadPasswordException e)
                {
                    error = true;
                }

                //Try with previous usefull password at directory
                if (error)
                {
                    // Second attempt: the password that last worked. The prompt further down
                    // stores it in the config, so later calls sharing this PdfConfig try it here.
                    if (!Utils.isEmpty(pdfConfig.prevpass4PDF))
                    {
                        try
                        {
                            // The first PdfReader has already read from infile, so every retry
                            // rewinds it to the start.
                            infile.Seek(0, SeekOrigin.Begin);
                            reader = new iTextSharp.text.pdf.PdfReader(infile, System.Text.Encoding.ASCII.GetBytes(pdfConfig.prevpass4PDF));
                            stp = iTextSharp.text.pdf.PdfStamper.CreateSignature(reader, outfile, '\0', null, true);
                        }
#pragma warning disable 0168
                        catch (Exception e)
#pragma warning restore 0168
                        {
                            // Any failure here, wrong password or otherwise, moves on to the
                            // configured password.
                            needpass = true;
                        }
                    }
                    else
                    {
                        needpass = true;
                    }
                }

                //Try with configured password
                if (needpass)
                {
                    infile.Seek(0, SeekOrigin.Begin);
                    // Third attempt: the fixed password from the configuration. As in each
                    // attempt, the password is turned into bytes with ASCII encoding.
                    if (!Utils.isEmpty(pdfConfig.pass4PDF))
                    {
                        try
                        {
                            reader = new iTextSharp.text.pdf.PdfReader(infile, System.Text.Encoding.ASCII.GetBytes(pdfConfig.pass4PDF));
                            stp = iTextSharp.text.pdf.PdfStamper.CreateSignature(reader, outfile, '\0', null, true);
                        }
#pragma warning disable 0168
                        catch (Exception e)
#pragma warning restore 0168
                        {
                            needAskPass = true;
                        }
                    }
                    else
                    {
                        needAskPass = true;
                    }
                }

                // Asks for password if necessary
                if (needAskPass && pdfConfig.ask4PassDel != null)
                {
                    // Last attempt: ask through the delegate, which is given only the file name.
                    // Without a delegate, or when it returns false, stp stays null.
                    String pass;
                    infile.Seek(0, SeekOrigin.Begin);
                    if (pdfConfig.ask4PassDel(out pass, Path.GetFileName(data.FileName)))
                    {
                        // A wrong password typed here is not retried; the exception from PdfReader
                        // goes to the handlers at the end.
                        reader = new iTextSharp.text.pdf.PdfReader(infile, System.Text.Encoding.ASCII.GetBytes(pass));
                        stp = iTextSharp.text.pdf.PdfStamper.CreateSignature(reader, outfile, '\0', null, true);
                        // Stored only after the reader and stamper were created, so the next file
                        // tries this password second.
                        pdfConfig.prevpass4PDF = pass;
                    }
                }

                // No attempt opened the file, or the prompt was cancelled or missing.
                if (stp == null)
                {
                    // Caught by the BadPasswordException handler below, which erases the output
                    // and returns FAIL.
                    throw new BadPasswordException(Lang.getString("Invalid PDF password."));
                }

                // Get the appearance object
                iTextSharp.text.pdf.PdfSignatureAppearance appearance = stp.SignatureAppearance;

                // Documents at any of the three certification levels are refused before anything
                // is signed; any other level passes.
                int certificationLevel = reader.GetCertificationLevel();
                if (certificationLevel == PdfSignatureAppearance.CERTIFIED_FORM_FILLING
                    || certificationLevel == PdfSignatureAppearance.CERTIFIED_FORM_FILLING_AND_ANNOTATIONS
                    || certificationLevel == PdfSignatureAppearance.CERTIFIED_NO_CHANGES_ALLOWED)
                {
                    sign.change_status(data.FileName, status.ERROR, Lang.getString("Certified PDF. These documents can't be modified."));
                    data.outStreams.EraseAllOpen();
                    return new ResultDetailed(ResultDetailed.Result.FAIL, Lang.getString("Certified PDF. These documents can't be modified."));
                }

                // A UR entry in the catalog's Perms dictionary marks usage rights, and such files
                // are refused as well.
                PdfDictionary perms = (PdfDictionary) iTextSharp.text.pdf.PdfReader.GetPdfObject(reader.Catalog.Get(PdfName.Perms));
                if (perms != null && perms.Get(PdfName.Ur) != null)
                { 
                    sign.change_status(data.FileName, status.ERROR, Lang.getString("PDF with Usage Rights cannot be modified."));
                    data.outStreams.EraseAllOpen();
                    return new ResultDetailed(ResultDetailed.Result.FAIL, Lang.getString("PDF with Usage Rights cannot be modified."));
                }

                // This one value feeds the appearance, the visible date text and, through
                // appearance.SignDate, the date in the signature dictionary.
                DateTime signDate = DateTime.Now;
                appearance.SignDate = signDate;

                // Everything in this block only shapes the visible stamp; with showStampSign
                // false, SetVisibleSignature is never called.
                if (pdfConfig.showStampSign)
                {
                    String cn; // The signer name to stamp into de visual sign
                    if (doTS)
                    {
                        cn = string.Empty;
                    }
                    else
                    {
                        // Simple name taken from the signer certificate's subject DN. For a
                        // timestamp cn stays empty, so the "Signed by" line is left out.
                        cn = CryptoUtils.getSimpleName(sign.certConfig.mgr.GetCertificateBC().SubjectDN.ToString());
                    }

                    int reasonlength, locationlength;
                    Boolean reallycenter;

                    // Empty or missing reason and location count as length 0.
                    reasonlength = (Utils.isEmpty(pdfConfig.reason)) ? 0 : pdfConfig.reason.Length;
                    locationlength = (Utils.isEmpty(pdfConfig.location)) ? 0 : pdfConfig.location.Length;
                    reallycenter = false;

                    // Default values 
                    int page = 1;
                    // A SPECIFIC page beyond the document is clamped to the last page:
                    // pageSpecific 9 on a 5-page file gives page 5.
                    switch (pdfConfig.Page)
                    {
                        case PdfConfig.sigPage.Position.FIRST:
                            page = 1;
                            break;
                        case PdfConfig.sigPage.Position.LAST:
                            page = reader.NumberOfPages;
                            break;
                        case PdfConfig.sigPage.Position.SPECIFIC:
                            page = pdfConfig.pageSpecific;
                            if (page > reader.NumberOfPages)
                            {
                                page = reader.NumberOfPages;
                            }
                            break;
                    }

                    // Get page rotation and page true sizes
                    iTextSharp.text.Rectangle cropBox = reader.GetCropBox(page);
                    // The crop box is turned once per 90 degrees of page rotation, so on a 90 or
                    // 270 page its width and height swap to match the rotated page.
                    for (int pageRotation = reader.GetPageRotation(page); pageRotation > 0; pageRotation -= 90)
                    {
                        cropBox = cropBox.Rotate();
                    }
                    iTextSharp.text.Rectangle pageSize = reader.GetPageSizeWithRotation(page);

                    // Calculate scales
                    float scw = cropBox.Width / pageSize.Width;
                    // scw and sch compare the visible crop area with the full rotated page. On an
                    // uncropped page both are 1, so the defaults below are plain points: x 50, y
                    // 30, 300 wide, 60 high.
                    float sch = cropBox.Height / pageSize.Height;

                    // Get text length (for centering)
                    int linemax = Max(cn.Length, 10, reasonlength, locationlength);
                    //Defaults--------extremes
                    int upperLeftX = (int)(50f * scw); // -------| |xxxx: ulx + urx  <  cx
                    int upperLeftY = (int)(30f * sch); // desde | |
                    int signaturesW = (int)(300f * scw); // hasta x  : usx + urx  <= x
                    int signaturesH = (int)(60f * sch); //      | |
                                                        //default use variables above


                    // Process case by case
                    switch (pdfConfig.Position)
                    {
                        // Worked example on an unrotated 595 x 842 crop box: LEFT_DOWN gives x 50,
                        // y 30, 200 wide and 60 high.
                        case PdfConfig.sigPosition.LEFT_DOWN:
                            upperLeftX = (int)(50f * scw);// upperLeftY default down
                            signaturesW = (int)(200f * scw);
                            break;
                        case PdfConfig.sigPosition.CENTER_DOWN:
                            upperLeftX = (int)(50f * scw);
                            // Centred boxes span the width minus a 50-point margin on each side
                            // (595 - 2 x 50 = 495), and reallycenter puts reason and location on
                            // one line.
                            signaturesW = (int)(cropBox.Width - upperLeftX * 2);
                            reallycenter = true;
                            break;
                        case PdfConfig.sigPosition.RIGHT_DOWN:
                            signaturesW = (int)(200f * scw);
                            // Right-aligned: x = 595 - 50 - 200 = 345, so the box ends 50 points
                            // from the right edge.
                            upperLeftX = (int)(cropBox.Width - 50f * scw - signaturesW);
                            // upperLeftY default down
                            break;
                        case PdfConfig.sigPosition.LEFT_UP:
                            upperLeftX = (int)(50f * scw);
                            signaturesW = (int)(200f * scw);
                            // Top positions mirror the bottom margin: y = 842 - 30 - 60 = 752.
                            upperLeftY = (int)cropBox.Height - upperLeftY - signaturesH;
                            break;
                        case PdfConfig.sigPosition.CENTER_UP:
                            upperLeftY = (int)cropBox.Height - upperLeftY - signaturesH;
                            upperLeftX = (int)(50f * scw);
                            signaturesW = (int)cropBox.Width - upperLeftX * 2;
                            reallycenter = true;
                            break;
                        case PdfConfig.sigPosition.RIGHT_UP:
                            signaturesW = (int)(200f * scw);
                            upperLeftX = (int)(cropBox.Width - 50f * scw - signaturesW);
                            upperLeftY = (int)cropBox.Height - upperLeftY - signaturesH;
                            break;
                        case PdfConfig.sigPosition.ADVANCED:
                            //Calculate using rel_h and rel_w
                            signaturesW = (int)(Math.Round(cropBox.Width * pdfConfig.rel_w / 100));
                            signaturesH = (int)(Math.Round(cropBox.Height * pdfConfig.rel_h / 100));
                            upperLeftX = (int)(Math.Round(cropBox.Width * pdfConfig.rel_x / 100));
                            upperLeftY = (int)(Math.Round(cropBox.Height * pdfConfig.rel_y / 100));
                            break;
                    }

                    // Add image
                    if (pdfConfig.hasImage())
                    {
                        // A missing or unreadable image is ignored, and the stamp is drawn without
                        // it.
                        try
                        {
                            iTextSharp.text.Image img = iTextSharp.text.Image.GetInstance(pdfConfig.imagePath);
                            appearance.ImageScale = -1;
                            appearance.Image = img;
                        }
#pragma warning disable 0168
                        catch (Exception ex)
#pragma warning restore 0168
                        {

                        }
                    }

                    //We need to transform the sizes to the page size.
                    iTextSharp.text.Rectangle currentDim = reader.GetCropBox(page);
                    // displace is the crop box's lower-left corner as seen after rotation. It
                    // moves the box computed above, which is relative to the crop box, onto the
                    // page; for rotation 0 it is simply the crop box's left and bottom.
                    iTextSharp.text.Rectangle currPageSize = reader.GetPageSize(page);
                    iTextSharp.text.Rectangle displace = new iTextSharp.text.Rectangle(0, 0, 0, 0);

                    // Rotations other than 0, 90, 180 and 270 leave displace at the origin.
                    switch (reader.GetPageRotation(page))
                    {
                        case 0:
                            displace.Left = currentDim.Left;
                            displace.Bottom = currentDim.Bottom;

                            break;
                        case 90:
                            displace.Left = currentDim.Bottom;
                            displace.Bottom = currPageSize.Right - currentDim.Right;

                            break;
                        case 180:
                            displace.Left = currPageSize.Right - currentDim.Right;
                            displace.Bottom = currPageSize.Top - currentDim.Top;

                            break;
                        case 270:
                            displace.Left = currPageSize.Top - currentDim.Top;
                            displace.Bottom = currentDim.Left;
                            break;
                    }

                    //Create rect
                    iTextSharp.text.Rectangle rect = new iTextSharp.text.Rectangle(
                        displace.Left + upperLeftX, displace.Bottom + upperLeftY,
                        displace.Left + signaturesW + upperLeftX, displace.Bottom + signaturesH + upperLeftY);

                    // Corners are displace plus the offset, and that point plus width and height.
                    // For example, RIGHT_DOWN on an uncropped 595 x 842 page gives (345, 30)-(545,
                    // 90).
                    appearance.SetVisibleSignature(rect, page, null);

                    // With onlyImage set and an image configured, the text layer is blanked so
                    // only the image shows.
                    Boolean onlyimage = (pdfConfig.hasImage() && pdfConfig.onlyImage == true);
                    if (!onlyimage)
                    {
                        System.Text.StringBuilder txt = new System.Text.StringBuilder();
                        // Non-centred boxes get one line each for signer, reason, location and
                        // date. Centred boxes join reason and location to the line before with
                        // seven spaces instead of a newline.
                        if (!Utils.isEmpty(cn))
                        {
                            txt.Append(Lang.getString("Signed by") + ": ").Append(cn);
                        }
                        if (!Utils.isEmpty(pdfConfig.reason))
                        {
                            if (reallycenter)
                            {
                                txt.Append("       ");
                            }
                            else
                            {
                                txt.Append('\n');
                            }
                            txt.Append(Lang.getString("Reason") + ": ").Append(pdfConfig.reason);
                        }
                        if (!Utils.isEmpty(pdfConfig.location))
                        {
                            if (reallycenter)
                            {
                                txt.Append("       ");
                            }
                            else
                            {
                                txt.Append('\n');
                            }
                            txt.Append(Lang.getString("Location") + ": ").Append(pdfConfig.location);
                        }
                        txt.Append('\n');
                        // Spanish cultures get a day-first date without an offset; all others get
                        // a year-first date with the UTC offset.
                        if (Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName.ToString().Equals("es"))
                        {
                            txt.Append(Lang.getString("Date and Time") + ": ").Append(signDate.ToString("dd.MM.yyyy HH:mm:ss"));
                        }
                        else
                        {
                            txt.Append(Lang.getString("Date and Time") + ": ").Append(signDate.ToString("yyyy.MM.dd HH:mm:ss zzz"));
                        }
                        appearance.Layer2Text = txt.ToString();
                    }
                    else
                    {
                        appearance.Layer2Text = "";
                    }
                }

                // Certificate chain for the appearance
                Org.BouncyCastle.X509.X509Certificate[] chain = null;
                // Timestamps carry no signer chain, so SetCrypto receives null for it.
                if (!doTS)
                {
                    chain = sign.certConfig.mgr.GetSimpleChain();
                }
                appearance.SetCrypto(null, chain, null, null);
                // A null reason or location leaves the appearance field unset, and the copies into
                // the dictionary below skip it too.
                if (pdfConfig.reason != null)
                {
                    appearance.Reason = pdfConfig.reason;
                }
                if (pdfConfig.location != null)
                {
                    appearance.Location = pdfConfig.location;
                }

                appearance.Acro6Layers = true;
                appearance.Render = PdfSignatureAppearance.SignatureRender.Description;

                // Preparing security objects
                PdfName filter = PdfName.AdobePpkms;
                PdfName subfilter = null;

                bool pkcs7SHA1 = false;
                // adbe.pkcs7.sha1 is used only for a non-timestamp NORMAL signature with SHA1
                // selected and the pkcs7sha1 option on.
                if (!doTS && sign.signAlgorithm == "SHA1" && sign.pdfConfig.Type == PdfConfig.PDFType.NORMAL)
                {
                    pkcs7SHA1 = sign.pdfConfig.pkcs7sha1;
                }

                // Subfilter: ETSI.RFC3161 for timestamps, adbe.pkcs7.sha1 or adbe.pkcs7.detached
                // for NORMAL, and ETSI.CAdES.detached for any other type.
                if (doTS)
                {
                    subfilter = new PdfName("ETSI.RFC3161");
                }
                else if (sign.pdfConfig.Type == PdfConfig.PDFType.NORMAL)
                {
                    if (pkcs7SHA1)
                    {
                        subfilter = PdfName.AdbePkcs7Sha1;
                    }
                    else
                    {
                        subfilter = PdfName.AdbePkcs7Detached;
                    }
                }
                else
                {
                    subfilter = new PdfName("ETSI.CAdES.detached");
                }

                PdfSignature dic = new PdfSignature(filter, subfilter);

                if (doTS)
                {
                    // Type DocTimeStamp marks the entry as a document timestamp rather than a
                    // signature.
                    dic.Put(PdfName.TYPE, new PdfName("DocTimeStamp"));
                }

                dic.Date = new PdfDate(appearance.SignDate);
                if (doTS)
                {
                    dic.Name = string.Empty;
                }
                else
                {
                    // The Name entry is the CN field of the signer certificate's subject.
                    dic.Name = PdfPkcs7.GetSubjectFields(sign.certConfig.mgr.GetCertificateBC()).GetField("CN");
                }

                if (appearance.Reason != null)
                {
                    dic.Reason = appearance.Reason;
                }
                if (appearance.Location != null)
                {
                    dic.Location = appearance.Location;
                }

                // Must be assigned before PreClose, which writes this dictionary around the
                // reserved Contents placeholder.
                appearance.CryptoDictionary = dic;

                // Prepare block size
                byte[] outc = null;
                byte[] bout = null;

                //What timestamp should we do if any
                //We must do it in PreClose because in the last signature the hash must be recalculated
                System.util.NullValueDictionary<PdfName, int> exc = new System.util.NullValueDictionary<PdfName, int>();
                // Worked example: base 8000 and chain length 3000 give 8000 + 3000 + 200 = 11200,
                // or 22400 with a timestamp. CAdES_C then adds 2000 for 24400, while CAdES_XL
                // instead adds twice the revocation size plus 600, and the chain length plus 200
                // again.
                if (!doTS)
                {
                    //set csize
                    csize = csize + sign.certConfig.mgr.GetChainLength() + 200;
                    if (sign.timeStampConfig.useTS)
                    {
                        csize = csize * 2;
                    }
                    if (sign.cmstype == CMSType.CAdES_XL)
                    {
                        csize = csize + sign.certConfig.mgr.GetTotalRevocationSize() * 2 + 600;
                        csize = csize + sign.certConfig.mgr.GetChainLength() + 200;
                    }
                    else if (sign.cmstype == CMSType.CAdES_C)
                    {
                        csize = csize + 2000;
                    }

                }
                //We need to save more space for the signature
                exc[PdfName.Contents] = csize * 2 + 2;
                // Contents is reserved as csize * 2 + 2 characters, two hex digits per byte plus
                // the two string delimiters, so 24400 bytes reserve 48802. PreClose fixes the byte
                // range, so the dictionary and appearance cannot change after it.
                appearance.PreClose(exc);

                //Calculate explicit hash if we're in PDF pkcs7 mode with SHA1
                Stream main_data = appearance.RangeStream;

                DataToSign partialData;
                // RangeStream yields the file bytes outside the placeholder. In pkcs7 SHA1 mode
                // the CMS engine receives their SHA1 digest as its data; otherwise it receives the
                // stream itself.
                if (pkcs7SHA1)
                {
                    Digest partialHash = SignatureEngine.GetDigestFromData(sign, main_data, null, DigestAlgorithm.FromName("SHA1"));
                    partialData = new DataToSign(partialHash.getHash());
                }
                else
                {
                    partialData = new DataToSign(main_data);
                }

                // Using standard code
                ResultDetailed myrd = null;

                // pkcs1 is passed to DoSignatureToCms as is, and it is always false when pkcs7SHA1
                // applies.
                bool pkcs1 = !pkcs7SHA1 && sign.pdfConfig.attachDigestOnDetached == true;

                // Do signature operation
                CmsSignedData sd = null;
                if (doTS)
                {
                    TimeStampEngine tse = new TimeStampEngine();
                    // The timestamp token from the response becomes the whole Contents value; a
                    // null response leaves outc null.
                    Org.BouncyCastle.Tsp.TimeStampResponse tsresp = tse.DoSignatureToTSR(sign, partialData, out myrd);
                    if (tsresp != null)
                    {
                        CmsSignedData sdts = tsresp.TimeStampToken.ToCmsSignedData();
                        lastHashCrypted = tse.lastHashCrypted;
                        outc = sdts.GetEncoded();
                    }
                }
                else
                {
                    CMSSignatureEngine cse = new CMSSignatureEngine();
                    // The control from SetPKCS11 travels to the CMS engine that performs the
                    // signing.
                    cse.SetPKCS11(this.pkcs11Control);
                    sd = cse.DoSignatureToCms(sign, partialData, out myrd, pkcs1);

                    if (myrd != ResultDetailed.Result.FAIL)
                    {
                        lastHashCrypted = cse.lastHashCrypted;
                        outc = sd.GetEncoded();
                    }
                }

                //Error and cancelation checking
                if (myrd == ResultDetailed.Result.FAIL)
                {
                    // The engine's own result is returned after its info becomes the status
                    // message and the output is erased.
                    sign.change_status(data.FileName, status.ERROR, myrd.info);

                    data.outStreams.EraseAllOpen();
                    return myrd;
                }

                // Sign the document using an external container

                bout = new byte[csize];

                PdfDictionary dic2 = new PdfDictionary();
                // bout has exactly csize bytes. A signature that does not fit fails here, and a
                // shorter one is followed by the zero bytes the new array already holds.
                if (outc.Length > csize)
                {
                    sign.change_status(data.FileName, status.ERROR, Lang.getString("Signature buffer not big enough."));
                    data.outStreams.EraseAllOpen();
                    return new ResultDetailed(ResultDetailed.Result.FAIL, Lang.getString("Signature buffer not big enough."));
                }

                Array.Copy(outc, 0, bout, 0, outc.Length);
                // Written as a hex string so that it fills the space PreClose reserved.
                dic2.Put(PdfName.Contents, new PdfString(bout).SetHexWriting(true));
                // Close writes the Contents into the placeholder and completes the new revision.
                appearance.Close(dic2);

                // The output is closed and marked FINISHED only after appearance.Close succeeded.
                Utils.tryClose(outfile);
                sign.change_status(data.FileName, status.FINISHED);
                dataStreams.Close("outfile");

                dataStreams.CloseAll();
                return ResultDetailed.Result.OK;
            }
#region Exceptions
            catch (SignException e)
            {
                // Each handler logs the exception, reports the error through change_status, erases
                // the open outputs and returns FAIL, mostly with a localised message.
                sign.LogReg.Log(e);
                sign.change_status(data.FileName, status.ERROR, e.Message);
                data.outStreams.EraseAllOpen();
                return new ResultDetailed(ResultDetailed.Result.FAIL, e.Message);
            }
            catch (PathTooLongException e)
            {
                sign.LogReg.Log(e);
                sign.change_status(data.FileName, status.ERROR, Lang.getString("Output file name is too long. It can't be opened."));

                data.outStreams.EraseAllOpen();
                return new ResultDetailed(ResultDetailed.Result.FAIL, Lang.getString("Output file name is too long. It can't be opened."));
            }
            catch (BadPasswordException e)
            {
                sign.LogReg.Log(e);
                sign.change_status(data.FileName, status.ERROR, Lang.getString("Invalid PDF password."));
                data.outStreams.EraseAllOpen();
                return new ResultDetailed(ResultDetailed.Result.FAIL, Lang.getString("Invalid PDF password."));
            }
            catch (IOException ioe)
            {
                sign.LogReg.Log(ioe);
                sign.change_status(data.FileName, status.ERROR, Lang.getString("Problem on file access"));

                data.outStreams.EraseAllOpen();
                return new ResultDetailed(ResultDetailed.Result.FAIL, Lang.getString("Problem on file access"));
            }
            catch (System.ArgumentException ae)
            {

                sign.LogReg.Log(ae);
                // Matches one exact message text; any other ArgumentException reports its own
                // message.
                if (ae.Message.Equals("PdfReader not opened with owner password"))
                {
                    sign.change_status(data.FileName, status.ERROR, Lang.getString("Protected PDF failure."));
                    data.outStreams.EraseAllOpen();
                    return new ResultDetailed(ResultDetailed.Result.FAIL, Lang.getString("Protected PDF failure."));
                }
                else
                {
                    sign.change_status(data.FileName, status.ERROR, ae.Message);
                    data.outStreams.EraseAllOpen();
                    return new ResultDetailed(ResultDetailed.Result.FAIL, ae.Message);

                }
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                sign.LogReg.Log(ex);
                sign.change_status(data.FileName, status.ERROR, Lang.getString("Failure accessing to digital certificate. If you are using a SmartCard, ensure it's well connected."));
                data.outStreams.EraseAllOpen();
                return new ResultDetailed(ResultDetailed.Result.FAIL, Lang.getString("Failure accessing to digital certificate. If you are using a SmartCard, ensure it's well connected."));
            }
            catch (Exception e)
            {
                sign.LogReg.Log(e);

                // An exact message match maps this case to the password error; any other exception
                // gives FAIL with no message.
                if (e.Message.Equals("Bad user Password"))
                {
                    sign.change_status(data.FileName, status.ERROR, Lang.getString("Invalid PDF password."));
                    data.outStreams.EraseAllOpen();
                    return new ResultDetailed(ResultDetailed.Result.FAIL, Lang.getString("Invalid PDF password."));
                }
                sign.change_status(data.FileName, status.ERROR);
                data.outStreams.EraseAllOpen();
                return new ResultDetailed(ResultDetailed.Result.FAIL);
            }
#endregion
        }
        /// <summary>
        /// Calculate maximum
        /// </summary>
        /// <param name="obj">array</param>
        /// <returns>maximum</returns>
        private int Max(params int[] obj)
        {
            int i;
            // The first value is the starting maximum, so at least one argument is needed. For
            // example, Max(12, 10, 0, 7) returns 12.
            int max = obj[0];

            for (i = 1; i < obj.Length; i++)
            {
                max = Math.Max(obj[i], max);
            }

            return max;
        }

        /// <summary>
        /// Load pkcs11Control to signatureEngine
        /// </summary>
        /// <param name="pkcs11Control">pkcs11Control</param>
        internal void SetPKCS11(PKCS11Control pkcs11Control)
        {
            // Replaces any earlier control; the field is read each time a signature is made.
            this.pkcs11Control = pkcs11Control;
        }

     }
}
