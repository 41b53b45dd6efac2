/*
 * Command-line entry point that checks its arguments and recovers an optional user password from a
 * one-time password file. It then verifies a hash-based security token and dispatches on the mode
 * string to the PDF helper classes for generation, joining, merging, extraction, orientation,
 * encryption, signing and document information. Arguments are positional: mode, input file, output
 * file, security token and password file, with mode-specific extras from index 5 on. WriteOutXml
 * gives several modes a small status XML file, and CalculateMD5Hash2 supplies the digest that the
 * security token is compared against. On Windows NT the process first turns off system error
 * dialogs.
 */
using O2S.Components.PDF4NET.Annotations;
using O2S.Components.PDF4NET.PDFFile;
using O2S.Components.PDF4NET.Security;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using O2S.Components.PDF4NET.Graphics;
using O2S.Components.PDF4NET.Graphics.Shapes;
using O2S.Components.PDF4NET;

namespace velbenia
{
    class Program
    {
        [STAThread()]
        private static void WriteHelp()
        {
            // GetCustomAttributes(true) returns every attribute on the assembly, so the loop picks
            // out only the three informational ones; any that is absent is simply not printed.
            Object[] attributes = Assembly.Load(Assembly.GetExecutingAssembly().FullName).GetCustomAttributes(true);
            foreach (Attribute curAttribute in attributes)
            {
                if (curAttribute is AssemblyTitleAttribute)
                {
                    Console.WriteLine("Assembly Title: \t" + (curAttribute as AssemblyTitleAttribute).Title);
                }
                if (curAttribute is AssemblyDescriptionAttribute)
                {
                    Console.WriteLine("Assembly Description: \t" + (curAttribute as AssemblyDescriptionAttribute).Description);
                }
                if (curAttribute is AssemblyCopyrightAttribute)
                {
                    Console.WriteLine("Assembly Copyright: \t" + (curAttribute as AssemblyCopyrightAttribute).Copyright);
                }
            }
            Console.WriteLine("Assembly Version: \t" + Assembly.GetExecutingAssembly().GetName().Version);
            Console.WriteLine("");
            Console.WriteLine("usage:");
            Console.WriteLine("velbenia.exe [mode] [input file] [result xml] [securitycheck]");
        }

        // output xml
        public static void WriteOutXml(int nCode, string outxml, string errorText, string[,] additionalNodes = null)
        {
            // Writes a status file shaped as <velbenia_info
            // outcode="n"><errortext>…</errortext>…</velbenia_info>. Each row of additionalNodes
            // adds an element named by column 0 with text from column 1, so a row {"pages","3"}
            // yields <pages>3</pages>. No XML declaration is written because WriteStartDocument is
            // never called.
            XmlTextWriter writer;
            try
            {
                // Any existing file is removed first. File.Delete does not throw for a missing
                // file, so an error here means the path is invalid or the file is locked, and the
                // method returns without writing anything.
                File.Delete(outxml);
            }
            catch (Exception ex)
            {
                Console.WriteLine("");
                Console.WriteLine("File delete error: {0}", ex.ToString());
                return;
            }
            writer = null;
            try
            {
                // A null encoding makes XmlTextWriter write UTF-8.
                writer = new XmlTextWriter(outxml, null);
            }
            catch (Exception ex)
            {
                Console.WriteLine("");
                Console.WriteLine("Cannot create outxml " + outxml, ex.ToString());
                return;
            }
            writer.WriteStartElement("velbenia_info");
            writer.WriteAttributeString("outcode", nCode.ToString());
            writer.WriteElementString("errortext", errorText);
            if (additionalNodes != null)
            {
                // GetLength(0) is the row count; with a null array the file holds only the
                // errortext element.
                for (int i = 0; i < additionalNodes.GetLength(0); i++)
                {
                    writer.WriteElementString(additionalNodes[i, 0], additionalNodes[i, 1]);
                }
            }
            writer.WriteEndElement();
            writer.Flush();
            writer.Close();
        }

        /// <summary>
        /// Returns the MD5 digest of the ASCII bytes of input as 32 uppercase hex characters. ASCII
        /// encoding turns every non-ASCII character into '?' before hashing, so for such input the
        /// result differs from CalculateMD5Hash2.
        /// </summary>
        public static string CalculateMD5Hash(string input)
        {
            // step 1, calculate MD5 hash from input
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            // step 2, convert byte array to hex string
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                // X2 formats each byte as two uppercase hex digits, so the byte 10 becomes "0A".
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Gives the same digest format as CalculateMD5Hash but hashes UTF-8 bytes; Main uses it to
        /// derive the expected security token.
        /// </summary>
        public static string CalculateMD5Hash2(string input)
        {
            // step 1, calculate MD5 hash from input
            MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
            byte[] array = md5.ComputeHash(inputBytes);
            // BitConverter.ToString gives pairs like "0A-FF-…", and removing the dashes leaves the
            // same 32-character uppercase hex string that X2 formatting produces.
            return BitConverter.ToString(array).Replace("-", "");
        }


        public static string PDF4NET_serial = "PDF4NET_SERIAL_NUMBER_PLACEHOLDER";

        static void Main(string[] args)
        {
            // SetErrorMode is a kernel32 call, so it runs only behind the Windows NT platform
            // check. The combined flags stop the system from showing critical-error, fault and
            // missing-file dialogs for this process.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                NativeMethods.SetErrorMode(ErrorModes.SEM_FAILCRITICALERRORS | ErrorModes.SEM_NOALIGNMENTFAULTEXCEPT | ErrorModes.SEM_NOGPFAULTERRORBOX | ErrorModes.SEM_NOOPENFILEERRORBOX);

            // All five positional arguments are required even by modes that ignore some of them;
            // with fewer, only help is printed. Pass an empty password-file argument to skip
            // password loading.
            if (args == null || args.GetLength(0) < 5)
            {
                WriteHelp();
                return;
            }
            string mode = args[0];
            string finput = args[1];
            string foutput = args[2];
            string security = args[3];
            string passfile = args[4];

            // Stays empty unless a password file is given and decodes successfully; SETPASSWORD
            // refuses to run while it is empty.
            string userpassword = "";

            Console.WriteLine("input file: \t" + finput);
            Console.WriteLine("out file: \t" + foutput);

            // obtener password del fichero
            if (passfile != "")
            {
                try
                {
                    string s;
                    // The file is read whole and deleted before decoding, so it is consumed even
                    // if the steps below fail. Invalid Base64 throws a FormatException, which is
                    // caught, and the password then stays empty.
                    using (StreamReader reader = new StreamReader(passfile, Encoding.UTF8))
                    {
                        s = reader.ReadToEnd();
                    }
                    File.Delete(passfile);
                    byte[] decryptedBytes = Convert.FromBase64String(s);
                    userpassword = System.Text.Encoding.UTF8.GetString(decryptedBytes);
                    // Only the lengths of these two literals matter. With a as the first length
                    // and b as the second, a decoded string of length N yields the N − a − b
                    // characters that start at index a.
                    int lenwrong = "k348gfnS487t23p3FR8$98&jjkF22k89498(=?$$%6j95349kgfi3450954i4".Length;
                    int lenwrong2 = "23R28R932kRH324908G&53098E4%$345HT8923HJ7812H9dfds9zcxkJTj12987R34-TRT213rq97r1237r".Length;
                    // If the decoded text is shorter than a + b, Substring throws, the error is
                    // printed, and userpassword keeps the full decoded text from the line above.
                    userpassword = userpassword.Substring(lenwrong, userpassword.Length - lenwrong - lenwrong2);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("");
                    Console.WriteLine("Error getting password {0}", ex.Message);
                }
            }

            // only check the security hash for production
            if (security != "DEBUG12345")
            {
                // The expected token is the MD5 of the salt string followed by the input path
                // exactly as passed, so another spelling of the same path (relative instead of
                // absolute, different casing) gives a different token. Upper-casing the supplied
                // token makes the hex comparison case-insensitive, and a mismatch stops the run
                // before any file is touched.
                string hashed = CalculateMD5Hash2("SECURITY_SALT_PLACEHOLDER" + finput);
                security = security.ToUpper();
                if (hashed != security)
                {
                    Console.WriteLine("");
                    Console.WriteLine("Security error");
                    return;
                }
            }

            // Modes are matched exactly and case-sensitively. An unknown mode falls through every
            // branch, and the program exits without output.
            if (mode == "GENERATEPDFT")
            {
                try
                {
                    // The previous output is removed first; a delete failure, such as a locked
                    // file, aborts the mode before any generation starts.
                    File.Delete(foutput);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("");
                    Console.WriteLine("File delete error: {0}", ex.ToString());
                    return;
                }

                PDFTGenerator pdftgen = new PDFTGenerator();
                pdftgen.DoGeneratePDFt(finput, foutput, userpassword);
            }
            else if (mode == "JOINPDFT")
            {
                try
                {
                    File.Delete(foutput);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("");
                    Console.WriteLine("File delete error: {0}", ex.ToString());
                    return;
                }

                PDFTJoinPages pdftjoin = new PDFTJoinPages();
                pdftjoin.DoGeneratePDFt(finput, foutput, userpassword);
            }
            else if (mode == "JOINPDFS")
            {
                // Every argument after the password file names a file to join. With 8 arguments,
                // args[5..7] fill a 3-element array, and with exactly 5 the array is empty.
                string[] files = new string[args.GetLength(0) - 5];
                for (int i = 5; i < args.GetLength(0); i++)
                {
                    files[i - 5] = args[i];
                }

                PDFMergeFiles doPdf = new PDFMergeFiles();
                doPdf.DoMergePDF(files, finput, foutput);
            }
            else if (mode == "MERGEPDF")
            {
                // The sixth argument names the base PDF, which is passed together with the input
                // and output paths.
                string basePdf = args[5];

                PDFMergeFiles doPdf = new PDFMergeFiles();
                doPdf.DoMergePDF(finput, basePdf, foutput);
            }
            else if (mode == "EXTRACT_IMAGES")
            {
                ImageExtractor helper = new ImageExtractor();
                // Optional arguments 5 to 8 default to extractText 1, no status XML, no page list
                // and no original-page extraction. Only the exact string "1" in args[8] turns on
                // original-page extraction, and a non-numeric args[5] makes Convert.ToInt32 throw.
                int extractText = 1;
                if (args.GetLength(0) > 5)
                {
                    extractText = Convert.ToInt32(args[5]);
                }
                string xmlOut = "";
                if (args.GetLength(0) > 6)
                {
                    xmlOut = args[6];
                }
                string pagesToExtract = "";
                if (args.GetLength(0) > 7)
                {
                    pagesToExtract = args[7];
                }
                bool bExtractOriginalPages = false;
                if (args.GetLength(0) > 8 && args[8] == "1")
                {
                    bExtractOriginalPages = true;
                }
                // A status file with outcode 0 is written only when extraction reports success;
                // otherwise nothing is written here.
                if (helper.ExtractImages(finput, foutput, extractText, xmlOut, pagesToExtract, bExtractOriginalPages, userpassword))
                {
                    WriteOutXml(0, xmlOut, "");
                }
            }
            else if (mode == "CHECK_ISPDF")
            {
                if (args.GetLength(0) < 4)
                {
                    WriteHelp();
                    return;
                }
                ImageExtractor helper = new ImageExtractor();
                // The integer returned by CheckIsPdf becomes the outcode of the status file
                // written to the output path.
                WriteOutXml(helper.CheckIsPdf(finput), foutput, "");
            }
            else if (mode == "CHECK_TYPE")
            {
                if (args.GetLength(0) < 4)
                {
                    WriteHelp();
                    return;
                }
                ImageExtractor helper = new ImageExtractor();
                WriteOutXml(helper.CheckIsPdfImage(finput, userpassword), foutput, "");
            }
            else if (mode == "EXTRACT_TEXT")
            {
                // Needs the page list and two resolutions in args[5..7], which are parsed with
                // Convert.ToInt32; args[8] optionally names the status XML written on success.
                if (args.GetLength(0) < 8)
                {
                    WriteHelp();
                    return;
                }
                string pagesToExtract = args[5];
                string resX = args[6];
                string resY = args[7];
                string xmlout = "";
                if (args.GetLength(0) > 8)
                {
                    xmlout = args[8];
                }
                PDFExtractText helper = new PDFExtractText();
                if (helper.ExtractText(finput, foutput, xmlout, pagesToExtract, Convert.ToInt32(resX), Convert.ToInt32(resY), userpassword))
                {
                    WriteOutXml(0, xmlout, "");
                }

            }
            else if (mode == "EXTRACT_PAGES")
            {
                if (args.GetLength(0) < 8)
                {
                    WriteHelp();
                    return;
                }
                // The page list comes from args[5], and args[8], if given, names the status XML
                // written on success.
                string lstpages = args[5];
                string xpos = args[6];
                string ypos = args[7];
                string outxml = "";
                if (args.GetLength(0) > 8)
                {
                    outxml = args[8];
                }
                PDFExtractPages extractpages = new PDFExtractPages();
                if (extractpages.ExtractPages(finput, foutput, outxml, lstpages, userpassword))
                {
                    WriteOutXml(0, outxml, "");
                }
            }
            else if (mode == "ORIENTATE_PDF")
            {
                if (args.GetLength(0) < 4)
                {
                    WriteHelp();
                    return;
                }
                PDFOrientate pdfOrientate = new PDFOrientate();
                pdfOrientate.DoOrientatePDF(finput, foutput, userpassword);
            }
            else if (mode == "SETFASTWEBVIEW")
            {
                if (args.GetLength(0) < 4)
                {
                    WriteHelp();
                    return;
                }
                PDFFile file = PDFFile.FromFile(finput);
                PDFDocument document = new PDFDocument();
                document.SerialNumber = "PDF4NET_SERIAL_NUMBER_PLACEHOLDER";

                // Rebuilds the document by importing pages 0 to PagesCount − 1 in order into a new
                // PDFDocument, then saves it with fast web view enabled.
                for (int i = 0; i < file.PagesCount; i++)
                {
                    PDFImportedPage page = file.ExtractPage(i);
                    document.Pages.Add(page);
                }
                document.Save(foutput, /* enableFastWebView */ true);
                document.Dispose();
            }
            else if (mode == "SETPASSWORD")
            {
                // Encryption needs a non-empty user password, so this mode prints help when none
                // was recovered from the password file.
                if (args.GetLength(0) < 4 || userpassword == "")
                {
                    WriteHelp();
                    return;
                }
                try
                {
                    // The password is encoded as ASCII, so every non-ASCII character becomes '?'
                    // in the password bytes. Failures anywhere in this block are printed to the
                    // console rather than written to a status file.
                    PDFSecurityManager securityManager = new PDFSecurityManager();
                    // It uses 128 bit keys for more modern encryption methods in comparison with 40 bits.
                    securityManager.KeySize = EncryptionKeySize.Encryption128Bit;
                    // Set user password.
                    securityManager.UserPassword = System.Text.Encoding.ASCII.GetBytes(userpassword);

                    PDFDocument document = PDFFile.EncryptFile(securityManager, finput);
                    document.SerialNumber = "PDF4NET_SERIAL_NUMBER_PLACEHOLDER";
                    document.Save(foutput);
                    document.Dispose();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Exception {0}", ex.Message);
                }

            }
            else if (mode == "GET_DOC_INFO")
            {
                PDFOpen pdfopen = new PDFOpen();
                string errorText = "";
                // On success the information XML goes to the output path with ".info.xml"
                // appended, so out.xml becomes out.xml.info.xml. On failure the output path itself
                // gets a status file with outcode 1 and the loader's error text.
                if (pdfopen.LoadPdf(finput, userpassword, ref errorText))
                {
                    PdfInfo pdfinfo = new PdfInfo();
                    pdfinfo.FillPdfInfo(pdfopen.m_doc, foutput + ".info.xml");
                }
                else
                {
                    WriteOutXml(1, foutput, errorText);
                }
            }
            else if (mode == "SET_DOC_INFO")
            {
                // Needs six metadata values in args[5..10], in the order author, creator,
                // keywords, subject, title, producer.
                if (args.GetLength(0) < 11)
                {
                    Console.WriteLine("Invalid parameters");
                    return;
                }

                string author = args[5];
                string creator = args[6];
                string keywords = args[7];
                string subject = args[8];
                string title = args[9];
                string producer = args[10];

                PDFDocument doc = new PDFDocument(finput);
                doc.SerialNumber = "PDF4NET_SERIAL_NUMBER_PLACEHOLDER";

                // For each field, an empty value leaves it unchanged, the literal NULL clears it
                // to empty, and any other value replaces it. So an author of "" keeps the current
                // author, while "NULL" blanks it.
                if (author != "")
                {
                    if (author == "NULL")
                        author = "";
                    doc.DocumentInformation.Author = author;
                }
                if (creator != "")
                {
                    if (creator == "NULL")
                        creator = "";
                    doc.DocumentInformation.Creator = creator;
                }
                if (keywords != "")
                {
                    if (keywords == "NULL")
                        keywords = "";
                    doc.DocumentInformation.Keywords = keywords;
                }
                if (subject != "")
                {
                    if (subject == "NULL")
                        subject = "";
                    doc.DocumentInformation.Subject = subject;
                }
                if (title != "")
                {
                    if (title == "NULL")
                        title = "";
                    doc.DocumentInformation.Title = title;
                }
                if (producer != "")
                {
                    if (producer == "NULL")
                        producer = "";
                    doc.DocumentInformation.Producer = producer;
                }
                // An empty output argument saves the changes over the input file in place.
                if (foutput != "")
                {
                    doc.Save(foutput);
                }
                else
                {
                    doc.Save(finput);
                }
                doc.Dispose();
            }
            else if (mode == "DIGITALSIGNATURE_SIGN_PDF")
            {
                if (args.GetLength(0) < 4)
                {
                    WriteHelp();
                    return;
                }
                DigitalSignature signature = new DigitalSignature();
                // SignPdf receives only the input and output paths.
                signature.SignPdf(finput, foutput);
            }
        }

        /// <summary>
        /// Windows API calls
        /// </summary>
        [Flags]
        internal enum ErrorModes : uint
        {
            /// <summary>
            /// Bit flags for SetErrorMode. Main ORs four of them: 0x1 | 0x4 | 0x2 | 0x8000 =
            /// 0x8007.
            /// </summary>
            SYSTEM_DEFAULT = 0x0,
            SEM_FAILCRITICALERRORS = 0x0001,
            SEM_NOALIGNMENTFAULTEXCEPT = 0x0004,
            SEM_NOGPFAULTERRORBOX = 0x0002,
            SEM_NOOPENFILEERRORBOX = 0x8000
        }

        internal static class NativeMethods
        {
            /// <summary>
            /// SetErrorMode returns the previous mode, which Main ignores; the new mode applies to
            /// the whole process.
            /// </summary>
            [DllImport("kernel32.dll")]
            internal static extern ErrorModes SetErrorMode(ErrorModes mode);
        }
    }
}
