/*
 * Converts a mail message file between Outlook MSG and EML formats based on command-line
 * arguments, then reports the outcome in a small XML status file. Main reads the input path, the
 * output path, an optional status-file path and an optional conversion type. It runs the MailBee
 * converter, then calls WriteOutXml with code 0 on success or code 1 plus the exception message on
 * failure.
 */
using MailBee.Outlook;
using System;
using System.Xml;
using System.IO;

namespace LanraNex
{
    class Program
    {
        /// <summary>
        /// Writes a root element with an outcode attribute, an errortext child, and one child per
        /// row of additionalNodes, where column 0 is the element name and column 1 is its text.
        /// </summary>
        public static void WriteOutXml(int nCode,string outxml,string errorText,string[,] additionalNodes=null)
        {
            XmlTextWriter xtw;
    
            try
            {
                // Any existing status file is removed first; if deletion throws, for example on an
                // empty path, the error is printed and nothing is written.
                System.IO.File.Delete(outxml);
            }
            catch (Exception ex)
            {
                Console.WriteLine("");
                Console.WriteLine("File delete error: {0}", ex.ToString());
                return;
            }


            xtw = null;
            try
            {
                // A null encoding makes XmlTextWriter write UTF-8.
                xtw = new XmlTextWriter(outxml, null);
            }
            catch (Exception ex)
            {
                Console.WriteLine("");
                Console.WriteLine("Cannot create outxml {0} {1}", outxml, ex.ToString());
                return;
            }
            xtw.WriteStartElement("chonooutlookconverter_info");
            xtw.WriteAttributeString("outcode", nCode.ToString());
            xtw.WriteElementString("errortext", errorText);

            if (additionalNodes != null)
            {
                for (int ii = 0; ii < additionalNodes.GetLength(0); ii++)
                {
                    xtw.WriteElementString(additionalNodes[ii,0], additionalNodes[ii, 1]);
                }
            }

            xtw.WriteEndElement();
            xtw.Flush();
            xtw.Close();


        }


        static void Main(string[] args)
        {
            string strOutXml;

            string strConvertType ;
   

            //convert msg to eml
            if (args==null || args.GetLength(0) < 2)
            {
                Console.WriteLine("Invalid arguments");
                return;
            }

            string strIn = args[0];
            string strOut = args[1];

            strOutXml = "";
            // Any fourth argument other than exactly EmlToMsg, including a different letter case,
            // falls back to MSG-to-EML.
            strConvertType = "MsgToEml";
            if (args.GetLength(0) > 2) strOutXml = args[2];
            if (args.GetLength(0) > 3) strConvertType = args[3];


            try
            {
                MailBee.Global.LicenseKey = "YOUR-MAILBEE-LICENSE-KEY";

                MailBee.Outlook.MsgConvert msgc = new MailBee.Outlook.MsgConvert();

                if (strConvertType == "EmlToMsg")
                {
                    msgc.EmlToMsg(strIn, strOut);
                }
                else
                {
                    msgc.MsgToEml(strIn, strOut);
                }
                WriteOutXml(0, strOutXml, "");
            }
            catch (Exception ex)
            {
                Console.WriteLine("");
                Console.WriteLine("Error converting msg to eml {0}", ex.Message);
                // A failure prints the message and still writes a status file, with outcode 1.
                WriteOutXml(1, strOutXml, "Error converting msg to eml " + ex.Message);
                return;
            }

        }
    }
}
