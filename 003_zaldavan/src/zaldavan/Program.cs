/*
 * Runs a command-line PDF utility. Main reads a mode and positional arguments, optionally decodes
 * a password from a temporary file, and checks an MD5 token derived from the input path. It then
 * dispatches to one branch that converts, merges, inspects, edits or extracts from PDF files
 * through PDF4NET and helper classes. Many branches report their outcome through WriteOutXml,
 * which rewrites an XML file with a velbenia_info root carrying an outcode, error text and
 * optional child elements. The decoded password is the shared state handed to most branches, and a
 * debug dialog can supply the arguments and a file to open after most modes finish.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using System.Linq;
using O2S.Components.PDF4NET;
using O2S.Components.PDF4NET.Attachments;
using O2S.Components.PDF4NET.Core.Security;
using O2S.Components.PDF4NET.Standards;
using O2S.Components.PDF4NET.Graphics;
using System.Diagnostics;
using O2S.Components.PDF4NET.Graphics.Patterns;
using O2S.Components.PDF4NET.Annotations;
using O2S.Components.PDF4NET.Utilities;
using O2S.Components.PDF4NET.PDFFormFilling;
using O2S.Components.PDF4NET.InteractiveFeatures.Multimedia;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;

namespace zaldavan
{
    /// <summary>
    /// Holds the whole program as static members. Main drives the run, WriteOutXml and
    /// WriteSafeXmlText produce the result XML, and the MD5 helpers compute hex digests for the
    /// argument check.
    /// </summary>
    class Program
    {
        [STAThread]
        static void WriteHelp()
        {
            // Walks the custom attributes of the executing assembly, reached by loading it again
            // by its full name. Any attribute type other than the three tested below is ignored.
            foreach (var attribute in Assembly.Load(Assembly.GetExecutingAssembly().FullName).GetCustomAttributes(true))
            {
                if (attribute is AssemblyTitleAttribute)
                {
                    Console.WriteLine("Assembly Title: \t" + ((AssemblyTitleAttribute)attribute).Title);
                }
                if (attribute is AssemblyDescriptionAttribute)
                {
                    Console.WriteLine("Assembly Description: \t" + ((AssemblyDescriptionAttribute)attribute).Description);
                }
                if (attribute is AssemblyCopyrightAttribute)
                {
                    Console.WriteLine("Assembly Copyright: \t" + ((AssemblyCopyrightAttribute)attribute).Copyright);
                }
            }
            Console.WriteLine("Assembly Version: \t" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
            Console.WriteLine("");
            Console.WriteLine("usage:");
            Console.WriteLine("zaldavan.exe [mode] [input file] [result xml] [securitycheck]");
        }

        /// <summary>
        /// P/Invoke declaration for kernel32 SetErrorMode, which sets the process error mode and
        /// returns the previous one. Main ignores the returned value.
        /// </summary>
        internal static class NativeMethods
        {
            [DllImport("kernel32.dll")]
            internal static extern ErrorModes SetErrorMode(ErrorModes mode);
        }

        /// <summary>
        /// Flag values for SetErrorMode. The uint base matches the native parameter, and [Flags]
        /// lets Main combine them with |. For example, 0x0001 | 0x0002 | 0x0004 | 0x8000 gives
        /// 0x8007.
        /// </summary>
        [FlagsAttribute]
        internal enum ErrorModes : uint
        {
            /// <summary>
            /// Zero sets no flags and leaves the system's default handling.
            /// </summary>
            SYSTEM_DEFAULT = 0x0,
            /// <summary>
            /// Makes the system skip the critical-error message box and return the error to the
            /// calling code.
            /// </summary>
            SEM_FAILCRITICALERRORS = 0x0001,
            /// <summary>
            /// Lets the system fix memory alignment faults without reporting them to the
            /// application.
            /// </summary>
            SEM_NOALIGNMENTFAULTEXCEPT = 0x0004,
            /// <summary>
            /// Suppresses the Windows error reporting dialog on an unhandled fault, so an
            /// unattended run does not wait on a message box.
            /// </summary>
            SEM_NOGPFAULTERRORBOX = 0x0002,
            /// <summary>
            /// Suppresses the message box shown when a file cannot be found.
            /// </summary>
            SEM_NOOPENFILEERRORBOX = 0x8000
        }

        /// <summary>
        /// Writes text one character at a time and passes through only characters that
        /// XmlConvert.IsXmlChar accepts, so a control character such as U+0001 in PDF metadata does
        /// not reach the writer. A lone surrogate half is not accepted, so characters outside the
        /// Basic Multilingual Plane are dropped as well. For each rejected character an empty
        /// string is written, which adds nothing.
        /// </summary>
        private static void WriteSafeXmlText(System.Xml.XmlWriter writer, string text)
        {
            foreach (char c in text)
            {
                if (XmlConvert.IsXmlChar(c))
                {
                    writer.WriteString(c.ToString());
                }
                else
                {
                    writer.WriteString(""); // descartar
                }
            }
        }

        /// <summary>
        /// Replaces outxml with a result document. The root velbenia_info carries nCode as its
        /// outcode attribute, then an errortext element, one element per row of additionalNodes
        /// and, when DocumentInformation is given, a PdfDocumentInformation block. If the old file
        /// cannot be deleted or the new one cannot be created, a console message is printed and
        /// nothing is written.
        /// </summary>
        public static void WriteOutXml(int nCode, string outxml, string errorText, string[,] additionalNodes = null, PDFDocumentInformation DocumentInformation = null)
        {
            // Only outcodes 1 and 2 are also written to the log with errorText. Other codes go to
            // the XML alone.
            if (nCode == 1 || nCode == 2)
            {
                CreateLogFiles.LogFile lf = new CreateLogFiles.LogFile("zaldavan.exe", "zaldavan", System.Reflection.MethodBase.GetCurrentMethod().Name);
                lf.WriteLog(errorText);
            }

            System.Xml.XmlTextWriter writer;
            try
            {
                // Deleting a missing file does not throw. This step fails only for a locked or
                // read-only file or an invalid path. An empty path counts as invalid, which is
                // what the extract modes pass when no result path was given.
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
                // A null encoding makes XmlTextWriter write UTF-8. No XML declaration appears
                // because WriteStartDocument is never called.
                writer = new System.Xml.XmlTextWriter(outxml, null);
            }
            catch (Exception ex)
            {
                Console.WriteLine("");
                Console.WriteLine("Cannot create outxml " + outxml, ex.ToString());
                return;
            }
            writer.WriteStartElement("velbenia_info");
            writer.WriteAttributeString("outcode", nCode.ToString());
            // The errortext element is always written; an empty text gives an empty element.
            writer.WriteElementString("errortext", errorText);
            if (additionalNodes != null)
            {
                // Each row becomes one element, with column 0 as the element name and column 1 as
                // its text. For example, the row { "HasText", "true" } becomes
                // <HasText>true</HasText>.
                for (int i = 0; i < additionalNodes.GetLength(0); i++)
                {
                    writer.WriteElementString(additionalNodes[i, 0], additionalNodes[i, 1]);
                }
            }
            if (DocumentInformation != null)
            {
                writer.WriteStartElement("PdfDocumentInformation");
                writer.WriteStartElement("Author");
                // Semicolons in each metadata string are replaced by %3B before writing, so "a;b"
                // becomes "a%3Bb". Characters that are not valid in XML are then dropped by
                // WriteSafeXmlText.
                WriteSafeXmlText(writer, DocumentInformation.Author.Replace(";", "%3B"));
                writer.WriteEndElement();
                writer.WriteStartElement("Title");
                WriteSafeXmlText(writer, DocumentInformation.Title.Replace(";", "%3B"));
                writer.WriteEndElement();
                writer.WriteStartElement("Subject");
                WriteSafeXmlText(writer, DocumentInformation.Subject.Replace(";", "%3B"));
                writer.WriteEndElement();
                writer.WriteStartElement("Keywords");
                WriteSafeXmlText(writer, DocumentInformation.Keywords.Replace(";", "%3B"));
                writer.WriteEndElement();
                writer.WriteStartElement("Creator");
                WriteSafeXmlText(writer, DocumentInformation.Creator.Replace(";", "%3B"));
                writer.WriteEndElement();
                writer.WriteStartElement("Producer");
                WriteSafeXmlText(writer, DocumentInformation.Producer.Replace(";", "%3B"));
                writer.WriteEndElement();
                // Dates use the sortable "s" pattern yyyy-MM-ddTHH:mm:ss, with no time-zone
                // offset.
                writer.WriteElementString("CreationDate", DocumentInformation.CreationDate.ToString("s", CultureInfo.CreateSpecificCulture("en-US")));
                writer.WriteElementString("ModDate", DocumentInformation.ModifyDate.ToString("s", CultureInfo.CreateSpecificCulture("en-US")));
            }
            // Closes the root element. The written document then always has one velbenia_info
            // root with outcode, errortext and any optional children.
            writer.WriteEndElement();

            // Closing releases the file so that the caller can read the result.
            writer.Flush();
            writer.Close();            
        }

        /// <summary>
        /// Returns the MD5 digest of input as 32 uppercase hex characters, two per byte from format
        /// X2. ASCII encoding turns every non-ASCII character into '?', so "é" and "?" give the
        /// same digest.
        /// </summary>
        public static string CalculateMD5Hash(string input)
        {
            // step 1, calculate MD5 hash from input
            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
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
        /// Returns the MD5 digest of the UTF-8 bytes of input as 32 uppercase hex characters.
        /// BitConverter gives pairs such as "9E-10-7D", and removing the dashes leaves "9E107D".
        /// For ASCII-only input the result equals CalculateMD5Hash; Main compares this form with
        /// the caller's token.
        /// </summary>
        public static string CalculateMD5Hash2(string input)
        {
            System.Security.Cryptography.MD5CryptoServiceProvider machine = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] bt = System.Text.Encoding.UTF8.GetBytes(input);
            byte[] resultado = machine.ComputeHash(bt);
            string macString = BitConverter.ToString(resultado);
            macString = macString.Replace("-", "");
            //guardo el resultado en su campo correspondiente
            return macString;
        }

        /// <summary>
        /// Arguments 0 to 4 are the mode, input file, output path, token and password file; indexes
        /// from 5 on depend on the mode. Only the one branch matching the mode runs. Exceptions
        /// outside the few try blocks end the process.
        /// </summary>
        static void Main(string[] args)
        {
            // The logger is tagged with the method name Main for every entry written below.
            CreateLogFiles.LogFile lf = new CreateLogFiles.LogFile("zaldavan.exe", "zaldavan", System.Reflection.MethodBase.GetCurrentMethod().Name);
            // stop windows fault
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                NativeMethods.SetErrorMode(ErrorModes.SEM_FAILCRITICALERRORS | ErrorModes.SEM_NOALIGNMENTFAULTEXCEPT | ErrorModes.SEM_NOGPFAULTERRORBOX | ErrorModes.SEM_NOOPENFILEERRORBOX);

            // Stays empty unless the debug dialog supplies a file. When set, that file is opened
            // with the shell after the mode branches, for example to view the produced PDF.
            string fileOpenAtEnd = "";
            // A single DEBUGDIALOG argument replaces the command line with the arguments the
            // dialog returns. Cancelling the dialog ends the run without output.
            if (args != null && args.GetLength(0) == 1 && args[0] == "DEBUGDIALOG")
            {
                DebugDialog dlg = new DebugDialog();
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.Cancel)
                {
                    return;
                }
                args = dlg.args;
                fileOpenAtEnd = dlg.fileOpenAtEnd;
            }
            // Every mode needs five positional arguments. An empty fifth argument means there is
            // no password file, as tested below.
            if (args == null || args.GetLength(0) < 5)
            {
                lf.WriteLog("Invalid arguments");
                WriteHelp();
                return;
            }

            string mode = args[0];
            string input_file = args[1];
            string outxml = args[2];
            // The token is compared further down with an MD5 hex digest. The value DEBUG12345
            // skips that comparison.
            string md5hashkey = args[3];
            string fileArguments = args[4];
            // Stays empty unless the password file decodes. Most modes pass it on to their PDF
            // loader.
            string sPass = "";

            // The paths are echoed and logged before the token check, so a rejected run still
            // leaves a log entry.
            Console.WriteLine("input file: \t" + input_file);
            Console.WriteLine("out file: \t" + outxml);

            lf.WriteLog(string.Format("Mode: {0}, in:{1}, out:{2}", mode, input_file, outxml));

            // The password file holds Base64 text. After decoding as UTF-8, the password sits
            // between a prefix and a suffix whose lengths equal those of the two fixed strings
            // below, and only the middle part is kept.
            if (fileArguments != "")
            {
                try
                {
                    string s1 = "";
                    using (StreamReader sr = new StreamReader(fileArguments, Encoding.UTF8))
                    {
                        s1 = sr.ReadToEnd();
                    }
                    // The file is deleted as soon as it is read and before decoding, so it is
                    // removed even when the Base64 decoding or the trimming fails.
                    File.Delete(fileArguments);
                    var bytes = Convert.FromBase64String(s1);
                    sPass = Encoding.UTF8.GetString(bytes);
                    int ch1 = ("k348gfnS487t23p3FR8$98&jjkF22k89498(=?$$%6j95349kgfi3450954i4").Length;
                    int ch2 = ("23R28R932kRH324908G&53098E4%$345HT8923HJ7812H9dfds9zcxkJTj12987R34-TRT213rq97r1237r").Length;
                    sPass = sPass.Substring(ch1, sPass.Length - ch1 - ch2);
                }
                catch (Exception ex)
                {
                    // On any failure the error is printed and the run continues. sPass stays empty
                    // if reading or decoding failed, or holds the whole decoded text if only the
                    // trimming failed.
                    Console.WriteLine("");
                    Console.WriteLine("Error getting password {0}", ex.Message);
                }
            }
            // Any token other than DEBUG12345 must equal the uppercase MD5 of the fixed prefix
            // followed by input_file exactly as typed. The same file named by a different path
            // therefore fails. Uppercasing the token makes the hex comparison case-insensitive.
            if (md5hashkey != "DEBUG12345")
            {
                string _hash2 = CalculateMD5Hash2("<SHARED_SECRET>" + input_file);
                md5hashkey = md5hashkey.ToUpper();
                if (_hash2 != md5hashkey)
                {
                    Console.WriteLine("");
                    Console.WriteLine("Security error");
                    // A mismatch stops the run before any mode work and without writing a result
                    // XML.
                    return;
                }
            }

            // This branch is a separate if, so the else-if chain below is still tested afterwards;
            // no branch there matches, and control reaches the end-of-run file opening. In this
            // mode outxml receives the PDF/A file itself, not an XML.
            if (mode == "SAVEASPDFA")
            {
                try
                {
                    File.Delete(outxml);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("");
                    Console.WriteLine("File delete error: {0}", ex.ToString());
                    return;
                }
                // Leer format
                string format = args[5];
                // Argument 5 names the PDF/A level and must be present, since indexing a missing
                // argument throws. An unknown value gives PDF/A-1b, the same as PDFA1b.
                PDFAFormat pdfaFormat = PDFAFormat.PDFA_1B;
                if (format == "PDFA1b")
                    pdfaFormat = PDFAFormat.PDFA_1B;
                else if (format == "PDFA2a")
                    pdfaFormat = PDFAFormat.PDFA_2A;
                else if (format == "PDFA2b")
                    pdfaFormat = PDFAFormat.PDFA_2B;
                else if (format == "PDFA2u")
                    pdfaFormat = PDFAFormat.PDFA_2U;
                else if (format == "PDFA3a")
                    pdfaFormat = PDFAFormat.PDFA_3A;
                else if (format == "PDFA3b")
                    pdfaFormat = PDFAFormat.PDFA_3B;
                else if (format == "PDFA3u")
                    pdfaFormat = PDFAFormat.PDFA_3U;

                // PDFOpen loads the source with the decoded password. The output document is built
                // fresh, so only what is copied below reaches it.
                PDFOpen pdfOpen = new PDFOpen();
                PDFFixedDocument pdfFixedDocument = new PDFFixedDocument();

                // The output stream is opened before loading. The catch below disposes it and
                // deletes the partial file.
                FileStream fs = System.IO.File.OpenWrite(outxml);
                try
                {
                    string strErrorPdf = "";
                    // Saving happens only when the source loads. strErrorPdf receives the load
                    // error text, which this branch does not print.
                    if (pdfOpen.LoadPDFFile(input_file, sPass, ref strErrorPdf))
                    {
                        // Fixed metadata is set on the new document instead of the source's, and
                        // an empty XMP metadata object is attached as well.
                        pdfFixedDocument.DocumentInformation = new PDFDocumentInformation();
                        pdfFixedDocument.DocumentInformation.Producer = "IxsaLix Capture (http://www.ixsalix.example)";
                        pdfFixedDocument.DocumentInformation.Title = "IxsaLix";
                        pdfFixedDocument.DocumentInformation.Author = "IxsaLix Capture, S.L.";
                        pdfFixedDocument.DocumentInformation.Subject = "IxsaLixExport";
                        pdfFixedDocument.DocumentInformation.Keywords = "IxsaLix";
                        pdfFixedDocument.DocumentInformation.Creator = "IxsaLix Capture (http://www.ixsalix.example)";
                        pdfFixedDocument.XmpMetadata = new PDFXmpMetadata();

                        // Only page index 0 is copied, so the output has a single page whatever
                        // the source's page count.
                        PDFPage page = pdfOpen.m_PdfFile.ExtractPage(0);

                        pdfFixedDocument.Pages.Add(page);
                        // The ICC profile is read from rgb.icc in the directory of the entry
                        // executable. If that file is missing, the open throws and the catch
                        // removes the output.
                        FileStream fileStream = new FileStream((new FileInfo(System.Reflection.Assembly.GetEntryAssembly().Location)).Directory.ToString() + "\\rgb.icc", FileMode.Open, FileAccess.Read, FileShare.Read) { Position = 0 };

                        PDFIccColorSpace outputIntentProfile = new PDFIccColorSpace();
                        // The buffer is sized from the file length and filled by a single Read
                        // call.
                        byte[] destinationProfile = new byte[fileStream.Length];
                        fileStream.Read(destinationProfile, 0, destinationProfile.Length);
                        outputIntentProfile.IccProfile = destinationProfile;

                        // The output intent embeds that profile under type GTS_PDFA1 and becomes
                        // the document's only output intent.
                        PDFOutputIntent pdfOutputIntent = new PDFOutputIntent();
                        pdfOutputIntent.Type = PDFOutputIntentType.GTS_PDFA1;
                        pdfOutputIntent.Info = "sRGB IEC61966-2.1";
                        pdfOutputIntent.OutputConditionIdentifier = "Custom";
                        pdfOutputIntent.DestinationOutputProfile = outputIntentProfile;

                        // add the output intent to the document
                        pdfFixedDocument.OutputIntents = new PDFOutputIntentCollection();
                        pdfFixedDocument.OutputIntents.Add(pdfOutputIntent);

                        lf.WriteLog("Saving pdfa");
                        // PDFAFormatter writes the document to fs at the chosen conformance level,
                        // after which both streams are closed.
                        PDFAFormatter.Save(pdfFixedDocument, fs, pdfaFormat);
                        fs.Flush();
                        fs.Dispose();
                        fileStream.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    // Any failure from loading onwards closes the output, deletes it and ends the
                    // run, so no partial PDF/A file is left.
                    fs.Dispose();
                    File.Delete(outxml);
                    Console.WriteLine("");
                    Console.WriteLine("error: {0} - {0}", ex.ToString());
                    return;
                }                
            }

            // Removes any previous output, then has PDFTGenerator build a PDF from input_file into
            // outxml. A failed delete ends the run.
            if (mode == "GENERATEPDFT")
            {
                try
                {
                    File.Delete(outxml);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("");
                    Console.WriteLine("File delete error: {0}", ex.ToString());
                    return;
                }
                PDFTGenerator pdfg = new PDFTGenerator();
                pdfg.DoGeneratePDFt(input_file, outxml, sPass);
            }
            else if (mode == "JOINPDFT")
            {
                try
                {
                    File.Delete(outxml);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("");
                    Console.WriteLine("File delete error: {0}", ex.ToString());
                    return;
                }
                // Same preparation as GENERATEPDFT, but PDFTJoinPages does the work.
                PDFTJoinPages pdfg = new PDFTJoinPages();
                pdfg.DoGeneratePDFt(input_file, outxml, sPass);
            }
            else if (mode == "JOINPDFS")
            {
                // Every argument from index 5 on is an input PDF; with exactly five arguments the
                // list is empty. PDFMergeFiles receives that list together with input_file and
                // outxml.
                string[] files = new string[args.GetLength(0) - 5];
                for (int i = 5; i < args.GetLength(0); i++)
                {
                    files[i - 5] = args[i];
                }
                PDFMergeFiles pdfMerge = new PDFMergeFiles();
                pdfMerge.DoMergePDF(files, input_file, outxml);
            }
            else if (mode == "JOINPDFS2")
            {
                // Appends the PDFs named from index 5 on, in order, and saves the merged result
                // over input_file, which serves as the output path here.
                PDFMerger m = new PDFMerger();
                for (int i = 5; i < args.GetLength(0); i++)
                {
                    m.AppendFile(args[i]);
                }
                m.Save(input_file);
                // The merged file is reopened and each page canvas is compressed and closed. The
                // result is saved beside it with _2.pdf appended, so merged.pdf gives
                // merged.pdf_2.pdf.
                PDFFixedDocument doc = new PDFFixedDocument(input_file);
                for (int i = 0; i < doc.Pages.Count; i++)
                {
                    doc.Pages[i].Canvas.CompressAndClose();
                }
                doc.Save(input_file +"_2.pdf");
            }
            else if (mode == "MERGEPDF")
            {
                // Argument 5 is a second PDF, passed with input_file and outxml to the two-file
                // overload of DoMergePDF.
                string _pdfFile = args[5];
                PDFMergeFiles pdfMerge = new PDFMergeFiles();
                pdfMerge.DoMergePDF(input_file, _pdfFile, outxml);
            }
            else if (mode == "EXTRACT_IMAGES")
            {
                ImageExtractor ie = new ImageExtractor();
                // Optional arguments are positional. To set a later one, every earlier one must be
                // given. The resolution limits need both arguments 11 and 12, and the resize widths
                // both 13 and 14.
                int extractText = 1;
                // Parsed with Convert.ToInt32, so non-numeric text throws FormatException and ends
                // the run. Defaults to 1.
                if (args.GetLength(0) > 5)
                    extractText = Convert.ToInt32(args[5]);
                string resultXml = "";
                // Without argument 6 the result path stays empty, and the WriteOutXml call after
                // extraction then only prints a delete error.
                if (args.GetLength(0) > 6)
                    resultXml = args[6];

                string pagesToExtract = "";
                if (args.GetLength(0) > 7)
                {
                    pagesToExtract = args[7];
                }

                bool extractOriginalPages = false;
                // This flag and the ones below are on only for the exact text "1"; values such as
                // "true" leave them off.
                if (args.GetLength(0) > 8 && args[8] == "1")
                    extractOriginalPages = true;

                string minCharacters = "0";
                // minCharacters and maxFont stay strings until the call below, so a bad value
                // throws there.
                if (args.GetLength(0) > 9)
                    minCharacters = args[9];

                // Text in a larger font is left out, with 80 as the default.
                string maxFont = "80";
                if (args.GetLength(0) > 10)
                    maxFont = args[10];

                int maxResolution = 0;
                int maxResolutionResizeTo = 0;
                // Both values are read only when argument 12 exists. With argument 11 alone the
                // limit stays 0.
                if (args.GetLength(0) > 12)
                {
                    maxResolution = Convert.ToInt32(args[11]);
                    maxResolutionResizeTo = Convert.ToInt32(args[12]);
                }

                int resizeimagesbiggerthan_width = 0;
                int resizeimagesbiggerthan_newwidth = 0;
                if (args.GetLength(0) > 14)
                {
                    // Likewise needs argument 14 to exist. When it is absent, 0 is passed for both
                    // values.
                    resizeimagesbiggerthan_width = Convert.ToInt32(args[13]);
                    resizeimagesbiggerthan_newwidth = Convert.ToInt32(args[14]);
                }

                bool omitTextOutsideCanvas = false;
                if (args.GetLength(0) > 15 && args[15] == "1")
                    omitTextOutsideCanvas = true;

                bool omitTransparent = false;
                if (args.GetLength(0) > 16 && args[16] == "1")
                    omitTransparent = true;

                bool omitHidden = false;
                if (args.GetLength(0) > 17 && args[17] == "1")
                    omitHidden = true;


                // ExtractImages receives every option plus the decoded password. A result XML with
                // code 0 is written only when it returns true, so a false return leaves no result
                // file from this branch.
                if (ie.ExtractImages(input_file, outxml, extractText, resultXml, pagesToExtract, extractOriginalPages,
                    Convert.ToInt32(minCharacters), Convert.ToInt32(maxFont), sPass, maxResolution, maxResolutionResizeTo, resizeimagesbiggerthan_width, resizeimagesbiggerthan_newwidth, omitTextOutsideCanvas, omitTransparent, omitHidden)) // pwd
                {
                    WriteOutXml(0, resultXml, "");
                }
            }
            else if (mode == "CHECK_ISPDF")
            {
                if (args.GetLength(0) < 4)
                {
                    WriteHelp();
                    return;
                }
                ImageExtractor ie = new ImageExtractor();
                // The integer from CheckIsPdf becomes the outcode directly. Codes 1 and 2 are also
                // logged by WriteOutXml, with empty text.
                WriteOutXml(ie.CheckIsPdf(input_file, sPass), outxml, "");
            }
            else if (mode == "CHECK_HAS_TEXT")
            {
                if (args.GetLength(0) < 4)
                {
                    WriteHelp();
                    return;
                }
                // These ref values start as defaults that CheckHasText may overwrite. The page and
                // word counts start at -1, so -1 in the output means the check did not set them.
                bool bSingleImageFitCanvas = false;
                int nPdfImageResolution = 0;
                bool hasText = false;
                int numPages = -1;
                int numWords = -1;
                ImageExtractor ie = new ImageExtractor();
                int returnCode = ie.CheckHasText(input_file, sPass, ref bSingleImageFitCanvas, ref nPdfImageResolution, ref hasText, ref numPages, ref numWords);
                // Each pair becomes one child element of velbenia_info, for example
                // <NumPages>3</NumPages>.
                string[,] additionalNodes = new string[,] { { "Singleimagefitcanvas", bSingleImageFitCanvas ? "true" : "false" }, { "SingleImageResolution", nPdfImageResolution.ToString() }, { "HasText", hasText ? "true" : "false" }, { "NumPages", numPages.ToString() }, { "NumWords", numWords.ToString() } };
                WriteOutXml(returnCode, outxml, "", additionalNodes);
            }
            else if (mode == "CHECK_TYPE")
            {
                if (args.GetLength(0) < 4)
                {
                    WriteHelp();
                    return;
                }
                bool bSingleImageFitCanvas = false;
                int nPdfImageResolution = 0;
                bool hasText = false;
                int numPages = 0;
                // Stays null unless CheckIsPdfImage sets it; only then is the
                // PdfDocumentInformation block written.
                PDFDocumentInformation di = null;
                string errortext = "";
                ImageExtractor ie = new ImageExtractor();
                bool bMRCcompression = false;
                int returnCode = ie.CheckIsPdfImage(input_file, sPass, ref errortext, ref bSingleImageFitCanvas, ref nPdfImageResolution, ref hasText, ref di, ref numPages, ref bMRCcompression);
                string[,] additionalNodes = new string[,] { { "Singleimagefitcanvas", bSingleImageFitCanvas ? "true" : "false" }, { "SingleImageResolution", nPdfImageResolution.ToString() }, { "HasText", hasText ? "true" : "false" }, { "NumPages", numPages.ToString() }, { "MRCcompression", bMRCcompression ? "true" : "false" } };
                // Unlike CHECK_HAS_TEXT, this branch passes the check's error text into the result
                // and reports MRC compression instead of a word count.
                WriteOutXml(returnCode, outxml, errortext, additionalNodes, di);
            }
            else if (mode == "EXTRACT_TEXT")
            {
                // Arguments 5 to 7 (page list and the horizontal and vertical resolution) are
                // required. The resolutions must be integers.
                if (args.GetLength(0) < 8)
                {
                    WriteHelp();
                    return;
                }
                // The page list is passed as given and interpreted by PDFExtractText.
                string pagesToExtract = args[5];
                string resX = args[6];
                string resY = args[7];
                string resultXml = "";
                if (args.GetLength(0) > 8)
                {
                    resultXml = args[8];
                }

                bool omitTextOutsideCanvas = false;
                if (args.GetLength(0) > 9)
                {
                    omitTextOutsideCanvas = args[9] == "1";
                }

                bool omitTransparent = false;
                if (args.GetLength(0) > 10)
                {
                    omitTransparent = args[10] == "1";
                }
                
                bool omitHidden = false;
                if (args.GetLength(0) > 11)
                {
                    omitHidden = args[11] == "1";
                }

                string minCharacters = "0";
                if (args.GetLength(0) > 12)
                    minCharacters = args[12];

                string maxFont = "80";
                if (args.GetLength(0) > 13)
                    maxFont = args[13];

                double scaleFactor = 0;
                // Invariant-culture parsing reads 1.5 with a dot on any system locale. 0 is passed
                // when the argument is absent.
                if (args.GetLength(0) > 14)
                    scaleFactor = double.Parse(args[14], System.Globalization.CultureInfo.InvariantCulture);

                PDFExtractText pdfExtractText = new PDFExtractText();

                // As with image extraction, code 0 is written to resultXml only when this returns
                // true.
                if (pdfExtractText.ExtractText(input_file, outxml, resultXml, pagesToExtract, Convert.ToInt32(resX), Convert.ToInt32(resY),
                    Convert.ToInt32(minCharacters), Convert.ToInt32(maxFont), scaleFactor, sPass, omitTextOutsideCanvas, omitTransparent, omitHidden))
                {
                    WriteOutXml(0, resultXml, "");
                }
            }
            else if (mode == "EXTRACT_PAGES")
            {
                if (args.GetLength(0) < 8)
                {
                    WriteHelp();
                    return;
                }
                string pagesToExtract = args[5];
                string pageFrom = args[6];
                string pageTo = args[7];
                string resultXml = "";
                if (args.GetLength(0) > 8)
                {
                    resultXml = args[8];
                }
                // Passed on as text, "false" when argument 9 is absent. ExtractPages interprets
                // it.
                string removeUnusedResources = "false";
                if (args.GetLength(0) > 9)
                {
                    removeUnusedResources = args[9];
                }
                PDFExtractPages pdfExtractPages = new PDFExtractPages();
                if (pdfExtractPages.ExtractPages(input_file, outxml, resultXml, pagesToExtract, sPass, removeUnusedResources))
                {
                    WriteOutXml(0, resultXml, "");
                }
            }
            else if (mode == "EXTRACT_ATTACHMENTS")
            {
                if (args.GetLength(0) < 6)
                {
                    WriteHelp();
                    return;
                }
                // Argument 5 is the target path, handed to ExtractAttachments together with the
                // input, the output XML path and the password.
                string path = args[5];
                PDFAttachments pdfAttachments = new PDFAttachments();
                pdfAttachments.ExtractAttachments(input_file, outxml, path, sPass);
            }
            else if (mode == "ORIENTATE_PDF")
            {
                if (args.GetLength(0) < 4)
                {
                    WriteHelp();
                    return;
                }
                // PDFOrientate opens input_file with the decoded password and writes to outxml.
                PDFOrientate pdfOrientate = new PDFOrientate();
                pdfOrientate.DoOrientatePDF(input_file, outxml, sPass);
            }
            else if (mode == "SETFASTWEBVIEW")
            {
                if (args.GetLength(0) < 4)
                {
                    WriteHelp();
                    return;
                }
            }
            else if (mode == "SETPASSWORD")
            {
                // A password is required here; without one the usage text is printed.
                if (args.GetLength(0) < 4 || sPass == "")
                {
                    WriteHelp();
                    return;
                }
                string srcPdf = input_file;
                string targetPdf = outxml;
                try
                {
                    // The output is encrypted with 256-bit AES. sPass becomes the user password
                    // that opens the file, and a fixed owner password is set. The source is loaded
                    // without a password, and any failure only prints the exception message.
                    PDFAesSecurityHandler securityHandler = new PDFAesSecurityHandler();
                    securityHandler.KeySize = 256;
                    securityHandler.UseEnhancedPasswordValidation = true;
                    securityHandler.UserPassword = sPass;
                    securityHandler.OwnerPassword = "<SHARED_SECRET>";

                    PDFFixedDocument doc = new PDFFixedDocument(srcPdf);
                    doc.Save(targetPdf, securityHandler);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Exception {0}", ex.Message);
                }
            }
            else if (mode == "GET_DOC_INFO")
            {
                // On a successful load, PdfInfo writes its details to outxml plus .info.xml, so
                // r.xml gives r.xml.info.xml. On failure, outcode 1 with the load error goes to
                // outxml itself and to the log.
                PDFOpen pdfOpen = new PDFOpen();
                string strErrorPdf = "";
                if (pdfOpen.LoadPDFFixedDocument(input_file, sPass, ref strErrorPdf))
                {
                    PdfInfo pdfi = new PdfInfo();
                    pdfi.FillPdfInfo(pdfOpen, outxml + ".info.xml");
                }
                else
                {
                    WriteOutXml(1, outxml, strErrorPdf);
                }
            }
            else if (mode == "SET_DOC_INFO")
            {
                // Indexes 5 to 10 carry the author, title, subject, keywords, creator and producer
                // in that order. Fewer than 11 arguments ends the run with a console message.
                if(args.GetLength(0) < 11)
                {
                    Console.WriteLine("Invalid parameters");
                    return;
                }
                string author = args[5];
                string title = args[6];
                string subject = args[7];
                string keywords = args[8];
                string creator = args[9];
                string producer = args[10];

                // An empty value leaves the field as it is; "NULL" clears it.
                PDFFixedDocument doc = new PDFFixedDocument(input_file);
                if (author != "") doc.DocumentInformation.Author = author == "NULL" ? "" : author;
                if (title != "") doc.DocumentInformation.Title = title == "NULL" ? "" : title;
                if (subject != "") doc.DocumentInformation.Subject = subject == "NULL" ? "" : subject;
                if (keywords != "") doc.DocumentInformation.Keywords = keywords == "NULL" ? "" : keywords;
                if (creator != "") doc.DocumentInformation.Creator = creator == "NULL" ? "" : creator;
                if (producer != "") doc.DocumentInformation.Producer = producer == "NULL" ? "" : producer;
                // The source was opened without a password, and the updated document is saved to
                // outxml.
                doc.Save(outxml);
            }
            else if (mode == "DIGITALSIGNATURE_SIGN_PDF")
            {
                if (args.GetLength(0) < 4)
                {
                    WriteHelp();
                    return;
                }
                DigitalSignature digitalSignature = new DigitalSignature();
                // SignPdf receives only the input and output paths.
                digitalSignature.SignPdf(input_file, outxml);

            }
            else if (mode == "EDIT_PDF")
            {
                if (args.GetLength(0) < 4)
                {
                    WriteHelp();
                    return;
                }
                PDFEdit pdfEdit = new PDFEdit();
                // Edit receives only the input and output paths.
                pdfEdit.Edit(input_file, outxml);
            }
            else if (mode == "GENERATE_MULTIPAGE_TIFF")
            {
                // Here input_file is an XML job description, not a PDF. It gives the output TIFF
                // path, the compression name and one srcimage path per page.
                string outputfilename="";
                string tiffformat = "LZW";
                XmlTextReader reader = null;
                XmlDocument doc = null;
                reader = new XmlTextReader(input_file);
                // With no resolver, external DTDs and entities referenced by the job file are not
                // fetched.
                reader.XmlResolver = null;
                doc = new XmlDocument();
                reader.WhitespaceHandling = WhitespaceHandling.None;
                doc.Load(reader);

                XmlNode nodeOutFile = doc.SelectSingleNode("//velbenia/document/outputfilename");
                if (nodeOutFile == null)
                {
                    Console.WriteLine("No input docoutputfilename node");
                    return;
                }
                outputfilename = nodeOutFile.InnerText;

                // The colorcomp node overrides the LZW default. A missing node ends the run with
                // the same console message as a missing output name.
                nodeOutFile = doc.SelectSingleNode("//velbenia/document/colorcomp");
                if (nodeOutFile == null)
                {
                    Console.WriteLine("No input docoutputfilename node");
                    return;
                }
                tiffformat = nodeOutFile.InnerText;

                Console.WriteLine("Generating tiff: " + outputfilename);

                XmlNodeList pages = doc.SelectNodes("//velbenia/pages/page");
                if (pages == null)
                {
                    Console.WriteLine("No input pages");
                    return;
                }

                XmlNode nodeInDir = doc.SelectSingleNode("//velbenia/document/installationdir");
                if (nodeInDir != null)
                {
                    string installDir = nodeInDir.InnerText;
                }

                List<byte[]> tifImageData = new List<byte[]>();
                List<string> tifImageDataPaths = new List<string>();
                // A page without a srcimage attribute throws here. Reading each image's bytes also
                // fails early on a missing file, while MergeTiff itself is given the paths in page
                // order.
                foreach (XmlNode page in pages)
                {
                    string fileImageData = page.Attributes["srcimage"].Value;
                    tifImageData.Add(System.IO.File.ReadAllBytes(fileImageData));
                    tifImageDataPaths.Add(fileImageData);
                }

                // MergeTiff combines the page images into one multipage TIFF with the requested
                // compression, and the bytes are written over outputfilename.
                byte[] mergedTiff = TiffHelper.MergeTiff(tiffformat, tifImageDataPaths.ToArray());
                System.IO.File.WriteAllBytes(outputfilename, mergedTiff);

            }
            else if (mode == "REPLACE_PDF_TEXT")
            {
                // Argument 5 must be present; indexing a missing argument throws.
                string replaceXmlFile = args[5];

                // The sixth argument is the XML file whose replace and hide lists drive the edit;
                // the input file is read only by ReplaceText.
                XmlDocument replaceDoc = new XmlDocument();
                replaceDoc.Load(replaceXmlFile);

                Console.WriteLine("Replacing text on PDF: " + input_file);

                List<Tuple<double, double, double, double>> hideList = new List<Tuple<double, double, double, double>>();
                List<Tuple<string, string>> replaceList = new List<Tuple<string, string>>();

                // In each replace element, s is the text to find and d its replacement. A missing
                // attribute throws.
                XmlNodeList repls = replaceDoc.SelectNodes("//velbenia/replaces/replace");
                if (repls != null)
                {
                    foreach (XmlNode replaceNode in repls)
                    {
                        replaceList.Add(new Tuple<string, string>(replaceNode.Attributes["s"].Value, replaceNode.Attributes["d"].Value));
                    }
                }

                XmlNodeList hides = replaceDoc.SelectNodes("//velbenia/hides/hide");
                if (hides != null)
                {
                    foreach (XmlNode hideNode in hides)
                    {

                        // Hide rectangles are read as x, y, sx and sy with the invariant culture,
                        // so 12.5 must be written with a dot.
                        hideList.Add(new Tuple<double, double, double, double>(Convert.ToDouble(hideNode.Attributes["x"].Value, CultureInfo.InvariantCulture), Convert.ToDouble(hideNode.Attributes["y"].Value, CultureInfo.InvariantCulture),
                                                                                 Convert.ToDouble(hideNode.Attributes["sx"].Value, CultureInfo.InvariantCulture), Convert.ToDouble(hideNode.Attributes["sy"].Value, CultureInfo.InvariantCulture)));
                    }
                }
                PDFReplaceText.ReplaceText(input_file, outxml, replaceList, hideList);
                // Returning here skips the end-of-run file opening.
                return;
            }
            else if (mode == "ADD_GCLA_TO_PDF")
            {
                // Arguments 5 to 8 give the text, x, y and measure unit, and all four must be
                // present.
                string _gclaText = args[5];
                string _x = args[6];
                string _y = args[7];
                string _measureUnits = args[8];


                if (args.GetLength(0) < 7)
                {
                    WriteHelp();
                    return;
                }
                PDFOpen _pdfSource = new PDFOpen();
                string strErrorPdf = "";
                // The source opens with an empty password, and only its first page is drawn on.
                bool bRes = _pdfSource.LoadPDFFixedDocument(input_file, "", ref strErrorPdf);
                if (!bRes)
                {
                    Console.WriteLine(strErrorPdf);
                    return;
                }
                if (_pdfSource.m_PdfFixedDoc.Pages.Count == 0)
                {
                    Console.WriteLine("Source file don't have pages.");
                    return;
                }
                PDFPage sourcePage = _pdfSource.m_PdfFixedDoc.Pages[0];


                // An empty x or y keeps the value 200. Non-empty values are parsed with the
                // invariant culture.
                double x = 200;
                double y = 200;
                if (_x != "")
                    x = double.Parse(_x, CultureInfo.InvariantCulture);
                if (_y != "")
                    y = double.Parse(_y, CultureInfo.InvariantCulture);
                // For PixelsPerCentimeter both coordinates are multiplied by 2.54, so 100 becomes
                // 254. Any other unit leaves them as given.
                if (_measureUnits == "PixelsPerCentimeter")
                {
                    x *= 2.54;
                    y *= 2.54;
                }

                // The Unicode font is initialised before DrawHOCR draws the text at x, y on the
                // first page. The file is saved to outxml only when drawing reports success.
                PDFTGenerator.init_unicode_font();
                if (PDFTGenerator.DrawHOCR(sourcePage, _gclaText, x, y, 0, 0, 0, 0, 0, 0))
                {
                    _pdfSource.m_PdfFixedDoc.Save(outxml);
                }
                return;
            }
            // Reached after most modes. A file set by the debug dialog is opened, and a missing
            // one only shows a message box.
            if(fileOpenAtEnd!="" && fileOpenAtEnd!=null)
            {
                if (!File.Exists(fileOpenAtEnd))
                {
                    MessageBox.Show("File doesn't exist " + fileOpenAtEnd, "MESSAGE ONLY ON DEBUG");
                    return;
                }
                System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo(fileOpenAtEnd);
                // With UseShellExecute, Windows picks the program registered for the file type, so
                // a document path opens as well as an executable.
                startInfo.UseShellExecute = true;
                System.Diagnostics.Process.Start(startInfo);
            }
        }
    }
}
