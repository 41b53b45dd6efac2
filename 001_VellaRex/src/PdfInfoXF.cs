/*
 * Writes a PDF's document information and its signature fields to an XML file. FillPdfInfo
 * replaces any existing file and writes a velbenia_info root. That root holds an info element with
 * the metadata and page count, and a DigitalSignatures element with one Signature per signature
 * field. Each failure to delete, create or write the file is logged and returns false.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;
using Xfinium.Pdf;
using Xfinium.Pdf.Forms;

class PdfInfoXF
{
    public bool FillPdfInfo(PdfFixedDocument doc, string xmlfile)
    {
        XmlTextWriter writer;
        try
        {
            // File.Delete does not throw when the file is absent, so this fails only in cases such
            // as a locked file or an invalid path.
            File.Delete(xmlfile);
        }
        catch (System.Exception excep)
        {
            Console.WriteLine();
            Console.WriteLine("File delete error: {0}", excep.ToString());

            return false;
        }

        writer = null;

        try
        {
            // With a null encoding, XmlTextWriter writes UTF-8.
            writer = new XmlTextWriter(xmlfile, null);
        }
        catch (System.Exception excep)
        {
            Console.WriteLine();
            Console.WriteLine("Cannot create infoxml " + xmlfile, excep.ToString());

            return false;
        }
        CultureInfo culture;

        // The en-US culture with the "s" pattern gives sortable ISO 8601 timestamps that do not
        // depend on the machine's locale.
        culture = CultureInfo.CreateSpecificCulture("en-US");

        try {
            writer.WriteStartElement("velbenia_info");
            writer.WriteStartElement("info");
            if (doc.DocumentInformation != null)
            {
                // Semicolons become %3B so the values can sit in semicolon-separated lists
                // downstream; a property the document lacks is written empty.
                writer.WriteElementString("Author", doc.DocumentInformation.Author?.Replace(";","%3B"));
                writer.WriteElementString("Title", doc.DocumentInformation.Title?.Replace(";", "%3B"));
                writer.WriteElementString("Subject", doc.DocumentInformation.Subject?.Replace(";", "%3B"));
                writer.WriteElementString("Keywords", doc.DocumentInformation.Keywords?.Replace(";", "%3B"));
                writer.WriteElementString("Creator", doc.DocumentInformation.Creator?.Replace(";", "%3B"));
                writer.WriteElementString("Producer", doc.DocumentInformation.Producer?.Replace(";", "%3B"));
                writer.WriteElementString("CreationDate", doc.DocumentInformation.CreationDate.ToString("s", culture));
                writer.WriteElementString("ModDate", doc.DocumentInformation.ModifyDate.ToString("s", culture));

            }
            // The page count is written even when the document has no information dictionary.
            writer.WriteElementString("Pages", doc.Pages.Count.ToString());

            writer.WriteEndElement();

            writer.WriteStartElement("DigitalSignatures");

            // Fields are read page by page, so signatures appear in page order, and within a page
            // in the page's field order.
            for (int nPage = 0; nPage < doc.Pages.Count; nPage++)
                {
                    PdfPage thepage = doc.Pages[nPage];
                   
                    for (int nf = 0; nf < thepage.Fields.Count; nf++)
                    {
                        // Only signature fields are written; every other form field is ignored.
                        if (thepage.Fields[nf].Type == PdfFieldType.Signature)
                        {
                            PdfSignatureField psf = (PdfSignatureField)thepage.Fields[nf];

                            writer.WriteStartElement("Signature");
                        
                            // Pages are numbered from 1 in the output, although the loop index
                            // starts at 0.
                            writer.WriteElementString("Page", (nPage + 1).ToString());
                            writer.WriteElementString("Name", psf.Name);
                            // A field not yet signed has no signature and no value; they are written
                            // empty.
                            writer.WriteElementString("ContactInfo", psf.Signature?.ContactInfo);
                            writer.WriteElementString("Location", psf.Signature?.Location);
                            writer.WriteElementString("Reason", psf.Signature?.Reason);
                            writer.WriteElementString("Value", psf.Value?.ToString());
                       
                            writer.WriteEndElement();
                        }
                    }
                }
            writer.WriteEndElement();

            writer.WriteEndElement();


            writer.Flush();
            writer.Close();

        }
        catch (System.Exception excep)
        {
            Console.WriteLine();
            Console.WriteLine("error getting pdf info  ", excep.ToString());

            return false;
        }

        return true;



    }
}
