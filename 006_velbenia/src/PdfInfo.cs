/*
 * Writes a PDF's document information, page count and signature fields to an XML file. FillPdfInfo
 * first removes any existing file at xmlfile. It then writes a velbenia_info root that holds an
 * info element with the metadata and a DigitalSignatures element with one Signature entry per
 * signature field on any page. Any failure is printed to the console and reported as false.
 */
using System;
using O2S.Components.PDF4NET;
using O2S.Components.PDF4NET.Forms;
using System.Xml;

class PdfInfo
{
    public bool FillPdfInfo(PDFDocument doc, string xmlfile)
    {
        try
        {
            // File.Delete does not throw when the file is absent, so only a file that cannot be
            // removed ends the method here.
            System.IO.File.Delete(xmlfile);
        }
        catch (Exception ex)
        {
            System.Console.WriteLine("");
            System.Console.WriteLine("File delete error: {0}", ex.ToString());
            return false;
        }

        XmlTextWriter writer = null;
        try
        {
            // A null encoding makes XmlTextWriter write UTF-8.
            writer = new XmlTextWriter(xmlfile, null);

        }
        catch (Exception ex)
        {
            System.Console.WriteLine("");
            System.Console.WriteLine("Cannot create infoxml " + xmlfile, ex.ToString());
            return false;
        }


        try
        {
            writer.WriteStartElement("velbenia_info");
            writer.WriteStartElement("info");

            if (doc.DocumentInformation != null)
            {
                // Semicolons in text fields are replaced by their percent-encoded form, so "a;b"
                // is written as "a%3Bb".
                writer.WriteElementString("Author", doc.DocumentInformation.Author.Replace(";", "%3B"));
                writer.WriteElementString("Title", doc.DocumentInformation.Title.Replace(";", "%3B"));
                writer.WriteElementString("Subject", doc.DocumentInformation.Subject.Replace(";", "%3B"));
                writer.WriteElementString("Keywords", doc.DocumentInformation.Keywords.Replace(";", "%3B"));
                writer.WriteElementString("Creator", doc.DocumentInformation.Creator.Replace(";", "%3B"));
                writer.WriteElementString("Producer", doc.DocumentInformation.Producer.Replace(";", "%3B"));
                // The "s" format gives a sortable yyyy-MM-ddTHH:mm:ss timestamp with no time zone.
                writer.WriteElementString("CreationDate", doc.DocumentInformation.CreationDate.ToString("s", System.Globalization.CultureInfo.CreateSpecificCulture("en-US")));
                writer.WriteElementString("ModDate", doc.DocumentInformation.ModDate.ToString("s", System.Globalization.CultureInfo.CreateSpecificCulture("en-US")));
            }
            // Pages is written even when DocumentInformation is null, so the info element always
            // has at least this child.
            writer.WriteElementString("Pages", doc.Pages.Count.ToString());
            writer.WriteEndElement();
            //extract signatures
            writer.WriteStartElement("DigitalSignatures");
            // Pages are scanned in order and Page is written one-based, so a signature field on
            // doc.Pages[0] reports Page 1.
            for (int i = 0; i < doc.Pages.Count; i++)
            {
                PDFPage page = doc.Pages[i];
                for (int j = 0; j < page.Fields.Count; j++)
                {
                    PDFField Field = page.Fields[j];
                    if (Field.Type == PDFFieldType.Signature)
                    {
                        PDFSignatureField sigfield = (PDFSignatureField)Field;
                        writer.WriteStartElement("Signature");
                        writer.WriteElementString("Page", (i + 1).ToString());
                        writer.WriteElementString("Name", sigfield.Name);
                        writer.WriteElementString("ContactInfo", sigfield.Signature.ContactInfo);
                        writer.WriteElementString("Location", sigfield.Signature.Location);
                        writer.WriteElementString("Reason", sigfield.Signature.Reason);
                        writer.WriteElementString("Value", sigfield.Value.ToString());
                        writer.WriteEndElement();
                    }
                }
            }
            writer.WriteEndElement();

            writer.WriteEndElement();

            writer.Flush();
            writer.Close();



        }
        catch (Exception ex)
        {
            System.Console.WriteLine("");
            System.Console.WriteLine("error getting pdf info  ", ex.ToString());
            return false;
        }
        return true;
    }
}
