/*
 * Command-line entry point that renders pages of a PDF to image files and reports the outcome in a
 * small XML status file. Main reads eleven positional arguments, plus two optional resize widths,
 * optionally decodes the PDF password from a file, and checks a hash of the input path. For the
 * RENDER operation it opens the document twice: through PDFOpen for page info and blank detection,
 * and through PDFOpenRender for rasterizing. Each requested page goes to PDFRender.SaveRasterPage.
 * WriteOutXml then records code 0 if any page was saved, 1 on failure, or -2 for a wrong password.
 */
using System;
using System.Reflection;
using System.Xml;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Specialized;
using System.IO;
using O2S.Components.PDFRender4NET;
using O2S.Components.PDF4NET;
using System.Runtime.InteropServices;



namespace VellaRex
{
    /// <summary>
    /// Flags for the Win32 SetErrorMode call, combined with bitwise OR.
    /// </summary>
    [Flags]
    enum ErrorModes : uint {
        SYSTEM_DEFAULT = 0x0,
        SEM_FAILCRITICALERRORS = 0x0001,
        SEM_NOALIGNMENTFAULTEXCEPT = 0x0004,
        SEM_NOGPFAULTERRORBOX = 0x0002,
        SEM_NOOPENFILEERRORBOX = 0x8000
    }
    internal static class NativeMethods
    {
        // Use this to restore previous error mode.
        [DllImport("kernel32.dll")]
        internal static extern ErrorModes SetErrorMode(ErrorModes mode);
    }

    class Program
    {
        [STAThread]
        static void WriteHelp()
        {
            Assembly asy = System.Reflection.Assembly.Load(Assembly.GetExecutingAssembly().FullName);
            object[] attrlist = asy.GetCustomAttributes(true);
            foreach (object attr in attrlist)
            {
                if (attr is AssemblyTitleAttribute)
                    Console.WriteLine("Assembly Title: \t" + ((AssemblyTitleAttribute)attr).Title);
                if (attr is AssemblyDescriptionAttribute)
                    Console.WriteLine("Assembly Description: \t" + ((AssemblyDescriptionAttribute)attr).Description);
                if (attr is AssemblyCopyrightAttribute)
                    Console.WriteLine("Assembly Copyright: \t" + ((AssemblyCopyrightAttribute)attr).Copyright);
            }
            Console.WriteLine("Assembly Version: \t" + Assembly.GetExecutingAssembly().GetName().Version.ToString());
            Console.WriteLine("");
            Console.WriteLine("usage:");
            Console.WriteLine("VellaRex.exe [oper] [format] [res] [color] [input pdf] [output path] [securitycheck]");
        }
        /// <summary>
        /// MD5 of the input's ASCII bytes, returned as 32 uppercase hex digits. Non-ASCII
        /// characters become '?' before hashing, so for such input the result can differ from
        /// CalculateMD5Hash2.
        /// </summary>
        public static string CalculateMD5Hash(string input)
        {
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Same hex format as CalculateMD5Hash, but hashed over UTF-8 bytes. BitConverter yields
        /// pairs like "AB-CD-…", and removing the dashes leaves 32 uppercase digits. Main compares
        /// this result with the security argument.
        /// </summary>
        public static string CalculateMD5Hash2(string input)
        {
            // step 1, calculate MD5 hash from input
            MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);
           
            // step 2, convert byte array to hex string
            return BitConverter.ToString(hash).Replace("-", "");
        }
        /// <summary>
        /// Replaces outxml with a status document: a root chronopdftor_info element with an outcode
        /// attribute, an errortext element, then one element per row of additionalNodes, with
        /// column 0 as the name and column 1 as the text. If the old file cannot be deleted or the
        /// new one created, it only logs and returns, leaving no status file.
        /// </summary>
        public static void WriteOutXml(int nCode, String outxml, String errorText,String[,] additionalNodes = null)
        {
            try
            {
                // File.Delete does not throw for a missing file, so only real failures such as a
                // locked file or a bad path end up in the catch.
                System.IO.File.Delete(outxml);
            }
            catch (Exception exc)
            {
                Console.WriteLine("");
                Console.WriteLine("File delete error: {0}", exc.ToString());
                return;
            }

            XmlTextWriter w = null;
            try
            {
                w = new XmlTextWriter(outxml, null);
            }
            catch (Exception exc)
            {
                Console.WriteLine("");
                Console.WriteLine("Cannot create outxml " + outxml, exc.ToString());
                return;
            }
            w.WriteStartElement("chronopdftor_info");
             w.WriteAttributeString("outcode", nCode.ToString());
                w.WriteElementString("errortext", errorText);
            if (additionalNodes != null)
            {
                for (int ix = 0; ix < additionalNodes.GetLength(0); ix++)
                {
                    w.WriteElementString(additionalNodes[ix,0], additionalNodes[ix,1]);
                }
            }

            w.WriteEndElement();

            w.Flush();
            w.Close();
        }
        static void Main(string[] args)
        {
            // On Windows, turns off the system's critical-error, fault and open-file error
            // dialogs, so a failure ends the process instead of waiting on a dialog.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                NativeMethods.SetErrorMode(ErrorModes.SEM_FAILCRITICALERRORS | ErrorModes.SEM_NOALIGNMENTFAULTEXCEPT | ErrorModes.SEM_NOGPFAULTERRORBOX | ErrorModes.SEM_NOOPENFILEERRORBOX);

            // All eleven positional arguments are required. pages (args[6]) and fileEncoded
            // (args[9]) may be empty strings but must be present.
            if (args == null || args.GetLength(0) < 11)
            {
                WriteHelp();

                return;
            }

            string oper       = args[0];
            string format     = args[1];
            string res        = args[2];
            string color      = args[3];
            string inputpdf   = args[4];
            string outpath    = args[5];
            string pages      = args[6];
            string outxml     = args[7];
            string securitycheck = args[8];
            string fileEncoded = args[9];
            string graphicEngine = args[10];


            string pdfKey = "";
            int resizeimagesbiggerthan_width = 0;
            int resizeimagesbiggerthan_newwidth = 0;
            // Optional resize threshold and target, in millimetres, read when more than eleven
            // arguments are given. Left at 0, they disable resizing in SaveRasterPage.
            if (args.GetLength(0) > 11)
            { 
                resizeimagesbiggerthan_width = System.Convert.ToInt32(args[11]);
                resizeimagesbiggerthan_newwidth = System.Convert.ToInt32(args[12]);
            }


            Console.WriteLine("OPER: \t" + oper);
            Console.WriteLine("input file: \t" + inputpdf);
            Console.WriteLine("out file: \t" + outpath);
            Console.WriteLine("pag: \t" + pages);
            Console.WriteLine("out format: \t" + format);
            Console.WriteLine("out res: \t" + res);
            Console.WriteLine("out color: \t" + color);
            Console.WriteLine("out xml: \t" + outxml);

            // fileEncoded names a file holding base64 of a UTF-8 string. The file is deleted once
            // read, and the password is the text between a fixed-length prefix and suffix.
            if (fileEncoded != "")
            {
                string res2;
                using (var st = new StreamReader(fileEncoded, Encoding.UTF8))
                {
                    res2 = st.ReadToEnd();
                }
                System.IO.File.Delete(fileEncoded);
                byte[] data = Convert.FromBase64String(res2);
                pdfKey = Encoding.UTF8.GetString(data);

                // Only the lengths of these two literals are used. A decoded string shorter than
                // both lengths together makes Substring throw an ArgumentOutOfRangeException.
                int start_strip = "k348gfnS487t23p3FR8$98&jjkF22k89498(=?$$%6j95349kgfi3450954i4".Length;
                int end_strip   = "23R28R932kRH324908G&53098E4%$345HT8923HJ7812H9dfds9zcxkJTj12987R34-TRT213rq97r1237r".Length;
                pdfKey = pdfKey.Substring(start_strip, pdfKey.Length - start_strip - end_strip);

            }

           

            // Unless securitycheck equals a fixed token, it must equal the CalculateMD5Hash2
            // result for a fixed salt followed by the input path exactly as passed. The argument
            // is upper-cased first, so either hex case is accepted. A mismatch writes outcode 1
            // and stops before the PDF is opened.
            if (securitycheck!= "DEBUG_TOKEN_PLACEHOLDER")
            {
                // verifica md5
                string md5toCheck = CalculateMD5Hash2("SECURITY_SALT_PLACEHOLDER" + inputpdf);
                securitycheck = securitycheck.ToUpper();
                if (md5toCheck!= securitycheck)
                {
                    Console.WriteLine("");
                    Console.WriteLine("Security error");
                    WriteOutXml(1, outxml, "Security error");
                    return;
                }

            }

            // Only RENDER does work; any other operation ends with no output and no status XML.
            if (oper == "RENDER")
            {
                PDFOpen mypdf = new PDFOpen();
                string errMsg = "";
                // lastErrorCode 3 is reported as a wrong password with outcode -2; any other load
                // failure gives outcode 1.
                if (!mypdf.LoadPDFFixedDocument(inputpdf, pdfKey, ref errMsg))
                {
                    if (mypdf.lastErrorCode == 3)
                    {
                        WriteOutXml(-2, outxml, "Invalid password");
                        return;
                    }
                    else
                    {
                        WriteOutXml(1, outxml, "Error rendering pages");
                        return;
                    }
                }
                PdfInfo pinfo = new PdfInfo();
                // Page information goes to a separate file named outxml plus ".info.xml", written
                // before the render document is loaded.
                pinfo.FillPdfInfo(mypdf, outxml+".info.xml");

            
                    // The same file is opened again, with the same password, through the rendering
                    // library, because SaveRasterPage needs both objects.
                    PDFOpenRender mypdfRender = new PDFOpenRender();
                   errMsg = "";
                if (!mypdfRender.LoadPDFFile(inputpdf, pdfKey, ref errMsg))
                {
                    if (mypdfRender.lastErrorCode == 3)
                    {
                        WriteOutXml(-2, outxml, "Invalid password");
                        return;
                    }
                    else
                    {
                           WriteOutXml(1, outxml, "Error rendering pages "+errMsg);
                        return;
                    }
                }

                // impostazione modo di rendering
                if (graphicEngine == "Quadrifoglio")
                {
                    // Quadrifoglio needs a native DLL in an x86 or x64 subfolder of the program
                    // directory, chosen by pointer size (4 bytes means 32-bit). If the DLL is
                    // missing, the exception is not caught and no status XML is written. Any other
                    // engine value uses GDI.
                    string currPath = AppDomain.CurrentDomain.BaseDirectory;
                    string version = (IntPtr.Size == 4)
                                              ? "x86"
                                              : "x64";

                    var binPath = currPath+version + @"\O2S.Graphics.Quadrifoglio.dll";
                    if (!File.Exists(binPath))
                        throw new ApplicationException("File " + binPath +
                          " does not exist. Please copy the x86/x64 folders from InstallFolder\\Redist\\Quadrifoglio to " +
                          currPath + "\\");

                    mypdfRender.m_PdfFile.GraphicEngine = PDFGraphicEngine.Quadrifoglio;
                }
                else
                {
                    mypdfRender.m_PdfFile.GraphicEngine = PDFGraphicEngine.GDI;
                }

                // JPG is the default for any format other than TIF or PNG.
                string extension = "jpg";
                System.Drawing.Imaging.ImageFormat imgFormat = System.Drawing.Imaging.ImageFormat.Jpeg;
                if (format == "TIF")
                {
                    imgFormat = System.Drawing.Imaging.ImageFormat.Tiff;
                    extension = "tif";
                }
                else if (format == "PNG")
                {
                    imgFormat = System.Drawing.Imaging.ImageFormat.Png;
                    extension = "png";
                }

                // npagGenerate is the count of requested pages, or all pages when the list is
                // empty, and goes into every file name as the total.
                System.Collections.Specialized.StringCollection pageslist = PagesToExtractAnalizer2.GetPages(pages, mypdf.m_PdfFixedDoc.Pages.Count);
                int npagGenerate = pageslist.Count;
                if (npagGenerate == 0)
                    npagGenerate = mypdf.m_PdfFixedDoc.Pages.Count;

                int pagtorender = 0;
                int countSave = 0;
                int countSavedOk = 0;
    

                // With a pages list, each pass takes the next 1-based entry and converts it to
                // zero-based; without one, pagtorender walks from 0 through the last page. A
                // non-empty pages string that yields an empty list ends the loop at once, giving
                // outcode 1.
                while (true)
                {
                    if (pages != "")
                    {
                        if (pageslist.Count <= 0) break;
                        pagtorender = Int32.Parse(pageslist[0]) - 1;
                        pageslist.RemoveAt(0);
                    }
                    // nomi file
                    String outfilefinal = String.Format("{0}_{1:00000}_{2:00000}_{3:00000}.{4}", outpath, countSave, pagtorender, npagGenerate, extension);


                    // File names are outpath_countSave_page_total with five-digit zero padding.
                    // For example, outpath "out\doc" with countSave 2, zero-based page 7, 10 pages
                    // and JPG gives out\doc_00002_00007_00010.jpg.
                    PDFRender mypdfRenderClass = new PDFRender();
                    if (mypdfRenderClass.SaveRasterPage(mypdf, mypdfRender, pagtorender, outfilefinal, Convert.ToInt32(res), color, imgFormat, inputpdf,
                        resizeimagesbiggerthan_width, resizeimagesbiggerthan_newwidth))
                        countSavedOk++;

                    // Creating a file named outpath plus ".end" stops the run after the current
                    // page. The file is deleted so it does not stop the next run, and pages
                    // already saved still count toward the result.
                    if (System.IO.File.Exists(outpath+".end"))
                    {
                        System.IO.File.Delete(outpath + ".end");
                        break;
                    }

                    pagtorender++;
                    // A list-driven run is ended by its list alone, so pages listed after the last
                    // one are still rendered.
                    if (pages == "" && pagtorender >= mypdf.m_PdfFixedDoc.Pages.Count) break;
                    countSave++;
                }

                // Success means at least one page was saved, even if others failed.
                if (countSavedOk > 0)
                {
                    WriteOutXml(0, outxml, "");
                    return;
                }
                else
                {
                    WriteOutXml(1, outxml, "Error rendering pages");
                    return;
                }

            }

        }


}
}
