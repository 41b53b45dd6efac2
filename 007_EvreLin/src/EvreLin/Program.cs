/*
 * Command-line entry point that checks a hash-based token for the input path, then either builds a
 * multipage TIFF from an XML job file or repairs a TIFF, and reports the outcome in a small XML
 * result file. Arguments are mode, input path, result XML path, token and, for FIX_TIFF, the
 * output TIFF path. Both modes hand the work to MultipageTiff and turn its result into outcode 0
 * or 1 through WriteOutXml. Early exits for bad arguments, a bad token or missing job nodes only
 * print or log and write no result file.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace EvreLin
{
    class Program
    {

        /// <summary>
        /// Replaces outxml with a root velbenia_info element carrying nCode as its outcode
        /// attribute, an errortext child and one child per row of additionalNodes, where column 0
        /// is the element name and column 1 its text. If the old file cannot be deleted or the new
        /// one created, it prints the error and writes nothing.
        /// </summary>
        private static void WriteOutXml(int nCode, string outxml, string errorText, string[,] additionalNodes = null)
        {
            XmlTextWriter write;

            try
            {
                // File.Delete does not throw when the file is simply absent, so only real
                // failures, such as a missing folder or a locked file, end the method here.
                System.IO.File.Delete(outxml);
            }
            catch (Exception ex)
            {
                Console.WriteLine("");
                Console.WriteLine("File delete error: {0}", ex.ToString());
                return;
            }

            write = null;
            try
            {
                // A null encoding makes XmlTextWriter write UTF-8; WriteStartDocument is never
                // called, so the file has no XML declaration.
                write = new XmlTextWriter(outxml, null);

            }
            catch (Exception exc)
            {
                Console.WriteLine("");
                Console.WriteLine("Cannot create outxml " + outxml, exc.ToString());
                return;
            }

            write.WriteStartElement("velbenia_info");
            write.WriteAttributeString("outcode", nCode.ToString());
            write.WriteElementString("errortext", errorText);

            if (additionalNodes != null)
            {
                for (int i = 0; i < additionalNodes.GetLength(0); i++)
                {
                    write.WriteElementString(additionalNodes[i, 0], additionalNodes[i, 1]);
                }
                
            }


            write.WriteEndElement();
            write.Flush();
            write.Close();

        }
        static void Main(string[] args)
        {
            // File logging happens only if an EvreLin.exe folder exists under the log root;
            // otherwise messages only reach the console.
            var log = new CreateLogFiles.LogFile("EvreLin.exe",  "EvreLin",  MethodBase.GetCurrentMethod().Name);

            // Four arguments are the minimum for every mode; FIX_TIFF checks for a fifth below.
            if (args == null || args.GetLength(0) < 4)
            {
                log.WriteLog( "Invalid arguments");
                WriteHelp();
                return;
            }

            string mode = args[0];
            string inputFileName = args[1];
            string outputxml = args[2];
            string securitycheck = args[3];


            //ejemplo: EvreLin.exe FIX_TIFF “entrada.tif” "C:\tmp\salida.xml” “salida.tif” “SEGURU”


            if (securitycheck != "DEBUG12345")
            {
                // Unless the fixed debug value is passed, the token must equal the MD5 of a
                // constant prefix plus the input path as uppercase hex, so the token's letter case
                // does not matter. The path is hashed exactly as typed, so the same file written
                // another way needs a different token.
                string hash = CalculateMD5Hash2("SECURITY_SALT_PLACEHOLDER" + inputFileName);
                securitycheck = securitycheck.ToUpper();

                if (hash!=securitycheck)
                {
                    Console.WriteLine("");
                    Console.WriteLine("Security error");
                    // A failed check leaves no result XML.
                    return;
                }
            }
        

            // Modes are matched case-sensitively; any other mode does nothing and writes no result
            // XML.
            if (mode == "GENERATE_MULTIPAGE_TIFF")
            {
                string outfilename = "";
                string colorcomp = "LZW";

                XmlTextReader xmlReader = null;
                XmlDocument xmlDoc = null;
                // XmlResolver is set to null so external resources referenced by the job file are
                // not fetched while loading.
                xmlReader = new XmlTextReader(inputFileName);
                xmlReader.XmlResolver = null;
                xmlDoc = new XmlDocument();
                xmlReader.WhitespaceHandling = WhitespaceHandling.None;
                xmlDoc.Load(xmlReader);

                // The three document nodes below are required and each absence stops the run
                // without a result XML; XPath names are case-sensitive, so JpgQuality must match
                // exactly.
                XmlNode nodeOutputfilename = xmlDoc.SelectSingleNode("//velbenia/document/outputfilename");
                if (nodeOutputfilename == null)
                {
                    Console.WriteLine("No input docoutputfilename node");
                    return;
                }
                else
                {
                    outfilename = nodeOutputfilename.InnerText;
                }

                
                XmlNode nodeColorComp = xmlDoc.SelectSingleNode("//velbenia/document/colorcomp");
                if (nodeColorComp == null)
                {
                    Console.WriteLine("No input docoutputfilename node");
                    return;
                }
                else
                {
                    colorcomp = nodeColorComp.InnerText;
                }

                XmlNode nodeJpgQuality = xmlDoc.SelectSingleNode("//velbenia/document/JpgQuality");
                if (nodeJpgQuality == null)
                {
                    Console.WriteLine("No input docoutputfilename node");
                    return;
                }

                // int.Parse throws FormatException for a non-integer value.
                int iJpgQuality = int.Parse(nodeJpgQuality.InnerText);

                Console.WriteLine("Generating tiff: "+outfilename);

                XmlNodeList nodes = xmlDoc.SelectNodes("//velbenia/pages/page");
                if (nodes == null)
                {
                    Console.WriteLine("No input pages");
                    return;
                }
                
                string installationDir = "";
                // installationdir is optional; when empty, magick.exe is looked for as a relative
                // path, and it is needed only if an input has OJPEG pages.
                var instNode = xmlDoc.SelectSingleNode("//velbenia/document/installationdir");
                if (instNode != null)
                {
                    installationDir = instNode.InnerText;
                }


                System.Collections.Generic.List<string> srcImages = new System.Collections.Generic.List<string>();
                foreach (XmlNode node in nodes)
                {
                    // Each page element must carry a srcimage attribute; pages are merged in
                    // document order.
                    string src = node.Attributes["srcimage"].Value;
                    srcImages.Add(src);
                }


                var result = MultipageTiff.MergeTiffs(colorcomp, iJpgQuality, installationDir, srcImages.ToArray());
                byte[] byteImage = result.ByteImage;
                string error = result.Error;

                // MergeTiffs signals failure only through a non-null error, so the output TIFF is
                // written solely on success.
                if (error != null)
                {
                    Console.WriteLine("Error MERGE TIFF: "+ error);
                    WriteOutXml(1, outputxml, error, null);
                    return;
                }
                else
                {
                    System.IO.File.WriteAllBytes(outfilename, byteImage);
                    WriteOutXml(0, outputxml, "", null);
                    return;
                }

            }
            else if (mode=="FIX_TIFF")
            {
                if (args == null || args.GetLength(0) < 5)
                {
                    log.WriteLog("Invalid arguments");
                    WriteHelp();
                    return;
                }
                string outputFileName = args[4];

                // croppedOutput is true, so pages damaged partway keep their readable rows; the
                // per-page details reach the console only, not the result XML.
                var result = MultipageTiff.FixTiff(inputFileName, outputFileName, true);
                bool success = result.Success;
                string message = result.Message;
                int recoveredPages = result.RecoveredPages;
                string details = result.Details;

                if (success)
                {
                    Console.WriteLine($"¡OK! {recoveredPages} página(s) recuperadas. Reporte:\n{details}");
                    WriteOutXml(0, outputxml, "", null);
                }
                else
                {
                    Console.WriteLine($"Error: {message}\n{details}");
                    WriteOutXml(1, outputxml, message, null);
                }
            }

        }
   


        static void WriteHelp()
        {
            var assembly = Assembly.Load(Assembly.GetExecutingAssembly().FullName);
            var attributes = assembly.GetCustomAttributes(true);
            foreach (var attribute in attributes)
            {
                if (attribute is AssemblyTitleAttribute)
                    Console.WriteLine("Assembly Title: \t" + ((AssemblyTitleAttribute)attribute).Title);
                if (attribute is AssemblyDescriptionAttribute)
                    Console.WriteLine("Assembly Description: \t" + ((AssemblyDescriptionAttribute)attribute).Description);
                if (attribute is AssemblyCopyrightAttribute)
                    Console.WriteLine("Assembly Copyright: \t" + ((AssemblyCopyrightAttribute)attribute).Copyright);
            }
            Console.WriteLine("Assembly Version: \t" + Assembly.GetExecutingAssembly().GetName().Version?.ToString());
            Console.WriteLine("");
            Console.WriteLine("usage:");
            Console.WriteLine("EvreLin.exe [mode] [input file] [result xml] [securitycheck]");
        }
        /// <summary>
        /// Returns the MD5 of the UTF-8 bytes as 32 uppercase hex digits: BitConverter yields pairs
        /// such as 0A-FF, and removing the hyphens gives 0AFF.
        /// </summary>
        public static string CalculateMD5Hash2(string input)
        {
            MD5 md5 = new MD5CryptoServiceProvider();
            byte[] inputBytes = Encoding.UTF8.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);
            return BitConverter.ToString(hash).Replace("-", "");
        }


    }
}
