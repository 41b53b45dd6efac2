/*
 * Builds a searchable PDF from page images listed in an XML job file, and reports failures to a
 * separate status file through Program.WriteOutXml. DoGeneratePDFt reads metadata and options from
 * the job and sets up one font family in static fields. For each page it sizes a PDF page to the
 * image's physical size, draws the image and, when an hOCR file is given, hands it to DrawHOCR,
 * whose populate_hocr recurses through the tree drawing each word. It then saves as PDF/A or plain
 * PDF, and re-saves encrypted when a password is given. The shared static font fields must be set,
 * by DoGeneratePDFt or init_unicode_font, before DrawHOCR runs.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Reflection;


using System.Xml;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;


using O2S.Components.PDF4NET;
using O2S.Components.PDF4NET.Graphics;
using O2S.Components.PDF4NET.Graphics.Text;
using O2S.Components.PDF4NET.Core.Security;
using O2S.Components.PDF4NET.Standards;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;

namespace zaldavan
{
    /// <summary>
    /// All state lives in static fields, so every instance shares the same fonts and font mode; the
    /// constructor does nothing and the finalizer only disposes the shared font stream.
    /// </summary>
    class PDFTGenerator
    {
        /// <summary>
        /// Standard Helvetica used for word text in the Latin mode when PDF/A is off; it is created
        /// at size 1 and its Size is changed for every word in populate_hocr.
        /// </summary>
        static PDFStandardFont _font = null;
        /// <summary>
        /// TrueType font read from verdana.ttf in the installation folder, used only in the Latin
        /// mode when PDF/A is on.
        /// </summary>
        static PDFAnsiTrueTypeFont _ttffont = null;
        /// <summary>
        /// Unicode TrueType font used by both the "Unicode" mode (verdana.ttf) and the "Unicode
        /// Arial" mode (system arial.ttf), and the font that init_unicode_font prepares.
        /// </summary>
        static PDFUnicodeTrueTypeFont _ttUffont = null;


        /// <summary>
        /// Stream of the font file opened last; it is kept in a static field so the finalizer can
        /// dispose it.
        /// </summary>
        static FileStream ttfInput = null;

        static PDFStandardFont fontText = new PDFStandardFont(PDFStandardFontFace.Helvetica, 10);
        
        /// <summary>
        /// The brush is transparent, and it is not used: words are drawn with a null brush.
        /// </summary>
        static PDFBrush blackBrush = new PDFBrush(new PDFRgbColor(Color.Transparent));
          

        //chinese font
        static PDFStandardFont[] fontscjk =
            new PDFStandardFont[128];

        /// <summary>
        /// Font mode name: the values "Latin font - WinAnsiEncoding", "Unicode" and "Unicode Arial"
        /// select one resizable font, and any other value is compared against the CJK face names.
        /// Each DoGeneratePDFt call overwrites it, and so does init_unicode_font.
        /// </summary>
        static string PDFFonts = "Latin font - WinAnsiEncoding";  //japanese, chinese, korean, unicode
        /// <summary>
        /// PDF/A switch from the job. Besides choosing the save path, in the Latin mode it decides
        /// whether words use the TrueType font instead of standard Helvetica.
        /// </summary>
        static bool bPDFa = false;

        public PDFTGenerator()
        {

        }
        /// <summary>
        /// Because ttfInput is static, finalizing any instance disposes whatever stream the most
        /// recent font load left in the field.
        /// </summary>
        ~PDFTGenerator()
        {
            if (ttfInput != null) ttfInput.Dispose();
        }
        /// <summary>
        /// Runs one job: infile is the job XML, outxml receives status reports, and a non-empty
        /// password triggers an encrypted re-save. Failures inside the try blocks are reported with
        /// code 1 and end the method; errors outside them, such as an unreadable job file, reach
        /// the caller.
        /// </summary>
        public void DoGeneratePDFt(string infile, string outxml, string password)
        {
            CreateLogFiles.LogFile csLogfile = new CreateLogFiles.LogFile("zaldavan.exe", this.GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            
            string outputfilename = "";
            XmlTextReader reader = null;
            XmlDocument doc = null;

            reader = new XmlTextReader(infile);
            doc = new XmlDocument();
            // Whitespace-only nodes are dropped and a null XmlResolver means no external resources
            // named in the job file are fetched during Load.
            reader.WhitespaceHandling = WhitespaceHandling.None;
            reader.XmlResolver = null;
            doc.Load(reader);

           

            // The output path is required; without it the job stops before any PDF object is
            // created.
            XmlNode baseRoot = doc.SelectSingleNode("//velbenia/document/outputfilename");
            if (baseRoot == null)
            {
                csLogfile.WriteLog("No input docoutputfilename node");
                Program.WriteOutXml(1, outxml, "No input docoutputfilename node", null, null);
                return;
            }
            outputfilename = baseRoot.InnerText;
            csLogfile.WriteLog(string.Format("Generating PDF: {0}", outputfilename));



            // Each page node must carry a srcimage attribute; all other page attributes are
            // optional.
            XmlNodeList pages = doc.SelectNodes("//velbenia/pages/page");
            if (pages == null)
            {
                csLogfile.WriteLog("No input pages");
                Program.WriteOutXml(1, outxml, "No input pages", null, null);
                return;
            }

            string cmdFolder = "";
            // The installation folder holds verdana.ttf and rgb.icc. When the node is absent,
            // cmdFolder stays empty and those paths become "\verdana.ttf" and "\rgb.icc".
            XmlNode cmdBaseRoot = doc.SelectSingleNode("//velbenia/document/installationdir");
            if (cmdBaseRoot != null)
            {
                cmdFolder = cmdBaseRoot.InnerText;
            }

            ////Documento y 1ª página
            PDFFixedDocument pdfDocument = new PDFFixedDocument();
            pdfDocument.DocumentInformation = new PDFDocumentInformation();
            pdfDocument.DocumentInformation.Producer = "IxsaLix Capture (http://www.scancapture.example)";

            // Title, Author, Subject and Keywords each take the job node's text when the node
            // exists, or a fixed default otherwise.
            XmlNode pdfTitle = doc.SelectSingleNode("//velbenia/document/Title");
            if (pdfTitle != null)
            {
                pdfDocument.DocumentInformation.Title = pdfTitle.InnerText;
            }
            else
            {
                pdfDocument.DocumentInformation.Title = "IxsaLix";
            }
            XmlNode pdfAuthor = doc.SelectSingleNode("//velbenia/document/Author");
            if (pdfAuthor != null)
            {
                pdfDocument.DocumentInformation.Author = pdfAuthor.InnerText;
            }
            else
            {
                pdfDocument.DocumentInformation.Author = "IxsaLix Capture, S.L.";
            }
            XmlNode pdfSubject = doc.SelectSingleNode("//velbenia/document/Subject");
            if (pdfSubject != null)
            {
                pdfDocument.DocumentInformation.Subject = pdfSubject.InnerText;
            }
            else
            {
                pdfDocument.DocumentInformation.Subject = "IxsaLixExport";
            }          
            XmlNode pdfKeywords = doc.SelectSingleNode("//velbenia/document/Keywords");
            if (pdfKeywords != null)
            {
                pdfDocument.DocumentInformation.Keywords = pdfKeywords.InnerText;
            }
            else
            {
                pdfDocument.DocumentInformation.Keywords = "IxsaLix";
            }

            pdfDocument.DocumentInformation.Creator = "IxsaLix Capture (http://www.scancapture.example)";


            String bPDFaMandatory = "";

            // Kept as text: only the exact value "2" lets a failed PDF/A save fall back to a plain
            // PDF, and any other value, including an absent node, rethrows the error.
            XmlNode pdfaMandatory = doc.SelectSingleNode("//velbenia/document/PDFaMandatory");
            if (pdfaMandatory != null)
            {
                bPDFaMandatory = pdfaMandatory.InnerText;
            }

            pdfDocument.XmpMetadata = new PDFXmpMetadata();


            // The mode is reset on every call, so a value left by an earlier job or by
            // init_unicode_font does not carry over.
            XmlNode pdfFonts = doc.SelectSingleNode("//velbenia/document/PDFFonts");
            if (pdfFonts != null)
            {
                PDFFonts = pdfFonts.InnerText;
            }
            else
            {
                PDFFonts = "Latin font - WinAnsiEncoding";
            }          


            XmlNode pdfa = doc.SelectSingleNode("//velbenia/document/pdfa");
            if (pdfa != null)
            {
                // Only the exact text "true" turns on PDF/A. If the node is absent, it is off.
                bPDFa = pdfa.InnerText == "true";
            }
            else
                bPDFa = false;
            // PDFA1b is the default, and any PDFaVersion text that matches none of the names below
            // also leaves it unchanged.
            PDFAFormat oPDFAFormat = PDFAFormat.PDFA1b;
            XmlNode pdfaVersion = doc.SelectSingleNode("//velbenia/document/PDFaVersion");
            if (pdfaVersion != null)
            {
                if (pdfaVersion.InnerText == "PDFA1b")
                {
                    oPDFAFormat = PDFAFormat.PDFA1b;
                }
                else if (pdfaVersion.InnerText == "PDFA2a")
                {
                    oPDFAFormat = PDFAFormat.PDFA2a;
                }
                else if (pdfaVersion.InnerText == "PDFA2b")
                {
                    oPDFAFormat = PDFAFormat.PDFA2b;
                }
                else if (pdfaVersion.InnerText == "PDFA2u")
                {
                    oPDFAFormat = PDFAFormat.PDFA2u;
                }
                else if (pdfaVersion.InnerText == "PDFA3a")
                {
                    oPDFAFormat = PDFAFormat.PDFA3a;
                }
                else if (pdfaVersion.InnerText == "PDFA3b")
                {
                    oPDFAFormat = PDFAFormat.PDFA3b;
                }
                else if (pdfaVersion.InnerText == "PDFA3u")
                {
                    oPDFAFormat = PDFAFormat.PDFA3u;
                }
            }

            
            bool bObjectStream = false;
            // The compression flag is passed to every save below, whether plain, fallback or
            // encrypted, and it is on only for the exact text "true".
            XmlNode objectStream = doc.SelectSingleNode("//velbenia/document/EnableObjectCompression");
            if (objectStream != null)
            {
                bObjectStream = objectStream.InnerText == "true";
            }

            

            // Page counter used only in log messages.
            int nPage = 1;


            // The three Latin/Unicode modes use a single font object resized per word; every other
            // mode goes to the CJK branch, which prebuilds one font per size.
            if (PDFFonts.Equals("Latin font - WinAnsiEncoding") ||
                PDFFonts.Equals("Unicode") ||
                PDFFonts.Equals("Unicode Arial"))
            {
                // A TrueType file is needed when PDF/A is on or a Unicode mode is chosen; the
                // Latin mode with PDF/A off uses the standard Helvetica face and opens no file.
                if (bPDFa || PDFFonts.Equals("Unicode") || PDFFonts.Equals("Unicode Arial"))
                {
                    try
                    {
                        // "Unicode Arial" reads arial.ttf from the system fonts folder; "Unicode"
                        // and Latin with PDF/A read verdana.ttf from the installation folder.
                        if(PDFFonts.Equals("Unicode Arial"))
                            ttfInput = new FileStream(Environment.GetFolderPath(Environment.SpecialFolder.Fonts)+"\\arial.ttf", FileMode.Open, FileAccess.Read, FileShare.Read);
                        else
                            ttfInput = new FileStream(cmdFolder + "\\verdana.ttf", FileMode.Open, FileAccess.Read, FileShare.Read);

                        // The font is built at size 24, but that size never reaches a page because
                        // populate_hocr sets Size before each measure and draw.
                        ttfInput.Position = 0;
                        if (PDFFonts.Equals("Unicode")||PDFFonts.Equals("Unicode Arial"))
                            _ttUffont = new PDFUnicodeTrueTypeFont(ttfInput, 24, true);
                        else
                            _ttffont = new PDFAnsiTrueTypeFont(ttfInput, 24, true);
                        ttfInput.Dispose();
                    }
                    catch (Exception ex)
                    {
                        // A missing or unreadable font file ends the job before any page is added.
                        csLogfile.WriteLog("Exception in font " + ex.Message);
                        Program.WriteOutXml(1, outxml, "Exception in font " + ex.Message, null, null);
                        return;
                    }
                }
                else
                {
                    _font = new PDFStandardFont(PDFStandardFontFace.Helvetica, 1);
                }
            }
            else
            {
                // Fills all 128 slots with the chosen face, with slot i at size i + 1 (slot 0 is
                // size 1, slot 126 is size 127), so populate_hocr can choose a size by index. If
                // the mode matches none of the face names, the slots stay null.
                for (int i = 0; i < 128; i++)
                {
                    if (PDFFonts.Equals("Heisei Kaku Gothic W5 japanese font face (UniJIS-UCS2-H encoding)"))
                    {
                        fontscjk[i] = new PDFStandardFont(PDFStandardFontFace.HeiseiKakuGothicW5,1+i); //max 127 
                    }
                    if (PDFFonts.Equals("Heisei Mincho W3 japanese font face (UniJIS-UCS2-H encoding)"))
                    {
                        fontscjk[i] = new PDFStandardFont(PDFStandardFontFace.HeiseiMinchoW3, 1 + i);
                    }
                    if (PDFFonts.Equals("Hanyang Systems Gothic Medium korean font face (UniKS-UCS2-H encoding)"))
                    {
                        fontscjk[i] = new PDFStandardFont(PDFStandardFontFace.HYGoThicMedium, 1 + i);
                    }
                    if (PDFFonts.Equals("Hanyang Systems Shin MyeongJo Medium korean font face (UniKS-UCS2-H encoding)"))
                    {
                        fontscjk[i] = new PDFStandardFont(PDFStandardFontFace.HYSMyeongJoMedium, 1 + i);
                    }
                    if (PDFFonts.Equals("Monotype Hei Medium chinese traditional font face (UniCNS-UCS2-H encoding)"))
                    {
                        fontscjk[i] = new PDFStandardFont(PDFStandardFontFace.MonotypeHeiMedium, 1 + i);
                    }
                    if (PDFFonts.Equals("Monotype Sung Light chinese traditional font face (UniCNS-UCS2-H encoding)"))
                    {
                        fontscjk[i] = new PDFStandardFont(PDFStandardFontFace.MonotypeSungLight, 1 + i);
                    }
                    if (PDFFonts.Equals("SinoType Song Light chinese simplified font face (UniGB-UCS2-H encoding)"))
                    {
                        fontscjk[i] = new PDFStandardFont(PDFStandardFontFace.SinoTypeSongLight, 1 + i);
                    }
                }
            }

            nPage = 1;
            foreach (XmlNode pag in pages)
            {
                // A page node without srcimage throws here, outside any try block.
                string sInputFile = pag.Attributes["srcimage"].Value; 
               
                string hOCRfile = null;
                try
                {
                    // srchocr is optional; when it is missing, hOCRfile stays null and the page
                    // gets only the image.
                    if (pag.Attributes["srchocr"] != null) 
                        hOCRfile = pag.Attributes["srchocr"].Value;
                }
                catch (Exception ex)
                {
                    csLogfile.WriteLog("Exception setting srchocr attribute " + ex.Message);
                }
                
                try
                {
                    //config parameters
                    string attr = pag.Attributes["JPEGCompression"].Value;
                }
                catch (Exception ex)
                {
                    csLogfile.WriteLog("Exception setting jpg compression" + ex.Message);
                }

                // The page is added before the image is read. Any failure below returns without
                // saving, so no output file is written.
                PDFPage pagePDF = pdfDocument.Pages.Add();

                // A missing attribute reads as "0". The resolution values use invariant culture,
                // so "300.5" parses the same on every locale. All six values are only forwarded to
                // DrawHOCR.
                int OriginalImageHeight = Convert.ToInt32(pag.Attributes["OriginalImageHeight"]?.Value ?? "0");
                int OriginalImageWidth = Convert.ToInt32(pag.Attributes["OriginalImageWidth"]?.Value ?? "0");
                double OriginalImageXRes = double.Parse(pag.Attributes["OriginalImageXRes"]?.Value ?? "0", System.Globalization.CultureInfo.InvariantCulture);
                double OriginalImageYRes = double.Parse(pag.Attributes["OriginalImageYRes"]?.Value ?? "0", System.Globalization.CultureInfo.InvariantCulture);
                int rescaleH = Convert.ToInt32(pag.Attributes["RescaleH"]?.Value ?? "0");
                int rescaleW = Convert.ToInt32(pag.Attributes["RescaleW"]?.Value ?? "0");

 

                float pw_res = 0, ph_res = 0;  //PointOut file. Pixels must be provided based on the original image resolution and dimensions  
                Image srcImage = null;  //image
                System.Drawing.Imaging.ImageFormat originalFormat = null;

                try
                {
                    // The image is opened through System.Drawing to read its resolution and format
                    // and to keep a Bitmap copy; the using block closes the original Image.
                    using (Image img = Image.FromFile(sInputFile))
                    {
                        pw_res = img.HorizontalResolution; // PointOut file. Pixels must be provided based on the original image resolution and dimensions  
                        ph_res = img.VerticalResolution;   // PointOut file. Pixels must be provided based on the original image resolution and dimensions  
                        srcImage = new Bitmap(img);
                        originalFormat = img.RawFormat;

                    }
                }
                catch (Exception ex)
                {
                    // One unreadable image ends the whole job, and pages already added are never
                    // saved.
                    csLogfile.WriteLog("Exception reading image " + sInputFile + "  -  " + ex.Message);
                    Program.WriteOutXml(1, outxml, "Exception reading image " + sInputFile + "  -  " + ex.Message, null, null);
                    return;
                }


                try
                {
                    // Picks the PDF image class from the format that System.Drawing reported. A
                    // load failure is only written to the console and leaves img null.
                    PDFImage img = null;
                    // See that image is properly loaded to log results
                    try
                    {
                        if (originalFormat.Equals(ImageFormat.Jpeg))
                        {
                            img = new PDFJpegImage(sInputFile);
                        }
                        else if (originalFormat.Equals(ImageFormat.Tiff))
                        {
                            img = new PDFTiffImage(sInputFile);
                        }
                        else if (originalFormat.Equals(ImageFormat.Png))
                        {
                            img = new PDFPngImage(sInputFile);
                        }
                        else
                        {
                            img = PDFImage.Load(sInputFile);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error loading image file for logging: {0} {1}", sInputFile,ex.Message);
                    }

                    // When the format-specific load failed, the Bitmap copy is used instead;
                    // srcImage is disposed afterwards in either case.
                    if(img == null)
                        img = new PDFImage((Bitmap)srcImage);//load from bitmap into PDF image

                    srcImage.Dispose();



                    if (img == null)
                    {
                        csLogfile.WriteLog(string.Format("Error loading image {0} ",sInputFile ));
                        Program.WriteOutXml(1, outxml, string.Format("error loading image {0}", sInputFile), null, null);
                        return;
                    }

                    csLogfile.WriteLog(string.Format("Source image {0}", sInputFile));
                    csLogfile.WriteLog(string.Format("Image dimensions bitmap.Width: {0:N0}, bitmap.Height: {1:N0} , hres: {2:N0}, vres: {3:N0}", img.Width, img.Height, pw_res, ph_res));
                    csLogfile.WriteLog(string.Format("Image dimensions LogicalWidth: {0:N0}, LogicalHeight: {1:N0} ", img.LogicalWidth, img.LogicalHeight));

                    // Physical size in millimetres, used for the log only: 2480 px at 300 dpi
                    // gives 2480 / 300 * 25.4 ≈ 209.97 mm.
                    double pw = img.Width / pw_res * 25.4;
                    double ph = img.Height / ph_res * 25.4;
  
                    csLogfile.WriteLog(string.Format("Processing page {0} (w:{1:N2} mm x h:{2:N2} mm): ", nPage, pw, ph));

                    // Page size in points is pixels / dpi * 72, so a 2480 x 3508 px image at 300
                    // dpi gives a 595.2 x 841.92 pt page.
                    pagePDF.Width = (float)(img.Width * 1f / pw_res * 72);
                    pagePDF.Height = (float)(img.Height * 1f / ph_res * 72);

                    csLogfile.WriteLog(string.Format("Drawing image (0),(0),({0:N2}),({1:N2})", pagePDF.Width, pagePDF.Height));

                    // The image fills the whole page from its origin, so the image pixels and the
                    // page map one to one at the image's own resolution.
                    pagePDF.Canvas.DrawImage(img, 0, 0, pagePDF.Width, pagePDF.Height);

                    // With logging active, the source image is copied into the log folder as
                    // lastImageToPdf plus its extension, replacing the previous copy; copy errors
                    // go only to the console.
                    if (csLogfile.IsLogActive())
                    {
                        try
                        {
                            string extension = Path.GetExtension(sInputFile);
                            File.Copy(sInputFile, csLogfile.GetDir() + "\\" + "lastImageToPdf"+extension, true);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Error opening copying image file for logging: {0} {1}", sInputFile, ex.Message);
                        }
                        
                    }

                    // Words are drawn after the image, so they lie above it. They use the same
                    // resolutions that sized the page, so word boxes line up with the image
                    // pixels.
                    if (hOCRfile != null)
                    {
                        csLogfile.WriteLog("Drawing background text");
                        DrawHOCR(pagePDF, hOCRfile, pw_res, ph_res, img.Height, img.Width, OriginalImageHeight, OriginalImageWidth, rescaleH, rescaleW);
                    }

                }
                catch (Exception ex)
                {
                    // Any error while drawing the page or its words ends the job with a status
                    // report, and nothing is saved.
                    Program.WriteOutXml(1, outxml, string.Format("Exception Drawing image {0} {1}",sInputFile,ex.Message), null, null);
                    return;
                }

                nPage++;

            }//for each page
            try
            {

                // The ICC profile is only read when PDF/A is on.
                string iccProfilePath = cmdFolder + "\\rgb.icc"; //should be local to the program

                if (bPDFa)
                {
                    // The profile is opened before the output file is created, so a missing
                    // profile throws before any output file exists.
                    FileStream finput = new FileStream(iccProfilePath, FileMode.Open,
            FileAccess.Read, FileShare.Read);

                    // File.Create truncates an existing file, so no old bytes stay at the end.
                    FileStream foutput = File.Create(outputfilename);

                    try
                    {
                        // The whole profile is read into memory and becomes the destination
                        // profile of the document's single output intent.
                        finput.Position = 0;
                        PDFIccColorSpace cs = new PDFIccColorSpace();
                        byte[] iccProfile = new byte[finput.Length];
                        finput.Read(iccProfile, 0, iccProfile.Length);
                        cs.IccProfile = iccProfile;

                        PDFOutputIntent outputIntent = new PDFOutputIntent();
                        // The intent type and sRGB description are the same for every PDF/A
                        // version chosen above.
                        outputIntent.Type = PDFOutputIntentType.GTS_PDFA1;
                        outputIntent.Info = "sRGB IEC61966-2.1";
                        outputIntent.OutputConditionIdentifier = "Custom";
                        outputIntent.DestinationOutputProfile = cs;
                        pdfDocument.OutputIntents = new PDFOutputIntentCollection();
                        pdfDocument.OutputIntents.Add(outputIntent);
                        csLogfile.WriteLog("Saving pdfa");
                        // The formatter writes the chosen PDF/A version to foutput.
                        PDFAFormatter.Save(pdfDocument, foutput,
                            oPDFAFormat);
                        foutput.Flush();
                        foutput.Dispose();
                        finput.Dispose();
                    }
                    catch (PDFAAggregateException exc)
                    {
                        // Both streams are closed before any fallback save, so the plain save
                        // below can overwrite the same path.
                        foutput.Dispose();
                        finput.Dispose();

                        csLogfile.WriteLog("error saving pdfA ");
                        // With PDFaMandatory "2" a plain PDF replaces the failed PDF/A output;
                        // otherwise the error is rethrown to the outer handler.
                        if (bPDFaMandatory == "2")
                        { //"2" component should generate pdft
                            pdfDocument.Save(outputfilename, bObjectStream);
                        }
                        else
                        {
                            throw exc;
                        }
                    }catch (Exception exc)
                    {
                        // Other exceptions get the same handling as the aggregate case: close both
                        // streams, then fall back or rethrow depending on PDFaMandatory.
                        finput.Dispose();
                        foutput.Dispose();
 
                        csLogfile.WriteLog("error saving pdfA ");
                        if (bPDFaMandatory == "2")
                        { //"2" component should generate pdft
                            pdfDocument.Save(outputfilename, bObjectStream);
                        }
                        else
                        {
                            throw exc;
                        }
                    }

                }
                else
                {
                    // With zero pages, no plain PDF is written.
                    if (pdfDocument.Pages.Count > 0) { 
                        csLogfile.WriteLog("Saving pdf");
                        pdfDocument.Save(outputfilename, bObjectStream); 
                        if (csLogfile.IsLogActive())
                        {
                            try
                            {
                                // With logging active, the saved PDF is also copied into the log
                                // folder as lastImageToPdf.pdf.
                                File.Copy(outputfilename, csLogfile.GetDir() + "\\" + "lastImageToPdf.pdf", true);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Error opening copying result pdf file for logging: {0} {1}", outputfilename, ex.Message);
                            }
                        }
                    }
                }

                // An empty password skips encryption. Otherwise the file just saved by either path
                // above is loaded back from disk and saved over itself with 256-bit AES and the
                // given user password.
                if (password != "")
                {
                    PDFAesSecurityHandler sh = new PDFAesSecurityHandler();
                    sh.KeySize = 256;
                    sh.UseEnhancedPasswordValidation = true;
                    sh.UserPassword = password;
                    sh.OwnerPassword = "OWNER_PASSWORD_PLACEHOLDER";
                    // The in-memory document is replaced by the one read from disk, so encryption
                    // applies to what was actually saved, including a PDF/A or fallback save.
                    pdfDocument = new PDFFixedDocument(outputfilename);
                    csLogfile.WriteLog("Saving pdf with password");
                    pdfDocument.Save(outputfilename, sh, bObjectStream);
                }
            }
            catch (Exception ex)
            {
                csLogfile.WriteLog("Exception saving" + ex.Message);
                // Any failure while saving or encrypting removes the partial output and is
                // reported to outxml.
                if (File.Exists(outputfilename))
                    File.Delete(outputfilename);
                Program.WriteOutXml(1, outxml, "Exception saving " + ex.Message, null, null);
            }

            // Written after the save phase whether or not it succeeded.
            csLogfile.WriteLog("*** End generating "+ outputfilename); 
        }

        static float px_tomm(int px, float resinch)
        {
            return (float)(px / resinch * 25.4);
        }

        /// <summary>
        /// Converts pixels to PDF points (1/72 inch) at resinch dots per inch: 236 px at 300 dpi
        /// gives 236 * 72 / 300 = 56.64 pt.
        /// </summary>
        static float px_toPfPoint(int px, float resinch)
        {
            return ((float)px) * 72 / resinch; // px/72=inch
        }


        /// <summary>
        /// Walks an hOCR tree and draws each ocrx_word as text at its box position, scaled by the
        /// image resolution. The text is drawn with a null brush. It returns false only when it is
        /// given a null node. The height, width, original-size and rescale arguments are passed
        /// down but never used.
        /// </summary>
        static bool populate_hocr(XmlNode item, PDFPage pagePDF, double pw_res, double ph_res, int ImageHeight, int ImageWidth, int OriginalImageHeight, int OriginalImageWidth, int rescaleHTo, int rescaleWTo)
        {
            // DrawHOCR passes a null document when the hOCR reader could not be created.
            if (item == null) return false;

            // Visits the direct children and recurses into any that have children, so the whole
            // tree is walked depth-first; every element is checked, not only spans.
            foreach (XmlNode node in item)
            {
                // Nodes without attributes, such as text nodes, are only descended into.
                if (node.Attributes != null)
                {



                    // A failure in one word, such as a missing id or title attribute or a
                    // non-numeric box value, is written to the console, and the walk goes on to
                    // the next node.
                    try
                    {
                        XmlAttribute classAtt = node.Attributes["class"];
                        if ((classAtt != null) &&
                           (classAtt.Value == "ocrx_word"))
                        {

                            Rectangle rectWord = new Rectangle();
                            String Idn = node.Attributes["id"].Value;
                            // The title holds semicolon-separated properties. Only the one
                            // starting with "bbox " is used; others, such as x_wconf, are ignored.
                            foreach (string atrPar in node.Attributes["title"].Value.Split(';'))
                            {
                                string sAtrPar = atrPar.Trim();
                                // The length check comes first so that Substring(0, 5) never runs
                                // past a shorter property.
                                if (sAtrPar.Length > "bbox ".Length)
                                {
                                    if (sAtrPar.Substring(0, 5) == "bbox ")
                                    {
                                        //bbox 236 96 252 122; x_wconf 86
                                        string[] boxstr = sAtrPar.Split(' ');
                                        // hOCR bbox values are left, top, right and bottom, so
                                        // Width and Height receive the right and bottom edges, not
                                        // sizes. With fewer than five parts, the rectangle stays
                                        // all zero.
                                        if (boxstr.Length >= 5)
                                        {
                                            rectWord.X = Convert.ToInt32(boxstr[1]);
                                            rectWord.Y = Convert.ToInt32(boxstr[2]);
                                            rectWord.Width = Convert.ToInt32(boxstr[3]);
                                            rectWord.Height = Convert.ToInt32(boxstr[4]);
                                        }
                                        // The box width in points is (right − left) * 72 / dpi:
                                        // "bbox 236 96 252 122" at 300 dpi gives (252 − 236) * 72
                                        // / 300 = 3.84 pt.
                                        float FixWidth = px_toPfPoint(rectWord.Width - rectWord.X, (float)pw_res);
                                        string sofwareValWord = node.InnerText;

                                        //try drawing a different font size matching the width
                                        for (int y = 1; y < 128; y++)
                                        {
                                            // Tries sizes 1 to 127 in steps of 1, stopping at the
                                            // first size whose measured width is greater than the
                                            // box width, or at 127.
                                            if (PDFFonts.Equals("Latin font - WinAnsiEncoding")||
                                                PDFFonts.Equals("Unicode") ||
                                              PDFFonts.Equals("Unicode Arial"))
                                            {
                                                float textWidth;
                                                // These conditions match the setup in
                                                // DoGeneratePDFt, so the font measured here is the
                                                // one created there for the same mode.
                                                if (bPDFa || PDFFonts.Equals("Unicode") || PDFFonts.Equals("Unicode Arial"))
                                                {
                                                    if (PDFFonts.Equals("Unicode")||PDFFonts.Equals("Unicode Arial"))
                                                    {
                                                        _ttUffont.Size = y;
                                                        textWidth = (float)PDFTextEngine.MeasureString(sofwareValWord, _ttUffont).Width;
                                                    }
                                                    else
                                                    {
                                                        _ttffont.Size = y;
                                                        textWidth = (float)PDFTextEngine.MeasureString(sofwareValWord, _ttffont).Width;
                                                    }
                                                }
                                                else
                                                {
                                                    _font.Size = y;
                                                    textWidth = (float)PDFTextEngine.MeasureString(sofwareValWord, _font).Width;
                                                }
                                                // The word is drawn half a point below the first
                                                // size that overflows. For a 96 pt box where size 13
                                                // measures 101.8 pt and size 12 measures 94 pt, the
                                                // loop stops at 13 and draws at 12.5.
                                                if (textWidth > FixWidth || y == 127)
                                                {
                                                    if (bPDFa || PDFFonts.Equals("Unicode") || PDFFonts.Equals("Unicode Arial"))
                                                    {
                                                        if (PDFFonts.Equals("Unicode") || PDFFonts.Equals("Unicode Arial"))
                                                        {
                                                            _ttUffont.Size = (y - 0.5);
                                                            // The text is placed at the box's left and top edges
                                                            // converted to points, with x scaled by pw_res and y
                                                            // by ph_res.
                                                            pagePDF.Canvas.DrawString(sofwareValWord, _ttUffont, null, px_toPfPoint(rectWord.X, (float)pw_res),
                                                            px_toPfPoint(rectWord.Y, (float)ph_res));
                                                        }
                                                        else
                                                        {
                                                            _ttffont.Size = (y - 0.5);
                                                            pagePDF.Canvas.DrawString(sofwareValWord, _ttffont, null, px_toPfPoint(rectWord.X, (float)pw_res),
                                                            px_toPfPoint(rectWord.Y, (float)ph_res));
                                                        }
                                                    }
                                                    else
                                                    {
                                                        _font.Size = (y - 0.5);
                                                        pagePDF.Canvas.DrawString(sofwareValWord, _font, null, px_toPfPoint(rectWord.X, (float)pw_res),
                                                            px_toPfPoint(rectWord.Y, (float)ph_res));
                                                    }
                                                    break; //exit loop

                                                }
                                            }
                                            else
                                            { //chinese or japanese
                                                // Slot y − 1 holds size y, so CJK words are drawn at
                                                // the first overflowing size, or at 127, without the
                                                // half-point reduction used for the other modes.
                                                if ((float)PDFTextEngine.MeasureString(sofwareValWord, fontscjk[y - 1]).Width > FixWidth
                                                || y == 127)
                                                {
                                                    pagePDF.Canvas.DrawString(sofwareValWord, fontscjk[y - 1], null, px_toPfPoint(rectWord.X, (float)pw_res),
                                                        px_toPfPoint(rectWord.Y, (float)ph_res));
                                                    break; //exit loop
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Exception populating hocr " + ex.Message);
                    }
                }
                if (node.HasChildNodes)
                {
                    // The result of the recursive call is not checked; it can only be false for a
                    // null node, which never happens for a child.
                    populate_hocr(node, pagePDF, pw_res, ph_res, ImageHeight, ImageWidth, OriginalImageHeight, OriginalImageWidth, rescaleHTo, rescaleWTo);
                }
            }
            // True means the tree was walked, even if no word was drawn.
            return true;
        }
        /// <summary>
        /// Prepares the Unicode Arial mode without a job file: it sets the shared mode and loads
        /// arial.ttf from the system fonts folder into _ttUffont. It returns false if opening or
        /// loading fails, leaves bPDFa unchanged, and keeps the stream in ttfInput.
        /// </summary>
        public static bool init_unicode_font()
        {
            try
            {
                PDFFonts = "Unicode Arial";
                if (PDFFonts.Equals("Unicode Arial"))
                    ttfInput = new FileStream(Environment.GetFolderPath(Environment.SpecialFolder.Fonts) + "\\arial.ttf", FileMode.Open,  FileAccess.Read, FileShare.Read);


                ttfInput.Position = 0;
                if (PDFFonts.Equals("Unicode") || PDFFonts.Equals("Unicode Arial"))
                    _ttUffont = new PDFUnicodeTrueTypeFont(ttfInput, 24, true);
                else
                    ttfInput.Dispose();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Parses one hOCR file and draws its words on pagePDF through populate_hocr. If the reader
        /// cannot be created, doc stays null and the result is false. If parsing fails after that,
        /// doc is an empty document, so the result is true and nothing is drawn.
        /// </summary>
        public static bool DrawHOCR(PDFPage pagePDF, string srchocr, double pw_res, double ph_res, int ImageHeight, int ImageWidth, int OriginalImageHeight, int OriginalImageWidth, int rescaleHTo, int rescaleWTo)
        {
            XmlReader reader = null;
            XmlDocument doc = null;


            XmlReaderSettings settings = new XmlReaderSettings();
            settings.ValidationType = ValidationType.None;
            // DtdProcessing.Parse accepts a DOCTYPE that the default Prohibit setting would
            // reject; the null resolver keeps external DTD and entity files from being loaded.
            settings.DtdProcessing = DtdProcessing.Parse;
            settings.XmlResolver = null;

            try
            {
                reader = XmlReader.Create(srchocr, settings);//resource is not accessible
                doc = new XmlDocument();
                doc.Load(reader);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception in DrawHOCR" + ex.Message);
            }
            // The reader is closed whether or not Load succeeded.
            if (reader != null)
                reader.Close();

            if (populate_hocr(doc, pagePDF, pw_res, ph_res, ImageHeight, ImageWidth, OriginalImageHeight, OriginalImageWidth, rescaleHTo, rescaleWTo))
                return true;
            else
                return false;
        }
    }

}
