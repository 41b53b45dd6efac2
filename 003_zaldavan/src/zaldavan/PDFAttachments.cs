/*
 * Extracts embedded files from a PDF to disk and lists them in an XML index. The document is
 * opened through PDFOpen with the given password list; document-level attachments are written
 * first, then file-attachment annotations page by page. Each file goes to a name built from
 * outFile, a numbered suffix and the original extension. Each saved file gets an att element with
 * its path and original name, plus a 1-based page number for annotations.
 */
using CreateLogFiles;
using O2S.Components.PDF4NET;
using O2S.Components.PDF4NET.Annotations;
using System;
using System.IO;
using System.Reflection;
using System.Xml;
namespace zaldavan
{
    class PDFAttachments
    {

        /// <summary>
        /// Returns false when the PDF cannot be opened or the index cannot be created; a failed
        /// document attachment is printed and skipped, while a failure among annotations skips the
        /// rest of that page.
        /// </summary>
        public bool ExtractAttachments(string infile, string outFile, string outxml, string password)
        {
            LogFile myLog = new LogFile("zaldavan.exe", "zaldavan", MethodBase.GetCurrentMethod().Name);
            myLog.WriteLog(infile);

            string result = "";
            PDFOpen pdfOpen = new PDFOpen();
            if (!pdfOpen.LoadPDFFixedDocument(infile, password, ref result))
            {
                Program.WriteOutXml(1, outxml, result, null, null);
                Console.WriteLine(result);
                return false;
            }
            XmlTextWriter oxmlw = null;
            try
            {
                // The index is written to outxml, the same path used for the error report just
                // above.
                oxmlw = new XmlTextWriter(outxml, null);
            }
            catch (Exception ae)
            {
                Program.WriteOutXml(1, outxml, ae.ToString(), null, null);
                Console.WriteLine("");
                Console.WriteLine("Cannot create " + outFile, ae.ToString());
                return false;
            }
            oxmlw.WriteStartElement("velbenia_attachmentsinfo");
            oxmlw.WriteStartElement("file_attachments");

            for (int i = 0; i < pdfOpen.m_PdfFixedDoc.FileAttachments.Count; i++)
            {
                try
                {
                    string ext = Path.GetExtension(pdfOpen.m_PdfFixedDoc.FileAttachments[i].FileName);
                  // For outFile "out", index 3 and extension ".pdf", the name is
                  // out__file_attachment_00003.pdf, with two underscores because the format adds
                  // its own.
                  string attfile =outFile + "_" +
                    string.Format("_file_attachment_{0:00000}", i) + ext;

                    File.WriteAllBytes(attfile,
                        pdfOpen.m_PdfFixedDoc.FileAttachments[i].Payload);
                    oxmlw.WriteStartElement("att");
                    oxmlw.WriteElementString("tempfile", attfile);
                    oxmlw.WriteElementString("file", pdfOpen.m_PdfFixedDoc.FileAttachments[i].FileName);
                    oxmlw.WriteEndElement();
                }
                catch (Exception ae)
                {
                    Console.WriteLine("");
                    Console.WriteLine("error reading attachment " + outFile, ae.ToString());
                }
            }
            oxmlw.WriteEndElement();

            oxmlw.WriteStartElement("annotation_attachments");
            for (int page = 0; page < pdfOpen.m_PdfFixedDoc.Pages.Count; page++)
            {
                PDFPage p = pdfOpen.m_PdfFixedDoc.Pages[page];
                try
                {
                    for (int i = 0; i < p.Annotations.Count; i++)
                    {
                        if (p.Annotations[i].Type == PDFAnnotationType.FileAttachment)
                        {
                            PDFFileAttachmentAnnotation oAnot = (PDFFileAttachmentAnnotation)p.Annotations[i];

                            string ext = Path.GetExtension(oAnot.FileName);
                            // Page and annotation indexes are 0-based in the name, so
                            // out__file_annotation_00001_00004.txt is the fifth annotation on the
                            // second page, while the page element is written as 2.
                            string attfile = outFile + "_" +
                            string.Format("_file_annotation_{0:00000}_{1:00000}", page, i) + ext;

                            File.WriteAllBytes(attfile,
                                oAnot.Payload);

                            oxmlw.WriteStartElement("att");
                            oxmlw.WriteElementString("tempfile", attfile);
                            oxmlw.WriteElementString("file", oAnot.FileName);
                            oxmlw.WriteElementString("page", (page + 1).ToString());
                            oxmlw.WriteEndElement();

                        }
                    }
                }
                catch (Exception ae)
                {
                    Console.WriteLine("");
                    Console.WriteLine("error reading annotation attachment " + outFile, ae.ToString());
                }

            }
            // Closes annotation_attachments, then the root element, before flushing and closing
            // the index.
            oxmlw.WriteEndElement();
            oxmlw.WriteEndElement();
            oxmlw.Flush();
            oxmlw.Close();
            return true;
        }
    }
}
