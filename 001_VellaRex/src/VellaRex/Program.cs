/*
 * Command-line tool that renders selected pages of a PDF to image files and reports the outcome in
 * XML. Main reads eleven positional arguments and two optional resize limits, decodes an optional
 * password file and checks a hash over the input path. For RENDER it opens the document with
 * PDFOpenXF, writes an info XML with PdfInfoXF, expands the page selection with
 * PagesToExtractAnalizer and saves each page through SaveRasterPage. The result XML at outxml
 * carries outcode 0 when any page was saved, 1 on errors and -2 for a rejected password.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;
using Xfinium.Pdf;
using Xfinium.Pdf.Rendering;
using System.Xml;
using Xfinium.Pdf.Core;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace VellaRex
{
    /// <summary>
    /// Flags for the Windows SetErrorMode call, mostly ones that suppress system error dialog
    /// boxes.
    /// </summary>
    [Flags]
    enum ErrorModes : uint
    {
        SYSTEM_DEFAULT = 0x0,
        SEM_FAILCRITICALERRORS = 0x0001,
        SEM_NOALIGNMENTFAULTEXCEPT = 0x0004,
        SEM_NOGPFAULTERRORBOX = 0x0002,
        SEM_NOOPENFILEERRORBOX = 0x8000
    }

    internal static class NativeMethods
    {
        [DllImport("kernel32.dll")]
        internal static extern ErrorModes SetErrorMode(ErrorModes mode);
    }


    class Program
    {
        [STAThread]
      
        static void WriteHelp()
        {
            Assembly thisExe = System.Reflection.Assembly.Load(System.Reflection.Assembly.GetExecutingAssembly().FullName);
            System.Attribute[] attributes = System.Attribute.GetCustomAttributes(thisExe, true);
            
            foreach (System.Attribute ats in attributes)
            {
                if (ats is AssemblyTitleAttribute)
                {
                    Console.WriteLine("Assembly Title: \t" + (ats as AssemblyTitleAttribute).Title);
                }
                if (ats is AssemblyDescriptionAttribute)
                {
                    Console.WriteLine("Assembly Description: \t" + (ats as AssemblyDescriptionAttribute).Description);
                }
                if (ats is AssemblyCopyrightAttribute)
                {
                    Console.WriteLine("Assembly Copyright: \t" + (ats as AssemblyCopyrightAttribute).Copyright);
                }
                
            }
            Console.WriteLine("Assembly Version: \t" + Assembly.GetExecutingAssembly().GetName().Version);
            Console.WriteLine("");
            Console.WriteLine("usage:");
            Console.WriteLine("VellaRex.exe [oper] [format] [res] [color] [input pdf] [output path] [securitycheck]");

        }

        /// <summary>
        /// Hashes the ASCII bytes of input, so characters outside ASCII are encoded as '?', and
        /// returns 32 uppercase hex digits.
        /// </summary>
        public static string CalculateMD5Hash(string input)
        {
            // step 1, calculate MD5 hash from input
            MD5 md5 = MD5.Create();
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            // step 2, convert byte array to hex string
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the same uppercase hex form as CalculateMD5Hash but hashes the UTF-8 bytes, so
        /// the two agree only for ASCII input.
        /// </summary>
        public static string CalculateMD5Hash2(string input)
        {
            // step 1, calculate MD5 hash from input
            MD5 md5 = new MD5CryptoServiceProvider();
            byte[] textoBytes = Encoding.UTF8.GetBytes(input);
            return BitConverter.ToString(md5.ComputeHash(textoBytes)).Replace("-", "");
        }


        /// <summary>
        /// Replaces outxml with a chronopdftor_info element that carries nCode as its outcode
        /// attribute and an errortext element. When additionalNodes is given, each row adds one
        /// element, with column 0 as the name and column 1 as the text. Nothing is written if the
        /// old file cannot be deleted or the new one created.
        /// </summary>
        public static void WriteOutXml(int nCode, string outxml, string errorText, string[,] additionalNodes = null)
        {
            XmlTextWriter writer = null;
            try
            {
                File.Delete(outxml);
            }
            catch (System.Exception excep)
            {
                Console.WriteLine();
                Console.WriteLine("File delete error: {0}", excep.ToString());

                return;
            }

            writer = null;

            try
            {
                writer = new XmlTextWriter(outxml, null);
            }
            catch (System.Exception excep)
            {
                Console.WriteLine();
                Console.WriteLine("Cannot create outxml " + outxml, excep.ToString());

                return;
            }

            writer.WriteStartElement("chronopdftor_info");
            writer.WriteAttributeString("outcode", nCode.ToString());
            writer.WriteElementString("errortext", errorText);
            if (additionalNodes != null)
            {
                for (int i = 0; i < additionalNodes.GetLength(0); i++)
                {
                   writer.WriteElementString(additionalNodes[i,0], additionalNodes[i,1]);
                }
            }

            writer.WriteEndElement();

            writer.Flush();
            writer.Close();
        }


        static void Main(string[] args)
        {

   


            // Set before any file work, so a failure is not held up by a system error dialog.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                NativeMethods.SetErrorMode(ErrorModes.SEM_FAILCRITICALERRORS | ErrorModes.SEM_NOALIGNMENTFAULTEXCEPT | ErrorModes.SEM_NOGPFAULTERRORBOX | ErrorModes.SEM_NOOPENFILEERRORBOX);
            // With fewer than eleven arguments the program only prints help and writes no result
            // XML.
            if ((args == null) || (args.GetLength(0) < 11))
            {
                WriteHelp();
                return;
            }

            string oper, outformat, outresolution, outcolor, infile, outfile, pagesindex, outxml, securitycheck, pwdfile, bookmarks;
            

            oper = args[0];
            outformat = args[1];
            outresolution = args[2];
            outcolor = args[3];
            infile = args[4];
            outfile = args[5];
            pagesindex = args[6];
            outxml = args[7];
            securitycheck = args[8];
            pwdfile = args[9];
            bookmarks = args[10];
            

            string pwdDecrypted = "";

            int resizeimagesbiggerthan_width = 0;
            int resizeimagesbiggerthan_newwidth = 0;
            // Arguments 11 and 12 are read as a pair: the width limit and the new width, both in
            // millimetres as SaveRasterPage uses them.
            if (args.GetLength(0) > 11)
            {
                resizeimagesbiggerthan_width = Convert.ToInt32(args[11]);
                resizeimagesbiggerthan_newwidth = Convert.ToInt32(args[12]);
            }
            Console.WriteLine("OPER: \t" + oper);
            Console.WriteLine("input file: \t" + infile );
            Console.WriteLine("out file: \t" + outfile );
            Console.WriteLine("pag: \t" + pagesindex);
            Console.WriteLine("out format: \t" + outformat);
            Console.WriteLine("out res: \t" + outresolution);
            Console.WriteLine("out color: \t" + outcolor);
            Console.WriteLine("out xml: \t" + outxml);
            
            if (pwdfile != "")
            {
                string encodedcontent;
                using (StreamReader sr = new StreamReader(pwdfile, System.Text.Encoding.UTF8))
                {
                    encodedcontent = sr.ReadToEnd();
                }
                // The file is deleted as soon as it is read, before decoding, so it is gone even
                // if the Base64 decode then throws.
                File.Delete(pwdfile);
                byte[] bytes = Convert.FromBase64String(encodedcontent);
                pwdDecrypted = System.Text.Encoding.UTF8.GetString(bytes);
                // The decoded text is wrapped in a fixed-length prefix and suffix, and only the
                // lengths of the two literals are used to cut them off. The remaining text may
                // hold several candidates joined by "**SPLIT**".
                int lenInit = "k348gfnS487t23p3FR8$98&jjkF22k89498(=?$$%6j95349kgfi3450954i4".Length;
                int lenClosing = "23R28R932kRH324908G&53098E4%$345HT8923HJ7812H9dfds9zcxkJTj12987R34-TRT213rq97r1237r".Length;
                pwdDecrypted = pwdDecrypted.Substring(lenInit, pwdDecrypted.Length - lenInit - lenClosing);
            }

            if (securitycheck != "DEBUG_BYPASS_PLACEHOLDER")
            {
                // The expected value is the uppercase MD5 hex of a fixed prefix joined to the
                // input path. The caller's value is upper-cased first, so it may be given in
                // either case.
                string md = CalculateMD5Hash2("SECURITY_SALT_PLACEHOLDER" + infile);

                securitycheck = securitycheck.ToUpper();
                if (md != securitycheck)
                {
                    Console.WriteLine();
                    Console.WriteLine("Security error");
                    WriteOutXml(1, outxml, "Security error");
                    return;
                }
            }

    
            if (oper == "RENDER")
            {

                PDFOpenXF pdfOpenXF = new PDFOpenXF();
                string result = "";

                // Error code 3 from PDFOpenXF, meaning every password was rejected, becomes
                // outcode -2; any other open failure becomes outcode 1.
                if (!pdfOpenXF.LoadPDFFixedDocument(infile, pwdDecrypted, ref result))
                {
                    if (pdfOpenXF.lastErrorCode == 3)
                    {
                        WriteOutXml(-2, outxml, "Invalid password");      
                    }
                    else
                    {
                        WriteOutXml(1, outxml, "Error rendering pages");
                    }
                    return;
                }

                PdfInfoXF pdfInfoXF = new PdfInfoXF();
                // The info file is written beside the result file as outxml plus ".info.xml". Its
                // return value is ignored, so rendering goes on even if it fails.
                pdfInfoXF.FillPdfInfo(pdfOpenXF.m_PdfFixedDoc, outxml + ".info.xml");

                // Any format other than TIF or PNG, an empty value included, gives JPEG.
                string strExt = "jpg";
                ImageFormat imgFormat = System.Drawing.Imaging.ImageFormat.Jpeg;
                if (outformat == "TIF")
                {
                    imgFormat = System.Drawing.Imaging.ImageFormat.Tiff;
                    strExt = "tif";
                }
                else if (outformat == "PNG")
                {
                    imgFormat = System.Drawing.Imaging.ImageFormat.Png;
                    strExt = "png";
                }

                string strpdfXml = "";
                System.Collections.Specialized.StringCollection ps = PagesToExtractAnalizer.GetPages(pagesindex, pdfOpenXF.m_PdfFixedDoc.Pages.Count);
                // The total placed in every file name is the number of entries in the selection,
                // or the page count when no valid page was selected.
                int nTotalToRender = ps.Count;
                if (nTotalToRender == 0)
                {
                    nTotalToRender = pdfOpenXF.m_PdfFixedDoc.Pages.Count;
                }
                
                int originalPageNumber = 0;
                int nRendered = 0;
                int npag = 0;
                while (true)
                {

                    int nPageToRender;
                    // With a selection, pages are taken from the front of the list and turned from
                    // 1-based into 0-based indexes. Without one, pages run from index 0 upward.
                    if (pagesindex != "")
                    {
                        if (ps.Count <= 0)
                        {
                            break;
                        }
                        nPageToRender = int.Parse(ps[0]) - 1;
                        ps.RemoveAt(0);
                    }
                    else
                    {
                        nPageToRender = originalPageNumber;
                    }
                 
                    
                    // For example, with outfile "out", the first pass, page index 4, a total of 3
                    // and JPEG, the name is "out_00000_00004_00003.jpg". npag counts loop passes,
                    // not saved pages.
                    string sFileout = string.Format("{0}_{1:00000}_{2:00000}_{3:00000}.{4}", outfile, npag, nPageToRender, nTotalToRender, strExt);

                    if (SaveRasterPage(pdfOpenXF,nPageToRender, sFileout, Convert.ToInt32(outresolution), outcolor, imgFormat, infile, resizeimagesbiggerthan_width, resizeimagesbiggerthan_newwidth))
                    {
                        nRendered++;
                    };
                    //para indicar la parada de la renderizacion
                    if (File.Exists(outfile + ".end"))
                    {
                        // The stop file ends the run after the current page, and it is removed so
                        // the next run is not stopped at once.
                        File.Delete(outfile + ".end");
                        break;
                    }

                    originalPageNumber++;
                    // This count also caps a selection: after as many passes as the document has
                    // pages the loop ends, even if the list still holds entries such as repeats.
                    if (originalPageNumber >= pdfOpenXF.m_PdfFixedDoc.Pages.Count)
                    {
                        break;
                    }
                    npag++;
                  
                }

                if (strpdfXml != "")
                {
                    File.Delete(strpdfXml);
                }
                // One saved page is enough for success; pages that failed are reported only on the
                // console.
                if (nRendered > 0)
                {
                    WriteOutXml(0, outxml, "");
                }
                else
                {
                    WriteOutXml(1, outxml, "Error rendering pages");
                }
            }

       



 
 
        }

        /// <summary>
        /// Returns a new bitmap of the given size with bmp stretched over it, in GDI+'s default
        /// 32-bit ARGB format. The caller owns both bitmaps.
        /// </summary>
        public static System.Drawing.Bitmap ResizeBitmap(System.Drawing.Bitmap bmp, int width, int height)
        {
            System.Drawing.Bitmap result = new System.Drawing.Bitmap(width, height);
      
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(result))
                    g.DrawImage(bmp, 0, 0, width, height);

            return result;
        }



        /// <summary>
        /// Renders the page at a 0-based index at the given dpi, shrinks it if needed and saves it
        /// in the chosen format. Any exception is logged with the input and output names and
        /// returns false.
        /// </summary>
        public static bool SaveRasterPage(PDFOpenXF mypdf, int page, string sFileout, int resolution, string color, ImageFormat imgFormat, string infile, int resizeimagesbiggerthan_width, int resizeimagesbiggerthan_newwidth)
        {

            try
            {
                Bitmap imgLosFicheros = new PdfPageRenderer(mypdf.m_PdfFixedDoc.Pages[page]).ConvertPageToImage(resolution);
   
                // Stores the dpi in the bitmap so the saved file records the render resolution.
                imgLosFicheros.SetResolution(resolution, resolution);
                double ancho_img = mypdf.m_PdfFixedDoc.Pages[page].Width;
                double altura_img = mypdf.m_PdfFixedDoc.Pages[page].Height;
                
                // Pixels divided by dpi give inches, and times 25.4 give millimetres.
                double nueanchomm = (((double)imgLosFicheros.Width) / resolution) * 25.4;
                double nuealturamm = (((double)imgLosFicheros.Height) / resolution) * 25.4;
                
                // Scaling applies only when the limit exceeds 100 mm, the new width 50 mm, and the
                // rendered page is wider than that limit.
                if ((resizeimagesbiggerthan_width > 100) && (resizeimagesbiggerthan_newwidth > 50) && (nueanchomm>resizeimagesbiggerthan_width))
                {
                    //si la imagen es mas ancha que el limite la subsampleamos hasta el nuevo ancho
                    int nNuevaResolucion = (int) ((resizeimagesbiggerthan_newwidth / 25.4)*resolution);

                    int nuevoAltoChico = (imgLosFicheros.Height * nNuevaResolucion) / imgLosFicheros.Width;

                    // The full-size bitmap is disposed once the resized copy is made.
                    Bitmap imgReducida = ResizeBitmap(imgLosFicheros, nNuevaResolucion, nuevoAltoChico);
                    imgLosFicheros.Dispose();
                    imgLosFicheros = imgReducida;
                    // Keeping the original dpi on the smaller bitmap makes its physical width
                    // equal to the new width: 1181 px at 200 dpi is 150 mm.
                    imgLosFicheros.SetResolution(resolution, resolution);
                }
               
                if (imgFormat == System.Drawing.Imaging.ImageFormat.Tiff)
                {

                    System.Drawing.Imaging.EncoderParameters eps = new System.Drawing.Imaging.EncoderParameters(1);
                    // CCITT Group 4 is a bilevel compression, so it expects black-and-white
                    // content; other pages, colour or resized (32-bit), are written with LZW.
                    eps.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Compression, (long)(imgLosFicheros.PixelFormat == System.Drawing.Imaging.PixelFormat.Format1bppIndexed ? EncoderValue.CompressionCCITT4 : EncoderValue.CompressionLZW));
                    System.Drawing.Imaging.ImageCodecInfo ici = GetEncoderInfo("image/tiff");
                    imgLosFicheros.Save(sFileout, ici, eps);

                }
                else if (imgFormat == System.Drawing.Imaging.ImageFormat.Jpeg)
                {
                    ImageCodecInfo jgpEncoder = GetEncoderInfo("image/jpeg");

                    System.Drawing.Imaging.Encoder myEncoder = System.Drawing.Imaging.Encoder.Quality;

                    // Quality 98 on GDI+'s JPEG scale of 0 to 100.
                    EncoderParameter myEncoderParameter = new EncoderParameter(myEncoder, 98L);
                    EncoderParameters myEncoderParameters = new EncoderParameters(1);

                    myEncoderParameters.Param[0] = myEncoderParameter;
                    imgLosFicheros.Save(sFileout, jgpEncoder, myEncoderParameters);
                }
                else
                {
                    // PNG, the only other format Main chooses, is saved with the encoder's default
                    // settings.
                    imgLosFicheros.Save(sFileout, imgFormat);
                }

                imgLosFicheros.Dispose();

                
   
                Console.WriteLine("Page saved: {0} ", sFileout);

            }
            catch (System.Exception excep)
            {
                Console.WriteLine("Error saving: {0} - {1} - {2}", infile, sFileout, excep.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Does the same lookup as ImageUtils.GetEncoderInfo: it returns the first exact MIME type
        /// match, or null.
        /// </summary>
        private static ImageCodecInfo GetEncoderInfo(String mimeType)
        {
            int j;
            ImageCodecInfo[] encoders;
            encoders = ImageCodecInfo.GetImageEncoders();
            for (j = 0; j < encoders.Length; ++j)
            {
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }
            return null;
        }



    }

}
